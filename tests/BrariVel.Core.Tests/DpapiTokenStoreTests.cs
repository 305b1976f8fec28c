/*
 * Checks that the token store round-trips a token and an email, and that a damaged token file
 * reads as no token instead of throwing.
 */
using BrariVel.Core.Auth;

namespace BrariVel.Core.Tests;

public sealed class DpapiTokenStoreTests
{
    [Fact]
    public void SavesLoadsAndClearsTheTokenAndEmail()
    {
        using var dir = new TempDir();
        var store = new DpapiTokenStore(new AppPaths(dir.Root, dir.Root));

        store.Save("t1", "a@b.c");
        Assert.Equal(("t1", "a@b.c"), (store.Load(), store.LoadEmail()));

        store.Clear();
        Assert.Null(store.Load());
    }

    [Fact]
    public void ACorruptTokenFileReadsAsSignedOut()
    {
        using var dir = new TempDir();
        var paths = new AppPaths(dir.Root, dir.Root);
        var store = new DpapiTokenStore(paths);
        store.Save("t1", null);
        var bytes = File.ReadAllBytes(paths.TokenFile);
        // Flipping the low bit of the last byte alters the protected data, so Load has to treat
        // the failed unprotect as signed out and return null.
        bytes[^1] ^= 1;
        File.WriteAllBytes(paths.TokenFile, bytes);

        Assert.Null(store.Load());
    }
}

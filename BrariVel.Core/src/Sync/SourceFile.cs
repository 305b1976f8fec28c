namespace BrariVel.Core.Sync;

/// <summary>
/// Reads a photo without locking out the program still holding it open for writing.
/// </summary>
public static class SourceFile
{
    public static FileStream OpenShared(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    public static byte[] ReadAllBytes(string path)
    {
        using var input = OpenShared(path);
        using var buffer = new MemoryStream();
        input.CopyTo(buffer);
        return buffer.ToArray();
    }
}

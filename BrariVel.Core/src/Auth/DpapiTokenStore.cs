using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrariVel.Core.Auth;

/// <summary>
/// Token storage using Windows DPAPI (current-user scope). The token file is
/// only decryptable by the same Windows user on the same machine — no vault
/// dependency, no plaintext secret on disk.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiTokenStore : ITokenStore
{
    /// <summary>
    /// Protected bytes only decrypt with the same entropy, so changing this string logs every user
    /// out.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BrariVel.token.v1");
    private sealed record Payload(string Token, string? Email);

    private AppPaths _paths;

    public DpapiTokenStore(AppPaths paths) => _paths = paths;

    public string? Load() => Read()?.Token;
    public string? LoadEmail() => Read()?.Email;

    public void Save(string token, string? email)
    {
        Directory.CreateDirectory(_paths.RoamingDir);
        var json = JsonSerializer.SerializeToUtf8Bytes(new Payload(token, email));
        var encrypted = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
        var tmp = _paths.TokenFile + ".tmp";
        // Writing a temporary file first keeps a crash from leaving a half-written token file in
        // place.
        File.WriteAllBytes(tmp, encrypted);
        File.Move(tmp, _paths.TokenFile, overwrite: true); // atomic on same volume
    }

    public void Clear()
    {
        if (File.Exists(_paths.TokenFile)) File.Delete(_paths.TokenFile);
    }

    private Payload? Read()
    {
        if (!File.Exists(_paths.TokenFile)) return null;
        try
        {
            var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(_paths.TokenFile), Entropy,
                                                    DataProtectionScope.CurrentUser);
            // A null JSON literal also gives null, which is read as logged out.
            return JsonSerializer.Deserialize<Payload>(decrypted);
        }
        catch (Exception e) when (e is CryptographicException or JsonException)
        {
            return null; // corrupt or moved file; treat as logged out
        }
    }
}

// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), used only where DPAPI
// can't run: the core compiles this file instead of the package on non-Windows builds.
// It does not encrypt. It keeps the contract DpapiTokenStore relies on: Unprotect gives back
// exactly the bytes given to Protect with the same entropy, and throws CryptographicException for
// other entropy or altered bytes.
namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser, LocalMachine }

internal static class ProtectedData
{
    private const int TagSize = 32;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        [.. HMACSHA256.HashData(optionalEntropy ?? [], userData), .. userData];

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < TagSize) throw new CryptographicException("The data is not protected.");
        var data = encryptedData[TagSize..];
        var tag = HMACSHA256.HashData(optionalEntropy ?? [], data);
        if (!CryptographicOperations.FixedTimeEquals(tag, encryptedData.AsSpan(0, TagSize)))
            throw new CryptographicException("The data was altered or protected with other entropy.");
        return data;
    }
}

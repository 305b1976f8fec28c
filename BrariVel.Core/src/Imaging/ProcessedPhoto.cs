namespace BrariVel.Core.Imaging;

/// <summary>
/// Sha256 and FileSize describe the source file; Width and Height the master.
/// </summary>
public sealed record ProcessedPhoto(
    byte[] Master,
    byte[] Thumb,
    string ThumbType,
    string Sha256,
    long FileSize,
    int Width,
    int Height,
    bool KeptOriginal);

/// <summary>The file can't be turned into an upload; retrying will not help.</summary>
public sealed class UnsupportedImageException(string message) : Exception(message);

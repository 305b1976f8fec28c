/*
 * Checks PhotoProcessor.Process on images made by Support.WriteImage. A JPEG within the edge limit
 * is kept as it is, with its hash and a small thumbnail. A PNG over the limit becomes a JPEG
 * master scaled to fit. Content that is not an image throws UnsupportedImageException.
 */
using System.Security.Cryptography;
using BrariVel.Core.Imaging;
using SkiaSharp;

namespace BrariVel.Core.Tests;

public sealed class PhotoProcessorTests
{
    [Fact]
    public void JpegWithinTheLimitIsKeptByteForByteWithASmallThumbnail()
    {
        using var dir = new TempDir();
        var path = dir.File("a.jpg");
        Support.WriteImage(path, 1200, 800);

        var photo = PhotoProcessor.Process(path, 2000);

        var original = File.ReadAllBytes(path);
        Assert.True(photo.KeptOriginal);
        Assert.Equal(original, photo.Master);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(original)), photo.Sha256);
        using var thumb = SKBitmap.Decode(photo.Thumb);
        // With the long edge scaled to 400, the short edge is 800 × 400 / 1200 = 266.67, which is
        // expected to round to 267.
        Assert.Equal((400, 267), (thumb.Width, thumb.Height));
    }

    [Fact]
    public void PngBecomesAJpegMasterAtTheEdgeLimit()
    {
        using var dir = new TempDir();
        var path = dir.File("a.png");
        Support.WriteImage(path, 1000, 500, SKEncodedImageFormat.Png);

        var photo = PhotoProcessor.Process(path, 300);

        Assert.False(photo.KeptOriginal);
        using var codec = SKCodec.Create(new MemoryStream(photo.Master));
        Assert.Equal(SKEncodedImageFormat.Jpeg, codec.EncodedFormat);
        // Cutting the long edge of 1000 down to the limit of 300 keeps the 2:1 ratio, so the
        // height is 500 × 300 / 1000 = 150.
        Assert.Equal((300, 150), (codec.Info.Width, codec.Info.Height));
        Assert.Equal((300, 150), (photo.Width, photo.Height));
    }

    [Fact]
    public void AFileThatIsNotAnImageIsUnsupported()
    {
        using var dir = new TempDir();
        var path = dir.File("a.jpg");
        File.WriteAllText(path, "not a photo");

        // Text saved under a .jpg name must still be rejected by its content.
        Assert.Throws<UnsupportedImageException>(() => PhotoProcessor.Process(path, 0));
    }
}

/*
 * Turns an image file into an upload-ready JPEG master and a small thumbnail, plus a SHA-256 of
 * the file's original bytes. Process hashes the bytes, wraps them in a codec without copying, and
 * hands off to ProcessCodec. ProcessCodec either keeps an already compliant JPEG as the master or
 * re-renders one at falling quality until it fits MaxMasterBytes. Every re-render and the
 * thumbnail come from one bitmap decoded by DecodeScaled, and go through Draw, which applies the
 * encoded origin and the downscale in a single matrix.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BrariVel.Core.Sync;
using SkiaSharp;

namespace BrariVel.Core.Imaging;

public static class PhotoProcessor
{
    /// <summary>
    /// Cap on master size, 12 × 1024 × 1024 = 12,582,912 bytes; it decides whether an original JPEG
    /// can be kept and when the re-encode ladder gives up.
    /// </summary>
    public const long MaxMasterBytes = 12 * 1024 * 1024;

    public const int ThumbLongEdge = 400;

    /// <summary>
    /// First rung of the JPEG quality ladder; ProcessCodec steps down to 85 and then 80 only while
    /// the result is over MaxMasterBytes.
    /// </summary>
    private const int MasterQuality = 90;

    /// <summary>
    /// A maxLongEdge of 0 means no size limit, and negative values throw. The returned hash and
    /// byte count describe the file as read, not the master.
    /// </summary>
    public static ProcessedPhoto Process(string path, int maxLongEdge)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maxLongEdge);
        var bytes = SourceFile.ReadAllBytes(path);
        var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
        var name = Path.GetFileName(path);

        // The array is pinned so SKData can wrap its address without copying. The using
        // declarations inside the try dispose data and codec before the finally frees the pin, so
        // native code never reads the array after it is free to move.
        var pinned = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            using var data = SKData.Create(pinned.AddrOfPinnedObject(), bytes.Length)
                ?? throw new UnsupportedImageException($"Unsupported or corrupt image: {name}");
            using var codec = SKCodec.Create(data)
                ?? throw new UnsupportedImageException($"Unsupported or corrupt image: {name}");
            return ProcessCodec(codec, bytes, sha, name, maxLongEdge);
        }
        finally
        {
            pinned.Free();
        }
    }

    private static ProcessedPhoto ProcessCodec(SKCodec codec, byte[] bytes, string sha, string name, int maxLongEdge)
    {
        // The encoded origin decides whether the image has to be rotated or mirrored.
        // After the rotating origins below, W×H is display-space.
        var origin = codec.EncodedOrigin;
        // Covers the four origins from LeftTop through LeftBottom, whose encoded width and height
        // are swapped for display.
        var rotated = origin is >= SKEncodedOrigin.LeftTop and <= SKEncodedOrigin.LeftBottom;

        var ow = codec.Info.Width;
        var oh = codec.Info.Height;
        if (ow <= 0 || oh <= 0)
            throw new UnsupportedImageException("Unsupported or corrupt image: " + name);
        var maxDim = Math.Max(ow, oh);

        // The original file becomes the master only when it needs no reorientation, no downscale
        // and no recompression; e.g. a 4000×3000 TopLeft JPEG of 5 MB with maxLongEdge 4096 is
        // kept as is.
        var keepOriginal = codec.EncodedFormat == SKEncodedImageFormat.Jpeg
            && origin == SKEncodedOrigin.TopLeft
            && (maxLongEdge == 0 || maxDim <= maxLongEdge)
            && bytes.Length <= MaxMasterBytes;

        var target = maxLongEdge == 0 ? maxDim : Math.Min(maxDim, maxLongEdge);
        var thumbTarget = Math.Min(maxDim, ThumbLongEdge);
        // A kept original only needs pixels for the thumbnail, so it is decoded toward 400 on the
        // long edge; otherwise the decode must serve the master too. For a 6000×4000 image with
        // maxLongEdge 2048 this is 2048.
        var decodeTarget = keepOriginal ? thumbTarget : Math.Max(target, thumbTarget);

        using var src = DecodeScaled(codec, decodeTarget, name);
        using var img = SKImage.FromBitmap(src);
        var dw = rotated ? src.Height : src.Width;
        var dh = rotated ? src.Width : src.Height;
        var displayMax = Math.Max(dw, dh);

        byte[] masterBytes;
        int mw, mh;

        if (keepOriginal)
        {
            masterBytes = bytes;
            // Header-only dims — no second decode.
            (mw, mh) = rotated ? (oh, ow) : (ow, oh);
        }
        else
        {
            var longEdge = Math.Min(target, displayMax);

            (masterBytes, mw, mh) = Render(img, origin, dw, dh, longEdge, MasterQuality);
            // Re-encode at 85, then at 80, stopping at the first result within the cap.
            foreach (var q in new[] { 85, 80 })
            {
                if (masterBytes.Length <= MaxMasterBytes) break;
                (masterBytes, mw, mh) = Render(img, origin, dw, dh, longEdge, q);
            }
            // Still over the cap: smaller dimensions are the last remaining lever.
            if (masterBytes.Length > MaxMasterBytes)
                (masterBytes, mw, mh) = Render(img, origin, dw, dh, Math.Min(longEdge, 4000), 80);
            if (masterBytes.Length > MaxMasterBytes)
                throw new UnsupportedImageException("Image too large to upload even after compression: " + name);
        }

        using var thumb = Draw(img, origin, dw, dh, Math.Min(displayMax, ThumbLongEdge));
        using var tImg = SKImage.FromBitmap(thumb);
        string tMime;
        byte[] thumbBytes;
        using (var webp = tImg.Encode(SKEncodedImageFormat.Webp, 82))
        {
            // A null or empty WebP result falls back to a JPEG thumbnail at quality 85, with the
            // MIME type set to match.
            if (webp is not null and { Size: > 0 })
            {
                tMime = "image/webp";
                thumbBytes = webp.ToArray();
            }
            else
            {
                tMime = "image/jpeg";
                using var jpeg = tImg.Encode(SKEncodedImageFormat.Jpeg, 85)
                    ?? throw new UnsupportedImageException("Could not encode thumbnail: " + name);
                thumbBytes = jpeg.ToArray();
            }
        }

        return new ProcessedPhoto(masterBytes, thumbBytes, tMime, sha, bytes.Length, mw, mh, keepOriginal);
    }

    // Sized decode: lets the codec decode at a reduced scale where it supports one.
    // The resize in Draw finishes the job.
    private static SKBitmap DecodeScaled(SKCodec codec, int target, string name)
    {
        var full = codec.Info.Size;
        var maxDim = Math.Max(full.Width, full.Height);
        var size = full;
        if (target > 0 && target < maxDim)
        {
            var scale = (float)target / maxDim;
            var dims = codec.GetScaledDimensions(scale);
            // A codec-proposed size is used only if its long edge still reaches target, so Draw
            // never has to upscale; otherwise the full size is decoded.
            if (dims.Width > 0 && dims.Height > 0 && Math.Max(dims.Width, dims.Height) >= target)
                size = dims;
        }
        var info = new SKImageInfo(size.Width, size.Height, SKColorType.Rgba8888, SKAlphaType.Premul, Srgb);

        var decoded = new SKBitmap();
        if (!decoded.TryAllocPixels(info))
        {
            decoded.Dispose();
            throw new OutOfMemoryException($"Could not allocate a {info.Width}x{info.Height} decode buffer for {name}");
        }

        var result = codec.GetPixels(info, decoded.GetPixels());
        // IncompleteInput is accepted, so a truncated file still yields whatever pixels the codec
        // managed to produce.
        if (result is not SKCodecResult.Success and not SKCodecResult.IncompleteInput)
        {
            decoded.Dispose();
            throw new UnsupportedImageException($"Could not decode image: {name} ({result})");
        }
        return decoded;
    }

    private static (byte[] Bytes, int W, int H) Render(
        SKImage src, SKEncodedOrigin origin, int ow, int oh, int longEdge, int quality)
    {
        using var bitmap = Draw(src, origin, ow, oh, longEdge);
        using var img = SKImage.FromBitmap(bitmap);
        using var data = img.Encode(SKEncodedImageFormat.Jpeg, quality)
            ?? throw new UnsupportedImageException("Could not encode JPEG master.");
        return (data.ToArray(), bitmap.Width, bitmap.Height);
    }

    private static SKBitmap Draw(SKImage src, SKEncodedOrigin origin, int ow, int oh, int longEdge)
    {
        // The ratio is capped at 1, so Draw only shrinks; e.g. ow 3000, oh 2000 and longEdge 400
        // give a ratio of 0.1333 and a 400×267 bitmap. Math.Max keeps each side at least one
        // pixel.
        var ratio = Math.Min(1.0, (double)longEdge / Math.Max(ow, oh));
        var dw = Math.Max(1, (int)Math.Round(ow * ratio));
        var dh = Math.Max(1, (int)Math.Round(oh * ratio));

        var info = new SKImageInfo(dw, dh, SKColorType.Rgba8888, SKAlphaType.Premul, Srgb);
        var bitmap = new SKBitmap(info);
        using var canvas = new SKCanvas(bitmap);
        // Transparent source pixels are composited onto white, which is what the JPEG master and
        // the thumbnail show.
        canvas.Clear(SKColors.White);

        // One matrix does scale + orientation: the origin matrix maps the encoded
        // image onto the ow×oh display rect, then the scale takes it to dw×dh.
        var transform = SKMatrix.CreateScale((float)dw / ow, (float)dh / oh)
            .PreConcat(OrientMatrix(origin, src.Width, src.Height));
        canvas.SetMatrix(transform);
        using var paint = new SKPaint();
        canvas.DrawImage(src, 0, 0, Sampling, paint);
        canvas.Flush();
        return bitmap;
    }

    /// <summary>
    /// Maps encoded pixel coordinates into display space, where w and h are the encoded width and
    /// height. For RightTop, x' = h − y and y' = x, so encoded (0,0) lands at display (h,0), the
    /// top-right corner of an h-wide rect; the mirrored cases translate by w or h to stay in
    /// positive coordinates.
    /// </summary>
    private static SKMatrix OrientMatrix(SKEncodedOrigin o, float w, float h) => o switch
    {
        SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
        SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
        SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
        SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightTop => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
        SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1),
        _ => SKMatrix.Identity,
    };

    private static readonly SKColorSpace Srgb = SKColorSpace.CreateSrgb();
    /// <summary>
    /// Mitchell cubic resampling is used for every Draw call, covering both master and thumbnail
    /// downscales.
    /// </summary>
    private static readonly SKSamplingOptions Sampling = new(SKCubicResampler.Mitchell);
}

using SkiaSharp;

namespace BrariVel.Core.Tests;

/// <summary>A temp folder, deleted after the test.</summary>
public sealed class TempDir : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("brarivel-").FullName;

    public string File(string name) => Path.Combine(Root, name);

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); }
        catch (IOException) { }
    }
}

public static class Support
{
    /// <summary>Writes an image of one random colour, so every call gives new content.</summary>
    public static void WriteImage(string path, int width, int height,
        SKEncodedImageFormat format = SKEncodedImageFormat.Jpeg)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(new SKColor((uint)Random.Shared.Next() | 0xFF000000));
        using var data = bitmap.Encode(format, 90);
        File.WriteAllBytes(path, data.ToArray());
    }

    /// <summary>Waits, within a bound, for a condition that background work makes true.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 600 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}

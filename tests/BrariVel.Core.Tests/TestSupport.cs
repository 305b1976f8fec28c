using BelvinexServer;
using BrariVel.Core.Api;
using BrariVel.Core.Auth;
using BrariVel.Core.Sync;
using Microsoft.AspNetCore.Builder;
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
    /// <summary>Watcher timings short enough for tests, still well above the writes' pace.</summary>
    public static readonly FolderWatcherOptions ShortWatcher = new()
    {
        Readiness = new ReadinessOptions { StableDelay = TimeSpan.FromMilliseconds(300) },
        RescanInterval = TimeSpan.FromMilliseconds(200),
    };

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

/// <summary>The stand-in Belvinex server, in process on a free loopback port.</summary>
public sealed class Stub : IAsyncDisposable
{
    private readonly WebApplication _app;

    private Stub(WebApplication app) => _app = app;

    public string Url => _app.Urls.First();

    public static async Task<Stub> StartAsync(params string[] args)
    {
        var app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", .. args]);
        await app.StartAsync();
        return new Stub(app);
    }

    /// <summary>What a person does in the browser: approve the code of the verification URL.</summary>
    public async Task ApproveAsync(string verificationUrl)
    {
        using var http = new HttpClient();
        var code = new Uri(verificationUrl).Query.Split('=')[1];
        var answer = await http.PostAsync(Url + "/link/approve", new FormUrlEncodedContent([new("code", code)]));
        answer.EnsureSuccessStatusCode();
    }

    /// <summary>Signs the store in through the real link flow.</summary>
    public async Task<LinkResult> SignInAsync(IBelvinexApi api, ITokenStore store)
    {
        string? url = null;
        var flow = new LinkFlow(api, store, u => url = u, (_, ct) => Task.Delay(10, ct));
        await flow.StartAsync("test");
        await ApproveAsync(url!);
        return await flow.WaitForApprovalAsync();
    }

    public async Task<string> RunPageAsync(string eventId)
    {
        using var http = new HttpClient();
        return await http.GetStringAsync(Url + "/events/" + eventId + "/run");
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}

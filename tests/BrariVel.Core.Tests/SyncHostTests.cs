/*
 * Runs SyncHost end to end against a Stub server on loopback, with settings, queue and tokens
 * under a temp folder split into roaming and local roots. InitializeAsync starts the server,
 * builds the client, queue and host through NewHost, then signs in through the link flow.
 * DisposeAsync tears them down in reverse order. Tests add syncs on fresh folders, write images,
 * and poll the host's Snapshot counts or the server's run page, covering uploads, existing files,
 * pausing, failure and retry, unknown events and tokens, offline behaviour, per-event
 * de-duplication and start-up recovery.
 */
using BrariVel.Core.Api;
using BrariVel.Core.Auth;
using BrariVel.Core.Data;
using BrariVel.Core.Settings;
using BrariVel.Core.Sync;

namespace BrariVel.Core.Tests;

public sealed class SyncHostTests : IAsyncLifetime
{
    private const string Gala = "ev-school-gala";

    private readonly TempDir _dir = new();
    private readonly AppPaths _paths;
    private readonly DpapiTokenStore _tokens;
    /// <summary>
    /// Created in InitializeAsync because a constructor cannot await.
    /// </summary>
    private Stub _stub = null!;
    private BelvinexApiClient _api = null!;
    private QueueDb _db = null!;
    private SyncHost _host = null!;

    public SyncHostTests()
    {
        _paths = new AppPaths(_dir.File("roaming"), _dir.File("local"));
        _tokens = new DpapiTokenStore(_paths);
    }

    public async Task InitializeAsync()
    {
        _stub = await Stub.StartAsync();
        NewHost(_stub.Url);
        await _stub.SignInAsync(_api, _tokens);
    }

    public async Task DisposeAsync()
    {
        _host.Dispose();
        _db.Dispose();
        _api.Dispose();
        await _stub.DisposeAsync();
        _dir.Dispose();
    }

    /// <summary>Joined as the start joins it.</summary>
    private void NewHost(string serverUrl)
    {
        // Loads whatever settings file exists under the temp roots, then points only ServerUrl at
        // the given address.
        var settings = AppSettings.Load(_paths.SettingsFile);
        settings.ServerUrl = serverUrl;
        _api = new BelvinexApiClient(settings.ServerUrl, _tokens);
        _db = new QueueDb(_paths);
        _host = new SyncHost(_paths, settings, _tokens, _api, _db, Support.ShortWatcher);
    }

    /// <summary>
    /// A GUID name gives each sync its own folder inside the temp root.
    /// </summary>
    private string NewFolder() => Directory.CreateDirectory(_dir.File(Guid.NewGuid().ToString("N"))).FullName;

    private string AddSync(string folder, string eventId = Gala, bool uploadExisting = false)
    {
        var config = new SyncConfig { EventId = eventId, EventName = "Gala", FolderPath = folder, UploadExisting = uploadExisting };
        _host.AddSync(config);
        // The Id is read after AddSync and is then used to find this sync in Snapshot.
        return config.Id;
    }

    private SyncView View(string id) => _host.Snapshot().Single(v => v.Config.Id == id);

    private SyncPill Pill(string id)
    {
        var v = View(id);
        // Passes the snapshot fields and the host-wide offline flag to PillFor.
        return SyncPresentation.PillFor(v.Paused, v.Watcher, _host.IsOffline, v.Counts, v.LastError);
    }

    /// <summary>
    /// Counts table rows by splitting on the row-start marker: n markers give n + 1 pieces.
    /// </summary>
    private async Task<int> RowsOnRunPage(string eventId) =>
        (await _stub.RunPageAsync(eventId)).Split("<tr><td>").Length - 1;

    [Fact]
    public async Task PhotosWrittenIntoASyncedFolderAreUploaded()
    {
        await _host.StartAsync();
        var folder = NewFolder();
        var id = AddSync(folder);
        Support.WriteImage(Path.Combine(folder, "a.jpg"), 640, 480);
        Support.WriteImage(Path.Combine(folder, "b.png"), 300, 200, SkiaSharp.SKEncodedImageFormat.Png);

        // Both the JPEG and the PNG must be uploaded, and Waiting is expected to fall back to
        // zero.
        await Support.Until(() => View(id).Counts.Done == 2);

        var page = await _stub.RunPageAsync(Gala);
        Assert.Contains("a.jpg", page);
        Assert.Contains("b.png", page);
        Assert.Equal(0, View(id).Waiting);
    }

    [Fact]
    public async Task FilesAlreadyThereAreUploadedOnlyWhenTheSyncAsksForThem()
    {
        await _host.StartAsync();
        var (skipping, uploading) = (NewFolder(), NewFolder());
        Support.WriteImage(Path.Combine(skipping, "old.jpg"), 64, 64);
        Support.WriteImage(Path.Combine(uploading, "kept.jpg"), 64, 64);

        var skipId = AddSync(skipping);
        var uploadId = AddSync(uploading, uploadExisting: true);

        await Support.Until(() => View(uploadId).Counts.Done == 1);
        // The old file in the skipping folder counts as skipped, and only the file in the
        // uploading folder reaches the server, so the page shows a single row.
        Assert.Equal((0, 1), (View(skipId).Counts.Done, View(skipId).Counts.Skipped));
        Assert.Equal(1, await RowsOnRunPage(Gala));
    }

    [Fact]
    public async Task APausedSyncKeepsItsPhotosUntilResumed()
    {
        await _host.StartAsync();
        var folder = NewFolder();
        var id = AddSync(folder);
        // Paused before the photo appears, so the watcher still queues it but nothing is uploaded.
        _host.PauseSync(id);
        Support.WriteImage(Path.Combine(folder, "a.jpg"), 64, 64);

        await Support.Until(() => View(id).Counts.Pending == 1);
        Assert.Equal(SyncPill.Paused, Pill(id));
        Assert.True(_host.AllPaused);

        _host.ResumeAll();
        Assert.False(_host.AllPaused);
        await Support.Until(() => View(id).Counts.Done == 1);
        _host.PauseAll();
        // PauseAll is expected to save the paused flag to the settings file.
        Assert.True(AppSettings.Load(_paths.SettingsFile).Syncs.Single().Paused);
    }

    [Fact]
    public async Task AFileThatIsNotAnImageFailsCanBeRetriedAndIsGoneWithItsSync()
    {
        await _host.StartAsync();
        var folder = NewFolder();
        var id = AddSync(folder);
        File.WriteAllText(Path.Combine(folder, "bad.jpg"), "not a photo");

        await Support.Until(() => View(id).Counts.Failed == 1);
        // The processing error text is expected to appear as the sync's LastError and turn the
        // pill to Error.
        Assert.StartsWith("Unsupported or corrupt image", View(id).LastError);
        Assert.Equal(SyncPill.Error, Pill(id));

        // Pausing first keeps the retried row pending, so its counts can be checked before any
        // upload attempt changes them.
        _host.PauseSync(id);
        _host.RetryFailed(id);
        Assert.Equal((1, 0), (View(id).Counts.Pending, View(id).Counts.Failed));
        Support.WriteImage(Path.Combine(folder, "a.jpg"), 64, 64);
        await Support.Until(() => View(id).Counts.Pending == 2);
        // While rows are pending, at least one snapshot copy sits in the cache.
        Assert.NotEmpty(Directory.GetFiles(_db.CacheDir));

        // Removing the sync is expected to clear its rows, its cache copies and its settings
        // entry.
        _host.RemoveSync(id);
        Assert.Equal(new SyncCounts(0, 0, 0, 0, 0, null), _db.CountsBySync(id));
        Assert.Empty(Directory.GetFiles(_db.CacheDir));
        Assert.Empty(AppSettings.Load(_paths.SettingsFile).Syncs);
    }

    [Fact]
    public async Task AnEventTheServerDoesNotKnowBlocksAndPausesItsSync()
    {
        SyncBlockedEventArgs? blocked = null;
        _host.SyncBlocked += (_, e) => blocked = e;
        await _host.StartAsync();
        var folder = NewFolder();
        // The server answers this event with not found, as in the API client test, so the host is
        // expected to raise SyncBlocked, pause the sync and keep the photo pending.
        var id = AddSync(folder, eventId: "no-such-event");
        Support.WriteImage(Path.Combine(folder, "a.jpg"), 64, 64);

        await Support.Until(() => blocked is not null);
        Assert.Equal(id, blocked!.SyncId);
        Assert.True(View(id).Paused);
        Assert.Equal(1, View(id).Counts.Pending);
    }

    [Fact]
    public async Task ATokenTheServerDoesNotKnowSignsOut()
    {
        var signedOut = false;
        _host.SignedOut += (_, _) => signedOut = true;
        // Replaces the signed-in token with one the server rejects, before the host starts.
        _tokens.Save("unknown", null);
        await _host.StartAsync();
        var folder = NewFolder();
        var id = AddSync(folder);
        Support.WriteImage(Path.Combine(folder, "a.jpg"), 64, 64);

        await Support.Until(() => signedOut);
        Assert.False(_host.IsSignedIn);
        Assert.Equal(1, View(id).Counts.Pending);
    }

    [Fact]
    public async Task WithNoServerTheHostIsOfflineAndPhotosWait()
    {
        // Keeps the address, tears everything down and rebuilds the host for the same URL, so
        // every request is refused.
        var url = _stub.Url;
        _host.Dispose();
        _db.Dispose();
        _api.Dispose();
        await _stub.DisposeAsync();
        NewHost(url);
        await _host.StartAsync();
        var folder = NewFolder();
        var id = AddSync(folder);
        Support.WriteImage(Path.Combine(folder, "a.jpg"), 64, 64);

        await Support.Until(() => _host.IsOffline);
        Assert.Equal((1, 0), (View(id).Counts.Pending, View(id).Counts.Failed));
        Assert.Equal(SyncPill.Offline, Pill(id));

        // With the waiting photo's sync paused, no upload is left to clear the flag.
        _host.PauseSync(id);
        // Reuses the saved address, so the host's existing client reaches the new server.
        _stub = await Stub.StartAsync("--urls", url);
        await Support.Until(() => !_host.IsOffline);
    }

    [Fact]
    public async Task TheSameContentIsUploadedOncePerEvent()
    {
        await _host.StartAsync();
        var (first, second) = (NewFolder(), NewFolder());
        var firstId = AddSync(first);
        Support.WriteImage(Path.Combine(first, "a.jpg"), 64, 64);
        await Support.Until(() => View(firstId).Counts.Done == 1);

        // One upload gives one row on the run page.
        Assert.Equal(1, await RowsOnRunPage(Gala));

        // With the server gone, only the queue's own record can finish the copy.
        await _stub.DisposeAsync();
        var secondId = AddSync(second);
        // File.Copy keeps the bytes, so the copy has the same SHA and event as the row already
        // marked done.
        File.Copy(Path.Combine(first, "a.jpg"), Path.Combine(second, "copy.jpg"));

        await Support.Until(() => View(secondId).Counts.Done == 1);
        Assert.False(_host.IsOffline);
    }

    [Fact]
    public async Task ARowLeftUploadingByACrashIsUploadedOnStart()
    {
        // Set up before StartAsync, since AddSync and the queue are used here without the host
        // running.
        var folder = NewFolder();
        var id = AddSync(folder);
        var path = Path.Combine(folder, "a.jpg");
        Support.WriteImage(path, 64, 64);
        var file = new FileInfo(path);
        // Enqueues the file with no SHA or snapshot, then claims it, which leaves the row
        // uploading as an interrupted upload would.
        _db.Enqueue(new FileEntry(id, Gala, file.FullName, file.Length,
            new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeMilliseconds()));
        _db.ClaimNextDue(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        // Start is expected to put the uploading row back to work, so it ends as done.
        await _host.StartAsync();

        await Support.Until(() => View(id).Counts.Done == 1);
    }
}

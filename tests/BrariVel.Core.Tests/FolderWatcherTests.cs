/*
 * Drives a FolderWatcher over a temp folder and reads the results through the QueueDb counts for
 * sync s1. Each test starts the watcher, writes files, then waits with Support.Until while the
 * background work finishes. RescanNowAsync followed by WaitForIdleAsync forces one more pass to
 * show that nothing further gets queued. The tests cover which files are accepted, files that were
 * there before the sync, and a file that is still being written.
 */
using BrariVel.Core.Data;
using BrariVel.Core.Settings;
using BrariVel.Core.Sync;

namespace BrariVel.Core.Tests;

public sealed class FolderWatcherTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly QueueDb _db;
    private readonly string _folder;
    private readonly SyncConfig _sync;

    public FolderWatcherTests()
    {
        _db = new QueueDb(_dir.File("queue.db"));
        _folder = Directory.CreateDirectory(_dir.File("photos")).FullName;
        _sync = new SyncConfig { Id = "s1", EventId = "e1", FolderPath = _folder };
    }

    public void Dispose()
    {
        _db.Dispose();
        _dir.Dispose();
    }

    /// <summary>
    /// Read again on every access, so the polling in Until sees fresh counts.
    /// </summary>
    private SyncCounts Counts => _db.CountsBySync("s1");

    [Fact]
    public async Task APhotoBecomesOnePendingRowWithSnapshotAndShaAndOtherFilesAreIgnored()
    {
        await using var watcher = new FolderWatcher(_sync, _db, Support.ShortWatcher);
        watcher.Start();
        Support.WriteImage(Path.Combine(_folder, "a.jpg"), 64, 64);
        // The .tmp file, the dot-prefixed .c.jpg and the .txt file are all expected to be ignored,
        // so only a.jpg becomes a row.
        Support.WriteImage(Path.Combine(_folder, "b.tmp"), 64, 64);
        Support.WriteImage(Path.Combine(_folder, ".c.jpg"), 64, 64);
        File.WriteAllText(Path.Combine(_folder, "notes.txt"), "x");

        await Support.Until(() => Counts.Pending == 1);
        // The extra rescan checks that a second pass over the same files adds no duplicate row.
        await watcher.RescanNowAsync();
        await watcher.WaitForIdleAsync();

        Assert.Equal(1, Counts.Pending);
        var item = _db.ClaimNextDue(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())!;
        Assert.EndsWith("a.jpg", item.Path);
        Assert.Equal(File.ReadAllBytes(item.Path), File.ReadAllBytes(item.SnapshotPath!));
        // Sha256 is expected as hex text: 32 bytes give 64 characters.
        Assert.Equal(64, item.Sha256!.Length);
    }

    [Fact]
    public async Task FilesThereBeforeTheSyncAreSkippedWhenNotUploadingExisting()
    {
        Support.WriteImage(Path.Combine(_folder, "old.jpg"), 64, 64);
        await using var watcher = new FolderWatcher(_sync, _db, Support.ShortWatcher);

        // The config leaves UploadExisting unset, so the initial scan is expected to record
        // old.jpg as skipped rather than pending.
        watcher.Start(initialScan: true);
        await watcher.RescanNowAsync();
        await watcher.WaitForIdleAsync();

        Assert.Equal((0, 1), (Counts.Pending, Counts.Skipped));
        Assert.Equal(WatcherStatus.Watching, watcher.Status);
    }

    [Fact]
    public async Task AGrowingFileIsQueuedOnlyOnceItStops()
    {
        await using var watcher = new FolderWatcher(_sync, _db, Support.ShortWatcher);
        watcher.Start();
        var path = Path.Combine(_folder, "slow.jpg");
        Support.WriteImage(_dir.File("whole.jpg"), 256, 256);
        var bytes = File.ReadAllBytes(_dir.File("whole.jpg"));

        // FileShare.ReadWrite lets the watcher open the file while this stream still holds it.
        await using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
        {
            // Writes about 20 chunks 30 ms apart, well under ShortWatcher's 300 ms StableDelay, so
            // the file never looks settled while it grows. Max(1, …) keeps the chunk size at least
            // 1 for tiny files.
            foreach (var chunk in bytes.Chunk(Math.Max(1, bytes.Length / 20)))
            {
                output.Write(chunk);
                output.Flush();
                await Task.Delay(30);
                Assert.Equal(0, Counts.Pending);
            }
        }

        await Support.Until(() => Counts.Pending == 1);
        var item = _db.ClaimNextDue(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())!;
        // The snapshot must equal the finished file, not a partial copy.
        Assert.Equal(bytes, File.ReadAllBytes(item.SnapshotPath!));
    }
}

/*
 * Tests QueueDb directly on a temp database file, with Entry building FileEntry rows whose sync,
 * SHA and optional cache copy each test chooses. The tests cover de-duplication by content within
 * a sync and the revival of a failed row. They also cover how ClaimNextDue picks rows by exclusion
 * list, due time and the future clamp, and how done or permanently failed rows lose their cache
 * copies. The cache sweep and the per-status counts are checked last.
 */
using BrariVel.Core.Data;

namespace BrariVel.Core.Tests;

public sealed class QueueDbTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly QueueDb _db;
    /// <summary>
    /// One fixed time for the whole test, so due-time comparisons do not drift between calls.
    /// </summary>
    private readonly long _now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public QueueDbTests() => _db = new QueueDb(_dir.File("queue.db"));

    public void Dispose()
    {
        _db.Dispose();
        _dir.Dispose();
    }

    /// <summary>
    /// With snapshot set, writes a small file named after the entry into CacheDir and passes its
    /// path as the copy, so cache clean-up can be checked.
    /// </summary>
    private FileEntry Entry(string name, string sha, string sync = "s1", bool snapshot = false)
    {
        string? copy = null;
        if (snapshot)
        {
            Directory.CreateDirectory(_db.CacheDir);
            copy = Path.Combine(_db.CacheDir, name);
            File.WriteAllText(copy, name);
        }
        return new FileEntry(sync, "e1", _dir.File(name), 10, 1, sha, copy);
    }

    [Fact]
    public void SameContentIsQueuedOnceAndAFailedRowIsRevived()
    {
        Assert.True(_db.Enqueue(Entry("a.jpg", "x")));
        // The same SHA in the same sync is refused even under another file name, while a different
        // sync (s2) accepts it.
        Assert.False(_db.Enqueue(Entry("b.jpg", "x")));
        Assert.True(_db.Enqueue(Entry("c.jpg", "x", sync: "s2")));

        var item = _db.ClaimNextDue(_now, ["s2"])!;
        // Excluding s2 makes the claim take the s1 row. Failing that row permanently lets the next
        // enqueue of the same content reset it to pending with zero attempts, instead of adding a
        // new row.
        _db.MarkFailed(item.Id, "broken", 0, permanent: true);
        Assert.True(_db.Enqueue(Entry("b.jpg", "x")));

        var revived = _db.Get(item.Id)!;
        Assert.Equal(("pending", 0), (revived.Status, revived.Attempts));
    }

    [Fact]
    public void ClaimSkipsExcludedAndFutureRowsAndTheClampPullsFarRowsIn()
    {
        _db.Enqueue(Entry("a.jpg", "a"));
        // The only row belongs to s1, which is excluded, so nothing is claimed.
        Assert.Null(_db.ClaimNextDue(_now, ["s1"]));

        var item = _db.ClaimNextDue(_now)!;
        // Claiming moves the row to uploading and counts one attempt, and a claimed row cannot be
        // claimed again.
        Assert.Equal(("uploading", 1), (item.Status, item.Attempts));
        Assert.Null(_db.ClaimNextDue(_now));

        // A row due more than maxFutureMs ahead is expected to be claimable at once. 60 000 ms
        // ahead is not more than 60 000, so it stays unclaimed, but it is more than 30 000, so the
        // second call claims it.
        _db.MarkFailed(item.Id, "later", _now + 60_000, permanent: false);
        Assert.Null(_db.ClaimNextDue(_now));
        Assert.Null(_db.ClaimNextDue(_now, maxFutureMs: 60_000));
        Assert.Equal(item.Id, _db.ClaimNextDue(_now, maxFutureMs: 30_000)?.Id);
    }

    [Fact]
    public void DoneAndPermanentFailureDeleteTheCacheCopy()
    {
        _db.Enqueue(Entry("a.jpg", "a", snapshot: true));
        _db.Enqueue(Entry("b.jpg", "b", snapshot: true));
        var first = _db.ClaimNextDue(_now)!;
        var second = _db.ClaimNextDue(_now)!;

        _db.MarkDone(first.Id, "p1");
        _db.MarkFailed(second.Id, "broken", 0, permanent: true);

        // Both copies are gone from disk and the done row's SnapshotPath is cleared, while its
        // photo id can still be found by event and SHA.
        Assert.False(File.Exists(first.SnapshotPath));
        Assert.False(File.Exists(second.SnapshotPath));
        Assert.Null(_db.Get(first.Id)!.SnapshotPath);
        Assert.Equal("p1", _db.GetDonePhotoIdBySha("e1", "a"));
    }

    [Fact]
    public void SweepKeepsCopiesOfPendingRowsOnly()
    {
        _db.Enqueue(Entry("a.jpg", "a", snapshot: true));
        File.WriteAllText(Path.Combine(_db.CacheDir, "stray.jpg"), "x");

        // Only stray.jpg belongs to no pending row, so one file is removed and a.jpg stays.
        Assert.Equal(1, _db.SweepCache());

        Assert.Equal(["a.jpg"], Directory.GetFiles(_db.CacheDir).Select(Path.GetFileName));
    }

    [Fact]
    public void CountsBySyncCountsEachStatus()
    {
        // With s2 excluded, the three claims below take three of the four s1 rows: one ends done,
        // one failed and one still uploading. The fourth row stays pending, e is skipped, and the
        // s2 row is not counted.
        foreach (var name in new[] { "a", "b", "c", "d" }) _db.Enqueue(Entry(name, name));
        _db.Enqueue(Entry("other", "o", sync: "s2"));
        _db.MarkSkipped(Entry("e", "e"));
        _db.MarkDone(_db.ClaimNextDue(_now, ["s2"])!.Id, "p");
        _db.MarkFailed(_db.ClaimNextDue(_now, ["s2"])!.Id, "x", 0, permanent: true);
        _db.ClaimNextDue(_now, ["s2"]);

        var counts = _db.CountsBySync("s1");

        Assert.Equal((1, 1, 1, 1, 1), (counts.Pending, counts.Uploading, counts.Done, counts.Failed, counts.Skipped));
        // MarkDone is expected to set the time of the last done row.
        Assert.NotNull(counts.LastDoneUtc);
    }
}

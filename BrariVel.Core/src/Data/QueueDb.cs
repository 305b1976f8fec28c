using Microsoft.Data.Sqlite;
using BrariVel.Core.Sync;

namespace BrariVel.Core.Data;

/// <summary>
/// SQLite store for the upload queue. Thread-safe (single lock, single connection).
/// Timestamps are Unix milliseconds; the clock is injectable for tests.
/// </summary>
public sealed class QueueDb : IDisposable
{
    /// <summary>
    /// Every public method takes this lock, and private helpers ending in Locked assume it is held,
    /// so the single connection never runs two commands at once.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly SqliteConnection _conn;
    private readonly TimeProvider _clock;
    /// <summary>
    /// The order must match the ordinals ReadItem reads; adding a column here means adding it at
    /// the same position there.
    /// </summary>
    private const string Columns =
        "id, sync_id, event_id, path, file_size, mtime_utc, sha256, status, attempts, next_attempt_utc, " +
        "photo_id, error, created_utc, snapshot_path";

    public QueueDb(AppPaths paths, TimeProvider? clock = null) : this(paths.QueueDbFile, clock) { }

    public QueueDb(string dbFile, TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        var dir = Path.GetDirectoryName(dbFile);
        // An empty directory means a bare file name in the working directory; CreateDirectory
        // would throw on it, so it is skipped.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        _conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = dbFile,
            // WAL + one connection works fine together; no extra pooling needed.
            Pooling = false
        }.ToString());
        _conn.Open();
        // WAL mode is persisted in the database file, so this only takes effect on first open and
        // is harmless afterwards.
        Exec("PRAGMA journal_mode=WAL;");
        Exec(@"CREATE TABLE IF NOT EXISTS files (
  id INTEGER PRIMARY KEY,
  sync_id TEXT NOT NULL,
  event_id TEXT NOT NULL,
  path TEXT NOT NULL,
  file_size INTEGER NOT NULL,
  mtime_utc INTEGER NOT NULL,
  sha256 TEXT,
  status TEXT NOT NULL,
  attempts INTEGER NOT NULL DEFAULT 0,
  next_attempt_utc INTEGER NOT NULL DEFAULT 0,
  photo_id TEXT,
  error TEXT,
  created_utc INTEGER NOT NULL,
  UNIQUE(sync_id, path, file_size, mtime_utc)
);
CREATE INDEX IF NOT EXISTS ix_files_status ON files(status, next_attempt_utc);
CREATE INDEX IF NOT EXISTS ix_files_sync_sha ON files(sync_id, sha256);");
        // Additive migration for queue dbs created before the cache existed.
        if (!HasColumn("files", "snapshot_path"))
            Exec("ALTER TABLE files ADD COLUMN snapshot_path TEXT");
        // The cache lives beside the database; a bare file name maps to "./cache".
        CacheDir = Path.Combine(string.IsNullOrEmpty(dir) ? "." : dir, "cache");
    }

    public string CacheDir { get; }

    private bool HasColumn(string table, string column)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(" + table + ")";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Record that <paramref name="id"/> has a local read copy at
    /// <paramref name="snapshotPath"/> (which the caller must already have written).</summary>
    public void SetSnapshot(long id, string snapshotPath)
    {
        lock (_lock) Exec("UPDATE files SET snapshot_path = $sp WHERE id = $id",
            ("$sp", snapshotPath), ("$id", id));
    }

    /// <summary>Delete the read copies of the rows matching <paramref name="where"/> and clear
    /// those rows' snapshot paths. The caller must already hold the lock.</summary>
    private void ReleaseSnapshotsLocked(string where, params (string, object?)[] ps)
    {
        // Paths are collected before the update so the file deletes happen only after the rows no
        // longer point at them.
        var paths = new List<string>();
        using (var cmd = _conn.CreateCommand())
        {
            cmd.CommandText = "SELECT snapshot_path FROM files WHERE snapshot_path IS NOT NULL AND (" + where + ")";
            foreach (var (name, value) in ps) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
            using var r = cmd.ExecuteReader();
            while (r.Read()) paths.Add(r.GetString(0));
        }
        // Nothing to release, so the update is skipped entirely.
        if (paths.Count == 0) return;
        Exec("UPDATE files SET snapshot_path = NULL WHERE snapshot_path IS NOT NULL AND (" + where + ")", ps);
        // File deletion follows the row update; a failed delete leaves an orphan that the next
        // SweepCache removes.
        foreach (var p in paths) SnapshotCache.TryDelete(p);
    }

    /// <summary>Startup sweep. Releases the read copies of rows that are no longer
    /// 'pending'/'uploading' and deletes every cache file no such row references.
    /// Returns the number of files deleted.</summary>
    public int SweepCache()
    {
        lock (_lock)
        {
            // No cache directory means no copies exist, so no rows are released either.
            if (!Directory.Exists(CacheDir)) return 0;
            // Paths are compared after GetFullPath and case-insensitively, so a relative or
            // differently cased stored path still protects its file.
            var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = "SELECT snapshot_path FROM files WHERE snapshot_path IS NOT NULL " +
                    "AND status IN ('pending', 'uploading')";
                using var r = cmd.ExecuteReader();
                while (r.Read()) referenced.Add(Path.GetFullPath(r.GetString(0)));
            }
            // Rows that finished or were skipped lose their copies here, before the enumeration
            // below, so those files count as unreferenced.
            ReleaseSnapshotsLocked("status NOT IN ('pending', 'uploading')");
            int removed = 0;
            foreach (var file in Directory.EnumerateFiles(CacheDir))
            {
                // A file still referenced by a pending or uploading row is kept; everything else
                // in the folder is deleted and counted.
                if (referenced.Contains(Path.GetFullPath(file))) continue;
                SnapshotCache.TryDelete(file);
                removed++;
            }
            return removed;
        }
    }

    private long Now => _clock.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>Queue a file for upload with a known sha. This is also the rescan-
    /// recovery path: a 'failed' row with the same content is resurrected. Returns
    /// <c>false</c> when this content already has a row that is not 'failed', so the
    /// caller can back out.</summary>
    public bool Enqueue(FileEntry e)
    {
        // Without a sha there is no content match to check, so only the path-level UNIQUE
        // constraint can reject a duplicate.
        if (string.IsNullOrEmpty(e.Sha256)) return Insert(e, "pending", null);
        lock (_lock)
        {
            long? failedId = null;
            bool hasDone = false;
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = "SELECT id, status FROM files WHERE sync_id = $s AND sha256 = $sha";
                cmd.Parameters.AddWithValue("$s", e.SyncId);
                cmd.Parameters.AddWithValue("$sha", e.Sha256);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // With several failed rows for the same content, the first one read is
                    // revived.
                    if (r.GetString(1) == "failed") failedId ??= r.GetInt64(0);
                    else hasDone = true;
                }
            }
            // Any pending, uploading, done or skipped row with this content wins, even if a failed
            // row also exists.
            if (hasDone) return false;
            if (failedId is { } id)
            {
                // The old copy is released first, because the update below replaces the row's
                // snapshot path with the new one.
                ReleaseSnapshotsLocked("id = $id", ("$id", id));
                Exec(@"UPDATE files SET status = 'pending', attempts = 0, next_attempt_utc = 0, error = NULL, snapshot_path = $sp
WHERE id = $id", ("$sp", e.SnapshotPath), ("$id", id));
                return true;
            }
            return Insert(e, "pending", null);
        }
    }

    /// <summary>Record a file the content filter excluded, so counters stay truthful.
    /// Inserts nothing if the path is already queued (e.g. filter changed mid-sync).</summary>
    public bool MarkSkipped(FileEntry e, string? reason = null) => Insert(e, "skipped", reason);

    private bool Insert(FileEntry e, string status, string? error)
    {
        // INSERT OR IGNORE returns 0 rows on a UNIQUE(sync_id, path, file_size, mtime_utc) clash,
        // which becomes false.
        lock (_lock) return Exec(@"INSERT OR IGNORE INTO files (sync_id, event_id, path, file_size, mtime_utc, sha256, status, error, created_utc, snapshot_path)
VALUES ($s, $e, $p, $sz, $m, $sha, $st, $err, $now, $sp)",
            ("$s", e.SyncId), ("$e", e.EventId), ("$p", e.Path), ("$sz", e.FileSize), ("$m", e.MtimeUtc),
            ("$sha", e.Sha256), ("$st", status), ("$err", error), ("$now", Now),
            ("$sp", status == "pending" ? e.SnapshotPath : null)) > 0;
    }

    /// <summary>
    /// Atomically pick the next due file and mark it 'uploading'. Returns null when
    /// nothing is currently due. <paramref name="excludedSyncIds"/> leaves those syncs'
    /// files out of the pick. <paramref name="maxFutureMs"/> clamps the schedule: any
    /// pending row due further out than now + that is reset to now first.
    /// </summary>
    public QueueItem? ClaimNextDue(long nowUtc, IReadOnlyCollection<string>? excludedSyncIds = null,
        long? maxFutureMs = null)
    {
        lock (_lock)
        {
            using var tx = _conn.BeginTransaction();
            // Example: now 1000 with limit 500 pulls any row due after 1500 back to 1000, making
            // it claimable in this same call.
            if (maxFutureMs is { } limit)
            {
                using var c = _conn.CreateCommand();
                c.Transaction = tx;
                c.CommandText = "UPDATE files SET next_attempt_utc = $now " +
                                "WHERE status = 'pending' AND next_attempt_utc > $limit";
                c.Parameters.AddWithValue("$now", nowUtc);
                c.Parameters.AddWithValue("$limit", nowUtc + limit);
                c.ExecuteNonQuery();
            }
            using var cmd = _conn.CreateCommand();
            cmd.Transaction = tx;
            var excl = "";
            int i = 0;
            foreach (var id in excludedSyncIds ?? Array.Empty<string>())
            {
                // Each excluded id gets its own parameter ($x0, $x1, ...), so values are never
                // spliced into the SQL.
                var name = "$x" + i++;
                excl += (excl.Length == 0 ? "" : ",") + name;
                cmd.Parameters.AddWithValue(name, id);
            }
            cmd.CommandText = $@"SELECT {Columns} FROM files
WHERE status = 'pending' AND next_attempt_utc <= $now
{(excl.Length > 0 ? "AND sync_id NOT IN (" + excl + ")" : "")}
ORDER BY next_attempt_utc, id LIMIT 1";
            cmd.Parameters.AddWithValue("$now", nowUtc);
            QueueItem? item;
            using (var r = cmd.ExecuteReader()) item = r.Read() ? ReadItem(r) : null;
            // Returning without Commit disposes the transaction, which rolls back the clamp update
            // above.
            if (item is null) return null;

            using var upd = _conn.CreateCommand();
            upd.Transaction = tx;
            upd.CommandText = "UPDATE files SET status = 'uploading', attempts = attempts + 1 WHERE id = $id";
            upd.Parameters.AddWithValue("$id", item.Id);
            upd.ExecuteNonQuery();
            tx.Commit();
            // The returned copy reflects the update without another read.
            return item with { Status = "uploading", Attempts = item.Attempts + 1 };
        }
    }

    public void SetSha(long id, string sha256)
    {
        lock (_lock) Exec("UPDATE files SET sha256 = $sha WHERE id = $id", ("$sha", sha256), ("$id", id));
    }

    public void MarkDone(long id, string photoId)
    {
        lock (_lock)
        {
            // For done rows next_attempt_utc is reused as the completion time; CountsBySync reads
            // its maximum as the last upload time.
            Exec("UPDATE files SET status = 'done', photo_id = $pid, error = NULL, next_attempt_utc = $now WHERE id = $id",
                ("$pid", photoId), ("$now", Now), ("$id", id));
            // The upload is confirmed, so the cache copy has no further reader.
            ReleaseSnapshotsLocked("id = $id", ("$id", id));
        }
    }

    public void MarkFailed(long id, string error, long nextAttemptUtc, bool permanent)
    {
        lock (_lock)
        {
            // A transient failure goes back to pending with a later due time; attempts was already
            // counted at claim time.
            Exec("UPDATE files SET status = $st, error = $err, next_attempt_utc = $next WHERE id = $id",
                ("$st", permanent ? "failed" : "pending"), ("$err", error), ("$next", nextAttemptUtc), ("$id", id));
            // A permanently failed row is not claimed again, so its cache copy has no further reader.
            if (permanent) ReleaseSnapshotsLocked("id = $id", ("$id", id));
        }
    }

    /// <summary>Crash recovery: anything left 'uploading' is retried.</summary>
    public int ResetUploading()
    {
        // Attempts are left as they are, so a claim interrupted by a crash still counts.
        lock (_lock)
            return Exec("UPDATE files SET status = 'pending' WHERE status = 'uploading'");
    }

    public SyncCounts CountsBySync(string syncId)
    {
        lock (_lock)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = @"SELECT
  COALESCE(SUM(status = 'pending'), 0), COALESCE(SUM(status = 'uploading'), 0),
  COALESCE(SUM(status = 'done'), 0), COALESCE(SUM(status = 'failed'), 0),
  COALESCE(SUM(status = 'skipped'), 0),
  MAX(CASE WHEN status = 'done' THEN next_attempt_utc END)
FROM files WHERE sync_id = $s";
            cmd.Parameters.AddWithValue("$s", syncId);
            using var r = cmd.ExecuteReader();
            r.Read();
            return new SyncCounts(r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4),
                r.IsDBNull(5) ? null : r.GetInt64(5));
        }
    }

    /// <summary>Reset permanently failed items of a sync to pending.</summary>
    public int RetryFailed(string syncId)
    {
        lock (_lock)
            return Exec("UPDATE files SET status = 'pending', next_attempt_utc = 0, attempts = 0 WHERE sync_id = $s AND status = 'failed'",
                ("$s", syncId));
    }

    /// <summary>Drop a sync's queue rows together with their read copies.</summary>
    public int DeleteSync(string syncId)
    {
        lock (_lock)
        {
            // Release the read copies while the rows still point at them.
            ReleaseSnapshotsLocked("sync_id = $s", ("$s", syncId));
            return Exec("DELETE FROM files WHERE sync_id = $s", ("$s", syncId));
        }
    }

    /// <summary>Same content was already uploaded for this event (e.g. the ledger got wiped).</summary>
    public bool ExistsDoneWithSha(string eventId, string sha256)
    {
        lock (_lock)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT 1 FROM files WHERE event_id = $e AND sha256 = $sha AND status = 'done' LIMIT 1";
            cmd.Parameters.AddWithValue("$e", eventId);
            cmd.Parameters.AddWithValue("$sha", sha256);
            // Matching is per event across all syncs, not per sync.
            return cmd.ExecuteScalar() != null;
        }
    }

    /// <summary>Photo id of a file with this content already uploaded for this event, or
    /// <c>null</c> when there is none.</summary>
    public string? GetDonePhotoIdBySha(string eventId, string sha256)
    {
        lock (_lock)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT photo_id FROM files WHERE event_id = $e AND sha256 = $sha " +
                              "AND status = 'done' AND photo_id IS NOT NULL ORDER BY id LIMIT 1";
            cmd.Parameters.AddWithValue("$e", eventId);
            cmd.Parameters.AddWithValue("$sha", sha256);
            // The oldest done row wins when several match.
            return cmd.ExecuteScalar() as string;
        }
    }

    public QueueItem? Get(long id)
    {
        lock (_lock)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = $"SELECT {Columns} FROM files WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            return r.Read() ? ReadItem(r) : null;
        }
    }

    public void Dispose() => _conn.Dispose();

    private static QueueItem ReadItem(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt64(4), r.GetInt64(5),
        r.IsDBNull(6) ? null : r.GetString(6), r.GetString(7), r.GetInt32(8), r.GetInt64(9),
        r.IsDBNull(10) ? null : r.GetString(10), r.IsDBNull(11) ? null : r.GetString(11), r.GetInt64(12),
        r.IsDBNull(13) ? null : r.GetString(13));

    private int Exec(string sql, params (string, object?)[] ps)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in ps) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }
}

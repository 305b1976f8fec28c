namespace BrariVel.Core.Data;

/// <summary>
/// Queued file; SnapshotPath defaults to null and may be omitted.
/// </summary>
public sealed record QueueItem(
    long Id,
    string SyncId,
    string EventId,
    string Path,
    long FileSize,
    long MtimeUtc,
    string? Sha256,
    string Status,
    int Attempts,
    long NextAttemptUtc,
    string? PhotoId,
    string? Error,
    long CreatedUtc,
    string? SnapshotPath = null);

/// <summary>
/// Counts by status; LastDoneUtc may be null.
/// </summary>
public sealed record SyncCounts(
    int Pending,
    int Uploading,
    int Done,
    int Failed,
    int Skipped,
    long? LastDoneUtc);

/// <summary>
/// A file found in a watched folder; the sha and the cache copy are known only once it is read.
/// </summary>
public sealed record FileEntry(
    string SyncId,
    string EventId,
    string Path,
    long FileSize,
    long MtimeUtc,
    string? Sha256 = null,
    string? SnapshotPath = null);

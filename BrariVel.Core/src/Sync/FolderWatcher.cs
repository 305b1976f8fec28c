using System.Collections.Concurrent;
using BrariVel.Core.Data;
using BrariVel.Core.Settings;
using Microsoft.Extensions.Logging;

namespace BrariVel.Core.Sync;

/// <summary>
/// Timing and policy knobs for file-readiness detection.
/// </summary>
public sealed record ReadinessOptions
{
    /// <summary>
    /// How long a file's length must remain unchanged before it is considered
    /// stable. One second covers a slow local write or a network save without
    /// feeling laggy. This is a heuristic, not a guarantee against every
    /// writer pattern (fragmented network shares, delayed flush, antivirus
    /// scanning on access, bursty size growth).
    /// </summary>
    public TimeSpan StableDelay { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// After this long without seeing a stable state, the file is reported to
    /// a human rather than silently dropped, so a stuck file cannot disappear
    /// without explanation.
    /// </summary>
    public TimeSpan GiveUpAfter { get; init; } = TimeSpan.FromMinutes(2);
}

/// <summary>
/// Configuration for the on-demand belvinex folder watcher.
/// </summary>
public sealed record FolderWatcherOptions
{
    /// <summary>
    /// Each options instance gets its own ReadinessOptions. A with-expression on
    /// FolderWatcherOptions copies the reference, but ReadinessOptions is init-only, so sharing it
    /// cannot leak changes. With the defaults, GiveUpAfter of 2 minutes and RescanInterval of 30
    /// seconds allow about four safety sweeps (120 / 30) before a file is reported. Raising
    /// RescanInterval toward GiveUpAfter leaves fewer retries.
    /// </summary>
    public ReadinessOptions Readiness { get; init; } = new();

    /// <summary>
    /// How often the safety scan re-checks every tracked file on top of the
    /// OS filesystem-change notification. The notification is the fast path;
    /// this periodic sweep catches the events the OS occasionally drops, and
    /// is what gives a file its chance to stabilize next time.
    /// </summary>
    public TimeSpan RescanInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The <see cref="FileSystemWatcher.InternalBufferSize"/> in bytes. Windows
    /// reports filesystem changes through a fixed-size kernel buffer; if bursts
    /// overflow it, events are lost and the watcher reports an Error event. The
    /// .NET default (8KB) is often too small for a save-heavy session. A larger
    /// buffer (max 64KB on Windows) cuts overflow risk; the related
    /// InternalBufferOverflowException can also mean "too many events," not just
    /// "buffer too small," so it is also mitigated by how little work the handler
    /// does and by watching a scoped directory rather than a broad volume.
    /// </summary>
    public int InternalBufferSize { get; init; } = 64 * 1024;

    /// <summary>
    /// Maximum concurrent readiness checks. A realtime event and the periodic
    /// scan can both try to handle the same file, or a watcher event could
    /// enumerate many files at once, so cap how many checks run simultaneously.
    /// </summary>
    public int MaxConcurrentChecks { get; init; } = 4;

    /// <summary>
    /// After a file is reported as abandoned, suppress new reports for it for
    /// this long. Prevents repeated user-facing warnings for a permanently
    /// locked or broken file.
    /// </summary>
    public TimeSpan GiveUpCooldown { get; init; } = TimeSpan.FromSeconds(60);
}

/// <summary>
/// Watches one folder for photos and queues each finished file once. A file is identified by path,
/// size and write time, so a rewritten file counts as new.
/// </summary>
public sealed class FolderWatcher : IDisposable, IAsyncDisposable
{
    private static readonly string[] Extensions = [".jpg", ".jpeg", ".png"];

    private readonly SyncConfig _sync;
    private readonly QueueDb _db;
    private readonly FolderWatcherOptions _opt;
    private readonly FileReadiness _readiness;
    private readonly ILogger? _log;
    private readonly TimeProvider _clock;

    private readonly SemaphoreSlim _checkSlots;
    private readonly ConcurrentDictionary<string, Task> _inFlight = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _known = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, DateTimeOffset> _gaveUp = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _gate = new();
    private readonly SemaphoreSlim _rescanLock = new(1, 1);

    private FileSystemWatcher? _fsw;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private WatcherStatus _status;

    public FolderWatcher(
        SyncConfig sync, QueueDb db,
        FolderWatcherOptions? options = null,
        ILogger? logger = null,
        TimeProvider? clock = null)
    {
        _sync = sync;
        _db = db;
        _opt = options ?? new FolderWatcherOptions();
        _readiness = new FileReadiness(_opt.Readiness);
        _log = logger;
        _clock = clock ?? TimeProvider.System;

        // At least one slot. A count of zero would make every check wait forever.
        _checkSlots = new SemaphoreSlim(Math.Max(1, _opt.MaxConcurrentChecks));
    }

    public WatcherStatus Status => _status;
    public int PendingChecks => _inFlight.Count;

    public void Start(bool initialScan = false)
    {
        using (_gate.EnterScope())
        {
            if (_cts is not null) return;

            _cts = new CancellationTokenSource();

            // Pre-existing files are skipped only on request. Marking them known keeps later
            // rescans from queueing them.
            if (initialScan && !_sync.UploadExisting && Directory.Exists(_sync.FolderPath))
                foreach (var path in EnumerateCandidates())
                    if (TryEntry(path, out var existing))
                    {
                        _db.MarkSkipped(existing, "existed before sync started");
                        _known[Key(existing)] = 0;
                    }

            TryCreateWatcher();   // dead folder must not kill the loop
            var ct = _cts.Token;
            _loop = Task.Run(() => RescanLoopAsync(ct));
        }
    }

    public void Stop() => BeginStop();

    public async Task StopAsync()
    {
        var tasks = BeginStop();
        if (tasks.Count == 0) return;

        try
        {
            await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }
        catch (TimeoutException) { /* abandoned; token is cancelled */ }
        catch (OperationCanceledException) { }
    }

    private List<Task> BeginStop()
    {
        var tasks = new List<Task>();

        CancellationTokenSource cts;
        using (_gate.EnterScope())
        {
            // Repeated stops return no tasks.
            if (_cts is null) return tasks;
            cts = _cts;
            _cts = null;

            DisposeWatcher();
            if (_loop is not null) tasks.Add(_loop);
            _loop = null;
        }

        // Cancel outside the lock. In-flight tasks are gathered after cancelling so each one sees
        // the token.
        cts.Cancel();
        tasks.AddRange(_inFlight.Values);
        SetStatus(WatcherStatus.Stopped);
        return tasks;
    }

    public void Dispose() => Stop();

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

public async Task RescanNowAsync(CancellationToken ct = default)
{
    // Token may be gone if we've been stopped — that's fine, just do nothing.
    if (CurrentToken() is not { } stopToken) return;
    using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, stopToken);

    // Never creates the folder.
    if (!Directory.Exists(_sync.FolderPath))
    {
        SetStatus(WatcherStatus.FolderMissing);
        using (_gate.EnterScope()) DisposeWatcher();
        return;
    }
    using (_gate.EnterScope())
    {
        // If the folder reappeared while running, watching resumes here.
        if (_cts is not null && _fsw is null) TryCreateWatcher();
    }

    // Only one rescan runs at a time. Timer ticks and watcher errors can overlap.
    await _rescanLock.WaitAsync(linked.Token).ConfigureAwait(false);
    try
    {
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var now = _clock.GetUtcNow();

        foreach (var path in EnumerateCandidates())
        {
            if (!TryEntry(path, out var entry)) continue;
            var key = Key(entry);
            present.Add(key);

            // Known keys cover both enqueued and skipped files.
            if (_known.ContainsKey(key)) continue;                   // processed (or skipped)
            if (_gaveUp.TryGetValue(key, out var gaveAt) &&
                now - gaveAt < _opt.GiveUpCooldown) continue;  // let it settle

            // Uses the stop token, not the linked one. Cancelling the caller's token ends the scan
            // but not files already dispatched.
            Dispatch(path, stopToken);
        }

        // Drop memory for anything deleted/renamed away, so a recreation rescans.
        foreach (var k in _known.Keys) if (!present.Contains(k)) _known.TryRemove(k, out _);
        foreach (var k in _gaveUp.Keys) if (!present.Contains(k)) _gaveUp.TryRemove(k, out _);
    }
    finally
    {
        _rescanLock.Release();
    }
}

    public async Task WaitForIdleAsync(CancellationToken ct = default)
    {
        while (true)
        {
            // Dispatches can start while we wait, so keep looping until none are left.
            var tasks = _inFlight.Values.ToArray();
            if (tasks.Length == 0) return;
            try { await Task.WhenAll(tasks).WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        }
    }

    public static bool IsEligible(string path)
    {
        var name = Path.GetFileName(path);
        if (string.IsNullOrEmpty(name) || name.StartsWith('~') || name.StartsWith('.')) return false;

        var ext = Path.GetExtension(name);
        if (ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".part", StringComparison.OrdinalIgnoreCase)) return false;
        if (!Extensions.Any(x => x.Equals(ext, StringComparison.OrdinalIgnoreCase))) return false;

        try
        {
            // Watcher events are not filtered by attributes, so hidden and system files are
            // rejected here too.
            var attrs = File.GetAttributes(path);
            if ((attrs & (FileAttributes.Hidden | FileAttributes.System)) != 0) return false;
        }
        catch (IOException)                { return false; }
        catch (UnauthorizedAccessException) { return false; }

        return true;
    }

    private CancellationToken? CurrentToken()
    {
        var cts = _cts;
        if (cts is null) return null;
        // Token throws once the source is disposed. Treat that as stopped.
        try { return cts.Token; }
        catch (ObjectDisposedException) { return null; }
    }

    private IEnumerable<string> EnumerateCandidates()
    {
        IEnumerable<string> files;
        try
        {
            // Materialized inside the try. Enumeration errors surface here rather than in the
            // loop, which can't yield inside a try with catch.
            files = Directory.EnumerateFiles(_sync.FolderPath, "*", new EnumerationOptions
            {
                RecurseSubdirectories = _sync.IncludeSubfolders,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            }).ToList();
        }
        catch (IOException) { yield break; }
        catch (UnauthorizedAccessException) { yield break; }

        foreach (var f in files)
            if (IsEligible(f)) yield return f;
    }

    // ---------- per-file pipeline ----------

    private void Dispatch(string path, CancellationToken ct)
    {
        if (ct.IsCancellationRequested) return;

        var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // One check per path at a time. Repeated events for a file being checked are dropped. The
        // gate is registered before work starts, so StopAsync and WaitForIdleAsync always see it.
        if (!_inFlight.TryAdd(path, gate.Task)) return;

        _ = Task.Run(async () =>
        {
            try
            {
                await ProcessAsync(path, ct).ConfigureAwait(false);
            }
            finally
            {
                // Removes the entry only while it still maps to this gate.
                _inFlight.TryRemove(new KeyValuePair<string, Task>(path, gate.Task));
                gate.TrySetResult();
            }
        }, CancellationToken.None);
    }

    private async Task ProcessAsync(string path, CancellationToken ct)
    {
        var holdingSlot = false;
        try
        {
            await _checkSlots.WaitAsync(ct).ConfigureAwait(false);
            // Release only a slot actually taken. Cancellation can end the wait.
            holdingSlot = true;

            // Events arrive for any file, and the file may be gone by now.
            if (!IsEligible(path)) return;

            if (!await _readiness.IsReadyAsync(path, ct).ConfigureAwait(false))
            {
                // A cancelled wait is not recorded as a give-up.
                if (ct.IsCancellationRequested) return; // Stop(), not a timing give-up.
                if (TryEntry(path, out var pending)) _gaveUp[Key(pending)] = _clock.GetUtcNow();
                _log?.LogInformation("File never finished writing (will retry after cooldown): {Path}", path);
                return;
            }

            if (!TryEntry(path, out var entry)) return; // vanished since readiness

            var snap = SnapshotCache.TryTake(path, _db.CacheDir, null);
            // Snapshot size and write time must match the entry. A mismatch means the file changed
            // during the copy. The file is not marked known, so a later scan retries it.
            if (snap is null || snap.Size != entry.FileSize || snap.MtimeUtcMs != entry.MtimeUtc)
            {
                SnapshotCache.TryDelete(snap?.Path);
                _log?.LogInformation("File changed while copying (will retry on next scan): {Path}", path);
                return;
            }

            entry = entry with { SnapshotPath = snap.Path, Sha256 = snap.Sha256 };
            var key = Key(entry);
            // Marked known before enqueueing, so a duplicate is not retried either.
            _known[key] = 0;
            _gaveUp.TryRemove(key, out _);

            var inserted = _db.Enqueue(entry);
            if (!inserted) SnapshotCache.TryDelete(snap.Path); // duplicate; queue row keeps its own
            if (inserted)
            {
                _log?.LogInformation("Enqueued {Path}", path);
                try { FileEnqueued?.Invoke(this, EventArgs.Empty); }
                catch (Exception ex) { _log?.LogWarning(ex, "FileEnqueued handler failed"); }
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (Exception ex) { _log?.LogWarning(ex, "Failed to process {Path}", path); }
        finally
        {
            if (holdingSlot) _checkSlots.Release();
        }
    }

    private bool TryEntry(string path, out FileEntry entry)
    {
        try
        {
            var fi = new FileInfo(path);
            if (fi.Exists)
            {
                entry = new FileEntry(
                    _sync.Id, _sync.EventId,
                    Path: fi.FullName,
                    FileSize: fi.Length,
                    MtimeUtc: new DateTimeOffset(fi.LastWriteTimeUtc).ToUnixTimeMilliseconds());
                return true;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        entry = null!;
        return false;
    }

    /// <summary>
    /// E.g. "/p/a.jpg|2048|1000". A change in size or write time gives a new key.
    /// </summary>
    private static string Key(FileEntry e) => $"{e.Path}|{e.FileSize}|{e.MtimeUtc}";

    // ---------- watcher plumbing ----------

    private async Task RescanLoopAsync(CancellationToken ct)
    {
        // The first rescan runs one interval after start, not immediately.
        using var timer = new PeriodicTimer(_opt.RescanInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                try { await RescanNowAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                catch (Exception ex) { _log?.LogWarning(ex, "Rescan failed for {Folder}", _sync.FolderPath); }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void TryCreateWatcher()
    {
        if (!Directory.Exists(_sync.FolderPath))
        {
            SetStatus(WatcherStatus.FolderMissing);
            return;
        }

        try
        {
            var fsw = new FileSystemWatcher(_sync.FolderPath)
            {
                IncludeSubdirectories = _sync.IncludeSubfolders,
                InternalBufferSize = _opt.InternalBufferSize,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            fsw.Created += (_, e) =>
            {
                OnFsEvent(e.FullPath);
            };
            fsw.Changed += (_, e) =>
            {
                OnFsEvent(e.FullPath);
            };
            fsw.Renamed += (_, e) =>
            {
                // Forgetting the old path lets a file created there later be processed.
                Forget(e.OldFullPath);
                OnFsEvent(e.FullPath);
            };
            fsw.Deleted += (_, e) =>
            {
                Forget(e.FullPath);
            };
            fsw.Error += (_, e) =>
            {
                _log?.LogWarning(e.GetException(), "Watcher error; rescanning {Folder}", _sync.FolderPath);
                // Events may have been dropped, so a full rescan catches up.
                if (CurrentToken() is { } ct) _ = Task.Run(() => SafeRescan(ct));
            };
            fsw.EnableRaisingEvents = true;
            _fsw = fsw;
            SetStatus(WatcherStatus.Watching);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException)
        {
            SetStatus(WatcherStatus.FolderMissing);
        }
    }

    private void Forget(string path)
    {
        // Full path plus "|" matches every key for that exact path, whatever its size or time. It
        // won't match a longer name such as "a.jpg.bak".
        var prefix = Path.GetFullPath(path) + "|";
        foreach (var k in _known.Keys)
            if (k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) _known.TryRemove(k, out _);
        foreach (var k in _gaveUp.Keys)
            if (k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) _gaveUp.TryRemove(k, out _);
    }

    private async Task SafeRescan(CancellationToken ct)
    {
        try { await RescanNowAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _log?.LogWarning(ex, "Rescan failed"); }
    }

    private void OnFsEvent(string path)
    {
        if (CurrentToken() is not { IsCancellationRequested: false } ct) return;
        Dispatch(path, ct);
    }

    private void DisposeWatcher()
    {
        if (_fsw is null) return;
        // Stop events before disposing so no handler starts mid-teardown.
        _fsw.EnableRaisingEvents = false;
        _fsw.Dispose();
        _fsw = null;
    }

    private void SetStatus(WatcherStatus s)
    {
        // StatusChanged fires only on an actual change.
        if (_status == s) return;
        _status = s;
        try { StatusChanged?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { _log?.LogWarning(ex, "StatusChanged handler failed"); }
    }

    public event EventHandler? FileEnqueued;
    public event EventHandler? StatusChanged;
}

public sealed record Snapshot(string Path, long Size, long MtimeUtcMs, string? Sha256 = null);

/*
 * Runs one background loop that asks QueueDb for the next due row of an unpaused sync, shrinks the
 * photo, uploads it through IBelvinexApi and writes the outcome back to the database. Start
 * launches the loop, Wake cuts short its idle wait, and StopAsync cancels it and waits for it to
 * end. Each failure becomes a timed retry, an offline retry, a blocked sync, a sign-out or a
 * permanent failure. The last error for each sync is kept in memory for display, and Changed fires
 * around each row so listeners can refresh.
 */
using System.Collections.Concurrent;
using System.Net;
using BrariVel.Core.Api;
using BrariVel.Core.Data;
using BrariVel.Core.Imaging;
using Microsoft.Extensions.Logging;

namespace BrariVel.Core.Sync;

/// <summary>Turns a photo file into what is uploaded.</summary>
public interface IPhotoProcessor
{
    ProcessedPhoto Process(string path, int maxLongEdge);
}

public sealed class DefaultPhotoProcessor : IPhotoProcessor
{
    public static readonly DefaultPhotoProcessor Instance = new();
    /// <summary>
    /// Delegates to the static PhotoProcessor so the engine can call processing through the
    /// interface.
    /// </summary>
    public ProcessedPhoto Process(string path, int maxLongEdge) => PhotoProcessor.Process(path, maxLongEdge);
}

public sealed class SyncBlockedEventArgs(string syncId, string reason) : EventArgs
{
    public string SyncId { get; } = syncId;
    public string Reason { get; } = reason;
}

public sealed class SyncStatusEventArgs(IReadOnlyList<SyncView> syncs, bool isOffline) : EventArgs
{
    public IReadOnlyList<SyncView> Syncs { get; } = syncs;
    public bool IsOffline { get; } = isOffline;
}

/// <summary>
/// The upload worker: claims one due queue row at a time, shrinks the photo and uploads it to its
/// event, and sorts each failure into done, retry later, blocked, signed out or failed for good.
/// </summary>
public sealed class SyncEngine
{
    /// <summary>
    /// Retryable HTTP failures are retried only while a row has fewer attempts than this; after
    /// that they go to the permanent branch.
    /// </summary>
    private const int MaxAttempts = 8;
    private static readonly TimeSpan FirstBackoff = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(1);
    private static readonly TimeSpan OfflineRetry = TimeSpan.FromSeconds(15);

    /// <summary>Rows fall due without a wake-up (backoff ends), so an idle worker looks again this often.</summary>
    private static readonly TimeSpan IdleWait = TimeSpan.FromSeconds(5);

    private readonly QueueDb _db;
    private readonly IBelvinexApi _api;
    private readonly Func<IReadOnlyCollection<string>> _pausedSyncIds;
    private readonly Func<int> _maxLongEdge;
    private readonly IPhotoProcessor _processor;
    private readonly ILogger? _log;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Keyed by sync id, it holds the latest failure message, and the next completed row of that
    /// sync removes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _lastErrors = new();
    /// <summary>
    /// With a maximum count of one, any number of Wake calls made before the loop waits collapse
    /// into a single release.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly Lock _gate = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// The loop sets this on a worker thread while IsOffline reads it from other threads, hence
    /// volatile.
    /// </summary>
    private volatile bool _offline;

    public SyncEngine(QueueDb db, IBelvinexApi api, Func<IReadOnlyCollection<string>> pausedSyncIds,
        Func<int> maxLongEdge, ILogger? logger = null, TimeProvider? clock = null)
    {
        _db = db;
        _api = api;
        _pausedSyncIds = pausedSyncIds;
        _maxLongEdge = maxLongEdge;
        _processor = DefaultPhotoProcessor.Instance;
        _log = logger;
        _clock = clock ?? TimeProvider.System;
    }

    public bool IsOffline => _offline;

    public event EventHandler? Changed;
    public event EventHandler<SyncBlockedEventArgs>? SyncBlocked;
    public event EventHandler? SignedOut;

    public string? LastError(string syncId) => _lastErrors.GetValueOrDefault(syncId);

    public void Start()
    {
        using (_gate.EnterScope())
        {
            // A second Start while running does nothing, and the token is copied to a local so the
            // loop keeps it after StopAsync clears the fields.
            if (_cts is not null) return;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _loop = Task.Run(() => RunAsync(ct));
        }
    }

    /// <summary>Something new may be due: a file was queued, a sync resumed, failures retried.</summary>
    public void Wake()
    {
        // Release throws when the count is already one, which only means a wake is pending.
        try { _wake.Release(); }
        catch (SemaphoreFullException) { } // already woken
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? cts;
        Task? loop;
        using (_gate.EnterScope())
        {
            (cts, loop) = (_cts, _loop);
            (_cts, _loop) = (null, null);
        }
        if (cts is null) return;
        await cts.CancelAsync().ConfigureAwait(false);
        // The source is disposed only after the loop has finished with its token.
        await loop!.ConfigureAwait(false);
        cts.Dispose();
    }

    private long Now => _clock.GetUtcNow().ToUnixTimeMilliseconds();

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Paused sync ids are read again on every pass, so pausing or resuming takes effect at
            // the next claim without a restart.
            var item = _db.ClaimNextDue(Now, _pausedSyncIds(), (long)MaxBackoff.TotalMilliseconds);
            if (item is null)
            {
                try
                {
                    // Returns after a Wake or after IdleWait, and either way the loop claims
                    // again; cancellation surfaces as OperationCanceledException.
                    await _wake.WaitAsync(IdleWait, ct).ConfigureAwait(false);
                    // The rows that failed offline may be paused or gone, so no upload would clear the flag.
                    if (_offline && await _api.CheckConnectivityAsync(ct).ConfigureAwait(false))
                    {
                        _offline = false;
                        RaiseChanged();
                    }
                }
                catch (OperationCanceledException) { return; }
                continue;
            }
            RaiseChanged();
            try
            {
                await UploadAsync(item, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return; // the row stays 'uploading' until ResetUploading on the next start
            }
            catch (SignedOutException e)
            {
                // The row is recorded as a non-permanent failure before the sign-out is reported.
                _db.MarkFailed(item.Id, e.Message, 0, permanent: false);
                RaiseChanged();
                // Stopped here, so the host's StopAsync from the handler has nothing to wait for.
                using (_gate.EnterScope())
                    if (_cts?.Token == ct) (_cts, _loop) = (null, null);
                SignedOut?.Invoke(this, EventArgs.Empty);
                return;
            }
            catch (Exception e)
            {
                // Any other exception is classified by Fail, and the loop moves on to the next
                // row.
                Fail(item, e);
            }
            RaiseChanged();
        }
    }

    private async Task UploadAsync(QueueItem item, CancellationToken ct)
    {
        // Uses the snapshot copy while it still exists, otherwise the original path.
        var source = item.SnapshotPath is { } copy && File.Exists(copy) ? copy : item.Path;
        var photo = _processor.Process(source, _maxLongEdge());
        // The hash is saved only on the first pass for a row.
        if (item.Sha256 is null) _db.SetSha(item.Id, photo.Sha256);
        // The same content already went to this event from another row: nothing to send.
        var photoId = _db.GetDonePhotoIdBySha(item.EventId, photo.Sha256);
        if (photoId is null)
        {
            var name = Path.GetFileName(item.Path);
            // The master keeps the original file name when the original bytes were kept; otherwise
            // the extension becomes .jpg, e.g. IMG_1.heic is sent as IMG_1.jpg.
            var result = await _api.UploadAsync(new UploadRequest(item.EventId, name, photo.FileSize, photo.Sha256,
                photo.Master, photo.KeptOriginal ? name : Path.ChangeExtension(name, ".jpg"), photo.Thumb,
                photo.ThumbType), ct).ConfigureAwait(false);
            photoId = result.PhotoId;
        }
        _db.MarkDone(item.Id, photoId);
        // Clears the offline flag and this sync's last error after every completed row, including
        // rows settled by the duplicate check without contacting the server.
        _offline = false;
        _lastErrors.TryRemove(item.SyncId, out _);
    }

    private void Fail(QueueItem item, Exception e)
    {
        switch (e)
        {
            case OfflineException:
                // Offline failures retry after 15 s whatever the attempt count, and they set the
                // flag that the idle branch later clears through a connectivity check.
                _db.MarkFailed(item.Id, e.Message, Now + (long)OfflineRetry.TotalMilliseconds, permanent: false);
                _offline = true;
                return;
            // These statuses are treated as blocking the whole sync, and SyncBlocked reports which
            // sync and why.
            case ApiException { StatusCode: HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Gone }:
                _db.MarkFailed(item.Id, e.Message, 0, permanent: false);
                SyncBlocked?.Invoke(this, new SyncBlockedEventArgs(item.SyncId, e.Message));
                return;
            case ApiException api when IsRetryable(api.StatusCode) && item.Attempts < MaxAttempts:
                // A Retry-After from the server wins over the computed backoff; e.g. a 503 on
                // attempt 3 without one waits 30 s × 2² = 120 s.
                var wait = api.RetryAfter ?? Backoff(item.Attempts);
                _db.MarkFailed(item.Id, e.Message, Now + (long)wait.TotalMilliseconds, permanent: false);
                break;
            default:
                // UnsupportedImageException, an IOException reading the file, any other ApiException.
                if (e is not (UnsupportedImageException or IOException or ApiException))
                    _log?.LogWarning(e, "Upload of {Path} failed", item.Path);
                _db.MarkFailed(item.Id, e.Message, 0, permanent: true);
                break;
        }
        // Offline and blocked cases return before this line, so only retry and permanent failures
        // update what LastError returns.
        _lastErrors[item.SyncId] = e.Message;
    }

    private static bool IsRetryable(HttpStatusCode status) =>
        status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || (int)status >= 500;

    /// <summary>30 s, 60 s, 120 s, ... for attempts 1, 2, 3, capped at an hour.</summary>
    private static TimeSpan Backoff(int attempts)
    {
        // Math.Max stops attempt 0 from halving the first wait to 15 s; attempt 7 gives 30 s × 64
        // = 32 min, and anything past an hour is capped.
        var wait = FirstBackoff * Math.Pow(2, Math.Max(0, attempts - 1));
        return wait < MaxBackoff ? wait : MaxBackoff;
    }

    private void RaiseChanged()
    {
        // Handler exceptions are logged and swallowed so a failing subscriber cannot stop the
        // upload loop.
        try { Changed?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { _log?.LogWarning(ex, "Changed handler failed"); }
    }
}

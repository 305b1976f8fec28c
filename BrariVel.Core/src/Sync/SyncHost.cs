/*
 * The sync list, the watchers and the running flag are kept under one lock, and settings are saved
 * after each change to the syncs or their pause flags. StartAsync first resets interrupted rows
 * and sweeps the cache, then creates the watchers, rescans each once and finally starts the
 * engine. StopAsync stops the watchers first and then the engine. Watchers put files in the
 * QueueDb and wake the engine, which reads paused syncs through the PausedSyncIds delegate. The
 * engine's events are passed on: a blocked sync is paused, and a sign-out stops everything and
 * clears the token. Each change raises Changed with a fresh Snapshot.
 */
using BrariVel.Core.Api;
using BrariVel.Core.Auth;
using BrariVel.Core.Data;
using BrariVel.Core.Settings;
using Microsoft.Extensions.Logging;

namespace BrariVel.Core.Sync;

/// <summary>
/// Joins the parts: the settings, the token store, the API, the queue, one FolderWatcher per sync
/// and the upload engine. Every change to the syncs is saved at once.
/// </summary>
public sealed class SyncHost : IDisposable
{
    private readonly AppPaths _paths;
    private readonly QueueDb _db;
    private readonly FolderWatcherOptions? _watcherOptions;
    private readonly ILogger? _log;
    private readonly TimeProvider _clock;
    private readonly SyncEngine _engine;
    /// <summary>
    /// Keyed by SyncConfig.Id, and empty while the host is stopped.
    /// </summary>
    private readonly Dictionary<string, FolderWatcher> _watchers = [];
    /// <summary>Guards the sync list, the watchers and the running flag.</summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// AddSync starts a watcher only while this is true; otherwise StartAsync creates the watcher
    /// later.
    /// </summary>
    private bool _running;

    public SyncHost(AppPaths paths, AppSettings settings, ITokenStore tokens, IBelvinexApi api, QueueDb db,
        FolderWatcherOptions? watcherOptions = null, ILogger? logger = null, TimeProvider? clock = null)
    {
        _paths = paths;
        Settings = settings;
        Tokens = tokens;
        Api = api;
        _db = db;
        _watcherOptions = watcherOptions;
        _log = logger;
        _clock = clock ?? TimeProvider.System;
        // MaxLongEdge is read through a lambda, so a saved change reaches later uploads without
        // rebuilding the engine.
        _engine = new SyncEngine(db, api, PausedSyncIds, () => Settings.MaxLongEdge, logger: logger, clock: _clock);
        _engine.Changed += (_, _) => RaiseChanged();
        _engine.SyncBlocked += OnSyncBlocked;
        // The handler returns at once; the sign-out, which awaits the engine's own stop, runs on
        // the thread pool.
        _engine.SignedOut += (_, _) => _ = Task.Run(OnSignedOutAsync);
    }

    public AppSettings Settings { get; }
    public IBelvinexApi Api { get; }
    public ITokenStore Tokens { get; }
    /// <summary>
    /// Asks the store each time; nothing is cached.
    /// </summary>
    public bool IsSignedIn => Tokens.Load() is not null;
    public string? Email => Tokens.LoadEmail();
    public bool IsOffline => _engine.IsOffline;

    public bool AllPaused
    {
        // With no syncs this is false, so an empty list is not reported as all paused.
        get { using (_gate.EnterScope()) return Settings.Syncs.Count > 0 && Settings.Syncs.All(s => s.Paused); }
    }

    public event EventHandler<SyncStatusEventArgs>? Changed;
    public event EventHandler<SyncBlockedEventArgs>? SyncBlocked;
    public event EventHandler? SignedOut;

    public async Task StartAsync()
    {
        List<FolderWatcher> started;
        using (_gate.EnterScope())
        {
            // A second call while the host is running returns without doing anything.
            if (_running) return;
            _running = true;
            // Before any watcher runs: a crash may have left rows 'uploading' and copies behind.
            _db.ResetUploading();
            _db.SweepCache();
            // ToList runs StartWatcher for every sync while the lock is held; the rescans below
            // cover files that are already present.
            started = Settings.Syncs.Select(s => StartWatcher(s, initialScan: false)).ToList();
        }
        // The watchers' timers rescan only after an interval; files that came while the app was
        // closed are picked up now.
        await Task.WhenAll(started.Select(w => w.RescanNowAsync())).ConfigureAwait(false);
        // The engine starts only after every initial rescan has finished.
        _engine.Start();
        RaiseChanged();
    }

    public async Task StopAsync()
    {
        List<FolderWatcher> watchers;
        using (_gate.EnterScope())
        {
            // Cleared first, so an AddSync racing with the stop starts no new watcher. The
            // watchers are stopped outside the lock, because its scope can't be held across an
            // await.
            _running = false;
            watchers = [.. _watchers.Values];
            _watchers.Clear();
        }
        await Task.WhenAll(watchers.Select(w => w.StopAsync())).ConfigureAwait(false);
        await _engine.StopAsync().ConfigureAwait(false);
        RaiseChanged();
    }

    public async Task SignOutAsync()
    {
        await StopAsync().ConfigureAwait(false);
        // The token is cleared only after the stop, so IsSignedIn stays true until the watchers
        // and the engine have stopped.
        Tokens.Clear();
    }

    public void PauseAll() => SetPaused(_ => true, true);
    public void ResumeAll() => SetPaused(_ => true, false);
    public void PauseSync(string id) => SetPaused(s => s.Id == id, true);
    public void ResumeSync(string id) => SetPaused(s => s.Id == id, false);

    public void AddSync(SyncConfig config)
    {
        FolderWatcher? watcher = null;
        using (_gate.EnterScope())
        {
            // Overwrites the caller's Id, and that same object is what is stored in Settings.
            config.Id = Guid.NewGuid().ToString("N");
            Settings.Syncs.Add(config);
            SaveSettingsLocked();
            if (_running) watcher = StartWatcher(config, initialScan: true);
        }
        // The rescan is not awaited, so AddSync returns before it ends.
        if (watcher is not null) _ = watcher.RescanNowAsync();
        RaiseChanged();
    }

    public void RemoveSync(string id)
    {
        FolderWatcher? watcher;
        using (_gate.EnterScope())
        {
            // An unknown id finds no watcher and removes no sync, but the settings are still saved
            // and DeleteSync still runs.
            _watchers.Remove(id, out watcher);
            Settings.Syncs.RemoveAll(s => s.Id == id);
            SaveSettingsLocked();
        }
        // Waited for, so a check still in flight can't queue a row after the delete.
        watcher?.StopAsync().GetAwaiter().GetResult();
        _db.DeleteSync(id);
        RaiseChanged();
    }

    public void RetryFailed(string id)
    {
        _db.RetryFailed(id);
        // Waking the engine sends the rows put back for retry without waiting for its next round.
        _engine.Wake();
        RaiseChanged();
    }

    public void SaveSettings()
    {
        using (_gate.EnterScope()) SaveSettingsLocked();
    }

    public IReadOnlyList<SyncView> Snapshot()
    {
        using (_gate.EnterScope())
            return Settings.Syncs.Select(s =>
            {
                var counts = _db.CountsBySync(s.Id);
                _watchers.TryGetValue(s.Id, out var watcher);
                // "with { }" hands out a copy, so views don't share the mutable settings record.
                // Waiting is, for example, 3 pending + 1 uploading + 2 checks = 6; without a
                // watcher the checks count as 0 and the status is Stopped.
                return new SyncView(s with { }, counts,
                    counts.Pending + counts.Uploading + (watcher?.PendingChecks ?? 0),
                    watcher?.Status ?? WatcherStatus.Stopped, s.Paused, _engine.LastError(s.Id));
            }).ToList();
    }

    /// <summary>
    /// Blocks until StopAsync completes.
    /// </summary>
    public void Dispose() => StopAsync().GetAwaiter().GetResult();

    private IReadOnlyCollection<string> PausedSyncIds()
    {
        // Returns a new list each time, so the engine's copy is not changed by later pauses.
        using (_gate.EnterScope()) return Settings.Syncs.Where(s => s.Paused).Select(s => s.Id).ToList();
    }

    private FolderWatcher StartWatcher(SyncConfig config, bool initialScan)
    {
        var watcher = new FolderWatcher(config, _db, _watcherOptions, _log, _clock);
        // The handlers are attached before Start, so events raised as soon as the watcher starts
        // reach them.
        watcher.FileEnqueued += (_, _) =>
        {
            _engine.Wake();
            RaiseChanged();
        };
        watcher.StatusChanged += (_, _) => RaiseChanged();
        _watchers[config.Id] = watcher;
        watcher.Start(initialScan);
        return watcher;
    }

    private void SetPaused(Func<SyncConfig, bool> which, bool paused)
    {
        using (_gate.EnterScope())
        {
            foreach (var sync in Settings.Syncs.Where(which)) sync.Paused = paused;
            SaveSettingsLocked();
        }
        // Only a resume wakes the engine; a pause takes effect the next time the engine reads
        // PausedSyncIds.
        if (!paused) _engine.Wake();
        RaiseChanged();
    }

    private void SaveSettingsLocked() => Settings.Save(_paths.SettingsFile);

    private void OnSyncBlocked(object? sender, SyncBlockedEventArgs e)
    {
        // Paused before the engine claims again, so the blocked sync's rows wait for the person.
        PauseSync(e.SyncId);
        // Passed on only after the pause has been saved.
        SyncBlocked?.Invoke(this, e);
    }

    private async Task OnSignedOutAsync()
    {
        await SignOutAsync().ConfigureAwait(false);
        SignedOut?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseChanged()
    {
        // The handler is copied to a local, so an unsubscribe between the check and the call can't
        // leave it null.
        if (Changed is not { } changed) return;
        // Failures in Snapshot or in a handler are logged, so they don't reach the watcher or
        // engine that raised the change.
        try { changed(this, new SyncStatusEventArgs(Snapshot(), IsOffline)); }
        catch (Exception ex) { _log?.LogWarning(ex, "Changed handler failed"); }
    }
}

using BrariVel.Core.Data;
using BrariVel.Core.Settings;

namespace BrariVel.Core.Sync;

public enum WatcherStatus { Stopped, Watching, FolderMissing }

public enum SyncPill { Watching, Paused, FolderMissing, Offline, Error }

/// <summary>
/// One sync's state for the window and the tray. Waiting counts pending and uploading rows plus
/// the files the watcher is still checking.
/// </summary>
public sealed record SyncView(
    SyncConfig Config,
    SyncCounts Counts,
    int Waiting,
    WatcherStatus Watcher,
    bool Paused,
    string? LastError);

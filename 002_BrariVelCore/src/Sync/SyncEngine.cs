using BrariVel.Core.Api;
using BrariVel.Core.Data;
using BrariVel.Core.Imaging;

namespace BrariVel.Core.Sync;

/// <summary>Turns a photo file into what is uploaded; tests can hand in their own.</summary>
public interface IPhotoProcessor
{
    ProcessedPhoto Process(string path, int maxLongEdge);
}

public sealed class DefaultPhotoProcessor : IPhotoProcessor
{
    /// <summary>
    /// Shared instance; the class holds no state of its own.
    /// </summary>
    public static readonly DefaultPhotoProcessor Instance = new();
    public ProcessedPhoto Process(string path, int maxLongEdge) => PhotoProcessor.Process(path, maxLongEdge);
}

/// <summary>
/// Raised with the id of the sync that was blocked and a text reason.
/// </summary>
public sealed class SyncBlockedEventArgs(string syncId, string reason) : EventArgs
{
    public string SyncId { get; } = syncId;
    public string Reason { get; } = reason;
}

/// <summary>
/// Carries one status per sync together with a single offline flag for all of them.
/// </summary>
public sealed class SyncStatusEventArgs(IReadOnlyList<SyncView> syncs, bool isOffline) : EventArgs
{
    public IReadOnlyList<SyncView> Syncs { get; } = syncs;
    public bool IsOffline { get; } = isOffline;
}

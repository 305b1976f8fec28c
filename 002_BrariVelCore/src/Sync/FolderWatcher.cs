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

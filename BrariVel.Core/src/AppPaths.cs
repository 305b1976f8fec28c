namespace BrariVel.Core;

/// <summary>
/// Centralized machine-local application paths. Windows-native: two locations
/// chosen to avoid a design problem rather than by habit.
/// - Roaming (AppData/Roaming/BrariVel) holds user preferences and the
///   protected token: settings.json and token.bin.
/// - Local (AppData/Local/BrariVel) holds bulk data that does not
///   belong on a roaming profile: the queue database and the cache,
///   which are large, machine-specific, and regenerable. Storing them
///   underneath the roaming base would sync them to a domain profile on every
///   logon.
/// This class is the single source of truth for the paths and the layout
/// itself, so nothing else hardcodes a location.
/// </summary>
public sealed record AppPaths(string RoamingDir, string LocalDir)
{
    /// <summary>
    /// Both the roaming and the local roots end in this folder name. Changing it moves both roots,
    /// leaving existing settings, token, queue and cache behind under the old name.
    /// </summary>
    public const string AppFolderName = "BrariVel";

    /// <summary>
    /// Root per-user roaming directory (AppData\Roaming).
    /// Contains settings.json and token.bin.
    /// </summary>
    public string RoamingDir { get; init; } = RoamingDir;

    /// <summary>
    /// Root machine-local directory for the current user (AppData\Local).
    /// Contains the queue database and the cache only.
    /// </summary>
    public string LocalDir { get; init; } = LocalDir;

    /// <summary>
    /// These properties only combine paths on each read and create nothing on disk. Whoever writes
    /// a file must create its parent directory first.
    /// </summary>
    public string SettingsFile => Path.Combine(RoamingDir, "settings.json");
    public string TokenFile => Path.Combine(RoamingDir, "token.bin");
    public string QueueDbFile => Path.Combine(LocalDir, "queue.db");
    public string CacheDir => Path.Combine(LocalDir, "cache");

    /// <summary>
    /// Resolved once, the first time Default is read, and reused for the rest of the process. Tests
    /// or alternate layouts should construct their own AppPaths instead of relying on it.
    /// </summary>
    public static AppPaths Default { get; } = new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppFolderName),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName));
}

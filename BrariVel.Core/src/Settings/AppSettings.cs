using System.Text.Json;

namespace BrariVel.Core.Settings;

/// <summary>One watched folder paired with one Belvinex event.</summary>
public sealed record SyncConfig
{
    public string Id { get; set; } = "";
    public string EventId { get; set; } = "";
    public string EventName { get; set; } = "";
    public string FolderPath { get; set; } = "";
    public bool IncludeSubfolders { get; set; }
    /// <summary>When false, photos already in the folder as the sync starts are skipped.</summary>
    public bool UploadExisting { get; set; }
    public bool Paused { get; set; }
}

/// <summary>The user's preferences, kept in <see cref="AppPaths.SettingsFile"/>.</summary>
public sealed class AppSettings
{
    // Indented, because the README has people edit ServerUrl by hand.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public List<SyncConfig> Syncs { get; set; } = [];

    /// <summary>Longest edge of an uploaded master in pixels; 0 uploads at full size.</summary>
    public int MaxLongEdge { get; set; }

    public string ServerUrl { get; set; } = "https://belvinex.com";

    /// <summary>A missing file gives the defaults.</summary>
    public static AppSettings Load(string file) =>
        File.Exists(file) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllBytes(file), Json) ?? new() : new();

    public void Save(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var tmp = file + ".tmp";
        // Writing a temporary file first keeps a crash from leaving half-written settings.
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(this, Json));
        File.Move(tmp, file, overwrite: true);
    }
}

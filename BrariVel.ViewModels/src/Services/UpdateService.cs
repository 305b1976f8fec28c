using System.Diagnostics;
using Velopack;

namespace BrariVel.Services;

/// <summary>
/// Self-update through Velopack: checks the feed, downloads a new release in the background and
/// tells the window once it is ready to apply.
/// </summary>
public sealed class UpdateService(string feedUrl)
{
    private readonly UpdateManager _manager = new(feedUrl);

    /// <summary>False when run from a build folder rather than an installed release.</summary>
    public bool IsInstalled => _manager.IsInstalled;

    public string? CurrentVersion => _manager.CurrentVersion?.ToString();

    public event EventHandler? UpdateReady;

    /// <summary>Never throws: a failed check only means no update this time.</summary>
    public async Task CheckAsync()
    {
        if (!IsInstalled) return;
        try
        {
            var update = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update is null) return;
            await _manager.DownloadUpdatesAsync(update).ConfigureAwait(false);
            UpdateReady?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception e)
        {
            Trace.TraceWarning("Update check failed: {0}", e.Message);
        }
    }

    public void ApplyAndRestart()
    {
        if (_manager.UpdatePendingRestart is { } release) _manager.ApplyUpdatesAndRestart(release);
    }
}

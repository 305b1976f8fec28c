/*
 * Maps sync state to display values without side effects: the status pill and its label, the event
 * run URL, the tray tooltip, a relative last-photo time and event search filtering.
 */
using BrariVel.Core.Api;
using BrariVel.Core.Data;

namespace BrariVel.Core.Sync;

/// <summary>Pure presentation rules for sync state.</summary>
public static class SyncPresentation
{
    /// <summary>
    /// Checks run in a fixed priority, so a paused sync with failures shows Paused and an offline
    /// one shows Offline; Error needs a failed count above zero or a non-empty last error.
    /// </summary>
    public static SyncPill PillFor(
        bool paused,
        WatcherStatus watcher,
        bool offline,
        SyncCounts counts,
        string? lastError)
    {
        if (paused)
        {
            return SyncPill.Paused;
        }

        if (watcher == WatcherStatus.FolderMissing)
        {
            return SyncPill.FolderMissing;
        }

        if (offline)
        {
            return SyncPill.Offline;
        }

        if (counts.Failed > 0 || !string.IsNullOrEmpty(lastError))
        {
            return SyncPill.Error;
        }

        return SyncPill.Watching;
    }

    /// <summary>
    /// Other pills show their enum name; only FolderMissing gets a spaced label.
    /// </summary>
    public static string PillLabel(SyncPill pill) => pill == SyncPill.FolderMissing ? "Folder missing" : pill.ToString();

    /// <summary>
    /// Trailing slashes are trimmed to avoid a double slash and the id is percent-escaped, e.g.
    /// base "B/" with id "a b" gives "B/events/a%20b/run".
    /// </summary>
    public static string RunUrl(string baseUrl, string eventId) =>
        baseUrl.TrimEnd('/') + "/events/" + Uri.EscapeDataString(eventId) + "/run";

    /// <summary>Tray menu / tooltip aggregate line from the per-sync status list.</summary>
    public static string TrayTooltip(IEnumerable<SyncView> syncs, bool offline = false)
    {
        // Materialised once so the two sums do not enumerate the source twice.
        var list = syncs.ToList();
        var uploaded = list.Sum(s => s.Counts.Done);
        var waiting = list.Sum(s => s.Waiting);
        var line = $"BrariVel — {uploaded} uploaded, {waiting} waiting";
        return offline ? $"{line} (offline)" : line;
    }

    /// <summary>Relative label for the dashboard "last photo" line.</summary>
    public static string LastPhoto(DateTimeOffset? at, DateTimeOffset now)
    {
        if (at is not { } t)
        {
            return "No photos yet";
        }

        // Casts truncate, e.g. an age of 59 min 50 s shows "59 min ago" and 90 min shows "1 h
        // ago"; a day or more shows the local date and time.
        var age = now - t;
        if (age < TimeSpan.FromMinutes(1))
        {
            return "Last photo just now";
        }
        if (age < TimeSpan.FromHours(1))
        {
            return $"Last photo {(int)age.TotalMinutes} min ago";
        }
        if (age < TimeSpan.FromDays(1))
        {
            return $"Last photo {(int)age.TotalHours} h ago";
        }

        return $"Last photo {t.ToLocalTime():MMM d, HH:mm}";
    }

    public static IReadOnlyList<HelperEvent> FilterEvents(IEnumerable<HelperEvent> events, string? query)
    {
        // A null or whitespace-only query returns every event; otherwise the match is a
        // culture-aware, case-insensitive substring test on Name.
        var q = query?.Trim();
        if (!string.IsNullOrEmpty(q))
        {
            return events
                .Where(e => e.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase))
                .ToList();
        }

        // Returns a new list even without a query.
        return events.ToList();
    }
}

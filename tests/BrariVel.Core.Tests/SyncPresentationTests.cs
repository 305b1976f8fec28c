/*
 * Checks the formatting helpers in SyncPresentation with hand-built counts and views and no server
 * or files: the choice and labels of pills, the last-photo phrase, filtering events by name, and
 * the tray tooltip.
 */
using BrariVel.Core.Api;
using BrariVel.Core.Data;
using BrariVel.Core.Settings;
using BrariVel.Core.Sync;

namespace BrariVel.Core.Tests;

public sealed class SyncPresentationTests
{
    private static readonly SyncCounts Clean = new(0, 0, 0, 0, 0, null);
    /// <summary>
    /// The same counts with one failed row, built with a record with-expression.
    /// </summary>
    private static readonly SyncCounts Failed = Clean with { Failed = 1 };

    [Fact]
    public void PillsFollowThePriorityOrder()
    {
        // Each line removes the highest-priority condition of the line above. The order is paused,
        // then a missing folder, then offline, then failures or error text, then watching.
        Assert.Equal(SyncPill.Paused, SyncPresentation.PillFor(true, WatcherStatus.FolderMissing, true, Failed, "x"));
        Assert.Equal(SyncPill.FolderMissing, SyncPresentation.PillFor(false, WatcherStatus.FolderMissing, true, Failed, "x"));
        Assert.Equal(SyncPill.Offline, SyncPresentation.PillFor(false, WatcherStatus.Watching, true, Failed, "x"));
        Assert.Equal(SyncPill.Error, SyncPresentation.PillFor(false, WatcherStatus.Watching, false, Failed, null));
        Assert.Equal(SyncPill.Error, SyncPresentation.PillFor(false, WatcherStatus.Watching, false, Clean, "x"));
        // An empty error string is treated like no error.
        Assert.Equal(SyncPill.Watching, SyncPresentation.PillFor(false, WatcherStatus.Watching, false, Clean, ""));
        Assert.Equal("Folder missing", SyncPresentation.PillLabel(SyncPill.FolderMissing));
        Assert.Equal("Paused", SyncPresentation.PillLabel(SyncPill.Paused));
    }

    [Fact]
    public void LastPhotoReadsInRanges()
    {
        var now = DateTimeOffset.UtcNow;
        Assert.Equal("No photos yet", SyncPresentation.LastPhoto(null, now));
        // Up to 59 s reads as just now, and minutes show as whole minutes. 90 min shows as 1 h, so
        // hours round down, and three days back switches to a local month, day and time.
        Assert.Equal("Last photo just now", SyncPresentation.LastPhoto(now.AddSeconds(-59), now));
        Assert.Equal("Last photo 5 min ago", SyncPresentation.LastPhoto(now.AddMinutes(-5), now));
        Assert.Equal("Last photo 1 h ago", SyncPresentation.LastPhoto(now.AddMinutes(-90), now));
        var old = now.AddDays(-3);
        Assert.Equal($"Last photo {old.ToLocalTime():MMM d, HH:mm}", SyncPresentation.LastPhoto(old, now));
    }

    [Fact]
    public void FilterEventsMatchesNamesIgnoringCase()
    {
        HelperEvent[] events = [new("1", "Summer Wedding", null, 1, ""), new("2", "Gala", null, 1, "")];

        // The query is trimmed and compared without regard to case, and a blank query returns
        // every event.
        Assert.Equal(["1"], SyncPresentation.FilterEvents(events, " wedding ").Select(e => e.Id));
        Assert.Equal(2, SyncPresentation.FilterEvents(events, "  ").Count);
    }

    [Fact]
    public void TrayTooltipSumsUploadedAndWaiting()
    {
        SyncView[] views =
        [
            new(new SyncConfig(), Clean with { Done = 2 }, 1, WatcherStatus.Watching, false, null),
            new(new SyncConfig(), Clean with { Done = 3 }, 4, WatcherStatus.Watching, false, null),
        ];

        // Done gives 2 + 3 = 5 uploaded and waiting gives 1 + 4 = 5, and the offline flag adds a
        // suffix.
        Assert.Equal("BrariVel — 5 uploaded, 5 waiting", SyncPresentation.TrayTooltip(views));
        Assert.Equal("BrariVel — 5 uploaded, 5 waiting (offline)", SyncPresentation.TrayTooltip(views, offline: true));
    }
}

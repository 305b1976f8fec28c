/*
 * One card per sync id. Update copies a SyncView into bindable properties and derives the pill and
 * the last-photo text through SyncPresentation, using the caller's current time. The commands act
 * on the sync through SyncHost by Id, and OpenRun and OpenFolder hand a URL or a path to the
 * shell.
 */
using System.Diagnostics;
using System.Windows;
using BrariVel.Core.Sync;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrariVel.ViewModels;

/// <summary>One card on the home page: a sync's state and what can be done with it.</summary>
public sealed partial class SyncCardViewModel(string id, SyncHost host) : ObservableObject
{
    /// <summary>
    /// Set by Update; until then OpenRun builds its URL with an empty event id.
    /// </summary>
    private string _eventId = "";

    public string Id { get; } = id;

    [ObservableProperty] private string eventName = "";
    [ObservableProperty] private string folderPath = "";
    [ObservableProperty] private SyncPill pill;
    [ObservableProperty] private string pillLabel = "";
    [ObservableProperty] private string lastPhoto = "";
    [ObservableProperty] private int uploaded;
    [ObservableProperty] private int waiting;
    [ObservableProperty] private int failed;
    [ObservableProperty] private bool paused;

    public void Update(SyncView view, DateTimeOffset now)
    {
        _eventId = view.Config.EventId;
        EventName = view.Config.EventName;
        FolderPath = view.Config.FolderPath;
        // Offline state is read from the host at update time, not from the view.
        Pill = SyncPresentation.PillFor(view.Paused, view.Watcher, host.IsOffline, view.Counts, view.LastError);
        PillLabel = SyncPresentation.PillLabel(Pill);
        // LastDoneUtc holds Unix milliseconds, so 1500 means 1.5 seconds after the epoch; null
        // passes through as null.
        LastPhoto = SyncPresentation.LastPhoto(
            view.Counts.LastDoneUtc is { } ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null, now);
        Uploaded = view.Counts.Done;
        Waiting = view.Waiting;
        Failed = view.Counts.Failed;
        Paused = view.Paused;
    }

    [RelayCommand]
    private void TogglePause()
    {
        // Decides using Paused from the last Update, not from the host.
        if (Paused) host.ResumeSync(Id); else host.PauseSync(Id);
    }

    [RelayCommand]
    private void RetryFailed() => host.RetryFailed(Id);

    [RelayCommand]
    private void OpenRun() => Open(SyncPresentation.RunUrl(host.Settings.ServerUrl, _eventId));

    [RelayCommand]
    private void OpenFolder() => Open(FolderPath);

    [RelayCommand]
    private void Remove()
    {
        var confirm = MessageBox.Show($"Stop syncing {EventName}? Photos already uploaded stay on Belvinex.", "BrariVel", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        // Only OK removes the sync; Cancel or closing the box leaves it.
        if (confirm != MessageBoxResult.OK) return;
        host.RemoveSync(Id);
    }

    // The shell opens a URL in the default browser and a folder in Explorer.
    private static void Open(string target) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
}

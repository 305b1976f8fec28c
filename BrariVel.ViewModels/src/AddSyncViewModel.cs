/*
 * Refresh loads every event into _all, and ShowEvents rebuilds the visible Events from _all,
 * filtered by SearchText, after each load and each change of SearchText. Save checks that an event
 * is chosen and the folder exists, then passes a new SyncConfig to SyncHost.AddSync, which assigns
 * its Id, and calls onDone. Cancel only calls onDone. Reset clears the loaded list and every
 * field.
 */
using System.Collections.ObjectModel;
using System.IO;
using BrariVel.Core.Api;
using BrariVel.Core.Settings;
using BrariVel.Core.Sync;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace BrariVel.ViewModels;

/// <summary>The add-sync page: pair a local folder with one Belvinex event.</summary>
public sealed partial class AddSyncViewModel(SyncHost host, Action onDone) : ObservableObject
{
    /// <summary>
    /// The unfiltered list; Events holds only what matches the search.
    /// </summary>
    private IReadOnlyList<HelperEvent> _all = [];

    public ObservableCollection<HelperEvent> Events { get; } = [];

    [ObservableProperty] private string? searchText;
    [ObservableProperty] private HelperEvent? selectedEvent;
    [ObservableProperty] private string? folderPath;
    [ObservableProperty] private bool includeSubfolders;
    [ObservableProperty] private bool uploadExisting;
    [ObservableProperty] private string? message;

    public void Reset()
    {
        _all = [];
        Events.Clear();
        SearchText = null;
        SelectedEvent = null;
        FolderPath = null;
        IncludeSubfolders = false;
        UploadExisting = false;
        Message = null;
    }

    /// <summary>
    /// The generated SearchText setter calls this, so the list is filtered again on each change.
    /// </summary>
    partial void OnSearchTextChanged(string? value) => ShowEvents();

    [RelayCommand]
    private async Task Refresh()
    {
        Message = null;
        try
        {
            _all = await host.Api.GetEventsAsync();
            ShowEvents();
        }
        catch (Exception e) when (e is OfflineException or ApiException or SignedOutException)
        {
            Message = e.Message;
        }
    }

    [RelayCommand]
    private void Browse()
    {
        var dialog = new OpenFolderDialog { Title = "Choose the folder to watch" };
        // ShowDialog returns a nullable bool; only true replaces the folder, so cancelling keeps
        // the earlier choice.
        if (dialog.ShowDialog() == true) FolderPath = dialog.FolderName;
    }

    [RelayCommand]
    private void Save()
    {
        if (SelectedEvent is not { } chosen)
        {
            Message = "Choose an event.";
            return;
        }
        // The folder is checked when saving, so one deleted after Browse is caught here.
        if (FolderPath is not { } folder || !Directory.Exists(folder))
        {
            Message = "Choose a folder that exists.";
            return;
        }
        host.AddSync(new SyncConfig
        {
            EventId = chosen.Id,
            EventName = chosen.Name,
            FolderPath = folder,
            IncludeSubfolders = IncludeSubfolders,
            UploadExisting = UploadExisting,
        });
        onDone();
    }

    [RelayCommand]
    private void Cancel() => onDone();

    private void ShowEvents()
    {
        Events.Clear();
        foreach (var e in SyncPresentation.FilterEvents(_all, SearchText)) Events.Add(e);
    }
}

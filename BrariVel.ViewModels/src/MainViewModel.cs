/*
 * Main window state: it tracks which page is showing, keeps one card per sync in step with the
 * host's snapshot, and surfaces host and update events as a dismissible notice. Host and update
 * events are handed to the dispatcher with BeginInvoke before they touch bound state. Card
 * refreshes come from three sources: the constructor, a 15-second timer and host change events.
 * Host change events are coalesced so that a burst posts at most one pending refresh. Shutdown
 * undoes the timer and every subscription made in the constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariVel.Core.Sync;
using BrariVel.Services;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace BrariVel.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly SyncHost _host;
    private readonly UpdateService _updates;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Holds 0 or 1: 1 means a refresh is already posted to the dispatcher and has not started yet.
    /// </summary>
    private int _refreshQueued;

    public ObservableCollection<SyncCardViewModel> Syncs { get; } = [];

    /// <summary>
    /// Changing the page raises change notifications for all four page flags, so bindings to those
    /// flags update together.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsSignInPage), nameof(IsHomePage), nameof(IsAddSyncPage), nameof(IsSettingsPage))] private Page currentPage;
    [ObservableProperty] private string? email;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasNotice))] private string? notice;
    [ObservableProperty] private string trayTooltip = "BrariVel";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsEmpty))] private int syncCount;

    public MainViewModel(SyncHost host, UpdateService updates, Func<Task> restartToUpdate, Dispatcher dispatcher)
    {
        _host = host;
        _updates = updates;
        _dispatcher = dispatcher;
        SignIn = new SignInViewModel(host, OnSignedInAsync);
        // Both child pages get a callback that returns to Home when they finish or cancel.
        AddSync = new AddSyncViewModel(host, () => CurrentPage = Page.Home);
        Settings = new SettingsViewModel(host, updates, restartToUpdate, () => CurrentPage = Page.Home);

        updates.UpdateReady += OnUpdateReady;
        host.Changed += OnHostChanged;
        host.SyncBlocked += OnSyncBlocked;
        host.SignedOut += OnSignedOut;
        // Refreshes every 15 seconds at Background priority even when the host raises no events,
        // so time-based card text keeps updating.
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(15), DispatcherPriority.Background, (_, _) => Refresh(), dispatcher);
        _timer.Start();

        CurrentPage = host.IsSignedIn ? Page.Home : Page.SignIn;
        Email = host.Email;
        Refresh();
    }

    public SignInViewModel SignIn { get; }
    public AddSyncViewModel AddSync { get; }
    public SettingsViewModel Settings { get; }
    public event EventHandler? Refreshed;

    public bool IsSignInPage => CurrentPage == Page.SignIn;
    public bool IsHomePage => CurrentPage == Page.Home;
    public bool IsAddSyncPage => CurrentPage == Page.AddSync;
    public bool IsSettingsPage => CurrentPage == Page.Settings;
    public bool HasNotice => !string.IsNullOrEmpty(Notice);
    public bool IsEmpty => SyncCount == 0;
    public bool AllPaused => _host.AllPaused;

    public string VersionFooter => _updates.IsInstalled
        ? "BrariVel v" + (_updates.CurrentVersion ?? AppVersion.Number).Split('+')[0]
        : "BrariVel v" + AppVersion.Number + " (dev)";

    [RelayCommand]
    private void ShowAddSync()
    {
        AddSync.Reset();
        CurrentPage = Page.AddSync;
        // Runs without being awaited, so the page switch is not delayed by the refresh.
        _ = AddSync.RefreshCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void ShowSettings()
    {
        Settings.Load();
        CurrentPage = Page.Settings;
    }

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    [RelayCommand]
    private async Task SignOut()
    {
        var confirm = MessageBox.Show("Sign out of Belvinex? Syncing stops until you sign in again.", "BrariVel", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        // Cancelling leaves both the host and the page unchanged.
        if (confirm != MessageBoxResult.OK) return;
        await _host.SignOutAsync();
        ShowSignIn();
    }

    public void TogglePauseAll()
    {
        // The AllPaused notification is raised by the next Refresh, not here.
        if (_host.AllPaused) _host.ResumeAll(); else _host.PauseAll();
    }

    private void ShowSignIn()
    {
        Email = null;
        SignIn.Reset();
        CurrentPage = Page.SignIn;
    }

    private async Task OnSignedInAsync()
    {
        Email = _host.Email;
        Notice = null;
        // Home is shown before StartAsync finishes, and Refresh runs only after it completes.
        CurrentPage = Page.Home;
        await _host.StartAsync();
        Refresh();
    }

    private void OnUpdateReady(object? sender, EventArgs e) => _dispatcher.BeginInvoke(() =>
    {
        Settings.UpdateReady = true;
        Notice = "Update ready — restart the app to apply it (Settings → Restart app).";
    });

    private void OnHostChanged(object? sender, EventArgs e) => QueueRefresh();

    private void OnSyncBlocked(object? sender, SyncBlockedEventArgs e) => _dispatcher.BeginInvoke(() =>
    {
        // If no sync in the settings matches the Id, "A sync" is used as the name.
        var name = _host.Settings.Syncs.FirstOrDefault(s => s.Id == e.SyncId)?.EventName ?? "A sync";
        Notice = name + " was paused: " + e.Reason;
    });

    private void OnSignedOut(object? sender, EventArgs e) => _dispatcher.BeginInvoke(() =>
    {
        Notice = "You were signed out. Sign in again to keep syncing.";
        ShowSignIn();
    });

    private void QueueRefresh()
    {
        // The first caller swaps 0 to 1 and posts the refresh. Later callers see 1 and return, so
        // ten events in a burst produce one refresh.
        if (Interlocked.Exchange(ref _refreshQueued, 1) == 1) return;
        _dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // The flag is cleared before Refresh runs, so a change raised during Refresh queues
            // another pass instead of being lost.
            Interlocked.Exchange(ref _refreshQueued, 0);
            Refresh();
        });
    }

    private void Refresh()
    {
        var views = _host.Snapshot();
        var now = DateTimeOffset.UtcNow;
        // This map is built before removals. Removed cards are never looked up, because their Ids
        // are absent from views.
        var existing = Syncs.ToDictionary(c => c.Id);

        // Iterates backwards so that RemoveAt does not shift indices still to be visited.
        for (var i = Syncs.Count - 1; i >= 0; i--)
            if (views.All(v => v.Config.Id != Syncs[i].Id)) Syncs.RemoveAt(i);

        foreach (var view in views)
        {
            if (!existing.TryGetValue(view.Config.Id, out var card))
            {
                card = new SyncCardViewModel(view.Config.Id, _host);
                Syncs.Add(card);
            }
            card.Update(view, now);
        }

        SyncCount = Syncs.Count;
        TrayTooltip = SyncPresentation.TrayTooltip(views, _host.IsOffline);
        // AllPaused reads the host directly, so it has no backing field that would raise a change
        // notification on its own.
        OnPropertyChanged(nameof(AllPaused));
        Refreshed?.Invoke(this, EventArgs.Empty);
    }

    public void Shutdown()
    {
        _timer.Stop();
        _updates.UpdateReady -= OnUpdateReady;
        _host.Changed -= OnHostChanged;
        _host.SyncBlocked -= OnSyncBlocked;
        _host.SignedOut -= OnSignedOut;
        SignIn.Reset();
    }
}

using BrariVel.Core.Sync;
using BrariVel.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrariVel.ViewModels;

/// <summary>The settings page: the upload size limit and, once one is ready, the app update.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly SyncHost _host;
    private readonly Func<Task> _restartToUpdate;
    private readonly Action _onBack;

    [ObservableProperty] private int maxLongEdge;
    [ObservableProperty] private string? message;
    [ObservableProperty] private bool updateReady;

    /// <summary>MainViewModel tells this page about a ready update, so the service is not kept.</summary>
    public SettingsViewModel(SyncHost host, UpdateService updates, Func<Task> restartToUpdate, Action onBack)
    {
        _host = host;
        _restartToUpdate = restartToUpdate;
        _onBack = onBack;
    }

    public void Load()
    {
        MaxLongEdge = _host.Settings.MaxLongEdge;
        Message = null;
    }

    [RelayCommand]
    private void Save()
    {
        if (MaxLongEdge < 0)
        {
            Message = "Use 0 for full size, or the longest edge in pixels.";
            return;
        }
        _host.Settings.MaxLongEdge = MaxLongEdge;
        _host.SaveSettings();
        _onBack();
    }

    [RelayCommand]
    private Task Restart() => _restartToUpdate();

    [RelayCommand]
    private void Back() => _onBack();
}

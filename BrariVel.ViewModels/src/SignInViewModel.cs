/*
 * Start begins a new link attempt with its own cancellation source, shows the user code and the
 * verification URL, waits for approval and calls onSignedIn once approved. Reset cancels the wait
 * in progress and clears the page. _cts marks the current attempt, so an older attempt ending late
 * doesn't clear IsWaiting for a newer one.
 */
using BrariVel.Core.Api;
using BrariVel.Core.Auth;
using BrariVel.Core.Sync;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrariVel.ViewModels;

/// <summary>The sign-in page: links this computer with a code the person approves in the browser.</summary>
public sealed partial class SignInViewModel(SyncHost host, Func<Task> onSignedIn) : ObservableObject
{
    private CancellationTokenSource? _cts;

    [ObservableProperty] private string? userCode;
    [ObservableProperty] private string? verificationUrl;
    [ObservableProperty] private string? status;
    [ObservableProperty] private bool isWaiting;

    [RelayCommand]
    private async Task Start()
    {
        Reset();
        // The local is kept so the catch and finally see this attempt's source even after Reset
        // has replaced _cts.
        var cts = _cts = new CancellationTokenSource();
        IsWaiting = true;
        try
        {
            // LinkFlow opens the browser at the verification page.
            var flow = new LinkFlow(host.Api, host.Tokens);
            var link = await flow.StartAsync(ct: cts.Token);
            UserCode = link.UserCode;
            VerificationUrl = link.VerificationUrl;
            Status = "Approve this computer in your browser, then come back here.";
            var result = await flow.WaitForApprovalAsync(cts.Token);
            IsWaiting = false;
            // Any result other than Expired leaves Status empty.
            Status = result == LinkResult.Expired ? "The code expired. Start again to get a new one." : null;
            if (result == LinkResult.Approved) await onSignedIn();
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch (OfflineException)
        {
            Status = "Belvinex can't be reached. Check your connection and try again.";
        }
        catch (ApiException e)
        {
            Status = "Belvinex could not start sign-in: " + e.Message;
        }
        finally
        {
            // Skipped when a newer attempt has taken over, so its waiting state stays on.
            if (_cts == cts) IsWaiting = false;
        }
    }

    [RelayCommand]
    private void Cancel() => Reset();

    /// <summary>Stops any wait for approval and clears the page.</summary>
    public void Reset()
    {
        _cts?.Cancel();
        _cts = null;
        UserCode = null;
        VerificationUrl = null;
        Status = null;
        IsWaiting = false;
    }
}

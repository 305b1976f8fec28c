using System.Net;
using System.Diagnostics;
using BrariVel.Core.Api;

namespace BrariVel.Core.Auth;

/// <summary>
/// Device-link state machine: StartAsync → (user approves in browser) →
/// WaitForApprovalAsync stores the token. The UI owns presentation and just
/// drives these two calls; cancellation is plain CancellationToken.
/// </summary>
public sealed class LinkFlow
{
    /// <summary>The server asks the client to slow down with an HTTP 429. The poll interval
    /// then grows in 5 s steps up to this cap (or the server's own interval, if longer).</summary>
    public static readonly TimeSpan MaxSlowDownInterval = TimeSpan.FromSeconds(10);

    private readonly IBelvinexApi _api;
    private readonly ITokenStore _tokens;
    private readonly Action<string> _open;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private LinkStart? _start;

    public LinkFlow(IBelvinexApi api, ITokenStore tokens,
                    Action<string>? openBrowser = null,
                    Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _api = api;
        _tokens = tokens;
        _open = openBrowser ?? OpenInDefaultBrowser;
        _delay = delay ?? Task.Delay;
    }

    /// <summary>Email of the linked user, set once WaitForApprovalAsync returns Approved.</summary>
    public string? Email { get; private set; }

    /// <summary>Request a link and open the user's browser at the verification URL.</summary>
    public async Task<LinkStart> StartAsync(string? deviceName = null, CancellationToken ct = default)
    {
        _start = await _api.StartLinkAsync(deviceName ?? Environment.MachineName, ct);
        _open(_start.VerificationUrl);
        return _start;
    }

    /// <summary>Poll until approved/expired/cancelled, honouring the server-provided interval.</summary>
    public async Task<LinkResult> WaitForApprovalAsync(CancellationToken ct = default)
    {
        var start = _start ?? throw new InvalidOperationException("Call StartAsync first.");
        // A server interval below 1 second is raised to 1 to avoid a busy poll loop.
        var interval = TimeSpan.FromSeconds(Math.Max(1, start.Interval));
        // The cap is the larger of 10 s and the server's interval, so slowing down never makes
        // polling faster than the server asked.
        var maxInterval = interval > MaxSlowDownInterval ? interval : MaxSlowDownInterval;
        var deadline = DateTimeOffset.UtcNow.AddSeconds(start.ExpiresIn);
        try
        {
            while (true)
            {
                // The wait comes before the first poll as well, so the server is never polled
                // right after the link starts.
                await _delay(interval, ct);
                LinkPoll poll;
                try { poll = await _api.PollLinkAsync(start.DeviceCode, ct); }
                // A blip is not fatal. Retry until the code itself has expired, because
                // the user may be mid-way through authorising this device.
                catch (OfflineException)
                {
                    if (DateTimeOffset.UtcNow > deadline) return LinkResult.Expired;
                    continue;
                }
                catch (ApiException e) when (e.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    if (DateTimeOffset.UtcNow > deadline) return LinkResult.Expired;
                    // Example: 2 s goes to 7 s, then 12 s, which the cap trims back to 10 s.
                    interval += TimeSpan.FromSeconds(5);
                    if (interval > maxInterval) interval = maxInterval;
                    continue;
                }
                // Expiry is reported by the server here; the local deadline is only checked when
                // polling fails.
                switch (poll.Status)
                {
                    // An approval without a token falls through to default and keeps polling.
                    case LinkPollStatus.Approved when !string.IsNullOrEmpty(poll.Token):
                        _tokens.Save(poll.Token!, poll.Email);
                        Email = poll.Email;
                        return LinkResult.Approved;
                    case LinkPollStatus.Expired:
                        return LinkResult.Expired;
                    default:
                        continue;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return LinkResult.Cancelled;
        }
    }

    private static void OpenInDefaultBrowser(string url)
    {
        // UseShellExecute hands the URL to the shell so it opens in the default browser instead of
        // being run as a program.
        var info = new ProcessStartInfo(url) { UseShellExecute = true };
        // Release the process handle right away; only the launch matters.
        Process.Start(info)?.Dispose();
    }
}

public enum LinkResult { Approved, Expired, Cancelled }

using System.Net;

namespace BrariVel.Core.Api;

/// <summary>API error carrying an HTTP status and an optional <c>RetryAfter</c> window.</summary>
public class ApiException : Exception
{
    public ApiException(HttpStatusCode statusCode, string message, TimeSpan? retryAfter = null)
        : base(message)
    {
        // Kept as the typed status so callers can branch on it without parsing the message.
        StatusCode = statusCode;
        RetryAfter = retryAfter;
    }

    public HttpStatusCode StatusCode { get; }

    /// <summary>
    /// Null when the failed call gave no retry delay; callers then choose their own wait.
    /// </summary>
    public TimeSpan? RetryAfter { get; }
}

/// <summary>The helper token was rejected.</summary>
public sealed class SignedOutException : Exception
{
    /// <summary>
    /// Carries a fixed message and no status, unlike ApiException.
    /// </summary>
    public SignedOutException() : base("Signed out: the helper token was rejected.") { }
}

/// <summary>
/// Server contract for the helper: link a device by code, fetch events, upload results.
/// </summary>
public interface IBelvinexApi
{
    Task<LinkStart> StartLinkAsync(string deviceName, CancellationToken ct = default);
    Task<LinkPoll> PollLinkAsync(string deviceCode, CancellationToken ct = default);
    Task<IReadOnlyList<HelperEvent>> GetEventsAsync(CancellationToken ct = default);
    Task<UploadResult> UploadAsync(UploadRequest request, CancellationToken ct = default);
    
    /// <summary>
    /// Probe whether the Belvinex server is reachable. The default implementation
    /// assumes it is.
    /// </summary>
    Task<bool> CheckConnectivityAsync(CancellationToken ct = default) => Task.FromResult(true);
}

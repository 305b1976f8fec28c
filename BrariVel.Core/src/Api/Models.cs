/*
 * Immutable records exchanged with the backend API: device-link start and poll results, events,
 * and photo upload requests and results, plus an exception for an unreachable backend.
 */
namespace BrariVel.Core.Api;

public sealed record LinkStart(string DeviceCode, string UserCode, string VerificationUrl, int Interval, int ExpiresIn);
/// <summary>
/// Token and Email default to null, so a poll result can be built from its status alone.
/// </summary>
public sealed record LinkPoll(LinkPollStatus Status, string? Token = null, string? Email = null);
public sealed record HelperEvent(string Id, string Name, DateTimeOffset? CreatedAt, int Sides, string RunUrl);

public sealed record UploadRequest(
    string EventId,
    string FileName,
    long FileSize,
    string ContentSha256,
    byte[] Master,
    string MasterFileName,
    byte[] Thumb,
    string ThumbType);

public sealed record UploadResult(string PhotoId, string StoragePath, string ThumbnailPath, bool Duplicate);

/// <summary>The app could not reach the backend (offline / unreachable).</summary>
public sealed class OfflineException : Exception
{
    /// <summary>
    /// The optional inner exception goes to the base constructor, so the underlying failure stays
    /// available as InnerException.
    /// </summary>
    public OfflineException(string message, Exception? inner = null) : base(message, inner) { }
}

public enum LinkPollStatus { Pending, Approved, Expired }

/*
 * Every public call except CheckConnectivityAsync goes through SendAsync, which adds the stored
 * token when the call needs one, and then through SendRawAsync, which turns a failed connection or
 * an HttpClient timeout into OfflineException. A 401 on a call that sent a token becomes
 * SignedOutException. Any other non-success status becomes ApiException, carrying the body and any
 * Retry-After delay. Successful answers are read as JSON with the shared Json options.
 * CheckConnectivityAsync calls SendRawAsync directly, so any HTTP answer at all counts as
 * reachable.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrariVel.Core.Auth;

namespace BrariVel.Core.Api;

/// <summary>
/// The helper's side of the Belvinex API: JSON in camelCase with enums as lower-case strings, and
/// the stored token as a Bearer header on every call that needs one.
/// </summary>
public sealed class BelvinexApiClient : IBelvinexApi, IDisposable
{
    /// <summary>
    /// Shared by every request body and every response, so both sides agree on names; the Web
    /// defaults also match property names without regard to case when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>
    /// Owned by this client and released in Dispose.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Read on every call that sends a token, so a sign-in or sign-out takes effect on the next
    /// request without a new client.
    /// </summary>
    private readonly ITokenStore _tokens;

    public BelvinexApiClient(string baseUrl, ITokenStore tokens)
    {
        // The trailing slash makes the relative paths below land under any path in baseUrl.
        _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
        _tokens = tokens;
    }

    /// <summary>
    /// The link calls send no token, because none exists before linking; the body is, for example,
    /// {"deviceName":"..."}.
    /// </summary>
    public Task<LinkStart> StartLinkAsync(string deviceName, CancellationToken ct = default) =>
        SendAsync<LinkStart>(HttpMethod.Post, "api/helper/link", JsonContent.Create(new { deviceName }, options: Json), false, ct);

    public Task<LinkPoll> PollLinkAsync(string deviceCode, CancellationToken ct = default) =>
        SendAsync<LinkPoll>(HttpMethod.Post, "api/helper/link/poll", JsonContent.Create(new { deviceCode }, options: Json), false, ct);

    /// <summary>
    /// Awaited rather than returned directly, because a Task of List is not a Task of
    /// IReadOnlyList.
    /// </summary>
    public async Task<IReadOnlyList<HelperEvent>> GetEventsAsync(CancellationToken ct = default) =>
        await SendAsync<List<HelperEvent>>(HttpMethod.Get, "api/helper/events", null, true, ct).ConfigureAwait(false);

    public Task<UploadResult> UploadAsync(UploadRequest request, CancellationToken ct = default)
    {
        // The master is always labelled image/jpeg, while the thumbnail's type comes from the
        // request.
        var master = new ByteArrayContent(request.Master);
        master.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        var thumb = new ByteArrayContent(request.Thumb);
        thumb.Headers.ContentType = new MediaTypeHeaderValue(request.ThumbType);
        // fileSize is written in the invariant culture, so no culture-specific digits or
        // separators reach the server.
        var form = new MultipartFormDataContent
        {
            { new StringContent(request.FileName), "fileName" },
            { new StringContent(request.FileSize.ToString(CultureInfo.InvariantCulture)), "fileSize" },
            { new StringContent(request.ContentSha256), "contentSha256" },
            { master, "master", request.MasterFileName },
            { thumb, "thumb", "thumb" },
        };
        // Escaping keeps an id containing a slash or a space as a single path segment.
        var path = $"api/helper/events/{Uri.EscapeDataString(request.EventId)}/photos";
        return SendAsync<UploadResult>(HttpMethod.Post, path, form, true, ct);
    }

    public async Task<bool> CheckConnectivityAsync(CancellationToken ct = default)
    {
        // Any HTTP answer, even a 404 or a 500, returns true; only OfflineException gives false,
        // and a cancellation the caller asked for still throws.
        try
        {
            // A path starting with "/" resolves to the root of the host and ignores any path in
            // baseUrl.
            using var request = new HttpRequestMessage(HttpMethod.Get, "/");
            using var response = await SendRawAsync(request, ct).ConfigureAwait(false);
            return true;
        }
        catch (OfflineException)
        {
            return false;
        }
    }

    public void Dispose() => _http.Dispose();

    private async Task<T> SendAsync<T>(HttpMethod method, string path, HttpContent? content, bool bearer,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path) { Content = content };
        // No stored token means signed out; the server is not asked.
        if (bearer)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer",
                _tokens.Load() ?? throw new SignedOutException());
        using var response = await SendRawAsync(request, ct).ConfigureAwait(false);
        // Only calls that sent a token treat a 401 as signed out; a 401 on a link call falls
        // through to ApiException.
        if (bearer && response.StatusCode == HttpStatusCode.Unauthorized) throw new SignedOutException();
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // An empty body gives a message such as "HTTP 503".
            throw new ApiException(response.StatusCode, body.Length > 0 ? body : $"HTTP {(int)response.StatusCode}",
                RetryAfter(response));
        }
        // A JSON null answer with a success status is still reported as an ApiException.
        return await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false)
            ?? throw new ApiException(response.StatusCode, "Empty answer from Belvinex.");
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpRequestMessage request, CancellationToken ct)
    {
        try
        {
            return await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            // HttpRequestException covers failures such as an unresolved host or a refused
            // connection.
            throw new OfflineException("Belvinex can't be reached.", e);
        }
        // HttpClient reports its own timeout as a cancellation the caller did not ask for.
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        {
            // When the caller cancelled, the filter is false and the TaskCanceledException
            // propagates unchanged.
            throw new OfflineException("Belvinex did not answer in time.", e);
        }
    }

    /// <summary>
    /// Retry-After is either a number of seconds or an HTTP date. "120" gives two minutes, a date
    /// already past gives zero, and no header gives null.
    /// </summary>
    private static TimeSpan? RetryAfter(HttpResponseMessage response) => response.Headers.RetryAfter switch
    {
        { Delta: { } delta } => delta,
        { Date: { } date } => date > DateTimeOffset.UtcNow ? date - DateTimeOffset.UtcNow : TimeSpan.Zero,
        _ => null,
    };
}

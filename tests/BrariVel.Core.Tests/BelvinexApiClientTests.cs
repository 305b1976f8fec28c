/*
 * Runs the API client against an in-process Stub server, with a real token store whose files live
 * in a temp folder that each test instance creates and deletes. Sign-in goes through the link
 * flow, after which the store holds a token and an email and the event list can be read. A link
 * code that expires leaves the store empty. A missing or rejected token, a server error code and
 * an unreachable port each map to a different exception type.
 */
using System.Net;
using System.Net.Sockets;
using BrariVel.Core.Api;
using BrariVel.Core.Auth;

namespace BrariVel.Core.Tests;

public sealed class BelvinexApiClientTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly DpapiTokenStore _store;

    /// <summary>
    /// Both AppPaths roots are the temp folder, so whatever the store writes is removed with it in
    /// Dispose.
    /// </summary>
    public BelvinexApiClientTests() => _store = new DpapiTokenStore(new AppPaths(_dir.Root, _dir.Root));

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task SignInStoresTheTokenAndEmailAndThenListsTheEvents()
    {
        await using var stub = await Stub.StartAsync();
        using var api = new BelvinexApiClient(stub.Url, _store);

        Assert.Equal(LinkResult.Approved, await stub.SignInAsync(api, _store));

        Assert.NotNull(_store.Load());
        Assert.Equal("photographer@example.com", _store.LoadEmail());
        var events = await api.GetEventsAsync();
        Assert.Equal(["ev-summer-wedding", "ev-school-gala", "ev-city-marathon"], events.Select(e => e.Id));
        Assert.Equal(stub.Url + "/events/ev-school-gala/run", events[1].RunUrl);
    }

    [Fact]
    public async Task AnExpiredCodeGivesExpired()
    {
        // The server gets a zero link expiry as a configuration argument, and the wait is expected
        // to end as Expired with no approval.
        await using var stub = await Stub.StartAsync("--LinkExpiresIn=0");
        using var api = new BelvinexApiClient(stub.Url, _store);
        // The delay callback shortens each polling wait to 10 ms and still honours cancellation.
        var flow = new LinkFlow(api, _store, _ => { }, (_, ct) => Task.Delay(10, ct));
        await flow.StartAsync();

        Assert.Equal(LinkResult.Expired, await flow.WaitForApprovalAsync());
        Assert.Null(_store.Load());
    }

    [Fact]
    public async Task ErrorsMapToSignedOutApiAndOffline()
    {
        await using var stub = await Stub.StartAsync();
        using var api = new BelvinexApiClient(stub.Url, _store);
        await Assert.ThrowsAsync<SignedOutException>(() => api.GetEventsAsync());

        // A token the server does not recognise must give the same SignedOutException as having no
        // token at all.
        _store.Save("unknown", null);
        await Assert.ThrowsAsync<SignedOutException>(() => api.GetEventsAsync());

        await stub.SignInAsync(api, _store);
        var upload = new UploadRequest("no-such-event", "a.jpg", 1, "ab", [1], "a.jpg", [1], "image/jpeg");
        var error = await Assert.ThrowsAsync<ApiException>(() => api.UploadAsync(upload));
        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);

        // FreePort hands back a port that was just released, so the connection is refused and the
        // client must report offline rather than an API error.
        using var nobody = new BelvinexApiClient("http://127.0.0.1:" + FreePort(), _store);
        await Assert.ThrowsAsync<OfflineException>(() => nobody.GetEventsAsync());
        Assert.False(await nobody.CheckConnectivityAsync());
        Assert.True(await api.CheckConnectivityAsync());
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose an unused loopback port, and stopping the listener
    /// releases it again before the port is returned.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

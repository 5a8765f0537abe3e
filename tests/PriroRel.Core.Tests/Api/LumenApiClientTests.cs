/*
 * Runs LumenApiClient, SubscriptionFetcher, PublicIpLookup, ServerGeoResolver and ServerPinger
 * against the in-memory service that ServiceStub starts on a loopback port, and against loopback
 * ports where nothing listens. That service keeps its accounts, tokens and devices in memory for
 * the whole class. Each test therefore works on an account of its own and reads back, through the
 * service's answers, what the client sent.
 */
using System.Net;
using System.Net.Sockets;
using PriroRel.Core.Api;
using PriroRel.Core.Subscription;

namespace PriroRel.Core.Tests.Api;

/// <summary>
/// xUnit builds one ServiceStub for all tests of the class and disposes it after the last one.
/// </summary>
public class LumenApiClientTests(ServiceStub stub) : IClassFixture<ServiceStub>
{
    /// <summary>
    /// Each access builds a new client pointed at the service's base address.
    /// </summary>
    private LumenApiClient Client => new(baseAddress: stub.BaseAddress);

    /// <summary>
    /// The password has nine characters, past the service's minimum of eight. An email that another
    /// test already used would get 409, because accounts persist across the class and match without
    /// case. Callers therefore pass addresses of their own.
    /// </summary>
    private async Task<string> RegisterAsync(string email) =>
        (await Client.RegisterAsync(new RegisterRequest(email, "password1"))).AccessToken;

    [Fact]
    public async Task RegisterThenSignIn()
    {
        var registered = await RegisterAsync("signin@example.com");

        var signedIn = await Client.LoginAsync(new LoginRequest("signin@example.com", "password1"));

        Assert.False(string.IsNullOrEmpty(signedIn.AccessToken));
        // The service issues a token of 24 random bytes on every registration and every login, so
        // the two tokens differ.
        Assert.NotEqual(registered, signedIn.AccessToken);
    }

    [Fact]
    public async Task ProfileAndDevicesListThisDevice()
    {
        var token = await RegisterAsync("me@example.com");

        var profile = await Client.MeAsync(token, "pc-1");
        var devices = await Client.DevicesAsync(token, "pc-1");

        // The service's free plan allows 2 devices. MeAsync with hwid pc-1 records that device, so
        // the count is 1.
        Assert.Equal(("me@example.com", "free", 1, 2), (profile.Email, profile.Plan, profile.DeviceCount, profile.DeviceLimit));
        var device = Assert.Single(devices.Devices);
        // The service stores the device headers the client sends, so Platform and UserAgent check
        // those headers. IsCurrent is true because the listing is asked for with the same hwid.
        Assert.Equal(("pc-1", "Windows", true, AppConfig.UserAgent), (device.Hwid, device.Platform, device.IsCurrent, device.UserAgent));
    }

    [Fact]
    public async Task RemovingADeviceFreesItsPlace()
    {
        var token = await RegisterAsync("devices@example.com");
        await Client.MeAsync(token, "pc-1");
        await Client.MeAsync(token, "pc-2");

        // pc-1 and pc-2 fill the free plan's two places, so the service refuses a third hwid with
        // 403.
        var limit = await Assert.ThrowsAsync<LumenApiException>(() => Client.MeAsync(token, "pc-3"));
        // Asked from pc-1, this removes pc-2 and returns the list that is left.
        var left = await Client.RemoveDeviceAsync(token, "pc-1", "pc-2");

        Assert.Equal((LumenApiErrorKind.Server, 403), (limit.Kind, limit.StatusCode));
        Assert.Contains("лимит устройств", limit.Message);
        Assert.Equal(["pc-1"], left.Devices.Select(d => d.Hwid));
        // With pc-2 gone, pc-3 fits again and brings the count back to 2.
        Assert.Equal(2, (await Client.MeAsync(token, "pc-3")).DeviceCount);
    }

    [Fact]
    public async Task SubscriptionIsFetchedAndParsedIntoServers()
    {
        var token = await RegisterAsync("sub@example.com");

        var subscription = await Client.SubscriptionAsync(token);
        // Fetching the link with hwid pc-1 also records that device, which the last assertion
        // reads back.
        var bundle = await new SubscriptionFetcher("pc-1").FetchBundleAsync(subscription.SubscriptionUrl);
        var servers = XraySubscriptionParser.ParseServers(bundle.ConfigBody);

        // A free account gets only the service's two non-premium servers, in their table order.
        Assert.Equal(["Netherlands-1", "Bulgaria-1"], servers.Select(s => s.Tag));
        Assert.True(SubscriptionHealth.TryValidate(bundle.ConfigBody, out _));
        Assert.Equal("Windows", Assert.Single((await Client.DevicesAsync(token, "pc-1")).Devices).Platform);
    }

    [Fact]
    public async Task UpdateCheckComparesVersionCodes()
    {
        // The service reports an update when the asked code is below its latest, which is 18
        // unless configured. The app's own code is expected to be below it. Asking again with the
        // returned latest code gives false, because the comparison is strict.
        var older = await Client.AppUpdateAsync("standard", AppConfig.VersionCode);
        var newest = await Client.AppUpdateAsync("standard", older.VersionCode);

        Assert.True(older.UpdateAvailable);
        Assert.False(newest.UpdateAvailable);
    }

    [Fact]
    public async Task PublicIpAndServerCountryComeFromTheService()
    {
        var info = await new PublicIpLookup(baseAddress: stub.BaseAddress).FetchAsync();
        // localhost resolves to a loopback address, so with the tag node-7 the country comes from
        // the host. With Germany-2 the test expects DE, taken from the tag, even though the host
        // still gives RU.
        var byHost = await new ServerGeoResolver(baseAddress: stub.BaseAddress).ResolveAsync("localhost", "node-7");
        var byTag = await new ServerGeoResolver(baseAddress: stub.BaseAddress).ResolveAsync("localhost", "Germany-2");

        Assert.Equal(("127.0.0.1", "RU", "Россия"), (info!.Ip, info.CountryCode, info.Country));
        Assert.Equal(("Россия", "RU"), (byHost.Country, byHost.CountryCode));
        Assert.Equal("DE", byTag.CountryCode);
    }

    [Fact]
    public async Task ErrorsMapToTheirKinds()
    {
        await RegisterAsync("twice@example.com");

        var conflict = await Assert.ThrowsAsync<LumenApiException>(() => RegisterAsync("twice@example.com"));
        var wrongPassword = await Assert.ThrowsAsync<LumenApiException>(() => Client.LoginAsync(new LoginRequest("twice@example.com", "wrong-password")));
        // A token the service never issued gets 401 on the profile request.
        var expired = await Assert.ThrowsAsync<LumenApiException>(() => Client.MeAsync("expired-token", "pc-1"));
        var invalid = await Assert.ThrowsAsync<LumenApiException>(() => Client.RegisterAsync(new RegisterRequest("no-at-sign", "password1")));

        Assert.Equal(LumenApiErrorKind.Conflict, conflict.Kind);
        Assert.Equal((LumenApiErrorKind.Unauthorized, "Неверный email или пароль"), (wrongPassword.Kind, wrongPassword.Message));
        // For that 401 the client shows its own session message, while the login 401 keeps the
        // service's text.
        Assert.Equal((LumenApiErrorKind.Unauthorized, "Сессия истекла. Войдите в аккаунт снова."), (expired.Kind, expired.Message));
        // 422 has no kind of its own and maps to Server, with the status and the detail kept.
        Assert.Equal((LumenApiErrorKind.Server, 422, "Некорректный email"), (invalid.Kind, invalid.StatusCode, invalid.Message));
    }

    [Fact]
    public async Task ClosedPortGivesNetworkError()
    {
        // Nothing listens on this port, so the connection is refused.
        var port = Ports.Free();

        var error = await Assert.ThrowsAsync<LumenApiException>(() => new LumenApiClient(baseAddress: new Uri($"http://127.0.0.1:{port}/")).AppUpdateAsync("standard", 1));

        Assert.Equal(LumenApiErrorKind.Network, error.Kind);
        // On the same refusal, PublicIpLookup gives null where LumenApiClient throws.
        Assert.Null(await new PublicIpLookup(baseAddress: new Uri($"http://127.0.0.1:{port}/")).FetchAsync());
    }

    [Fact]
    public async Task PingerMeasuresListeningPortsOnly()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var open = new ServerOption("open", "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "VLESS");
        var closed = open with { Tag = "closed", Port = Ports.Free() };

        var results = await ServerPinger.PingAllAsync([open, closed]);
        // The listener is stopped only after pinging, so the open port still accepts during the
        // run.
        listener.Stop();

        Assert.Equal(ServerLatencyKind.Tcp, results[0].LatencyKind);
        Assert.NotNull(results[0].PingMs);
        // A refused port still reports the TCP kind, but with no time.
        Assert.Equal((ServerLatencyKind.Tcp, (int?)null), (results[1].LatencyKind, results[1].PingMs));
    }
}

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using PriroRel.Core.Api;
using PriroRel.Core.Profiles;
using PriroRel.Core.Subscription;
using PriroRel.Core.Tests.Profiles;
using PriroRel.Core.Vpn;
using PriroRel.Stubs.SystemProxy;

namespace PriroRel.Core.Tests.Vpn;

/// <summary>
/// The stand-in cores are shell wrappers, so these run where sh does.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class VpnEngineTests : IDisposable
{
    private static readonly SystemProxySettings Before = new(0x01, "", "<local>", "");
    private readonly string _resources = Directory.CreateTempSubdirectory("prirorel-resources-").FullName;
    private readonly InMemorySystemProxyBackend _backend = new();
    private readonly InMemorySystemProxyLeaseStore _store = new();
    private readonly List<VpnStatus> _statuses = [];
    private readonly VpnEngine _engine;

    public VpnEngineTests()
    {
        Directory.CreateDirectory(Path.Combine(_resources, "bin"));
        _backend.Write(Before);
        _engine = new VpnEngine(_resources, new SystemProxyLeaseManager(_backend, _store));
        _engine.StatusChanged += status => { lock (_statuses) _statuses.Add(status); };
    }

    public void Dispose()
    {
        _engine.DisconnectAsync().GetAwaiter().GetResult();
        Directory.Delete(_resources, recursive: true);
    }

    /// <summary>
    /// resources/bin laid out as the README says: the core wrappers beside the VpnCore stub.
    /// </summary>
    private void InstallStubCores()
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "VpnCore"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        foreach (var wrapper in Directory.GetFiles(Path.Combine(root, "stubs", "VpnCore", "wrappers")))
        {
            var target = Path.Combine(_resources, "bin", Path.GetFileName(wrapper));
            File.Copy(wrapper, target);
            File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        foreach (var file in new[] { "VpnCore.dll", "VpnCore.runtimeconfig.json", "VpnCore.deps.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(_resources, "bin", file));
    }

    private static TunnelSession ProxySession(VpnCoreKind core, TunnelRoutingOptions? routing = null)
    {
        var body = Samples.Base64(Samples.Reality, Samples.Trojan);
        var server = XraySubscriptionParser.ParseServers(body)[1];
        return new TunnelSession(body, server.Tag, server.Tag, server.Host, server.SourceKey, routing ?? TunnelRoutingOptions.FullTunnel, null, core, TrafficCaptureMode.SystemProxy);
    }

    [Theory]
    [InlineData(VpnCoreKind.Xray)]
    [InlineData(VpnCoreKind.SingBox)]
    public async Task SystemProxyConnectCarriesTrafficAndDisconnectRestores(VpnCoreKind core)
    {
        InstallStubCores();
        using var site = new HttpListener();
        var sitePort = Ports.Free();
        site.Prefixes.Add($"http://127.0.0.1:{sitePort}/");
        site.Start();
        var served = Task.Run(async () =>
        {
            var context = await site.GetContextAsync();
            await context.Response.OutputStream.WriteAsync("through the proxy"u8.ToArray());
            context.Response.Close();
        });

        await _engine.ConnectAsync(ProxySession(core));
        var proxy = _engine.ActiveHttpProxy!;
        var applied = _backend.Read();
        using var http = new HttpClient(new HttpClientHandler { Proxy = new AlwaysProxy(proxy), UseProxy = true });
        var answer = await http.GetStringAsync($"http://127.0.0.1:{sitePort}/");
        await served;
        await _engine.DisconnectAsync();

        Assert.Equal([VpnStatus.Connecting, VpnStatus.Connected, VpnStatus.Disconnected], _statuses);
        Assert.Equal((core, $"127.0.0.1:{proxy.Port}", 0x03u), (_engine.ActiveCore, applied.Server, applied.Flags));
        Assert.Equal("through the proxy", answer);
        Assert.True(_backend.Read().SameAs(Before));
        Assert.False(await Ports.IsOpenAsync(proxy.Port));
        Assert.Null(_store.Load());
    }

    [Fact]
    public async Task MissingCoreExecutableThrowsAndEndsInErrorWithNothingStarted()
    {
        var error = await Assert.ThrowsAsync<IOException>(() => _engine.ConnectAsync(ProxySession(VpnCoreKind.Xray)));

        Assert.Equal([VpnStatus.Connecting, VpnStatus.Error], _statuses);
        Assert.Contains("Xray отсутствует в сборке", error.Message);
        Assert.Equal(error.Message, _engine.LastError);
        Assert.False(_engine.HasSystemProxyLease);
        Assert.True(_backend.Read().SameAs(Before));
    }

    [Fact]
    public async Task CoreThatExitsAtOnceEndsInErrorWithItsOutput()
    {
        var core = Path.Combine(_resources, "bin", "xray.exe");
        File.WriteAllText(core, "#!/bin/sh\necho \"Failed to start: unknown transport\" >&2\nexit 23\n");
        File.SetUnixFileMode(core, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        await Assert.ThrowsAsync<IOException>(() => _engine.ConnectAsync(ProxySession(VpnCoreKind.Xray)));

        Assert.Equal(VpnStatus.Error, _engine.Status);
        Assert.Contains("код 23", _engine.LastError);
        Assert.Contains("Failed to start: unknown transport", _engine.LastError);
        Assert.False(_engine.HasSystemProxyLease);
        Assert.Null(_engine.ActiveHttpProxy);
    }

    [Fact]
    public async Task DirectProcessesAreRefusedInSystemProxyMode()
    {
        InstallStubCores();

        var error = await Assert.ThrowsAsync<ArgumentException>(() => _engine.ValidateSessionAsync(ProxySession(VpnCoreKind.Xray, new TunnelRoutingOptions(false, [@"C:\Games\game.exe"]))));

        Assert.Contains("только в TUN", error.Message);
        Assert.Empty(_statuses);
    }

    [Fact]
    public void AbandonedLeaseOfADeadOwnerIsRestored()
    {
        using var finished = Process.Start("true")!;
        finished.WaitForExit();
        var applied = SystemProxySettings.Loopback(31080);
        _store.Save(new SystemProxyLease(finished.Id, 0, "crashed", Before, applied));
        _backend.Write(applied);

        Assert.True(_engine.RecoverAbandonedSystemProxy());
        Assert.True(_backend.Read().SameAs(Before));
        Assert.Null(_store.Load());
    }

    [Fact]
    public async Task LeaseTakenOverByAnotherOwnerKeepsItOnDisconnect()
    {
        InstallStubCores();
        await _engine.ConnectAsync(ProxySession(VpnCoreKind.Xray));
        var ours = _store.Load()!;
        _store.Save(ours with { SessionId = "another-copy" });

        await _engine.DisconnectAsync();

        Assert.Equal(VpnStatus.Error, _engine.Status);
        Assert.Contains("Владелец системного прокси изменился", _engine.LastError);
        Assert.True(_engine.HasSystemProxyLease);
        Assert.Equal(ours.Applied.Server, _backend.Read().Server);
        Assert.True(await Ports.IsOpenAsync(_engine.ActiveHttpProxy!.Port));
        _store.Save(ours);
    }

    [Fact]
    public void SettingsStoreKeepsFullExePathsOnceInOrder()
    {
        var path = Path.Combine(_resources, "vpn-settings.json");
        var store = new WindowsVpnSettingsStore(path);

        var saved = store.Save(new WindowsVpnSettings(true, [@" D:\Games\game.exe ", @"C:\Apps\chat.exe", "notes.txt", @"relative\tool.exe", @"d:\games\GAME.EXE", @"\\nas\share\sync.exe"]));

        Assert.Equal([@"D:\Games\game.exe", @"C:\Apps\chat.exe", @"\\nas\share\sync.exe"], saved.DirectProcesses);
        Assert.Equal(saved.DirectProcesses, store.Load().DirectProcesses);
        Assert.True(store.Load().BypassRussianSites);
    }

    /// <summary>
    /// WebProxy never proxies loopback addresses; this one sends every request through the proxy.
    /// </summary>
    private sealed class AlwaysProxy(Uri proxy) : IWebProxy
    {
        public ICredentials? Credentials { get; set; }
        public Uri GetProxy(Uri destination) => proxy;
        public bool IsBypassed(Uri host) => false;
    }
}

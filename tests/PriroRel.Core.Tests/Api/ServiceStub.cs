using Microsoft.AspNetCore.Builder;
using PriroRel.Stubs.ServiceApi;

namespace PriroRel.Core.Tests.Api;

/// <summary>
/// The service stand-in started on a free loopback port for the tests of one class.
/// </summary>
public sealed class ServiceStub : IAsyncLifetime
{
    private WebApplication? _app;

    public Uri BaseAddress { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        _app = ServiceApiApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _app.StartAsync();
        BaseAddress = new Uri(_app.Urls.First() + "/");
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}

// Stand-in for the PriroRel service backend (the API at AppConfig.ApiBaseUrl), for running the app
// and the tests without the real service. It serves the same contract as LumenApiClient: accounts,
// tokens, devices and plans kept in memory, a subscription of share links built from its own server
// list, the update info, and an IP lookup from the caller's address and a small table of its own.
// Start it on loopback: dotnet run --project stubs/ServiceApi -- --urls http://127.0.0.1:5080
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using PriroRel.Core;
using PriroRel.Core.Api;
using PriroRel.Core.Subscription;

namespace PriroRel.Stubs.ServiceApi;

public static class ServiceApiApp
{
    public static async Task Main(string[] args) => await Build(args).RunAsync();

    /// <summary>
    /// Settings (command line or environment): ServerHost, the address the share links point at
    /// (127.0.0.1 by default); PremiumEmails, accounts that register on the premium plan;
    /// LatestVersion, LatestVersionCode and UpdateUrl for the update info.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.TypeInfoResolverChain.Insert(0, ApiContext.Default));
        var app = builder.Build();
        var service = new ServiceState(app.Configuration);

        app.MapPost("/api/v1/auth/register", (RegisterRequest request) => service.Register(request));
        app.MapPost("/api/v1/auth/login", (LoginRequest request) => service.Login(request));
        app.MapGet("/api/v1/me", (HttpRequest request) => service.WithUser(request, user => service.Me(user, request)));
        app.MapGet("/api/v1/subscription", (HttpRequest request) => service.WithUser(request, user => service.Subscription(user, request)));
        app.MapGet("/api/v1/devices", (HttpRequest request) => service.WithUser(request, user => Results.Ok(service.Devices(user, request))));
        app.MapDelete("/api/v1/devices", (HttpRequest request, [FromBody] DeleteDeviceRequest body) => service.WithUser(request, user => service.RemoveDevice(user, request, body.Hwid)));
        app.MapGet("/sub/{shortUuid}", (string shortUuid, HttpRequest request) => service.SubscriptionBody(shortUuid, request));
        app.MapGet("/api/v1/app/update", (int version_code, string? flavor) => service.Update(version_code, flavor ?? "standard"));
        app.MapGet("/api/v1/ip", (HttpContext context, string? host) => ServiceState.IpLookup(context, host));
        return app;
    }
}

internal sealed class ServiceState(IConfiguration configuration)
{
    internal sealed record Plan(string Name, long TrafficLimitBytes, int DeviceLimit, bool Premium);

    internal sealed class Account(string email, string password, Plan plan)
    {
        public string Email { get; } = email;
        public string Password { get; } = password;
        public Plan Plan { get; } = plan;
        public Guid Id { get; } = Guid.NewGuid();
        public string ShortUuid { get; } = Guid.NewGuid().ToString("N")[..16];
        public Dictionary<string, UserDevice> Devices { get; } = new(StringComparer.Ordinal);
    }

    private static readonly Plan Free = new("free", 10L << 30, 2, false);
    private static readonly Plan Premium = new("premium", 200L << 30, 5, true);

    /// <summary>
    /// The stub's servers: tag, port, premium only, and the share link's form.
    /// </summary>
    private static readonly (string Tag, int Port, bool Premium, string Link)[] Servers =
    [
        ("Netherlands-1", 8443, false, "vless://{uuid}@{host}:{port}?type=tcp&security=reality&sni=www.example.com&fp=chrome&pbk=Q5lr0Ff5XSnMDjAvHfQhNwOvKX0ysRBsTA4G0g6xH3k&sid=6ba85179&flow=xtls-rprx-vision#{tag}"),
        ("Bulgaria-1", 8444, false, "vless://{uuid}@{host}:{port}?type=ws&security=tls&sni=bg.example.com&path=%2Fws#{tag}"),
        ("Germany-1", 8445, true, "vless://{uuid}@{host}:{port}?type=grpc&security=tls&sni=de.example.com&serviceName=grpc#{tag}"),
        ("Finland-1", 8446, true, "trojan://{uuid}@{host}:{port}?sni=fi.example.com#{tag}"),
        ("USA-1", 8447, true, "hysteria2://{uuid}@{host}:{port}?sni=us.example.com#{tag}"),
    ];

    /// <summary>
    /// The lookup table of the IP endpoint: address ranges and their countries.
    /// </summary>
    private static readonly (IPNetwork Range, string Code)[] Countries =
    [
        (IPNetwork.Parse("127.0.0.0/8"), "RU"), (IPNetwork.Parse("::1/128"), "RU"), (IPNetwork.Parse("10.0.0.0/8"), "NL"),
        (IPNetwork.Parse("172.16.0.0/12"), "DE"), (IPNetwork.Parse("192.168.0.0/16"), "FI"),
    ];

    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> _tokens = new(StringComparer.Ordinal);

    public IResult Register(RegisterRequest request)
    {
        var email = request.Email?.Trim() ?? "";
        if (!email.Contains('@')) return Error(422, "Некорректный email");
        if ((request.Password ?? "").Length < 8) return Error(422, "Пароль должен быть не короче 8 символов");
        var premium = (configuration["PremiumEmails"] ?? "").Split(',', StringSplitOptions.TrimEntries).Contains(email, StringComparer.OrdinalIgnoreCase);
        lock (_gate)
        {
            if (_accounts.ContainsKey(email)) return Error(409, "Email уже зарегистрирован");
            var account = _accounts[email] = new Account(email, request.Password!, premium ? Premium : Free);
            return Results.Ok(Issue(account));
        }
    }

    public IResult Login(LoginRequest request)
    {
        lock (_gate)
        {
            return _accounts.TryGetValue(request.Email?.Trim() ?? "", out var account) && account.Password == request.Password
                ? Results.Ok(Issue(account))
                : Error(401, "Неверный email или пароль");
        }
    }

    public IResult WithUser(HttpRequest request, Func<Account, IResult> action)
    {
        var header = request.Headers.Authorization.ToString();
        Account? account;
        lock (_gate) _tokens.TryGetValue(header.StartsWith("Bearer ") ? header[7..] : "", out account);
        return account is null ? Error(401, "Требуется вход") : action(account);
    }

    public IResult Me(Account account, HttpRequest request)
    {
        if (RecordDevice(account, request) is { } refused) return refused;
        lock (_gate)
            return Results.Ok(new UserProfile(account.Email, account.Plan.Name, 0, account.Plan.TrafficLimitBytes, account.Devices.Count, account.Plan.DeviceLimit));
    }

    public IResult Subscription(Account account, HttpRequest request) =>
        Results.Ok(new SubscriptionResponse($"{request.Scheme}://{request.Host}/sub/{account.ShortUuid}", account.ShortUuid, account.Plan.Name, AppConfig.SubscriptionUserAgent));

    /// <summary>
    /// Base64 share links of the servers the account's plan includes, each carrying its UUID.
    /// </summary>
    public IResult SubscriptionBody(string shortUuid, HttpRequest request)
    {
        Account? account;
        lock (_gate) account = _accounts.Values.FirstOrDefault(a => a.ShortUuid == shortUuid);
        if (account is null) return Error(404, "Подписка не найдена");
        if (RecordDevice(account, request) is { } refused) return refused;
        var host = configuration["ServerHost"] ?? "127.0.0.1";
        var links = Servers.Where(s => !s.Premium || account.Plan.Premium).Select(s => s.Link
            .Replace("{uuid}", account.Id.ToString()).Replace("{host}", host).Replace("{port}", s.Port.ToString()).Replace("{tag}", Uri.EscapeDataString(s.Tag)));
        return Results.Text(Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", links))));
    }

    public DevicesResponse Devices(Account account, HttpRequest request)
    {
        var current = request.Headers["x-hwid"].ToString();
        lock (_gate)
            return new DevicesResponse(account.Devices.Values.Select(d => d with { IsCurrent = d.Hwid == current }).ToList(), account.Devices.Count, account.Plan.DeviceLimit);
    }

    public IResult RemoveDevice(Account account, HttpRequest request, string hwid)
    {
        lock (_gate)
            if (!account.Devices.Remove(hwid)) return Error(404, "Устройство не найдено");
        return Results.Ok(Devices(account, request));
    }

    public IResult Update(int versionCode, string flavor)
    {
        var latestCode = configuration.GetValue("LatestVersionCode", 18);
        var latest = configuration["LatestVersion"] ?? "1.3.0";
        var url = configuration["UpdateUrl"] ?? $"https://downloads.service.example/PriroRel-Setup-{latest}.exe";
        return Results.Ok(new AppUpdateInfo("windows", flavor, latest, latestCode, url, "Исправления и улучшения.", false, versionCode < latestCode));
    }

    /// <summary>
    /// The caller's address, or the given host's, with its country from the table; an address
    /// outside it has no country.
    /// </summary>
    public static async Task<IResult> IpLookup(HttpContext context, string? host)
    {
        IPAddress? address;
        try
        {
            address = string.IsNullOrEmpty(host) ? context.Connection.RemoteIpAddress : (await Dns.GetHostAddressesAsync(host)).FirstOrDefault();
        }
        catch (System.Net.Sockets.SocketException)
        {
            address = null;
        }
        if (address is null) return Error(404, "Адрес не найден");
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        var code = Countries.FirstOrDefault(c => c.Range.Contains(address)).Code ?? "";
        return Results.Ok(new PublicIpInfo(address.ToString(), code.Length == 0 ? "" : CountryInfo.NameRu(code), code));
    }

    /// <summary>
    /// Records the calling device (x-hwid and the device headers); a new device past the plan's
    /// limit is refused.
    /// </summary>
    private IResult? RecordDevice(Account account, HttpRequest request)
    {
        var hwid = request.Headers["x-hwid"].ToString();
        if (hwid.Length == 0) return null;
        lock (_gate)
        {
            if (!account.Devices.TryGetValue(hwid, out var known) && account.Devices.Count >= account.Plan.DeviceLimit)
                return Error(403, $"Достигнут лимит устройств ({account.Plan.DeviceLimit}). Удалите устройство в аккаунте.");
            account.Devices[hwid] = new UserDevice(hwid, request.Headers["x-device-os"].ToString(), request.Headers["x-ver-os"].ToString(),
                request.Headers["x-device-model"].ToString(), request.Headers.UserAgent.ToString(), known?.CreatedAt ?? DateTime.UtcNow.ToString("O"), false);
            return null;
        }
    }

    private TokenResponse Issue(Account account)
    {
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        _tokens[token] = account;
        return new TokenResponse(token);
    }

    private static IResult Error(int status, string detail) => Results.Json(new ApiErrorResponse(detail), statusCode: status);
}

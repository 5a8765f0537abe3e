using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PriroRel.Core.Session;

/// <summary>
/// The signed-in session of this Windows user: token, device id and the chosen service server,
/// encrypted with DPAPI like the local profiles.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SessionStore(string? path = null)
{
    private sealed record SessionData(string? Token = null, string? Hwid = null, string? SelectedServerTag = null, string? SelectedServerId = null);

    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PriroRel.Session.v1");
    private readonly string _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriroRel", "session.dat");
    private readonly object _gate = new();

    public string? GetToken() => Load().Token;

    public void SaveToken(string token) => Update(data => data with { Token = token });

    public void ClearToken() => Update(data => data with { Token = null });

    /// <summary>
    /// Made once and kept, so the service sees this user on this PC as one device.
    /// </summary>
    public string GetOrCreateHwid()
    {
        lock (_gate)
        {
            var data = Load();
            if (!string.IsNullOrEmpty(data.Hwid)) return data.Hwid;
            var hwid = Guid.NewGuid().ToString("N");
            Save(data with { Hwid = hwid });
            return hwid;
        }
    }

    public string? GetSelectedServerId() => Load().SelectedServerId;

    public string? GetSelectedServerTag() => Load().SelectedServerTag;

    public void SaveSelectedServer(string tag, string id) => Update(data => data with { SelectedServerTag = tag, SelectedServerId = id });

    private void Update(Func<SessionData, SessionData> change)
    {
        lock (_gate) Save(change(Load()));
    }

    /// <summary>
    /// A missing or unreadable file reads as an empty session.
    /// </summary>
    private SessionData Load()
    {
        lock (_gate)
        {
            if (!File.Exists(_path)) return new SessionData();
            try
            {
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
                try { return JsonSerializer.Deserialize<SessionData>(plain) ?? new SessionData(); }
                finally { CryptographicOperations.ZeroMemory(plain); }
            }
            catch (Exception ex) when (ex is IOException or CryptographicException or JsonException)
            {
                return new SessionData();
            }
        }
    }

    private void Save(SessionData data)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(data);
        byte[] encrypted;
        try { encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(temp, encrypted); File.Move(temp, _path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

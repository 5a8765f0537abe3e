/*
 * Keeps a single system proxy lease record on disk, encrypted with Windows DPAPI in the
 * current-user scope. Lock returns an exclusive handle that works across processes, and callers
 * hold it while they Load, Save or Clear, so two copies never interleave those steps. Save writes
 * to a temporary file and then moves it over the record. Load and Save both wipe the plaintext
 * JSON buffer once they no longer need it.
 */
using System.Text;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
namespace PriroRel.Core.Vpn;
[SupportedOSPlatform("windows")]
public sealed class DpapiSystemProxyLeaseStore(string? path = null) : ISystemProxyLeaseStore
{
    /// <summary>
    /// The default path is under the user's local application data folder. A caller may pass any
    /// other path, and Lock creates its directory.
    /// </summary>
    private readonly string _path = path ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriroRel", "system-proxy-lease.dat");
    public IDisposable Lock()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // FileShare.None makes a second open fail with IOException while the returned stream is
        // alive. Disposing the stream releases the lock.
        try { return new FileStream(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new IOException("Другая копия PriroRel изменяет системный прокси. Повторите через несколько секунд."); }
    }
    public SystemProxyLease? Load()
    {
        if (!File.Exists(_path)) return null;
        // Files larger than 256 KiB are refused before any decryption is attempted.
        if (new FileInfo(_path).Length > 256 * 1024) throw new IOException("Некорректная запись восстановления прокси.");
        byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
        try { return JsonSerializer.Deserialize<SystemProxyLease>(plain) ?? throw new IOException("Некорректная запись восстановления прокси."); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    public void Save(SystemProxyLease lease)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(lease);
        byte[] encrypted;
        try
        {
            // DPAPI output is larger than its input, so the 240 KiB JSON limit keeps the saved
            // file under Load's 256 KiB limit.
            if (json.Length > 240 * 1024) throw new IOException("Настройки прокси превышают допустимый размер резервной записи.");
            encrypted = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
        }
        finally { CryptographicOperations.ZeroMemory(json); }
        // Each call uses a unique temp name followed by a replacing move, so readers see either
        // the old record or the new one whole. After a successful move the temp file no longer
        // exists, so the finally only cleans up failures.
        string temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, encrypted);
            File.Move(temp, _path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
    /// <summary>
    /// The same fixed entropy must be given to unprotect. Data protected with other entropy fails
    /// in Load.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PriroRel.SystemProxyLease.v1");
}

/*
 * Turns user-supplied config text into a typed local profile by detecting its format, and stores a
 * library of such profiles on disk encrypted with Windows DPAPI for the current user. Parse trims
 * the body, classifies it as AmneziaWG, a JSON config (Mihomo, Xray or sing-box), an Xray
 * subscription, or Clash YAML converted to JSON, then runs the core adapter's validation before
 * returning. Servers lists a subscription's servers, or one placeholder entry for a full profile.
 * LocalProfileStore round-trips a ProfileLibrary through JSON and zeroes each plaintext buffer
 * after use.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PriroRel.Core.Api;
using PriroRel.Core.Subscription;
using PriroRel.Core.Vpn;

namespace PriroRel.Core.Profiles;
/// <summary>
/// ToString returns only Name, so converting a profile to a string gives its name instead of the
/// record's full member listing.
/// </summary>
public sealed record LocalProfile(string Id,string Name,string Body,ProfileFormat Format,string? SubscriptionUrl=null,VpnCoreKind Core=VpnCoreKind.Auto,string? SelectedServerId=null,DateTimeOffset? UpdatedAt=null){public override string ToString()=>Name;}
public static class ProfileImport
{
    public const int MaximumBytes=5*1024*1024;
    public static LocalProfile Parse(string name,string body,string? subscriptionUrl=null)
    {
        if(string.IsNullOrWhiteSpace(name)||name.Trim().Length>80)throw new ArgumentException("Название профиля должно содержать 1–80 символов.");
        // The size limit is checked on the raw body, before trimming and byte-order-mark removal.
        if(string.IsNullOrWhiteSpace(body)||System.Text.Encoding.UTF8.GetByteCount(body)>MaximumBytes)throw new ArgumentException("Конфиг пустой или превышает 5 МБ.");
        body=body.Trim().TrimStart('\uFEFF');
        // A single vless link is base64-encoded before normalization; if Normalize returns null,
        // the encoded text stays as the body.
        if(body.StartsWith("vless://",StringComparison.OrdinalIgnoreCase))body=Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(body));
        body=UriSubscription.Normalize(body)??body;
        ProfileFormat format;
        // Order matters: the native AmneziaWG check runs before the leading-brace JSON check.
        if(AmneziaConfig.IsNative(body))
        {
            AmneziaConfig.Validate(body);format=ProfileFormat.AmneziaWG;
        }
        else
        if(body.StartsWith('{'))
        {
            var document=JsonNode.Parse(body,documentOptions:new JsonDocumentOptions{MaxDepth=48})as JsonObject??throw new ArgumentException("Ожидался объект конфигурации.");
            // A proxies or proxy-providers key means Mihomo even if outbounds exist; otherwise any
            // outbound with a protocol key means Xray, any with a type key means sing-box, and
            // anything else throws.
            if(document["proxies"]!=null||document["proxy-providers"]!=null)format=ProfileFormat.Mihomo;
            else if(document["outbounds"]is JsonArray xrayOut&&xrayOut.OfType<JsonObject>().Any(o=>o["protocol"]!=null))format=ProfileFormat.XrayConfig;
            else if(document["outbounds"] is JsonArray singOut && singOut.OfType<JsonObject>().Any(o=>o["type"]!=null))format=ProfileFormat.SingBox;
            else throw new ArgumentException("Не удалось определить формат JSON: Xray, Mihomo или sing-box.");
        }
        else if(body.StartsWith('[') || XraySubscriptionParser.ParseServers(body).Count>0)
        {
            format=ProfileFormat.XraySubscription;
            SubscriptionHealth.EnsureUsable(body);
            if(body.StartsWith('['))
            {
                var array=JsonNode.Parse(body)!.AsArray();
                // Each array element must yield a server: for example, 5 elements but 4 parsed
                // servers throws instead of dropping one.
                if(array.Count!=XraySubscriptionParser.ParseServers(body).Count)throw new ArgumentException("Часть JSON-узлов не распознана. Используйте родной полный профиль; серверы не будут молча пропущены.");
            }
        }
        else
        {
            // Any other text is treated as YAML; the stored body becomes its JSON form, so Mihomo
            // bodies imported from YAML are saved as JSON.
            var yaml=SafeYaml.Parse(body);
            if(yaml["proxies"]==null&&yaml["proxy-providers"]==null)throw new ArgumentException("Ожидалась VPN-ссылка, Xray/sing-box JSON или Clash YAML.");
            body=yaml.ToJsonString();format=ProfileFormat.Mihomo;
        }
        // Each call creates a new Id, so importing the same body twice gives two distinct
        // profiles.
        var profile=new LocalProfile(Guid.NewGuid().ToString("N"),name.Trim(),body,format,subscriptionUrl,UpdatedAt:DateTimeOffset.UtcNow);
        CoreProfileAdapter.Validate(profile);
        return profile;
    }
    /// <summary>
    /// Non-subscription profiles yield one entry: first host or "profile.invalid", port 443, with
    /// the profile id.
    /// </summary>
    public static List<ServerOption> Servers(LocalProfile profile)=>profile.Format is ProfileFormat.XraySubscription? XraySubscriptionParser.ParseServers(profile.Body):
    [
        new(profile.Name,CoreProfileAdapter.ServerHosts(profile).FirstOrDefault()??"profile.invalid",443,CoreProfileAdapter.Label(CoreProfileAdapter.NativeCore(profile)),"Правила профиля","","","",null,ServerLatencyKind.Unknown,profile.Id,profile.Id)
    ];
}
public sealed record ProfileLibrary(IReadOnlyList<LocalProfile> Profiles,string? SelectedProfileId=null,bool ColorByCore=true,VpnCoreKind NightLumenCore=VpnCoreKind.Auto,TrafficCaptureMode CaptureMode=TrafficCaptureMode.Tun);
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class LocalProfileStore(string? path=null)
{
    /// <summary>
    /// Files written with one entropy value cannot be unprotected with another.
    /// </summary>
    private static readonly byte[] Entropy=System.Text.Encoding.UTF8.GetBytes("PriroRel.LocalProfiles.v1");
    private readonly string _path=path??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PriroRel","local-profiles.dat");
    public ProfileLibrary Load()
    {
        // A missing file means an empty library, not an error.
        if(!File.Exists(_path))return new([]);
        // The encrypted file may reach 12 MB, while Save caps the plaintext at 10 MB.
        if(new FileInfo(_path).Length>12*1024*1024)throw new IOException("Хранилище профилей превышает допустимый размер.");
        var plain=System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(_path),Entropy,System.Security.Cryptography.DataProtectionScope.CurrentUser);
        try{return JsonSerializer.Deserialize<ProfileLibrary>(plain)??throw new IOException("Не удалось прочитать профили.");}
        finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);}
    }
    public void Save(ProfileLibrary library)
    {
        // Rejects more than 32 profiles or any repeated Id.
        if(library.Profiles.Count>32||library.Profiles.Select(p=>p.Id).Distinct().Count()!=library.Profiles.Count)throw new ArgumentException("Допускается не более 32 профилей с уникальными идентификаторами.");
        var plain=JsonSerializer.SerializeToUtf8Bytes(library);
        if(plain.Length>10*1024*1024)throw new ArgumentException("Общий размер профилей превышает 10 МБ.");
        byte[] encrypted;
        try{encrypted=System.Security.Cryptography.ProtectedData.Protect(plain,Entropy,System.Security.Cryptography.DataProtectionScope.CurrentUser);}
        finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);}
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temp=_path+"."+Guid.NewGuid().ToString("N")+".tmp";
        // Writing to a uniquely named temp file and then moving it over the target means a failed
        // write leaves the existing store untouched; the finally removes any leftover temp file.
        try{File.WriteAllBytes(temp,encrypted);File.Move(temp,_path,true);}
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
}

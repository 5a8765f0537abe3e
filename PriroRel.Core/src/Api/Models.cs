/*
 * Defines immutable request and response shapes for the backend API, plus a source-generated JSON
 * context that serializes them. Wire names in snake_case carry explicit JsonPropertyName
 * attributes. Other properties use the Web defaults: camelCase on write, case-insensitive on read,
 * so Plan matches "plan". A type goes through ApiContext only if it is listed in its attribute
 * set, and that includes list types used as whole payloads.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroRel.Core.Api;

public record UserDevice(
    string Hwid,
    string Platform,
    [property: JsonPropertyName("os_version")] string OsVersion,
    [property: JsonPropertyName("device_model")] string DeviceModel,
    [property: JsonPropertyName("user_agent")] string UserAgent,
    [property: JsonPropertyName("created_at")] string CreatedAt,
    [property: JsonPropertyName("is_current")] bool IsCurrent)
{
    /// <summary>
    /// The hardware id doubles as the device identity. Because this is a public getter, it is also
    /// written out as "id". Having no setter or constructor parameter, it is ignored when reading.
    /// </summary>
    public string Id => Hwid;
}

/// <summary>
/// The counts come straight from the server and are not derived from the Devices list. The list
/// itself binds to "devices" through the default naming.
/// </summary>
public record DevicesResponse(
    List<UserDevice> Devices,
    [property: JsonPropertyName("device_count")] int DeviceCount,
    [property: JsonPropertyName("device_limit")] int DeviceLimit);

/// <summary>
/// Hwid is named explicitly even though the Web policy would produce the same name.
/// </summary>
public record DeleteDeviceRequest(
    [property: JsonPropertyName("hwid")] string Hwid);

public record SubscriptionResponse(
    [property: JsonPropertyName("subscription_url")] string SubscriptionUrl,
    [property: JsonPropertyName("short_uuid")] string ShortUuid,
    string Plan,
    [property: JsonPropertyName("user_agent_hint")] string UserAgentHint);

[JsonSerializable(typeof(LoginRequest))]
[JsonSerializable(typeof(RegisterRequest))]
[JsonSerializable(typeof(TokenResponse))]
[JsonSerializable(typeof(UserProfile))]
[JsonSerializable(typeof(ApiErrorResponse))]
[JsonSerializable(typeof(PublicIpInfo))]
[JsonSerializable(typeof(UserDevice))]
[JsonSerializable(typeof(DevicesResponse))]
[JsonSerializable(typeof(DeleteDeviceRequest))]
[JsonSerializable(typeof(SubscriptionResponse))]
[JsonSerializable(typeof(InitQrResponse))]
[JsonSerializable(typeof(QrStatusResponse))]
[JsonSerializable(typeof(AckQrRequest))]
[JsonSerializable(typeof(CreateInvoiceResponse))]
[JsonSerializable(typeof(AppUpdateInfo))]
[JsonSerializable(typeof(OrderStatusResponse))]
[JsonSerializable(typeof(BalanceHistoryResponse))]
[JsonSerializable(typeof(BalanceHistoryEntry))]
[JsonSerializable(typeof(List<UserDevice>))]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(List<BalanceHistoryEntry>))]
[JsonSourceGenerationOptions(
    JsonSerializerDefaults.Web,
    PropertyNameCaseInsensitive = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
public partial class ApiContext : JsonSerializerContext;

public record CreateInvoiceResponse(
    [property: JsonPropertyName("invoice_url")] string InvoiceUrl,
    [property: JsonPropertyName("order_id")] string OrderId,
    [property: JsonPropertyName("price_usd")] double PriceUsd,
    string Message);

/// <summary>
/// Sha256 and SizeBytes default to null when absent from the JSON. Because of WhenWritingNull, they
/// are also left out when serializing a null value.
/// </summary>
public record AppUpdateInfo(
    string Platform,
    string Flavor,
    string Version,
    [property: JsonPropertyName("version_code")] int VersionCode,
    string Url,
    string Changelog,
    bool Mandatory,
    [property: JsonPropertyName("update_available")] bool UpdateAvailable,
    [property: JsonPropertyName("sha256")] string? Sha256 = null,
    [property: JsonPropertyName("size_bytes")] long? SizeBytes = null);

public record LoginRequest(string Email, string Password);

public record RegisterRequest(string Email, string Password);

public record TokenResponse(
    [property: JsonPropertyName("access_token")] string AccessToken);

/// <summary>
/// Traffic counters are long, so byte totals past int's roughly 2 GiB limit still fit.
/// </summary>
public record UserProfile(
    string Email,
    string Plan,
    [property: JsonPropertyName("traffic_used_bytes")] long TrafficUsedBytes,
    [property: JsonPropertyName("traffic_limit_bytes")] long TrafficLimitBytes,
    [property: JsonPropertyName("device_count")] int DeviceCount,
    [property: JsonPropertyName("device_limit")] int DeviceLimit);

public record PublicIpInfo(
    string Ip,
    string Country,
    [property: JsonPropertyName("country_code")] string CountryCode);

/// <summary>
/// These records declare no members, so serializing one yields an empty JSON object and every field
/// in a response body is dropped on read.
/// </summary>
public record InitQrResponse;

public record QrStatusResponse;

public record AckQrRequest;

public record OrderStatusResponse;

public record BalanceHistoryResponse;

public record BalanceHistoryEntry;

namespace PriroRel.Core.Updates;

/// <summary>
/// Percentage is null while the total is unknown or 0.
/// </summary>
public sealed record AppUpdateDownloadProgress(long BytesReceived, long? TotalBytes)
{
    public double? Percentage => TotalBytes is > 0 ? BytesReceived * 100.0 / TotalBytes.Value : null;
}

namespace PriroRel.Core.Api;

/// <summary>
/// Error body whose Detail holds the message text.
/// </summary>
public record ApiErrorResponse(string Detail);

namespace PriroRel.ViewModels;

/// <summary>
/// Id is a personal profile id or the reserved service id.
/// </summary>
public sealed record ProfileChoice(string Id, string Name);

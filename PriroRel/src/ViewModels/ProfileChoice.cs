/*
 * A profile id and name; ToString shows the name.
 */
namespace PriroRel.ViewModels;

public sealed record ProfileChoice(string Id, string Name)
{
    public override string ToString() => Name;
}

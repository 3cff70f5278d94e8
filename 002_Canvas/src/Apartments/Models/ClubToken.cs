/*
 * Manager id and name; ToString returns just the name for display.
 */
namespace Apartments.Models;

internal sealed record ClubToken(long TokenId, string Name)
{
    public override string ToString() => Name;
}

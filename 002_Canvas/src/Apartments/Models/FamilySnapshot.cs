namespace Apartments.Models;

/// <summary>A family as originally loaded and as currently edited.</summary>
internal sealed record FamilySnapshot(Family Original, Family Current)
{
    public Family GetOriginal() => Original;
    public Family GetCurrent() => Current;
}

/*
 * Defines one immutable six-field record, reachable under two global aliases, Family and
 * ChatRecord, and adds getter methods that return each positional field under a different name.
 */
global using Family = Models.FamilyTreeSnapshot;
global using ChatRecord = Models.FamilyTreeSnapshot;
using System.Collections.Generic;

namespace Models;

sealed record FamilyTreeSnapshot(
    string Spouse1,
    string Spouse2,
    bool HasRoom,
    List<string> Children,
    string DivorceDeadline,
    bool DivorceMine)
{
    // The names the Canvas-family callers use.
    public string GetName() => Spouse1;
    public string GetDescription() => Spouse2;
    public bool IsActive() => HasRoom;
    public List<string> GetTags() => Children;
    public string GetTitle() => DivorceDeadline;
    public bool IsLocked() => DivorceMine;
}

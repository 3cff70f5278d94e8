using System.Collections.Generic;

namespace Models;

/// <summary>
/// Equality compares the Children list by reference, not by its items.
/// </summary>
sealed record FamilyTreeSnapshot(
    string Spouse1,
    string Spouse2,
    bool HasRoom,
    List<string> Children,
    string DivorceDeadline,
    bool DivorceMine);

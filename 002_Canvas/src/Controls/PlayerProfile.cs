/*
 * Immutable snapshot of profile text, room flags, awards and icon sources. ApplySnapshot copies
 * the awards and merges the icons.
 */
using System.Collections.Generic;
using Apartments.Models;

namespace Controls;

internal sealed record PlayerProfile(
    string Name,
    string Grade,
    string Experience,
    string Health,
    string Home,
    string Birthplace,
    string Cash,
    string Spouse,
    string Kids,
    string Parents,
    bool IsCurrentRoom,
    bool IsOriginalRoom,
    List<AwardItem> Awards,
    Dictionary<string, ImageSource> AwardIcons);

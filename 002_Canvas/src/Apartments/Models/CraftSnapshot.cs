/*
 * Immutable crafting state handed to the panel: selected materials, locked model ids, status and
 * icons to cache.
 */
using System.Collections.Generic;

namespace Apartments.Models;

internal sealed record CraftSnapshot(
    string Title,
    bool Magic,
    int Avail,
    List<InventoryItem> Sel,
    string Status,
    bool HasOdds,
    HashSet<long> Locked,
    Dictionary<string, ImageSource> NewIcons)
{
}

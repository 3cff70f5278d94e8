/*
 * Immutable state of a crafting selection: chosen items, available board slots, locked item ids
 * and new icons.
 */
namespace Models;

using System.Collections.Generic;

internal sealed record CraftSnapshot(
    string Title,
    bool Magic,
    int Avail,
    List<InvItem> Sel,
    string Status,
    bool HasOdds,
    HashSet<long> Locked,
    Dictionary<string, IconPixels> NewIcons);

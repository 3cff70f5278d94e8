/*
 * Bundles capacity, items, string-keyed icons and an ExpandCost that defaults to 0 under two
 * global aliases; Slots returns the NewIcons dictionary itself, not a copy.
 */
global using InventorySnapshot = Models.InvSnapshot;
global using InventoryData = Models.InvSnapshot;
using System.Collections.Generic;

namespace Models
{
    internal sealed record InvSnapshot(
        int Capacity,
        List<InvItem> Items,
        Dictionary<string, IconPixels> NewIcons,
        long ExpandCost = 0L)
    {
        public Dictionary<string, IconPixels> Slots => NewIcons;
        public int GetSlotCount() => Capacity;
        public List<InvItem> GetItems() => Items;
    }
}

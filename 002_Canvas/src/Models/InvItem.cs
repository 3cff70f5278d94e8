global using InventoryItem = Models.InvItem;
namespace Models
{
    /// <summary>
    /// Locked is optional and is false when callers leave it out.
    /// </summary>
    internal sealed record InvItem(
        long Id,
        int Slot,
        int Qty,
        string Name,
        string Detail,
        string IconKey,
        uint? Tint,
        bool Worn,
        int Def,
        int Max,
        bool Locked = false)
    {
        // The names the Canvas-family callers use; Slot, Qty and Worn are settable as they call them.
        public int Slot { get; set; } = Slot;
        public int Qty { get; set; } = Qty;
        public bool Worn { get; set; } = Worn;
        public int Index => Slot;
        public long GetId() => Id;
        public long ModelId => Id;
        public string GetName() => Name;
        public string GetDescription() => Detail;
        public int GetCount() => Qty;
        public int Level { get => Qty; init => Qty = value; }
        public bool AllowDed { get => Worn; init => Worn = value; }
        public uint? SPICol { get => Tint; init => Tint = value; }
    }
}

internal static class InvItemCalls
{
    // A record may not declare Clone; callers call the copy by that name.
    public static Models.InvItem Clone(this Models.InvItem item) => item with { };
}

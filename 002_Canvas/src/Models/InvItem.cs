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
        public InvItem Clone() => this with { };
    }
}

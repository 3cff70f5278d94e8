using System.Collections.Generic;

namespace Controls;

// Content MainGame pushes to the classic windows it builds them for (MainGame.ClassicWindows/.WindowSync/.Market).
internal sealed record TradeState(string PartnerName, long PartnerBn, bool MyLock, bool PartnerLock, long Offer, long Balance, List<InventoryItem> MyItems, List<InventoryItem> PartnerItems, HashSet<long> OfferedIds, Dictionary<string, ImageSource> NewIcons, bool Charging);
/// <summary>
/// Prices is read by index alongside Offers, so it must hold at least as many entries.
/// </summary>
internal sealed record StallSnapshot(int Slots, int MaxSlots, List<InventoryItem> Offers, List<long> Prices, List<InventoryItem> Bag, int BagSize, HashSet<long> OfferedIds, Dictionary<long, long> Counts, Dictionary<string, ImageSource> NewIcons);
internal sealed record SessionSnapshot(List<InventoryItem> Materials, string Status, HashSet<long> SelectedIds, bool Busy, int SecondsLeft, int TotalSeconds, Dictionary<string, ImageSource> NewIcons, string TimeLabel);
/// <summary>
/// The bag's NewIcons also serve the stored items, and LockedIds are marked in the bag grid.
/// </summary>
internal sealed record WarehouseSnapshot(string Region, int Slots, List<InventoryItem> Stored, InventorySnapshot Bag, HashSet<long> LockedIds);
internal sealed record ProfileState(int Id, string Name, string Level, string Note, string Subtitle, List<string> Lines, bool Hidden, bool CanRequestMerchant);
internal sealed record ReportState(int Id, string Name, List<string> Reasons, int MaxLength);
internal sealed record TradeItem(int Id, string Name);
internal sealed record TradeOffer(List<TradeItem> Buyers, long Tax);

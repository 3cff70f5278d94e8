/*
 * Connects UI callbacks from the hosted windows to the game's market-side features: recolor and
 * repair, refining, resale, the shop preview and purchase flow, the player stall, the warehouse,
 * trade offers and billboard auctions. Most entry points first check that their feature is open
 * and that the caller's id matches the current selection, then either change local state or
 * forward a request through gameSession. Snapshot builders turn that state into immutable view
 * models. They fill a per-call icon dictionary, but only for keys that are new to a long-lived key
 * set, so icons are rendered once. RefreshShopView skips re-rendering when its state key has not
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using Apartments.Models;
using App.Region;
using Controls;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StbImageSharp;
using Views;

namespace Canvas;

public partial class MainGame : Game
{
	internal void HandleCanvasTap(long id, int x, int y)
	{
		ModeSetter setter = new ModeSetter();
		// Taps tagged with an older id than lastTick are dropped, so a late event from an earlier
		// recolor session cannot change the current one.
		if (!this.isRunning || this.recolorModel == null || this.lastTick != id)
		{
			return;
		}
		setter.Mode = this.HitTestRepairLayer(new Vector2(x, y));
		// A tap selects a layer only when it hits a listed recolor slot that is still enabled
		// (nonzero); any other tap steps the variant instead.
		if (setter.Mode >= 0 && this.recolorSlotIds.Contains(setter.Mode) && this.recolorModel.GetSlot(setter.Mode) != 0)
		{
			this.moveCount = this.recolorSlotIds.IndexOf(setter.Mode);
			this.lastMoveTick = 0L;
			// Resetting lastMoveTick to 0 ends any running highlight cycle, and the popup is told
			// which mode to show.
			ClassicWindowHost.InvokeOnWindow<RecolorPopup>("recolor", new Action<RecolorPopup>(setter.ApplyMode));
		}
		else
		{
			// The direction comes from which half of the preview was tapped: with width 200, x=100
			// gives +1 and x=99 gives -1. With no preview target the width is taken as 1, so the
			// midpoint is 0 and any non-negative x steps forward.
			this.CycleVariant((x >= (this.previewTarget?.Width ?? 1) / 2) ? 1 : (-1));
		}
	}

	internal void RepairStallItem(long id)
	{
		if (!this.isRunning)
		{
			return;
		}
		Item item = this.FindResident(id);
		// Repair goes ahead only for the costume item that is synced to this session
		// (lastSyncTick) while the recolor model is loaded for the same id.
		if (item != null && IsCostumeItem(item) && item.Id == this.lastSyncTick && this.recolorModel != null && this.lastTick == id)
		{
			if (item.Durability <= 0)
			{
				this.ShowNotification(Localize("더 이상 수선할 수 없어요"), null);
				return;
			}
			string text = this.BuildStateJson();
			// An empty state string means no part would be kept, so nothing is sent and the user
			// is told to restore a part first.
			if (text.Length == 0)
			{
				this.ShowNotification(Localize("남길 부위가 없어요 — 색상 버튼으로 부위를 되살려 주세요"), null);
			}
			else if (this.IsOnline())
			{
				// The session is closed only after the request is queued, so the state JSON was
				// built from the model before StopSession runs.
				this.gameSession.SendRepair(item.Id, text);
				this.StopSession();
				this.ResetActiveWindow();
			}
		}
	}

	internal void ResetSelection2()
	{
		if (this.isRunning)
		{
			this.StopSession();
			this.ResetActiveWindow();
		}
	}

	private SessionSnapshot BuildStateSnapshot(out string stateKey)
	{
		bool flag = this.IsCooldownActive2();
		// Remaining cooldown seconds are rounded up: 1500 ms left gives (1500+999)/1000 = 2. An
		// already-passed end time gives 0.
		int num = (flag ? ((int)Math.Max(0L, (this.cooldownEnd - Environment.TickCount64 + 999) / 1000)) : 0);
		// The total duration is at least 1 second, so a 500 ms cooldown shows as 1 rather than 0.
		int num2 = (flag ? Math.Max(1, this.cooldownMs / 1000) : 0);
		Dictionary<string, ImageSource> dictionary = new Dictionary<string, ImageSource>();
		List<InventoryItem> list = new List<InventoryItem>(this.materialIds.Count);
		// stateKey collects every value that affects the view (cooldown flag, seconds left,
		// inventory revision, job, each material and its count, time label), so the caller can
		// compare keys and skip unchanged redraws.
		StringBuilder stringBuilder = new StringBuilder().Append(flag ? 1 : 0).Append('|').Append(num)
			.Append('|')
			.Append(this.inventory.Revision)
			.Append('|')
			.Append(this.activeJobId);
		foreach (long item in this.materialIds)
		{
			int num3 = this.CountMaterial(item);
			bool flag2 = this.materialCounts.ContainsKey(item);
			stringBuilder.Append(',').Append(item).Append('x')
				.Append(flag2 ? num3 : 1);
			Item h = this.FindResident(item);
			if (h != null)
			{
				// The item view is cloned before Qty is overwritten, so any view shared through
				// the icon cache keeps its own quantity.
				InventoryItem view = this.BuildItemView(h, this.refineIconKeys, dictionary).Clone();
				view.Qty = flag2 ? num3 : 1;
				list.Add(view);
			}
		}
		string text = (flag ? LocalizeFormat("정제 중… {0}초 남음", new object[] { num }) : this.GetMaterialSummary());
		// Lists the id of each inventory item that CanRepairItem accepts.
		HashSet<long> hashSet = new HashSet<long>();
		foreach (Item h2 in this.inventory.Items)
		{
			if (CanRepairItem(h2))
			{
				hashSet.Add(h2.Id);
			}
		}
		string text2 = this.GetJobTimeLabel(flag);
		stateKey = stringBuilder.Append('|').Append(text2).ToString();
		return new SessionSnapshot(list, text, hashSet, flag, num, num2, dictionary, text2);
	}

	internal void SelectItem(long id, bool force = false)
	{
		// Material selection is locked while a refine cooldown runs, so the material list cannot
		// change under a running job.
		if (!this.refineMode || this.IsCooldownActive2())
		{
			return;
		}
		Item h = this.FindResident(id);
		if (h != null && CanRepairItem(h))
		{
			this.TrackMaterial(h, force);
		}
	}

	internal void ActivateSlot(int index)
	{
		if (this.refineMode && !this.IsCooldownActive2() && index >= 0 && index < this.materialIds.Count)
		{
			this.RemoveMaterialAt(index);
		}
	}

	internal void SendSaveRequest()
	{
		if (this.refineMode && !this.IsCooldownActive2() && this.materialIds.Count > 0)
		{
			// The request carries the current material ids, the active job and the per-material
			// levels. The local list is not cleared here.
			this.gameSession?.SendRefine(this.materialIds, this.activeJobId, this.BuildMaterialLevels());
		}
	}

	internal void CloseInventory()
	{
		this.FlushPendingRepair();
	}

	internal void EndSession2()
	{
		if (this.refineMode)
		{
			// If a cooldown is still running, the tracked materials are kept so the running job's
			// list stays intact.
			this.refineMode = false;
			if (!this.IsCooldownActive2())
			{
				this.ClearMaterials();
			}
			this.ResetActiveWindow();
		}
	}

	internal void ApplyPendingEdit()
	{
		if (this.ReportOpen)
		{
			this.CloseReport();
		}
	}

	internal void SubmitReport(int id, int reason, string detail)
	{
		if (this.ReportOpen && id == this.reportedId)
		{
			// Out-of-range reasons are clamped: with 4 reasons, 9 becomes 3 and -2 becomes 0.
			this.SelectedReason = Math.Clamp(reason, 0, ReportReasons.Length - 1);
			this.Offer.SetText(detail ?? "", true);
			// The last reason needs a non-blank detail text. Whitespace-only text is rejected with
			// a notification and nothing is sent.
			if (this.SelectedReason == ReportReasons.Length - 1 && this.Offer.Text.Trim().Length == 0)
			{
				this.ShowNotification(Localize("기타 신고는 내용을 간단히 입력해주세요"), null);
			}
			else
			{
				this.SendReport();
			}
		}
	}

	internal void ResolveOffer(long id, bool accept)
	{
		// Only the panel that is currently shown can be answered. The panel is cleared even when
		// there is no session to send through.
		if (this.activePanel != null && this.activePanel.Id == id)
		{
			this.gameSession?.RespondToOffer(id, accept);
			this.activePanel = null;
		}
	}

	private bool IsItemLocked(Item item)
	{
		// Items that are in a container, tracked as refine material, or worn cannot be put up for
		// resale.
		return this.ContainsItem(item.Id) || this.IsMaterialTracked(item.Id) || item.Location == "worn";
	}

	internal void ToggleWatch(long id)
	{
		if (!this.isResellOpen)
		{
			return;
		}
		// Removing an item is always allowed. Adding one requires an existing item that is not a
		// worn outfit, not locked, and a list below 30 entries.
		if (this.resellItems.Remove(id))
		{
			this.CommitSale();
			return;
		}
		Item h = this.FindItem(id);
		if (h != null && !IsWornOutfit(h) && !this.IsItemLocked(h) && this.resellItems.Count < 30)
		{
			this.resellItems.Add(id);
			this.CommitSale();
		}
	}

	internal void SendWatchList()
	{
		// The send is gated by ConfirmSale, so no request goes out unless it returns true.
		if (this.isResellOpen && this.resellItems.Count > 0 && this.ConfirmSale())
		{
			this.gameSession?.SendResell(this.resellItems);
		}
	}

	internal void ClearWatchList()
	{
		this.isResellOpen = false;
		this.resellItems.Clear();
		this.resellBlocked = false;
	}

	private void ResetListings()
	{
		this.catalogEntries.Clear();
		this.lobbyFooter = "";
		this.lobbyHeader = "";
		this.selectedCatalogId = 0L;
	}

	private void RefreshShopView()
	{
		RegionRenderer renderer = new RegionRenderer();
		renderer.Owner = this;
		if (this.shopModel == null && !this.colorMode)
		{
			this.lastShopKey = "";
			return;
		}
		long elapsedMilliseconds = this.gameClock.ElapsedMilliseconds;
		if (elapsedMilliseconds < this.nextShopRefresh)
		{
			return;
		}
		long tickCount = Environment.TickCount64;
		// While cycleDeadline is in the future, blink alternates 0 and 1 every 150 ms (tick 300 →
		// 0, 450 → 1). Otherwise it is -1, so the key stops changing once cycling ends.
		int blink = ((tickCount < this.cycleDeadline) ? ((int)((tickCount / 150) % 2)) : (-1));
		// The key has a mode prefix ("f" for color mode, "a" for model mode) plus every input that
		// affects the rendered preview, including the window scale factor.
		string text = (this.colorMode ? $"f|{this.loadedId}|{this.localeTag}|{this.preorderRank}|{this.customColor}|{this.cellSize}|{ClassicWindowHost.GetScaleFactor()}" : $"a|{this.loadedId}|{this.shopModel.StateKey()}|{this.bodyIndex}|{this.frameIndex}|{this.queuedOrders}|{blink}|{ClassicWindowHost.GetScaleFactor()}");
		// An unchanged key returns before nextShopRefresh is moved, so the next real change
		// renders at once. After a render, further changes wait at least 33 ms of game-clock time.
		if (text == this.lastShopKey)
		{
			return;
		}
		this.lastShopKey = text;
		this.nextShopRefresh = elapsedMilliseconds + 33;
		// The renderer's Reposition callback is handed to the preview render, and the canvas is
		// pushed to the shop window only when a snapshot was produced.
		renderer.Canvas = this.RenderPreviewSnapshot(new Action<Rectangle>(renderer.Reposition));
		if (renderer.Canvas != null)
		{
			ClassicWindowHost.InvokeOnWindow<PickerPanel>("shop", new Action<PickerPanel>(renderer.Render));
		}
	}

	internal void HandleShopTap(long id, int x, int y)
	{
		if (this.selectedCatalogId != id)
		{
			return;
		}
		if (this.colorMode)
		{
			// In color mode, a tap opens the color picker only on the first page. Taps on other
			// pages do nothing.
			if (this.pageIndex == 0)
			{
				ClassicWindowHost.InvokeOnWindow<PickerPanel>("shop", w => w.OpenColorPicker());
			}
			return;
		}
		if (this.shopModel == null)
		{
			return;
		}
		// Slot hit-testing is done only on page 0. On other pages every tap falls through to
		// stepping the body index.
		int num = ((this.pageIndex == 0) ? this.GetPreviewSlotAt(new Vector2(x, y)) : (-1));
		if (num >= 0 && this.equippedSlots.Contains(num) && this.shopModel.GetSlot(num) != 0)
		{
			ValueSetter setter = new ValueSetter();
			this.queuedOrders = this.equippedSlots.IndexOf(num);
			// A direct tap ends the timed highlight cycle that HoverShopSlot starts.
			this.cycleDeadline = 0L;
			setter.Value = this.queuedOrders;
			ClassicWindowHost.InvokeOnWindow<PickerPanel>("shop", new Action<PickerPanel>(setter.ApplyValue));
		}
		else
		{
			this.StepBodyIndex((x >= (this.previewTarget?.Width ?? 1) / 2) ? 1 : (-1));
		}
	}

	internal void HoverShopSlot(long id, int index)
	{
		if (this.selectedCatalogId != id || this.equippedSlots.Count == 0)
		{
			return;
		}
		// The index is clamped into the slot list: with 3 slots, 7 becomes 2.
		index = Math.Clamp(index, 0, this.equippedSlots.Count - 1);
		// Hovering the same slot again while its highlight is still running does not extend the
		// 1500 ms window.
		if (index == this.queuedOrders && this.cycleDeadline > Environment.TickCount64)
		{
			return;
		}
		this.queuedOrders = index;
		this.cycleDeadline = Environment.TickCount64 + 1500;
	}

	private ShopSnapshot BuildShopSnapshot()
	{
		List<ShopListing> list = new List<ShopListing>(this.catalogEntries.Count);
		Dictionary<string, ImageSource> dictionary = new Dictionary<string, ImageSource>();
		foreach (ItemDetail item in this.catalogEntries)
		{
			bool flag = this.IsNotWearable(item);
			// A listing is dimmed when it has no cooldownTicks left or the item cannot be worn,
			// and the dim state is part of its icon key.
			bool dimmed = item.cooldownTicks <= 0 || flag;
			Item h = new Item
			{
				FileName = item.modelName,
				Number = item.maxDurability,
				HasCharge = item.durability != 0
			};
			string text = BuildItemKey(h) + (dimmed ? "|dim" : "");
			// shopIconKeys persists across calls, so an icon is rendered, and dimmed if needed,
			// only the first time its key appears. The returned dictionary holds only these new
			// icons.
			if (this.shopIconKeys.Add(text))
			{
				ImageSource image = RenderItemIcon(h);
				dictionary[text] = (dimmed ? DimImage(image) : image);
			}
			string text2 = ((item.tags.Length != 0) ? (Localize("[기능복 속성]") + " " + string.Join(" · ", item.tags)) : "");
			// Listings with a sell price are checked against the diamond balance. All others
			// compare buyPrice with Balance.
			bool flag2 = ((item.sellPrice > 0) ? (item.sellPrice <= this.diamondBalance) : (item.buyPrice <= this.Balance));
			// The maximum purchase count is 0 when CanBuyItem rejects the item.
			list.Add(new ShopListing(item.itemId, item.iconName, text, item.buyPrice, item.sellPrice, item.cooldownTicks, flag2, flag, FormatEffects(item), text2, item.tooltip.Length > 0, item.isEquipped, ParsePreorderIndices(item.tooltip), this.CanBuyItem(item) ? this.GetMaxPurchaseCount(item) : 0));
		}
		List<LayerState> list2 = new List<LayerState>();
		if (this.shopModel != null)
		{
			foreach (int slot in this.equippedSlots)
			{
				(byte, byte, byte)? color = this.shopModel.GetColor(slot);
				uint? preorderColor = null;
				if (color.HasValue)
				{
					(byte, byte, byte) valueOrDefault = color.GetValueOrDefault();
					// Packs the color as 0xRRGGBB: (255,128,0) gives 0xFF8000.
					preorderColor = (uint)((valueOrDefault.Item1 << 16) | (valueOrDefault.Item2 << 8) | valueOrDefault.Item3);
				}
				(int, int) tuple = this.shopModel.GetOffsets(slot);
				int item2 = tuple.Item1;
				int item3 = tuple.Item2;
				list2.Add(new LayerState(slot, this.shopModel.GetSlot(slot) != 0, preorderColor, item2, item3));
			}
		}
		(byte, byte, byte)? custom = this.customColor;
		uint? primaryColor = null;
		if (custom.HasValue)
		{
			(byte, byte, byte) valueOrDefault2 = custom.GetValueOrDefault();
			primaryColor = (uint)((valueOrDefault2.Item1 << 16) | (valueOrDefault2.Item2 << 8) | valueOrDefault2.Item3);
		}
		// The selected slot is clamped into range, or 0 when no slots are equipped.
		int selectedIndex = ((this.equippedSlots.Count > 0) ? Math.Clamp(this.queuedOrders, 0, this.equippedSlots.Count - 1) : 0);
		// The preview id prefers loadedId and falls back to the selected catalog entry.
		return new ShopSnapshot(this.lobbyHeader, this.pageIndex != 0, list, (this.loadedId != 0L) ? this.loadedId : this.selectedCatalogId, list2, selectedIndex, primaryColor, dictionary, this.colorOffset.Item1, this.colorOffset.Item2, this.IsPurchasing());
	}

	private static List<int> ParsePreorderIndices(string json)
	{
		List<int> list = new List<int>();
		if (string.IsNullOrEmpty(json))
		{
			return list;
		}
		try
		{
			using JsonDocument jsonDocument = JsonDocument.Parse(json);
			JsonElement rootElement = jsonDocument.RootElement;
			if (rootElement.ValueKind != JsonValueKind.Object)
			{
				return list;
			}
			// Only keys preorder[0] through preorder[19] are checked. An index is added when its
			// property reads as a nonzero integer.
			for (int i = 0; i < 20; i++)
			{
				JsonElement element = jsonDocument.RootElement;
				if (TryGetIntProperty(element, $"preorder[{i}]", out var item) && item != 0)
				{
					list.Add(i);
				}
			}
		}
		catch
		{
		}
		return list;
	}

	private static ImageSource DimImage(ImageSource image)
	{
		if (image == null)
		{
			return null;
		}
		// The pixel array is cloned, so the source image is left unchanged.
		byte[] array = (byte[])image.GetPixels().Clone();
		for (int i = 3; i < array.Length; i += 4)
		{
			// Only the alpha byte of each RGBA pixel is scaled to 35 percent: 255 becomes 89 and
			// 100 becomes 35.
			array[i] = (byte)((array[i] * 35) / 100);
		}
		return new ImageSource(image.GetWidth(), image.GetHeight(), array);
	}

	internal void OpenListing(long id)
	{
		foreach (ItemDetail item in this.catalogEntries)
		{
			if (item.itemId == id)
			{
				this.SelectCatalogEntry(item);
				break;
			}
		}
	}

	internal void PaintCell(long id, int layer, byte r, byte g, byte b, int scale = 100, int brightness = 100)
	{
		if (this.selectedCatalogId != id || this.shopModel == null || this.pageIndex != 0 || !this.equippedSlots.Contains(layer))
		{
			return;
		}
		// A disabled layer is first re-enabled from its saved value in activeLayers. Without a
		// saved value the color is still set on the disabled slot.
		if (this.shopModel.GetSlot(layer) == 0 && this.activeLayers.TryGetValue(layer, out var value))
		{
			this.shopModel.SetSlot(layer, value);
		}
		this.shopModel.SetColor(layer, r, g, b);
		this.shopModel.SetOffsets(layer, scale, brightness);
	}

	internal void ClearCell(long id, int layer)
	{
		if (this.selectedCatalogId != id || this.shopModel == null || this.pageIndex != 0 || !this.equippedSlots.Contains(layer))
		{
			return;
		}
		this.shopModel.SetSlot(layer, 0);
		this.shopModel.ClearSlot(layer);
		// Clearing a layer also stops the highlight cycle.
		this.cycleDeadline = 0L;
	}

	internal void SetCellColor(long id, int layer, bool enabled, bool tinted, byte r, byte g, byte b, int scale = 100, int brightness = 100)
	{
		if (this.selectedCatalogId != id || this.shopModel == null || this.pageIndex != 0 || !this.equippedSlots.Contains(layer))
		{
			return;
		}
		// Disabling both zeroes the slot and clears its color. tinted=false keeps the slot enabled
		// but drops only its color.
		if (!enabled)
		{
			this.shopModel.SetSlot(layer, 0);
			this.shopModel.ClearSlot(layer);
			return;
		}
		if (this.shopModel.GetSlot(layer) == 0 && this.activeLayers.TryGetValue(layer, out var value))
		{
			this.shopModel.SetSlot(layer, value);
		}
		if (tinted)
		{
			this.shopModel.SetColor(layer, r, g, b);
			this.shopModel.SetOffsets(layer, scale, brightness);
		}
		else
		{
			this.shopModel.ClearSlot(layer);
		}
	}

	internal void ApplyCellTool(long id, int step)
	{
		if (this.selectedCatalogId != id || this.shopModel == null || this.colorMode)
		{
			return;
		}
		this.StepBodyIndex(step);
	}

	internal void SetPreviewColor(long id, byte r, byte g, byte b, int scale = 100, int brightness = 100)
	{
		if (this.selectedCatalogId == id && this.colorMode && this.pageIndex == 0)
		{
			this.customColor = (r, g, b);
			this.colorOffset = (scale, brightness);
		}
	}

	internal void SetPreviewState(long id, bool enabled, byte r, byte g, byte b, int scale = 100, int brightness = 100)
	{
		if (this.selectedCatalogId != id || !this.colorMode || this.pageIndex != 0)
		{
			return;
		}
		// When disabled, both color and offsets reset to the defaults (100, 100).
		this.customColor = (enabled ? new (byte, byte, byte)?((r, g, b)) : ((byte, byte, byte)?)null);
		this.colorOffset = (enabled ? (scale, brightness) : (100, 100));
	}

	internal void ClearPreview(long id)
	{
		if (this.selectedCatalogId != id || !this.colorMode || this.pageIndex != 0)
		{
			return;
		}
		this.customColor = null;
		this.colorOffset = (100, 100);
	}

	internal void BuyItem(long id, int count = 1)
	{
		ItemDetail entry = this.FindCatalogEntry();
		// Purchases need the currently selected entry, a positive cooldownTicks (the same test
		// that leaves a listing undimmed) and an online session.
		if (entry != null && entry.itemId == id && entry.cooldownTicks > 0 && this.IsOnline())
		{
			if (count > 1)
			{
				// Counts above 1 are clamped to the purchase maximum, with a floor of 1: count 5
				// with max 3 gives 3, and max 0 gives 1. If the item cannot be bought, count
				// becomes 1.
				count = (this.CanBuyItem(entry) ? Math.Clamp(count, 1, Math.Max(1, this.GetMaxPurchaseCount(entry))) : 1);
			}
			this.TryPurchase(entry, count, false, false);
		}
	}

	internal void ResetShop()
	{
		this.ResetPreorderView();
		this.ResetListings();
		this.shopWindowOpen = false;
	}

	private StallSnapshot BuildStallSnapshot()
	{
		Dictionary<string, ImageSource> dictionary = new Dictionary<string, ImageSource>();
		List<InventoryItem> list = new List<InventoryItem>(this.stallOffers.Count);
		List<long> list2 = new List<long>(this.stallOffers.Count);
		HashSet<long> set = new HashSet<long>();
		// Each offer tuple is deconstructed. Its first field is the item id, and the other two go
		// into the price list and the view's Slot.
		foreach (var (num, item2, item3) in this.stallOffers)
		{
			set.Add(num);
			Item h = this.FindItemById(num);
			InventoryItem item;
			if (h == null)
			{
				// An offered item that is no longer found locally still gets a placeholder view,
				// so the offer stays listed.
				item = new InventoryItem(num, item3, 1, "", "", "", null, false, 0, 1, false);
			}
			else
			{
				item = this.BuildItemView(h, this.stallIconKeys, dictionary).Clone();
				item.Slot = item3;
				// Offered items are never marked worn in the stall view.
				item.Worn = false;
			}
			list.Add(item);
			list2.Add(item2);
		}
		List<InventoryItem> list4 = new List<InventoryItem>(30);
		Dictionary<long, long> dictionary2 = new Dictionary<long, long>();
		// At most the first 30 bag slots are shown, and empty slots are skipped.
		for (int i = 0; i < 30 && i < this.slots.Length; i++)
		{
			Item h2 = this.slots[i];
			if (h2 != null)
			{
				// Worn items, the stallMaterials item and tracked refine materials are shown
				// disabled (Worn=true) so they cannot be listed.
				bool disabled = h2.Location == "worn" || h2.Id == this.stallMaterials || this.IsMaterialTracked(h2.Id);
				InventoryItem item = this.BuildItemView(h2, this.stallIconKeys, dictionary).Clone();
				item.Worn = disabled;
				list4.Add(item);
				// Items with no positive Quality are recorded as 100.
				dictionary2[h2.Id] = ((h2.Quality > 0) ? h2.Quality : 100);
			}
		}
		return new StallSnapshot(this.stallSlots, this.maxStallSlots, list, list2, list4, 30, set, dictionary2, dictionary);
	}

	internal void ListItemForSale(long id, long price, int quantity)
	{
		LongKeyMatcher matcher = new LongKeyMatcher();
		matcher.Key = id;
		if (!this.isManagingStall)
		{
			return;
		}
		// Checks run in order: stall capacity, item eligibility after rebuilding the slot index,
		// duplicate offer, then price range. Only the capacity and price failures notify the user.
		if (this.stallOffers.Count >= this.maxStallSlots)
		{
			this.ShowNotification(LocalizeFormat("좌판이 가득 찼어요 (최대 {0}칸)", new object[] { this.maxStallSlots }), null);
			return;
		}
		this.RebuildSlotIndex();
		Item h = this.FindItemById(matcher.Key);
		if (h == null || h.Location == "worn" || h.Id == this.stallMaterials || this.IsMaterialTracked(h.Id))
		{
			return;
		}
		if (this.stallOffers.Exists(new Predicate<(long, long, int)>(matcher.Matches)))
		{
			return;
		}
		// Accepted prices run from 1 to 2,000,000,000 inclusive. Quantity is not checked here.
		if (price < 1 || price > 2000000000)
		{
			this.ShowNotification(Localize("가격은 1~20억 BN"), null);
			return;
		}
		this.gameSession?.ListItem(matcher.Key, price, quantity);
	}

	internal void DelistItem(long id)
	{
		if (this.isManagingStall)
		{
			this.gameSession?.CancelListing(id);
		}
	}

	internal void CloseStall()
	{
		if (this.isManagingStall)
		{
			this.isManagingStall = false;
			if (this.currentMode == InputState.UpperE)
			{
				this.currentMode = InputState.UpperA;
			}
			this.gameSession?.SetStallOpen(false);
		}
	}

	internal void RequestStallRefresh()
	{
		if (this.isManagingStall)
		{
			this.gameSession?.RefreshStall();
		}
	}

	private WarehouseSnapshot BuildWarehouseSnapshot()
	{
		InventorySnapshot bag = this.BuildItemBag(this.warehouseIconKeys);
		List<InventoryItem> list = new List<InventoryItem>(this.plotsById.Count);
		foreach (KeyValuePair<int, Item> entry in this.plotsById)
		{
			// Warehouse plot views go into the same new-icon dictionary as the bag snapshot, which
			// shares the warehouseIconKeys set.
			list.Add(this.BuildItemView(entry.Value, this.warehouseIconKeys, bag.NewIcons));
		}
		HashSet<long> hashSet = new HashSet<long>();
		foreach (Item h in this.inventory.Items)
		{
			if (this.ContainsItem(h.Id) || this.IsMaterialTracked(h.Id))
			{
				hashSet.Add(h.Id);
			}
		}
		// The slot count is clamped to 1..60 for display.
		return new WarehouseSnapshot(this.playerRegion, Math.Clamp(this.slotCount, 1, 60), list, bag, hashSet);
	}

	private Item FindItem(long id)
	{
		foreach (Item h in this.inventory.Items)
		{
			if (h.Id == id)
			{
				return h;
			}
		}
		return null;
	}

	internal void ReloadShopState()
	{
		this.ResetPlotState();
	}

	internal void StoreItemInWarehouse(long id, int slot)
	{
		if (!this.isFilterActive)
		{
			return;
		}
		Item h = this.FindItem(id);
		if (h != null && !IsWornOutfit(h) && !this.ContainsItem(id) && !this.IsMaterialTracked(id))
		{
			// A negative, out-of-range or occupied target slot is replaced with a free slot. If
			// none is free (negative result), the user is told the warehouse is full.
			if (slot < 0 || slot >= this.slotCount || this.plotsById.ContainsKey(slot))
			{
				slot = this.FindFreeSlot();
			}
			if (slot < 0)
			{
				this.ShowNotification(Localize("창고가 가득 찼어요."), null);
			}
			else
			{
				this.gameSession?.StoreInWarehouse(this.activeFilter, id, slot);
			}
		}
	}

	internal void RetrieveWarehouseItem(int slot, int target = -1)
	{
		if (this.isFilterActive && this.plotsById.ContainsKey(slot))
		{
			this.gameSession?.RetrieveFromWarehouse(this.activeFilter, slot, target);
		}
	}

	internal void MoveWarehouseItem(int from, int to)
	{
		// Moves with from equal to to, or from an empty plot, are ignored. The destination is not
		// checked here.
		if (this.isFilterActive && from != to && this.plotsById.ContainsKey(from))
		{
			this.gameSession?.MoveInWarehouse(this.activeFilter, from, to);
		}
	}

	internal void AddCompareItem(long id)
	{
		// At most 5 items can be offered, with no duplicates, and only while a trade session
		// exists.
		if (this.Session == null || this.OfferedIds.Contains(id) || this.OfferedIds.Count >= 5)
		{
			return;
		}
		bool flag = false;
		foreach (Item h in this.inventory.Items)
		{
			// Only items whose location is "inventory" or empty can be offered, so worn or stored
			// items are excluded.
			if (h.Id == id && (h.Location == "inventory" || h.Location.Length == 0))
			{
				flag = true;
				break;
			}
		}
		if (flag)
		{
			this.OfferedIds.Add(id);
			this.SyncOffer();
		}
	}

	internal void RemoveCompareItem(long id)
	{
		if (this.Session != null && this.OfferedIds.Remove(id))
		{
			this.SyncOffer();
		}
	}

	internal void SetTradeAmount(long amount)
	{
		if (this.Session == null)
		{
			return;
		}
		// An amount that is negative or above Balance clears the typed text and leaves OfferAmount
		// unchanged.
		if (amount < 0 || amount > this.Balance)
		{
			this.ShowNotification(Localize("보유 BN을 초과한 금액은 교환에 반영되지 않습니다"), null);
			this.AmountText = "";
		}
		else
		{
			this.OfferAmount = amount;
			// The offer is synced only when the amount differs from the last one sent, which
			// avoids repeat updates for the same value.
			if (this.LastSentAmount != this.OfferAmount)
			{
				this.SyncOffer();
			}
		}
	}

	internal void ResetTradeDraft()
	{
		this.RequestCharge();
	}

	internal void SubmitTrade()
	{
		if (this.Session != null)
		{
			// tradeSubmitted is set before the confirm request and stays set even with no
			// gameSession.
			this.tradeSubmitted = true;
			this.gameSession?.ConfirmTrade();
		}
	}

	internal void CancelQueuedAction()
	{
		if (this.isBuyerPickerOpen)
		{
			this.CloseBuyerPicker();
		}
	}

	internal void SetSelectedTab(int buyerId)
	{
		if (this.isBuyerPickerOpen)
		{
			this.selectedBuyerId = buyerId;
			this.ConfirmTransfer();
		}
	}

	private bool HasBillboardText()
	{
		return this.openBoardId.Length > 0;
	}

	private bool HasTickerText()
	{
		return this.viewedBoardId.Length > 0;
	}

	private void DisposeBillboards()
	{
		foreach (TextureSlot value in this.cacheSlots.Values)
		{
			value.background?.Dispose();
			value.icon?.Dispose();
		}
		// Each cached board's textures are disposed before the cache is cleared. Closing the board
		// then releases its backdrop too.
		this.cacheSlots.Clear();
		this.CloseBoard();
		this.viewedBoardId = "";
	}

	private void LoadBillboard(JsonElement json)
	{
		string text;
		if (!json.TryGetProperty("board", out var value))
		{
			text = "";
		}
		else
		{
			text = value.GetString() ?? "";
		}
		string text3 = text;
		if (text3.Length == 0)
		{
			return;
		}
		// Any message naming a board marks billboards as received, even if it carries no image.
		this.billboardsReceived = true;
		// The old entry is removed and its textures disposed before the new image is checked, so a
		// message with no image leaves that board without a cached ad.
		if (this.cacheSlots.Remove(text3, out var value2))
		{
			value2.background?.Dispose();
			value2.icon?.Dispose();
		}
		string text4;
		if (!json.TryGetProperty("img", out var value3))
		{
			text4 = "";
		}
		else
		{
			text4 = value3.GetString() ?? "";
		}
		string text6 = text4;
		if (text6.Length == 0)
		{
			Console.WriteLine("[billboard] " + text3 + " 광고 없음");
			return;
		}
		var (texture, fullTexture) = this.DecodeImagePair(text6);
		Texture2D item = texture;
		Texture2D item3 = fullTexture;
		Console.WriteLine($"[billboard] {text3} 광고 받음 {text6.Length}자 → {((item != null) ? "그림 OK" : "그림 실패")}");
		if (item == null)
		{
			return;
		}
		Dictionary<string, TextureSlot> dictionary = this.cacheSlots;
		string key = text3;
		TextureSlot obj = new TextureSlot();
		string text7;
		if (!json.TryGetProperty("name", out var value4))
		{
			text7 = "";
		}
		else
		{
			text7 = value4.GetString() ?? "";
		}
		obj.key = text7;
		string text9;
		if (!json.TryGetProperty("link", out var value5))
		{
			text9 = "";
		}
		else
		{
			text9 = value5.GetString() ?? "";
		}
		obj.path = text9;
		// The "until" value is stored only when it is a JSON number. Otherwise it is 0.
		obj.cacheTimestamp = (json.TryGetProperty("until", out var value6) && value6.ValueKind == JsonValueKind.Number) ? value6.GetInt64() : 0;
		obj.background = item;
		obj.icon = item3;
		dictionary[key] = obj;
	}

	private (Texture2D, Texture2D) DecodeImagePair(string data)
	{
		try
		{
			// The base64 data is decoded to RGBA. Bad base64 or undecodable image data lands in
			// the catch and yields two nulls.
			ImageResult imageResult = ImageResult.FromMemory(Convert.FromBase64String(data), ColorComponents.RedGreenBlueAlpha);
			if (imageResult == null || imageResult.Width <= 0 || imageResult.Height <= 0)
			{
				return (null, null);
			}
			int num = 264;
			int num2 = 146;
			// The banner is a fixed 264x146 canvas, prefilled opaque black, so any letterbox
			// margins are black.
			byte[] array = new byte[num * num2 * 4];
			for (int i = 3; i < array.Length; i += 4)
			{
				array[i] = byte.MaxValue;
			}
			// A uniform scale fits the image inside the canvas: 528x146 gives min(0.5, 1) = 0.5,
			// so the image becomes 264x73 with offsets 0 and (146-73)/2 = 36.
			float num3 = Math.Min((float)num / (float)imageResult.Width, (float)num2 / (float)imageResult.Height);
			int num4 = Math.Max(1, (int)((float)imageResult.Width * num3));
			int num5 = Math.Max(1, (int)((float)imageResult.Height * num3));
			int num6 = (num - num4) / 2;
			int num7 = (num2 - num5) / 2;
			for (int j = 0; j < num5; j++)
			{
				// Nearest-neighbour sampling at pixel centres, clamped to the last source row and
				// column.
				int num8 = Math.Min(imageResult.Height - 1, (int)(((float)j + 0.5f) / num3));
				for (int k = 0; k < num4; k++)
				{
					int num9 = Math.Min(imageResult.Width - 1, (int)(((float)k + 0.5f) / num3));
					int num10 = (num8 * imageResult.Width + num9) * 4;
					int num11 = ((num7 + j) * num + num6 + k) * 4;
					array[num11] = imageResult.Data[num10];
					array[num11 + 1] = imageResult.Data[num10 + 1];
					array[num11 + 2] = imageResult.Data[num10 + 2];
					array[num11 + 3] = byte.MaxValue;
				}
			}
			Texture2D texture2D = new Texture2D(base.GraphicsDevice, num, num2);
			texture2D.SetData(array);
			Texture2D item = new Texture2D(base.GraphicsDevice, imageResult.Width, imageResult.Height);
			byte[] pixels = imageResult.Data;
			// The full-size texture has its alpha forced to 255, so both textures are fully
			// opaque.
			for (int l = 3; l < pixels.Length; l += 4)
			{
				pixels[l] = byte.MaxValue;
			}
			item.SetData(pixels);
			return (texture2D, item);
		}
		catch
		{
			return (null, null);
		}
	}

	private void OpenBoard(string id)
	{
		if (this.IsOnline())
		{
			// Any board that is already open is closed first, which disposes its backdrop and
			// clears the draft panel.
			this.CloseBoard();
			this.openBoardId = id;
			// Clearing boardStateLoaded makes the next state message reset draftBid to the minimum
			// bid.
			this.boardStateLoaded = false;
			this.gameSession.RequestBoard(id);
			this.ResetInputFlags();
		}
	}

	private void CloseBoard()
	{
		this.EndBoardSession();
		this.openBoardId = "";
		this.photoPath = null;
		this.backdrop?.Dispose();
		this.backdrop = null;
		this.mainPanel.Clear();
		this.bidSubmitting = false;
	}

	private void ApplyBoardState(JsonElement json)
	{
		JsonPropertyReader reader = default(JsonPropertyReader);
		reader.Element = json;
		string text;
		if (!reader.Element.TryGetProperty("board", out var value))
		{
			text = "";
		}
		else
		{
			text = value.GetString() ?? "";
		}
		// State messages for a board other than the open one are ignored.
		if (!(text != this.openBoardId))
		{
			this.auctionEndUnix = ReadInt64Property("ends", ref reader);
			this.topBid = ReadInt64Property("top", ref reader);
			this.minBid = ReadInt64Property("need", ref reader);
			this.adUntilUnix = ReadInt64Property("adUntil", ref reader);
			this.topBidderName = ReadOptionalString("topName", ref reader);
			this.currentAdName = ReadOptionalString("adName", ref reader);
			this.isTopBidMine = ReadInt64Property("mine", ref reader) != 0;
			this.bidGoesLiveNow = ReadInt64Property("adLive", ref reader) != 0;
			// The draft bid is raised to the minimum on first load, or whenever the minimum rises
			// above it. A draft above the minimum is kept.
			if (!this.boardStateLoaded || this.draftBid < this.minBid)
			{
				this.draftBid = this.minBid;
			}
			this.boardStateLoaded = true;
		}
	}

	private void ApplyBoardResult(JsonElement json)
	{
		this.bidSubmitting = false;
		// The mere presence of "closed" closes the board, whatever its value.
		if (json.TryGetProperty("closed", out _))
		{
			this.billboardsReceived = false;
			this.CloseBoard();
		}
		else if (json.TryGetProperty("ok", out var value) && value.ValueKind == JsonValueKind.Number && value.GetInt32() == 1)
		{
			this.photoPath = null;
			this.backdrop?.Dispose();
			this.backdrop = null;
			this.mainPanel.Clear();
			this.boardStateLoaded = false;
		}
	}

	private void BeginBoardSession()
	{
		this.isPanelOpen = true;
		this.isPaused = false;
		this.SendMessage(Placement.Default);
	}

	private void EndBoardSession()
	{
		// ActiveSession is closed only when this code opened the panel, so repeated calls do
		// nothing.
		if (this.isPanelOpen)
		{
			this.isPanelOpen = false;
			ActiveSession?.Close();
		}
	}

	private void AppendBoardChar(char c)
	{
		this.mainPanel.InsertChar(c);
	}

	private static string FormatUnixTime(long seconds)
	{
		// Zero or negative times show as an empty string. Positive ones are shown in local time as
		// month/day hours:minutes.
		if (seconds > 0)
		{
			DateTimeOffset dateTimeOffset = DateTimeOffset.FromUnixTimeSeconds(seconds);
			dateTimeOffset = dateTimeOffset.ToLocalTime();
			return dateTimeOffset.ToString("MM/dd HH:mm");
		}
		return "";
	}
}

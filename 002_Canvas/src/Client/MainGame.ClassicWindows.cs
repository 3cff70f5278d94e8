/*
 * Keeps the game's modal windows (crafting, refining, recoloring, trading, shops, storage, resale,
 * cash shop, awards, profile, requests, reports, memos, blocking, hidden words and family) in step
 * with the fields that drive them. Each Sync method follows the same pattern: a state flag decides
 * whether the window should exist, and a cached "open" flag or gate records whether it was opened
 * through WindowHost. While it stays open, a string key is built from every value the window
 * shows. A snapshot is built and pushed through WindowHost.Update only when that key differs from
 * the last one sent. Opening a window clears its cached key (and any revision sentinel to -1), so
 * the first pass always pushes a full snapshot. The crafting helpers edit the capturedIds material
 * list, publish it through FlushCapturedIds, and return the screen to Idle once every work window
 * is closed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using b;
using Imaging;
using Models;
using Ui;
using Microsoft.Xna.Framework;

namespace Client;

/// <summary>MonoGame 기반 데스크톱 클라이언트 메인 게임.</summary>
public partial class MainGame : Game
{
    /// <summary>
    /// 제작, 정제, 염색, 개인 상점 창이 모두 닫혀 있으면 직업 화면 상태를 기본 상태로 되돌립니다.
    /// </summary>
    private void ResetModeIfIdle()
    {
        // Only the Working screen is demoted; any other screen state is left as it is even when
        // every work window is closed. Callers must clear their own flag first, as ResetCraft does
        // with crafting, or this check still sees that window as active and keeps the Working
        // screen.
        if (screen == ScreenState.Working && !crafting && !refineActive && !isActive && !isAwaitingStall)
        {
            screen = ScreenState.Idle;
        }
    }

    /// <summary>
    /// 제작 창의 제목, 재료, 성공 확률과 변경 감지 키를 계산합니다.
    /// </summary>
    /// <param name="visualKey">창 갱신 여부를 판단할 변경 키를 반환합니다.</param>
    /// <returns>제작 창이 표시할 현재 상태입니다.</returns>
    private CraftSnapshot BuildCraftSummary(out string visualKey)
    {
        // Finds the first jobs entry whose JobId equals the current jobId. If none matches, stats
        // stays null and the generic title is used below.
        JobEntry stats = null;
        foreach (JobEntry item in jobs)
        {
            if (item.JobId != jobId)
                continue;

            stats = item;
            break;
        }
        // Cooking mode wins over everything and gets the magic-cooking title. Otherwise the
        // matched job's Tag is localized, and without a match the plain crafting label is used.
        string text = cooking
            ? Localize("마법요리")
            : (stats != null ? Localize(stats.Tag) : Localize("제작"));
        // Room capacity is the denominator of the "materials n/m" status and is also part of the
        // change key, so a capacity change alone redraws the window.
        int num = GetRoomCapacity();
        // Collects the icon pixels that ToItemData registers for the listed materials; the
        // snapshot carries it so the window can draw icons it has not seen yet.
        Dictionary<string, IconPixels> predictionItems = new Dictionary<string, IconPixels>();
        List<InvItem> list = new List<InvItem>(capturedIds.Count);
        // The key starts with the title, cooking flag, capacity and inventory revision, so any
        // inventory change forces a redraw even when the captured ids are unchanged.
        StringBuilder sb = new StringBuilder().Append(text).Append('|')
            .Append(cooking ? 1 : 0)
            .Append('|')
            .Append(num)
            .Append('|')
            .Append(inventory.GetRevision());
        // Every captured id goes into the key in order, so adding a duplicate or reordering
        // changes it. An id that FindMemberById no longer resolves still counts in the key but
        // produces no list row, so the list can be shorter than capturedIds.
        for (int i = 0; i < capturedIds.Count; i++)
        {
            long id = capturedIds[i];
            sb.Append(',').Append(id);
            Item item2 = FindMemberById(id);
            if (item2 != null)
            {
                list.Add(ToItemData(item2, craftIconKeys, predictionItems));
            }
        }
        // The suffix is empty when no material is captured or lastSyncTime is negative. With a
        // chanceLabel, a value of 0 or less shows only the label; a positive value shows "label
        // chance x%". Without a label the generic success chance is shown, even at 0. The "0.#"
        // format keeps at most one decimal and drops a trailing zero: 42.5 gives "42.5%", 42.0
        // gives "42%".
        string text2 = ((capturedIds.Count == 0 || lastSyncTime < 0.0)
            ? ""
            : ((chanceLabel.Length != 0)
                ? ((lastSyncTime <= 0.0) ? (" — " + chanceLabel) : LocalizeFormat(" — {0} 확률 {1:0.#}%", chanceLabel, lastSyncTime))
                : LocalizeFormat(" — 성공 확률 {0:0.#}%", lastSyncTime)));
        // The count is capturedIds.Count, not the number of resolved rows. For example, 3 captured
        // with capacity 5 gives "재료 3/5" followed by any chance suffix.
        string statusText = LocalizeFormat("재료 {0}/{1}{2}", capturedIds.Count, num, text2);
        // Worn item ids come from the whole inventory, not just the captured materials, so the
        // window can mark every equipped item.
        HashSet<long> hashSet = new HashSet<long>();
        foreach (Item item3 in inventory.GetItems())
        {
            if (IsWorn(item3))
            {
                hashSet.Add(item3.Id);
            }
        }

        // Adding the status text and worn ids to the key means a new probability, a new label or
        // equipping and unequipping all trigger a redraw.
        sb.Append('|').Append(statusText).Append('|');
        foreach (long value in hashSet)
        {
            sb.Append(value).Append(',');
        }
        visualKey = sb.ToString();
        // The sixth argument tells the window whether a probability suffix was appended.
        return new CraftSnapshot(
            text,
            cooking,
            num,
            list,
            statusText,
            text2.Length > 0,
            hashSet,
            predictionItems);
    }

    internal void AddCraftItem(long id)
    {
        // Material edits are ignored unless a crafting session is active.
        if (!crafting) return;
        Item ii = FindMemberById(id);
        // Missing items and items currently worn can never be added as materials.
        if (ii == null || IsWorn(ii)) return;
        // Each entry in capturedIds stands for one unit, so the copies already queued are counted
        // against the item's quantity. For example, with quantity 2 and the id already present
        // twice, remaining is 0 and the click is ignored.
        int pending = 0;
        foreach (long slot in capturedIds)
        {
            if (slot == id) pending++;
        }
        int remaining = ii.Quantity - pending;
        // Both limits must hold: a free slot under the room capacity and at least one unqueued
        // unit. FlushCapturedIds runs only when the list really changed.
        if (capturedIds.Count < GetRoomCapacity() && remaining > 0)
        {
            capturedIds.Add(id);
            FlushCapturedIds();
        }
    }

    internal void RemoveCraftItemAt(int idx)
    {
        if (!crafting) return;
        // Removal is by position, so with a duplicated id only the one entry at idx goes. An
        // out-of-range index is ignored without flushing.
        if (idx < 0 || idx >= capturedIds.Count) return;
        capturedIds.RemoveAt(idx);
        FlushCapturedIds();
    }

    internal void SubmitCraft()
    {
        // Submitting sends the current list and cooking flag. It clears neither the list nor the
        // crafting flag, and nothing is sent when the list is empty or no Listener is set.
        if (!crafting) return;
        if (capturedIds.Count == 0) return;
        Listener?.SendCraft(capturedIds, cooking);
    }

    internal void ResetCraft()
    {
        if (!crafting) return;
        // crafting is cleared before ResetModeIfIdle runs, because that check requires !crafting.
        // Only the cooking variant sets the screen to Idle directly and tells the listener that
        // cooking ended.
        crafting = false;
        capturedIds.Clear();
        if (cooking)
        {
            cooking = false;
            screen = ScreenState.Idle;
            Listener?.EndCooking();
        }
        ResetModeIfIdle();
    }

    /// <summary>
    /// True only for the exact id "mapitemmenu" and only when running on macOS.
    /// </summary>
    internal static bool IsMapItemMenuSupported(string id) => id == "mapitemmenu" && OperatingSystem.IsMacOS();
    /// <summary>
    /// 화면 전체 또는 창 클라이언트 영역에서 마우스 이벤트 좌표 검증에 사용할 창 좌표를 계산합니다.
    /// </summary>
    private bool TryConvertToClientPoint(int screenX, int screenY, out int clientX, out int clientY)
    {
        // On macOS the conversion and its success flag come from WindowHost.TryScreenToClient.
        if (OperatingSystem.IsMacOS())
        {
            bool r = WindowHost.TryScreenToClient(new System.Drawing.Point(screenX, screenY), out var inWin);
            clientX = inWin.X;
            clientY = inWin.Y;
            return r;
        }
        // Elsewhere the window's client bounds origin is subtracted, and the point counts only if
        // it lands inside the width and height. For example, bounds at (100,50) sized 800x600 turn
        // screen (150,700) into client (50,650), which returns false because 650 ≥ 600.
        var b = base.Window.ClientBounds;
        clientX = screenX - b.X;
        clientY = screenY - b.Y;
        return clientX >= 0 && clientY >= 0 && clientX < b.Width && clientY < b.Height;
    }


    internal static bool IsDesktopPlatform() => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    /// <summary>
    /// Maps a screen state to a window id and returns null for states with no window. Every
    /// non-null id returned here is one that CreateWindow accepts.
    /// </summary>
    private static string? GetWindowKey(ScreenState state)
    {
        string? result;
        switch (state)
        {
            case ScreenState.GroupCSecondary:
                result = "friend";
                break;
            case ScreenState.GroupDSecondary:
                result = "note";
                break;
            case ScreenState.Grid:
                result = "item";
                break;
            case ScreenState.GroupFPrimary:
                result = "myinfo";
                break;
            case ScreenState.Hidden:
                result = "bus";
                break;
            case ScreenState.GroupCPrimary:
                result = "settings";
                break;
            case ScreenState.GroupESecondary:
                result = "ability";
                break;
            case ScreenState.Working:
                result = "job";
                break;
            case ScreenState.Loading:
                result = "map";
                break;
            default:
                result = null;
                break;
        }
        return result;
    }

    /// <summary>
    /// Builds the panel for a window id from GetWindowKey. Any other id throws
    /// ArgumentOutOfRangeException instead of returning null.
    /// </summary>
    private ResizableWindow CreateWindow(string id)
    {
        switch (id)
        {
            case "friend":
                return new FriendListPanel();
            case "note":
                return new NoteListPanel();
            case "item":
                return new ItemPanel();
            case "myinfo":
                return new AwardListPanel();
            case "bus":
                return new PackageListPanel();
            case "settings":
                return new SettingsPanel();
            case "ability":
                return new SkillPanel();
            case "job":
                return new PresetPanel();
            case "map":
                return new MapSearchPanel();
            default:
                throw new ArgumentOutOfRangeException("id", id, "창 없음");
        }
    }

    /// <summary>
    /// 거래 창의 표시 여부, 제안 변경 키, 나와 상대의 제안을 계산합니다.
    /// </summary>
    private void SyncTradeWindow()
    {
        // The session is read into a local once, so the whole pass works on a single session
        // object.
        ExchangeSession tradeProposeF1Item = exchangeSession;
        if (tradeProposeF1Item == null)
        {
            // With no session, the window is closed if it was opened here. The dismissed flag, key
            // and revision are then reset, so the next session starts fresh and pushes full
            // snapshots.
            if (tradeWindowOpen)
            {
                WindowHost.Close("trade");
                tradeWindowOpen = false;
            }

            tradeWindowDismissed = false;
            tradeWindowKey = "";
            tradeInventoryRevision = -1;
        }
        else
        {
            // tradeWindowDismissed stops automatic reopening while a session lasts; it is cleared
            // only when the session goes away.
            if (!tradeWindowOpen && !tradeWindowDismissed)
            {
                tradeWindowOpen = true;
                tradeWindowKey = "";
                tradeInventoryRevision = -1;
                WindowHost.Open("trade", () => new TradeWindow());
            }

            // Updates need both the local open flag and WindowHost reporting the window as open.
            // Otherwise the pass ends without pushing anything.
            if (tradeWindowOpen && WindowHost.IsOpen("trade"))
            {
                // The inventory grid is rebuilt only when the inventory revision changes; the -1
                // set on open makes the first comparison always differ.
                if (inventory.GetRevision() != tradeInventoryRevision)
                {
                    tradeInventoryRevision = inventory.GetRevision();
                    List<InvItem> list = new List<InvItem>(inventory.GetCount());
                    Dictionary<string, IconPixels> dictionary = new Dictionary<string, IconPixels>();
                    foreach (Item ii in inventory.GetItems())
                    {
                        // Only items whose Location is "inventory" or empty are offered for
                        // trading.
                        if (ii.Location == "inventory" || ii.Location.Length == 0)
                        {
                            list.Add(ToItemData(ii, tradeIconKeys, dictionary));
                        }
                    }

                    // Capacity is clamped to 1..60 for the grid: a capacity of 0 becomes 1 and 80
                    // becomes 60.
                    InvSnapshot inventorySnapshot = new InvSnapshot(Math.Clamp(inventory.Capacity, 1, 60), list, dictionary, 0L);
                    WindowHost.Update<TradeWindow>("trade", w => w.ApplySnapshot(inventorySnapshot));
                }

                // The proposal key combines the sell-pending state, session revision, committed
                // amount, balance and every balanceHistory entry. Any of these changing rebuilds
                // both offer lists.
                StringBuilder stringBuilder = new StringBuilder().Append(IsSellPending()).Append('|').Append(tradeProposeF1Item.GetRevision())
                    .Append('|')
                    .Append(committedAmount)
                    .Append('|')
                    .Append(balance)
                    .Append('|');
                foreach (long item in balanceHistory)
                {
                    stringBuilder.Append(item).Append(',');
                }

                string tradeProposeIndex = stringBuilder.ToString();
                if (!(tradeProposeIndex == tradeWindowKey))
                {
                    tradeWindowKey = tradeProposeIndex;
                    Dictionary<string, IconPixels> dictionary2 = new Dictionary<string, IconPixels>();
                    List<InvItem> list2 = new List<InvItem>(tradeProposeF1Item.MyItems.Count);
                    // At most the first five of my offered items are shown. Each one takes its
                    // list position as its slot and is marked not worn, and SetSlot and SetWorn
                    // are applied to the Clone result rather than to the value ToItemData
                    // returned.
                    for (int k = 0; k < tradeProposeF1Item.MyItems.Count && k < 5; k++)
                    {
                        List<InvItem> list3 = list2;
                        InvItem u = ToItemData(tradeProposeF1Item.MyItems[k], tradeIconKeys, dictionary2).Clone();
                        u.SetSlot(k);
                        u.SetWorn(false);
                        list3.Add(u);
                    }

                    // The partner's side follows the same five-item limit and slot numbering.
                    List<InvItem> list4 = new List<InvItem>(tradeProposeF1Item.PartnerItems.Count);
                    for (int m = 0; m < tradeProposeF1Item.PartnerItems.Count && m < 5; m++)
                    {
                        List<InvItem> list5 = list4;
                        InvItem u2 = ToItemData(tradeProposeF1Item.PartnerItems[m], tradeIconKeys, dictionary2).Clone();
                        u2.SetSlot(m);
                        u2.SetWorn(false);
                        list5.Add(u2);
                    }

                    // Both sides share dictionary2, so an icon used on both sides is registered
                    // once for this snapshot.
                    TradeSnapshot tradeSnapshot = new TradeSnapshot(
                        tradeProposeF1Item.PartnerId,
                        tradeProposeF1Item.PartnerName,
                        tradeProposeF1Item.MyLocked,
                        tradeProposeF1Item.PartnerLocked,
                        committedAmount,
                        balance,
                        list2,
                        list4,
                        new HashSet<long>(balanceHistory),
                        dictionary2,
                        IsSellPending());
                    WindowHost.Update<TradeWindow>("trade", w => w.ApplySnapshot(tradeSnapshot));
                }
            }
        }
    }

    /// <summary>
    /// 상점 창의 열림 상태와 판매 품목, 색상 변경 키를 계산합니다.
    /// </summary>
    private void SyncShopWindow()
    {
        // flag marks a gap of more than 1.5 seconds since the previous call; the first call
        // (shopLastTick below 0) never counts as a gap. For example, a last tick of 10.0 and a
        // current time of 12.0 give a gap of 2.0, so tracking is reset if the window is not open.
        bool flag = shopLastTick >= 0f && elapsedSeconds - shopLastTick > 1.5f;
        shopLastTick = elapsedSeconds;
        if (flag && !shopWindowOpen)
        {
            ResetTracking();
        }

        bool flag2 = shopTitle.Length > 0;
        // A shop with a nonzero pageIndex is dropped when that object is no longer in ObjectsById
        // or is not visible. The preorder view and tracking are reset, and the shop is treated as
        // closed for this pass.
        if (flag2 && shopWindowOpen && pageIndex != 0 && (!ObjectsById.TryGetValue(pageIndex, out var value) || !value.IsVisible))
        {
            ResetPreorderView();
            ResetTracking();
            flag2 = false;
        }

        // With no shop, only shopWindowKey is cleared here; reopening below clears both the main
        // and extra keys.
        if (!flag2)
        {
            if (shopWindowOpen)
            {
                WindowHost.Close("shop");
                shopWindowOpen = false;
            }

            shopWindowKey = "";
            return;
        }

        if (!shopWindowOpen)
        {
            shopWindowOpen = true;
            shopWindowKey = "";
            shopWindowExtraKey = "";
            WindowHost.Open("shop", () => new LayerPalette());
        }

        // Nothing is built while WindowHost reports the shop window as not open.
        if (!WindowHost.IsOpen("shop"))
        {
            return;
        }

        // The key covers the stall note, title, page, pending purchase, both balances, selected
        // catalog entry, character and account revision.
        StringBuilder stringBuilder = new StringBuilder().Append(stallNote).Append('|')
            .Append(shopTitle)
            .Append('|')
            .Append(pageIndex)
            .Append('|')
            .Append(IsPurchasePending())
            .Append('|')
            .Append(balance)
            .Append('|')
            .Append(diamondBalance)
            .Append('|')
            .Append(selectedCatalogId)
            .Append('|')
            .Append(characterId)
            .Append('|')
            .Append(accountState.GetRevision())
            .Append('|');
        // Each catalog entry adds its Bytes and Timestamp, so a changed item or a refreshed
        // timestamp redraws the shop.
        foreach (ShopItem item in catalog)
        {
            stringBuilder.Append(item.Bytes).Append(',').Append(item.Timestamp)
                .Append(';');
        }

        // A missing stall preview is written as -1 so it stays distinct from any preview id.
        stringBuilder.Append('|').Append(loadedEntryId).Append('|')
            .Append(stallPreview?.GetId() ?? (-1))
            .Append('|')
            .Append(furnitureMode ? 1 : 0)
            .Append('|')
            .Append(scanCount)
            .Append('|');
        (byte, byte, byte)? tuple = customColor;
        // The custom color and its range go into the key only when a color is set.
        if (tuple.HasValue)
        {
            var valueOrDefault = tuple.GetValueOrDefault();
            byte item2 = valueOrDefault.Item1;
            byte item3 = valueOrDefault.Item2;
            byte item4 = valueOrDefault.Item3;
            stringBuilder.Append(item2).Append(',').Append(item3)
                .Append(',')
                .Append(item4)
                .Append(',')
                .Append(colorRange.Item1)
                .Append(',')
                .Append(colorRange.Item2);
        }

        if (stallPreview != null)
        {
            // For each part slot, the preview's part and, when present, its color and range are
            // appended, so recoloring a single part changes the key.
            foreach (int slot in partSlots)
            {
                stringBuilder.Append('|').Append(slot).Append(':')
                    .Append(stallPreview.GetPart(slot));
                tuple = stallPreview.GetColor(slot);
                if (tuple.HasValue)
                {
                    var valueOrDefault2 = tuple.GetValueOrDefault();
                    byte item5 = valueOrDefault2.Item1;
                    byte item6 = valueOrDefault2.Item2;
                    byte item7 = valueOrDefault2.Item3;
                    stringBuilder.Append(',').Append(item5).Append(',')
                        .Append(item6)
                        .Append(',')
                        .Append(item7)
                        .Append(',')
                        .Append(stallPreview.GetColorRange(slot).Item1)
                        .Append(',')
                        .Append(stallPreview.GetColorRange(slot).Item2);
                }
            }
        }

        string text = stringBuilder.ToString();
        // BuildShopView runs only on a key change, while RefreshShopView below runs on every pass
        // that reaches this point.
        if (!(text == shopWindowKey))
        {
            shopWindowKey = text;
            var shopView = BuildShopView();
            WindowHost.Update<LayerPalette>("shop", w => w.ApplySnapshot(shopView));
        }

        RefreshShopView();
    }

    /// <summary>
    /// 개인 상점 관리 창의 표시 여부와 판매 목록 상태를 계산합니다.
    /// </summary>
    private void SyncStallManageWindow()
    {
        // The stall management window follows isAwaitingStall; when that is off, the window is
        // closed if it was opened here and the key is cleared.
        if (!isAwaitingStall)
        {
            if (stallManageWindowOpen)
            {
                WindowHost.Close("stallmanage");
                stallManageWindowOpen = false;
            }

            stallManageWindowKey = "";
        }
        else
        {
            if (!stallManageWindowOpen)
            {
                stallManageWindowOpen = true;
                stallManageWindowKey = "";
                WindowHost.Open("stallmanage", () => new StallManageWindow());
            }

            if (WindowHost.IsOpen("stallmanage"))
            {
                // RefreshSlotCache runs on every pass while the window is open, before any of the
                // values below are read into the key.
                RefreshSlotCache();
                StringBuilder stringBuilder = new StringBuilder().Append(slotCount2).Append('|')
                    .Append(maxSlots)
                    .Append('|')
                    .Append(materialId)
                    .Append('|')
                    .Append(inventory.GetRevision())
                    .Append('|');
                // Each material offer is written as "a,b,c;" from its three tuple fields.
                foreach ((long, long, int) item in materialOffers)
                {
                    long value = item.Item1;
                    long value2 = item.Item2;
                    int value3 = item.Item3;
                    stringBuilder.Append(value).Append(',').Append(value2)
                        .Append(',')
                        .Append(value3)
                        .Append(';');
                }

                stringBuilder.Append('|');
                // Only non-null inventory slots whose item is queued as material add their ids, so
                // queuing or unqueuing an item redraws the window.
                for (int i = 0; i < inventorySlots.Length; i++)
                {
                    Item ii = inventorySlots[i];
                    if (ii != null && IsMaterialQueued(ii.Id))
                    {
                        stringBuilder.Append(ii.Id).Append(',');
                    }
                }

                string text = stringBuilder.ToString();
                if (!(text == stallManageWindowKey))
                {
                    stallManageWindowKey = text;
                    var stallView = BuildStallView();
                    WindowHost.Update<StallManageWindow>("stallmanage", w => w.ApplySnapshot(stallView));
                }
            }
        }
    }

    /// <summary>
    /// 제작 창 상태를 `craft` 윈도우에 반영합니다.
    /// </summary>
    private void SyncCraftWindow()
    {
        // When crafting ends, the open flag is cleared and the window closed; when it was never
        // opened, nothing happens.
        if (!crafting)
        {
            if (craftWindowOpen)
            {
                craftWindowOpen = false;
                WindowHost.Close("craft");
            }

            return;
        }

        if (!craftWindowOpen)
        {
            craftWindowOpen = true;
            craftWindowKey = "";
            craftWindowRevision = -1;
            WindowHost.Open("craft", () => new CraftPanel());
        }

        if (!WindowHost.IsOpen("craft"))
        {
            return;
        }

        // The item grid and the crafting summary update separately. The grid is keyed on the
        // inventory revision (-1 after opening), and the summary on the key BuildCraftSummary
        // returns ("" after opening).
        if (inventory.GetRevision() != craftWindowRevision)
        {
            craftWindowRevision = inventory.GetRevision();
            var itemSnapshot = BuildItemSnapshot(craftIconKeys);
            WindowHost.Update<CraftPanel>("craft", w => w.ApplySnapshot(itemSnapshot));
        }

        // BuildCraftSummary runs on every pass because it is also what produces the key; only the
        // push is skipped when the key is unchanged.
        CraftSnapshot craftSnapshot = BuildCraftSummary(out string visualKey);
        if (visualKey != craftWindowKey)
        {
            craftWindowKey = visualKey;
            WindowHost.Update<CraftPanel>("craft", w => w.ApplySnapshot(craftSnapshot));
        }
    }

    /// <summary>
    /// 정제 창 상태를 `refine` 윈도우에 반영합니다.
    /// </summary>
    private void SyncRefineWindow()
    {
        // Refining mirrors the crafting window: it closes when refineActive is off and opens with
        // a cleared key and revision.
        if (!refineActive)
        {
            if (refineWindowOpen)
            {
                refineWindowOpen = false;
                WindowHost.Close("refine");
            }

            return;
        }

        if (!refineWindowOpen)
        {
            refineWindowOpen = true;
            refineWindowKey = "";
            refineWindowRevision = -1;
            WindowHost.Open("refine", () => new RefineWindow());
        }

        if (!WindowHost.IsOpen("refine"))
        {
            return;
        }

        // The item grid is rebuilt only when the inventory revision changes.
        if (inventory.GetRevision() != refineWindowRevision)
        {
            refineWindowRevision = inventory.GetRevision();
            var itemSnapshot = BuildItemSnapshot(refineIconKeys);
            WindowHost.Update<RefineWindow>("refine", w => w.ApplySnapshot(itemSnapshot));
        }

        // BuildSnapshot both builds the state and yields the key it is compared on.
        var refineSnapshot = BuildSnapshot(out string visualKey);
        if (visualKey != refineWindowKey)
        {
            refineWindowKey = visualKey;
            WindowHost.Update<RefineWindow>("refine", w => w.ApplySnapshot(refineSnapshot));
        }
    }

    /// <summary>
    /// 염색 창 상태를 `recolor` 윈도우에 반영합니다.
    /// </summary>
    private void SyncRecolorWindow()
    {
        // The recolor window follows isActive in the same open and close pattern.
        if (!isActive)
        {
            if (recolorWindowOpen)
            {
                recolorWindowOpen = false;
                WindowHost.Close("recolor");
            }

            return;
        }

        if (!recolorWindowOpen)
        {
            recolorWindowOpen = true;
            recolorWindowKey = "";
            // The extra key is cleared on open together with the main key, but only the main key
            // is compared in this method.
            recolorWindowExtraKey = "";
            WindowHost.Open("recolor", () => new RecolorController());
        }

        if (!WindowHost.IsOpen("recolor"))
        {
            return;
        }

        // A nonzero lastVersion is looked up as an item id. When the item is missing or no longer
        // a wearable costume, the selection is cleared and ResetState2 runs before the key is
        // built, so the key already reflects the cleared selection.
        if (lastVersion != 0L)
        {
            Item ii = FindMemberById(lastVersion);
            if (ii == null || !IsWearableCostume(ii))
            {
                lastVersion = 0L;
                ResetState2();
            }
        }

        // The key joins the selection, inventory revision, cookbook flag, material offer count,
        // refining state, loaded version, recolor target id (-1 when none) and part index.
        string text = new StringBuilder().Append(lastVersion).Append('|')
            .Append(inventory.GetRevision())
            .Append('|')
            .Append(hasCookbook ? 1 : 0)
            .Append('|')
            .Append(materialOffers.Count)
            .Append('|')
            .Append(IsRefining() ? 1 : 0)
            .Append('|')
            .Append(loadedVersion)
            .Append('|')
            .Append(recolorTarget?.GetId() ?? (-1))
            .Append('|')
            .Append(partIndex)
            .ToString();
        if (text != recolorWindowKey)
        {
            recolorWindowKey = text;
            var petListView = BuildPetListView();
            WindowHost.Update<RecolorController>("recolor", w => w.ApplySnapshot(petListView));
        }

        // The preview is updated on every pass while the window is open, whatever the key
        // comparison found.
        UpdateRecolorPreview();
    }

    /// <summary>
    /// 직업 담당자 창 상태를 `jobnpc` 윈도우에 반영합니다.
    /// </summary>
    private void SyncJobNpcWindow()
    {
        // The job NPC window follows jobNpcOpen; it closes when that is off and opens with a
        // cleared key.
        if (!jobNpcOpen)
        {
            if (jobNpcWindowOpen)
            {
                jobNpcWindowOpen = false;
                WindowHost.Close("jobnpc");
            }

            return;
        }

        if (!jobNpcWindowOpen)
        {
            jobNpcWindowOpen = true;
            jobNpcWindowKey = "";
            WindowHost.Open("jobnpc", () => new JobTierPanel());
        }

        if (!WindowHost.IsOpen("jobnpc"))
        {
            return;
        }

        // The language code is part of the key so a language switch relocalizes the window; each
        // job adds "id:tier", so a tier change redraws it.
        StringBuilder stringBuilder = new StringBuilder().Append(selectedTab).Append('|')
            .Append(jobsLoaded ? 1 : 0)
            .Append('|')
            .Append(languageCode);
        foreach (JobEntry stat in jobs)
        {
            stringBuilder.Append(',').Append(stat.JobId).Append(':')
                .Append(stat.Tier);
        }

        string text = stringBuilder.ToString();
        if (!(text == jobNpcWindowKey))
        {
            jobNpcWindowKey = text;
            var marketSnapshot = BuildMarketSnapshot();
            WindowHost.Update<JobTierPanel>("jobnpc", w => w.ApplySnapshot(marketSnapshot));
        }
    }

    /// <summary>
    /// 창고 창 상태를 `storage` 윈도우에 반영합니다.
    /// </summary>
    private void SyncStorageWindow()
    {
        // When Update2 returns true, both the cached key and the cached flag are reset, so the
        // next comparisons differ and everything is pushed again.
        if (storageWindowGate.Update2(isNameFilterActive, () => new StorageWindow()))
        {
            storageWindowKey = "";
            storageWindowFlag = -1;
        }

        if (!isNameFilterActive || !WindowHost.IsOpen("storage"))
        {
            return;
        }

        // The "rcStorage" setting goes to the window as 0 or 1 through ApplyFlag, and only when it
        // differs from the last value sent.
        int storageFlag = (IsSettingEnabled("rcStorage") ? 1 : 0);
        if (storageFlag != storageWindowFlag)
        {
            storageWindowFlag = storageFlag;
            WindowHost.Update<StorageWindow>("storage", w => w.ApplyFlag(storageFlag));
        }

        StringBuilder stringBuilder = new StringBuilder().Append(filterName).Append('|')
            .Append(storageTitle)
            .Append('|')
            .Append(slotCount3)
            .Append('|')
            .Append(inventory.GetRevision());
        // Each keyed storage entry adds "key:id:quantity", so moving, replacing or restacking an
        // item changes the key.
        foreach (KeyValuePair<int, Item> item in ItemsByKey)
        {
            stringBuilder.Append('|').Append(item.Key).Append(':')
                .Append(item.Value.Id)
                .Append(':')
                .Append(item.Value.Quantity);
        }

        // Inventory items that are listed for sale or queued as material are marked with an "L"
        // prefix in the key.
        foreach (Item ii in inventory.GetItems())
        {
            if (IsItemListed(ii.Id) || IsMaterialQueued(ii.Id))
            {
                stringBuilder.Append("|L").Append(ii.Id);
            }
        }

        string text = stringBuilder.ToString();
        if (!(text == storageWindowKey))
        {
            storageWindowKey = text;
            var bankView = BuildBankView();
            WindowHost.Update<StorageWindow>("storage", w => w.ApplySnapshot(bankView));
        }
    }

    /// <summary>
    /// 재판매 상점 창 상태를 `resell` 윈도우에 반영합니다.
    /// </summary>
    private void SyncResellWindow()
    {
        // The resale window is gated by isSelling; a true result from Update2 clears the key to
        // force a full push.
        if (resellWindowGate.Update2(isSelling, () => new ResellPanel()))
        {
            resellWindowKey = "";
        }

        if (!isSelling || !WindowHost.IsOpen("resell"))
        {
            return;
        }

        // The key holds the inventory revision, the last sold id, each selected id in order and an
        // "L" entry for every blocked item.
        StringBuilder stringBuilder = new StringBuilder().Append(inventory.GetRevision()).Append('|')
            .Append(lastSoldId);
        foreach (long item in selectedItemIds)
        {
            stringBuilder.Append('|').Append(item);
        }

        foreach (Item ii in inventory.GetItems())
        {
            if (IsBlocked(ii))
            {
                stringBuilder.Append("|L").Append(ii.Id);
            }
        }

        string text = stringBuilder.ToString();
        if (!(text == resellWindowKey))
        {
            resellWindowKey = text;
            // The blocked set is rebuilt with the same IsBlocked test the key used, so the window
            // matches the key it was compared on.
            HashSet<long> hashSet = new HashSet<long>();
            foreach (Item ii2 in inventory.GetItems())
            {
                if (IsBlocked(ii2))
                {
                    hashSet.Add(ii2.Id);
                }
            }

            // The selected ids are passed as a new list built from selectedItemIds.
            ResellSnapshot resellSnapshot = new ResellSnapshot(BuildItemSnapshot(resellIconKeys), hashSet, new List<long>(selectedItemIds), lastSoldId);
            WindowHost.Update<ResellPanel>("resell", w => w.Bind(resellSnapshot));
        }
    }

    private void SyncCashShopWindow()
    {
        // The popup closes itself once a status expiry time is set and reached, but only while
        // "cashshop" is in MenuKeys. For example, statusExpireAt 30.0 and elapsedSeconds 30.2
        // close it and clear the message and expiry.
        if (isPopupOpen && MenuKeys.Contains("cashshop") && statusExpireAt > 0f && elapsedSeconds >= statusExpireAt)
        {
            isPopupOpen = false;
            statusMessage = "";
            statusExpireAt = 0f;
        }

        // A true result from the gate clears the key so the next pass pushes a full snapshot.
        if (cashShopWindowGate.Update2(isPopupOpen, () => new ShopButtonPanel()))
        {
            cashShopWindowKey = "";
        }

        if (!isPopupOpen || !WindowHost.IsOpen("cashshop"))
        {
            return;
        }

        // Checkout counts as unavailable when no Store is set.
        bool flag = Store?.CanCheckout() ?? false;
        // A pending status message takes priority. Otherwise the text says the store payment
        // window will open, that in-app payment is still being prepared on mobile, or that PC
        // users top up on the website.
        string text = ((statusMessage.Length > 0)
            ? statusMessage
            : (flag ? Localize("스토어 결제창이 열립니다.") : (IsMobilePlatform() ? Localize("인앱결제 준비 중이에요. 잠시만 기다려주세요.") : Localize("PC 에서는 홈페이지에서 충전할 수 있어요."))));
        List<CashPackageRow> list = new List<CashPackageRow>(diaProducts.Length);
        StringBuilder stringBuilder = new StringBuilder().Append(diamondBalance).Append('|')
            .Append(flag ? 1 : 0)
            .Append('|')
            .Append(text);
        string key;
        string value;
        int diamonds;
        string item2;
        string text2;
        // Each product shows the LocalizedText value for its SKU when one exists and otherwise its
        // fallback price; the SKU and the chosen price both go into the key.
        foreach ((string Sku, int DisplayDiamonds, string FallbackPrice) item in diaProducts)
        {
            (key, diamonds, item2) = item;
            text2 = (LocalizedText.TryGetValue(key, out value) ? value : item2);
            list.Add(new CashPackageRow(key, diamonds, text2));
            stringBuilder.Append('|').Append(key).Append('=')
                .Append(text2);
        }

        string text3 = stringBuilder.ToString();
        if (!(text3 == cashShopWindowKey))
        {
            cashShopWindowKey = text3;
            // "#,##0" groups thousands with no decimals, for example 12345 becomes "12,345" under
            // a culture that uses commas.
            CashShopSnapshot cashShopSnapshot = new CashShopSnapshot(LocalizeFormat("보유 {0:#,##0} 다이아", diamondBalance), list, flag, text);
            WindowHost.Update<ShopButtonPanel>("cashshop", w => w.ApplySnapshot(cashShopSnapshot));
        }
    }

    /// <summary>
    /// 어워드 목록 창 상태를 `awardof` 윈도우에 반영합니다.
    /// </summary>
    private void SyncAwardWindow()
    {
        // The award window is gated on HasOwnerAwards. When Update2 returns true, the key and the
        // cached icon keys are cleared so icons are registered again.
        if (awardWindowGate.Update2(HasOwnerAwards(), () => new RowPanel()))
        {
            awardWindowKey = "";
            awardIconKeys.Clear();
        }

        if (!HasOwnerAwards() || !WindowHost.IsOpen("awardof"))
        {
            return;
        }

        // badgeImages is refreshed on every pass while the window is open, when it is set.
        badgeImages?.Refresh();
        List<AwardItem> list = new List<AwardItem>(ActiveTimers.Count);
        Dictionary<string, IconPixels> dictionary = new Dictionary<string, IconPixels>();
        StringBuilder stringBuilder = new StringBuilder().Append(ownerName).Append('|')
            .Append(IsConnected() ? 1 : 0);
        foreach (AwardEntry entry in ActiveTimers)
        {
            // The string RegisterIcon returns goes into the key, so a changed icon redraws the
            // list.
            string text = RegisterIcon(entry.Header, entry.Message, awardIconKeys, dictionary);
            list.Add(new AwardItem(entry.Header, entry.Message, entry.Note, entry.Status, entry.Cursor, entry.Total, entry.IsActive, entry.IsDirty));
            // Each entry adds its message, "+" or "-" for active, progress as cursor/total and the
            // icon string, for example "msg+3/10:icon".
            stringBuilder.Append('|').Append(entry.Message).Append(entry.IsActive ? '+' : '-')
                .Append(entry.Cursor)
                .Append('/')
                .Append(entry.Total)
                .Append(':')
                .Append(text);
        }

        string text2 = stringBuilder.ToString();
        if (!(text2 == awardWindowKey))
        {
            awardWindowKey = text2;
            // The empty-list text depends on the connection: a no-awards-yet message when
            // connected, a connecting message otherwise.
            string text3 = (IsConnected() ? Localize("아직 달성한 어워드가 없어요") : Localize("연결 중…"));
            AwardSnapshot awardSnapshot = new AwardSnapshot(ownerName, list, text3, dictionary);
            WindowHost.Update<RowPanel>("awardof", w => w.ApplySnapshot(awardSnapshot));
        }
    }

    /// <summary>
    /// 프로필 창 상태를 `profile` 윈도우에 반영합니다.
    /// </summary>
    private void SyncProfileWindow()
    {
        if (dialogOpen)
        {
            if (!profileWindowOpen)
            {
                profileWindowOpen = true;
                profileWindowKey = "";
                WindowHost.Open("profile", () => new ProfileWindow());
            }

            if (!WindowHost.IsOpen("profile"))
            {
                return;
            }

            // flag is true only when the dialog target exists in ObjectsById and is visible.
            bool flag = ObjectsById.TryGetValue(dialogTargetId, out var value) && value.IsVisible;
            // A target label shows with its level, never below 1 (level 0 shows as 1); without a
            // label, "Lv." plus the target kind is used.
            string text = (dialogTargetText.Length > 0)
                ? (LocalizeFormat("{0} {1}단계", Localize(dialogTargetText), Math.Max(1, dialogTargetLevel)))
                : ("Lv." + dialogTargetKind);
            string key = dialogTargetId + "|" + dialogTargetTitle + "|" + text + "|" + dialogInput + "|" + dialogNote + "|" + string.Join("\u0001", dialogOptions) + "|" + (dialogLocked ? 1 : 0) + "|" + (flag ? 1 : 0);
            if (!(key == profileWindowKey))
            {
                profileWindowKey = key;
                ProfileSnapshot profileSnapshot = new ProfileSnapshot(dialogTargetId, dialogTargetTitle, text, dialogInput, dialogNote, new List<string>(dialogOptions), dialogLocked, flag);
                WindowHost.Update<ProfileWindow>("profile", w => w.ApplySnapshot(profileSnapshot));
            }
        }
        else
        {
            // Closing also clears the key, so reopening always pushes a full snapshot.
            if (profileWindowOpen)
            {
                profileWindowOpen = false;
                profileWindowKey = "";
                WindowHost.Close("profile");
            }
        }
    }

    /// <summary>
    /// 요청 도착 창 상태를 `request` 윈도우에 반영합니다.
    /// </summary>
    private void SyncRequestWindow()
    {
        Dialog u = activeDialog;
        if (u != null)
        {
            // The window is (re)opened whenever the active dialog's id differs from the stored
            // one, so a new request replaces the old one and resets the key.
            if (requestWindowId != u.Id)
            {
                requestWindowId = u.Id;
                requestWindowKey = "";
                WindowHost.Open("request", () => new ControlPanel());
            }

            if (!WindowHost.IsOpen("request"))
            {
                return;
            }

            // Remaining time is rounded up to whole seconds and never drops below 0: 2.1 becomes 3
            // and -0.5 becomes 0. Because it is in the key, the window updates once per
            // whole-second change.
            int val = Math.Max(0, (int)Math.Ceiling(u.RemainingSeconds));
            string text = u.Id + "|" + u.Title + "|" + u.Body + "|" + val;
            if (!(text == requestWindowKey))
            {
                requestWindowKey = text;
                RequestSnapshot requestSnapshot = new RequestSnapshot(u.Id, u.Title, u.Body, val);
                WindowHost.Update<ControlPanel>("request", w => w.ApplySnapshot(requestSnapshot));
            }
        }
        else
        {
            // requestWindowId 0 marks no request shown; the window is closed only when an id was
            // recorded.
            if (requestWindowId != 0L)
            {
                requestWindowId = 0L;
                requestWindowKey = "";
                WindowHost.Close("request");
            }
        }
    }

    /// <summary>
    /// 신고 창 상태를 `report` 윈도우에 반영합니다.
    /// </summary>
    private void SyncReportWindow()
    {
        if (isPanelOpen)
        {
            if (!reportWindowOpen)
            {
                reportWindowOpen = true;
                reportWindowKey = "";
                WindowHost.Open("report", () => new ReportWindow());
            }

            if (!WindowHost.IsOpen("report"))
            {
                return;
            }

            // The report key is only the reported id and name; the reason list and the 120 passed
            // below do not affect it.
            string text = reportedId + "|" + reportedName;
            if (!(text == reportWindowKey))
            {
                reportWindowKey = text;
                ReportSnapshot reportSnapshot = new ReportSnapshot(reportedId, reportedName, new List<string>(ReportReasons), 120);
                WindowHost.Update<ReportWindow>("report", w => w.ApplySnapshot(reportSnapshot));
            }
        }
        else
        {
            if (reportWindowOpen)
            {
                reportWindowOpen = false;
                reportWindowKey = "";
                WindowHost.Close("report");
            }
        }
    }

    /// <summary>
    /// 쪽지 창 상태를 `memo` 윈도우에 반영합니다.
    /// </summary>
    private void SyncMemoWindow()
    {
        if (memoPanelOpen)
        {
            if (!memoWindowOpen)
            {
                memoWindowOpen = true;
                memoWindowKey = "";
                WindowHost.Open("memo", () => new OptionsMenu());
            }

            if (!WindowHost.IsOpen("memo"))
            {
                return;
            }

            // The memo text is in the key even before the memo loads, but the snapshot sends the
            // text only after memoLoaded is set.
            string text = memoTargetId + "|" + memoTargetName + "|" + (memoLoaded ? 1 : 0) + "|" + memoInput.Text;
            if (!(text == memoWindowKey))
            {
                memoWindowKey = text;
                MemoSnapshot memoSnapshot = new MemoSnapshot(memoTargetId, memoTargetName, memoLoaded, memoLoaded ? memoInput.Text : "", 300);
                WindowHost.Update<OptionsMenu>("memo", w => w.ApplySnapshot(memoSnapshot));
            }
        }
        else
        {
            if (memoWindowOpen)
            {
                memoWindowOpen = false;
                memoWindowKey = "";
                WindowHost.Close("memo");
            }
        }
    }

    /// <summary>
    /// 차단 목록 창 상태를 `block` 윈도우에 반영합니다.
    /// </summary>
    private void SyncBlockWindow()
    {
        if (blockPanelOpen)
        {
            if (!blockWindowOpen)
            {
                blockWindowOpen = true;
                blockWindowKey = "";
                WindowHost.Open("block", () => new OptionsPanel());
            }

            if (!WindowHost.IsOpen("block"))
            {
                return;
            }

            // The key covers the banned word count, language code and every category's key with
            // "+" for blocked or "-" for allowed.
            StringBuilder stringBuilder = new StringBuilder().Append(bannedWords.Count).Append('|')
                .Append(languageCode);
            List<BlockOption> list = new List<BlockOption>(blockCategories.Length);
            (string, string)[] array = blockCategories;
            // Each category label is localized here, so the language code in the key keeps labels
            // current after a language switch.
            foreach (var (key, text) in array)
            {
                bool item = blockedCategories.Contains(key);
                list.Add(new BlockOption(key, Localize(text), item));
                stringBuilder.Append('|').Append(key).Append(item ? '+' : '-');
            }

            string text2 = stringBuilder.ToString();
            if (!(text2 == blockWindowKey))
            {
                blockWindowKey = text2;
                BlockSnapshot blockSnapshot = new BlockSnapshot(list, bannedWords.Count);
                WindowHost.Update<OptionsPanel>("block", w => w.ApplySnapshot(blockSnapshot));
            }
        }
        else
        {
            if (blockWindowOpen)
            {
                blockWindowOpen = false;
                blockWindowKey = "";
                WindowHost.Close("block");
            }
        }
    }

    /// <summary>
    /// 숨길 단어 목록 창 상태를 `hidewords` 윈도우에 반영합니다.
    /// </summary>
    private void SyncHideWordsWindow()
    {
        if (bannedWordsPanelOpen)
        {
            if (!hideWordsWindowOpen)
            {
                hideWordsWindowOpen = true;
                hideWordsWindowKey = "";
                WindowHost.Open("hidewords", () => new HideWordsPanel());
            }

            if (!WindowHost.IsOpen("hidewords"))
            {
                return;
            }

            // The key is the whole word list joined by newlines, so any edit or reordering redraws
            // the window.
            string text = string.Join("\n", bannedWords);
            if (!(text == hideWordsWindowKey))
            {
                hideWordsWindowKey = text;
                HideWordsSnapshot hideWordsSnapshot = new HideWordsSnapshot(new List<string>(bannedWords), 20, 16);
                WindowHost.Update<HideWordsPanel>("hidewords", w => w.ApplySnapshot(hideWordsSnapshot));
            }
        }
        else
        {
            if (hideWordsWindowOpen)
            {
                hideWordsWindowOpen = false;
                hideWordsWindowKey = "";
                WindowHost.Close("hidewords");
            }
        }
    }

    /// <summary>
    /// 가족 목록 창 상태를 `family` 윈도우에 반영합니다.
    /// </summary>
    private void SyncFamilyWindow()
    {
        // The window opens or closes only when isFamilyMenuOpen differs from the cached flag; the
        // key is cleared on opening.
        if (isFamilyMenuOpen != familyWindowOpen)
        {
            familyWindowOpen = isFamilyMenuOpen;
            if (isFamilyMenuOpen)
            {
                familyWindowKey = "";
                WindowHost.Open("family", () => new ActionPanel());
            }
            else
            {
                WindowHost.Close("family");
            }
        }

        if (!isFamilyMenuOpen || !WindowHost.IsOpen("family"))
        {
            return;
        }

        // BuildPairKey returns both the snapshot and the key, and the snapshot is pushed only when
        // that key changes.
        var familySnapshot = BuildPairKey(out string visualKey);
        if (visualKey != familyWindowKey)
        {
            familyWindowKey = visualKey;
            WindowHost.Update<ActionPanel>("family", w => w.BindSnapshot(familySnapshot));
        }
    }

}

/*
 * Drives the stall overlays: the quantity dialog for buying from a stall, the panel that browses
 * every item listed on this map's stalls, the price prompt for listing an item, and the server
 * messages that feed them. Incoming JSON is parsed into PlayerRecords (map-wide listings),
 * materialOffers (the local stall's items) and catalog (one seller's stall). The per-frame draw
 * methods read those lists and consume the shared clickPending flag when a control handles a
 * click, so only one control reacts per click. LoadStallDetails must run before the buy dialog can
 * appear, because DrawBuyPanel only stays open while screen is GroupFSecondary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using b;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Client;

// 좌판(구입창/좌판 둘러보기/등록창) 블록.
public partial class MainGame : Game
{
    /// <summary>
    /// Declares the Win32 GetWindowThreadProcessId entry point, which returns the thread id that
    /// created a window and writes the owning process id to the out parameter.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")] private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);

    // ================================================================ 구입 수량 입력창

    private void DrawBuyPanel(Viewport viewport)
    {
        // The dialog only lives while a pending item exists and the screen is GroupFSecondary. On
        // any other screen max stays 0, and an item the player cannot afford yields max below 1;
        // both cases reset the purchase and draw nothing this frame.
        ShopItem? item = FindPendingItem();
        var max = item != null && screen == ScreenState.GroupFSecondary ? GetMaxAffordable(item) : 0;
        if (item == null || max < 1)
        {
            ResetPurchase();
            return;
        }
        // max is recomputed every frame, so a change in funds shrinks the allowed count at once.
        // The clamp below forces buyQuantity into 1..max; for example 12 with max 7 becomes 7.
        maxCount = max;
        // While cpu is set, the typed count is folded into buyQuantity first, so the clamp and the
        // displayed total use what was typed.
        if (cpu)
            ClampCountFromText();
        buyQuantity = Math.Clamp(buyQuantity, 1, max);
        ui.A(viewport, 130);
        var width = ui.A(300f);
        var height = ui.A(262f);
        var panel = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
        ui.f(panel);
        ui.A(dop("구매 수량"), new Rectangle(panel.X, panel.Y + ui.A(14f), panel.Width, ui.A(28f)), 18f, UiRenderer.TextLight);
        ui.A(item.Name, new Rectangle(panel.X, panel.Y + ui.A(48f), panel.Width, ui.A(24f)), 14f, new Color(200, 214, 232));
        var rowY = panel.Y + ui.A(82f);
        var rowHeight = ui.A(40f);
        var left = panel.X + ui.A(20f);
        var innerWidth = panel.Width - ui.A(40f);
        var arrowWidth = ui.A(44f);
        // Each quantity button calls ApplyCountEntry first, so the step starts from the typed
        // value rather than a stale one. Decrement stops at 1 and increment stops at max.
        if (ui.b(new Rectangle(left, rowY, arrowWidth, rowHeight), "‹", 15f))
        {
            ApplyCountEntry();
            buyQuantity = Math.Max(1, buyQuantity - 1);
        }
        if (ui.b(new Rectangle(panel.Right - ui.A(20f) - arrowWidth, rowY, arrowWidth, rowHeight), "›", 15f))
        {
            ApplyCountEntry();
            buyQuantity = Math.Min(max, buyQuantity + 1);
        }
        // The count box fills the space between the two arrows, minus a 6-unit gap on each side:
        // innerWidth - 2 × (arrowWidth + gap).
        var countRect = new Rectangle(left + arrowWidth + ui.A(6f), rowY, innerWidth - (arrowWidth + ui.A(6f)) * 2, rowHeight);
        // buyClickQueued is one-shot and is cleared even on mobile. On mobile platforms it opens
        // nothing and does not set buyRequested.
        if (buyClickQueued)
        {
            buyClickQueued = false;
            if (!IsMobilePlatform())
            {
                BeginCountEntry(max, countRect);
                buyRequested = true;
            }
        }
        var countHover = UiRenderer.A(countRect, pointerPosition);
        if (countHover)
            ui.fjy = true;
        // The border is brightest while editing (cpu), then on hover, then idle.
        ui.A(countRect, cpu ? UiRenderer.C(120) : countHover ? UiRenderer.Steel(94) : UiRenderer.B(180), ui.A(6f));
        ui.A(new Rectangle(countRect.X + ui.A(1f), countRect.Y + ui.A(1f), countRect.Width - ui.A(2f), countRect.Height - ui.A(2f)), UiRenderer.B(cpu ? 198 : 172), Math.Max(1, ui.A(5f)));
        // While editing, and when IsEnabled() returns true, a pending box is placed over the field
        // instead of drawn text. Otherwise the text is drawn, with a trailing "|" as the caret
        // during editing, e.g. "5 / 12".
        if (cpu && IsEnabled())
            SetPendingBox(countRect.X + ui.A(10f), countRect.Y, countRect.Width - ui.A(20f), countRect.Height, 20f * ui.FontScale(), false);
        else
        {
            var text = cpu ? string.Concat(countText, "|") : buyQuantity.ToString();
            ui.A($"{text} / {max}", new Rectangle(countRect.X, countRect.Y + ui.A(8f), countRect.Width, ui.A(24f)), 20f, Color.White);
        }
        // A click on the count box that is not a drag starts count entry. Clearing clickPending
        // here stops later controls in the same frame from also reacting.
        if (countHover && clickPending && !ui.IsDragging)
        {
            BeginCountEntry(max, countRect);
            clickPending = false;
        }
        var buttonY = rowY + rowHeight + ui.A(10f);
        var buttonHeight = ui.A(30f);
        var halfWidth = (innerWidth - ui.A(10f)) / 2;
        if (ui.b(new Rectangle(left, buttonY, halfWidth, buttonHeight), "+10", 15f))
        {
            ApplyCountEntry();
            // +10 treats the starting quantity of 1 as 0, so the first press gives 10 instead of
            // 11. Then 10 becomes 20, and so on, capped at max.
            buyQuantity = Math.Min(max, (buyQuantity == 1 ? 0 : buyQuantity) + 10);
        }
        if (ui.b(new Rectangle(left + halfWidth + ui.A(10f), buttonY, halfWidth, buttonHeight), dop("최대"), 15f))
        {
            ApplyCountEntry();
            buyQuantity = max;
        }
        // A positive Crc means the item is priced in diamonds, so the total uses Crc. Otherwise
        // Offset is the BN price, which LoadStallDetails fills from "price". For example, Offset
        // 250 × quantity 4 shows 1,000 BN.
        var isDiamond = item.Crc > 0;
        var total = (isDiamond ? item.Crc : item.Offset) * buyQuantity;
        ui.A(isDiamond ? A("합계: {0:#,##0} 다이아", total) : A("합계: {0:#,##0} BN", total), new Rectangle(panel.X, buttonY + buttonHeight + ui.A(8f), panel.Width, ui.A(22f)), 14f, isDiamond ? new Color(150, 220, 255) : new Color(255, 210, 120));
        var bottomY = panel.Bottom - rowHeight - ui.A(14f);
        var bottomWidth = (innerWidth - ui.A(10f)) / 2;
        if (ui.b(new Rectangle(left, bottomY, bottomWidth, rowHeight), dop("취소"), 15f))
            ResetPurchase();
        if (ui.b(new Rectangle(left + bottomWidth + ui.A(10f), bottomY, bottomWidth, rowHeight), dop("구입"), 15f))
            ConfirmPurchase();
    }

    /// <summary>
    /// Does nothing while IsPurchasePending() is true, so repeated presses cannot queue a second
    /// order. If the item has vanished, the purchase is reset. Otherwise the quantity is clamped
    /// again against current affordability, with the upper bound kept at least 1, and sent only
    /// when bS() returns true. The purchase state is reset either way, so the dialog closes even if
    /// nothing was sent.
    /// </summary>
    private void ConfirmPurchase()
    {
        if (IsPurchasePending())
            return;
        var item = FindPendingItem();
        if (item == null)
        {
            ResetPurchase();
            return;
        }
        EndCountEntry(false);
        var quantity = Math.Clamp(buyQuantity, 1, Math.Max(1, GetMaxAffordable(item)));
        if (bS())
            ConfirmPurchase(item, quantity, false, false);
        ResetPurchase();
    }

    // ================================================================ 좌판 둘러보기

    private void ToggleSearch()
    {
        // Opening starts at the top and empties PlayerName, the last filter term seen by
        // DrawStallPanel. It then requests the full list with an empty query, so an earlier
        // server-side search does not linger.
        if (isSearchOpen)
        {
            CloseSearch();
            return;
        }
        isSearchOpen = true;
        listScroll = 0f;
        logField.d();
        PlayerName = "";
        ApplySearch("");
    }

    /// <summary>
    /// Keyboard focus is dropped before the panel is marked closed, so ActivePanel is released too.
    /// </summary>
    private void CloseSearch()
    {
        EndSearchFocus();
        isSearchOpen = false;
    }

    /// <summary>
    /// isCommandPaletteOpen marks the search field as focused. DrawStallPanel uses it to pick the
    /// border colour and to draw the field as active.
    /// </summary>
    private void OpenSearch()
    {
        isCommandPaletteOpen = true;
        isPendingClose = false;
        AppendToChatLog(PanelKind.Opened);
    }

    /// <summary>
    /// Safe to call repeatedly: ActivePanel?.b() only runs when the field actually held focus.
    /// </summary>
    private void EndSearchFocus()
    {
        if (!isCommandPaletteOpen)
            return;
        isCommandPaletteOpen = false;
        ActivePanel?.b();
    }

    private void AppendSearchChar2(char character)
    {
        logField.A(character);
    }

    /// <summary>
    /// listingsLoaded goes false so the panel shows its loading message until LoadListings answers.
    /// Setting searchDelay to -1 cancels any scheduled debounced search. The query is kept in
    /// PlayerTitle even when bS() is false and nothing is sent.
    /// </summary>
    private void ApplySearch(string query)
    {
        listingsLoaded = false;
        PlayerTitle = query;
        searchDelay = -1f;
        if (bS())
            Listener.F(query);
    }

    private void LoadListings(System.Text.Json.JsonElement message)
    {
        // The list is replaced, not appended to, so a repeated reply cannot duplicate rows.
        PlayerRecords.Clear();
        listingsLoaded = true;
        // The total defaults to 0 when absent or not a number. It can exceed the rows returned,
        // and DrawStallPanel uses that to show its partial-list note and to route searches to the
        // server.
        listingTotal = message.TryGetProperty("total", out var totalElement) && totalElement.ValueKind == System.Text.Json.JsonValueKind.Number ? totalElement.GetInt32() : 0;
        System.Text.Json.JsonElement itemsElement;
        if (message.TryGetProperty("items", out itemsElement) && itemsElement.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var item in itemsElement.EnumerateArray())
            {
                var row = new JsonRow { Element = item };
                // The hc value becomes a flag: any nonzero number is true.
                PlayerRecords.Add(new ListingEntry(ReadJsonInt("seller", ref row), ReadJsonString("sellerName", ref row), ReadJsonString("name", ref row), ReadJsonInt("qty", ref row), ReadJsonLong("price", ref row), ReadJsonString("file", ref row), ReadJsonInt("icon", ref row), ReadJsonInt("hc", ref row) != 0));
            }
        }
        SortListings();
    }

    /// <summary>가격순/이름순으로 다시 정렬한다(서버에서 받아 둔 목록 안에서만).</summary>
    private void SortListings()
    {
        // By name, rows are ordered by the label key with the long key as a tie-break; by price,
        // the order is the other way round. All key functions come from CjkFontLoader.Instance,
        // and labels use current-culture comparison. Descending order is the ascending list
        // reversed, so ties reverse too.
        var sorted = ((IEnumerable<ListingEntry>)(sortByName ? PlayerRecords.OrderBy(CjkFontLoader.Instance.GetLabel, StringComparer.CurrentCulture).ThenBy(CjkFontLoader.Instance.GetLongValue) : (IEnumerable<ListingEntry>)PlayerRecords.OrderBy(CjkFontLoader.Instance.GetLongValueAlt).ThenBy(CjkFontLoader.Instance.GetLabelAlt, StringComparer.CurrentCulture))).ToList();
        if (!sortAscending)
            sorted.Reverse();
        // The sorted rows are copied back into the same list, so code holding PlayerRecords sees
        // the new order.
        PlayerRecords.Clear();
        PlayerRecords.AddRange(sorted);
    }

    /// <summary>
    /// Pressing the active sort key flips its direction; pressing the other key switches to it in
    /// ascending order. For example, price ascending, then price gives descending, then name gives
    /// name ascending. Scroll returns to the top because the rows move.
    /// </summary>
    private void SetSortOrder(bool byName)
    {
        if (sortByName == byName)
            sortAscending = !sortAscending;
        else
        {
            sortByName = byName;
            sortAscending = true;
        }
        listScroll = 0f;
        SortListings();
    }

    private void DrawStallPanel(Viewport viewport)
    {
        // StallFilter carries the trimmed search term, and its Matches method is the row predicate
        // used below.
        var filter = new StallFilter();
        // The panel is at most 440 × 540 scaled units and shrinks to fit small viewports with a
        // margin.
        var width = Math.Min(ui.A(440f), viewport.Width - ui.A(16f));
        var height = Math.Min(ui.A(540f), viewport.Height - ui.A(24f));
        // The saved drag offset for "stallitems" is added to the centred position, so a moved
        // panel keeps its place.
        var offset = GetPanelPosition("stallitems", width, height, viewport, 12);
        var panel = new Rectangle((viewport.Width - width) / 2 + (int)offset.X, (viewport.Height - height) / 2 + (int)offset.Y, width, height);
        panelRect2 = panel;
        ui.f(panel);
        TryDragPanel("stallitems", 93, new Rectangle(panel.X, panel.Y, width, ui.A(34f)));
        var left = panel.X + ui.A(12f);
        var innerWidth = width - ui.A(24f);
        filter.term = logField.fig.Trim();
        // With no term, the records list is used directly without copying; otherwise FindAll
        // builds a filtered copy for this frame.
        var visible = filter.term.Length == 0 ? PlayerRecords : PlayerRecords.FindAll(new Predicate<ListingEntry>(filter.Matches));
        ui.A(filter.term.Length == 0 ? A("이 맵 좌판 물품 {0}", PlayerRecords.Count) : A("이 맵 좌판 물품 {0}/{1}", visible.Count, PlayerRecords.Count), new Rectangle(panel.X, panel.Y + ui.A(8f), width, ui.A(24f)), 16f, UiRenderer.TextLight);
        var y = panel.Y + ui.A(38f);
        var sortHeight = ui.A(28f);
        var halfWidth = (innerWidth - ui.A(8f)) / 2;
        // Only the active sort button shows the direction arrow.
        var arrow = sortAscending ? "▲" : "▼";
        if (ui.b(new Rectangle(left, y, halfWidth, sortHeight), sortByName ? dop("가격순") : string.Concat(dop("가격순"), " ", arrow), 12f))
            SetSortOrder(false);
        if (ui.b(new Rectangle(left + halfWidth + ui.A(8f), y, halfWidth, sortHeight), sortByName ? string.Concat(dop("이름순"), " ", arrow) : dop("이름순"), 12f))
            SetSortOrder(true);
        y += sortHeight + ui.A(6f);
        var searchRect = new Rectangle(left, y, innerWidth, ui.A(32f));
        var searchHover = UiRenderer.A(searchRect, pointerPosition);
        ui.A(searchRect, isCommandPaletteOpen ? UiRenderer.C(110) : searchHover ? UiRenderer.C(72) : UiRenderer.Steel(70), ui.A(7f));
        ui.A(new Rectangle(searchRect.X + ui.A(1f), searchRect.Y + ui.A(1f), searchRect.Width - ui.A(2f), searchRect.Height - ui.A(2f)), new Color(12, 16, 26, 235), ui.A(6f));
        var textX = searchRect.X + ui.A(10f);
        var textY = searchRect.Y + ui.A(7f);
        DrawEditableText(logField, isCommandPaletteOpen, textX, textY, 13f, dop("물건·판매자 이름 검색"), new Color(140, 150, 164), searchRect);
        // A click on the field focuses it if needed, consumes the click and moves the caret to the
        // pointer's x position.
        if (clickPending & searchHover)
        {
            if (!isCommandPaletteOpen)
                OpenSearch();
            clickPending = false;
            SetCaretAtPoint(logField, textX, pointerPosition.X, 13f);
        }
        // This is a debounced search. When the term changes, scroll resets. If the server holds
        // more listings than were loaded, or the last server query was not empty, a server search
        // is scheduled 0.4 s later. A key at t=10.0 schedules 10.4; another at 10.2 moves it to
        // 10.6. Otherwise local filtering is enough.
        if (filter.term != PlayerName)
        {
            PlayerName = filter.term;
            listScroll = 0f;
            if (listingTotal > PlayerRecords.Count || PlayerTitle.Length > 0)
            {
                searchDelay = elapsedSeconds + 0.4f;
            }
        }
        // It fires once, because ApplySearch sets searchDelay back to -1.
        if (searchDelay >= 0f && elapsedSeconds >= searchDelay)
            ApplySearch(filter.term);
        y = searchRect.Bottom + ui.A(6f);
        var footerHeight = ui.A(50f);
        // The list fills the space between the search box and a 50-unit footer.
        var listRect = new Rectangle(left, y, innerWidth, panel.Bottom - footerHeight - y);
        var rowStep = ui.A(48f);
        if (visible.Count == 0)
        {
            // The empty-list message is chosen in this order: bS() false, then not yet loaded,
            // then records exist but none match, then the map has no records.
            var message = !bS() ? dop("연결 중…") : !listingsLoaded ? dop("불러오는 중…") : PlayerRecords.Count > 0 ? dop("검색 결과가 없어요") : dop("이 맵에 펼쳐진 좌판이 없어요");
            ui.A(message, new Rectangle(listRect.X, listRect.Y + ui.A(16f), listRect.Width, ui.A(20f)), 12f, new Color(180, 190, 204));
        }
        else
        {
            // The content height is rows × rowStep; for example 10 rows × 48 gives 480.
            ui.A(93, listRect, visible.Count * rowStep, ref listScroll);
            var clip = ui.d(listRect);
            // rowTop advances before off-screen rows are skipped, so the rows after them keep
            // their correct positions.
            var rowTop = listRect.Y - (int)listScroll;
            var openWidth = ui.A(56f);
            foreach (var entry in visible)
            {
                var rowRect = new Rectangle(listRect.X, rowTop, listRect.Width, rowStep - ui.A(4f));
                rowTop += rowStep;
                if (rowRect.Bottom <= listRect.Y || rowRect.Y >= listRect.Bottom)
                    continue;
                // Hover also requires the pointer inside the list rect, so a partly clipped row
                // does not react outside the visible area.
                var rowHover = UiRenderer.A(rowRect, pointerPosition) && UiRenderer.A(listRect, pointerPosition);
                ui.A(rowRect, rowHover ? UiRenderer.A(60, 80, 104, 210) : UiRenderer.A(24, 28, 36, 190), ui.A(6f));
                var iconRect = new Rectangle(rowRect.X + ui.A(4f), rowRect.Y + ui.A(2f), rowRect.Height - ui.A(4f), rowRect.Height - ui.A(4f));
                DrawItemIcon(iconRect, entry.GetFileName(), entry.GetIconId(), entry.GetIsHc(), false);
                var labelX = iconRect.Right + ui.A(6f);
                var label = entry.GetQuantity() > 1 ? $"{entry.GetItemName()} x{entry.GetQuantity()}" : entry.GetItemName();
                ui.A(label, new Vector2(labelX, rowRect.Y + ui.A(5f)), 12.5f, Color.White);
                ui.A(A("{0:#,0} BN · {1}", entry.GetPrice(), entry.GetSellerName()), new Vector2(labelX, rowRect.Y + ui.A(23f)), 11f, new Color(255, 214, 90));
                var openRect = new Rectangle(rowRect.Right - openWidth - ui.A(6f), rowRect.Y + (rowRect.Height - ui.A(28f)) / 2, openWidth, ui.A(28f));
                var openHover = UiRenderer.A(openRect, pointerPosition) && UiRenderer.A(listRect, pointerPosition);
                ui.A(openRect, openHover ? UiRenderer.C(200) : UiRenderer.C(130), ui.A(6f));
                ui.A(dop("열기"), openRect, 12f, Color.White);
                // Opening a stall needs both the current pointer and the click position on the
                // button, and no drag. It consumes the click and passes the row's seller id to
                // Listener?.C.
                if (clickPending && !ui.IsDragging && openHover && UiRenderer.A(openRect, clickPosition))
                {
                    clickPending = false;
                    Listener?.C(entry.GetSellerId());
                }
            }
            ui.E(clip);
            ui.A(listRect, visible.Count * rowStep, listScroll, elapsedSeconds);
        }
        // Shown only when the server total exceeds the loaded rows. It tells the user how many
        // cheapest rows are shown out of the total, and that searching looks across all of them.
        if (listingTotal > PlayerRecords.Count)
            ui.A(A("가장 싼 {0}개만 보여요 (전체 {1}개) — 검색하면 전체에서 찾아요", PlayerRecords.Count, listingTotal), new Rectangle(panel.X, listRect.Bottom + ui.A(2f), width, ui.A(14f)), 10f, new Color(170, 182, 198));
        var buttonHeight = ui.A(36f);
        var buttonY = panel.Bottom - buttonHeight - ui.A(10f);
        if (ui.b(new Rectangle(left, buttonY, halfWidth, buttonHeight), dop("닫기"), 15f))
            CloseSearch();
        // Refresh resends the current filter term, not PlayerTitle.
        if (ui.b(new Rectangle(left + halfWidth + ui.A(8f), buttonY, halfWidth, buttonHeight), dop("새로고침"), 15f))
            ApplySearch(PlayerName);
    }

    /// <summary>
    /// Returns false whenever hasCookbook is false, which UpdateStallStatus sets from the stall's
    /// open flag. Otherwise it returns true if the id is materialId or matches the item id of any
    /// entry in materialOffers.
    /// </summary>
    private bool IsItemListed(long itemId)
    {
        if (!hasCookbook)
            return false;
        if (itemId == materialId)
            return true;
        foreach (var offer in materialOffers)
        {
            if (offer.Item1 == itemId)
                return true;
        }
        return false;
    }

    private void UpdateStallStatus(System.Text.Json.JsonElement message)
    {
        int id;
        System.Text.Json.JsonElement idElement;
        // A missing id reads as 0, and a missing "open" reads as closed.
        id = message.TryGetProperty("id", out idElement) ? idElement.GetInt32() : 0;
        bool open;
        var isOpen = message.TryGetProperty("open", out var openElement) && openElement.GetInt32() != 0;
        open = isOpen;
        // The branch for the id equal to Listener.a() keeps hasCookbook in step with the open
        // flag.
        if (Listener != null && id == Listener.a())
        {
            hasCookbook = open;
            if (open && message.TryGetProperty("cx", out var cxElement) && message.TryGetProperty("cy", out var cyElement))
            {
                int cellX = cxElement.GetInt32();
                int cellY = cyElement.GetInt32();
                // brj is updated only when the cell differs or brj.F() has a value, and sentSize
                // and confirmedSize are set to the same cell so they agree with it.
                if (brj.A() != cellX || brj.a() != cellY || brj.F().HasValue)
                {
                    brj.a(cellX, cellY);
                    sentSize = (cellX, cellY);
                    confirmedSize = (cellX, cellY);
                }
            }
            // On close, the manage screen GroupEPrimary falls back to GroupAPrimary, but only if
            // it was awaiting this stall. Any open price prompt is cancelled.
            if (!open)
            {
                if (isAwaitingStall && screen == ScreenState.GroupEPrimary)
                {
                    screen = ScreenState.GroupAPrimary;
                }
                isAwaitingStall = false;
                CancelPriceEntry();
            }
        }
        // Every stall status, whether the local one or another seller's, updates that object's feb
        // flag when the id is known.
        if (ObjectsById.TryGetValue(id, out var actor))
        {
            actor.feb = open;
        }
        // If the stall being viewed (pageIndex, set by LoadStallDetails) closes, its view is
        // reset.
        if (!open && pageIndex == id && screen == ScreenState.GroupFSecondary)
        {
            ResetPreorderView();
        }
    }

    /// <summary>
    /// Loads the offers, clears any pending price item and switches to the manage screen
    /// GroupEPrimary with isAwaitingStall set.
    /// </summary>
    private void HandleStallOpened(System.Text.Json.JsonElement message)
    {
        LoadMaterialOffers(message);
        pendingItemId = 0L;
        isAwaitingStall = true;
        screen = ScreenState.GroupEPrimary;
    }

    private void LoadMaterialOffers(System.Text.Json.JsonElement message)
    {
        System.Text.Json.JsonElement slotsElement;
        if (message.TryGetProperty("slots", out slotsElement))
            slotCount2 = slotsElement.GetInt32();
        System.Text.Json.JsonElement maxElement;
        int maxValue;
        if (message.TryGetProperty("max", out maxElement) && maxElement.TryGetInt32(out maxValue) && maxValue > 0)
            maxSlots = maxValue;
        System.Text.Json.JsonElement materialElement;
        // A missing "mat" gives 0.
        materialId = message.TryGetProperty("mat", out materialElement) ? materialElement.GetInt64() : 0L;
        materialOffers.Clear();
        System.Text.Json.JsonElement itemsElement;
        if (message.TryGetProperty("items", out itemsElement) && itemsElement.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (System.Text.Json.JsonElement item in itemsElement.EnumerateArray())
            {
                System.Text.Json.JsonElement slotElement;
                int slot;
                // itemId and price are required, because GetProperty throws if either is missing.
                // A missing or negative slot falls back to the entry's position; for example a
                // third item without a slot gets 2.
                materialOffers.Add((item.GetProperty("itemId").GetInt64(), item.GetProperty("price").GetInt64(), item.TryGetProperty("slot", out slotElement) && slotElement.TryGetInt32(out slot) && slot >= 0 ? slot : materialOffers.Count));
            }
        }
    }

    private void LoadStallDetails(System.Text.Json.JsonElement message)
    {
        System.Text.Json.JsonElement sellerElement;
        string sellerName;
        System.Text.Json.JsonElement sellerNameElement;
        // pageIndex holds the seller id, which UpdateStallStatus compares against to close this
        // view.
        pageIndex = (message.TryGetProperty("seller", out sellerElement) ? sellerElement.GetInt32() : 0);
        sellerName = ((!message.TryGetProperty("sellerName", out sellerNameElement)) ? "" : (sellerNameElement.GetString() ?? ""));
        stallNote = "";
        shopTitle = ((sellerName.Length > 0) ? A("{0}의 좌판", sellerName) : dop("좌판"));
        // Catalog, selection, scroll and preorder state are all cleared so nothing from the
        // previous stall remains.
        catalog.Clear();
        selectedCatalogId = 0L;
        myScrollOffset = 0f;
        ClearPreorderState();
        System.Text.Json.JsonElement itemsElement;
        if (message.TryGetProperty("items", out itemsElement) && itemsElement.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (System.Text.Json.JsonElement item in itemsElement.EnumerateArray())
            {
                List<ShopItem> items = catalog;
                ShopItem entry = new ShopItem();
                // itemId and defId are required; every other field falls back to a default when
                // missing.
                entry.Bytes = item.GetProperty("itemId").GetInt64();
                entry.Major = item.GetProperty("defId").GetInt32();
                System.Text.Json.JsonElement nameElement;
                string nameText;
                string fileText;
                entry.Name = ((!item.TryGetProperty("name", out nameElement)) ? "" : ((nameText = nameElement.GetString()) != null) ? nameText : "");
                System.Text.Json.JsonElement priceElement;
                entry.Offset = (item.TryGetProperty("price", out priceElement) ? priceElement.GetInt64() : 0L);
                System.Text.Json.JsonElement quantityElement;
                // Quantity defaults to 1, and ridx defaults to -1.
                entry.Timestamp = (item.TryGetProperty("qty", out quantityElement) ? quantityElement.GetInt32() : 1);
                System.Text.Json.JsonElement fileElement;
                entry.Url = ((!item.TryGetProperty("file", out fileElement)) ? "" : ((fileText = fileElement.GetString()) != null) ? fileText : "");
                System.Text.Json.JsonElement iconElement;
                entry.Build = (item.TryGetProperty("icon", out iconElement) ? iconElement.GetInt32() : 0);
                System.Text.Json.JsonElement hcElement;
                entry.Patch = (item.TryGetProperty("hc", out hcElement) ? hcElement.GetInt32() : 0);
                System.Text.Json.JsonElement detailElement;
                string detailText;
                entry.Hash = ((!item.TryGetProperty("detail", out detailElement)) ? "" : ((detailText = detailElement.GetString()) != null) ? detailText : "");
                System.Text.Json.JsonElement cidxElement;
                entry.Count = (item.TryGetProperty("cidx", out cidxElement) ? cidxElement.GetInt32() : 0);
                System.Text.Json.JsonElement ridxElement;
                int ridx;
                entry.Index = (item.TryGetProperty("ridx", out ridxElement) && ridxElement.TryGetInt32(out ridx) ? ridx : -1);
                System.Text.Json.JsonElement equippedElement;
                // Only a JSON true sets IsSigned; 1 or "true" does not.
                entry.IsSigned = item.TryGetProperty("eq", out equippedElement) && equippedElement.ValueKind == System.Text.Json.JsonValueKind.True;
                System.Text.Json.JsonElement hpElement;
                int hp;
                entry.Chunks = (item.TryGetProperty("hp", out hpElement) && hpElement.TryGetInt32(out hp) ? hp : 0);
                System.Text.Json.JsonElement expElement;
                int exp;
                entry.Level = (item.TryGetProperty("exp", out expElement) && expElement.TryGetInt32(out exp) ? exp : 0);
                System.Text.Json.JsonElement bnElement;
                long bn;
                // bn is capped at int.MaxValue before the cast; for example 3,000,000,000 becomes
                // 2,147,483,647.
                entry.Flags = (item.TryGetProperty("bn", out bnElement) && bnElement.TryGetInt64(out bn) ? ((int)Math.Min(2147483647L, bn)) : 0);
                System.Text.Json.JsonElement hitElement;
                int hit;
                entry.Mode = (item.TryGetProperty("hit", out hitElement) && hitElement.TryGetInt32(out hit) ? hit : 0);
                System.Text.Json.JsonElement fuelElement;
                int fuel;
                entry.Retries = (item.TryGetProperty("fuel", out fuelElement) && fuelElement.TryGetInt32(out fuel) ? fuel : 0);
                System.Text.Json.JsonElement qualityElement;
                int quality;
                entry.Timeout = (item.TryGetProperty("q", out qualityElement) && qualityElement.TryGetInt32(out quality) ? quality : 0);
                System.Text.Json.JsonElement qualityMaxElement;
                int qualityMax;
                entry.Attempts = (item.TryGetProperty("qmax", out qualityMaxElement) && qualityMaxElement.TryGetInt32(out qualityMax) ? qualityMax : 0);
                entry.Tags = Inventory.c(item);
                items.Add(entry);
            }
        }
        // Switching to GroupFSecondary is what lets DrawBuyPanel show its dialog for an item from
        // this catalog.
        screen = ScreenState.GroupFSecondary;
    }

    /// <summary>
    /// Only runs while the local stall is open (hasCookbook). The screen switch is skipped when
    /// HasKeyword("stallmanage") is true, but Listener?.f(true) is still called.
    /// </summary>
    private void BeginStallManage()
    {
        if (!hasCookbook)
            return;
        isAwaitingStall = true;
        if (!HasKeyword("stallmanage"))
            screen = ScreenState.GroupEPrimary;
        Listener?.f(true);
    }

    private void ShowStallLockedMessage()
    {
        // The notice has no second argument.
        ShowNotice(dop("좌판을 편 동안엔 움직일 수 없어요 — 좌판 관리창에서 걷어주세요"), null);
    }

    /// <summary>
    /// Interaction state is reset first, and any input still marked for closing is cleared. The
    /// item id and slot (-1 by default) are recorded, the camera is frozen, and ActivePanel is
    /// opened with an empty amount.
    /// </summary>
    private void StartPriceEntry(Item item, int slot = -1)
    {
        ResetInteractionState();
        if (isPendingClose)
            ClearInput();
        pendingItemId = item.A;
        pendingSlot = slot;
        hasPendingPrice = false;
        cameraFrozen = true;
        amountInput = "";
        AppendToChatLog(PanelKind.a);
        ActivePanel?.A(amountInput);
    }

    /// <summary>
    /// Does nothing without a pending item. Text that fails to parse leaves price at 0, so it is
    /// rejected like any value outside 1..2,000,000,000 (e.g. "2000000001"); the prompt then stays
    /// open after the notice. On success the pending id is cleared before sending, and the slot
    /// returns to -1 afterwards.
    /// </summary>
    private void ConfirmPriceEntry()
    {
        var itemId = pendingItemId;
        if (itemId == 0L)
            return;
        long price;
        _ = long.TryParse(amountInput, out price);
        if (price < 1L || price > 2000000000L)
        {
            ShowNotice(dop("가격은 1~20억 BN"), null);
            return;
        }
        pendingItemId = 0L;
        cameraFrozen = false;
        ActivePanel?.b();
        Listener?.A(itemId, price, pendingSlot);
        pendingSlot = -1;
    }

    /// <summary>
    /// ActivePanel?.b() is only called if the camera is still frozen, so the panel is not closed
    /// twice.
    /// </summary>
    private void CancelPriceEntry()
    {
        if (pendingItemId == 0L)
            return;
        pendingItemId = 0L;
        if (cameraFrozen)
        {
            cameraFrozen = false;
            ActivePanel?.b();
        }
    }

    /// <summary>
    /// The name is forwarded only while the filter is active and matches filterName.
    /// </summary>
    private void ApplyNameFilter(string name)
    {
        if (isNameFilterActive && filterName == name)
            Listener?.I(name);
    }

    /// <summary>
    /// The selected slot returns to -1 and the hover rect is emptied, so no stale highlight
    /// remains.
    /// </summary>
    private void ResetStallView()
    {
        isNameFilterActive = false;
        ItemsByKey.Clear();
        selectedSlot = -1;
        hoverRect = Rectangle.Empty;
    }
}

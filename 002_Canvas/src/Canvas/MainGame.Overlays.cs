/*
 * Drives the market overlays: a quantity dialog for buying one item from another player's stall, a
 * searchable list of stall listings on the current map, and the player's own stall with its price
 * entry. Server JSON comes in through ParseListings, ParseStallOffers, ParseStallInfo and
 * ApplyStallStatus. These fill shared fields such as chatLog, stallOffers, catalogEntries and
 * hasStall, which the Draw methods read back. The Draw methods lay out, paint and hit-test in one
 * pass, acting when ui.Button returns true or when clickPending falls inside a rectangle. Requests
 * go out through gameSession, and currentMode switches between LowerF (viewing a stall), UpperE
 * (managing one's own) and UpperA.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using App.Region;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Canvas
{
    public partial class MainGame : Game
    {
        // ── Window management ─────────────────────────────────────────

        // ── Buy quantity picker ───────────────────────────────────────

        private void DrawPurchaseDialog(Viewport vp)
        {
            // With no purchasing item, a mode other than LowerF, or a max count below 1, the
            // dialog resets the purchase state and draws nothing.
            ItemDetail item = FindPurchasingItem();
            int maxQty = item == null || currentMode != InputState.LowerF ? 0 : GetMaxPurchaseCount(item);
            if (item == null || maxQty < 1) { ResetPurchaseState(); return; }
            maxQuantity = maxQty;
            // Parsing typed input runs before the clamp below, so messageKind is forced back into
            // 1..maxQty after it.
            if (isQuantityOpen) ParseQuantityInput();
            // messageKind holds the chosen quantity; with maxQty 5, a value of 9 becomes 5 and 0
            // becomes 1.
            messageKind = Math.Clamp(messageKind, 1, maxQty);

            ui.DimScreen(vp, 130);
            int W = ui.Sc(300), H = ui.Sc(262);
            Rectangle dlg = new Rectangle((vp.Width - W) / 2, (vp.Height - H) / 2, W, H);
            ui.DrawPanel(dlg);
            ui.DrawTextCentered(Tr("구매 수량"), new Rectangle(dlg.X, dlg.Y + ui.Sc(14), dlg.Width, ui.Sc(28)), 18f, UiRenderer.TitleColor);
            ui.DrawTextCentered(item.iconName, new Rectangle(dlg.X, dlg.Y + ui.Sc(48), dlg.Width, ui.Sc(24)), 14f, new Color(200, 214, 232));

            int btnY = dlg.Y + ui.Sc(82);
            int btnH = ui.Sc(40);
            int pad = dlg.X + ui.Sc(20);
            int innerW = dlg.Width - ui.Sc(40);
            int sideW = ui.Sc(44);
            // Both arrow buttons close any open typed entry before stepping by one, so a
            // half-typed value cannot override the step.
            if (ui.Button(new Rectangle(pad, btnY, sideW, btnH), "‹", 15f)) { CloseQuantityIfOpen(); messageKind = Math.Max(1, messageKind - 1); }
            if (ui.Button(new Rectangle(dlg.Right - ui.Sc(20) - sideW, btnY, sideW, btnH), "›", 15f)) { CloseQuantityIfOpen(); messageKind = Math.Min(maxQty, messageKind + 1); }
            Rectangle qtyBox = new Rectangle(pad + sideW + ui.Sc(6), btnY,
                innerW - (sideW + ui.Sc(6)) * 2, btnH);
            // pendingSubmit is one-shot and is cleared on the first draw that sees it; on
            // non-mobile platforms it opens typed entry at once and sets confirmVisible.
            if (pendingSubmit)
            {
                pendingSubmit = false;
                if (!IsMobilePlatform())
                {
                    OpenQuantityDialog(maxQty, qtyBox);
                    confirmVisible = true;
                }
            }
            bool qtyHov = UiRenderer.Contains(qtyBox, pointerPosition);
            if (qtyHov) ui.HandCursor = true;
            ui.RoundRect(qtyBox, isQuantityOpen ? UiRenderer.Cyan(120) : qtyHov ? UiRenderer.Steel(94) : UiRenderer.Ink(180), ui.Sc(6));
            ui.RoundRect(new Rectangle(qtyBox.X + ui.Sc(1), qtyBox.Y + ui.Sc(1), qtyBox.Width - ui.Sc(2), qtyBox.Height - ui.Sc(2)), UiRenderer.Ink(isQuantityOpen ? 198 : 172), Math.Max(1, ui.Sc(5)));
            // While typed entry is open and the UI is enabled, the box area is handed to
            // SetPendingRequest; otherwise the value is drawn here, with a trailing "|" as the
            // caret when entry is open.
            if (isQuantityOpen && IsUiEnabled())
            {
                SetPendingRequest(qtyBox.X + ui.Sc(10), qtyBox.Y, qtyBox.Width - ui.Sc(20), qtyBox.Height, 20f * ui.ScaleFactor(), false);
            }
            else
            {
                string qtyDisp = isQuantityOpen ? nameInput + "|" : messageKind.ToString();
                ui.DrawTextCentered($"{qtyDisp} / {maxQty}", new Rectangle(qtyBox.X, qtyBox.Y + ui.Sc(8), qtyBox.Width, ui.Sc(24)), 20f,
                          Color.White);
            }
            // Clicking the quantity box opens typed entry and clears clickPending so nothing else
            // reacts to the same click.
            if (qtyHov && clickPending && !ui.IsPointerConsumed()) { OpenQuantityDialog(maxQty, qtyBox); clickPending = false; }
            int row2Y = btnY + btnH + ui.Sc(10);
            int bh = ui.Sc(30);
            int bw = (innerW - ui.Sc(10)) / 2;
            // A quantity of 1 counts as 0 here, so the first press from the default gives 10, not
            // 11 (1 → 10 → 20), capped at maxQty.
            if (ui.Button(new Rectangle(pad, row2Y, bw, bh), "+10", 15f)) { CloseQuantityIfOpen(); messageKind = Math.Min(maxQty, (messageKind == 1 ? 0 : messageKind) + 10); }
            if (ui.Button(new Rectangle(pad + bw + ui.Sc(10), row2Y, bw, bh), Tr("최대"), 15f)) { CloseQuantityIfOpen(); messageKind = maxQty; }

            // A positive sellPrice means the item is priced in 다이아 using sellPrice; otherwise
            // buyPrice in BN is used, e.g. buyPrice 250 × 4 = 1,000 BN.
            bool pF = item.sellPrice > 0;
            long total = (pF ? item.sellPrice : item.buyPrice) * messageKind;
            ui.DrawTextCentered(pF ? TrFormat("합계: {0:#,##0} 다이아", new object[] { total }) : TrFormat("합계: {0:#,##0} BN", new object[] { total }),
                      new Rectangle(dlg.X, row2Y + bh + ui.Sc(8), dlg.Width, ui.Sc(22)), 14f,
                      pF ? new Color(150, 220, 255) : new Color(255, 210, 120));

            int footY = dlg.Bottom - btnH - ui.Sc(14);
            int fw = (innerW - ui.Sc(10)) / 2;
            if (ui.Button(new Rectangle(pad, footY, fw, btnH), Tr("취소"), 15f)) ResetPurchaseState();
            if (ui.Button(new Rectangle(pad + fw + ui.Sc(10), footY, fw, btnH), Tr("구입"), 15f)) ConfirmPurchase();
        }

        private void ConfirmPurchase()
        {
            // Returns while IsPurchasing() is true, leaving the dialog state untouched.
            if (IsPurchasing()) return;
            ItemDetail item = FindPurchasingItem();
            if (item == null) { ResetPurchaseState(); return; }
            CloseQuantityDialog(false);
            // The quantity is clamped again against a fresh max, and Math.Max keeps the upper
            // bound at least 1, so qty is never below 1.
            int qty = Math.Clamp(messageKind, 1, Math.Max(1, GetMaxPurchaseCount(item)));
            // Only an online session sends the purchase, but the state is reset either way, so the
            // dialog always closes here.
            if (IsOnline())
            {
                TryPurchase(item, qty, false, false);
            }
            ResetPurchaseState();
        }

        // ── Map stall listings ────────────────────────────────────────

        private void ToggleSearch()
        {
            // Opening resets scroll, typed text and lastSearch, then issues an empty server search
            // to reload the full listing.
            if (isSearchOpen) { CloseSearch(); return; }
            isSearchOpen = true;
            listScrollOffset3 = 0f;
            freeInput.Clear();
            lastSearch = "";
            SetSearchText("");
        }

        private void CloseSearch()
        {
            BlurSearch();
            isSearchOpen = false;
        }

        private void FocusSearch()
        {
            isFreeEdit = true;
            isPaused = false;
            SendMessage(Placement.Default);
        }

        private void BlurSearch()
        {
            // Acts only while isFreeEdit is set, so calling it when search is not being edited
            // leaves ActiveSession alone.
            if (!isFreeEdit) return;
            isFreeEdit = false;
            ActiveSession?.Close();
        }

        private void AppendSearchChar2(char character)
        {
            freeInput.InsertChar(character);
        }

        private void SetSearchText(string search)
        {
            // isListingLoaded stays false until ParseListings runs, which lets the list show a
            // loading message meanwhile.
            isListingLoaded = false;
            inputText2 = search;
            // -1 means no debounced search is pending; an explicit search cancels any scheduled
            // one.
            searchDebounceTime = -1f;
            if (IsOnline()) gameSession.SearchStallItems(search);
        }

        /// <summary>
        /// Replaces chatLog with the server's items; missing fields fall back to 0 or an empty
        /// string, "hc" counts as true when nonzero, and a non-numeric "total" becomes 0.
        /// </summary>
        private void ParseListings(JsonElement r)
        {
            chatLog.Clear();
            isListingLoaded = true;
            JsonElement cEle;
            totalListings = r.TryGetProperty("total", out cEle) && cEle.ValueKind == JsonValueKind.Number ? cEle.GetInt32() : 0;
            if (r.TryGetProperty("items", out cEle) && cEle.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement it in cEle.EnumerateArray())
                    chatLog.Add(new SearchableItem(
                        it.TryGetProperty("seller", out var sellerEl) ? sellerEl.GetInt32() : 0,
                        it.TryGetProperty("sellerName", out var sellerNameEl) ? sellerNameEl.GetString() ?? "" : "",
                        it.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "",
                        it.TryGetProperty("qty", out var qtyEl) ? qtyEl.GetInt32() : 0,
                        it.TryGetProperty("price", out var priceEl) && priceEl.TryGetInt64(out var priceValue) ? priceValue : 0L,
                        it.TryGetProperty("file", out var fileEl) ? fileEl.GetString() ?? "" : "",
                        it.TryGetProperty("icon", out var iconEl) ? iconEl.GetInt32() : 0,
                        it.TryGetProperty("hc", out var hcEl) && hcEl.GetInt32() != 0));
            }
            ApplyListingSort();
        }

        private void ApplyListingSort()
        {
            // With sortByPrice set the order is name then price; otherwise price then name. Both
            // orders are built ascending.
            List<SearchableItem> s = (sortByPrice
                ? chatLog.OrderBy(l => l.Name, StringComparer.CurrentCulture).ThenBy(l => l.Price)
                : chatLog.OrderBy(l => l.Price).ThenBy(l => l.Name, StringComparer.CurrentCulture)).ToList();
            // The ascending result is reversed when sortDescending is false, so sortDescending
            // true keeps the ascending order.
            if (!sortDescending) s.Reverse();
            chatLog.Clear(); chatLog.AddRange(s);
        }

        private void SetSortKey(bool nm)
        {
            // Picking the current key flips sortDescending; picking the other key switches to it
            // with sortDescending true. Scroll resets so the new first rows are visible.
            if (sortByPrice == nm) sortDescending = !sortDescending; else { sortByPrice = nm; sortDescending = true; }
            listScrollOffset3 = 0f; ApplyListingSort();
        }

        private void DrawStallListings(Viewport vp)
        {
            TextFilter filter = new TextFilter();
            // The panel is at most 440×540 scaled units and shrinks to fit the viewport with a
            // margin; its 34-unit top strip is the drag handle.
            int swW = Math.Min(ui.Sc(440), vp.Width - ui.Sc(16)), swH = Math.Min(ui.Sc(540), vp.Height - ui.Sc(24));
            Vector2 cOff = GetPanelOffset("stallitems", swW, swH, vp, 12);
            Rectangle panel = new Rectangle((vp.Width - swW) / 2 + (int)cOff.X, (vp.Height - swH) / 2 + (int)cOff.Y, swW, swH);
            panelBounds2 = panel;
            ui.DrawPanel(panel);
            TryDragPanel("stallitems", 93, new Rectangle(panel.X, panel.Y, swW, ui.Sc(34)));
            int cX = panel.X + ui.Sc(12); int cW = swW - ui.Sc(24);

            filter.SearchText = freeInput.Text.Trim();
            // Filtering is local over the loaded listings; an empty search uses chatLog itself
            // rather than a copy.
            List<SearchableItem> filt = filter.SearchText.Length == 0 ? chatLog
                : chatLog.FindAll(filter.Matches);
            ui.DrawTextCentered(filter.SearchText.Length == 0 ? TrFormat("이 맵 좌판 물품 {0}", new object[] { chatLog.Count })
                : TrFormat("이 맵 좌판 물품 {0}/{1}", new object[] { filt.Count, chatLog.Count }), new Rectangle(panel.X, panel.Y + ui.Sc(8), swW, ui.Sc(24)), 16f, UiRenderer.TitleColor);
            int rY = panel.Y + ui.Sc(38); int btnH2 = ui.Sc(28); int sw2 = (cW - ui.Sc(8)) / 2;
            string arr = sortDescending ? "▲" : "▼";
            // The direction arrow appears on the price button when sortByPrice is false and on the
            // name button when it is true.
            if (ui.Button(new Rectangle(cX, rY, sw2, btnH2), sortByPrice ? Tr("가격순") : Tr("가격순") + " " + arr, 12f)) SetSortKey(false);
            if (ui.Button(new Rectangle(cX + sw2 + ui.Sc(8), rY, sw2, btnH2), sortByPrice ? Tr("이름순") + " " + arr : Tr("이름순"), 12f)) SetSortKey(true);
            rY += btnH2 + ui.Sc(6);
            Rectangle sR = new Rectangle(cX, rY, cW, ui.Sc(32));
            bool sHov = UiRenderer.Contains(sR, pointerPosition);
            ui.RoundRect(sR, isFreeEdit ? UiRenderer.Cyan(110) : sHov ? UiRenderer.Cyan(72) : UiRenderer.Steel(70), ui.Sc(7));
            ui.RoundRect(new Rectangle(sR.X + ui.Sc(1), sR.Y + ui.Sc(1), sR.Width - ui.Sc(2), sR.Height - ui.Sc(2)), new Color(12, 16, 26, 235), ui.Sc(6));
            float sX = sR.X + ui.Sc(10); float sY = sR.Y + ui.Sc(7);
            DrawTextField(freeInput, isFreeEdit, sX, sY, 13f, Tr("물건·판매자 이름 검색"), new Color(140, 150, 164), sR);
            // A click in the field focuses search if needed and places the caret at the clicked x
            // position.
            if (clickPending && sHov) { if (!isFreeEdit) FocusSearch(); clickPending = false; SetCaretFromPoint(freeInput, sX, pointerPosition.X, 13f); }

            // When the trimmed text changes, scroll resets. A server search is scheduled 0.4 s
            // later only if the server holds more listings than are loaded or the last server
            // query was non-empty; otherwise local filtering is enough.
            if (filter.SearchText != lastSearch)
            {
                lastSearch = filter.SearchText;
                listScrollOffset3 = 0f;
                if (totalListings > chatLog.Count || inputText2.Length > 0) searchDebounceTime = elapsedTime + 0.4f;
            }
            // Typing at elapsedTime 10.0 fires the search at 10.4 unless another change pushes it
            // back; SetSearchText then sets the timer back to -1.
            if (searchDebounceTime >= 0f && elapsedTime >= searchDebounceTime) SetSearchText(filter.SearchText);

            rY = sR.Bottom + ui.Sc(6);
            int footH = ui.Sc(50);
            Rectangle agR = new Rectangle(cX, rY, cW, panel.Bottom - footH - rY);
            int listItemH = ui.Sc(48);
            if (filt.Count == 0)
            {
                // The empty-list message is picked in order: offline, still loading, no matches
                // among loaded listings, or no stalls at all.
                string em = !IsOnline() ? Tr("연결 중…") : !isListingLoaded ? Tr("불러오는 중…") : chatLog.Count > 0 ? Tr("검색 결과가 없어요") : Tr("이 맵에 펼쳐진 좌판이 없어요");
                ui.DrawTextCentered(em, new Rectangle(agR.X, agR.Y + ui.Sc(16), agR.Width, ui.Sc(20)), 12f, new Color(180, 190, 204));
            }
            else
            {
                // The content height is rows × listItemH, e.g. 20 rows × 48 = 960 scaled units,
                // which bounds listScrollOffset3.
                ui.ScrollArea(93, agR, filt.Count * listItemH, ref listScrollOffset3);
                Rectangle saveClip = ui.BeginClip(agR); int yy = agR.Y - (int)listScrollOffset3;
                int gW = ui.Sc(56);
                foreach (SearchableItem s in filt)
                {
                    Rectangle row = new Rectangle(agR.X, yy, agR.Width, listItemH - ui.Sc(4)); yy += listItemH;
                    // Rows outside the clip are skipped, but yy has already advanced, so later
                    // rows keep their positions.
                    if (row.Bottom <= agR.Y || row.Y >= agR.Bottom) continue;
                    // Hover also requires the pointer to be inside the list area, so rows scrolled
                    // under the clip edge do not react.
                    bool rHov = UiRenderer.Contains(row, pointerPosition) && UiRenderer.Contains(agR, pointerPosition);
                    ui.RoundRect(row, rHov ? UiRenderer.Premul(60, 80, 104, 210) : UiRenderer.Premul(24, 28, 36, 190), ui.Sc(6));
                    Rectangle ico = new Rectangle(row.X + ui.Sc(4), row.Y + ui.Sc(2), row.Height - ui.Sc(4), row.Height - ui.Sc(4));
                    DrawPartSprite(ico, s.File, s.Icon, s.Hc, false);
                    int tX = ico.Right + ui.Sc(6);
                    string nm2 = s.Qty > 1 ? $"{s.Name} x{s.Qty}" : s.Name;
                    ui.DrawText(nm2, new Vector2(tX, row.Y + ui.Sc(5)), 12.5f, Color.White);
                    ui.DrawText(TrFormat("{0:#,0} BN · {1}", new object[] { s.Price, s.SellerName }), new Vector2(tX, row.Y + ui.Sc(23)), 11f, new Color(255, 214, 90));
                    Rectangle gR = new Rectangle(row.Right - gW - ui.Sc(6), row.Y + (row.Height - ui.Sc(28)) / 2, gW, ui.Sc(28));
                    bool gHov = UiRenderer.Contains(gR, pointerPosition) && UiRenderer.Contains(agR, pointerPosition);
                    ui.RoundRect(gR, gHov ? UiRenderer.Cyan(200) : UiRenderer.Cyan(130), ui.Sc(6));
                    ui.DrawTextCentered(Tr("열기"), gR, 12f, Color.White);
                    // Opening requires an unconsumed pending click, with both the pointer and the
                    // click position inside the button; it clears the click and asks the server
                    // for that seller's stall.
                    if ((clickPending && !ui.IsPointerConsumed()) && gHov && UiRenderer.Contains(gR, clickPosition)) { clickPending = false; gameSession?.RequestStallView(s.Seller); }
                }
                ui.EndClip(saveClip);
                ui.DrawScrollHint(agR, filt.Count * listItemH, listScrollOffset3, elapsedTime);
            }
            // Shown when the server's total exceeds the loaded count, meaning only part of the
            // listings were sent.
            if (totalListings > chatLog.Count)
                ui.DrawTextCentered(TrFormat("가장 싼 {0}개만 보여요 (전체 {1}개) — 검색하면 전체에서 찾아요", new object[] { chatLog.Count, totalListings }), new Rectangle(panel.X, agR.Bottom + ui.Sc(2), swW, ui.Sc(14)), 10f, new Color(170, 182, 198));

            int gbH = ui.Sc(36);
            int gbY = panel.Bottom - gbH - ui.Sc(10);
            if (ui.Button(new Rectangle(cX, gbY, sw2, gbH), Tr("닫기"), 15f)) CloseSearch();
            // Refresh reissues the server search with lastSearch, the current trimmed text.
            if (ui.Button(new Rectangle(cX + sw2 + ui.Sc(8), gbY, sw2, gbH), Tr("새로고침"), 15f)) SetSearchText(lastSearch);
        }

        // ── Own stall ─────────────────────────────────────────────────

        private bool ContainsItem(long itemId)
        {
            // Without an open stall nothing matches; otherwise the id matches stallMaterials or
            // the first element of any stallOffers entry.
            if (!hasStall) return false;
            if (itemId == stallMaterials) return true;
            foreach (var s in stallOffers)
                if (s.Item1 == itemId) return true;
            return false;
        }

        /// <summary>
        /// Handles a stall open/close notice for any player; the branch below runs only for the
        /// local player.
        /// </summary>
        private void ApplyStallStatus(JsonElement root)
        {
            int id = root.TryGetProperty("id", out JsonElement idEle) ? idEle.GetInt32() : 0;
            bool open = root.TryGetProperty("open", out JsonElement openEle) && openEle.GetInt32() != 0;
            if (gameSession != null && id == gameSession.GetPlayerId())
            {
                hasStall = open;
                if (open && root.TryGetProperty("cx", out JsonElement cxEle) && root.TryGetProperty("cy", out JsonElement cyEle))
                {
                    int cx = cxEle.GetInt32();
                    int cy = cyEle.GetInt32();
                    // The walker is placed on the stall tile only when its tile differs or it
                    // still has a walk target, and the grid origin and cursor follow it.
                    if (walker.TileX != cx || walker.TileY != cy || walker.TargetWorldPosition.HasValue)
                    {
                        walker.Place(cx, cy);
                        gridOrigin = (cx, cy);
                        gridCursor = (cx, cy);
                    }
                }
                if (!open)
                {
                    // Leaves UpperE for UpperA only when the manage screen is the active mode,
                    // then cancels any pending price entry.
                    if (isManagingStall && currentMode == InputState.UpperE) currentMode = InputState.UpperA;
                    isManagingStall = false;
                    CancelPriceEntry();
                }
            }
            // Every known avatar is pinned while its stall is open and unpinned when it closes.
            if (avatarById.TryGetValue(id, out AtlasEntryInfo entry))
                entry.IsPinned = open;
            // If the stall being viewed in LowerF is the one that closed, the view is reset.
            if (!open && pageIndex == id && currentMode == InputState.LowerF) ResetPreorderView();
        }

        private void OpenStall(JsonElement root)
        {
            // The offers are parsed first, then any pending price entry target is dropped before
            // entering UpperE.
            ParseStallOffers(root);
            pendingListingItemId = 0L;
            isManagingStall = true;
            currentMode = InputState.UpperE;
        }

        private void ParseStallOffers(JsonElement root)
        {
            if (root.TryGetProperty("slots", out JsonElement slotsEle)) stallSlots = slotsEle.GetInt32();
            // maxStallSlots changes only for a positive integer, so a missing or zero "max" keeps
            // the previous limit.
            if (root.TryGetProperty("max", out JsonElement mEle) && mEle.TryGetInt32(out int max) && max > 0) maxStallSlots = max;
            stallMaterials = root.TryGetProperty("mat", out JsonElement rEle) ? rEle.GetInt64() : 0L;
            stallOffers.Clear();
            // Each entry needs "itemId" and "price", since GetProperty throws when a key is
            // absent. A missing or negative "slot" falls back to the list position, so the third
            // such entry gets 2.
            if (root.TryGetProperty("items", out JsonElement itemsEle) && itemsEle.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement it in itemsEle.EnumerateArray())
                    stallOffers.Add((it.GetProperty("itemId").GetInt64(), it.GetProperty("price").GetInt64(),
                        it.TryGetProperty("slot", out JsonElement slotEle) && slotEle.TryGetInt32(out int slot) && slot >= 0 ? slot : stallOffers.Count));
            }
        }

        private void ParseStallInfo(JsonElement root)
        {
            // Parsing a viewed stall resets header, selection, scroll and preorder state before
            // refilling catalogEntries.
            pageIndex = root.TryGetProperty("seller", out JsonElement sellerEle) ? sellerEle.GetInt32() : 0;
            string sellerName = root.TryGetProperty("sellerName", out JsonElement nameEle) ? nameEle.GetString() ?? "" : "";
            lobbyFooter = "";
            lobbyHeader = sellerName.Length > 0 ? TrFormat("{0}의 좌판", new object[] { sellerName }) : Tr("좌판");
            catalogEntries.Clear();
            selectedCatalogId = 0L;
            scrollOffset8 = 0f;
            ClearPreorderState();
            if (root.TryGetProperty("items", out JsonElement itemsEle) && itemsEle.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement it in itemsEle.EnumerateArray())
                {
                    // JSON keys are mapped onto ItemDetail fields by position here (e.g. "qty"
                    // into cooldownTicks, "bn" into socketCount), so code reading these fields
                    // must follow this mapping.
                    ItemDetail d = new ItemDetail();
                    d.itemId = it.GetProperty("itemId").GetInt64();
                    d.quality = it.GetProperty("defId").GetInt32();
                    d.iconName = it.TryGetProperty("name", out JsonElement nEle) ? nEle.GetString() ?? "" : "";
                    d.buyPrice = it.TryGetProperty("price", out JsonElement pEle) ? pEle.GetInt64() : 0L;
                    // A missing "qty" counts as 1, and a missing "ridx" as -1 (line below).
                    d.cooldownTicks = it.TryGetProperty("qty", out JsonElement qEle) ? qEle.GetInt32() : 1;
                    d.modelName = it.TryGetProperty("file", out JsonElement fEle) ? fEle.GetString() ?? "" : "";
                    d.maxDurability = it.TryGetProperty("icon", out JsonElement iEle) ? iEle.GetInt32() : 0;
                    d.durability = it.TryGetProperty("hc", out JsonElement hcEle) ? hcEle.GetInt32() : 0;
                    d.tooltip = it.TryGetProperty("detail", out JsonElement dEle) ? dEle.GetString() ?? "" : "";
                    d.minLevel = it.TryGetProperty("cidx", out JsonElement cEle) ? cEle.GetInt32() : 0;
                    d.rarity = it.TryGetProperty("ridx", out JsonElement riEle) && riEle.TryGetInt32(out int ridx) ? ridx : -1;
                    d.isEquipped = it.TryGetProperty("eq", out JsonElement eqEle) && eqEle.ValueKind == JsonValueKind.True;
                    d.maxLevel = it.TryGetProperty("hp", out JsonElement hpEle) && hpEle.TryGetInt32(out int hp) ? hp : 0;
                    d.slotIndex = it.TryGetProperty("exp", out JsonElement expEle) && expEle.TryGetInt32(out int exp) ? exp : 0;
                    // "bn" is read as a long and capped, so 3,000,000,000 becomes 2,147,483,647.
                    d.socketCount = it.TryGetProperty("bn", out JsonElement bnEle) && bnEle.TryGetInt64(out long bn) ? (int)Math.Min(int.MaxValue, bn) : 0;
                    d.enchantLevel = it.TryGetProperty("hit", out JsonElement hitEle) && hitEle.TryGetInt32(out int hit) ? hit : 0;
                    d.damage = it.TryGetProperty("fuel", out JsonElement fuelEle) && fuelEle.TryGetInt32(out int fuel) ? fuel : 0;
                    d.defense = it.TryGetProperty("q", out JsonElement qualEle) && qualEle.TryGetInt32(out int q) ? q : 0;
                    d.magicPower = it.TryGetProperty("qmax", out JsonElement qmaxEle) && qmaxEle.TryGetInt32(out int qmax) ? qmax : 0;
                    d.tags = ItemStore.ParseOptions(it);
                    catalogEntries.Add(d);
                }
            }
            // Ends in LowerF, the mode DrawPurchaseDialog requires before it shows.
            currentMode = InputState.LowerF;
        }

        private void ManageStall()
        {
            // Does nothing without an open stall; the mode switches to UpperE only when
            // IsNameAvailable("stallmanage") is false, while the manage request is always sent.
            if (!hasStall) return;
            isManagingStall = true;
            if (!IsNameAvailable("stallmanage")) currentMode = InputState.UpperE;
            gameSession?.RequestStallManage(true);
        }

        private void ShowMoveWarning()
        { ShowNotification(Tr("좌판을 편 동안엔 움직일 수 없어요 — 좌판 관리창에서 걷어주세요"), null); }

        // ── Stall item price edit ─────────────────────────────────────
        // Price is typed on the game's own input bar, capped at 20억 BN.
        private void BeginListing(Item item, int slot = -1)
        {
            // Resets input flags and, when paused, clears existing input before starting a fresh
            // price entry.
            ResetInputFlags();
            if (isPaused) ClearInput();
            pendingListingItemId = item.Id;
            // slot -1 is passed through to ListStallItem when no slot was chosen.
            pendingSlot = slot;
            isAwaitingPrice = false;
            isInputFocused = true;
            AmountText = "";
            SendMessage(Placement.Custom);
            ActiveSession?.SetTitle(AmountText);
        }

        private void ConfirmListingPrice()
        {
            long itemId = pendingListingItemId;
            if (itemId == 0) return;
            long px;
            // A failed parse leaves px at 0, which the range check rejects; "abc" and "2000000001"
            // are both refused.
            long.TryParse(AmountText, out px);
            // On rejection pendingListingItemId is kept, so the price can be retyped for the same
            // item.
            if (px < 1 || px > 2000000000L)
            { ShowNotification(Tr("가격은 1~20억 BN"), null); return; }
            pendingListingItemId = 0;
            isInputFocused = false;
            ActiveSession?.Close();
            gameSession?.ListStallItem(itemId, px, pendingSlot);
            // The slot goes back to -1 after sending, so the next listing does not reuse it.
            pendingSlot = -1;
        }

        private void CancelPriceEntry()
        {
            // A no-op when no listing is pending; the input session is closed only if price entry
            // had focus.
            if (pendingListingItemId == 0) return;
            pendingListingItemId = 0;
            if (isInputFocused)
            {
                isInputFocused = false;
                ActiveSession?.Close();
            }
        }

        private void RequestFilteredListings(string filterKey)
        {
            // The request goes out only while a filter is active and filterKey matches it, so
            // requests for a stale key are dropped.
            if (isFilterActive && activeFilter == filterKey) gameSession?.RequestFilteredStalls(filterKey);
        }

        private void ResetPlotState()
        {
            // Clears the filter flag, the plot map, the selection (-1 for none) and the panel
            // bounds together.
            isFilterActive = false;
            plotsById.Clear();
            selectedPlot = -1;
            panelBounds3 = Rectangle.Empty;
        }
    }
}

/*
 * Draws and drives the shop panel and the shop admin panel, and keeps the preview state behind
 * them. DrawShop lays out a six-column item grid, a detail box, close and buy buttons and, for
 * entries with a tooltip, a preview column. A click on a grid slot goes through
 * SelectCatalogEntry, which either builds a body model (shopModel with currentStage) for equipped
 * entries or parses the tooltip JSON into color-mode layers via ParsePreorderJson;
 * SerializePreorder turns either state back into JSON. Purchases start from a tap on the buy
 * button or from a press held across frames in DrawPurchaseHoldProgress. DrawShopAdmin edits
 * listings through the PendingAction field number shared by BeginEdit, SubmitPendingAction and
 * DrawAddItemDialog.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using App.Region;

namespace Canvas {
    public partial class MainGame : Game {
        /// <summary>
        /// Body model for the current preview; null whenever the preview is in color mode or has
        /// been cleared. SelectCatalogEntry sets it, ClearPreorderState resets it, and every slot
        /// edit, color picker and bounds lookup checks it for null first.
        /// </summary>
        private MapData.PaletteState shopModel;
        /// <summary>
        /// Lays out all panel sizes first, then draws the grid, detail box, buttons and preview
        /// column. Click handling is mixed into the drawing, so each clickPending is consumed by
        /// the first control that claims it in this order.
        /// </summary>
        private void DrawShop(Viewport viewport) {
            MainGame.ItemDetail selected = FindCatalogEntry();
            // The preview column only exists when the selected entry has tooltip text, the same
            // test SelectCatalogEntry uses before building any preview state.
            bool hasPreview = selected != null && selected.tooltip.Length > 0;
            int padding = ui.Sc(14f);
            int gap = ui.Sc(4f);
            int slotSize = ui.Sc(40f);
            int previewWidth = hasPreview ? ui.Sc(172f) : 0;
            // Largest slot that fits six columns across the viewport. Taking each ui.Sc(n) as n, a
            // 400-wide viewport with no preview gives (400 - 24 - 28 - 20) / 6 = 54, which stays
            // at the 40 default; a 300-wide one gives 38, shrinking slots to 38, never below
            // ui.Sc(24).
            int fittedSlot = (viewport.Width - ui.Sc(24f) - padding * 2 - 5 * gap - (previewWidth > 0 ? previewWidth + padding : 0)) / 6;
            if (fittedSlot < slotSize) {
                slotSize = System.Math.Max(ui.Sc(24f), fittedSlot);
            }
            int itemCount = catalogEntries.Count;
            // Rounds up to whole rows of six and keeps at least one: 13 items give (13 + 5) / 6 =
            // 3 rows, 0 items still give 1.
            int rowCount = System.Math.Max(1, (itemCount + 6 - 1) / 6);
            int visibleRows = System.Math.Clamp(rowCount, 1, 4);
            int gridWidth = 6 * slotSize + 5 * gap;
            int gridHeight = visibleRows * slotSize + (visibleRows - 1) * gap;
            // Full scrollable height of all rows, which can exceed gridHeight since only up to
            // four rows are visible; 3 rows of slot 40 and gap 4 give 3 * 44 - 4 = 128.
            int contentHeight = rowCount * (slotSize + gap) - gap;
            // One line per tag plus a header line, with room for the extra not-wearable warning
            // line that pushes the tag list down in the detail drawing below.
            int tagsHeight = selected != null && selected.tags.Length != 0 ? ui.Sc(16f) * (selected.tags.Length + 1) + (this.IsNotWearable(selected) ? ui.Sc(20f) : 0) : 0;
            int headerHeight = ui.Sc(46f);
            int detailHeight = ui.Sc(118f) + tagsHeight;
            int buttonHeight = ui.Sc(46f);
            int panelWidth = padding + gridWidth + padding + (previewWidth > 0 ? previewWidth + padding : 0);
            int panelHeight = headerHeight + gridHeight + ui.Sc(10f) + detailHeight + ui.Sc(10f) + buttonHeight + ui.Sc(12f);
            // Switches to a side-by-side layout only on a landscape viewport where the stacked
            // layout would not fit vertically; the detail box then sits right of the grid instead
            // of under it.
            bool sideLayout = viewport.Width > viewport.Height && panelHeight > viewport.Height - ui.Sc(24f);
            int sideDetailWidth = ui.Sc(220f);
            if (sideLayout) {
                // Recomputes the slot size with the side detail column and its gap also taken out
                // of the width, and rebuilds the grid measures only if that makes slots smaller.
                int sideSlot = (viewport.Width - ui.Sc(24f) - padding * 2 - 5 * gap - (previewWidth > 0 ? previewWidth + padding : 0) - sideDetailWidth - ui.Sc(10f)) / 6;
                if (sideSlot < slotSize) {
                    slotSize = System.Math.Max(ui.Sc(24f), sideSlot);
                    gridWidth = 6 * slotSize + 5 * gap;
                    gridHeight = visibleRows * slotSize + (visibleRows - 1) * gap;
                    contentHeight = rowCount * (slotSize + gap) - gap;
                }
                // In side layout the detail box is at least as tall as the grid, and the panel
                // height no longer adds the grid above it.
                detailHeight = System.Math.Max(gridHeight, detailHeight);
                panelWidth = padding + gridWidth + ui.Sc(10f) + sideDetailWidth + padding + (previewWidth > 0 ? previewWidth + padding : 0);
                panelHeight = headerHeight + detailHeight + ui.Sc(10f) + buttonHeight + ui.Sc(12f);
            }
            // Stored drag offset under the "shop" key is added to the centred position, so the
            // panel stays where the user dragged it across frames.
            Vector2 dragOffset = this.GetPanelOffset("shop", panelWidth, panelHeight, viewport, 12);
            Vector2 panelPosition = new Vector2((viewport.Width - panelWidth) / 2f, (viewport.Height - panelHeight) / 2f) + dragOffset;
            Microsoft.Xna.Framework.Rectangle panel = new Microsoft.Xna.Framework.Rectangle((int)panelPosition.X, (int)panelPosition.Y, panelWidth, panelHeight);
            ui.DrawDefaultPanel(panel);
            // Only the header strip is the drag handle, leaving clicks in the grid and buttons to
            // their own controls.
            this.TryDragPanel("shop", 51, new Microsoft.Xna.Framework.Rectangle(panel.X, panel.Y, panelWidth, headerHeight));
            ui.DrawTextCentered(lobbyHeader.Length > 0 ? lobbyHeader : Localize("상점"), new Microsoft.Xna.Framework.Rectangle(panel.X, panel.Y + ui.Sc(12f), sideLayout ? padding + gridWidth + ui.Sc(10f) + sideDetailWidth + padding : padding + gridWidth + padding, ui.Sc(28f)), 19f, UiRenderer.TitleColor);
            int gridX = panel.X + padding;
            int gridY = panel.Y + headerHeight;
            Microsoft.Xna.Framework.Rectangle gridArea = new Microsoft.Xna.Framework.Rectangle(gridX, gridY, gridWidth, gridHeight);
            // Scroll state lives in scrollOffset8 and is read back below to shift every slot, so
            // it must be updated before the slots are placed.
            ui.ScrollArea(51000, gridArea, (float)contentHeight, ref scrollOffset8);
            Microsoft.Xna.Framework.Rectangle previousClip = ui.BeginClip(gridArea);
            bool pointerInGrid = UiRenderer.Contains(gridArea, pointerPosition);
            // Every entry gets a slot position, but only slots overlapping the visible grid area
            // are drawn or clickable.
            for (int index = 0; index < itemCount; index++) {
                int column = index % 6;
                int row = index / 6;
                Microsoft.Xna.Framework.Rectangle slot = new Microsoft.Xna.Framework.Rectangle(gridX + column * (slotSize + gap), gridY + row * (slotSize + gap) - (int)scrollOffset8, slotSize, slotSize);
                // Slots scrolled wholly above or below the clipped grid are skipped entirely.
                if (slot.Bottom >= gridArea.Y && slot.Y <= gridArea.Bottom) {
                    MainGame.ItemDetail entry = catalogEntries[index];
                    bool hovered = pointerInGrid && UiRenderer.Contains(slot, pointerPosition);
                    bool isSelected = entry.itemId == selectedCatalogId;
                    // A cooldownTicks of zero or less marks the entry as sold out; it is drawn
                    // dimmed with the sold-out label, and canBuy below uses the same test.
                    bool soldOut = entry.cooldownTicks <= 0L;
                    Color borderColor = UiRenderer.BorderColor(isSelected, hovered);
                    ui.RoundRect(slot, borderColor, ui.Sc(6f));
                    Microsoft.Xna.Framework.Rectangle inner = new Microsoft.Xna.Framework.Rectangle(slot.X + ui.Sc(1f), slot.Y + ui.Sc(1f), slot.Width - ui.Sc(2f), slot.Height - ui.Sc(2f));
                    ui.RoundGradient(inner, UiRenderer.CardFill(isSelected | hovered), UiRenderer.SlotBottomColor(isSelected | hovered), ui.Sc(5f), (byte)(isSelected | hovered ? 12 : 4));
                    bool notWearable = this.IsNotWearable(entry);
                    this.DrawItemCard(slot, entry, soldOut | notWearable);
                    if (soldOut) {
                        ui.DrawTextCentered(Localize("품절"), slot, 11f, new Microsoft.Xna.Framework.Color(240, 120, 110));
                    } else if (pageIndex != 0) {
                        this.DrawBadge(slot, (int)System.Math.Min(2147483647L, entry.cooldownTicks), false);
                    }
                    // Selection is refused while locked, while another control holds input, or
                    // while a purchase is in flight, so the selected item cannot change under a
                    // pending purchase.
                    if (hovered && clickPending && !ui.IsInputCaptured() && !isLocked && purchasingItemId == 0L) {
                        this.SelectCatalogEntry(entry);
                        clickPending = false;
                    }
                }
            }
            ui.EndClip(previousClip);
            // The scrollbar appears only when content is taller than the grid by more than half a
            // pixel.
            float maxScroll = System.MathF.Max(0f, (float)(contentHeight - gridArea.Height));
            if (maxScroll > 0.5f) {
                int barWidth = ui.Sc(3f);
                Microsoft.Xna.Framework.Rectangle track = new Microsoft.Xna.Framework.Rectangle(gridArea.Right - ui.Sc(5f), gridArea.Y + ui.Sc(6f), barWidth, gridArea.Height - ui.Sc(12f));
                ui.RoundRect(track, UiRenderer.Premul(255, 255, 255, 26), barWidth);
                // Thumb length is the visible fraction of the content, at least ui.Sc(20); with
                // content 300, grid 168 and track 156 it is 156 * 0.56 ≈ 87.
                int thumbHeight = System.Math.Max(ui.Sc(20f), (int)(track.Height * (gridArea.Height / System.MathF.Max((float)contentHeight, (float)gridArea.Height))));
                // Thumb travel is proportional to scrollOffset8 over maxScroll, so scrolled fully
                // down the thumb sits at the bottom of the track.
                int thumbY = track.Y + (int)((track.Height - thumbHeight) * (scrollOffset8 / maxScroll));
                ui.RoundRect(new Microsoft.Xna.Framework.Rectangle(track.X, thumbY, track.Width, thumbHeight), UiRenderer.Cyan(118), barWidth);
            }
            // Side layout places the detail box right of the grid at the grid's top; otherwise it
            // sits under the grid at grid width.
            Microsoft.Xna.Framework.Rectangle details = sideLayout ? new Microsoft.Xna.Framework.Rectangle(gridX + gridWidth + ui.Sc(10f), gridY, sideDetailWidth, detailHeight) : new Microsoft.Xna.Framework.Rectangle(gridX, gridY + gridHeight + ui.Sc(10f), gridWidth, detailHeight);
            ui.RoundRect(details, UiRenderer.Steel(62), ui.Sc(8f));
            ui.RoundGradient(new Microsoft.Xna.Framework.Rectangle(details.X + ui.Sc(1f), details.Y + ui.Sc(1f), details.Width - ui.Sc(2f), details.Height - ui.Sc(2f)), UiRenderer.Premul(13, 18, 32, 150), UiRenderer.Premul(7, 10, 20, 142), ui.Sc(7f), (byte)4);
            if (selected != null) {
                ui.DrawText(selected.iconName, new Vector2((float)(details.X + ui.Sc(12f)), (float)(details.Y + ui.Sc(10f))), 16f, Color.White);
                // A positive sellPrice means the item is priced in diamonds; otherwise buyPrice in
                // BN is shown, with an extra FormatMoney suffix only for the "ko" language.
                bool paidWithDiamonds = selected.sellPrice > 0L;
                string priceText;
                if (paidWithDiamonds) {
                    priceText = FormatLocalized("가격: {0:#,##0} 다이아", new object[] {
                        selected.sellPrice
                    });
                } else {
                    string basePrice = FormatLocalized("가격: {0:#,##0} BN", new object[] {
                        selected.buyPrice
                    });
                    string priceSuffix = currentLanguage == "ko" ? $"({FormatMoney(selected.buyPrice)})" : "";
                    priceText = basePrice + (string.IsNullOrEmpty(priceSuffix) ? "" : (" " + priceSuffix));
                }
                // Price turns red when the matching balance (diamondBalance or Balance) cannot
                // cover it, else blue for diamonds or gold for BN.
                Microsoft.Xna.Framework.Color priceColor = ((paidWithDiamonds ? selected.sellPrice <= diamondBalance : selected.buyPrice <= Balance) ? paidWithDiamonds ? new Microsoft.Xna.Framework.Color(150, 220, 255) : new Microsoft.Xna.Framework.Color(255, 210, 120) : new Microsoft.Xna.Framework.Color(240, 120, 110));
                ui.DrawText(priceText, new Vector2((float)(details.X + ui.Sc(12f)), (float)(details.Y + ui.Sc(36f))), 13f, priceColor);
                // The same cooldownTicks value is shown under a stock label on page 0 and a
                // quantity label on other pages.
                if (pageIndex == 0) {
                    ui.DrawText(FormatLocalized("재고: {0:#,##0}", new object[] {
                        selected.cooldownTicks
                    }), new Vector2((float)(details.X + ui.Sc(12f)), (float)(details.Y + ui.Sc(56f))), 13f, new Microsoft.Xna.Framework.Color(185, 198, 214));
                } else {
                    ui.DrawText(FormatLocalized("수량: {0:#,##0}", new object[] {
                        selected.cooldownTicks
                    }), new Vector2((float)(details.X + ui.Sc(12f)), (float)(details.Y + ui.Sc(56f))), 13f, new Microsoft.Xna.Framework.Color(185, 198, 214));
                }
                string effects = FormatEffects(selected);
                if (effects.Length > 0) {
                    ui.DrawText(effects, new Vector2((float)(details.X + ui.Sc(12f)), (float)(details.Y + ui.Sc(76f))), 12f, new Microsoft.Xna.Framework.Color(160, 175, 195));
                }
                if (this.IsNotWearable(selected)) {
                    ui.DrawText(Localize("지금 캐릭터로는 착용할 수 없어요"), new Vector2((float)(details.X + ui.Sc(12f)), (float)(details.Y + ui.Sc(96f))), 12f, new Microsoft.Xna.Framework.Color(240, 150, 110));
                }
                if (selected.tags.Length != 0) {
                    // Tags start one line lower when the not-wearable warning occupies the line at
                    // offset 96, matching the extra height reserved in tagsHeight.
                    int lineY = details.Y + ui.Sc((float)(this.IsNotWearable(selected) ? 116 : 96));
                    ui.DrawText(Localize("[기능복 속성]"), new Vector2((float)(details.X + ui.Sc(12f)), (float)lineY), 12f, new Microsoft.Xna.Framework.Color(150, 220, 255));
                    foreach (string tag in selected.tags) {
                        lineY += ui.Sc(16f);
                        ui.DrawText(string.Concat("  ", tag), new Vector2((float)(details.X + ui.Sc(12f)), (float)lineY), 12f, new Microsoft.Xna.Framework.Color(150, 220, 255));
                    }
                }
            } else {
                ui.DrawTextCentered(Localize("아이템을 선택하세요"), details, 13f, new Microsoft.Xna.Framework.Color(145, 158, 174));
            }
            int buttonY = panel.Bottom - buttonHeight - ui.Sc(12f);
            // Close and buy split the width under the grid, or under grid plus details in side
            // layout, with a ui.Sc(10) gap between them.
            int buttonWidth = ((sideLayout ? details.Right - gridX : gridWidth) - ui.Sc(10f)) / 2;
            bool locked = isLocked;
            // Buying needs a selection with cooldownTicks above zero and an unlocked panel.
            bool canBuy = selected != null && selected.cooldownTicks > 0L && !locked;
            // The button is evaluated before the lock test, so it is always drawn; the lock only
            // blocks its effect.
            if (ui.Button(new Microsoft.Xna.Framework.Rectangle(gridX, buttonY, buttonWidth, buttonHeight), Localize("닫기"), 15f) && !locked) {
                ResetPreorderView();
            }
            Microsoft.Xna.Framework.Rectangle buyButton = new Microsoft.Xna.Framework.Rectangle(gridX + buttonWidth + ui.Sc(10f), buttonY, buttonWidth, buttonHeight);
            // Runs the hold-to-buy tracker every frame, even with nothing selected, so its press
            // state stays in step with the pointer.
            this.DrawPurchaseHoldProgress(buyButton, selected, canBuy);
            // Non-short-circuit & keeps PulseButton evaluated and drawn every frame; a tap then
            // buys one unit only when online with no purchase already running.
            if (ui.PulseButton(buyButton, Localize(IsPurchasing() ? "처리 중" : "구입"), 15f, 52001) & canBuy && IsOnline() && purchasingItemId == 0L && !IsPurchasing()) {
                this.TryPurchase(selected, 1, false, false);
            }
            if (hasPreview) {
                // The preview column sits right of whatever is rightmost: the detail box in side
                // layout, else the grid.
                int previewX = sideLayout ? details.Right + padding : gridX + gridWidth + padding;
                // Slot arrows appear only for body previews with two or more equipped slots; their
                // extra row takes ui.Sc(40) more from the preview height.
                bool showSlotArrows = !colorMode && equippedSlots.Count > 1;
                int controlsHeight = showSlotArrows ? ui.Sc(96f) : ui.Sc(56f);
                // Preview fills the panel height below the header, minus the bottom margin and the
                // control rows under it.
                int previewHeight = panelHeight - headerHeight - ui.Sc(12f) - controlsHeight;
                Microsoft.Xna.Framework.Rectangle previewArea = new Microsoft.Xna.Framework.Rectangle(previewX, gridY, previewWidth, previewHeight);
                // Draws the preview and handles clicks inside it before the buttons below are
                // evaluated.
                this.HandleSlotArrows(previewArea);
                int controlHeight = ui.Sc(34f);
                int controlY = previewArea.Bottom + ui.Sc(6f);
                int arrowWidth = ui.Sc(40f);
                int slotId = GetSelectedSlotId();
                if (pageIndex == 0) {
                    if (showSlotArrows) {
                        // Arrows cycle the highlighted slot backward and forward; see CycleSlot2
                        // for the wrap and the highlight timer.
                        if (ui.Button(new Microsoft.Xna.Framework.Rectangle(previewX, controlY, arrowWidth, controlHeight), "◀", 15f) && !locked) {
                            CycleSlot2(-1);
                        }
                        if (ui.Button(new Microsoft.Xna.Framework.Rectangle(previewX + previewWidth - arrowWidth, controlY, arrowWidth, controlHeight), "▶", 15f) && !locked) {
                            CycleSlot2(1);
                        }
                        controlY += controlHeight + ui.Sc(6f);
                    }
                }
                int halfWidth = (previewWidth - ui.Sc(6f)) / 2;
                if (pageIndex == 0) {
                    // In color mode the color button edits the single custom color; on a body
                    // preview it edits the highlighted slot, if any.
                    if (ui.Button(new Microsoft.Xna.Framework.Rectangle(previewX, controlY, halfWidth, controlHeight), Localize("색상"), 13f) && !locked) {
                        if (colorMode) {
                            OpenCustomColorPicker();
                        } else if (slotId >= 0) {
                            OpenSlotColorPicker(slotId);
                        }
                    }
                    // In color mode the second button restores the default color and offset (100,
                    // 100) and ends the draw for this frame; on a body preview it empties the
                    // highlighted slot.
                    if (ui.Button(new Microsoft.Xna.Framework.Rectangle(previewX + halfWidth + ui.Sc(6f), controlY, halfWidth, controlHeight), colorMode ? Localize("원래색") : Localize("삭제"), 13f) && !locked) {
                        if (colorMode) {
                            customColor = null;
                            colorOffset = new System.ValueTuple<int, int>(100, 100);
                            return;
                        }
                        // Emptying a slot sets its value to 0 and clears it, then stops the
                        // highlight blink.
                        if (slotId >= 0 && (object)shopModel != null) {
                            shopModel.SetSlot(slotId, 0);
                            shopModel.ClearSlot(slotId);
                            cycleDeadline = 0L;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Index into equippedSlots of the highlighted slot, or -1 when none are equipped;
        /// queuedOrders is clamped in place so a list that shrank cannot leave it out of range.
        /// </summary>
        private int GetSelectedSlotId() {
            if (equippedSlots.Count == 0) {
                return -1;
            }
            queuedOrders = System.Math.Clamp(queuedOrders, 0, equippedSlots.Count - 1);
            return equippedSlots[queuedOrders];
        }
        /// <summary>
        /// Moves the highlight through equippedSlots with wraparound and starts a highlight period.
        /// </summary>
        private void CycleSlot2(int step) {
            if (equippedSlots.Count == 0) {
                return;
            }
            // Adding Count before the modulo keeps a step of -1 from going negative: with 3 slots,
            // index 0 and step -1 give (0 - 1 + 3) % 3 = 2.
            queuedOrders = (queuedOrders + step + equippedSlots.Count) % equippedSlots.Count;
            // DrawPreviewPanel blinks the highlighted slot until this deadline, 1500 ms after the
            // press by the TickCount64 millisecond clock.
            cycleDeadline = Environment.TickCount64 + 1500L;
        }
        /// <summary>
        /// Opens the color picker for one body slot, seeding it with that slot's current color,
        /// offsets and value and handing the ColorWriter callbacks that write back into shopModel.
        /// </summary>
        private void OpenSlotColorPicker(int slotId) {
            MainGame.ColorWriter writer = new MainGame.ColorWriter {
                Owner = this
            };
            // Does nothing without a body model or while locked; the writer made above is then
            // simply dropped.
            if ((object)shopModel == null || isLocked) {
                return;
            }
            writer.SpriteId = slotId;
            writer.Board = shopModel;
            writer.PendingColor = writer.Board.GetColor(writer.SpriteId);
            writer.PendingOffset = writer.Board.GetOffsets(writer.SpriteId);
            writer.Priority = writer.Board.GetSlot(writer.SpriteId);
            System.ValueTuple<byte, byte, byte> color = writer.PendingColor ?? new System.ValueTuple<byte, byte, byte>(byte.MaxValue, byte.MaxValue, byte.MaxValue);
            // Packs the color as 0xRRGGBB, defaulting to white when the slot has none: (255, 128,
            // 0) becomes 0xFF8000.
            uint rgb = (uint)color.Item1 << 16 | (uint)color.Item2 << 8 | color.Item3;
            this.OpenColorPicker(Localize("부위 색상"), rgb, new System.Action<uint>(writer.WriteColor), new System.Action<uint>(writer.WriteColor), new System.Action(writer.Write), true, writer.PendingOffset);
        }
        /// <summary>
        /// A click anywhere inside a color-mode preview opens the custom color picker, under the
        /// same lock, purchase and input-capture conditions as the grid, and only on page 0.
        /// </summary>
        private void TryOpenColorEditor(Microsoft.Xna.Framework.Rectangle area) {
            if (!isLocked && purchasingItemId == 0L && pageIndex == 0 && UiRenderer.Contains(area, pointerPosition) && clickPending && !ui.IsInputCaptured()) {
                clickPending = false;
                OpenCustomColorPicker();
            }
        }
        /// <summary>
        /// Draws the color-mode preview fitted and centred in the area, returning false with a
        /// no-preview message when the scene yields no frames.
        /// </summary>
        private bool DrawItemPreview(Microsoft.Xna.Framework.Rectangle area) {
            int layerMask = 0;
            // Each active layer key sets one bit: keys 0 and 3 give 1 | 8 = 9.
            foreach (KeyValuePair<int, int> layer in activeLayers) {
                layerMask |= 1 << layer.Key;
            }
            // With no active layers all bits are set, so every layer is requested.
            if (layerMask == 0) {
                layerMask = -1;
            }
            // The packed color offset is 0 when left at the default, as PackColorOffset returns
            // for (100, 100).
            List<AtlasFrame> frames = activeScene.GetFrames(localeTag, (uint)preorderRank, customColor, cellSize, isPreorderFlagged, layerMask, PackColorOffset(colorOffset));
            if (frames == null || frames.Count == 0) {
                ui.DrawTextCentered(Localize("미리보기 없음"), area, 12f, new Microsoft.Xna.Framework.Color(150, 160, 180));
                return false;
            }
            // Bounding box of all frames in source units, used to centre and fit the whole image.
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            foreach (AtlasFrame frame in frames) {
                minX = System.Math.Min(minX, (float)frame.OriginX);
                minY = System.Math.Min(minY, (float)frame.OriginY);
                maxX = System.Math.Max(maxX, (float)(frame.OriginX + frame.ScaledWidth));
                maxY = System.Math.Max(maxY, (float)(frame.OriginY + frame.ScaledHeight));
            }
            float contentWidth = System.Math.Max(1f, maxX - minX);
            float contentHeight = System.Math.Max(1f, maxY - minY);
            int margin = ui.Sc(18f);
            // Fit scale is the smaller of the width and height ratios after the margin; content
            // size is at least 1 to keep the divisions finite.
            float scale = System.Math.Min((area.Width - margin) / contentWidth, (area.Height - margin) / contentHeight);
            // Caps the magnification at 2.4 times ui.Sc(100) / 100 so small items are not blown up
            // to fill large previews.
            scale = System.Math.Min(scale, 2.4f * (ui.Sc(100f) / 100f));
            // Places the content centre at the area centre: screen x = originX + frame x * scale.
            float originX = area.X + area.Width / 2f - (minX + contentWidth / 2f) * scale;
            float originY = area.Y + area.Height / 2f - (minY + contentHeight / 2f) * scale;
            Microsoft.Xna.Framework.Rectangle previousClip = ui.BeginClip(area);
            foreach (AtlasFrame frame in frames) {
                // Each frame keeps at least one pixel in each direction and is tinted by its own
                // opacity.
                spriteBatch.Draw(frame.Texture, new Microsoft.Xna.Framework.Rectangle((int)(originX + frame.OriginX * scale), (int)(originY + frame.OriginY * scale), System.Math.Max(1, (int)(frame.ScaledWidth * scale)), System.Math.Max(1, (int)(frame.ScaledHeight * scale))), frame.SourceRectangle, Color.White * frame.Opacity);
            }
            ui.EndClip(previousClip);
            return true;
        }
        /// <summary>
        /// Opens the single-color picker for the color-mode preview; ColorStateSaver keeps the
        /// starting color and offset for its Save and Restore callbacks.
        /// </summary>
        private void OpenCustomColorPicker() {
            MainGame.ColorStateSaver saver = new MainGame.ColorStateSaver {
                Owner = this
            };
            // Only valid in color mode and while unlocked.
            if (!colorMode || isLocked) {
                return;
            }
            saver.SavedColor = customColor;
            saver.SavedOffset = colorOffset;
            System.ValueTuple<byte, byte, byte> color = saver.SavedColor ?? new System.ValueTuple<byte, byte, byte>(byte.MaxValue, byte.MaxValue, byte.MaxValue);
            uint rgb = (uint)color.Item1 << 16 | (uint)color.Item2 << 8 | color.Item3;
            this.OpenColorPicker(Localize("가구 색상"), rgb, new System.Action<uint>(saver.Save), new System.Action<uint>(saver.Save), new System.Action(saver.Restore), true, saver.SavedOffset);
        }
        /// <summary>
        /// Packs a saturation/value pair into one int, with 0 meaning the default (100, 100): (120,
        /// 80) packs as 120 &lt;&lt; 8 | 80 = 30800.
        /// </summary>
        private static int PackColorOffset(System.ValueTuple<int, int> offset) {
            // Any pair other than the default is packed, including ones whose packed value might
            // coincide with others when a component exceeds 255; the clamps in ParsePreorderJson
            // keep parsed values within 0-200.
            if (offset.Item1 != 100 || offset.Item2 != 100) {
                return offset.Item1 << 8 | offset.Item2;
            }
            return 0;
        }
        /// <summary>
        /// Grid and list icons go through DrawPartSprite with the item's model name and
        /// maxDurability, and its durability flag choosing the alternate texture.
        /// </summary>
        private void DrawItemCard(Microsoft.Xna.Framework.Rectangle bounds, MainGame.ItemDetail item, bool dimmed) {
            this.DrawPartSprite(bounds, item.modelName, item.maxDurability, item.durability != 0, dimmed);
        }
        /// <summary>
        /// An item is wearable when its rarity is -1 or matches either equippedCharacterId or
        /// paletteState.StateKey(); any other value marks it not wearable.
        /// </summary>
        private bool IsNotWearable(MainGame.ItemDetail item) {
            return item.rarity != -1 && item.rarity != equippedCharacterId && !(item.rarity == paletteState.StateKey());
        }
        /// <summary>
        /// Draws a texture fitted and centred in bounds, dimmed to 35% when asked, or a rounded
        /// placeholder when no texture is found or camera is null.
        /// </summary>
        private void DrawPartSprite(Microsoft.Xna.Framework.Rectangle bounds, string partName, int partIndex, bool alternate, bool dimmed) {
            Texture2D texture = camera?.GetTexture(partName, partIndex, alternate);
            Color tint = dimmed ? (Color.White * 0.35f) : Color.White;
            if (texture != null) {
                float inset = ui.Sc(4f);
                float available = bounds.Width - inset * 2f;
                Microsoft.Xna.Framework.Point size = camera.GetSize(texture);
                // Fits inside bounds less a ui.Sc(4) inset on each side, keeping the aspect ratio.
                float scale = System.Math.Min(available / size.X, available / size.Y);
                if (scale > 3f) {
                    scale = 3f;
                }
                int width = (int)(size.X * scale);
                int height = (int)(size.Y * scale);
                spriteBatch.Draw(texture, new Microsoft.Xna.Framework.Rectangle(bounds.X + (bounds.Width - width) / 2, bounds.Y + (bounds.Height - height) / 2, width, height), tint);
                return;
            }
            int placeholderInset = ui.Sc(3f);
            ui.RoundRect(new Microsoft.Xna.Framework.Rectangle(bounds.X + placeholderInset, bounds.Y + placeholderInset, bounds.Width - placeholderInset * 2, bounds.Height - placeholderInset * 2), dimmed ? new Microsoft.Xna.Framework.Color(60, 70, 90) : new Microsoft.Xna.Framework.Color(120, 140, 180), ui.Sc(4f));
        }
        /// <summary>
        /// Draws the preview, then handles a click in it: color mode opens the custom picker, a
        /// body preview first tries to pick a slot under the pointer and otherwise steps the body
        /// pose.
        /// </summary>
        private void HandleSlotArrows(Microsoft.Xna.Framework.Rectangle area) {
            bool drawn = this.DrawPreviewPanel(area);
            if (colorMode) {
                if (drawn) {
                    this.TryOpenColorEditor(area);
                }
                return;
            }
            if (!drawn) {
                return;
            }
            if (!isLocked && purchasingItemId == 0L && UiRenderer.Contains(area, pointerPosition) && clickPending && !ui.IsInputCaptured()) {
                clickPending = false;
                // Slot picking is only done on page 0; other pages go straight to pose stepping.
                int slotId = pageIndex == 0 ? this.GetPreviewSlotAt(pointerPosition) : -1;
                // Only equipped, non-empty slots open a picker; the highlight moves to that slot
                // and its blink timer is cleared.
                if (slotId >= 0 && equippedSlots.Contains(slotId) && shopModel.GetSlot(slotId) != 0) {
                    queuedOrders = equippedSlots.IndexOf(slotId);
                    cycleDeadline = 0L;
                    OpenSlotColorPicker(slotId);
                    return;
                }
                // A click in the left half steps the pose backward, in the right half forward.
                this.StepBodyIndex((pointerPosition.X < area.X + area.Width / 2f) ? (-1) : 1);
            }
        }
        /// <summary>
        /// Moves bodyIndex through SlotOrder with wraparound.
        /// </summary>
        private void StepBodyIndex(int step) {
            int position = Array.IndexOf(SlotOrder, bodyIndex);
            // An unknown bodyIndex is treated as position 0, so the first step lands on a
            // neighbour of SlotOrder[0].
            if (position < 0) {
                position = 0;
            }
            bodyIndex = SlotOrder[(position + step + SlotOrder.Length) % SlotOrder.Length];
        }
        /// <summary>
        /// Draws the preview frame and, for a body model, the current pose; it returns true only
        /// when sprites were drawn, and records the transform that GetPreviewSlotAt uses for hit
        /// testing.
        /// </summary>
        private bool DrawPreviewPanel(Microsoft.Xna.Framework.Rectangle area) {
            ui.RoundRect(area, UiRenderer.Steel(70), ui.Sc(8f));
            ui.RoundGradient(new Microsoft.Xna.Framework.Rectangle(area.X + ui.Sc(1f), area.Y + ui.Sc(1f), area.Width - ui.Sc(2f), area.Height - ui.Sc(2f)), new Microsoft.Xna.Framework.Color(38, 22, 66, 200), new Microsoft.Xna.Framework.Color(12, 8, 28, 200), ui.Sc(7f), 8);
            // Cleared first so a failed draw leaves no stale transform for hit testing.
            hasResult = false;
            if (colorMode) {
                return this.DrawItemPreview(area);
            }
            if ((object)shopModel == null || currentStage == null || (object)frameTable == null) {
                ui.DrawTextCentered(Localize("미리보기 없음"), area, 12f, new Microsoft.Xna.Framework.Color(150, 160, 180));
                return false;
            }
            uint characterKey = (uint)characterId;
            bool alternateBody = useAlternateBody;
            // Falls back to body index 2, the value ClearPreorderState resets bodyIndex to, when
            // the chosen pose has no parts.
            uint[] motionFrames = frameTable.GetPartIds(characterKey, bodyIndex, alternateBody) ?? frameTable.GetPartIds(characterKey, 2, alternateBody);
            if (motionFrames == null || motionFrames.Length == 0) {
                return false;
            }
            // frameIndex wraps over the available frames, so it may grow without bound.
            uint frameId = motionFrames[frameIndex % motionFrames.Length];
            List<AtlasFrame> frames = currentStage.GetFrames(characterKey, frameId, true, -1);
            if (frames == null || frames.Count == 0) {
                return false;
            }
            Microsoft.Xna.Framework.Rectangle bounds = this.GetPreviewBounds(characterKey, frameId);
            if (bounds.Width <= 0 || bounds.Height <= 0) {
                return false;
            }
            // Body previews use a fixed magnification of 1.4 times ui.Sc(100) / 100, centred on
            // the cached bounds rather than fitted.
            float scale = 1.4f * (ui.Sc(100f) / 100f);
            float originX = area.X + area.Width / 2f - (bounds.X + bounds.Width / 2f) * scale;
            float originY = area.Y + area.Height / 2f - (bounds.Y + bounds.Height / 2f) * scale;
            long now = Environment.TickCount64;
            // A slot is highlighted only until cycleDeadline; after that the argument passed below
            // is -1.
            int highlightSlot = ((now < cycleDeadline) ? GetSelectedSlotId() : (-1));
            // Toggles every 150 ms: the highlight draws while the integer count of 150 ms periods
            // is even.
            bool blinkOn = highlightSlot >= 0 && now / 150L % 2L == 0L;
            // Saved for GetPreviewSlotAt, which rebuilds the frame rectangles with the same origin
            // and scale.
            previewOffsetX = originX;
            previewOffsetY = originY;
            previewScale2 = scale;
            previewPartId = frameId;
            hasResult = true;
            this.DrawPreviewSprites(area, frames, originX, originY, scale, blinkOn ? highlightSlot : -1, 1f);
            return true;
        }
        /// <summary>
        /// Draws all frames clipped to the area, then redraws the highlighted slot's frames
        /// additively so they brighten.
        /// </summary>
        private void DrawPreviewSprites(Microsoft.Xna.Framework.Rectangle area, List<AtlasFrame> frames, float originX, float originY, float scale, int highlightSlot, float opacity = 1f) {
            Microsoft.Xna.Framework.Rectangle previousClip = ui.BeginClip(area);
            List<System.ValueTuple<AtlasFrame, Microsoft.Xna.Framework.Rectangle>> highlighted = null;
            foreach (AtlasFrame frame in frames) {
                Microsoft.Xna.Framework.Rectangle target = new Microsoft.Xna.Framework.Rectangle((int)(originX + frame.OriginX * scale), (int)(originY + frame.OriginY * scale), System.Math.Max(1, (int)(frame.ScaledWidth * scale)), System.Math.Max(1, (int)(frame.ScaledHeight * scale)));
                spriteBatch.Draw(frame.Texture, target, frame.SourceRectangle, Color.White * (frame.Opacity * opacity));
                // A frame belongs to the highlighted slot when its DelayMs equals the slot id;
                // mirrored frames are left out, as in HitTestFrames.
                if (highlightSlot >= 0 && !frame.IsMirrored && frame.DelayMs == highlightSlot) {
                    if (highlighted == null) {
                        highlighted = new List<System.ValueTuple<AtlasFrame, Microsoft.Xna.Framework.Rectangle>>();
                    }
                    highlighted.Add(new System.ValueTuple<AtlasFrame, Microsoft.Xna.Framework.Rectangle>(frame, target));
                }
            }
            if (highlighted != null) {
                // The batch is ended and restarted because its blend state is fixed per Begin; the
                // additive pass needs its own batch with the same scissorState.
                spriteBatch.End();
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, null, null, scissorState, null);
                foreach (System.ValueTuple<AtlasFrame, Microsoft.Xna.Framework.Rectangle> entry in highlighted) {
                    AtlasFrame frame = entry.Item1;
                    Microsoft.Xna.Framework.Rectangle target = entry.Item2;
                    spriteBatch.Draw(frame.Texture, target, frame.SourceRectangle, Color.White);
                    // Two additive passes, full and 70%, add up to a strong glow.
                    spriteBatch.Draw(frame.Texture, target, frame.SourceRectangle, Color.White * 0.7f);
                }
                spriteBatch.End();
                // Restarts with a null blend state, which SpriteBatch takes as its default alpha
                // blending, so later UI draws continue normally.
                spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, scissorState, null);
            }
            ui.EndClip(previousClip);
        }
        /// <summary>
        /// Hit-tests the frames of the last drawn preview frame with its saved transform; -1 when
        /// the last draw did not complete.
        /// </summary>
        private int GetPreviewSlotAt(Vector2 point) {
            return hasResult ? HitTestFrames(currentStage.GetFrames((uint)characterId, previewPartId, true, -1), point, previewOffsetX, previewOffsetY, previewScale2) : -1;
        }
        // The top-most unmirrored frame under the point names the slot (its DelayMs), as in DrawPreviewSprites.
        private static int HitTestFrames(List<AtlasFrame> frames, Vector2 point, float originX, float originY, float scale) {
            for (int i = (frames?.Count ?? 0) - 1; i >= 0; i--) {
                AtlasFrame frame = frames[i];
                if (!frame.IsMirrored && new Microsoft.Xna.Framework.Rectangle((int)(originX + frame.OriginX * scale), (int)(originY + frame.OriginY * scale), System.Math.Max(1, (int)(frame.ScaledWidth * scale)), System.Math.Max(1, (int)(frame.ScaledHeight * scale))).Contains(point)) {
                    return frame.DelayMs;
                }
            }
            return -1;
        }
        // Union of the sprites at their origins, in unscaled preview units.
        private static Microsoft.Xna.Framework.Rectangle ComputeFrameBounds(List<MapData.Sprite> sprites) {
            Microsoft.Xna.Framework.Rectangle bounds = Microsoft.Xna.Framework.Rectangle.Empty;
            foreach (MapData.Sprite sprite in sprites ?? new List<MapData.Sprite>()) {
                Microsoft.Xna.Framework.Rectangle part = new Microsoft.Xna.Framework.Rectangle(sprite.OriginX, sprite.OriginY, sprite.ScaledWidth(), sprite.ScaledHeight());
                bounds = bounds.IsEmpty ? part : Microsoft.Xna.Framework.Rectangle.Union(bounds, part);
            }
            return bounds;
        }
        /// <summary>
        /// Returns the union of the rendered sprites for a frame, cached by frame id and model
        /// revision so edits to shopModel produce fresh bounds.
        /// </summary>
        private Microsoft.Xna.Framework.Rectangle GetPreviewBounds(uint characterKey, uint frameId) {
            if ((object)shopModel == null || (object)frameTable == null) {
                return Microsoft.Xna.Framework.Rectangle.Empty;
            }
            System.ValueTuple<uint, int> cacheKey = new System.ValueTuple<uint, int>(frameId, shopModel.GetRevision());
            Microsoft.Xna.Framework.Rectangle cached;
            if (boundsCache.TryGetValue(cacheKey, out cached)) {
                return cached;
            }
            // The cache is emptied wholesale once it reaches 64 entries, keeping its size bounded.
            if (boundsCache.Count >= 64) {
                boundsCache.Clear();
            }
            Microsoft.Xna.Framework.Rectangle bounds = ComputeFrameBounds(frameTable.RenderFrames(characterKey, frameId, useAlternateBody, shopModel, false));
            boundsCache[cacheKey] = bounds;
            return bounds;
        }
        /// <summary>
        /// Hold-to-buy is only allowed on page 0 and for items whose iconName does not contain the
        /// given substring.
        /// </summary>
        private bool CanBuyItem(MainGame.ItemDetail item) {
            return pageIndex == 0 && !item.iconName.Contains("복권", StringComparison.Ordinal);
        }
        /// <summary>
        /// Largest quantity the player could buy: at most 100, at most cooldownTicks, and at most
        /// what the balance of the price's currency covers.
        /// </summary>
        private int GetMaxPurchaseCount(MainGame.ItemDetail item) {
            // Example: cooldownTicks 250, sellPrice 30 and diamondBalance 100 give min(100, 250) =
            // 100, then min(100, 100 / 30) = 3.
            long count = System.Math.Min(100L, item.cooldownTicks);
            if (item.sellPrice > 0L) {
                count = System.Math.Min(count, diamondBalance / item.sellPrice);
            } else if (item.buyPrice > 0L) {
                count = System.Math.Min(count, Balance / item.buyPrice);
            }
            return (int)System.Math.Max(0L, count);
        }
        /// <summary>
        /// Tracks a press held on the buy button across frames and draws its progress bar; after
        /// the full hold it starts a purchase.
        /// </summary>
        private void DrawPurchaseHoldProgress(Microsoft.Xna.Framework.Rectangle button, MainGame.ItemDetail item, bool enabled) {
            bool pressed = pointerDown;
            bool inside = UiRenderer.Contains(button, pointerPosition);
            bool allowed = enabled && IsOnline() && item != null && this.CanBuyItem(item) && purchasingItemId == 0L;
            // A new press starts a hold only if it lands inside the button while buying is
            // allowed; the start time is taken on that frame.
            if (pressed && !wasPointerDown2) {
                holdActive = inside & allowed;
                holdStartTime = elapsedTime;
            }
            wasPointerDown2 = pressed;
            if (!holdActive) {
                return;
            }
            // Leaving the button, releasing, or losing the right to buy cancels the hold, so no
            // partial progress carries over.
            if (!pressed || !inside || !allowed) {
                holdActive = false;
                return;
            }
            // Progress reaches 1 when elapsedTime has advanced 0.5 since the press; 0.25 gives 0.5
            // and a half-filled bar.
            float progress = (elapsedTime - holdStartTime) / 0.5f;
            // Input flags are reset after starting, so the release of this press does not also
            // count as a tap.
            if (progress >= 1f) {
                holdActive = false;
                this.BeginPurchase(item);
                ResetInputFlags();
                return;
            }
            int barHeight = System.Math.Max(2, ui.Sc(3f));
            ui.RoundRect(new Microsoft.Xna.Framework.Rectangle(button.X + ui.Sc(8f), button.Bottom - barHeight - ui.Sc(4f), (int)((button.Width - ui.Sc(16f)) * System.Math.Clamp(progress, 0f, 1f)), barHeight), UiRenderer.Cyan(210), barHeight);
        }
        /// <summary>
        /// Enters the purchase flow for an item, refusing when one is already running or when not
        /// even one unit is affordable or in stock.
        /// </summary>
        private void BeginPurchase(MainGame.ItemDetail item) {
            if (IsPurchasing()) {
                return;
            }
            if (this.GetMaxPurchaseCount(item) < 1) {
                return;
            }
            // Setting purchasingItemId is what the grid, preview and buy button check to block
            // further selection and buying.
            purchasingItemId = item.itemId;
            messageKind = 1;
            nameInput = "";
            isQuantityOpen = false;
            confirmVisible = false;
            pendingSubmit = true;
        }
        /// <summary>
        /// Clears every purchase flag set by BeginPurchase or the hold tracker and closes any
        /// active input session.
        /// </summary>
        private void ResetPurchaseState() {
            purchasingItemId = 0L;
            holdActive = false;
            confirmVisible = false;
            isQuantityOpen = false;
            nameInput = "";
            ActiveSession?.Close();
        }

        /// <summary>
        /// Linear search of the catalog for the item in purchase; null when none is in purchase or
        /// the item left the catalog.
        /// </summary>
        private MainGame.ItemDetail FindPurchasingItem() {
            if (purchasingItemId == 0L) {
                return null;
            }
            foreach (MainGame.ItemDetail entry in catalogEntries) {
                if (entry.itemId == purchasingItemId) {
                    return entry;
                }
            }
            return null;
        }

	// 선택된 품목 항목 객체.
	private RecordData FindSelectedListing()
	{
		if (selectedItemId3 == 0L)
		{
			return null;
		}
		foreach (RecordData listing in listings)
		{
			if (listing.id5 == selectedItemId3)
			{
				return listing;
			}
		}
		return null;
	}

	/// <summary>
	/// Leaves the admin panel's editing state: the mode is moved off LowerG, the add dialog closes,
	/// and any field edit is dropped without sending its text.
	/// </summary>
	private void CancelEdit()
	{
		if (currentMode == InputState.LowerG)
		{
			currentMode = InputState.UpperA;
		}
		isAddPanelOpen = false;
		// Focus and the input session are only closed when a field edit was actually pending.
		if (PendingAction != 0)
		{
			PendingAction = 0;
			if (isInputFocused)
			{
				isInputFocused = false;
				ActiveSession?.Close();
			}
		}
	}

	// Ends the active field edit: a dialog field (11-13) keeps the typed text, a listing field
	// (1-5) sends its parsed value for the selected listing.
	private void SubmitPendingAction()
	{
		int field = PendingAction;
		PendingAction = 0;
		if (isInputFocused)
		{
			isInputFocused = false;
			ActiveSession?.Close();
		}
		if (field >= 11)
		{
			if (field == 11) addItemDefId = AmountText; else if (field == 12) addPrice = AmountText; else addDays = AmountText;
			return;
		}
		RecordData listing = FindSelectedListing();
		if (listing != null && long.TryParse(AmountText, out var value) && IsOnline())
		{
			gameSession.UpdateShopListing(inviteCode, listing.id5, field, value);
		}
	}

	/// <summary>
	/// Starts editing field number step: PendingAction names the field, and AmountText starts with
	/// the current value, empty for zero or less.
	/// </summary>
	private void BeginEdit(int step, long currentValue)
	{
		ResetInputFlags();
		if (notesRequested)
		{
			ClearInput();
		}
		PendingAction = step;
		isInputFocused = true;
		AmountText = ((currentValue > 0) ? currentValue.ToString() : "");
		ActiveSession?.Close();
	}

	/// <summary>
	/// Draws the listing admin panel: a scrollable list of listings, a detail box with five
	/// editable number fields for the selected one, close and add buttons, and on mobile an
	/// on-screen keypad.
	/// </summary>
	private void DrawShopAdmin(Viewport viewport)
	{
		// A field number left over after focus was lost elsewhere is dropped, so no stale field
		// stays marked active.
		if (PendingAction != 0 && !isInputFocused)
		{
			PendingAction = 0;
		}
		// Selection is cleared when its listing is no longer in the list.
		if (selectedItemId3 != 0L && FindSelectedListing() == null)
		{
			selectedItemId3 = 0L;
		}
		int padding = ui.A(14f);
		int spacing = ui.A(8f);
		int panelWidth = Math.Min(ui.A(380f), viewport.Width - ui.A(16f));
		int rowHeight = ui.A(40f);
		int count = listings.Count;
		int headerHeight = ui.A(40f);
		int detailHeight = ui.A(104f);
		int buttonHeight = ui.A(40f);
		// The list shows between 3 and 6 rows: 2 listings still reserve 3 rows, 10 show 6 and
		// scroll.
		int listHeight = Math.Clamp(count, 3, 6) * rowHeight;
		int panelHeight = headerHeight + listHeight + spacing + detailHeight + spacing + buttonHeight + ui.A(12f);
		// When the panel would not fit, only the list shrinks; the detail box and buttons keep
		// their heights.
		if (panelHeight > viewport.Height - ui.A(24f))
		{
			panelHeight = viewport.Height - ui.A(24f);
			listHeight = panelHeight - (headerHeight + spacing + detailHeight + spacing + buttonHeight + ui.A(12f));
		}
		Vector2 offset = GetPanelOffset("shopAdmin", panelWidth, panelHeight, viewport, 12);
		Rectangle panel = new Rectangle((viewport.Width - panelWidth) / 2 + (int)offset.X, (viewport.Height - panelHeight) / 2 + (int)offset.Y, panelWidth, panelHeight);
		int left = panel.X + padding;
		int contentWidth = panelWidth - padding * 2;
		bool portrait = viewport.Height >= viewport.Width;
		// The keypad rectangle exists only on mobile while a field is focused; otherwise it is
		// empty and the keypad-containment checks below never match.
		Rectangle numpad = ((IsMobilePlatform() && isInputFocused && PendingAction != 0) ? ComputeTradePanel(viewport, (int)GetSafeTop(portrait), (int)GetSafeRight(portrait), (int)GetSafeLeft(portrait), true) : Rectangle.Empty);
		bool dialogOpen = isAddPanelOpen;
		if (dialogOpen)
		{
			ui.BlockInputUnder(panel);
		}
		Rectangle detail = new Rectangle(left, panel.Y + headerHeight + listHeight + spacing, contentWidth, detailHeight);
		Rectangle[] fields = new Rectangle[5];
		int fieldWidth = (contentWidth - ui.A(6f) * 4) / 5;
		int fieldY = detail.Y + ui.A(28f) + ui.A(16f);
		for (int k = 0; k < 5; k++)
		{
			fields[k] = new Rectangle(detail.X + k * (fieldWidth + ui.A(6f)), fieldY, fieldWidth, ui.A(28f));
		}
		int field = PendingAction;
		// Clicking anywhere but the active field or the keypad commits the edit, before any list
		// or button handling in this frame sees the click.
		if (field >= 1 && field <= 5 && clickPending && !UiRenderer.Contains(fields[PendingAction - 1], pointerPosition) && !UiRenderer.Contains(numpad, pointerPosition))
		{
			SubmitPendingAction();
			clickPending = false;
		}
		ui.DrawDefaultPanel(panel);
		TryDragPanel("shopAdmin", 66, new Rectangle(panel.X, panel.Y, panelWidth, headerHeight));
		ui.DrawTextCentered(LocalizeFormat("상점 관리 — {0}", new object[] { roomTitle }), new Rectangle(panel.X, panel.Y + ui.A(10f), panelWidth, ui.A(26f)), 16f, UiRenderer.TextLight);
		Rectangle list = new Rectangle(left, panel.Y + headerHeight, contentWidth, listHeight);
		int contentHeight = Math.Max(1, count * rowHeight);
		// While the add dialog is open the list does not scroll and rows are not hovered, so the
		// dialog's clicks do not reach them.
		if (!dialogOpen)
		{
			ui.ScrollArea(66000, list, (float)contentHeight, ref listingScroll);
		}
		Rectangle clip = ui.BeginClip(list);
		bool listHovered = !dialogOpen && UiRenderer.Contains(list, pointerPosition);
		for (int i = 0; i < count; i++)
		{
			RecordData listing = listings[i];
			Rectangle row = new Rectangle(list.X, list.Y + i * rowHeight - (int)listingScroll, contentWidth, rowHeight - ui.A(3f));
			if (row.Bottom >= list.Y && row.Y <= list.Bottom)
			{
				bool selected = listing.id5 == selectedItemId3;
				bool hovered = listHovered && UiRenderer.Contains(row, pointerPosition);
				ui.RoundRect(row, selected ? UiRenderer.Cyan(150) : (hovered ? UiRenderer.Steel(110) : UiRenderer.Steel(64)), ui.A(6f));
				ui.RoundGradient(new Rectangle(row.X + ui.A(1f), row.Y + ui.A(1f), row.Width - ui.A(2f), row.Height - ui.A(2f)), UiRenderer.CardFill(selected | hovered), UiRenderer.SlotBottomColor(selected | hovered), ui.A(5f), (byte)((selected | hovered) ? 12 : 4));
				Rectangle icon = new Rectangle(row.X + ui.A(4f), row.Y + ui.A(2f), row.Height - ui.A(4f), row.Height - ui.A(4f));
				// Listings with expiresTicks of zero or less are drawn dimmed.
				DrawPartSprite(icon, listing.note, listing.rank, listing.count != 0, listing.expiresTicks <= 0L);
				ui.DrawText(listing.label, new Vector2(icon.Right + ui.A(8f), row.Y + ui.A(6f)), 12f, Color.White);
				ui.DrawText((string)$"def {listing.level}", new Vector2(icon.Right + ui.A(8f), row.Y + ui.A(22f)), 9f, new Color(150, 162, 178));
				ui.DrawText((string)$"{listing.createdTicks:N0} BN", new Vector2(row.Right - ui.A(150f), row.Y + ui.A(6f)), 11f, new Color(255, 214, 90));
				ui.DrawText(LocalizeFormat("P {0:N0}   재고 {1:N0}   #{2}", new object[] { listing.updatedTicks, listing.expiresTicks, listing.slot }), new Vector2(row.Right - ui.A(150f), row.Y + ui.A(22f)), 9f, new Color(170, 182, 198));
				// Row selection is ignored during a drag so scrolling the list does not select
				// rows.
				if (hovered && clickPending && !ui.IsDragging)
				{
					selectedItemId3 = listing.id5;
					clickPending = false;
				}
			}
		}
		if (count == 0)
		{
			ui.DrawTextCentered(Localize("판매 품목 없음 — [품목 추가]로 시작"), list, 12f, new Color(150, 162, 178));
		}
		ui.EndClip(clip);
		float maxScroll = MathF.Max(0f, contentHeight - list.Height);
		if (maxScroll > 0.5f)
		{
			int barWidth = ui.A(3f);
			Rectangle track = new Rectangle(list.Right - ui.A(5f), list.Y + ui.A(6f), barWidth, list.Height - ui.A(12f));
			ui.RoundRect(track, UiRenderer.Premul(255, 255, 255, 26), barWidth);
			int thumbHeight = Math.Max(ui.A(20f), (int)((float)track.Height * (list.Height / MathF.Max(contentHeight, list.Height))));
			int thumbY = track.Y + (int)((float)(track.Height - thumbHeight) * (listingScroll / maxScroll));
			ui.RoundRect(new Rectangle(track.X, thumbY, track.Width, thumbHeight), UiRenderer.Cyan(118), barWidth);
		}
		ui.RoundRect(detail, UiRenderer.Steel(62), ui.A(8f));
		ui.RoundGradient(new Rectangle(detail.X + ui.A(1f), detail.Y + ui.A(1f), detail.Width - ui.A(2f), detail.Height - ui.A(2f)), UiRenderer.Premul(13, 18, 32, 150), UiRenderer.Premul(7, 10, 20, 142), ui.A(7f), (byte)4);
		RecordData current = FindSelectedListing();
		if (current == null)
		{
			ui.DrawTextCentered(Localize("품목을 선택하세요"), detail, 12f, new Color(145, 158, 174));
		}
		else
		{
			ui.DrawText(current.label, new Vector2(detail.X + ui.A(10f), detail.Y + ui.A(8f)), 13f, Color.White);
			Rectangle deleteButton = new Rectangle(detail.Right - ui.A(66f), detail.Y + ui.A(6f), ui.A(58f), ui.A(24f));
			if (ui.TextButton(deleteButton, Localize("삭제"), 12f) && !dialogOpen && IsOnline())
			{
				gameSession.RemoveShopListing(inviteCode, current.id5);
			}
			// The five labels line up with the values below and with field numbers 1-5 sent by
			// SubmitPendingAction.
			string[] labels = new string[5]
			{
				Localize("가격"),
				Localize("다이아"),
				Localize("재고"),
				Localize("순서"),
				Localize("기간(일)")
			};
			long[] values = new long[5] { current.createdTicks, current.updatedTicks, current.expiresTicks, current.slot, current.flags };
			for (int l = 1; l <= 5; l++)
			{
				Rectangle box = fields[l - 1];
				bool active = PendingAction == l;
				ui.DrawText(labels[l - 1], new Vector2(box.X + ui.A(2f), box.Y - ui.A(14f)), 10f, new Color(170, 182, 198));
				ui.RoundRect(box, active ? UiRenderer.Cyan(165) : UiRenderer.Steel(90), ui.A(6f));
				ui.RoundGradient(new Rectangle(box.X + ui.A(1f), box.Y + ui.A(1f), box.Width - ui.A(2f), box.Height - ui.A(2f)), UiRenderer.Premul(20, 44, 48, 178), UiRenderer.Premul(8, 18, 25, 168), ui.A(5f), (byte)28);
				string text;
				if (active)
				{
					long result;
					// The active field shows the typed number with thousands separators and a bar
					// as caret; text that does not parse shows just the bar.
					string formatted = ((long.TryParse(AmountText, out result) && AmountText.Length > 0) ? result.ToString("N0") : "");
					text = formatted + "|";
				}
				else
				{
					text = values[l - 1].ToString("N0");
				}
				ui.DrawText(text, new Vector2(box.X + ui.A(8f), box.Y + ui.A(7f)), 12f, active ? new Color(255, 214, 90) : Color.White);
				// Clicking an inactive field starts editing it with its current value; a click on
				// the active one is left to the keypad.
				if (!dialogOpen && !active && clickPending && UiRenderer.Contains(box, pointerPosition) && !ui.IsDragging)
				{
					clickPending = false;
					BeginEdit(l, values[l - 1]);
				}
			}
		}
		int buttonY = panel.Bottom - buttonHeight - ui.A(12f);
		int buttonWidth = (contentWidth - ui.A(10f)) / 2;
		// Closing only cancels editing state through CancelEdit; it is ignored while the add
		// dialog is open.
		if (ui.TextButton(new Rectangle(left, buttonY, buttonWidth, buttonHeight), Localize("닫기"), 15f) && !dialogOpen)
		{
			CancelEdit();
		}
		if (ui.TextButton(new Rectangle(left + buttonWidth + ui.A(10f), buttonY, buttonWidth, buttonHeight), Localize("품목 추가"), 14f) && !dialogOpen)
		{
			isAddPanelOpen = true;
			addItemDefId = "";
			addPrice = "";
			addDays = "1";
			clickPending = false;
		}
		// Input blocked under the panel when the dialog opened is restored before the dialog
		// draws, so the dialog still receives input.
		ui.RestoreInput();
		if (isAddPanelOpen)
		{
			DrawAddItemDialog(viewport, panel, numpad);
		}
		if (!numpad.IsEmpty)
		{
			DrawKeypad(numpad, true);
		}
	}

	/// <summary>
	/// Draws the add-listing dialog over the dimmed screen; its three fields use field numbers
	/// 11-13 and send a new listing on add.
	/// </summary>
	private void DrawAddItemDialog(Viewport viewport, Rectangle parent, Rectangle numpad)
	{
		ui.DimScreen(viewport, (byte)130);
		int width = Math.Min(ui.A(260f), parent.Width - ui.A(20f));
		int height = ui.A(196f);
		Rectangle dialog = new Rectangle(parent.X + (parent.Width - width) / 2, parent.Y + (parent.Height - height) / 2, width, height);
		// On mobile the dialog moves up to sit above the keypad, but never above ui.A(8) from the
		// top.
		if (!numpad.IsEmpty && dialog.Bottom > numpad.Y)
		{
			dialog.Y = Math.Max(ui.A(8f), numpad.Y - height - ui.A(8f));
		}
		string[] labels = new string[3]
		{
			Localize("아이템 def_id"),
			Localize("가격 (BN)"),
			Localize("재고")
		};
		Rectangle[] boxes = new Rectangle[3];
		for (int i = 0; i < 3; i++)
		{
			boxes[i] = new Rectangle(dialog.X + ui.A(112f), dialog.Y + ui.A(34f) + i * ui.A(34f), width - ui.A(126f), ui.A(28f));
		}
		// A click outside both the dialog and the keypad commits an active dialog field, or closes
		// the dialog when no dialog field is active.
		if (clickPending && !UiRenderer.Contains(dialog, pointerPosition) && !UiRenderer.Contains(numpad, pointerPosition))
		{
			if (PendingAction >= 11)
			{
				SubmitPendingAction();
			}
			else
			{
				isAddPanelOpen = false;
			}
			clickPending = false;
		}
		ui.DrawDefaultPanel(dialog);
		ui.DrawTextCentered(Localize("품목 추가"), new Rectangle(dialog.X, dialog.Y + ui.A(8f), width, ui.A(20f)), 14f, UiRenderer.TextLight);
		string[] values = new string[3] { addItemDefId, addPrice, addDays };
		for (int j = 0; j < 3; j++)
		{
			int fieldIndex = 11 + j;
			Rectangle box = boxes[j];
			bool active = PendingAction == fieldIndex;
			ui.DrawText(labels[j], new Vector2(dialog.X + ui.A(12f), box.Y + ui.A(7f)), 11f, new Color(185, 198, 214));
			ui.RoundRect(box, active ? UiRenderer.Cyan(165) : UiRenderer.Steel(90), ui.A(6f));
			ui.RoundGradient(new Rectangle(box.X + ui.A(1f), box.Y + ui.A(1f), box.Width - ui.A(2f), box.Height - ui.A(2f)), UiRenderer.Premul(20, 44, 48, 178), UiRenderer.Premul(8, 18, 25, 168), ui.A(5f), (byte)28);
			string text = (active ? (AmountText + "|") : values[j]);
			ui.DrawText(text, new Vector2(box.X + ui.A(8f), box.Y + ui.A(7f)), 12f, active ? new Color(255, 214, 90) : Color.White);
			// Switching to another box commits the current field first, so its text is saved
			// before AmountText is reused.
			if (!active && clickPending && UiRenderer.Contains(box, pointerPosition) && !ui.IsDragging)
			{
				if (PendingAction != 0)
				{
					SubmitPendingAction();
				}
				clickPending = false;
				long result;
				// The stored text is parsed as a seed; text that does not parse gives 0, and
				// BeginEdit then starts the field empty.
				long.TryParse(values[j], out result);
				BeginEdit(fieldIndex, result);
			}
		}
		int buttonHeight = ui.A(32f);
		int buttonWidth = (width - ui.A(24f) - ui.A(8f)) / 2;
		int y = dialog.Bottom - buttonHeight - ui.A(10f);
		if (ui.TextButton(new Rectangle(dialog.X + ui.A(12f), y, buttonWidth, buttonHeight), Localize("취소"), 13f))
		{
			if (PendingAction >= 11)
			{
				PendingAction = 0;
				isInputFocused = false;
				ActiveSession?.Close();
			}
			isAddPanelOpen = false;
			return;
		}
		if (ui.TextButton(new Rectangle(dialog.X + ui.A(12f) + buttonWidth + ui.A(8f), y, buttonWidth, buttonHeight), Localize("추가"), 13f))
		{
			if (PendingAction >= 11)
			{
				SubmitPendingAction();
			}
			// A pending field is committed first so the def_id just typed is counted; a def_id
			// that is not a positive integer only shows a notice.
			if (!int.TryParse(addItemDefId, out var defId) || defId <= 0)
			{
				ShowNotification(Localize("추가할 아이템의 def_id를 입력해주세요"), (string)null);
				return;
			}
			if (IsOnline())
			{
				// Parse failures for price or stock fall back to 0; the third field's text in
				// addDays is sent as the stock argument.
				int.TryParse(addPrice, out var price);
				long.TryParse(addDays, out var stock);
				gameSession.AddShopListing(inviteCode, defId, price, stock);
			}
		}
	}

	/// <summary>
	/// Builds one line of effect labels for the non-zero stats of an item, two spaces between
	/// parts; TrimEnd drops the trailing spaces.
	/// </summary>
	private static string FormatEffects(ItemDetail item)
	{
		StringBuilder stringBuilder = new StringBuilder();
		if (item.weightGrams > 0)
		{
			stringBuilder.Append(LocalizeFormat("기간 {0}일  ", new object[] { item.weightGrams }));
		}
		if (item.maxLevel != 0)
		{
			stringBuilder.Append(LocalizeFormat("체력 {0:#,##0}  ", new object[] { item.maxLevel }));
		}
		if (item.slotIndex != 0)
		{
			stringBuilder.Append(LocalizeFormat("경험치 {0:#,##0}  ", new object[] { item.slotIndex }));
		}
		if (item.socketCount != 0)
		{
			stringBuilder.Append(LocalizeFormat("획득BN {0:#,##0}  ", new object[] { item.socketCount }));
		}
		if (item.enchantLevel != 0)
		{
			stringBuilder.Append(LocalizeFormat("횟수 {0:#,##0}", new object[] { item.enchantLevel })).Append("  ");
		}
		if (item.damage != 0)
		{
			stringBuilder.Append(LocalizeFormat("연료: {0:#,##0}", new object[] { item.damage })).Append("  ");
		}
		if (item.magicPower != 0)
		{
			// The durability part is shown whenever magicPower is non-zero, printing defense over
			// magicPower.
			stringBuilder.Append(LocalizeFormat("내구도: {0:#,##0}/{1:#,##0}", new object[] { item.defense, item.magicPower }));
		}
		return stringBuilder.ToString().TrimEnd();
	}

	/// <summary>
	/// Linear search of the catalog for the selected item; null when nothing is selected or the
	/// entry is gone.
	/// </summary>
	private ItemDetail FindCatalogEntry()
	{
		if (selectedCatalogId == 0L)
		{
			return null;
		}
		foreach (ItemDetail entry in catalogEntries)
		{
			if (entry.itemId == selectedCatalogId)
			{
				return entry;
			}
		}
		return null;
	}

	/// <summary>
	/// Closing the shop: cancels any purchase in progress, returns to page 0 and drops all preview
	/// state.
	/// </summary>
	private void ResetPreorderView()
	{
		currentMode = InputState.UpperA;
		if (purchasingItemId != 0L)
		{
			ResetPurchaseState();
		}
		pageIndex = 0;
		ClearPreorderState();
	}
	/// <summary>
	/// Drops every piece of preview state back to defaults (body pose 2, color offset (100, 100)),
	/// releasing the current texture cache first.
	/// </summary>
	private void ClearPreorderState()
	{
		currentStage?.Release();
		currentStage = null;
		shopModel = null;
		loadedId = 0L;
		equippedSlots.Clear();
		activeLayers.Clear();
		boundsCache.Clear();
		hasResult = false;
		queuedOrders = 0;
		cycleDeadline = 0L;
		bodyIndex = 2;
		colorMode = false;
		customColor = null;
		colorOffset = (100, 100);
		localeTag = "";
	}

	/// <summary>
	/// Selects a catalog entry and builds its preview: none for an empty tooltip, a body model for
	/// equipped entries, or color-mode layers from the tooltip JSON otherwise.
	/// </summary>
	private void SelectCatalogEntry(ItemDetail entry)
	{
		selectedCatalogId = entry.itemId;
		if (entry.tooltip.Length == 0)
		{
			ClearPreorderState();
			return;
		}
		// Reselecting the loaded item keeps its preview, along with any color edits, as long as a
		// model or color mode is still in place.
		if (loadedId == entry.itemId)
		{
			if ((object)shopModel != null || colorMode)
			{
				return;
			}
		}
		// Equipped entries get a fresh body model and a TextureCache bound to it;
		// BuildCustomSprite also fills equippedSlots and activeLayers.
		if (entry.isEquipped)
		{
			// Wearables preview on a body: ridx (-1 = the player's own), hc, the slot JSON of "detail".
			ClearPreorderState();
			shopModel = BuildCustomSprite(entry.tooltip, entry.rarity, entry.durability != 0, out characterId, out useAlternateBody, equippedSlots, activeLayers);
			currentStage = new TextureCache(GraphicsDevice, frameTable) { Appearance = shopModel, Enabled = true };
			loadedId = entry.itemId;
			return;
		}
		ParsePreorderJson(entry);
	}

	// 품목 JSON 에서 preorder 엔트리와 첫 색상/범위를 읽어 채운다.
	private void ParsePreorderJson(ItemDetail entry)
	{
		// Cleared first, so a tooltip that fails to parse leaves no layers but still ends in color
		// mode with this item loaded.
		ClearPreorderState();
		try
		{
			using (JsonDocument document = JsonDocument.Parse(entry.tooltip))
			{
				JsonElement root = document.RootElement;
				if (root.ValueKind == JsonValueKind.Object)
				{
					// Only slot numbers 0-19 are read; a slot counts when its preorder value is
					// present and non-zero.
					for (int i = 0; i < 20; i++)
					{
						if (TryGetIntProperty(root, $"preorder[{i}]", out var count) && count != 0)
						{
							equippedSlots.Add(i);
							activeLayers[i] = count;
							bool hasRed = TryGetIntProperty(root, $"r[{i}]", out var red);
							bool hasGreen = TryGetIntProperty(root, $"g[{i}]", out var green);
							bool hasBlue = TryGetIntProperty(root, $"b[{i}]", out var blue);
							// The first slot carrying any color channel sets the single custom
							// color; missing channels read as 0, so r = 300 alone gives (255, 0,
							// 0).
							if ((hasRed | hasGreen | hasBlue) && !customColor.HasValue)
							{
								customColor = ((byte)Math.Clamp(red, 0, 255), (byte)Math.Clamp(green, 0, 255), (byte)Math.Clamp(blue, 0, 255));
								// Saturation and value default to 100 and are clamped to 0-200.
								colorOffset = (TryGetIntProperty(root, $"s[{i}]", out var saturation) ? Math.Clamp(saturation, 0, 200) : 100, TryGetIntProperty(root, $"v[{i}]", out var value) ? Math.Clamp(value, 0, 200) : 100);
							}
						}
					}
				}
			}
		}
		catch
		{
		}
		// Set after the try so it holds even when parsing failed.
		colorMode = true;
		localeTag = entry.modelName;
		preorderRank = entry.stackSize;
		isPreorderFlagged = entry.durability != 0;
		loadedId = entry.itemId;
	}
	/// <summary>
	/// Reads an int property that may be stored as a JSON number or a numeric string; value is 0
	/// whenever it returns false.
	/// </summary>
	private static bool TryGetIntProperty(JsonElement element, string name, out int value)
	{
		value = 0;
		if (!element.TryGetProperty(name, out var property))
		{
			return false;
		}
		// A non-integer number such as 1.5 fails TryGetInt32 and is not accepted.
		if (property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out value))
		{
			return true;
		}
		// Strings such as "12" are parsed with int.TryParse; other kinds return false.
		if (property.ValueKind == JsonValueKind.String && int.TryParse(property.GetString(), out value))
		{
			return true;
		}
		return false;
	}

	// `{"preorder[N]":"count","r[N]":"R","g[N]":"G","b[N]":"B",...}` 형태의 JSON 문자열.
	private string SerializePreorder()
	{
		// In color mode every active layer is written with the same custom color and offset;
		// without a color or layers nothing is serialized.
		if (colorMode)
		{
			(byte, byte, byte)? color = customColor;
			if (!color.HasValue || activeLayers.Count == 0)
			{
				return "";
			}
			(byte red, byte green, byte blue) = color.GetValueOrDefault();
			StringBuilder builder = new StringBuilder(activeLayers.Count * 48 + 2);
			builder.Append('{');
			bool isFirst = true;
			// Entries are separated by commas except before the first, which isFirst tracks.
			foreach (var (slot, count) in activeLayers)
			{
				if (!isFirst)
				{
					builder.Append(',');
				}
				isFirst = false;
				builder.Append($"\"preorder[{slot}]\":\"{count}\",\"r[{slot}]\":\"{red}\",\"g[{slot}]\":\"{green}\",\"b[{slot}]\":\"{blue}\"");
				AppendBoostJson(builder, slot, colorOffset);
			}
			builder.Append('}');
			return builder.ToString();
		}
		// Body models serialize their equipped slots with each slot's own color (white when unset)
		// and offsets.
		if ((object)shopModel == null || equippedSlots.Count == 0)
		{
			return "";
		}
		StringBuilder stringBuilder = new StringBuilder(equippedSlots.Count * 48 + 2);
		stringBuilder.Append('{');
		bool first = true;
		foreach (int slot in equippedSlots)
		{
			// Slots with value 0 are skipped, so emptied slots do not appear in the output.
			int count = shopModel.GetSlot(slot);
			if (count == 0)
			{
				continue;
			}
			(byte, byte, byte)? tint = shopModel.GetColor(slot);
			(byte, byte, byte) rgb = (tint.HasValue ? tint.GetValueOrDefault() : ((byte)255, (byte)255, (byte)255));
			byte red = rgb.Item1;
			byte green = rgb.Item2;
			byte blue = rgb.Item3;
			if (!first)
			{
				stringBuilder.Append(',');
			}
			first = false;
			stringBuilder.Append($"\"preorder[{slot}]\":\"{count}\",\"r[{slot}]\":\"{red}\",\"g[{slot}]\":\"{green}\",\"b[{slot}]\":\"{blue}\"");
			AppendBoostJson(stringBuilder, slot, shopModel.GetOffsets(slot));
		}
		stringBuilder.Append('}');
		// When every slot was skipped, first is still true and the result is empty instead of
		// "{}".
		if (!first)
		{
			return stringBuilder.ToString();
		}
		return "";
	}
    }
}

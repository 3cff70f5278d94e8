/*
 * Draws the repair panel for wearable costumes and keeps the bookkeeping for queued refine
 * materials and the refine timer. DrawRepairPanel2 lays out a scrollable six-column item grid, an
 * info box, Back and Repair buttons, and a part preview with part arrows and Color and Delete
 * buttons. HandlePartTap calls DrawPartPreview, and the grid and the preview both take a click by
 * clearing clickPending. Several fields are shared across methods: lastVersion holds the selected
 * item id; dirtySlots and partIndex hold the part ids and the current part; hintUntilTick drives a
 * blinking highlight. materialIds and SeenKeys hold queued materials and their per-id counts, and
 * pendingJobId, refineEndTick and refineEndUnixSeconds track refining.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Client
{
    public partial class MainGame : Microsoft.Xna.Framework.Game
    {
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

        /// <summary>
        /// Works in immediate mode: layout is recomputed on every call, and each action runs only
        /// when ui.Button returns true and input is not locked.
        /// </summary>
        private void DrawRepairPanel2(Microsoft.Xna.Framework.Graphics.Viewport viewport)
        {
            // Only items that pass IsWearableCostume are listed, so grid indices refer to this
            // filtered list and not to the inventory order.
            var items = new System.Collections.Generic.List<global::b.Item>();
            foreach (var item in inventory.GetItems())
            {
                if (IsWearableCostume(item))
                {
                    items.Add(item);
                }
            }

            // The comparison is y against x, so Sheet values sort in descending order; List.Sort
            // is unstable, so items with equal Sheet values may swap order between calls.
            items.Sort((x, y) => y.Sheet.CompareTo(x.Sheet));
            global::b.Item selected = null;
            // A lastVersion of 0 means nothing is selected. If the remembered id is no longer
            // among the listed items, the selection is dropped and ResetState2 runs.
            if (lastVersion != 0)
            {
                foreach (var candidate in items)
                {
                    if (candidate.Id != lastVersion)
                    {
                        continue;
                    }

                    selected = candidate;
                    break;
                }

                if (selected == null)
                {
                    lastVersion = 0;
                    ResetState2();
                }
            }
            int padding = ui.Scale(14f);
            int gap = ui.Scale(4f);
            int cell = ui.Scale(40f);          // 칸 크기 — 창에 맞춰 줄입니다
            int previewWidth = ui.Scale(172f);
            // This is the cell width that still fits six columns beside the preview. At a scale of
            // 1 and a width of 600, the result is (600-24-28-20-172-14)/6 = 57, so cell stays 40;
            // at a width of 400 it is 142/6 = 23, so cell becomes Max(24, 23) = 24.
            int fitCell = (viewport.Width - ui.Scale(24f) - padding * 2 - 5 * gap - previewWidth - padding) / 6;
            if (fitCell < cell) { cell = Math.Max(ui.Scale(24f), fitCell); }
            int count = items.Count;
            // This is ceiling division by six columns, so 13 items give 3 rows; Max keeps one row
            // when the list is empty.
            int rows = Math.Max(1, (count + 6 - 1) / 6);
            int visibleRows = Math.Clamp(rows, 2, 4);  // 적을 땐 2줄, 많아도 4줄까지 보이고 나머지는 스크롤
            int gridWidth = 6 * cell + 5 * gap;
            int gridHeight = visibleRows * cell + (visibleRows - 1) * gap;
            // This is the full scroll extent. With cell 40 and gap 4, 5 rows give 5*44-4 = 216
            // against a 4-row view of 4*40+3*4 = 172, which leaves 44 pixels to scroll; 3 rows
            // give 128, which fits exactly.
            int contentHeight = rows * (cell + gap) - gap;
            int headerHeight = ui.Scale(46f);
            int infoHeight = ui.Scale(64f);
            int buttonHeight = ui.Scale(46f);
            int panelWidth = padding + gridWidth + padding + previewWidth + padding;
            int panelHeight = headerHeight + gridHeight + ui.Scale(10f) + infoHeight + ui.Scale(10f) + buttonHeight + ui.Scale(12f);
            // The "recolor" key has to match the key passed to TryDragPanel, so that the dragged
            // offset is applied on top of the centered origin.
            Microsoft.Xna.Framework.Vector2 offset = GetPanelPosition("recolor", panelWidth, panelHeight, viewport, 12);
            Microsoft.Xna.Framework.Vector2 origin = new Microsoft.Xna.Framework.Vector2((viewport.Width - panelWidth) / 2f, (viewport.Height - panelHeight) / 2f) + offset;
            var panel = new Microsoft.Xna.Framework.Rectangle((int)origin.X, (int)origin.Y, panelWidth, panelHeight);
            ui.DrawPanel(panel);
            TryDragPanel("recolor", 60, new Microsoft.Xna.Framework.Rectangle(panel.X, panel.Y, panelWidth, headerHeight));
            // The title is centered over the grid column only, not over the preview column.
            ui.DrawCenteredText(Localize("수선하기"), new Microsoft.Xna.Framework.Rectangle(panel.X, panel.Y + ui.Scale(12f), padding + gridWidth + padding, ui.Scale(28f)), 19f, global::b.UiRenderer.TitleColor);
            int gridX = panel.X + padding;
            int gridY = panel.Y + headerHeight;
            var gridArea = new Microsoft.Xna.Framework.Rectangle(gridX, gridY, gridWidth, gridHeight);
            // ui.HandleScroll updates scrollOffset8 by ref against contentHeight; 60000 is passed
            // to it as its first argument.
            ui.HandleScroll(60000, gridArea, (float)contentHeight, ref scrollOffset8);
            // Everything drawn until PopClip is clipped to the grid, which includes the empty-list
            // message. The returned clip has to be restored.
            var previousClip = ui.PushClip(gridArea);
            // Hovering needs the pointer inside the visible grid, so a slot that is scrolled
            // partly under the clip edge cannot be hovered or clicked from outside it.
            bool pointerInGrid = global::b.UiRenderer.Contains(gridArea, pointerPosition);
            for (int i = 0; i < count; i++)
            {
                int column = i % 6;
                int row = i / 6;
                var slot = new Microsoft.Xna.Framework.Rectangle(gridX + column * (cell + gap), gridY + row * (cell + gap) - (int)scrollOffset8, cell, cell);
                // Slots that lie fully above or below the visible area are skipped. Their layout
                // positions are still computed, which keeps the index to row/column mapping
                // intact.
                if (slot.Bottom >= gridArea.Y && slot.Y <= gridArea.Bottom)
                {
                    global::b.Item item = items[i];
                    bool hovered = pointerInGrid && global::b.UiRenderer.Contains(slot, pointerPosition);
                    bool isSelected = item.Id == lastVersion;
                    // Items that are listed, or queued as materials while a refine runs, are drawn
                    // with the blocked flag and cannot be selected.
                    bool blocked = IsItemListed(item.Id) || IsMaterialQueued(item.Id);
                    Microsoft.Xna.Framework.Color border = global::b.UiRenderer.SlotBorderColor(isSelected, hovered);
                    ui.FillRounded(slot, border, ui.Scale(6f));
                    var inner = new Microsoft.Xna.Framework.Rectangle(slot.X + ui.Scale(1f), slot.Y + ui.Scale(1f), slot.Width - ui.Scale(2f), slot.Height - ui.Scale(2f));
                    ui.FillGradient(inner, global::b.UiRenderer.SlotTopColor(isSelected || hovered), global::b.UiRenderer.SlotBottomColor(isSelected || hovered), ui.Scale(5f), (byte)(isSelected || hovered ? 12 : 4));
                    DrawItemIcon(slot, item.Sheet, item.Frame, item.Tinted, blocked);
                    if (item.Status == "worn")
                    {
                        ui.DrawText(Localize("착용"), new Microsoft.Xna.Framework.Vector2(slot.X + ui.Scale(2f), slot.Bottom - ui.Scale(12f)), 8f, global::b.UiRenderer.WhiteAlpha(0xe6));
                    }

                    // Clearing clickPending consumes the click, so that HandlePartTap and later
                    // slots in the same call do not act on it again.
                    if (hovered && !blocked && clickPending && !ui.IsInputCaptured() && !inputLocked)
                    {
                        LoadSnapshot(item);
                        clickPending = false;
                    }
                }
            }

            if (count == 0)
            {
                ui.DrawCenteredText(Localize("수선할 수 있는 옷이 없어요"), gridArea, 12f, new Microsoft.Xna.Framework.Color(150, 160, 180));
            }

            ui.PopClip(previousClip);
            // The scrollbar is drawn only when the content is taller than the grid by more than
            // half a pixel.
            float maxScroll = System.MathF.Max(0f, contentHeight - gridArea.Height);
            if (maxScroll > 0.5f)
            {
                int barWidth = ui.Scale(3f);
                var track = new Microsoft.Xna.Framework.Rectangle(gridArea.Right - ui.Scale(5f), gridArea.Y + ui.Scale(6f), barWidth, gridArea.Height - ui.Scale(12f));
                ui.FillRounded(track, global::b.UiRenderer.Rgba(0xff, 0xff, 0xff, 0x1a), barWidth);
                // The thumb height is proportional to the visible fraction, with a minimum of 20
                // scaled pixels. For a 172-pixel grid, the track is 160; with 216 of content the
                // thumb is 160*172/216 = 127, and it travels the remaining 33 pixels as
                // scrollOffset8 goes from 0 to maxScroll.
                int thumbHeight = Math.Max(ui.Scale(20f), (int)(track.Height * (gridArea.Height / System.MathF.Max(contentHeight, gridArea.Height))));
                int thumbY = track.Y + (int)((track.Height - thumbHeight) * (scrollOffset8 / maxScroll));
                ui.FillRounded(new Microsoft.Xna.Framework.Rectangle(track.X, thumbY, track.Width, thumbHeight), global::b.UiRenderer.WhiteAlpha(0x76), barWidth);
            }

            var info = new Microsoft.Xna.Framework.Rectangle(gridX, gridY + gridHeight + ui.Scale(10f), gridWidth, infoHeight);
            ui.FillRounded(info, global::b.UiRenderer.OutlineColor(62), ui.Scale(8f));
            ui.FillGradient(new Microsoft.Xna.Framework.Rectangle(info.X + ui.Scale(1f), info.Y + ui.Scale(1f), info.Width - ui.Scale(2f), info.Height - ui.Scale(2f)), global::b.UiRenderer.Rgba(13, 18, 32, 150), global::b.UiRenderer.Rgba(7, 10, 20, 142), ui.Scale(7f), (byte)4);
            if (selected != null)
            {
                ui.DrawText(selected.DisplayName, new Microsoft.Xna.Framework.Vector2(info.X + ui.Scale(12f), info.Y + ui.Scale(10f)), 15f, Microsoft.Xna.Framework.Color.White);
                // Negative counts are shown as 0. The line is drawn amber while repairs remain and
                // red at zero.
                int repairsLeft = Math.Max(0, selected.RepairsLeft);
                ui.DrawText(LocalizeFormat("남은 수선: {0}회", new object[]
                {
                    repairsLeft
                }), new Microsoft.Xna.Framework.Vector2(info.X + ui.Scale(12f), info.Y + ui.Scale(36f)), 13f, repairsLeft > 0 ? new Microsoft.Xna.Framework.Color(255, 210, 120) : new Microsoft.Xna.Framework.Color(240, 120, 110));
            }
            else
            {
                ui.DrawCenteredText(Localize("수선할 옷을 선택하세요"), info, 13f, new Microsoft.Xna.Framework.Color(145, 158, 174));
            }

            // The buttons are anchored to the panel bottom with the same 12-pixel margin that
            // panelHeight reserves.
            int buttonY = panel.Bottom - buttonHeight - ui.Scale(12f);
            int buttonWidth = (gridWidth - ui.Scale(10f)) / 2;
            bool locked = inputLocked;
            if (ui.Button(new Microsoft.Xna.Framework.Rectangle(gridX, buttonY, buttonWidth, buttonHeight), Localize("뒤로"), 15f) && !locked)
            {
                EndGame();
            }

            // Repair needs a selected item with repairs left, a recolorTarget, and unlocked input.
            bool canRepair = selected != null && selected.RepairsLeft > 0 && recolorTarget != null && !locked;
            if (ui.Button(new Microsoft.Xna.Framework.Rectangle(gridX + buttonWidth + ui.Scale(10f), buttonY, buttonWidth, buttonHeight), Localize("수선하기"), 15f) && !locked)
            {
                // The only failure that shows a notice is having no repairs left. Without a
                // selection, without a recolorTarget, or when CanSend is false, the press does
                // nothing.
                if (selected != null && selected.RepairsLeft <= 0)
                {
                    ShowNotice(Localize("더 이상 수선할 수 없어요"), null);
                }
                else if (canRepair && CanSend())
                {
                    string state = BuildStateJson();
                    // An empty state string from BuildStateJson is treated as having no parts left
                    // to keep, so nothing is sent and a notice is shown instead.
                    if (state.Length == 0)
                    {
                        ShowNotice(Localize("남길 부위가 없어요 — 색상 버튼으로 부위를 되살려 주세요"), null);
                    }
                    else
                    {
                        // The repair is sent with the selected id and the state JSON, and then
                        // EndGame runs.
                        Listener.SendRepair(selected.Id, state);
                        EndGame();
                    }
                }
            }

            int previewX = gridX + gridWidth + padding;
            // The part arrow row appears only when there is more than one part, and it adds 40
            // scaled pixels to the controls below the preview.
            bool hasMultipleParts = dirtySlots.Count > 1;
            int controlsHeight = hasMultipleParts ? ui.Scale(96f) : ui.Scale(56f);
            // The preview fills the panel height that is left after the header, the bottom margin
            // and the controls.
            int previewHeight = panelHeight - headerHeight - ui.Scale(12f) - controlsHeight;
            var previewArea = new Microsoft.Xna.Framework.Rectangle(previewX, gridY, previewWidth, previewHeight);
            // This runs after the grid loop, so a click already taken by a grid slot is not seen
            // here.
            HandlePartTap(previewArea);
            int rowHeight = ui.Scale(34f);
            int rowY = previewArea.Bottom + ui.Scale(6f);
            int arrowWidth = ui.Scale(40f);
            // A value of -1 means there are no parts, and both the Color and Delete buttons check
            // for partId >= 0.
            int partId = GetSelectedPartId();
            if (hasMultipleParts)
            {
                if (ui.Button(new Microsoft.Xna.Framework.Rectangle(previewX, rowY, arrowWidth, rowHeight), "◀", 15f) && !locked)
                {
                    CycleSelectedPart(-1);
                }

                if (ui.Button(new Microsoft.Xna.Framework.Rectangle(previewX + previewWidth - arrowWidth, rowY, arrowWidth, rowHeight), "▶", 15f) && !locked)
                {
                    CycleSelectedPart(1);
                }

                rowY += rowHeight + ui.Scale(6f);
            }

            int halfWidth = (previewWidth - ui.Scale(6f)) / 2;
            if (ui.Button(new Microsoft.Xna.Framework.Rectangle(previewX, rowY, halfWidth, rowHeight), Localize("색상"), 13f) && partId >= 0 && !locked)
            {
                OpenColorPicker(partId);
            }

            if (ui.Button(new Microsoft.Xna.Framework.Rectangle(previewX + halfWidth + ui.Scale(6f), rowY, halfWidth, rowHeight), Localize("삭제"), 13f) && partId >= 0 && recolorTarget != null && !locked)
            {
                // Delete sets the part mode to 0, clears the part, and cancels any blinking
                // highlight.
                recolorTarget.SetPartMode(partId, 0);
                recolorTarget.ClearPart(partId);
                hintUntilTick = 0L;
            }
        }

        /// <summary>
        /// Returns -1 when there are no parts. Otherwise it clamps partIndex in place, because
        /// dirtySlots may have shrunk: with 3 parts, partIndex 5 becomes 2.
        /// </summary>
        private int GetSelectedPartId()
        {
            if (dirtySlots.Count == 0)
            {
                return -1;
            }

            partIndex = System.Math.Clamp(partIndex, 0, dirtySlots.Count - 1);
            return dirtySlots[partIndex];
        }

        private void CycleSelectedPart(int step)
        {
            if (dirtySlots.Count == 0)
            {
                return;
            }

            // Adding Count keeps the sum non-negative for a step of -1, so with 3 parts index 0
            // moves to (0-1+3)%3 = 2. The new part then blinks in the preview for 1.5 seconds.
            partIndex = (partIndex + step + dirtySlots.Count) % dirtySlots.Count;
            hintUntilTick = Environment.TickCount64 + 1500L;
        }

        /// <summary>
        /// Does nothing without a recolorTarget or while input is locked.
        /// </summary>
        private void OpenColorPicker(int partId)
        {
            if (recolorTarget == null || inputLocked)
            {
                return;
            }

            int part = partId;
            var target = recolorTarget;
            (byte, byte, byte)? originalColor = target.GetPartColor(part);
            (byte Red, byte Green, byte Blue) valueOrDefault = originalColor.HasValue ? originalColor.GetValueOrDefault() : new(byte.MaxValue, byte.MaxValue, byte.MaxValue);
            // The part color is packed as 0xRRGGBB. When the part has no color, the picker opens
            // at white, 0xFFFFFF.
            uint color = (uint)((valueOrDefault.Red << 16) | (valueOrDefault.Green << 8) | valueOrDefault.Blue);
            (int, int) originalBoost = target.GetPartBoost(part);
            // The boost and the color index are captured before the picker opens, so each callback
            // puts them back after it changes the color.
            int originalIndex = target.GetColorIndex(part);
            // The picker gets three callbacks. The first two set the part color from the picked
            // value and restore the boost and index, while the third only restores the boost and
            // index and leaves the color as it is.
            OpenColorPicker(Localize("부위 색상"), color, delegate(uint value)
            {
                target.SetPartColor(part, value);
                target.SetPartBoost(part, originalBoost);
                target.SetColorIndex(part, originalIndex);
            }, delegate(uint value)
            {
                target.SetPartColor(part, value);
                target.SetPartBoost(part, originalBoost);
                target.SetColorIndex(part, originalIndex);
            }, delegate
            {
                target.SetPartBoost(part, originalBoost);
                target.SetColorIndex(part, originalIndex);
            }, true, originalBoost
            );
        }

        /// <summary>
        /// A boost of (100, 100) writes nothing. Any other boost appends a fragment with quoted
        /// values; index 2 with (80, 120) gives ,"s[2]":"80","v[2]":"120". Because it starts with a
        /// comma, it must follow an existing JSON field.
        /// </summary>
        internal static void AppendBoostFields(System.Text.StringBuilder sb, int index, (int, int) boost)
        {
            if (boost.Item1 == 100 && boost.Item2 == 100)
            {
                return;
            }

            sb.Append($",\"s[{index}]\":\"{boost.Item1}\",\"v[{index}]\":\"{boost.Item2}\"");
        }
        /// <summary>
        /// Clicks are handled only when DrawPartPreview drew something. A click on a listed part
        /// whose color index is nonzero selects that part and opens its picker; any other click in
        /// the preview cycles the shape.
        /// </summary>
        private void HandlePartTap(Microsoft.Xna.Framework.Rectangle area)
        {
            if (!DrawPartPreview(area))
            {
                return;
            }

            if (!inputLocked && global::b.UiRenderer.Contains(area, pointerPosition) && clickPending && !ui.IsInputCaptured())
            {
                clickPending = false;
                int part = HitTestPart(pointerPosition);
                // The recolorTarget access is reached only after DrawPartPreview returned true,
                // and that requires recolorTarget to be non-null.
                if (part >= 0 && dirtySlots.Contains(part) && recolorTarget.GetColorIndex(part) != 0)
                {
                    partIndex = dirtySlots.IndexOf(part);
                    hintUntilTick = 0L;
                    OpenColorPicker(part);
                    return;
                }

                // A click on the left half steps back through the shapes, and a click on the right
                // half steps forward.
                CycleShape(pointerPosition.X < area.X + area.Width / 2f ? -1 : 1);
            }
        }

        /// <summary>
        /// When retryLimit is not found in keypadOrder, it counts as index 0. With 4 entries, a
        /// step of -1 then gives (0-1+4)%4 = 3.
        /// </summary>
        private void CycleShape(int step)
        {
            int index = System.Array.IndexOf(keypadOrder, retryLimit);
            if (index < 0) { index = 0; }
            retryLimit = keypadOrder[(index + step + keypadOrder.Length) % keypadOrder.Length];
        }

        /// <summary>
        /// Returns false whenever there is nothing to draw. The preview offset, scale and color
        /// fields are written only on success, and hasSnapshot marks that they are current.
        /// </summary>
        private bool DrawPartPreview(Microsoft.Xna.Framework.Rectangle area)
        {
            ui.FillRounded(area, global::b.UiRenderer.OutlineColor(70), ui.Scale(8f));
            ui.FillGradient(new Microsoft.Xna.Framework.Rectangle(area.X + ui.Scale(1f), area.Y + ui.Scale(1f), area.Width - ui.Scale(2f), area.Height - ui.Scale(2f)), new Microsoft.Xna.Framework.Color(38, 22, 66, 200), new Microsoft.Xna.Framework.Color(12, 8, 28, 200), ui.Scale(7f), (byte)8);
            hasSnapshot = false;
            if (recolorTarget == null || activeSession == null || frameTable == null)
            {
                ui.DrawCenteredText(Localize("옷을 선택하세요"), area, 12f, new Microsoft.Xna.Framework.Color(150, 160, 180));
                return false;
            }

            uint spriteId = (uint)recolorTarget.GetSpriteId();
            bool useAltFrames = recolorTarget.UsesAltFrames();
            // When retryLimit has no frames, the frames for value 2 are used instead.
            uint[] frames = frameTable.GetFrames(spriteId, retryLimit, useAltFrames) ?? frameTable.GetFrames(spriteId, 2, useAltFrames);
            if (frames == null || frames.Length == 0)
            {
                return false;
            }

            // frameIndex wraps around the frame count, so it can grow without bound.
            uint frame = frames[frameIndex % frames.Length];
            var pieces = activeSession.GetPieces(spriteId, frame, true, -1);
            if (pieces == null || pieces.Count == 0)
            {
                return false;
            }

            Microsoft.Xna.Framework.Rectangle bounds = GetFrameBounds(frame);
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return false;
            }

            // The base scale is 1.4 times the UI scale factor.
            float scale = 1.4f * (ui.Scale(100f) / 100f);
            int maxWidth = bounds.Width;
            int maxHeight = bounds.Height;
            // The largest bounds across all frames are used for fitting, so the scale does not
            // change as the animation moves between frames.
            foreach (uint other in frames)
            {
                Microsoft.Xna.Framework.Rectangle otherBounds = GetFrameBounds(other);
                if (otherBounds.Width > maxWidth)
                {
                    maxWidth = otherBounds.Width;
                }

                if (otherBounds.Height > maxHeight)
                {
                    maxHeight = otherBounds.Height;
                }
            }

            // The fit only ever shrinks the preview. With 160 usable pixels, a maxWidth of 80
            // gives 2.0, so 1.4 is kept; a maxWidth of 200 gives 0.8, which replaces 1.4.
            float fit = System.MathF.Min((float)(area.Width - ui.Scale(12f)) / maxWidth, (float)(area.Height - ui.Scale(12f)) / maxHeight);
            if (fit > 0f && fit < scale)
            {
                scale = fit;
            }

            // The center of the current frame's bounds is placed at the center of the area.
            float offsetX = area.X + area.Width / 2f - (bounds.X + bounds.Width / 2f) * scale;
            float offsetY = area.Y + area.Height / 2f - (bounds.Y + bounds.Height / 2f) * scale;
            long now = Environment.TickCount64;
            // The selected part is highlighted only until hintUntilTick, and it blinks on and off
            // in 150 ms steps.
            int highlightPart = now < hintUntilTick ? GetSelectedPartId() : -1;
            bool blinkOn = highlightPart >= 0 && now / 150L % 2 == 0;
            previewOffsetX = offsetX;
            previewOffsetY = offsetY;
            previewScale = scale;
            previewColor = frame;
            hasSnapshot = true;
            DrawPieces(area, pieces, offsetX, offsetY, scale, blinkOn ? highlightPart : -1, 1f);
            return true;
        }

        private bool IsRefining()
        {
            // A refineEndTick of 0 means no refine is running; the comparison uses the TickCount64
            // millisecond clock.
            return refineEndTick != 0 && System.Environment.TickCount64 < refineEndTick;
        }

        private void ClearMaterials()
        {
            materialIds.Clear();
            SeenKeys.Clear();
        }

        /// <summary>
        /// A count stored in SeenKeys takes precedence. Otherwise the count is the number of times
        /// the id occurs in materialIds.
        /// </summary>
        private int CountMaterial(long itemId)
        {
            int stored;
            if (SeenKeys.TryGetValue(itemId, out stored))
            {
                return stored;
            }
            int count = 0;
            foreach (long id in materialIds)
            {
                if (id == itemId)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Without a valid refine, each call appends the id once per unit, up to the item's Count,
        /// with at most 3 entries in total. With a valid refine, each id is listed once, with at
        /// most 3 distinct ids; SeenKeys then grows by one up to Count, or is set to Count when
        /// wholeStack is true. For Count 5 and a stored 2, the result is 3.
        /// </summary>
        private void RecordMaterial(global::b.Item item, bool wholeStack)
        {
            if (!IsRefineValid())
            {
                if (CountMaterial(item.Id) < item.Count && materialIds.Count < 3)
                {
                    materialIds.Add(item.Id);
                }
                return;
            }
            if (!SeenKeys.TryGetValue(item.Id, out var num))
            {
                if (materialIds.Count >= 3)
                {
                    return;
                }
                materialIds.Add(item.Id);
            }
            SeenKeys[item.Id] = wholeStack ? item.Count : Math.Min(item.Count, num + 1);
        }

        private void RemoveMaterialAt(int index)
        {
            // An index out of range is ignored.
            if (index >= 0 && index < materialIds.Count)
            {
                SeenKeys.Remove(materialIds[index]);
                materialIds.RemoveAt(index);
            }
        }

        /// <summary>
        /// Returns null when no per-id counts are stored. Otherwise it returns one count per listed
        /// id, each at least 1.
        /// </summary>
        private List<int> BuildMaterialCounts()
        {
            if (SeenKeys.Count == 0)
            {
                return null;
            }
            var list = new List<int>(materialIds.Count);
            foreach (long id in materialIds)
            {
                list.Add(Math.Max(1, SeenKeys.GetValueOrDefault(id, 1)));
            }
            return list;
        }

        private bool IsMaterialQueued(long itemId)
        {
            // Items count as queued only while the refine timer is running.
            if (!IsRefining())
            {
                return false;
            }
            foreach (long id in materialIds)
            {
                if (id == itemId)
                {
                    return true;
                }
            }
            return false;
        }

        private bool HasActiveEffect()
        {
            foreach (var job in jobs)
            {
                int jobId = job.JobId;
                // The unsigned cast turns values below 4 into huge numbers, so this is a single
                // test for 4 to 6; for example, 3 becomes uint.MaxValue.
                if ((uint)(jobId - 4) <= 2u)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An item qualifies only when Sheet is "y", TypeCode is between 79 and 92 other than 85
        /// and 89, and the item is not worn.
        /// </summary>
        private static bool CanRepairGarment(global::b.Item item)
        {
            if (item.Sheet == "y")
            {
                int typeCode = item.TypeCode;
                if (typeCode >= 79 && typeCode <= 92 && item.TypeCode != 85 && item.TypeCode != 89)
                {
                    return item.Status != "worn";
                }
            }
            return false;
        }

        /// <summary>
        /// When a refine timer is running, its queued materials are kept; otherwise the timer and
        /// the materials are reset.
        /// </summary>
        private void BeginRefine2(long jobId = 0L)
        {
            pendingJobId = jobId;
            refineActive = true;
            cancelConfirming = false;
            if (!IsRefining())
            {
                refineEndTick = 0L;
                ClearMaterials();
            }
        }

        private string GetMaterialStatusText()
        {
            // Without a valid refine, the text shows the number of entries out of 3. Otherwise it
            // shows the summed unit count, and the wording depends on IsMobilePlatform.
            if (!IsRefineValid())
            {
                return LocalizeFormat("재료 {0}/{1}", new object[]
                {
                    materialIds.Count,
                    3
                });
            }
            int num = 0;
            foreach (long id in materialIds)
            {
                num += CountMaterial(id);
            }
            if (!IsMobilePlatform())
            {
                return LocalizeFormat("재료 {0}개 · 우클릭하면 묶음 전부 · 결과물은 귀속(교환 불가)", new object[]
                {
                    num
                });
            }
            return LocalizeFormat("재료 {0}개 · 꾸욱 누르면 묶음 전부 · 결과물은 귀속(교환 불가)", new object[]
            {
                num
            });
        }

        private string GetRefineStatusText(bool plain)
        {
            // Shows the base label when plain is requested or when there is no valid refine. A
            // pendingJobId of -1 gets its own label, and any other id gets the remaining time.
            if (plain || !IsRefineValid())
            {
                return Localize("정제");
            }
            if (pendingJobId != -1)
            {
                return Localize("정제기");
            }
            // 90000 seconds left shows as 1 day, 7200 shows as 2 hours, and 30 seconds shows as at
            // least 1 minute.
            long remaining = refineEndUnixSeconds - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // 남은 시간을 하루 이상이면 일, 한 시간 이상이면 시간, 그 밖에는 분 단위로 적습니다
            string text = remaining >= 86400L ? LocalizeFormat("{0}일 남음", new object[]
            {
                remaining / 86400L
            }) : remaining >= 3600L ? LocalizeFormat("{0}시간 남음", new object[]
            {
                remaining / 3600L
            }) : LocalizeFormat("{0}분 남음", new object[]
            {
                Math.Max(1L, remaining / 60L)
            });
            return Localize("즉시 정제") + " · " + text;
        }

        /// <summary>
        /// A pendingJobId of 0 means no refine. A value of -1 stays valid until
        /// refineEndUnixSeconds passes; any other id stays valid while an inventory item has that
        /// id. When the check fails, pendingJobId is reset to 0 and the materials are cleared
        /// unless the timer is running, so this query also changes state.
        /// </summary>
        private bool IsRefineValid()
        {
            if (pendingJobId == 0L)
            {
                return false;
            }

            if (pendingJobId == -1L)
            {
                if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() < refineEndUnixSeconds)
                {
                    return true;
                }
                pendingJobId = 0L;
                if (!IsRefining())
                {
                    ClearMaterials();
                }
                return false;
            }
            foreach (global::b.Item item in inventory.GetItems())
            {
                if (item.Id == pendingJobId)
                {
                    return true;
                }
            }
            pendingJobId = 0L;
            if (!IsRefining())
            {
                ClearMaterials();
            }
            return false;
        }

        private void FinishRefine()
        {
            // Does nothing unless the refine timer is running. The skip request is sent only when
            // Listener is not null.
            if (!IsRefining())
            {
                return;
            }
            cancelConfirming = false;
            Listener?.SkipRefine();
        }

        private void HandleRefineMessage(JsonElement message)
        {
            // A missing "state" property becomes an empty string, and states other than start,
            // done, fail and cancel are ignored.
            string text = ((!message.TryGetProperty("state", out var value)) ? "" : (value.GetString() ?? ""));
            string text2 = text;
            if (!(text2 == "start"))
            {
                if (!(text2 == "done") && !(text2 == "fail") && !(text2 == "cancel"))
                {
                    return;
                }
            }
            else
            {
                // A missing "secs" defaults to 30. GetInt32 throws when the value is not an
                // integer. With 45 seconds, the timer ends 45000 ms from now.
                int num = ((!message.TryGetProperty("secs", out var value2)) ? 30 : value2.GetInt32());
                refineDurationMs = Math.Max(1, num * 1000);
                refineEndTick = Environment.TickCount64 + (long)num * 1000L;
                ShowNotice(LocalizeFormat("정제를 시작했어요 — {0}초 뒤에 알려드릴게요", new object[]
                {
                    num
                }), null);
                return;
            }
            // Done, fail and cancel all stop the timer and clear the queued materials.
            refineEndTick = 0L;
            cancelConfirming = false;
            ClearMaterials();
        }
    }
}

/*
 * Draws and drives the job panels once per frame, reading and writing shared fields. The job view
 * shows a portrait, a proficiency bar, a scrollable and reorderable strip of job slots, and action
 * buttons. There is also a crafting material picker, a stall manager and a cooking minigame.
 * DrawJobPanel passes control to the craft, repair, refine or stall panel when that panel's flag
 * is set and its name check fails; otherwise it returns to the base mode. Input comes from
 * pointerDown, pointerPosition and clickPosition, plus a one-shot clickPending flag that each
 * control clears when it acts, so one click acts only once. Values such as jobScrollOffset,
 * jobOrder, pendingIds and the cooking gauge fields persist between frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Region;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Canvas;

public partial class MainGame : Game
    {
        /// <summary>
        /// The order of the early checks sets which panel wins: crafting first, then repair, refine
        /// and stall management, before the job view itself.
        /// </summary>
        private void DrawJobPanel(Viewport viewport)
        {
            ScrollLayout layout = new ScrollLayout();
            layout.Owner = this;
            // A sub-panel is drawn only when IsNameAvailable returns false for its name. When it
            // returns true, the flag stays set and the combined check below sends the panel back
            // to the base mode.
            if (craftingOpen && !IsNameAvailable("craft"))
            {
                DrawCraftPanel(viewport);
                return;
            }
            if (isRunning && !IsNameAvailable("recolor"))
            {
                DrawRepairPanel(viewport);
                return;
            }
            if (refineMode && !IsNameAvailable("refine"))
            {
                DrawRefinePanel(viewport);
                return;
            }
            if (isManagingStall && !IsNameAvailable("stallmanage"))
            {
                DrawStallManagePanel(viewport);
                return;
            }
            // Reached when a flag is set but its name check passed, so nothing is drawn and the
            // mode resets to InputState.UpperA.
            if (craftingOpen || isRunning || refineMode || isManagingStall)
            {
                currentMode = InputState.UpperA;
                return;
            }
            bool unavailable = false;
            // CheckPanelAvailable reports through the ref flag. A true result closes the job panel
            // for this frame.
            CheckPanelAvailable(InputState.UpperE, ref unavailable);
            if (unavailable)
            {
                currentMode = InputState.UpperA;
                return;
            }
            // ScaleFactor is 1.5 on mobile. Every layout.Scale value below is given in design
            // units at scale 1.
            layout.ScaleFactor = (IsMobilePlatform() ? 1.5f : 1f);
            // Width and height are capped to the viewport minus margins, so a small screen clips
            // the design size.
            int panelWidth = Math.Min(layout.Scale(254), viewport.Width - ui.A(16f));
            int panelHeight = Math.Min(layout.Scale(208) + ui.A(26f), viewport.Height - ui.A(24f));
            // The offset stored under the "job" key shifts the viewport-centred rectangle.
            // TryDragPanel below is given the same key.
            Vector2 offset = GetPanelOffset("job", panelWidth, panelHeight, viewport, 12);
            Rectangle panel = new Rectangle((viewport.Width - panelWidth) / 2 + (int)offset.X, (viewport.Height - panelHeight) / 2 + (int)offset.Y, panelWidth, panelHeight);
            ui.DrawDefaultPanel(panel);
            // The drag handle covers only the title and portrait/info area (124 units below the
            // title), leaving the slot strip free for its own press handling.
            TryDragPanel("job", 56, new Rectangle(panel.X, panel.Y, panelWidth, ui.A(26f) + layout.Scale(124)));
            ui.DrawTextCentered(Localize("직업"), new Rectangle(panel.X, panel.Y + ui.A(8f), panelWidth, ui.A(22f)), 16f, UiRenderer.TextLight);
            int left = panel.X;
            int top = panel.Y + ui.A(26f);
            // refining holds when the refine entry (id 9) was last picked and HasBlockingEffect is
            // true. In that state no job is shown, and the info area shows the refine title, a
            // full bar and 100/100.
            bool refining = lastSelectedJobId == 9 && HasBlockingEffect();
            JobEntry job;
            if (!refining)
            {
                // Jobs are matched on their strength field, which serves as the job id in this
                // code. If the current id is not listed, the first job is shown, so job is null
                // here only for an empty list.
                JobEntry current = jobs.FirstOrDefault((JobEntry q) => q.strength == currentJobId);
                job = current ?? jobs.FirstOrDefault();
            } else
            {
                job = null;
            }
            Rectangle portraitRect = new Rectangle(left + layout.Scale(12), top + layout.Scale(12), layout.Scale(75), layout.Scale(108));
            ui.Fill(portraitRect, new Color(0, 0, 0, 210));
            // Portrait frame = strength - 1 + (min(stamina, 4) - 1) * 7. For example, strength 4
            // at stamina 2 picks frame 3 + 7 = 10. Nothing is drawn when the cache returns null.
            if (job != null && GetTextureCache().GetTexture("c0007", job.strength - 1 + (Math.Min(job.stamina, 4) - 1) * 7) is { } portrait)
            {
                // The smaller of the two ratios keeps the aspect ratio. For example, a 150x108
                // image in a 75x108 box gives 0.5, draws 75x54 and is offset 27 pixels down to
                // centre it.
                float fit = Math.Min((float)portraitRect.Width / (float)portrait.Width, (float)portraitRect.Height / (float)portrait.Height);
                int width = (int)((float)portrait.Width * fit);
                int height = (int)((float)portrait.Height * fit);
                spriteBatch.Draw(portrait, new Rectangle(portraitRect.X + (portraitRect.Width - width) / 2, portraitRect.Y + (portraitRect.Height - height) / 2, width, height), Color.White);
            }
            // SkillLevelNames is indexed by stamina clamped to 1..4, so an out-of-range tier still
            // picks a valid name before the description.
            string title = ((!refining) ? ((job != null) ? LocalizeFormat("{0} {1}", Localize(SkillLevelNames[Math.Clamp(job.stamina, 1, 4)]), Localize(job.description)) : Localize("직업 없음")) : Localize("정제"));
            ui.DrawText(title, new Vector2(left + layout.Scale(96), top + layout.Scale(14)), AdjustFontSize(15f), new Color(255, 255, 128));
            ui.DrawText(Localize("숙련도"), new Vector2(left + layout.Scale(96), top + layout.Scale(46)), AdjustFontSize(11f), new Color(180, 180, 180));
            Rectangle barRect = new Rectangle(left + layout.Scale(143), top + layout.Scale(46), layout.Scale(93), layout.Scale(10));
            ui.RoundRect(barRect, UiRenderer.Ink(140), ui.A(3f));
            // The fill is intellect/level, clamped to 0..1. A level of 0 or less draws the bar
            // full (no threshold), and a missing job draws it empty.
            float fill = ((!refining) ? ((job == null) ? 0f : ((job.level > 0) ? MathHelper.Clamp((float)job.intellect / (float)job.level, 0f, 1f) : 1f)) : 1f);
            // A fill of 3% or less draws no red part at all.
            if (fill > 0.03f)
            {
                ui.RoundRect(new Rectangle(barRect.X, barRect.Y, (int)((float)barRect.Width * fill), barRect.Height), new Color(255, 128, 128), ui.A(3f));
            }
            ui.DrawText(Localize("숙련치"), new Vector2(left + layout.Scale(96), top + layout.Scale(75)), AdjustFontSize(11f), new Color(180, 180, 180));
            // The percentage is computed in long so intellect * 100 cannot overflow int, and it
            // truncates. For example, 1234/5000 gives 123400 / 5000 = 24, shown as
            // "1234/5000(24%)".
            string experienceText = ((!refining) ? ((job == null) ? "-" : ((job.level > 0) ? $"{job.intellect}/{job.level}({(int)((long)job.intellect * 100 / job.level)}%)" : $"{job.intellect}(MAX)")) : "100/100(100%)");
            ui.DrawText(experienceText, new Vector2(left + layout.Scale(96), top + layout.Scale(92)), AdjustFontSize(12f), Color.White);
            // hasJobList false means the list has not arrived yet; an arrived but empty list gets
            // a different hint.
            if (!hasJobList)
            {
                ui.DrawText(Localize("직업 정보를 불러오는 중…"), new Vector2(left + layout.Scale(12), top + layout.Scale(126)), AdjustFontSize(11f), new Color(190, 200, 215));
            } else if (jobs.Count == 0)
            {
                ui.DrawText(Localize("직업 소개장에게 가서 직업을 얻어보세요!"), new Vector2(left + layout.Scale(12), top + layout.Scale(126)), AdjustFontSize(11f), new Color(190, 200, 215));
            }
            // order holds the job ids in display order. Reordering below edits this local list and
            // copies it into jobOrder.
            List<int> order = BuildUnlockedList();
            layout.Spacing = layout.Scale(40);
            int slotSize = layout.Scale(34);
            // The visible strip is five slots wide minus the trailing gap. With spacing 40 and
            // slot 34 that is 5 * 40 - 6 = 194.
            layout.Bounds = new Rectangle(left + layout.Scale(28), top + layout.Scale(128), 5 * layout.Spacing - (layout.Spacing - slotSize), slotSize + ui.A(9f));
            // maxScroll is the content width minus the visible width. For example, 8 slots give 8
            // * 40 - 6 - 194 = 120, while five or fewer give 0.
            float maxScroll = Math.Max(0, order.Count * layout.Spacing - (layout.Spacing - slotSize) - layout.Bounds.Width);
            // Clamping every frame keeps a stale offset valid after the list shrinks or the scale
            // changes.
            jobScrollOffset = MathHelper.Clamp(jobScrollOffset, 0f, maxScroll);
            // jobStripWasDown is updated only here (UpdatePointerState keeps wasPointerDown for its
            // own edge), so the press edge depends on this line running once per drawn frame.
            bool justPressed = pointerDown && !jobStripWasDown;
            jobStripWasDown = pointerDown;
            // A fresh press inside the strip starts a session. It records the scroll at press time
            // and, if a slot was hit, its index and the press time for the long-press test.
            if (justPressed && UiRenderer.Contains(layout.Bounds, pointerPosition))
            {
                isDraggingJobs = true;
                dragStartScroll = jobScrollOffset;
                pressedSlotIndex = -1;
                for (int i = 0; i < order.Count; i++)
                {
                    if (UiRenderer.Contains(new Rectangle(layout.SlotX(i), layout.Bounds.Y, slotSize, slotSize), pointerPosition))
                    {
                        pressedSlotIndex = i;
                        pressStartTicks = Environment.TickCount64;
                        break;
                    }
                }
            }
            // While the pointer is held, the session either picks up a job after a long press or
            // scrolls. Once a job is picked up, scrolling stops until release.
            if (isDraggingJobs && pointerDown)
            {
                if (draggedJobId == 0)
                {
                    // A press held 400 ms on a slot while ui.IsDragging is false picks that job up for
                    // reordering. Otherwise, when ui.IsDragging is true, the strip scrolls by the
                    // horizontal distance from clickPosition.
                    if (pressedSlotIndex >= 0 && !ui.IsDragging && Environment.TickCount64 - pressStartTicks >= 400)
                    {
                        draggedJobId = order[pressedSlotIndex];
                    } else if (ui.IsDragging)
                    {
                        // Moving right lowers the offset so the content follows the pointer. For
                        // example, a start of 80 moved 30 pixels right gives 50, clamped to
                        // 0..maxScroll.
                        jobScrollOffset = MathHelper.Clamp(dragStartScroll - (pointerPosition.X - clickPosition.X), 0f, maxScroll);
                    }
                }
                if (draggedJobId != 0)
                {
                    int fromIndex = order.IndexOf(draggedJobId);
                    // The target index is the pointer's content-space x divided by spacing. For
                    // example, 100 past the strip's left edge with scroll 40 and spacing 40 gives
                    // (100 + 40) / 40 = 3, clamped to the list.
                    int toIndex = Math.Clamp((int)((pointerPosition.X - layout.Bounds.X + jobScrollOffset) / (float)layout.Spacing), 0, order.Count - 1);
                    if (fromIndex >= 0 && toIndex != fromIndex)
                    {
                        // The id is moved in the local list, then the whole order replaces
                        // jobOrder, each frame the index changes.
                        order.RemoveAt(fromIndex);
                        order.Insert(toIndex, draggedJobId);
                        jobOrder.Clear();
                        jobOrder.AddRange(order);
                    }
                }
            }
            // On release after a reorder, clickPending is cleared so the release is not also taken
            // as a slot click, and the order is saved. A plain tap leaves clickPending for the
            // slot loop.
            if (isDraggingJobs && !pointerDown)
            {
                if (draggedJobId != 0)
                {
                    draggedJobId = 0;
                    clickPending = false;
                    SaveSettings();
                }
                isDraggingJobs = false;
                pressedSlotIndex = -1;
            }
            // BeginClip returns the previous clip, which EndClip restores after the loop, so slots
            // scrolled partly out are cut at the strip edge.
            Rectangle savedClip = ui.BeginClip(layout.Bounds);
            for (int i = 0; i < order.Count; i++)
            {
                int jobId = order[i];
                bool isRefine = jobId == 9;
                // The refine slot (id 9) has no JobEntry. Other ids are looked up by strength and
                // may be null.
                JobEntry entry = ((!isRefine) ? jobs.FirstOrDefault((JobEntry q) => q.strength == jobId) : null);
                bool selected = (isRefine ? refining : (job != null && jobId == job.strength));
                Rectangle slotRect = new Rectangle(layout.SlotX(i), layout.Bounds.Y, slotSize, slotSize);
                // The dragged slot follows the pointer, centred and clamped inside the strip,
                // while the others stay at their list positions.
                if (jobId == draggedJobId)
                {
                    slotRect.X = Math.Clamp((int)pointerPosition.X - slotSize / 2, layout.Bounds.X, layout.Bounds.Right - slotSize);
                }
                // Slots entirely outside the strip are neither drawn nor clickable.
                if (slotRect.Right >= layout.Bounds.X && slotRect.X <= layout.Bounds.Right)
                {
                    ui.Fill(slotRect, new Color(0, 0, 0, 210));
                    // The icon frame is jobId * 2 + 8, plus 1 when selected, so job 3 uses 14 or
                    // 15; refine uses 24 or 25. Without a texture, the first character of the
                    // localized description is drawn, or "?" when no entry exists.
                    if (GetTextureCache().GetTexture("j0022", (isRefine ? 24 : (jobId * 2 + 8)) + (selected ? 1 : 0)) is { } icon)
                    {
                        spriteBatch.Draw(icon, slotRect, Color.White);
                    } else
                    {
                        ui.DrawTextCentered(isRefine ? Localize("정") : ((entry != null) ? Localize(entry.description)[..1] : "?"), slotRect, AdjustFontSize(14f), selected ? UiRenderer.Cyan(255) : Color.White);
                    }
                    if (jobId == draggedJobId)
                    {
                        ui.DrawOutline(slotRect, new Color(255, 220, 120), ui.A(2f));
                    } else if (selected)
                    {
                        ui.DrawOutline(slotRect, UiRenderer.Cyan(220), ui.A(2f));
                    }
                    // The dot marks the job actually held (currentJobId), which can differ from
                    // the highlighted selection.
                    if (!isRefine && jobId == currentJobId)
                    {
                        ui.RoundRect(new Rectangle(slotRect.X + slotRect.Width / 2 - ui.A(2f), slotRect.Bottom + ui.A(3f), ui.A(5f), ui.A(5f)), UiRenderer.Cyan(255), ui.A(2f));
                    }
                    // The pointer must be inside both the slot and the strip, because a clipped
                    // slot's rectangle extends past the visible area.
                    if (clickPending && !ui.IsDragging && draggedJobId == 0 && UiRenderer.Contains(slotRect, pointerPosition) && UiRenderer.Contains(layout.Bounds, pointerPosition))
                    {
                        clickPending = false;
                        lastSelectedJobId = jobId;
                        // Picking refine or the held job only updates lastSelectedJobId. Other ids
                        // are sent to ChangeJob, and currentJobId is not changed in this method.
                        if (!isRefine && jobId != currentJobId)
                        {
                            gameSession?.ChangeJob(jobId);
                        }
                    }
                }
            }
            ui.EndClip(savedClip);
            // Arrows appear only when content overflows, each only while it can still move more
            // than half a pixel. A click moves one spacing, clamped to the range.
            if (maxScroll > 0.5f)
            {
                Rectangle leftArrow = new Rectangle(layout.Bounds.X - layout.Scale(15), layout.Bounds.Y + (slotSize - layout.Scale(18)) / 2, layout.Scale(12), layout.Scale(18));
                Rectangle rightArrow = new Rectangle(layout.Bounds.Right + layout.Scale(3), leftArrow.Y, layout.Scale(12), layout.Scale(18));
                if (jobScrollOffset > 0.5f)
                {
                    ui.DrawTextCentered("◀", leftArrow, AdjustFontSize(14f), UiRenderer.Cyan(235));
                    if (clickPending && !ui.IsDragging && UiRenderer.Contains(leftArrow, pointerPosition))
                    {
                        clickPending = false;
                        jobScrollOffset = Math.Max(0f, jobScrollOffset - (float)layout.Spacing);
                    }
                }
                if (jobScrollOffset < maxScroll - 0.5f)
                {
                    ui.DrawTextCentered("▶", rightArrow, AdjustFontSize(14f), UiRenderer.Cyan(235));
                    if (clickPending && !ui.IsDragging && UiRenderer.Contains(rightArrow, pointerPosition))
                    {
                        clickPending = false;
                        jobScrollOffset = Math.Min(maxScroll, jobScrollOffset + (float)layout.Spacing);
                    }
                }
            }
            // A strength-4 job at stamina 2 or more adds a middle repair button. Both outer
            // buttons then narrow from 102 to 70 units, at x 12, 89 and 166 instead of 12 and 134.
            bool canRepair = !refining && job != null && job.strength == 4 && job.stamina >= 2;
            int buttonWidth = (canRepair ? layout.Scale(70) : layout.Scale(102));
            int buttonY = panel.Bottom - layout.Scale(26) - layout.Scale(10);
            Rectangle closeButton = new Rectangle(left + layout.Scale(12), buttonY, buttonWidth, layout.Scale(26));
            Rectangle actionButton = new Rectangle(left + layout.Scale(canRepair ? 166 : 134), buttonY, buttonWidth, layout.Scale(26));
            if (canRepair && ui.TextButton(new Rectangle(left + layout.Scale(89), buttonY, buttonWidth, layout.Scale(26)), Localize("수선"), AdjustFontSize(13f)))
            {
                StartSession();
            }
            // The action does nothing when no job is shown and refine is not selected. Strengths 4
            // to 6 open crafting with an empty material list, and 7 manages the stall only if one
            // exists; any other strength closes the panel.
            if (ui.TextButton(actionButton, Localize("직업활동"), AdjustFontSize(13f)) && (job != null || refining))
            {
                if (refining)
                {
                    BeginRepairJob(0L);
                } else
                {
                    switch (job.strength)
                    {
                        case 4:
                        case 5:
                        case 6:
                            craftingOpen = true;
                            cookingMode = false;
                            pendingIds.Clear();
                            break;
                        case 7:
                            if (hasStall)
                            {
                                ManageStall();
                            } else
                            {
                                ShowNotification(Localize("좌판 아이템을 더블클릭(더블탭)해 도시에서 좌판을 펴보세요"), null);
                            }
                            break;
                        default:
                            currentMode = InputState.UpperA;
                            break;
                    }
                }
            }
            if (ui.TextButton(closeButton, Localize("닫기"), AdjustFontSize(13f)))
            {
                currentMode = InputState.UpperA;
            }
        }

        // Own stall when classic windows are off: listed offers (take down), the bag (click = price entry on the
        // input bar, ConfirmListingPrice), close, refresh and fold.
        private void DrawStallManagePanel(Viewport viewport)
        {
            // RebuildSlotIndex runs before the grid reads slots and ResolveSlotCount, as in the
            // craft panel.
            RebuildSlotIndex();
            int cellSize = ui.A(46f), cellGap = ui.A(5f), gridWidth = 6 * cellSize + 5 * cellGap, rowHeight = ui.A(30f);
            int panelWidth = Math.Min(gridWidth + ui.A(32f), viewport.Width - ui.A(16f));
            // Height reserves one row per listed offer (at least one, so an empty stall keeps a
            // blank line), a four-row bag grid and the button strip, capped to the viewport.
            int panelHeight = Math.Min(ui.A(52f) + Math.Max(1, stallOffers.Count) * rowHeight + 4 * (cellSize + cellGap) + ui.A(64f), viewport.Height - ui.A(24f));
            Vector2 offset = GetPanelOffset("stallmanage", panelWidth, panelHeight, viewport, 12);
            Rectangle panel = new Rectangle((viewport.Width - panelWidth) / 2 + (int)offset.X, (viewport.Height - panelHeight) / 2 + (int)offset.Y, panelWidth, panelHeight);
            ui.DrawDefaultPanel(panel);
            TryDragPanel("stallmanage", 58, new Rectangle(panel.X, panel.Y, panelWidth, ui.A(34f)));
            int left = panel.X + ui.A(16f), width = panelWidth - ui.A(32f), y = panel.Y + ui.A(40f);
            ui.DrawTextCentered(Localize("좌판") + $" {stallOffers.Count}/{maxStallSlots}", new Rectangle(panel.X, panel.Y + ui.A(10f), panelWidth, ui.A(26f)), 17f, UiRenderer.TextLight);
            if (stallOffers.Count == 0) y += rowHeight;
            // Iterating an array copy lets stallOffers change during the loop without invalidating
            // the enumerator.
            foreach ((long itemId, long price, int _) in stallOffers.ToArray())
            {
                Rectangle row = new Rectangle(left, y, width, rowHeight - ui.A(3f));
                y += rowHeight;
                Item item = FindItemById(itemId);
                if (item != null) DrawSlot(new Rectangle(row.X, row.Y, row.Height, row.Height), item);
                // An offer whose item is not in the bag still gets a row. Its name interpolates as
                // empty and no slot icon is drawn.
                ui.DrawText($"{item?.Name} · {price:#,0} BN", new Vector2(row.X + row.Height + ui.A(6f), row.Y + ui.A(6f)), 12f, Color.White);
                if (ui.TextButton(new Rectangle(row.Right - ui.A(56f), row.Y, ui.A(56f), row.Height), Localize("취소"), 12f)) DelistItem(itemId);
            }
            int gridLeft = left + (width - gridWidth) / 2, top = y + ui.A(6f);
            // DrawScrollbar returns the first visible row of a six-column grid showing four rows.
            // Cell j sits at column j % 6, so firstRow 2 shows j from 12 to 35.
            int firstRow = DrawScrollbar(new Rectangle(gridLeft, top, gridWidth, 4 * (cellSize + cellGap)), 6, cellSize + cellGap, 4);
            for (int j = firstRow * 6; j < (firstRow + 4) * 6 && j < ResolveSlotCount(); j++)
            {
                Rectangle cell = new Rectangle(gridLeft + j % 6 * (cellSize + cellGap), top + (j / 6 - firstRow) * (cellSize + cellGap), cellSize, cellSize);
                Item item = slots[j];
                // The item waiting for a price is tinted, and its cell shows the typed AmountText
                // with a caret.
                ui.RoundRect(cell, item != null && item.Id == pendingListingItemId ? new Color(255, 224, 130, 120) : UiRenderer.Ink(150), ui.A(6f));
                if (item == null) continue;
                DrawSlot(cell, item);
                if (item.Id == pendingListingItemId) ui.DrawTextCentered(AmountText + "|", cell, 11f, Color.White); // the price being typed
                // Worn items and items reported by ContainsItem or IsMaterialTracked are dimmed
                // and ignore clicks. Any other item starts a listing through BeginListing.
                if (item.Location == "worn" || ContainsItem(item.Id) || IsMaterialTracked(item.Id)) ui.Fill(cell, new Color(0, 0, 0, 150));
                else if (clickPending && !ui.IsDragging && UiRenderer.Contains(cell, pointerPosition)) { clickPending = false; BeginListing(item); }
            }
            int buttonHeight = ui.A(38f), buttonWidth = (width - ui.A(20f)) / 3, buttonY = panel.Bottom - buttonHeight - ui.A(12f);
            // Both close and the last button cancel a pending price entry first. Close also leaves
            // stall management and returns to the base mode.
            if (ui.TextButton(new Rectangle(left, buttonY, buttonWidth, buttonHeight), Localize("닫기"), 15f)) { CancelPriceEntry(); isManagingStall = false; currentMode = InputState.UpperA; }
            if (ui.TextButton(new Rectangle(left + buttonWidth + ui.A(10f), buttonY, buttonWidth, buttonHeight), Localize("새로고침"), 15f)) RequestStallRefresh();
            if (ui.TextButton(new Rectangle(left + 2 * (buttonWidth + ui.A(10f)), buttonY, buttonWidth, buttonHeight), Localize(""), 15f)) { CancelPriceEntry(); CloseStall(); }
        }

        /// <summary>
        /// Picks materials for crafting or cooking. pendingIds holds one entry per chosen unit, so
        /// the same item id can appear several times, and each slot position maps to one list
        /// index.
        /// </summary>
        private void DrawCraftPanel(Viewport viewport)
        {
            LevelRowDrawer row = new LevelRowDrawer();
            row.Owner = this;
            RebuildSlotIndex();
            float scale = 1f;
            if (IsMobilePlatform())
            {
                float totalWidth = 6 * ui.A(46f) + 5 * ui.A(5f) + ui.A(32f);
                float totalHeight = ui.A(70f) + ui.A(52f) + ui.A(16f) + 5 * (ui.A(46f) + ui.A(5f)) + ui.A(64f);
                // On mobile the whole layout scales to fit the viewport, clamped to 1..1.6. For
                // example, a fit of 1.3 makes each cell 1.3 times ui.A(46).
                scale = Math.Clamp(MathF.Min((viewport.Width - ui.A(16f)) / totalWidth, (viewport.Height - ui.A(24f)) / totalHeight), 1f, 1.6f);
            }
            int cellSize = (int)(ui.A(46f) * scale);
            int cellGap = (int)(ui.A(5f) * scale);
            int gridWidth = 6 * cellSize + 5 * cellGap;
            int panelWidth = Math.Min(gridWidth + ui.A(32f), viewport.Width - ui.A(16f));
            int materialSize = (int)(ui.A(52f) * scale);
            int panelHeight = Math.Min(ui.A(70f) + materialSize + ui.A(16f) + 5 * (cellSize + cellGap) + ui.A(64f), viewport.Height - ui.A(24f));
            Vector2 offset = GetPanelOffset("craft", panelWidth, panelHeight, viewport, 12);
            Rectangle panel = new Rectangle((viewport.Width - panelWidth) / 2 + (int)offset.X, (viewport.Height - panelHeight) / 2 + (int)offset.Y, panelWidth, panelHeight);
            ui.DrawDefaultPanel(panel);
            TryDragPanel("craft", 57, new Rectangle(panel.X, panel.Y, panelWidth, ui.A(34f)));
            int contentLeft = panel.X + ui.A(16f);
            int contentWidth = panelWidth - ui.A(32f);
            JobEntry job = jobs.FirstOrDefault((JobEntry q) => q.strength == currentJobId);
            ui.DrawTextCentered(cookingMode ? Localize("마법요리") : ((job != null) ? Localize(job.description) : Localize("제작")), new Rectangle(panel.X, panel.Y + ui.A(10f), panelWidth, ui.A(26f)), 17f, UiRenderer.TextLight);
            // Cooking always unlocks 5 material slots. Crafting unlocks 3, plus one at stamina 2
            // and another at stamina 3, so stamina 2 gives 4.
            row.UnlockedSlots = (cookingMode ? 5 : (3 + ((job != null && job.stamina >= 2) ? 1 : 0) + ((job != null && job.stamina >= 3) ? 1 : 0)));
            int y = panel.Y + ui.A(40f);
            // DrawMaterialSlot reports a click through ClickedSlot. The removal waits until after
            // the loop so indices do not shift while slots are drawn.
            row.ClickedSlot = -1;
            int materialPitch = materialSize + ui.A(10f);
            int materialLeft = contentLeft + (contentWidth - (5 * materialPitch - ui.A(10f))) / 2;
            for (int i = 0; i < 5; i++)
            {
                row.DrawMaterialSlot(new Rectangle(materialLeft + i * materialPitch, y, materialSize, materialSize), i);
            }
            y += materialSize + ui.A(6f);
            if (row.ClickedSlot >= 0)
            {
                // FlushPendingIds follows every change to the list, here and when a unit is added
                // below.
                pendingIds.RemoveAt(row.ClickedSlot);
                FlushPendingIds();
            }
            // The text is empty when nothing is picked or progress is negative. Otherwise it shows
            // progress as a percent, prefixed by chanceLabel when that is non-empty. When a label
            // is set and progress is 0, only the label is shown.
            string chanceText = ((pendingIds.Count != 0 && !(progress < 0.0)) ? ((chanceLabel.Length == 0) ? LocalizeFormat(" — 성공 확률 {0:0.#}%", progress) : ((!(progress > 0.0)) ? (" — " + chanceLabel) : LocalizeFormat(" — {0} 확률 {1:0.#}%", chanceLabel, progress))) : "");
            ui.DrawTextCentered(LocalizeFormat("재료 {0}/{1}{2}", pendingIds.Count, row.UnlockedSlots, chanceText), new Rectangle(panel.X, y, panelWidth, ui.A(16f)), 10f, (chanceText.Length > 0) ? new Color(255, 224, 130) : new Color(170, 182, 198));
            y += ui.A(18f);
            int gridLeft = contentLeft + (contentWidth - gridWidth) / 2;
            int firstRow = DrawScrollbar(new Rectangle(gridLeft, y, gridWidth, 5 * (cellSize + cellGap)), 6, cellSize + cellGap, 5);
            for (int j = firstRow * 6; j < (firstRow + 5) * 6 && j < ResolveSlotCount(); j++)
            {
                Rectangle cell = new Rectangle(gridLeft + j % 6 * (cellSize + cellGap), y + (j / 6 - firstRow) * (cellSize + cellGap), cellSize, cellSize);
                ui.RoundRect(cell, UiRenderer.Ink(150), ui.A(6f));
                Item item = slots[j];
                if (item == null)
                {
                    continue;
                }
                // Unusable items count as zero selected, so they never show a pick count or accept
                // picks.
                bool unusable = ((item.Location == "worn") || ContainsItem(item.Id) || IsMaterialTracked(item.Id));
                int selectedCount = (unusable ? 0 : pendingIds.Count((long q) => q == item.Id));
                // remaining is the quantity still free. For example, a stack of 5 with 2 picked
                // shows 2 in the centre and 3 in the corner.
                int remaining = item.Quantity - selectedCount;
                DrawSlot(cell, item);
                if (unusable)
                {
                    ui.Fill(cell, new Color(0, 0, 0, 150));
                }
                if (selectedCount > 0)
                {
                    // The overlay is darker once the whole stack is committed.
                    ui.Fill(cell, new Color(0, 0, 0, (remaining <= 0) ? 150 : 110));
                    string countText = $"{selectedCount}";
                    // The count is drawn with a one-pixel shadow. The fallback font system is
                    // preferred, and without either font it falls back to DrawTextCentered.
                    SpriteFontBase font = (fallbackFontSystem ?? fontSystem)?.GetFont(Math.Max(12, ui.A(15f)));
                    if (font != null)
                    {
                        Vector2 size = font.MeasureString(countText);
                        Vector2 position = new Vector2((float)cell.X + ((float)cell.Width - size.X) / 2f, (float)cell.Y + ((float)cell.Height - size.Y) / 2f);
                        SpriteBatchExtensions.DrawString(spriteBatch, font, countText, position + new Vector2(1f, 1f), new Color(0, 0, 0, 200));
                        SpriteBatchExtensions.DrawString(spriteBatch, font, countText, position, UiRenderer.Cyan(255));
                    } else
                    {
                        ui.DrawTextCentered(countText, cell, 15f, UiRenderer.Cyan(255));
                    }
                }
                if (item.Quantity > 1)
                {
                    ui.DrawText($"{remaining}", new Vector2((float)(cell.Right - ui.A(14f)), (float)(cell.Bottom - ui.A(15f))), 10f, (selectedCount > 0) ? new Color(255, 224, 130) : Color.White);
                }
                // autoEquip acts like a click on the cell under the pointer. Both flags are
                // cleared even when the add is refused because slots are full or the stack is used
                // up.
                if (!unusable && UiRenderer.Contains(cell, pointerPosition) && ((clickPending && !ui.IsDragging) || autoEquip))
                {
                    clickPending = false;
                    autoEquip = false;
                    if (pendingIds.Count < row.UnlockedSlots && remaining > 0)
                    {
                        pendingIds.Add(item.Id);
                        FlushPendingIds();
                    }
                }
            }
            int buttonHeight = ui.A(38f);
            int buttonWidth = (contentWidth - ui.A(10f)) / 2;
            int buttonY = panel.Bottom - buttonHeight - ui.A(12f);
            // In cooking mode this button also leaves the job mode and calls gameSession.EndCooking().
            if (ui.TextButton(new Rectangle(contentLeft, buttonY, buttonWidth, buttonHeight), cookingMode ? Localize("닫기") : Localize("뒤로"), 15f))
            {
                craftingOpen = false;
                pendingIds.Clear();
                if (cookingMode)
                {
                    cookingMode = false;
                    currentMode = InputState.UpperA;
                    gameSession?.EndCooking();
                }
            }
            // Start passes the current list and mode to StartCraft; the list is not cleared here.
            if (ui.TextButton(new Rectangle(contentLeft + buttonWidth + ui.A(10f), buttonY, buttonWidth, buttonHeight), Localize("시작"), 15f) && pendingIds.Count > 0)
            {
                gameSession?.StartCraft(pendingIds, cookingMode);
            }
        }

        /// <summary>
        /// Linear scan of the bag slots, skipping nulls; returns null when no slot holds the id.
        /// </summary>
        private Item FindItemById(long id)
        {
            Item[] array = slots;
            foreach (Item item in array)
            {
                if (item != null && item.Id == id)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Spacing rises 5 per level from 30 at level 1 or below to 50 from level 5 up.
        /// </summary>
        private static float GetBaseSpacing(int level)
        {
            return level switch
            {
                <= 1 => 30f,
                2 => 35f,
                3 => 40f,
                4 => 45f,
                _ => 50f,
            };
        }

        /// <summary>
        /// Resets the cooking state for a new attempt. heatTarget, heatTargetLow, gaugeStep and
        /// heatDecay keep their values until the next press rerolls them. The target grows with
        /// level from 100 to 200. startPercent, clamped to 0..50, pre-fills progress, so level 3
        /// with 25 starts at 35 of 140.
        /// </summary>
        private void ResetCooking(int level, int startPercent = 0)
        {
            gaugeValue = 0.0;
            heatLevel = 0.0;
            smoothedTarget = 0.0;
            cookingProgress = 0.0;
            tickAccumulator = 0f;
            animationFrame = 0;
            fireLeftHeld = (fireRightHeld = false);
            int target = level switch
            {
                <= 1 => 100,
                2 => 120,
                3 => 140,
                4 => 170,
                _ => 200,
            };
            cookingTarget = target;
            cookingProgress = (cookingTarget) * (double)MathHelper.Clamp(startPercent, 0, 50) / 100;
        }

        /// <summary>
        /// Runs one frame of the cooking minigame. Fire and water move the heat, heat sets a drift
        /// target for the gauge, and progress gains 1 on each 0.1 s tick that begins with the gauge
        /// in 44..65. Reaching cookingTarget calls FinishMinigame.
        /// </summary>
        private void DrawCookingScene(Viewport viewport, float deltaTime)
        {
            MixedState frameLayout = default;
            Rectangle frame = DrawTitledFrame(viewport, Localize("식장이"), 370, 252);
            (float, int, int) fit = ComputeFitScale(frame, 353, 230, ui.A(6f));
            frameLayout.Weight = fit.Item1;
            frameLayout.Index = fit.Item2;
            frameLayout.Count = fit.Item3;
            Rectangle fireButton = ScaledRect(133f, 172f, 56f, 52f, ref frameLayout);
            Rectangle waterButton = ScaledRect(208f, 172f, 56f, 52f, ref frameLayout);
            // Buttons test clickPosition, where the press began, so sliding off a held button
            // keeps it active.
            bool fire = pointerDown && UiRenderer.Contains(fireButton, clickPosition);
            bool water = pointerDown && UiRenderer.Contains(waterButton, clickPosition);
            if (!IsMobilePlatform() && !isPaused)
            {
                KeyboardState keyboard = Keyboard.GetState();
                // Comma or N counts as fire, and period or M counts as water, on non-mobile
                // platforms while not paused.
                fire |= CanAcceptKey(keyboard, Keys.OemComma) || CanAcceptKey(keyboard, Keys.N);
                water |= CanAcceptKey(keyboard, Keys.OemPeriod) || CanAcceptKey(keyboard, Keys.M);
            }
            // Blocking forces both inputs off, so held flags drop and the release codes are
            // logged.
            if (inputBlocked)
            {
                water = (fire = false);
            }
            // Only the press edge adds the 0.45 burst and rerolls the curve: heatTarget in [0.95, 1.25),
            // step in [0.06, 0.10) and decay in [0.008, 0.016).
            if (fire && !fireLeftHeld)
            {
                heatLevel = Math.Min(1.0, heatLevel + 0.45);
                heatTarget = 0.95 + Random.Shared.NextDouble() * 0.3;
                gaugeStep = 0.06 + Random.Shared.NextDouble() * 0.04;
                heatDecay = 0.008 + Random.Shared.NextDouble() * 0.008;
                LogEvent("F");
                HandleCommandCode("w0006");
            }
            // Releases log lowercase codes, while presses log uppercase ones.
            if (!fire && fireLeftHeld)
            {
                LogEvent("f");
            }
            // A water press rerolls heatTargetLow within [0.6, 0.9) and the step, but adds no
            // burst to the heat.
            if (water && !fireRightHeld)
            {
                heatTargetLow = 0.6 + Random.Shared.NextDouble() * 0.3;
                gaugeStep = 0.06 + Random.Shared.NextDouble() * 0.04;
                LogEvent("W");
                HandleCommandCode("w0006");
            }
            if (!water && fireRightHeld)
            {
                LogEvent("w");
            }
            // The held flags are stored after the edge checks, so the next frame compares against
            // this frame's state.
            fireLeftHeld = fire;
            fireRightHeld = water;
            tickAccumulator += deltaTime;
            // Fixed 0.1 s ticks run independently of frame rate. A 0.25 s frame runs two ticks and
            // carries 0.05.
            while (tickAccumulator >= 0.1f)
            {
                tickAccumulator -= 0.1f;
                animationFrame++;
                Random shared = Random.Shared;
                // Fire adds 0.16 per tick and water subtracts 0.16, so holding both roughly
                // cancels, apart from clamping. With neither held, the heat decays by heatDecay.
                if (fireLeftHeld)
                {
                    heatLevel = Math.Min(1.0, heatLevel + 0.16);
                }
                if (fireRightHeld)
                {
                    heatLevel = Math.Max(0.0, heatLevel - 0.16);
                } else if (!fireLeftHeld)
                {
                    heatLevel = Math.Max(0.0, heatLevel - heatDecay);
                }
                // Heat 0..1 maps linearly onto -heatTargetLow..heatTarget per tick. For example, with low
                // 0.75, heatTarget 1.1 and heat 0.5, the target is -0.75 + 1.85 * 0.5 = 0.175.
                double target = -heatTargetLow + (heatTarget + heatTargetLow) * heatLevel;
                // Holding water at zero heat pushes the target 0.25 lower, so the gauge drops
                // faster.
                if (fireRightHeld && heatLevel <= 0.0)
                {
                    target -= 0.25;
                }
                // smoothedTarget moves toward the target by at most gaugeStep per tick.
                if (smoothedTarget < target)
                {
                    smoothedTarget = Math.Min(target, smoothedTarget + gaugeStep);
                } else if (smoothedTarget > target)
                {
                    smoothedTarget = Math.Max(target, smoothedTarget - gaugeStep);
                }
                // Noise within ±0.03 is added to the per-tick drift.
                double delta = smoothedTarget + (shared.NextDouble() - 0.5) * 0.06;
                // The zone test uses the gauge before this tick's move. Mapping 0..99 onto 0..95
                // makes the 44..65 zone correspond to gaugeValue from about 45.85 up to 68.78.
                int level = (int)(gaugeValue / 99.0 * 95.0);
                if (level >= 44 && level <= 65)
                {
                    cookingProgress += 1.0;
                }
                gaugeValue += delta;
                if (gaugeValue < 0.0)
                {
                    gaugeValue = 0.0;
                }
                if (gaugeValue > 99.0)
                {
                    gaugeValue = 99.0;
                }
            }
            // The displayed gauge uses the same 0..95 mapping as the 95-pixel sprite.
            int gauge = (int)(gaugeValue / 99.0 * 95.0);
            Rectangle stoveRect = ScaledRect(71f, 10f, 247f, 102f, ref frameLayout);
            if (GetTextureCache().GetTexture("j0016", 6) != null)
            {
                DrawTexture("j0016", 6, stoveRect);
                Rectangle flameRect = ScaledRect(115f, 10f, 155f, 44f, ref frameLayout);
                if (heatLevel > 0.0)
                {
                    // Flame frames cycle through three 44-pixel rows of the sheet using
                    // animationFrame.
                    DrawTextureRegion("j0016", 7, flameRect, new Rectangle(0, animationFrame % 3 * 44, 155, 44), null);
                }
                if (fireRightHeld)
                {
                    DrawTextureRegion("j0016", 8, flameRect, new Rectangle(0, animationFrame % 3 * 44, 155, 44), null);
                }
            } else
            {
                ui.RoundRect(stoveRect, UiRenderer.Ink(190), ui.A(8f));
            }
            Rectangle gaugeRect = ScaledRect(32f, 10f, 20f, 95f, ref frameLayout);
            if (GetTextureCache().GetTexture("j0016", 5) != null)
            {
                // Rows 95 to 189 of the sheet draw the full gauge, then the upper sheet half
                // covers the empty height from the top. For example, gauge 60 covers the top 35
                // rows.
                DrawTextureRegion("j0016", 5, gaugeRect, new Rectangle(0, 95, 20, 95), null);
                int emptyHeight = 95 - gauge;
                if (emptyHeight > 0)
                {
                    DrawTextureRegion("j0016", 5, new Rectangle(gaugeRect.X, gaugeRect.Y, gaugeRect.Width, gaugeRect.Height * emptyHeight / 95), new Rectangle(0, 0, 20, emptyHeight), new Rectangle(0, 0, 20, 95));
                }
            } else
            {
                ui.RoundRect(gaugeRect, UiRenderer.Ink(170), ui.A(4f));
                // The fallback marks the 44..65 zone as a green band and colours the fill green
                // inside it, orange outside.
                int zoneTop = gaugeRect.Y + gaugeRect.Height - (int)((double)gaugeRect.Height * 65.0 / 95.0);
                int zoneBottom = gaugeRect.Y + gaugeRect.Height - (int)((double)gaugeRect.Height * 44.0 / 95.0);
                ui.Fill(new Rectangle(gaugeRect.X, zoneTop, gaugeRect.Width, Math.Max(2, zoneBottom - zoneTop)), new Color(60, 160, 90, 120));
                int fillHeight = (int)((double)gaugeRect.Height * (double)gauge / 95.0);
                bool inZone = gauge >= 44 && gauge <= 65;
                ui.Fill(new Rectangle(gaugeRect.X + 2, gaugeRect.Y + gaugeRect.Height - fillHeight, gaugeRect.Width - 4, fillHeight), inZone ? new Color(120, 230, 140) : new Color(240, 140, 90));
                ui.DrawText($"{gauge}", new Vector2(gaugeRect.X, (float)(gaugeRect.Y - ui.A(16f))), 12f, Color.White);
            }
            DrawTimerBar(ScaledRect(34f, 130f, 25f, 37f, ref frameLayout), frameLayout.Weight);
            // The fraction relies on the cookingTarget set by ResetCooking.
            DrawProgressBar(ScaledRect(110f, 136f, 175f, 27f, ref frameLayout), (float)(cookingProgress / (double)cookingTarget));
            if (GetTextureCache().GetTexture("j0015", 8) != null)
            {
                // The pressed state uses the sheet frame starting at row 53.
                DrawTextureRegion("j0015", 8, fireButton, new Rectangle(0, fireLeftHeld ? 53 : 0, 56, 52), null);
                DrawTextureRegion("j0015", 9, waterButton, new Rectangle(0, fireRightHeld ? 53 : 0, 56, 52), null);
            } else
            {
                ui.RoundRect(fireButton, fireLeftHeld ? new Color(220, 110, 70) : UiRenderer.Ink(190), ui.A(10f));
                ui.RoundRect(waterButton, fireRightHeld ? new Color(80, 140, 230) : UiRenderer.Ink(190), ui.A(10f));
                ui.DrawTextCentered(Localize("불"), fireButton, 14f, Color.White);
                ui.DrawTextCentered(Localize("찬물"), waterButton, 14f, Color.White);
            }
            // The info button ends the session with false, before the completion check runs.
            if (IsInfoButtonClicked(frame))
            {
                EndJobSession(false);
            }
            if (cookingProgress >= (double)cookingTarget)
            {
                FinishMinigame();
            }
        }

        /// <summary>
        /// Appends the code plus the tenths of a second since eventLogStartTicks, so "F37" is a
        /// fire press at 3.7 s. This happens only while activeMinigame is nonzero and the log holds
        /// fewer than 400 entries.
        /// </summary>
        private void LogEvent(string code)
        {
            if (activeMinigame != 0 && eventLog.Count < 400)
            {
                eventLog.Add(code + ((Environment.TickCount64 - eventLogStartTicks) / 100).ToString());
            }
        }

        /// <summary>
        /// Creates the cache on first use, stores it in the sound field, and returns that same
        /// instance afterwards.
        /// </summary>
        private ResampledTextureCache GetTextureCache()
        {
            return sound ?? (sound = new ResampledTextureCache(GraphicsDevice));
        }
    }

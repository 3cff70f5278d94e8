/*
 * Draws the job panel and its job-activity screens for the game client, handling input in the same
 * pass that draws each frame. DrawJobPanel first hands the frame to the craft, repair, refine or
 * stall screen when one of their flags is set. Otherwise it shows the selected job's portrait and
 * proficiency, a scrollable strip of known jobs that can be reordered by long-press, and buttons
 * that send a job change or start an activity. DrawCraftPanel moves inventory items into
 * capturedIds and sends them to start crafting. ResetGauge sets up the timed minigame that
 * DrawForgeScreen runs in fixed 0.1 s ticks, with AppendLog recording button presses and releases.
 * A click is shared through clickPending, and each handler clears it once it uses the click, so
 * one click triggers one action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using b;

namespace Client
{
    public partial class MainGame : Game
    {
        private void DrawJobPanel(Viewport viewport)
        {
            // The layout object carries the scale and strip geometry that its Scale and SlotX
            // helpers use later in this method.
            JobPanelLayout layout = new JobPanelLayout();
            layout.game = this;
            // These checks run in a fixed order, so if several activity flags are set, crafting
            // wins, then repair, refine and stall. A flag only opens its screen when HasKeyword
            // for that key is false.
            if (crafting && !HasKeyword("craft")) { DrawCraftPanel(viewport); return; }
            if (isActive && !HasKeyword("recolor")){ this.DrawRepairPanel2(viewport); return; }
            if (refineActive && !HasKeyword("refine")) { DrawRefineWindow(viewport); return; }
            if (isAwaitingStall && !HasKeyword("stallmanage")) { this.DrawStallManagePanel(viewport); return; }
            // A flag that is set but blocked by its keyword closes the panel to Idle instead of
            // falling through to the job view.
            if (crafting || isActive || refineActive || isAwaitingStall) { this.screen = ScreenState.Idle; return; }
            // CheckTabAvailable reports through the ref flag; when it sets it, the panel closes
            // instead of drawing.
            bool unavailable = false; this.CheckTabAvailable(ScreenState.Working, ref unavailable);
            if (unavailable) { this.screen = ScreenState.Idle; return; }
            // On mobile every layout.Scale value is 1.5 times larger. The clamps below keep the
            // window inside the viewport with a margin.
            layout.scale = IsMobilePlatform() ? 1.5f : 1f;
            int w = Math.Min(layout.Scale(254), viewport.Width - ui.Scale(16f));
            int h = Math.Min(layout.Scale(208) + ui.Scale(26f), viewport.Height - ui.Scale(24f));
            Vector2 offset = this.GetPanelPosition("job", w, h, viewport, 12);
            Rectangle rectangle = new Rectangle((viewport.Width - w) / 2 + (int)offset.X, (viewport.Height - h) / 2 + (int)offset.Y, w, h);
            ui.DrawWindow(rectangle);
            // The drag handle covers the title bar and the portrait area, down to design height
            // 124, so the job strip and buttons below it still take clicks.
            this.TryDragPanel("job", 56, new Rectangle(rectangle.X, rectangle.Y, w, ui.Scale(26f) + layout.Scale(124)));
            ui.DrawCenteredText(Localize("직업"), new Rectangle(rectangle.X, rectangle.Y + ui.Scale(8f), w, ui.Scale(22f)), 16f, UiRenderer.TitleColor);
            int px = rectangle.X;
            int py = rectangle.Y + ui.Scale(26f);
            // Job id 9 is handled separately: when it is selected and HasActiveEffect is true, the
            // panel shows a fixed refine view with no JobEntry.
            bool refining = selectedJobId == 9 && HasActiveEffect();
            // If no entry matches selectedJobId, the first job is used, so the portrait still
            // shows something after the selected job disappears. The result is null only when
            // refining or when the job list is empty.
            JobEntry job = refining ? null : jobs.FirstOrDefault((j) => j.JobId == selectedJobId) ?? jobs.FirstOrDefault();
            Rectangle portrait = new Rectangle(px + layout.Scale(12), py + layout.Scale(12), layout.Scale(75), layout.Scale(108));
            ui.FillRect(portrait, new Color(0, 0, 0, 210));
            if (job != null)
            {
                // If no texture exists for the job's own tier, the tier-4 slot of the same job is
                // tried before giving up.
                Texture2D texture = this.GetTextures().Get("c0007", this.ComputeSlotIndex(job.JobId, job.Tier)) ?? this.GetTextures().Get("c0007", this.ComputeSlotIndex(job.JobId, 4));
                if (texture != null)
                {
                    // Uses one scale factor for both axes so the texture fits the portrait without
                    // stretching, then centres it. Example: a 150x216 texture in a 75x108 box
                    // gives 0.5, drawn 75x108.
                    float fit = Math.Min((float)portrait.Width / texture.Width, (float)portrait.Height / texture.Height);
                    int drawWidth = (int)(texture.Width * fit);
                    int drawHeight = (int)(texture.Height * fit);
                    spriteBatch.Draw(texture, new Rectangle(portrait.X + (portrait.Width - drawWidth) / 2, portrait.Y + (portrait.Height - drawHeight) / 2, drawWidth, drawHeight), Color.White);
                }
            }
            // The tier is clamped to 1..5 before indexing gradeNames, so an out-of-range tier
            // shows the nearest grade name.
            string text = refining ? Localize("정제") : job != null ? Format("{0} {1}", new object[] { Localize(gradeNames[Math.Clamp(job.Tier, 1, 5)]), Localize(job.Tag) }) : Localize("직업 없음");
            ui.DrawText(text, new Vector2(px + layout.Scale(96), py + layout.Scale(14)), GetMinScale(15f), new Color(255, 255, 128));
            ui.DrawText(Localize("숙련도"), new Vector2(px + layout.Scale(96), py + layout.Scale(46)), GetMinScale(11f), new Color(180, 180, 180));
            Rectangle bar = new Rectangle(px + layout.Scale(143), py + layout.Scale(46), layout.Scale(93), layout.Scale(10));
            ui.FillRoundedRect(bar, UiRenderer.PanelColor(140), ui.Scale(3f));
            // Progress is OffsetX divided by Padding, clamped to 0..1. A Padding of 0 or less
            // counts as full. Example: 30/120 fills 25% of the bar.
            float val = refining ? 1f : job == null ? 0f : job.Padding > 0 ? MathHelper.Clamp((float)job.OffsetX / job.Padding, 0f, 1f) : 1f;
            // Fills below 3% are skipped, so the rounded fill is never drawn as a sliver.
            if (val > 0.03f) ui.FillRoundedRect(new Rectangle(bar.X, bar.Y, (int)(bar.Width * val), bar.Height), new Color(255, 128, 128), ui.Scale(3f));
            ui.DrawText(Localize("숙련치"), new Vector2(px + layout.Scale(96), py + layout.Scale(75)), GetMinScale(11f), new Color(180, 180, 180));
            // The 100L keeps OffsetX*100 in long arithmetic so large values cannot overflow int.
            // Example: 30 and 120 give "30/120(25%)".
            string text2 = refining ? "100/100(100%)" : job == null ? "-" : job.Padding > 0 ? $"{job.OffsetX}/{job.Padding}({(int)(job.OffsetX * 100L / job.Padding)}%)" : $"{job.OffsetX}(MAX)";
            ui.DrawText(text2, new Vector2(px + layout.Scale(96), py + layout.Scale(92)), GetMinScale(12f), Color.White);
            if (!jobsLoaded) ui.DrawText(Localize("직업 정보를 불러오는 중…"), new Vector2(px + layout.Scale(12), py + layout.Scale(126)), GetMinScale(11f), new Color(190, 200, 215));
            else if (jobs.Count == 0) ui.DrawText(Localize("직업 소개장에게 가서 직업을 얻어보세요!"), new Vector2(px + layout.Scale(12), py + layout.Scale(126)), GetMinScale(11f), new Color(190, 200, 215));
            // ids is the display order of the strip. Indexes from this list are used for
            // hit-testing, dragging and drawing, all in the same frame.
            List<int> ids = CollectKnownJobs();
            layout.spacing = layout.Scale(40);
            int slotSize = layout.Scale(34);
            // The strip is exactly five slots wide: four spacings plus one slot. At scale 1 that
            // is 4*40+34 = 194 pixels.
            layout.bounds = new Rectangle(px + layout.Scale(28), py + layout.Scale(128), 5 * layout.spacing - (layout.spacing - slotSize), slotSize + ui.Scale(9f));
            // Scroll range is the full strip width minus the visible width. Example at scale 1
            // with 7 jobs: 7*40 - 6 - 194 = 80.
            float maxScroll = Math.Max(0, ids.Count * layout.spacing - (layout.spacing - slotSize) - layout.bounds.Width);
            scrollOffset7 = MathHelper.Clamp(scrollOffset7, 0f, maxScroll);
            // A press is detected only on the frame the pointer goes down. wasPointerDown must be
            // updated here, every frame, for that edge to work.
            bool pressed = pointerDown && !wasPointerDown;
            wasPointerDown = pointerDown;
            // A press inside the strip starts a drag session. dragIndex2 records which slot, if
            // any, was under the pointer, along with the time of the press.
            if (pressed && UiRenderer.Contains(layout.bounds, pointerPosition))
            {
                draggingSlots = true;
                scrollStart = scrollOffset7;
                dragIndex2 = -1;
                for (int l = 0; l < ids.Count; l++)
                {
                    if (UiRenderer.Contains(new Rectangle(layout.SlotX(l), layout.bounds.Y, slotSize, slotSize), pointerPosition)) { dragIndex2 = l; dragStartTick = Environment.TickCount64; break; }
                }
            }
            if (draggingSlots && pointerDown)
            {
                if (dragItemId == 0)
                {
                    // Holding a slot for 400 ms without moving picks it up for reordering. Once
                    // the UI reports a drag instead, the strip scrolls by the pointer's horizontal
                    // travel since clickPosition.
                    if (dragIndex2 >= 0 && !ui.IsDragging() && Environment.TickCount64 - dragStartTick >= 400) dragItemId = ids[dragIndex2];
                    else if (ui.IsDragging()) scrollOffset7 = MathHelper.Clamp(scrollStart - (pointerPosition.X - clickPosition.X), 0f, maxScroll);
                }
                if (dragItemId != 0)
                {
                    int fromIndex = ids.IndexOf(dragItemId);
                    // The target index is the slot under the pointer in scrolled strip
                    // coordinates, clamped to the list. Example: pointer 90 px into the strip with
                    // scroll 40 and spacing 40 gives index 3.
                    int toIndex = Math.Clamp((int)((pointerPosition.X - layout.bounds.X + scrollOffset7) / layout.spacing), 0, ids.Count - 1);
                    if (fromIndex >= 0 && toIndex != fromIndex)
                    {
                        // Remove-then-insert shifts the jobs in between by one. knownJobs is
                        // replaced with the new order on every step of the drag.
                        ids.RemoveAt(fromIndex);
                        ids.Insert(toIndex, dragItemId);
                        knownJobs.Clear();
                        knownJobs.AddRange(ids);
                    }
                }
            }
            if (draggingSlots && !pointerDown)
            {
                if (dragItemId != 0)
                {
                    // Ending a reorder clears clickPending, so the release does not also select
                    // the slot under the pointer. It also saves the new order.
                    dragItemId = 0;
                    clickPending = false;
                    SaveSettings();
                }
                draggingSlots = false;
                dragIndex2 = -1;
            }
            // Drawing is clipped to the strip so partly scrolled slots are cut at its edges.
            Rectangle clip = ui.PushClip(layout.bounds);
            for (int index = 0; index < ids.Count; index++)
            {
                int slotJobId = ids[index];
                bool isRefine = slotJobId == 9;
                JobEntry slotJob = isRefine ? null : jobs.FirstOrDefault((j) => j.JobId == slotJobId);
                // The refine slot counts as selected only in the refining view. Other slots match
                // against the job being displayed, which may be the fallback first job.
                bool selected = isRefine ? refining : job != null && slotJobId == job.JobId;
                Rectangle slot = new Rectangle(layout.SlotX(index), layout.bounds.Y, slotSize, slotSize);
                // The dragged slot follows the pointer's x but stays inside the strip.
                if (slotJobId == dragItemId) slot.X = Math.Clamp((int)pointerPosition.X - slotSize / 2, layout.bounds.X, layout.bounds.Right - slotSize);
                // Slots entirely outside the visible strip are skipped for both drawing and
                // clicks.
                if (slot.Right < layout.bounds.X || slot.X > layout.bounds.Right) continue;
                ui.FillRect(slot, new Color(0, 0, 0, 210));
                // Icon frames come in pairs, with the second of each pair used when the slot is
                // selected. The refine slot uses 24/25; job 3, for example, uses 14/15.
                Texture2D icon = GetTextures().Get("j0022", isRefine ? 24 + (selected ? 1 : 0) : slotJobId * 2 + 8 + (selected ? 1 : 0));
                if (icon != null) this.spriteBatch.Draw(icon, slot, Color.White);
                else ui.DrawCenteredText(isRefine ? Localize("정") : slotJob != null ? Localize(slotJob.Tag).Substring(0, 1) : "?", slot, GetMinScale(14f), selected ? UiRenderer.AccentColor(255) : Color.White);
                if (slotJobId == dragItemId) ui.DrawRoundedOutline(slot, new Color(255, 220, 120), ui.Scale(2f));
                else if (selected) ui.DrawRoundedOutline(slot, UiRenderer.AccentColor(220), ui.Scale(2f));
                // The small dot marks the job currently held (jobId), which can differ from the
                // job being viewed.
                if (!isRefine && slotJobId == jobId) ui.FillRoundedRect(new Rectangle(slot.X + slot.Width / 2 - ui.Scale(2f), slot.Bottom + ui.Scale(3f), ui.Scale(5f), ui.Scale(5f)), UiRenderer.AccentColor(255), ui.Scale(2f));
                // The pointer must be inside both the slot and the visible strip, so a clipped
                // edge slot cannot be clicked through the area outside the strip.
                if (clickPending && !ui.IsDragging() && dragItemId == 0 && UiRenderer.Contains(slot, pointerPosition) && UiRenderer.Contains(layout.bounds, pointerPosition))
                {
                    clickPending = false;
                    selectedJobId = slotJobId;
                    // Choosing a slot only changes the view locally. A select request is sent only
                    // for a real job that differs from the current jobId.
                    if (!isRefine && slotJobId != jobId) this.Listener?.SendJobSelect(slotJobId);
                }
            }
            ui.PopClip(clip);
            // The arrows appear only when there is something to scroll, and each one hides at its
            // own end. Each click moves the strip by one slot spacing, clamped to the range.
            if (maxScroll > 0.5f)
            {
                Rectangle leftArrow = new Rectangle(layout.bounds.X - layout.Scale(15), layout.bounds.Y + (slotSize - layout.Scale(18)) / 2, layout.Scale(12), layout.Scale(18));
                Rectangle rightArrow = new Rectangle(layout.bounds.Right + layout.Scale(3), leftArrow.Y, layout.Scale(12), layout.Scale(18));
                if (scrollOffset7 > 0.5f)
                {
                    ui.DrawCenteredText("◀", leftArrow, GetMinScale(14f), UiRenderer.AccentColor(235));
                    if (clickPending && !ui.IsDragging() && UiRenderer.Contains(leftArrow, pointerPosition)) { clickPending = false; scrollOffset7 = MathHelper.Max(0f, scrollOffset7 - layout.spacing); }
                }
                if (scrollOffset7 < maxScroll - 0.5f)
                {
                    ui.DrawCenteredText("▶", rightArrow, GetMinScale(14f), UiRenderer.AccentColor(235));
                    if (clickPending && !ui.IsDragging() && UiRenderer.Contains(rightArrow, pointerPosition)) { clickPending = false; scrollOffset7 = MathHelper.Min(maxScroll, scrollOffset7 + layout.spacing); }
                }
            }
            // Only job id 4 at tier 2 or higher gets the middle repair button. Then three buttons
            // 70 wide sit at 12, 89 and 166 with 7 px gaps; otherwise two 102-wide buttons sit at
            // 12 and 134.
            bool canRepair = !refining && job != null && (job.JobId == 4) && job.Tier >= 2;
            int width = canRepair ? layout.Scale(70) : layout.Scale(102);
            int bottom = rectangle.Bottom - layout.Scale(26) - layout.Scale(10);
            Rectangle closeButton = new Rectangle(px + layout.Scale(12), bottom, width, layout.Scale(26));
            Rectangle activityButton = new Rectangle(px + (canRepair ? layout.Scale(166) : layout.Scale(134)), bottom, width, layout.Scale(26));
            if (canRepair && ui.Button(new Rectangle(px + layout.Scale(89), bottom, width, layout.Scale(26)), Localize("수선"), GetMinScale(13f))) this.BeginGame();
            // The button is drawn even with no job, but a click only acts when there is a job or
            // the refining view.
            if (ui.Button(activityButton, Localize("직업활동"), GetMinScale(13f)) && (job != null || refining))
            {
                if (refining) this.BeginRefine2(0L);
                else
                {
                    int activity = job.JobId;
                    if (activity >= 4 && activity <= 6) { crafting = true; cooking = false; capturedIds.Clear(); }
                    else if (activity == 7) { if (hasCookbook) this.BeginStallManage(); else this.ShowNotice(Localize("좌판 아이템을 더블클릭(더블탭)해 도시에서 좌판을 펴보세요"), null); }
                    else this.screen = ScreenState.Idle;
                }
            }
            if (ui.Button(closeButton, Localize("닫기"), GetMinScale(13f))) this.screen = ScreenState.Idle;
        }
        private void DrawCraftPanel(Viewport viewport)
        {
            CraftPanelLayout layout = new CraftPanelLayout();
            layout.game = this;
            // The inventory slot cache is refreshed before the item grid below reads
            // inventorySlots and VisibleSlotCount.
            RefreshSlotCache();
            float uiScale = 1f;
            if (this.IsMobilePlatform())
            {
                // On mobile the panel's design size at scale 1 is measured: six slots and five
                // gaps across, and header, material row, five grid rows and buttons down.
                float requiredWidth = 6f * (float)this.ui.Scale(46f) + 5f * (float)this.ui.Scale(5f) + (float)this.ui.Scale(32f);
                float requiredHeight = (float)this.ui.Scale(70f) + (float)this.ui.Scale(52f) + (float)this.ui.Scale(16f) + 5f * ((float)this.ui.Scale(46f) + (float)this.ui.Scale(5f)) + (float)this.ui.Scale(64f);
                // The fitting ratio is clamped to 1..1.6, so a small screen never shrinks the
                // layout below normal and a large one grows it at most 60%.
                uiScale = System.Math.Clamp(System.MathF.Min((viewport.Width - (float)this.ui.Scale(16f)) / requiredWidth, (viewport.Height - (float)this.ui.Scale(24f)) / requiredHeight), 1f, 1.6f);
            }
            int slotSize = (int)((float)this.ui.Scale(46f) * uiScale);
            int slotGap = (int)((float)this.ui.Scale(5f) * uiScale);
            int gridWidth = (6 * slotSize) + (5 * slotGap);
            int panelWidth = Math.Min(gridWidth + this.ui.Scale(32f), viewport.Width - this.ui.Scale(16f));
            int gridCell = (int)((float)this.ui.Scale(52f) * uiScale);
            // The height is header 70, one material cell, a 16 gap, five item rows and 64 for the
            // buttons, capped at the viewport minus a margin.
            int panelHeight = Math.Min((this.ui.Scale(70f) + gridCell) + this.ui.Scale(16f) + 5 * (slotSize + slotGap) + this.ui.Scale(64f), viewport.Height - this.ui.Scale(24f));
            Vector2 vector = this.GetPanelPosition("craft", panelWidth, panelHeight, viewport, 12);
            Rectangle rectangle = new Rectangle((viewport.Width - panelWidth) / 2 + (int)vector.X, (viewport.Height - panelHeight) / 2 + (int)vector.Y, panelWidth, panelHeight);
            this.ui.DrawWindow(rectangle);
            this.TryDragPanel("craft", 57, new Rectangle(rectangle.X, rectangle.Y, panelWidth, this.ui.Scale(34f)));
            int left = rectangle.X + this.ui.Scale(16f);
            int innerWidth = panelWidth - this.ui.Scale(32f);
            var first = jobs.FirstOrDefault((j) => j.JobId == selectedJobId);
            this.ui.DrawCenteredText(cooking ? Localize("마법요리") : ((first != null) ? Localize(first.Tag) : Localize("제작")), new Rectangle(rectangle.X, rectangle.Y + this.ui.Scale(10f), panelWidth, this.ui.Scale(26f)), 17f, UiRenderer.TitleColor);
            // Material limit: cooking always allows 5. Otherwise it is 3, plus one at tier 2 and
            // another at tier 3 or above, so tiers 1, 2 and 3+ allow 3, 4 and 5.
            layout.threshold = cooking ? 5 : 3 + ((first != null && first.Tier >= 2) ? 1 : 0) + ((first != null && first.Tier >= 3) ? 1 : 0);
            int finalY = rectangle.Y + this.ui.Scale(40f);
            // Within this method only DrawMaterialSlot can change selectedIndex. The removal it
            // requests is applied after all five slots are drawn, so capturedIds does not change
            // while the slots are still reading it.
            layout.selectedIndex = -1;
            int step = gridCell + this.ui.Scale(10f);
            int gridX = left + (innerWidth - (5 * step - this.ui.Scale(10f))) / 2;
            for (int slot = 0; slot < 5; slot++)
            {
                layout.DrawMaterialSlot(new Rectangle(gridX + slot * step, finalY, gridCell, gridCell), slot);
            }
            finalY += gridCell + this.ui.Scale(6f);
            if (layout.selectedIndex >= 0)
            {
                capturedIds.RemoveAt(layout.selectedIndex);
                this.FlushCapturedIds();
            }
            // The suffix is empty with no materials or a negative lastSyncTime. With no
            // chanceLabel it shows a generic rate, for example 42.5 shows as "42.5%" and 40 as
            // "40%". A zero or less rate with a label shows the label alone.
            string chance = capturedIds.Count == 0 || lastSyncTime < 0d ? "" : chanceLabel.Length == 0 ? Format(" — 성공 확률 {0:0.#}%", new object[] { lastSyncTime }) : lastSyncTime > 0d ? Format(" — {0} 확률 {1:0.#}%", new object[] { chanceLabel, lastSyncTime }) : " — " + chanceLabel;
            this.ui.DrawCenteredText(Format("재료 {0}/{1}{2}", new object[] { capturedIds.Count, layout.threshold, chance }), new Rectangle(rectangle.X, finalY, panelWidth, this.ui.Scale(16f)), 10f, chance.Length > 0 ? new Color(255, 224, 130) : new Color(170, 182, 198));
            finalY += this.ui.Scale(18f);
            int gridLeft = left + (innerWidth - gridWidth) / 2;
            // DrawItemScrollbar returns the first visible row of a 6-column grid that shows 5 rows
            // at a time.
            int firstRow = this.DrawItemScrollbar(new Rectangle(gridLeft, finalY, gridWidth, 5 * (slotSize + slotGap)), 6, slotSize + slotGap, 5);
            // Draws at most 30 cells starting at the scrolled row, stopping early at
            // VisibleSlotCount.
            for (int index = firstRow * 6; index < (firstRow + 5) * 6 && index < VisibleSlotCount(); index++)
            {
                Rectangle rectangle2 = new Rectangle(gridLeft + index % 6 * (slotSize + slotGap), finalY + (index / 6 - firstRow) * (slotSize + slotGap), slotSize, slotSize);
                this.ui.FillRoundedRect(rectangle2, UiRenderer.PanelColor(150), this.ui.Scale(6f));
                Item item = inventorySlots[index];
                if (item != null)
                {
                    // Worn, listed or already queued items are dimmed and cannot be chosen. Their
                    // used count is forced to 0.
                    bool flag = item.Status == "worn" || this.IsItemListed(item.Id) || this.IsMaterialQueued(item.Id);
                    // capturedIds holds one entry per unit chosen, so counting an id gives how
                    // many of that stack are in use. Example: a stack of 3 chosen twice leaves 1.
                    int used = flag ? 0 : capturedIds.Count((id) => id == item.Id);
                    int remaining = item.Count - used;
                    this.DrawStackItem(rectangle2, item);
                    if (flag) this.ui.FillRect(rectangle2, new Color(0, 0, 0, 150));
                    if (used > 0)
                    {
                        this.ui.FillRect(rectangle2, new Color(0, 0, 0, (remaining <= 0) ? 150 : 110));
                        string text = $"{used}";
                        // The fallback font is preferred, and the size never goes below 12.
                        // Without any font system, the text goes through ui.DrawCenteredText
                        // instead.
                        SpriteFontBase spriteFontBase = (this.fallbackFontSystem ?? this.fontSystem)?.GetFont(Math.Max(12, this.ui.Scale(15f)));
                        if (spriteFontBase != null)
                        {
                            Vector2 vector2 = spriteFontBase.MeasureString(text, default(Vector2?), 0f, 0f, FontSystemEffect.None, 0);
                            Vector2 vector3 = new Vector2((float)rectangle2.X + ((float)rectangle2.Width - vector2.X) / 2f, (float)rectangle2.Y + ((float)rectangle2.Height - vector2.Y) / 2f);
                            // A dark copy offset by one pixel is drawn first as a shadow under the
                            // accent-coloured count.
                            SpriteBatchExtensions.DrawString(this.spriteBatch, spriteFontBase, text, vector3 + new Vector2(1f, 1f), new Color(0, 0, 0, 200), 0f, default(Vector2), default(Vector2?), 0f, 0f, 0f, TextStyle.None, FontSystemEffect.None, 0);
                            SpriteBatchExtensions.DrawString(this.spriteBatch, spriteFontBase, text, vector3, UiRenderer.AccentColor(255), 0f, default(Vector2), default(Vector2?), 0f, 0f, 0f, TextStyle.None, FontSystemEffect.None, 0);
                        }
                        else
                        {
                            this.ui.DrawCenteredText(text, rectangle2, 15f, UiRenderer.AccentColor(255));
                        }
                    }
                    if (item.Count > 1) this.ui.DrawText($"{remaining}", new Vector2((float)(rectangle2.Right - this.ui.Scale(14f)), (float)(rectangle2.Bottom - this.ui.Scale(15f))), 10f, (used > 0) ? new Color(255, 224, 130) : Color.White);
                    if (!flag && UiRenderer.Contains(rectangle2, this.pointerPosition))
                    {
                        // allowAutoEquip acts like a click on the hovered item. Both it and
                        // clickPending are cleared even when the item cannot be added.
                        if ((this.clickPending && !this.ui.IsDragging()) || this.allowAutoEquip)
                        {
                            this.clickPending = false;
                            this.allowAutoEquip = false;
                            // A unit is added only while under the material limit and while the
                            // stack still has unused units.
                            if (capturedIds.Count < layout.threshold && remaining > 0)
                            {
                                capturedIds.Add(item.Id);
                                this.FlushCapturedIds();
                            }
                        }
                    }
                }
            }
            int buttonHeight = this.ui.Scale(38f);
            int buttonWidth = (innerWidth - this.ui.Scale(10f)) / 2;
            int buttonY = rectangle.Bottom - buttonHeight - this.ui.Scale(12f);
            Rectangle rectangle3 = new Rectangle(left, buttonY, buttonWidth, buttonHeight);
            if (this.ui.Button(rectangle3, cooking ? Localize("닫기") : Localize("뒤로"), 15f))
            {
                crafting = false;
                capturedIds.Clear();
                if (cooking)
                {
                    cooking = false;
                    this.screen = ScreenState.Idle;
                    this.Listener?.SendCookCancel();
                }
            }
            // The Start button is always drawn, but the request is sent only when at least one
            // material is chosen.
            if (this.ui.Button(new Rectangle(left + buttonWidth + this.ui.Scale(10f), buttonY, buttonWidth, buttonHeight), Localize("시작"), 15f) && capturedIds.Count > 0)
            {
                this.Listener?.SendCraftStart(capturedIds, cooking);
            }
        }
        /// <summary>
        /// A linear scan that returns the first inventory item with the id, or null when none
        /// matches.
        /// </summary>
        private Item FindItem3(long id)
        {
            foreach (Item item in this.inventorySlots)
            {
                if (item != null && item.Id == id)
                {
                    return item;
                }
            }
            return null;
        }
        /// <summary>
        /// Levels 0 and 1 share the smallest size. Every level above 4, and any negative level,
        /// falls to the default 50.
        /// </summary>
        private static float GetSlotSize(int level)
        {
            switch (level)
            {
                case 0:
                case 1:
                    return 30;
                case 2:
                    return 35;
                case 3:
                    return 40;
                case 4:
                    return 45;
                default:
                    return 50;
            }
        }
        /// <summary>
        /// Clears all minigame state, including the held-button flags, so a button still down from
        /// before counts as a new press.
        /// </summary>
        private void ResetGauge(int level, int bonus = 0)
        {
            gaugeValue = 0;
            heatLevel = 0;
            gaugeTrend = 0;
            successCount2 = 0;
            tickAccumulator = 0;
            frameCounter2 = 0;
            fireHeld = waterHeld = false;
            switch (level)
            {
                case 0:
                case 1:
                    gaugeTarget = 100;
                    break;
                case 2:
                    gaugeTarget = 120;
                    break;
                case 3:
                    gaugeTarget = 140;
                    break;
                case 4:
                    gaugeTarget = 170;
                    break;
                default:
                    gaugeTarget = 200;
                    break;
            }
            // The bonus, clamped to 0..50, pre-fills progress as a percent of the target. Example:
            // level 3 (target 140) with bonus 20 starts at 28.
            successCount2 = gaugeTarget * MathHelper.Clamp(bonus, 0, 50) / 100.0;
        }

        private void DrawForgeScreen(Viewport viewport, float elapsed)
        {
            ForgeLayout layout = default;
            Rectangle rectangle = DrawPanel(viewport, Localize("식장이"), 370, 252);
            // FitImage returns three values that MapRectangle uses through the layout to place
            // points from the 353x230 design image inside the panel.
            System.ValueTuple<float, int, int> tuple = FitImage(rectangle, 353, 230, ui.Scale(6f));
            layout.Delay = tuple.Item1;
            layout.Frame = tuple.Item2;
            layout.Step = tuple.Item3;
            Rectangle fireButton = MapRectangle(133f, 172f, 56f, 52f, ref layout);
            Rectangle waterButton = MapRectangle(208f, 172f, 56f, 52f, ref layout);
            // The buttons test the point where the press started (clickPosition), not the current
            // pointer, so sliding off a held button keeps it held.
            bool fire = pointerDown && UiRenderer.Contains(fireButton, clickPosition);
            bool water = pointerDown && UiRenderer.Contains(waterButton, clickPosition);
            if (!IsMobilePlatform() && !isPendingClose)
            {
                KeyboardState state = Keyboard.GetState();
                fire |= IsKeyPressed(state, Keys.OemComma) || IsKeyPressed(state, Keys.N);
                water |= IsKeyPressed(state, Keys.OemPeriod) || IsKeyPressed(state, Keys.M);
            }
            // While forgeLocked is set, all input is ignored, and the ticks below treat both
            // buttons as released.
            if (forgeLocked) fire = water = false;
            // On a fresh fire press, heat jumps by 0.45 (capped at 1) and the fire speed, trend
            // step and cooldown are re-rolled, to 0.95..1.25, 0.06..0.10 and 0.008..0.016.
            if (fire && !fireHeld)
            {
                heatLevel = Math.Min(1, heatLevel + 0.45);
                fireSpeedMax = 0.95 + Random.Shared.NextDouble() * 0.3;
                gaugeStep = 0.06 + Random.Shared.NextDouble() * 0.04;
                heatCooldown = 0.008 + Random.Shared.NextDouble() * 0.008;
                AppendLog("F");
                PlaySound("w0006");
            }
            // Presses log as capital letters and releases as lower case, so the log records each
            // press and release separately.
            if (!fire && fireHeld) AppendLog("f");
            if (water && !waterHeld)
            {
                // A fresh water press re-rolls the water speed to 0.6..0.9 and the step. It does
                // not change heat directly.
                waterSpeedMax = 0.6 + Random.Shared.NextDouble() * 0.3;
                gaugeStep = 0.06 + Random.Shared.NextDouble() * 0.04;
                AppendLog("W");
                PlaySound("w0006");
            }
            if (!water && waterHeld) AppendLog("w");
            fireHeld = fire;
            waterHeld = water;
            tickAccumulator += elapsed;
            // The simulation advances in fixed 0.1 s ticks, so behaviour does not depend on frame
            // rate. A slow frame runs several ticks at once.
            for (; tickAccumulator >= 0.1f; tickAccumulator -= 0.1f)
            {
                frameCounter2++;
                Random shared = Random.Shared;
                // Each held button moves heat by 0.16 per tick, so holding both cancels out apart
                // from clamping. Heat cools by heatCooldown only when neither button is held.
                if (fireHeld) heatLevel = Math.Min(1, heatLevel + 0.16);
                if (waterHeld) heatLevel = Math.Max(0, heatLevel - 0.16);
                else if (!fireHeld) heatLevel = Math.Max(0, heatLevel - heatCooldown);
                // The target trend runs linearly from -waterSpeedMax at heat 0 to fireSpeedMax at
                // heat 1. Example: heat 0.5 with 1.1 and 0.7 gives -0.7 + 1.8*0.5 = 0.2.
                double target = -waterSpeedMax + (fireSpeedMax + waterSpeedMax) * heatLevel;
                if (waterHeld && heatLevel <= 0) target -= 0.25;

                // The trend moves toward the target by at most gaugeStep per tick, which gives the
                // gauge some inertia.
                if (gaugeTrend < target) gaugeTrend = Math.Min(target, gaugeTrend + gaugeStep);
                else if (gaugeTrend > target) gaugeTrend = Math.Max(target, gaugeTrend - gaugeStep);
                // Noise of up to ±0.03 is added to each tick's movement.
                double delta = gaugeTrend + (shared.NextDouble() - 0.5) * 0.06;
                // The level maps gaugeValue 0..99 onto 0..95 and is read before this tick's move.
                // Example: 50 gives 47, inside the 44..65 band, so it counts toward success.
                int level = (int)(gaugeValue / 99.0 * 95.0);
                if (level >= 44 && level <= 65) ++successCount2;
                gaugeValue += delta;
                if (gaugeValue < 0.0) gaugeValue = 0.0;
                if (gaugeValue > 99.0) gaugeValue = 99.0;
            }
            int gaugeLevel = (int)(gaugeValue / 99.0 * 95.0);
            Rectangle furnace = MapRectangle(71f, 10f, 247f, 102f, ref layout);
            if (GetTextures().Get("j0016", 6) != null)
            {
                DrawTexture("j0016", 6, furnace);
                Rectangle flame = MapRectangle(115f, 10f, 155f, 44f, ref layout);
                // The flame sheet has 3 frames, each 44 px tall, advanced once per simulation
                // tick.
                if (heatLevel > 0.0) DrawTextureRegion("j0016", 7, flame, new Rectangle(0, (frameCounter2 % 3) * 44, 155, 44), null);
                if (waterHeld) DrawTextureRegion("j0016", 8, flame, new Rectangle(0, (frameCounter2 % 3) * 44, 155, 44), null);
            }
            else ui.FillRoundedRect(furnace, UiRenderer.PanelColor(190), ui.Scale(8f));
            Rectangle gauge = MapRectangle(32f, 10f, 20f, 95f, ref layout);
            if (GetTextures().Get("j0016", 5) != null)
            {
                // The lower half of the sheet, rows 95 to 190, is the full gauge. The top rows of
                // the upper half are drawn over it to cover the empty part.
                DrawTextureRegion("j0016", 5, gauge, new Rectangle(0, 95, 20, 95), null);
                int empty = 95 - gaugeLevel;
                if (empty > 0) DrawTextureRegion("j0016", 5, new Rectangle(gauge.X, gauge.Y, gauge.Width, gauge.Height * empty / 95), new Rectangle(0, 0, 20, empty), new Rectangle(0, 0, 20, 95));
            }
            else
            {
                ui.FillRoundedRect(gauge, UiRenderer.PanelColor(170), ui.Scale(4f));
                // Without textures, the band from level 44 to 65 is shaded and the fill turns
                // green inside it, matching the success test in the tick loop.
                int y = (gauge.Y + gauge.Height) - (int)(gauge.Height * 65 / 95.0);
                int bottom = (gauge.Y + gauge.Height) - (int)(gauge.Height * 44 / 95.0);
                ui.FillRect(new Rectangle(gauge.X, y, gauge.Width, Math.Max(2, bottom - y)), new Color((byte)60, (byte)160, (byte)90, (byte)120));
                int fill = (int)(gauge.Height * gaugeLevel / 95.0);
                bool inBand = gaugeLevel >= 44 && !(gaugeLevel > 65);
                ui.FillRect(new Rectangle(gauge.X + 2, (gauge.Y + gauge.Height) - fill, gauge.Width - 4, fill), inBand ? new Color(120, 230, 140) : new Color(240, 140, 90));
                ui.DrawText($"{gaugeLevel}", new Vector2(gauge.X, gauge.Y - ui.Scale(16f)), 12f, Color.White);
            }
            DrawTimerBar(MapRectangle(34f, 130f, 25f, 37f, ref layout), layout.Delay);
            // Progress is success ticks over gaugeTarget. Once it reaches the target, the results
            // are submitted.
            DrawGauge(MapRectangle(110f, 136f, 175f, 27f, ref layout), (float)(successCount2 / gaugeTarget));
            if (GetTextures().Get("j0015", 8) != null)
            {
                // Sprite frames are stacked vertically, with the pressed frame starting at y 53.
                DrawTextureRegion("j0015", 8, fireButton, new Rectangle(0, fireHeld ? 53 : 0, 56, 52), null);
                DrawTextureRegion("j0015", 9, waterButton, new Rectangle(0, waterHeld ? 53 : 0, 56, 52), null);
            }
            else
            {
                ui.FillRoundedRect(fireButton, fireHeld ? new Color(220, 110, 70) : UiRenderer.PanelColor(190), ui.Scale(10f));
                ui.FillRoundedRect(waterButton, waterHeld ? new Color(80, 140, 230) : UiRenderer.PanelColor(190), ui.Scale(10f));
                ui.DrawCenteredText(Localize("불"), fireButton, 14f, Color.White);
                ui.DrawCenteredText(Localize("찬물"), waterButton, 14f, Color.White);
            }
            if (IsCloseClicked(rectangle)) EndTask(false);
            if (successCount2 >= gaugeTarget) SubmitResults();
        }
        /// <summary>
        /// Entries are recorded only while pendingRequests is nonzero, and at most 400 are kept.
        /// Each one carries tenths of a second since logStartTick, so a fire press at 2.35 s
        /// becomes "F23".
        /// </summary>
        private void AppendLog(string entry)
        {
            if (pendingRequests != 0 && eventLog.Count < 400)
            {
                eventLog.Add(entry + ((Environment.TickCount64 - logStartTick) / 100L).ToString());
            }
        }
        /// <summary>
        /// The loader is created on first use with the current graphics device and reused on later
        /// calls.
        /// </summary>
        private TextureLoader GetTextures()
        {
            return this.textureLoader ?? (this.textureLoader = new TextureLoader(base.GraphicsDevice));
        }
    }
}

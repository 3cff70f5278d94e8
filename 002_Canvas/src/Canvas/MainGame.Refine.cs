/*
 * Draws and drives the refine panel, a lane-tapping minigame, and a few panel helpers, all sharing
 * MainGame's per-frame input and layout state. The refine panel caches inventory items by slot,
 * shows up to three chosen materials above a scrollable six-column grid, and turns taps or long
 * presses on the grid into TrackMaterial calls. While the refine cooldown runs, the panel shows a
 * progress view with a two-step cancel instead. InitializeRound fills a 10×1000 note grid and sets
 * the score target, and DrawMinigame, which reads the arrays InitializeRound allocates, scrolls
 * that grid, scores presses and finishes the round at the target. The rest draws an item preview,
 * stat bars and a pentagon stat radar, or resets open-panel flags.
 */
using App.Region;
using FontStashSharp;

namespace Canvas
{
    public partial class MainGame : Microsoft.Xna.Framework.Game
    {
        private void DrawRefinePanel(Microsoft.Xna.Framework.Graphics.Viewport viewport)
        {
            // The slot array is rebuilt only when the inventory revision changes, so the per-frame
            // grid draw reads a cached array instead of scanning every item.
            if (slotVersion != inventory.Revision)
            {
                slotVersion = inventory.Revision;
                System.Array.Clear(slots, 0, slots.Length);
                foreach (Item entry in inventory.Items)
                {
                    // Casting to uint rejects negative and too-large slots with a single compare,
                    // because -1 becomes 4294967295. When two items share a slot, the later one
                    // wins.
                    if ((uint)entry.Slot < (uint)slots.Length)
                    {
                        slots[entry.Slot] = entry;
                    }
                }
            }

            cellSize2 = 0;
            bool busy = IsCooldownActive2();
            int slot = ui.Sc(46f);
            int gap = ui.Sc(5f);
            // Six slots and five gaps. In unscaled units this is 6×46 + 5×5 = 301, and the panel
            // adds 32 of padding for 333, capped at viewport width minus 16.
            int boardWidth = 6 * slot + 5 * gap;
            int panelWidth = System.Math.Min(boardWidth + ui.Sc(32f), viewport.Width - ui.Sc(16f));
            int machineSlot = ui.Sc(52f);
            // The idle height stacks the title area, the machine row, the hint, five grid rows and
            // the button row: 70+52+16+5×51+64 = 457 unscaled. Both heights are capped at viewport
            // height minus 24.
            int panelHeight = busy
                ? System.Math.Min(ui.Sc(300f), viewport.Height - ui.Sc(24f))
                : System.Math.Min(ui.Sc(70f) + machineSlot + ui.Sc(16f) + 5 * (slot + gap) + ui.Sc(64f), viewport.Height - ui.Sc(24f));
            // The panel is centred in the viewport and then shifted by the offset stored under the
            // "refine" key, which TryDragPanel updates.
            Microsoft.Xna.Framework.Vector2 offset = GetPanelOffset("refine", panelWidth, panelHeight, viewport, 12);
            Microsoft.Xna.Framework.Rectangle panel = new(
                (viewport.Width - panelWidth) / 2 + (int)offset.X,
                (viewport.Height - panelHeight) / 2 + (int)offset.Y,
                panelWidth,
                panelHeight);
            refineBounds = panel;
            // exclusionRect takes the panel rectangle only in the LowerB input mode.
            if (currentMode == InputState.LowerB)
            {
                exclusionRect = panel;
            }

            ui.DrawPanel(panel);
            // Only the top 34-unit strip with the title acts as the drag handle.
            TryDragPanel("refine", 59, new Microsoft.Xna.Framework.Rectangle(panel.X, panel.Y, panelWidth, ui.Sc(34f)));
            int inset = panel.X + ui.Sc(16f);
            int innerWidth = panelWidth - ui.Sc(32f);
            ui.DrawTextCentered(GetJobTimeLabel(busy), new Microsoft.Xna.Framework.Rectangle(panel.X, panel.Y + ui.Sc(10f), panelWidth, ui.Sc(26f)), 17f, UiRenderer.TitleColor);

            if (busy)
            {
                // The remaining time is clamped at zero. Progress is the used fraction: with
                // cooldownMs 10000 and msLeft 2500 it is 0.75. A zero cooldownMs yields 0, which
                // avoids dividing by zero.
                long msLeft = System.Math.Max(0L, cooldownEnd - System.Environment.TickCount64);
                float progress = cooldownMs > 0 ? 1f - (float)msLeft / cooldownMs : 0f;
                progress = System.Math.Clamp(progress, 0f, 1f);
                int stripTop = panel.Y + ui.Sc(44f);
                int cell = machineSlot + ui.Sc(10f);
                // The three machine cells are centred. Their span is 3×cell minus one trailing
                // gap, 3×62−10 = 176 unscaled.
                int stripLeft = inset + (innerWidth - (3 * cell - ui.Sc(10f))) / 2;
                for (int i = 0; i < 3; i++)
                {
                    Microsoft.Xna.Framework.Rectangle rect = new(stripLeft + i * cell, stripTop, machineSlot, machineSlot);
                    ui.Fill(rect, new Microsoft.Xna.Framework.Color(0, 0, 0, 210));
                    ui.DrawOutline(rect, UiRenderer.Steel(120), ui.Sc(1f));
                    if (i < materialIds.Count)
                    {
                        Item? item = FindItemById(materialIds[i]);
                        if (item != null)
                        {
                            DrawSlot(rect, item);
                        }
                    }
                }

                int progressTop = stripTop + machineSlot + ui.Sc(10f);
                ui.DrawTextCentered(Localize("정제 중…"), new Microsoft.Xna.Framework.Rectangle(panel.X, progressTop, panelWidth, ui.Sc(24f)), 15f, UiRenderer.Cyan(255));
                Microsoft.Xna.Framework.Rectangle bar = new(inset, progressTop + ui.Sc(32f), innerWidth, ui.Sc(14f));
                ui.RoundRect(bar, UiRenderer.Ink(180), bar.Height / 2);
                int fill = (int)(bar.Width * progress);
                // The fill is drawn only when it is wider than 2 pixels, so the bar shows just its
                // track near the start.
                if (fill > 2)
                {
                    ui.RoundRect(new Microsoft.Xna.Framework.Rectangle(bar.X, bar.Y, fill, bar.Height), UiRenderer.Cyan(200), bar.Height / 2);
                }

                // Adding 999 before dividing rounds up to whole seconds: 1001 ms shows 2, 1000 ms
                // shows 1, and 0 ms shows 0.
                ui.DrawTextCentered(FormatLocalized("{0}초 남음", new object[] { (msLeft + 999L) / 1000L }), new Microsoft.Xna.Framework.Rectangle(panel.X, bar.Bottom + ui.Sc(8f), panelWidth, ui.Sc(20f)), 13f, Microsoft.Xna.Framework.Color.White);
                // cooldownNotified switches both the text and its colour between the normal
                // running notice and the cancel warning.
                ui.DrawWrappedText(cooldownNotified ? Localize("취소하면 넣은 재료는 돌아오지 않고 결과물도 없어요. 정말 취소할까요?") : Localize("창을 닫아도 정제는 계속돼요. 끝나면 알려드릴게요."), new Microsoft.Xna.Framework.Rectangle(inset, bar.Bottom + ui.Sc(32f), innerWidth, ui.Sc(36f)), 11.5f, cooldownNotified ? new Microsoft.Xna.Framework.Color(255, 208, 140) : new Microsoft.Xna.Framework.Color(170, 182, 198));
                int actionsHeight = ui.Sc(38f);
                int cancelActionWidth = (innerWidth - ui.Sc(10f)) / 2;
                int cancelActionY = panel.Bottom - actionsHeight - ui.Sc(12f);
                // Cancelling takes two steps. The first left button only sets cooldownNotified,
                // and then the left button clears it again while the right one calls
                // FlushPendingRepair.
                if (cooldownNotified)
                {
                    if (ui.Button(new Microsoft.Xna.Framework.Rectangle(inset, cancelActionY, cancelActionWidth, actionsHeight), Localize("아니요"), 15f))
                    {
                        cooldownNotified = false;
                    }

                    if (ui.Button(new Microsoft.Xna.Framework.Rectangle(inset + cancelActionWidth + ui.Sc(10f), cancelActionY, cancelActionWidth, actionsHeight), Localize("취소 확정"), 15f))
                    {
                        FlushPendingRepair();
                    }
                }
                else
                {
                    if (ui.Button(new Microsoft.Xna.Framework.Rectangle(inset, cancelActionY, cancelActionWidth, actionsHeight), Localize("정제 취소"), 15f))
                    {
                        cooldownNotified = true;
                    }

                    // This button hides the panel and returns to UpperA without touching the
                    // cooldown, so the job keeps running.
                    if (ui.Button(new Microsoft.Xna.Framework.Rectangle(inset + cancelActionWidth + ui.Sc(10f), cancelActionY, cancelActionWidth, actionsHeight), Localize("닫기 (계속 진행)"), 15f))
                    {
                        refineMode = false;
                        cooldownNotified = false;
                        currentMode = InputState.UpperA;
                    }
                }

                // Returning here skips the idle layout, so nothing below is drawn or clickable
                // during the cooldown.
                return;
            }

            int rowY = panel.Y + ui.Sc(40f);
            int step = machineSlot + ui.Sc(10f);
            int left = inset + (innerWidth - (3 * step - ui.Sc(10f))) / 2;
            // The clicked machine cell is only recorded inside the loop. RemoveMaterialAt runs
            // once, after all three cells have been drawn from materialIds.
            int pickedSlot = -1;
            for (int i = 0; i < 3; i++)
            {
                Microsoft.Xna.Framework.Rectangle rect = new(left + i * step, rowY, machineSlot, machineSlot);
                ui.Fill(rect, new Microsoft.Xna.Framework.Color(0, 0, 0, 210));
                ui.DrawOutline(rect, UiRenderer.Steel(120), ui.Sc(1f));
                if (i < materialIds.Count)
                {
                    Item? item = FindItemById(materialIds[i]);
                    if (item != null)
                    {
                        DrawSlot(rect, item);
                    }

                    // The count badge appears only when more than one unit of that material is in
                    // the machine.
                    if (materialCounts.TryGetValue(materialIds[i], out int count) && count > 1)
                    {
                        ui.DrawText($"x{count}", new Microsoft.Xna.Framework.Vector2(rect.X + ui.Sc(3f), rect.Bottom - ui.Sc(16f)), 11f, UiRenderer.Cyan(255));
                    }

                    // A click or autoEquip on a filled machine cell consumes both flags, so the
                    // same press cannot also add an inventory item further down this frame.
                    if (!busy && UiRenderer.Contains(rect, pointerPosition) && ((clickPending && !ui.IsInputCaptured()) || autoEquip))
                    {
                        clickPending = false;
                        autoEquip = false;
                        pickedSlot = i;
                    }
                }
            }

            if (pickedSlot >= 0)
            {
                RemoveMaterialAt(pickedSlot);
            }

            rowY += machineSlot + ui.Sc(6f);
            string hint = busy
                ? FormatLocalized("정제 중… {0}초 남음", new object[] { System.Math.Max(0L, (cooldownEnd - System.Environment.TickCount64 + 999L) / 1000L) })
                : GetMaterialSummary();
            ui.DrawTextCentered(hint, new Microsoft.Xna.Framework.Rectangle(panel.X, rowY, panelWidth, ui.Sc(16f)), 10f, busy ? UiRenderer.Cyan(255) : new Microsoft.Xna.Framework.Color(170, 182, 198));
            rowY += ui.Sc(18f);
            int invLeft = inset + (innerWidth - boardWidth) / 2;
            bool holdEnabled = HasActiveJob();
            bool anyHeld = false;
            // DrawScrollbar gets the grid area, six columns, a row height of slot+gap and five
            // visible rows, and returns the first visible row.
            int firstRow = DrawScrollbar(new Microsoft.Xna.Framework.Rectangle(invLeft, rowY, boardWidth, 5 * (slot + gap)), 6, slot + gap, 5);
            // Only the visible rows are walked, and never past ResolveSlotCount. With firstRow 2
            // that is indices 12 through 41.
            for (int index = firstRow * 6; index < (firstRow + 5) * 6 && index < ResolveSlotCount(); index++)
            {
                // The column comes from index%6 and the screen row from index/6 minus firstRow.
                // Index 14 with firstRow 2 lands in column 2 of the top visible row.
                Microsoft.Xna.Framework.Rectangle rect = new(invLeft + index % 6 * (slot + gap), rowY + (index / 6 - firstRow) * (slot + gap), slot, slot);
                ui.RoundRect(rect, UiRenderer.Ink(150), ui.Sc(6f));
                Item? item = slots[index];
                if (item == null)
                {
                    continue;
                }

                // Ineligible items are still drawn but are darkened, and the click and hold checks
                // below ignore them.
                bool eligible = CanRepairItem(item);
                int inMachineCount = CountMaterial(item.Id);
                DrawSlot(rect, item);
                if (!eligible)
                {
                    ui.Fill(rect, new Microsoft.Xna.Framework.Color(0, 0, 0, 160));
                }

                // remaining is the part of the stack not yet in the machine. Quantity 5 with 2 in
                // the machine shows 3 and gets the lighter 110-alpha overlay, and when every unit
                // is in the machine the overlay uses 150.
                int remaining = item.Quantity - inMachineCount;
                if (inMachineCount > 0)
                {
                    ui.Fill(rect, new Microsoft.Xna.Framework.Color(0, 0, 0, remaining <= 0 ? 150 : 110));
                    int badgeSize = (int)(rect.Width * 0.34f);
                    ui.DrawCheckBadge(new Microsoft.Xna.Framework.Rectangle(rect.X + ui.Sc(2f), rect.Y + ui.Sc(2f), badgeSize, badgeSize));
                    string countText = $"{inMachineCount}";
                    // The fallback font system is preferred, at a size of at least 12. A black
                    // copy offset by one pixel is drawn first as a shadow, and ui.DrawTextCentered
                    // is used when no font is available.
                    FontSystem? fonts = fallbackFontSystem ?? fontSystem;
                    SpriteFontBase? countFont = fonts?.GetFont(System.Math.Max(12, ui.Sc(15f)));
                    if (countFont != null)
                    {
                        Microsoft.Xna.Framework.Vector2 measure = countFont.MeasureString(countText);
                        Microsoft.Xna.Framework.Vector2 textPos = new(rect.X + (rect.Width - measure.X) / 2f, rect.Y + (rect.Height - measure.Y) / 2f);
                        spriteBatch.DrawString(countFont, countText, textPos + new Microsoft.Xna.Framework.Vector2(1f, 1f), new Microsoft.Xna.Framework.Color(0, 0, 0, 200));
                        spriteBatch.DrawString(countFont, countText, textPos, UiRenderer.Cyan(255));
                    }
                    else
                    {
                        ui.DrawTextCentered(countText, rect, 15f, UiRenderer.Cyan(255));
                    }
                }

                // The remaining count is shown only for stacks, in yellow once some units are in
                // the machine.
                if (item.Quantity > 1)
                {
                    ui.DrawText($"{remaining}", new Microsoft.Xna.Framework.Vector2(rect.Right - ui.Sc(14f), rect.Bottom - ui.Sc(15f)), 10f, inMachineCount > 0 ? new Microsoft.Xna.Framework.Color(255, 224, 130) : Microsoft.Xna.Framework.Color.White);
                }

                // A tap adds an item only while units are left to add. It requests the full stack
                // only when holding is enabled and the trigger was autoEquip, so a plain click
                // passes false.
                if (eligible && inMachineCount < item.Quantity && !busy && UiRenderer.Contains(rect, pointerPosition) && ((clickPending && !ui.IsInputCaptured()) || autoEquip))
                {
                    bool fullStack = holdEnabled && autoEquip;
                    clickPending = false;
                    autoEquip = false;
                    TrackMaterial(item, fullStack);
                }

                // A hold counts only when both the press origin and the current pointer lie inside
                // this cell, so dragging off the cell stops it.
                if (holdEnabled && eligible && !busy && pointerDown && !ui.IsInputCaptured() && UiRenderer.Contains(rect, clickPosition) && UiRenderer.Contains(rect, pointerPosition))
                {
                    anyHeld = true;
                    // Moving the hold to a different item restarts its timer and re-arms the
                    // trigger.
                    if (holdItemId != item.Id)
                    {
                        holdItemId = item.Id;
                        holdStartTime = elapsedTime;
                        holdTriggered = false;
                    }

                    // dwell measures held time against 0.5 s. The progress bar appears after 0.125
                    // s (dwell 0.25), and at 0.5 s the whole stack is tracked once, guarded by
                    // holdTriggered, before input flags are reset.
                    float dwell = (elapsedTime - holdStartTime) / 0.5f;
                    if (!holdTriggered && inMachineCount < item.Quantity)
                    {
                        if (dwell >= 1f)
                        {
                            holdTriggered = true;
                            TrackMaterial(item, true);
                            ResetInputFlags();
                        }
                        else if (dwell > 0.25f)
                        {
                            int barHeight = System.Math.Max(2, ui.Sc(3f));
                            ui.RoundRect(new Microsoft.Xna.Framework.Rectangle(rect.X + ui.Sc(3f), rect.Bottom - barHeight - ui.Sc(2f), (int)((rect.Width - ui.Sc(6f)) * System.Math.Clamp(dwell, 0f, 1f)), barHeight), UiRenderer.Cyan(230), barHeight);
                        }
                    }
                }
            }

            // When no cell was held this frame, the hold state is cleared so the next press starts
            // from zero.
            if (!anyHeld)
            {
                holdItemId = 0L;
                holdTriggered = false;
            }

            int actionHeight = ui.Sc(38f);
            int actionWidth = (innerWidth - ui.Sc(10f)) / 2;
            int actionY = panel.Bottom - actionHeight - ui.Sc(12f);
            // Back leaves refine mode and clears the chosen materials when not busy. It switches
            // to UpperA only when activeJobId is -1.
            if (ui.Button(new Microsoft.Xna.Framework.Rectangle(inset, actionY, actionWidth, actionHeight), Localize("뒤로"), 15f))
            {
                refineMode = false;
                if (!busy)
                {
                    ClearMaterials();
                }

                if (activeJobId == -1L)
                {
                    currentMode = InputState.UpperA;
                }
            }

            Microsoft.Xna.Framework.Rectangle startRect = new(inset + actionWidth + ui.Sc(10f), actionY, actionWidth, actionHeight);
            // While busy, the start slot shows a plain countdown box instead of a button.
            if (busy)
            {
                ui.RoundRect(startRect, UiRenderer.Ink(150), ui.Sc(6f));
                ui.DrawTextCentered(FormatLocalized("{0}초…", new object[] { System.Math.Max(0L, (cooldownEnd - System.Environment.TickCount64 + 999L) / 1000L) }), startRect, 13f, new Microsoft.Xna.Framework.Color(170, 182, 198));
                return;
            }

            // Starting needs at least one material. It sends the material ids, the active job id
            // and BuildMaterialLevels, and does nothing when there is no session.
            if (ui.Button(startRect, Localize("정제하기"), 15f) && materialIds.Count > 0)
            {
                gameSession?.StartRefine(materialIds, activeJobId, BuildMaterialLevels());
            }
        }

        private void InitializeRound(int level, int startPercent = 0)
        {
            // Fresh 10-lane by 1000-row arrays drop every note and hit mark from the previous
            // round.
            noteLanes = new byte[10, 1000];
            laneMarks = new byte[10, 1000];
            scrollRow = 25;
            scrollTimer = 0f;
            tickTimer = 0f;
            selectedColumn = 2;
            pressState = 0;
            soundTimer = 0f;
            // The seconds per scrolled row fall with level: 0.5 up to level 2, then 0.4, 0.35, and
            // 0.25 from level 5.
            float interval = level switch
            {
                3 => 0.4f,
                4 => 0.35f,
                >= 5 => 0.25f,
                _ => 0.5f
            };
            scrollInterval = interval;
            int target = level switch
            {
                4 => 330,
                >= 5 => 450,
                _ => 250
            };
            targetScore = target;
            // The starting score is a percentage of the target, clamped to 0–50 with integer
            // maths. At level 4 with startPercent 80 it is 330×50/100 = 165.
            score = targetScore * Microsoft.Xna.Framework.MathHelper.Clamp(startPercent, 0, 50) / 100;
            System.Random random = System.Random.Shared;
            int row = 20;
            // Note runs are laid from row 20 while the row is below 990. Each run takes a random
            // lane and a length of 3–6 rows, followed by a gap of 1–3 rows, since Next excludes
            // its upper bound.
            while (row < 990)
            {
                int lane = random.Next(0, 10);
                int length = random.Next(3, 7);
                noteLanes[lane, row] = 1;
                for (int i = 0; i < length && row + i < 1000; i++)
                {
                    // Even lanes, lane 0 included, get value 2 and odd lanes get 1. Lane 3, for
                    // example, gets 1, and the value later picks the note sprite.
                    noteLanes[lane, row + i] = (byte)(lane == 0 ? 2 : 2 - lane % 2);
                }

                row += length + random.Next(1, 4);
            }
        }

        private void DrawMinigame(Microsoft.Xna.Framework.Graphics.Viewport viewport, float deltaSeconds)
        {
            ScrollState2 layout = default;
            layout.Owner = this;
            int buttonWidth = IsMobilePlatform() ? 140 : 96;
            int buttonHeight = IsMobilePlatform() ? 84 : 68;
            int controlHeight = buttonHeight + 12;
            int frameHeight = 324 + controlHeight;
            Microsoft.Xna.Framework.Rectangle frame = DrawTitledFrame(viewport, Localize("의장이"), 334, frameHeight);
            // Offset is the ratio of the actual frame height to the scaled design height, and
            // never less than 1.
            layout.Offset = System.MathF.Max(1f, frame.Height / (float)ui.Sc(frameHeight));
            (float, int, int) fit = ComputeFitScale(frame, 318, 277, ApplyZoom(controlHeight, ref layout));
            layout.Speed = fit.Item1;
            layout.Count = fit.Item2;
            layout.Direction = fit.Item3;
            // Whether the sheet is cached decides, all through this method, between sprite drawing
            // and plain filled shapes.
            bool hasSheet = GetTextureCache().GetTexture("j0017", 1) != null;
            Microsoft.Xna.Framework.Rectangle board = ToScaledRectangle(22f, 10f, 275f, 200f, ref layout);
            if (hasSheet)
            {
                DrawTexture("j0017", 1, board);
            }
            else
            {
                ui.RoundRect(board, new Microsoft.Xna.Framework.Color((byte)30, (byte)26, (byte)40, (byte)235), ui.Sc(6f));
            }

            // The while loop lets a long frame advance several rows. With a 0.25 s interval and a
            // 0.6 s frame, two rows pass and 0.1 s carries over.
            scrollTimer += deltaSeconds;
            while (scrollTimer >= scrollInterval)
            {
                scrollTimer -= scrollInterval;
                scrollRow++;
            }

            // Past row 990 the scroll wraps back to 25, so the same note grid repeats.
            if (scrollRow > 990)
            {
                scrollRow = 25;
            }

            if (UiRenderer.Contains(board, pointerPosition))
            {
                float localX = (pointerPosition.X - board.X) / layout.Speed;
                // The unscaled pointer x picks one of five columns at the thresholds 55, 105, 160
                // and 215. An x of 120 selects column 2.
                selectedColumn = localX < 55f ? 0 : localX < 105f ? 1 : localX < 160f ? 2 : localX < 215f ? 3 : 4;
            }

            Microsoft.Xna.Framework.Input.MouseState mouse = Microsoft.Xna.Framework.Input.Mouse.GetState();
            Microsoft.Xna.Framework.Input.KeyboardState keyboard = Microsoft.Xna.Framework.Input.Keyboard.GetState();
            // The comma and period keys act as the left and right press and are ignored while
            // paused.
            bool leftKey = !isPaused && CanAcceptKey(keyboard, Microsoft.Xna.Framework.Input.Keys.OemComma);
            bool rightKey = !isPaused && CanAcceptKey(keyboard, Microsoft.Xna.Framework.Input.Keys.OemPeriod);
            // pressState is 1 for a left click on the board or the comma key, and 2 for a right
            // click anywhere or the period key. Otherwise it keeps 3 if already 3, or becomes 0,
            // and the on-screen buttons below can override it.
            pressState = ((mouse.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed && UiRenderer.Contains(board, pointerPosition)) || leftKey)
                ? 1
                : mouse.RightButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed || rightKey ? 2 : pressState == 3 ? 3 : 0;
            int scaledButtonWidth = ApplyZoom(buttonWidth, ref layout);
            int scaledButtonHeight = ApplyZoom(buttonHeight, ref layout);
            int buttonY = frame.Bottom - scaledButtonHeight - ApplyZoom(6, ref layout);
            Microsoft.Xna.Framework.Rectangle leftButton = new(frame.X + frame.Width / 2 - scaledButtonWidth - ApplyZoom(10, ref layout), buttonY, scaledButtonWidth, scaledButtonHeight);
            Microsoft.Xna.Framework.Rectangle rightButton = new(frame.X + frame.Width / 2 + ApplyZoom(10, ref layout), buttonY, scaledButtonWidth, scaledButtonHeight);
            // The buttons test the press origin, clickPosition, so holding still counts if the
            // pointer drifts off the button.
            bool leftHeld = !inputBlocked && pointerDown && UiRenderer.Contains(leftButton, clickPosition);
            bool rightHeld = !inputBlocked && pointerDown && UiRenderer.Contains(rightButton, clickPosition);
            if (inputBlocked)
            {
                pressState = 0;
            }
            else if (leftHeld)
            {
                pressState = 1;
            }
            else if (rightHeld)
            {
                pressState = 2;
            }
            else if ((pressState == 1 || pressState == 2) && !pointerDown
                && Microsoft.Xna.Framework.Input.Mouse.GetState().LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Released
                && Microsoft.Xna.Framework.Input.Mouse.GetState().RightButton == Microsoft.Xna.Framework.Input.ButtonState.Released
                && !leftKey && !rightKey)
            {
                pressState = 0;
            }

            ui.RoundRect(leftButton, leftHeld || pressState == 1 ? UiRenderer.Cyan(160) : UiRenderer.Ink(190), ui.Sc(10f));
            ui.RoundRect(rightButton, rightHeld || pressState == 2 ? UiRenderer.Cyan(160) : UiRenderer.Ink(190), ui.Sc(10f));
            ui.DrawTextCentered(Localize("◀ 왼박음"), leftButton, IsMobilePlatform() ? 17f : 14f, Microsoft.Xna.Framework.Color.White);
            ui.DrawTextCentered(Localize("오른박음 ▶"), rightButton, IsMobilePlatform() ? 17f : 14f, Microsoft.Xna.Framework.Color.White);
            // The press sound repeats every 0.3 s while pressing. The timer resets to zero on
            // release, so the next press plays it at once.
            if (pressState == 1 || pressState == 2)
            {
                soundTimer -= deltaSeconds;
                if (soundTimer <= 0f)
                {
                    HandleCommandCode("w0005");
                    soundTimer = 0.3f;
                }
            }
            else
            {
                soundTimer = 0f;
            }

            // Scoring runs on fixed 0.1 s ticks, so a press held while the row stays under the
            // cursor scores on every tick. With a 0.5 s interval that is five ticks per row.
            tickTimer += deltaSeconds;
            while (tickTimer >= 0.1f)
            {
                tickTimer -= 0.1f;
                if (pressState == 1 || pressState == 2)
                {
                    // Each column holds two lanes, so the lane is column×2 plus the side: column 2
                    // with the right press gives lane 5. The scored row sits 22 rows behind
                    // scrollRow.
                    int lane = selectedColumn * 2 + (pressState - 1);
                    int row = scrollRow - 22;
                    if (row >= 0 && row < 1000)
                    {
                        if (noteLanes[lane, row] == 0)
                        {
                            // Pressing on an empty cell costs 3, 4 or 6 points depending on
                            // minigameMaterialCount, and the score never drops below 0.
                            score = System.Math.Max(0, score - (minigameMaterialCount switch
                            {
                                >= 5 => 6,
                                4 => 4,
                                _ => 3
                            }));
                            laneMarks[lane, row] = 3;
                        }
                        else
                        {
                            // Hits on a note add 1, 2 or 3 points depending on
                            // minigameMaterialCount. The cell is then marked 4 for even lanes or 5
                            // for odd lanes, while misses are marked 3.
                            score += minigameMaterialCount switch
                            {
                                >= 5 => 3,
                                4 => 2,
                                _ => 1
                            };
                            laneMarks[lane, row] = (byte)(lane % 2 == 1 ? 5 : 4);
                        }
                    }
                }
            }

            if (hasSheet)
            {
                DrawTexture("j0017", 2, ToScaledRectangle(32f, 130f, 253f, 7f, ref layout));
            }

            // This loop draws the 33 rows behind scrollRow, and rows with y above 170 are skipped.
            // The scored row, 22 back, lands at y 120, drawn at 130, level with the strip at 130
            // drawn above.
            for (int row = System.Math.Max(0, scrollRow - 33); row < scrollRow && row < 1000; row++)
            {
                int y = (scrollRow - row) * 5 + 10;
                if (y > 170)
                {
                    continue;
                }

                for (int lane = 0; lane < 10; lane++)
                {
                    byte mark = laneMarks[lane, row];
                    byte note = noteLanes[lane, row];
                    if (mark == 0 && note == 0)
                    {
                        continue;
                    }

                    // Lanes are 25 units apart, so each 50-wide cursor column covers a lane pair.
                    Microsoft.Xna.Framework.Rectangle cell = ToScaledRectangle(22 + lane * 25 + 20, 10 + y, 8f, 6f, ref layout);
                    if (hasSheet)
                    {
                        if (mark != 0)
                        {
                            // Marks 3, 4 and 5 select source rows 0, 6 and 12 of region 5.
                            // Unplayed notes of value 2 use row 0 of region 4 and all others use
                            // row 6.
                            DrawTextureRegion("j0017", 5, cell, new Microsoft.Xna.Framework.Rectangle(0, (mark - 3) * 6, 8, 6));
                        }
                        else
                        {
                            DrawTextureRegion("j0017", 4, cell, new Microsoft.Xna.Framework.Rectangle(0, note == 2 ? 0 : 6, 8, 6));
                        }
                    }
                    else
                    {
                        // Without the sheet, misses are drawn red, hits green, and untouched notes
                        // a translucent yellow.
                        ui.Fill(cell, mark switch
                        {
                            3 => new Microsoft.Xna.Framework.Color(230, 90, 90),
                            4 or 5 => new Microsoft.Xna.Framework.Color(120, 230, 150),
                            _ => new Microsoft.Xna.Framework.Color((byte)210, (byte)200, (byte)120, (byte)200)
                        });
                    }
                }
            }

            // The press state picks which 21-pixel-high frame of region 3 is used. The cursor is
            // drawn as a 17-wide and a 20-wide piece, one per lane of the column.
            int frameIndex = pressState is >= 1 and <= 3 ? pressState : 0;
            int columnX = 22 + selectedColumn * 50;
            Microsoft.Xna.Framework.Rectangle cursor = ToScaledRectangle(columnX + 22, 115f, 37f, 21f, ref layout);
            if (hasSheet)
            {
                DrawTextureRegion("j0017", 3, ToScaledRectangle(columnX + 23, 115f, 17f, 21f, ref layout), new Microsoft.Xna.Framework.Rectangle(0, frameIndex * 21, 17, 21));
                DrawTextureRegion("j0017", 3, ToScaledRectangle(columnX + 44, 115f, 20f, 21f, ref layout), new Microsoft.Xna.Framework.Rectangle(17, frameIndex * 21, 20, 21));
            }
            else
            {
                ui.Fill(new Microsoft.Xna.Framework.Rectangle(cursor.X, board.Y + (int)(120f * layout.Speed) - ui.Sc(2f), (int)(37f * layout.Speed), ui.Sc(4f)), new Microsoft.Xna.Framework.Color((byte)255, (byte)255, (byte)255, (byte)90));
            }

            DrawTimerBar(ToScaledRectangle(48f, 216f, 25f, 37f, ref layout), layout.Speed);
            Microsoft.Xna.Framework.Rectangle gauge = ToScaledRectangle(96f, 231f, 175f, 27f, ref layout);
            // The gauge fills by score over target, and targetScore is at least 250 after
            // InitializeRound.
            DrawProgressBar(gauge, score / (float)targetScore);
            ui.DrawTextCentered(score + "/" + targetScore, gauge, 11f, Microsoft.Xna.Framework.Color.White);
            // The info button ends the job session with false, while reaching the target calls
            // FinishMinigame on that same frame.
            if (IsInfoButtonClicked(frame))
            {
                EndJobSession(false);
            }

            if (score >= targetScore)
            {
                FinishMinigame();
            }
        }

        public void BeginRefine(long jobId = 0)
        {
            // BeginRefine records when the request was made and which job it targets, and asks the
            // session for pet info. With no session, only the fields are set.
            lastRefreshTime = elapsedTime;
            refineTargetId = jobId;
            gameSession?.RequestPetInfo(jobId);
        }

        private void StartCountdown(long price)
        {
            // A non-positive price keeps the previous hatchPrice.
            if (price > 0)
            {
                hatchPrice = price;
            }

            isWardrobeOpen = true;
            chosenSpecies = 1;
            confirmButton.Clear();
        }

        /// <summary>
        /// ResetSelection3 closes the main and bag panels, clears the selection and their hit
        /// rectangles, and closes the active session only if the confirm dialog was open.
        /// </summary>
        private void ResetSelection3()
        {
            isMainOpen = false;
            isBagOpen = false;
            selectedSlot = -1;
            mainBounds = Microsoft.Xna.Framework.Rectangle.Empty;
            bagBounds = Microsoft.Xna.Framework.Rectangle.Empty;
            if (isConfirmOpen)
            {
                isConfirmOpen = false;
                ActiveSession?.Close();
            }
        }

        /// <summary>
        /// ClearHover closes the wardrobe, clears its hit rectangle, and closes the session only
        /// when the confirm dialog was open.
        /// </summary>
        private void ClearHover()
        {
            isWardrobeOpen = false;
            hatchBounds = Microsoft.Xna.Framework.Rectangle.Empty;
            if (isConfirmOpen)
            {
                isConfirmOpen = false;
                ActiveSession?.Close();
            }
        }

        private void DrawItemPreview(Microsoft.Xna.Framework.Rectangle bounds, int itemId, int variant)
        {
            // The background and outline are always drawn, so an empty or invalid item still shows
            // a framed box.
            ui.Fill(bounds, new Microsoft.Xna.Framework.Color(0, 0, 0, 120));
            ui.DrawOutline(bounds, UiRenderer.Steel(110), ui.Sc(1f));
            if (itemId <= 0 || activeScene == null)
            {
                return;
            }

            System.Collections.Generic.List<AtlasFrame>? frames = activeScene.GetFrames("jm", (uint)itemId, null, cellSize, false, -1, 0);
            if (frames == null || frames.Count == 0)
            {
                return;
            }

            // The union of all frame rectangles gives the sprite's bounding box, since frames can
            // start at negative or offset origins.
            int minX = int.MaxValue;
            int minY = int.MaxValue;
            int maxX = int.MinValue;
            int maxY = int.MinValue;
            foreach (AtlasFrame frame in frames)
            {
                if (frame.OriginX < minX)
                {
                    minX = frame.OriginX;
                }

                if (frame.OriginY < minY)
                {
                    minY = frame.OriginY;
                }

                if (frame.OriginX + frame.ScaledWidth > maxX)
                {
                    maxX = frame.OriginX + frame.ScaledWidth;
                }

                if (frame.OriginY + frame.ScaledHeight > maxY)
                {
                    maxY = frame.OriginY + frame.ScaledHeight;
                }
            }

            int width = maxX - minX;
            int height = maxY - minY;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            float padding = ui.Sc(6f);
            float available = System.Math.Min(bounds.Width, bounds.Height) - padding * 2f;
            // The sprite is scaled to fit the smaller side minus padding, at most 2.5×. With 40
            // available and a 20×10 box, the scale is min(2, 4) = 2.
            float scale = System.Math.Min(available / width, available / height);
            if (scale > 2.5f)
            {
                scale = 2.5f;
            }

            // Subtracting the box minimum moves its top-left to the centred position, so frames
            // keep their offsets relative to each other.
            float originX = bounds.X + (bounds.Width - width * scale) / 2f - minX * scale;
            float originY = bounds.Y + (bounds.Height - height * scale) / 2f - minY * scale;
            foreach (AtlasFrame frame in frames)
            {
                spriteBatch.Draw(frame.Texture, new Microsoft.Xna.Framework.Rectangle((int)(originX + frame.OriginX * scale), (int)(originY + frame.OriginY * scale), (int)(frame.ScaledWidth * scale), (int)(frame.ScaledHeight * scale)), frame.SourceRectangle, Microsoft.Xna.Framework.Color.White);
            }
        }

        private void DrawStatBar(Microsoft.Xna.Framework.Rectangle bounds, string label, int value, int maxValue, Microsoft.Xna.Framework.Color fillColor)
        {
            int labelWidth = ui.Sc(48f);
            ui.DrawText(label, new Microsoft.Xna.Framework.Vector2(bounds.X, bounds.Y + ui.Sc(1f)), 11f, new Microsoft.Xna.Framework.Color(180, 192, 208));
            // The track sits between a 48-unit label column and 38 units kept on the right for the
            // value text.
            Microsoft.Xna.Framework.Rectangle track = new(bounds.X + labelWidth, bounds.Y + ui.Sc(2f), bounds.Width - labelWidth - ui.Sc(38f), bounds.Height - ui.Sc(4f));
            ui.RoundRect(track, new Microsoft.Xna.Framework.Color(0, 0, 0, 150), ui.Sc(3f));
            // The fill is the clamped ratio of the track: value 30 of 120 on a 100-pixel track
            // gives 25. A maxValue of zero or less leaves it empty.
            int fill = maxValue > 0 ? (int)(track.Width * System.Math.Clamp(value / (float)maxValue, 0f, 1f)) : 0;
            if (fill > 0)
            {
                ui.RoundRect(new Microsoft.Xna.Framework.Rectangle(track.X, track.Y, fill, track.Height), fillColor, ui.Sc(3f));
            }

            ui.DrawText($"{value}", new Microsoft.Xna.Framework.Vector2(track.Right + ui.Sc(6f), bounds.Y + ui.Sc(1f)), 11f, Microsoft.Xna.Framework.Color.White);
        }

        private void DrawStatRadar(Microsoft.Xna.Framework.Rectangle bounds)
        {
            string[] labels = [Localize("지능"), Localize("민첩"), Localize("감성"), Localize("매력"), Localize("힘")];
            int[] values = [petIntel, petAgility, petSense, petCharm, petStrength];
            Vector2Holder center = default;
            // The radar centre sits 4 units below the middle of the bounds, and the radius leaves
            // 30 units of margin for the labels.
            center.Position = new Microsoft.Xna.Framework.Vector2(bounds.X + bounds.Width / 2f, bounds.Y + bounds.Height / 2f + ui.Sc(4f));
            float radius = System.Math.Min(bounds.Width, bounds.Height) / 2f - ui.Sc(30f);
            Microsoft.Xna.Framework.Color gridColor = UiRenderer.Steel(70);
            float lineWidth = System.Math.Max(1f, ui.Sc(1f));
            // Five rings at fifths of the radius form the grid, and spokes then join the centre to
            // each outer corner.
            for (int ring = 1; ring <= 5; ring++)
            {
                for (int corner = 0; corner < 5; corner++)
                {
                    ui.Line(GetPentagonVertex(corner, radius * ring / 5f, ref center), GetPentagonVertex((corner + 1) % 5, radius * ring / 5f, ref center), lineWidth, gridColor);
                }
            }

            for (int corner = 0; corner < 5; corner++)
            {
                ui.Line(center.Position, GetPentagonVertex(corner, radius, ref center), lineWidth, gridColor);
            }

            Microsoft.Xna.Framework.Vector2[] points = new Microsoft.Xna.Framework.Vector2[5];
            for (int i = 0; i < 5; i++)
            {
                // Each stat is measured against 500 and clamped, so 250 reaches half the radius
                // and anything above 500 stops at the outer ring.
                points[i] = GetPentagonVertex(i, radius * System.Math.Clamp(values[i] / 500f, 0f, 1f), ref center);
            }

            FillPolygon(points, UiRenderer.Cyan(80));
            for (int i = 0; i < 5; i++)
            {
                ui.Line(points[i], points[(i + 1) % 5], System.Math.Max(1.5f, ui.Sc(2f)), UiRenderer.Cyan(230));
            }

            for (int i = 0; i < 5; i++)
            {
                // Labels sit 17 units beyond the outer ring, with each stat's value drawn just
                // below its label.
                Microsoft.Xna.Framework.Vector2 labelPos = GetPentagonVertex(i, radius + ui.Sc(17f), ref center);
                Microsoft.Xna.Framework.Rectangle labelRect = new((int)labelPos.X - ui.Sc(34f), (int)labelPos.Y - ui.Sc(14f), ui.Sc(68f), ui.Sc(14f));
                ui.DrawTextCentered(labels[i], labelRect, 10f, new Microsoft.Xna.Framework.Color(196, 206, 220));
                ui.DrawTextCentered(values[i].ToString(), new Microsoft.Xna.Framework.Rectangle(labelRect.X, labelRect.Bottom, labelRect.Width, ui.Sc(14f)), 11f, new Microsoft.Xna.Framework.Color(140, 240, 170));
            }
        }
    }
}

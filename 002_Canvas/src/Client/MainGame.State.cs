using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using b;

namespace Client
{
    /// <summary>
    /// The main class for the game.
    /// </summary>
    public partial class MainGame : Game
    {
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);

        /// <summary>
        /// Kinds 4, 5, 6 and 8 are the only ones that start a task. Any other kind leaves
        /// pendingRequests at 0, so input is not blocked. amount is clamped to 0..50 before use.
        /// </summary>
        private void StartTask(int kind, int tier, int amount = 0, int holdDelayMs = 0, int holdDurationMs = 0)
        {
            ResetTaskTiming(holdDelayMs, holdDurationMs);
            pendingRequests = kind;
            difficultyTier = tier;
            isFinished = false;
            lastUpdateTime = totalTime;
            eventLog.Clear();
            logStartTick = Environment.TickCount64;
            int clampedAmount = MathHelper.Clamp(amount, 0, 50);
            taskAmount = clampedAmount;
            switch (kind)
            {
                case 5:
                    ResetGauge(tier, clampedAmount);
                    remainingSeconds = timeTotal = GetSlotSize(tier);
                    break;
                case 4:
                    GenerateLanes(tier, clampedAmount);
                    remainingSeconds = timeTotal = 90f;
                    break;
                case 6:
                    ResetBoard(clampedAmount);
                    remainingSeconds = timeTotal = 105f;
                    break;
                case 8:
                    ConfigureTask(tier, clampedAmount);
                    remainingSeconds = timeTotal = 30f;
                    break;
                default:
                    pendingRequests = 0;
                    break;
            }
            if (pendingRequests != 0)
            {
                SetInputBlocked(true);
            }
            // Input is cleared only if a task actually started, isPendingClose is set, and the
            // platform is not mobile.
            if (pendingRequests != 0 && isPendingClose && !IsMobilePlatform())
            {
                ClearInput();
            }
        }

        /// <summary>
        /// Returns false while the hold meter blocks the task, so task hotkeys do nothing then.
        /// </summary>
        private bool IsKeyPressed(KeyboardState keyboard, Keys key)
        {
            return !forgeLocked && IsKeyOrHotkey(keyboard, key);
        }

        /// <summary>
        /// The IsKeyPressed2 fallback is asked only while the window is active.
        /// </summary>
        private bool IsKeyOrHotkey(KeyboardState keyboard, Keys key)
        {
            if (!keyboard.IsKeyDown(key))
            {
                if (IsActive)
                {
                    return IsKeyPressed2?.Invoke(key) ?? false;
                }
                return false;
            }
            return true;
        }

        private void ResetTask()
        {
            pendingRequests = 0;
            SetInputBlocked(false);
        }

        private void SubmitResults()
        {
            // Guards against a second submit, because isFinished is reset only by StartTask.
            if (isFinished)
            {
                return;
            }
            isFinished = true;
            pendingRequests = 0;
            InvokeCommandHandler(CommandCodes.TaskComplete);
            SetInputBlocked(false);
            Listener?.SendTaskResult(string.Join(",", eventLog), GetResultCode());
        }

        private bool IsCloseClicked(Rectangle bounds)
        {
            int size = ui.Scale(34f);
            return ui.CloseButton(new Rectangle(bounds.Right - size - ui.Scale(8f), bounds.Y + ui.Scale(8f), size, size), false);
        }

        private void EndTask(bool failed = false)
        {
            if (failed)
            {
                InvokeCommandHandler(CommandCodes.TaskFailed);
            }
            pendingRequests = 0;
            SetInputBlocked(false);
            Listener?.SendTaskEnd(failed);
            crafting = false;
            cooking = false;
            capturedIds.Clear();
            // Only the Working screen goes back to Idle. Other screens are left unchanged.
            if (screen == ScreenState.Working)
            {
                screen = ScreenState.Idle;
            }
        }

        /// <summary>
        /// The hold meter is enabled only when both values are positive. A holdThreshold of -1
        /// marks it as disabled. The duration is clamped to 1..6 s, so 2500 ms becomes 2.5 s and
        /// 10000 ms becomes 6 s.
        /// </summary>
        private void ResetTaskTiming(int holdDelayMs, int holdDurationMs)
        {
            bool enabled = holdDelayMs > 0 && holdDurationMs > 0;
            holdThreshold = enabled ? (float)holdDelayMs / 1000f : -1f;
            holdDuration = (enabled ? MathHelper.Clamp((float)holdDurationMs / 1000f, 1f, 6f) : 0f);
            holdElapsed = 0f;
            ShakeFrames = 0;
            holdMeter = (holdTime = (holdGoodTime = (cooldownTime = 0f)));
            streakCount = 0;
            wasHolding = (isGoodHold = false);
            forgeLocked = false;
            resultText = "";
        }

        /// <summary>
        /// Returns "" when the meter is disabled. A set resultText takes priority. "x" means the
        /// threshold was never reached. Otherwise it returns good-hold ms, streak and hold ms; for
        /// example 1.25 s, 2 and 3.5 s give "1250,2,3500".
        /// </summary>
        private string GetResultCode()
        {
            if (holdThreshold < 0f)
            {
                return "";
            }

            if (resultText.Length > 0)
            {
                return resultText;
            }
            return ShakeFrames switch
            {
                0 => "x",
                _ => (int)(holdGoodTime * 1000f) + "," + streakCount + "," + (int)(holdTime * 1000f),
            };
        }

        /// <summary>
        /// ShakeFrames is a state code here: 0 waits for the threshold, 1 runs the meter, 3 is the
        /// cooldown and 2 is finished for the rest of the task. It returns true only while the
        /// meter blocks the task, and forgeLocked is true exactly then, because it is cleared on
        /// entry.
        /// </summary>
        private bool UpdateHoldMeter(float deltaSeconds)
        {
            forgeLocked = false;
            if (holdThreshold < 0f || ShakeFrames == 2)
            {
                return false;
            }
            if (ShakeFrames == 0)
            {
                holdElapsed += deltaSeconds;
                if (holdElapsed < holdThreshold)
                {
                    return false;
                }
                ShakeFrames = 1;
                holdMeter = holdDuration;
                holdTime = 0f;
                wasHolding = true;
                InvokeCommandHandler(CommandCodes.HoldStart);
            }
            // A hold can come from the pointer inside panelRect, one of four keys unless
            // isPendingClose is set, or the right mouse button over the panel while the window is
            // active.
            bool holding = pointerDown && UiRenderer.Contains(panelRect, pointerPosition);
            if (!isPendingClose)
            {
                KeyboardState keyboard = Keyboard.GetState();
                holding |= (IsKeyOrHotkey(keyboard, Keys.OemComma) || IsKeyOrHotkey(keyboard, Keys.OemPeriod) || IsKeyOrHotkey(keyboard, Keys.N) || IsKeyOrHotkey(keyboard, Keys.M));
            }
            if (IsActive && UiRenderer.Contains(panelRect, pointerPosition))
            {
                holding |= Mouse.GetState().RightButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed;
            }
            if (ShakeFrames == 3)
            {
                cooldownTime += deltaSeconds;
                if (holding || (clickPending && UiRenderer.Contains(panelRect, pointerPosition)) || cooldownTime >= 8f)
                {
                    ShakeFrames = 2;
                    return false;
                }
                forgeLocked = true;
                return true;
            }
            holdTime += deltaSeconds;
            // A hold counts as good only after more than 0.8 s of meter time. Before that, holding
            // does not stop the drain.
            bool goodHold = holding && holdTime > 0.8f;
            if (goodHold)
            {
                holdGoodTime += deltaSeconds;
                // A streak is counted on the frame a good hold begins without a hold on the
                // previous frame. wasHolding is set true when the meter starts, so a press already
                // down at that moment does not count.
                if (!wasHolding)
                {
                    streakCount++;
                }
            }
            else
            {
                // The meter drains only while there is no good hold.
                holdMeter -= deltaSeconds;
            }
            // This must come after the streak check, which reads the previous frame's value.
            wasHolding = holding;
            isGoodHold = goodHold;
            // The meter session ends after 20 s of meter time, whatever the meter holds.
            if (holdTime >= 20f)
            {
                ShakeFrames = 2;
                return false;
            }
            // An empty meter moves to cooldown. Cooldown ends on a hold, a click inside the panel,
            // or 8 s.
            if (holdMeter <= 0f)
            {
                ShakeFrames = 3;
                cooldownTime = 0f;
                isGoodHold = false;
            }
            forgeLocked = true;
            return true;
        }

        private void DrawHoldMeter()
        {
            Rectangle bounds = panelRect;
            bool cooling = ShakeFrames == 3;
            Color color = (cooling ? new Color(96, 190, 96) : (isGoodHold ? new Color(214, 72, 60) : new Color(236, 178, 52)));
            int thickness = Math.Max(2, ui.Scale(3f));
            ui.FillRect(new Rectangle(bounds.X, bounds.Y, bounds.Width, thickness), color);
            ui.FillRect(new Rectangle(bounds.X, bounds.Bottom - thickness, bounds.Width, thickness), color);
            ui.FillRect(new Rectangle(bounds.X, bounds.Y, thickness, bounds.Height), color);
            ui.FillRect(new Rectangle(bounds.Right - thickness, bounds.Y, thickness, bounds.Height), color);
            Rectangle banner = new Rectangle(bounds.X + ui.Scale(6f), bounds.Y + ui.Scale(4f), bounds.Width - ui.Scale(54f), ui.Scale(30f));
            ui.FillRoundedRect(banner, color, ui.Scale(6f));
            // Never shows 0. Ceiling rounds 2.3 s up to 3.
            int secondsLeft = Math.Max(1, (int)MathF.Ceiling(holdMeter));
            string message = (isGoodHold ? Localize("손을 떼야 다시 시작해요") : Localize("잠깐! 손을 떼고 기다려 주세요"));
            if (cooling)
            {
                ui.DrawCenteredText(Localize("이제 눌러서 이어 하세요"), banner, 15f, new Color(10, 40, 10));
                return;
            }
            ui.DrawCenteredText(message + "  " + $"{secondsLeft}", banner, 15f, (isGoodHold ? Color.White : new Color(40, 28, 0)));
        }

        private bool UpdateTask(Viewport viewport)
        {
            if (pendingRequests == 0)
            {
                return false;
            }
            // Delta is capped at 0.1 s, so a stalled frame costs the task at most 0.1 s.
            float delta = MathHelper.Clamp((float)(totalTime - lastUpdateTime), 0f, 0.1f);
            // This is updated before the captcha check, so time spent in a captcha is not charged
            // when it closes.
            lastUpdateTime = totalTime;
            if (isCaptchaActive)
            {
                return true;
            }
            bool holdActive = UpdateHoldMeter(delta);
            if (holdActive)
            {
                // While the meter blocks, both the task timer and the task screen get zero time.
                delta = 0f;
            }
            remainingSeconds -= delta;
            if (remainingSeconds <= 0f)
            {
                // On timeout only kind 8 can succeed, and only if score has reached progress.
                // Every other timeout counts as a failure.
                if (pendingRequests == 8 && score >= (double)progress)
                {
                    SubmitResults();
                }
                else
                {
                    EndTask(failed: true);
                }
                return false;
            }
            switch (pendingRequests)
            {
                case 5:
                    DrawForgeScreen(viewport, delta);
                    break;
                case 4:
                    DrawForgeScreen2(viewport, delta);
                    break;
                case 6:
                    DrawScreen(viewport, delta);
                    break;
                case 8:
                    DrawScene(viewport, delta);
                    break;
            }
            // The meter is drawn over the task screen. pendingRequests is checked again because
            // the screen update may have ended the task.
            if (holdActive && pendingRequests != 0)
            {
                DrawHoldMeter();
            }
            return true;
        }

        private Rectangle DrawPanel(Viewport viewport, string title, int width, int height)
        {
            float zoom = 1f;
            if (IsMobilePlatform())
            {
                // On mobile the panel grows by up to 1.8 times to fill the screen, but never
                // shrinks below design size.
                zoom = Math.Clamp(Math.Min((float)(viewport.Width - ui.Scale(12f)) / (float)ui.Scale((float)width), (float)(viewport.Height - ui.Scale(20f)) / (float)ui.Scale((float)height)), 1f, 1.8f);
            }
            int panelWidth = Math.Min((int)((float)ui.Scale((float)width) * zoom), viewport.Width - ui.Scale(12f));
            int panelHeight = Math.Min((int)((float)ui.Scale((float)height) * zoom), viewport.Height - ui.Scale(20f));
            Rectangle panel = new Rectangle((viewport.Width - panelWidth) / 2, (viewport.Height - panelHeight) / 2, panelWidth, panelHeight);
            // The hold meter uses this rectangle for drawing and for hit tests, so it must be set
            // before the meter runs.
            panelRect = panel;
            ui.FillRoundedRect(new Rectangle(panel.X - ui.Scale(2f), panel.Y - ui.Scale(2f), panelWidth + ui.Scale(4f), panelHeight + ui.Scale(4f)), new Color(58, 108, 46), ui.Scale(10f));
            ui.FillRoundedRect(panel, new Color(23, 59, 21), ui.Scale(9f));
            ui.DrawInnerFrame(panel);
            ui.DrawCenteredText(title, new Rectangle(panel.X, panel.Y + ui.Scale(8f), panelWidth, ui.Scale(24f)), 16f, Color.White);
            return panel;
        }

        /// <summary>
        /// Fits the content uniformly into the panel below the title strip and above bottomReserve,
        /// then centers it. An area of 400x300 with content of 200x100 gives a scale of 2.
        /// </summary>
        private (float scale, int x, int y) FitImage(Rectangle bounds, int contentWidth, int contentHeight, int bottomReserve)
        {
            Rectangle area = new Rectangle(bounds.X + ui.Scale(8f), bounds.Y + ui.Scale(34f), bounds.Width - ui.Scale(16f), bounds.Height - ui.Scale(42f) - bottomReserve);
            float scale = MathF.Min((float)area.Width / (float)contentWidth, (float)area.Height / (float)contentHeight);
            int x = area.X + (area.Width - (int)((float)contentWidth * scale)) / 2;
            int y = area.Y + (area.Height - (int)((float)contentHeight * scale)) / 2;
            return (scale: scale, x: x, y: y);
        }

        private void DrawTexture(string sheet, int index, Rectangle destination)
        {
            Texture2D texture = GetTextures().GetTexture(sheet, index);
            if (texture != null)
            {
                spriteBatch.Draw(texture, destination, Color.White);
            }
        }

        private void DrawTextureRegion(string sheet, int index, Rectangle destination, Rectangle source, Rectangle? cropRegion = null)
        {
            Texture2D texture = GetTextures().GetTexture(sheet, index);
            if (texture == null || source.Width <= 0 || source.Height <= 0)
            {
                return;
            }
            // The source is clipped to the texture edge, so a region hanging past it draws only
            // its inside part.
            int sourceWidth = Math.Min(source.Width, texture.Width - source.X);
            int sourceHeight = Math.Min(source.Height, texture.Height - source.Y);
            if (sourceWidth <= 0 || sourceHeight <= 0)
            {
                return;
            }
            Rectangle crop = cropRegion ?? source;
            Texture2D cropped = GetTextures().GetTexture(sheet, index, crop);
            // The destination shrinks in the same ratio as the clipped source. A source 100 wide
            // with only 60 px left in the texture, drawn 200 wide, becomes 120 wide.
            Rectangle target = new Rectangle(destination.X, destination.Y, destination.Width * sourceWidth / source.Width, destination.Height * sourceHeight / source.Height);
            if (cropped == null || cropped == texture)
            {
                spriteBatch.Draw(texture, target, new Rectangle(source.X, source.Y, sourceWidth, sourceHeight), Color.White);
            }
            else
            {
                // A cropped texture starts at the crop origin, so source coordinates are shifted
                // by it.
                spriteBatch.Draw(cropped, target, new Rectangle(source.X - crop.X, source.Y - crop.Y, sourceWidth, sourceHeight), Color.White);
            }
        }

        private void DrawTimerBar(Rectangle bounds, float uiScale)
        {
            InsetState state = default;
            state.Bounds2 = bounds;
            state.Owner2 = this;
            float ratio = ((timeTotal > 0f) ? MathHelper.Clamp(remainingSeconds / timeTotal, 0f, 1f) : 0f);
            // The bar is laid out in 37 design units of height, and Scale maps them to pixels.
            state.Scale = state.Bounds2.Height / 37f;
            ui.FillRoundedRect(state.Bounds2, new Color(0, 0, 0), ScaleInt(4f, ref state));
            ui.FillRoundedRect(InsetRectangle(1f, ref state), new Color(86, 132, 94), ScaleInt(3.5f, ref state));
            DrawBorderFrame(new Color(160, 60, 30), new Color(192, 126, 104),
               new Color(206, 174, 150), new Color(184, 118, 80),
               new Color(158, 52, 36), ref state);
            // The dark frame covers the top part that stands for elapsed time. Full time leaves 2
            // units and none leaves 37; half time gives 37 - 17 = 20 units.
            int fillHeight = 37 - (int)(ratio * 35f);
            if (fillHeight > 0)
            {
                Rectangle previousClip = ui.BeginClip(new Rectangle(state.Bounds2.X, state.Bounds2.Y, state.Bounds2.Width, (int)MathF.Round((float)fillHeight * state.Scale)));
                DrawBorderFrame(new Color(8, 56, 16), new Color(99, 125, 99),
                   new Color(148, 170, 140), new Color(70, 118, 72),
                   new Color(44, 96, 52), ref state);
                ui.EndClip(previousClip);
            }
            int seconds = (int)MathF.Max(0f, remainingSeconds);
            // Shown as m:ss, for example 75 s is "1:15". It turns red at 10 s or less.
            ui.DrawText($"{seconds / 60}:{seconds % 60:D2}", new Vector2(state.Bounds2.X, (float)state.Bounds2.Y + 42f * uiScale), 12f, ((seconds <= 10) ? new Color(240, 120, 120) : Color.White));
        }

        private void DrawGauge(Rectangle bounds, float fill)
        {
            BarState state = default;
            state.Bounds2 = bounds;
            state.Owner2 = this;
            fill = MathHelper.Clamp(fill, 0f, 1f);
            // The gauge is laid out in a design of 175 by 27 units.
            state.Alpha = state.Bounds2.Height / 27f;
            ui.FillRoundedRect(state.Bounds2, new Color(0, 0, 0), HalfHeight(state.Bounds2));
            Rectangle outer = InsetBounds(1f, ref state);
            ui.FillGradientRect(outer, new Color(90, 158, 107), new Color(41, 105, 57), HalfHeight(outer), (byte)0);
            Rectangle middle = InsetBounds(2.5f, ref state);
            ui.FillRoundedRect(middle, new Color(0, 56, 8), HalfHeight(middle));
            Rectangle inner = InsetBounds(7f, ref state);
            ui.FillRoundedRect(inner, new Color(0, 14, 0), HalfHeight(inner));
            state.Track = InsetBounds(8f, ref state);
            DrawBarFill(new Color(140, 182, 120), new Color(104, 160, 64),
               new Color(24, 66, 6), new Color(181, 199, 189), state.Bounds2, ref state);
            // Any positive fill shows at least 5 of 175 units. A fill of 0.5 gives 90/175 of the
            // width.
            int fillWidth = (int)MathF.Round((5f + fill * 170f) / 175f * (float)state.Bounds2.Width);
            if (fill > 0f)
            {
                Rectangle fillRect = new Rectangle(state.Bounds2.X, state.Bounds2.Y, fillWidth, state.Bounds2.Height);
                Rectangle previousClip = ui.BeginClip(fillRect);
                DrawBarFill(new Color(222, 207, 132), new Color(198, 195, 90),
                   new Color(115, 105, 33), new Color(255, 223, 189), fillRect, ref state);
                ui.EndClip(previousClip);
            }
        }

        /// <summary>
        /// The returned strings are discarded. Only the side effects of Localize matter here.
        /// </summary>
        private static void WarmUpText()
        {
            Localize("주스리 (노랑꽃 10개)");
            Localize("자브리 (파랑꽃 10개)");
            Localize("캐리 (빨강꽃 10개)");
            Localize("식장이 (아까비깡 10개)");
            Localize("의장이 (아까비깡 10개)");
            Localize("주장이 (아까비깡 10개)");
            Localize("거래사 (10만삥 필요)");
            Localize("땅에서 씨앗, 버섯, 열매, 땅의요정석을 줍는 직업이에요. 음식의 원료를 채집해요.");
            Localize("요정을 잡아 가루, 깃털, 고치, 바람의요정석을 얻는 직업이에요. 옷의 원료를 얻어요.");
            Localize("바위에서 돌, 철광석, 금광석, 불의요정석을 캐는 직업이에요. 가전제품의 원료를 캐요.");
            Localize("HP를 채워주는 음식을 만드는 직업이에요. 주스리의 재료를 사용해요.");
            Localize("시민들이 입는 옷을 만드는 직업이에요. 자브리의 재료를 사용해요.");
            Localize("가전제품을 만드는 직업이에요. 캐리의 재료를 사용해요.");
            Localize("좌판을 펴고 각종 아이템을 사고 팔 수 있는 직업이에요.");
        }

        private List<string> GetOtherJobNames(int newJobId)
        {
            List<string> list = new List<string>();
            foreach (JobEntry item in jobs)
            {
                JobEntry job = item;
                // Lists the jobs other than the new one that have a tier below 4. These names fill
                // the loss warning. Jobs without a definition are skipped without notice.
                if (job.JobId == newJobId || job.Tier >= 4)
                {
                    continue;
                }
                JobDefinition definition = jobDefinitions.FirstOrDefault((JobDefinition candidate) => candidate.Id() == job.JobId);
                if (definition != null)
                {
                    list.Add(Localize(definition.Name()));
                }
            }
            return list;
        }

        private void ConfirmJobChange(int newJobId)
        {
            List<string> list = GetOtherJobNames(newJobId);
            // With nothing to lose, the change is sent at once. Otherwise it is sent only from the
            // popup's confirm action.
            if (list.Count == 0)
            {
                Listener?.SendJobChange(newJobId);
                return;
            }
            ShowPopup(LocalizeFormat("마스터 레벨이 아닌 직업은 사라집니다.\n사라지는 직업: {0}\n정말 변경하시겠습니까?", new object[] { string.Join(", ", list) }), Localize("변경"), delegate
            {
                Listener?.SendJobChange(newJobId);
            });
        }

        private void DrawJobBoard(Viewport viewport)
        {
            // The whole board is skipped while another dialog is open.
            if (activeDialog2 != null)
            {
                return;
            }
            ui.DimScreen(viewport, 150);
            int width = Math.Min(ui.Scale(440f), viewport.Width - ui.Scale(16f));
            int height = Math.Min(ui.Scale(420f), viewport.Height - ui.Scale(24f));
            Rectangle panel = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
            ui.DrawWindow(panel);
            int left = panel.X + ui.Scale(14f);
            int contentWidth = width - ui.Scale(28f);
            ui.DrawCenteredText(Localize("직업 소개소"), new Rectangle(panel.X, panel.Y + ui.Scale(10f), width, ui.Scale(26f)), 18f, UiRenderer.TitleColor);
            int y = panel.Y + ui.Scale(42f);
            int tabWidth = (contentWidth - ui.Scale(16f)) / 3;
            for (int tab = 1; tab <= 3; tab++)
            {
                Rectangle tabRect = new Rectangle(left + (tab - 1) * (tabWidth + ui.Scale(8f)), y, tabWidth, ui.Scale(30f));
                if (ui.Button(tabRect, LocalizeFormat("{0}차직업", new object[] { tab }), 13f))
                {
                    selectedTab = tab;
                }
                if (selectedTab == tab)
                {
                    ui.DrawOutline(tabRect, UiRenderer.Gray(220), ui.Scale(2f));
                }
            }
            y += ui.Scale(40f);
            CatalogEntry[] entries = jobProfiles;
            for (int index = 0; index < entries.Length; index++)
            {
                CatalogEntry entry = entries[index];
                // First throws if a profile has no matching definition.
                if (jobDefinitions.First((JobDefinition definition) => definition.Id() == entry.Id()).Tier() != selectedTab)
                {
                    continue;
                }
                bool owned = jobs.Any((JobEntry job) => job.JobId == entry.Id());
                Rectangle card = new Rectangle(left, y, contentWidth, ui.Scale(66f));
                ui.FillRoundedRect(card, new Color(50, 50, 50, 235), ui.Scale(6f));
                Texture2D icon = GetTextures().GetTexture("j0022", entry.Id() * 2 + 8);
                if (icon != null)
                {
                    spriteBatch.Draw(icon, new Rectangle(card.X + ui.Scale(8f), card.Y + ui.Scale(13f), ui.Scale(40f), ui.Scale(40f)), Color.White);
                }
                int textLeft = card.X + ui.Scale(56f);
                int buttonLeft = card.Right - ui.Scale(96f);
                ui.DrawText(Localize(entry.Title()), new Vector2(textLeft, card.Y + ui.Scale(8f)), 14f, entry.TitleColor());
                ui.DrawWrappedText(Localize(entry.Description()), new Rectangle(textLeft, card.Y + ui.Scale(30f), buttonLeft - textLeft - ui.Scale(6f), card.Height - ui.Scale(34f)), 10f, new Color(200, 208, 218));
                Rectangle buttonRect = new Rectangle(buttonLeft, card.Y + ui.Scale(16f), ui.Scale(86f), ui.Scale(34f));
                // Jobs the player already owns show a label instead of a button.
                if (owned)
                {
                    ui.DrawCenteredText(Localize("보유중"), buttonRect, 12f, new Color(150, 160, 175));
                }
                else if (ui.Button(buttonRect, Localize("직업 얻기"), 12f))
                {
                    ConfirmJobChange(entry.Id());
                }
                y += ui.Scale(72f);
            }
            int closeHeight = ui.Scale(36f);
            if (ui.Button(new Rectangle(left, panel.Bottom - closeHeight - ui.Scale(10f), contentWidth, closeHeight), Localize("닫기"), 15f))
            {
                showJobBoard = false;
            }
        }

        private void HandleKeyboard2(KeyboardState keyboard)
        {
            KeyInputContext input = default;
            input.State = keyboard;
            input.Owner2 = this;
            // Alt and Shift combinations are left to other handlers.
            if (input.State.IsKeyDown(Keys.LeftAlt) || input.State.IsKeyDown(Keys.RightAlt) || input.State.IsKeyDown(Keys.LeftShift) || input.State.IsKeyDown(Keys.RightShift))
            {
                return;
            }
            if (jobs.Count == 0 || pendingRequests != 0)
            {
                return;
            }
            // Job 9 is excluded, so S, D and F map only to the other known jobs, in order. A
            // missing slot gives 0, which SelectTask ignores.
            List<int> list = CollectKnownJobs().Where((int knownJob) => knownJob != 9).ToList();
            if (IsKeyPressed(Keys.S, ref input))
            {
                SelectTask((list.Count > 0) ? list[0] : 0);
                return;
            }
            if (IsKeyPressed(Keys.D, ref input))
            {
                SelectTask((list.Count > 1) ? list[1] : 0);
                return;
            }
            if (IsKeyPressed(Keys.F, ref input))
            {
                SelectTask((list.Count > 2) ? list[2] : 0);
                return;
            }
            if (IsKeyPressed(Keys.G, ref input))
            {
                if (HasActiveEffect())
                {
                    selectedJobId = 9;
                    screen = ScreenState.Working;
                    BeginRefine2(0L);
                }
                return;
            }
            // While text is being entered for a pending close, A is ignored.
            if (IsKeyPressed(Keys.A, ref input) && (!isPendingClose || inputText.Length <= 0))
            {
                // Picks the first known job in 4..6, and 0 when there is none.
                int firstJob = list.FirstOrDefault((int knownJob) => knownJob >= 4 && knownJob <= 6);
                if (firstJob != 0)
                {
                    SelectTask(firstJob);
                }
            }
        }

        private void SelectTask(int taskJobId)
        {
            if (taskJobId == 0)
            {
                return;
            }
            selectedJobId = taskJobId;
            // A change is sent only when the selection differs from the current job.
            if (taskJobId != jobId)
            {
                Listener?.SendJobChange(taskJobId);
            }
            switch (taskJobId)
            {
                default:
                    return;
                case 4:
                case 5:
                case 6:
                    screen = ScreenState.Working;
                    crafting = true;
                    cooking = false;
                    capturedIds.Clear();
                    return;
                // Job 7 leaves the switch and goes on to the stall logic below. Other unlisted
                // jobs stop after selection.
                case 7:
                    break;
            }
            if (hasCookbook)
            {
                BeginStallManage();
            }
            else
            {
                ShowNotice(Localize("좌판 아이템을 더블클릭(더블탭)해 도시에서 좌판을 펴보세요"), null);
            }
        }

        private void ConfigureTask(int level, int startScore = 0)
        {
            forgeEnergy = (heat = (bonusScore = (score = 0.0)));
            // The target score runs from 65 to 90; for example, level 3 gives 80. UpdateTask
            // compares score to it at timeout.
            progress = 65 + 5 * Math.Clamp(level, 0, 5);
            sparkTimer = 0f;
            sparkCount = 0;
            isFireHeld = (isSparkDone = false);
            // Score is reset above and then starts from startScore, clamped to 0..50.
            score = MathHelper.Clamp(startScore, 0, 50);
        }
    }
}

/*
 * Runs the timed minigames: it starts them, advances and draws them each frame, and ends them by
 * success, failure or cancel. It also runs an optional pause gauge, the job agency panel and the
 * keyboard job shortcuts. StartMinigame sets the gauge and per-kind state. UpdateMinigame then
 * steps the frame timer, lets UpdateGauge freeze play while the gauge runs, and picks the scene to
 * draw. The scene's DrawTitledFrame stores minigameBounds, which the next frame's gauge hit tests
 * read. FinishMinigame or EndJobSession close the run and unhook input, and the isFinishing flag
 * makes a result go out only once per start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using App.Region;
using Garvinex.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Color = Microsoft.Xna.Framework.Color;
using File = System.IO.File;
using Keys = Microsoft.Xna.Framework.Input.Keys;
using Path = System.IO.Path;
namespace Canvas;

public partial class MainGame : Game {
    /// <summary>
    /// The gauge is configured first so that inputBlocked and the gauge state are clear before any
    /// kind-specific reset runs. Difficulty is clamped to 0–50, so 80 becomes 50. An unknown kind
    /// falls to default, which leaves activeMinigame at 0, so no input hooks are turned on and
    /// UpdateMinigame does nothing.
    /// </summary>
    private void StartMinigame(int kind, int materialCount, int difficulty = 0, int gaugeDelayMs = 0, int gaugeDurationMs = 0) {
        this.ConfigureGauge(gaugeDelayMs, gaugeDurationMs);
        activeMinigame = kind;
        minigameMaterialCount = materialCount;
        isFinishing = false;
        // Syncing lastFrameSeconds here keeps the first UpdateMinigame delta from counting the
        // time that passed before the start.
        lastFrameSeconds = totalSeconds;
        eventLog.Clear();
        eventLogStartTicks = Environment.TickCount64;
        var level = MathHelper.Clamp(difficulty, 0, 50);
        minigameDifficulty = level;
        switch (kind) {
            case 5: {
                    ResetCooking(materialCount, level);
                    // Kind 5 takes its time limit from GetBaseSpacing with the material count,
                    // while the other kinds use fixed limits of 90, 105 and 30 seconds.
                    remainingSeconds = timeLimit = GetBaseSpacing(materialCount);
                    break;
                }
            case 4: {
                    InitializeRound(materialCount, level);
                    remainingSeconds = timeLimit = 90f;
                    break;
                }
            case 6: {
                    ResetBoard(level);
                    remainingSeconds = timeLimit = 105f;
                    break;
                }
            case 8: {
                    ResetStageState(materialCount, level);
                    remainingSeconds = timeLimit = 30f;
                    break;
                }
            default: {
                    activeMinigame = 0;
                    break;
                }
        }
        if (activeMinigame != 0) {
            SetInputHooksActive(true);
        }
        if (activeMinigame != 0 && isPaused && !IsMobilePlatform()) {
            ClearInput();
        }
    }

    /// <summary>
    /// inputBlocked is set by UpdateGauge while the gauge is showing, so minigame key handling that
    /// goes through here is ignored during the gauge.
    /// </summary>
    private bool CanAcceptKey(KeyboardState keyboard, Keys key) {
        return !inputBlocked && IsKeyActive(keyboard, key);
    }

    /// <summary>
    /// A key counts as down if the keyboard state reports it. Otherwise it counts only while the
    /// window is active and extraKeyCheck exists and returns true, and a null delegate gives false.
    /// </summary>
    private bool IsKeyActive(KeyboardState keyboard, Keys key) {
        if (!keyboard.IsKeyDown(key)) {
            return base.IsActive && (extraKeyCheck?.Invoke(key) ?? false);
        }
        return true;
    }

    /// <summary>
    /// This ends the minigame without sending any result, unlike FinishMinigame and EndJobSession.
    /// </summary>
    private void CancelMinigame() {
        activeMinigame = 0;
        SetInputHooksActive(false);
    }

    /// <summary>
    /// isFinishing guards against a second result report in the same run, and only StartMinigame
    /// clears it. The result sends the comma-joined event log together with BuildResultText.
    /// </summary>
    private void FinishMinigame() {
        if (isFinishing) {
            return;
        }
        isFinishing = true;
        activeMinigame = 0;
        DispatchCommand(Severity.Warning);
        SetInputHooksActive(false);
        gameSession?.SendMinigameResult(string.Join(",", eventLog), BuildResultText());
    }

    /// <summary>
    /// The button is a square of the scaled 34 units, placed 8 units in from the frame's top-right
    /// corner.
    /// </summary>
    private bool IsInfoButtonClicked(Rectangle frame) {
        var size = ui.A(34f);
        return ui.CloseButton(new Rectangle(frame.Right - size - ui.A(8f), frame.Y + ui.A(8f), size, size), false);
    }

    /// <summary>
    /// On failure it dispatches Critical before the session is told. The crafting and cooking state
    /// is cleared, and the UpperE mode drops back to UpperA.
    /// </summary>
    private void EndJobSession(bool failed = false) {
        if (failed) {
            DispatchCommand(Severity.Critical);
        }
        activeMinigame = 0;
        SetInputHooksActive(false);
        gameSession?.EndJob(failed);
        craftingOpen = false;
        cookingMode = false;
        pendingIds.Clear();
        if (currentMode == InputState.UpperE) {
            currentMode = InputState.UpperA;
        }
    }

    /// <summary>
    /// The gauge is on only when both values are positive; otherwise gaugeDelay is -1, which every
    /// other gauge method reads as off. Duration is clamped to 1–6 seconds, so 2500 ms gives 2.5
    /// and 10000 ms gives 6. Every counter is reset, so a new start never carries over the last
    /// run's gauge.
    /// </summary>
    private void ConfigureGauge(int delayMs, int durationMs) {
        var enabled = delayMs > 0 && durationMs > 0;
        gaugeDelay = enabled ? delayMs / 1000f : -1f;
        gaugeDuration = enabled ? MathHelper.Clamp(durationMs / 1000f, 1f, 6f) : 0f;
        gaugeDelayElapsed = 0f;
        gaugeState = 0;
        gaugeCharge = gaugeTime = gaugeHeld = gaugeCooldown = 0f;
        gaugePressCount = 0;
        wasGaugeHeld = isGaugeActive = false;
        inputBlocked = false;
        gaugeResultText = "";
    }

    /// <summary>
    /// This returns empty when the gauge is off, "x" when it never left state 0, and otherwise held
    /// milliseconds, new press count and gauge milliseconds. For example, 1.25 s held, 2 presses
    /// and 4.5 s elapsed give "1250,2,4500".
    /// </summary>
    private string BuildResultText() {
        if (gaugeDelay < 0f) {
            return "";
        }
        if (gaugeResultText.Length > 0) {
            return gaugeResultText;
        }
        return (gaugeState != 0) ? $"{(int)(gaugeHeld * 1000f)},{gaugePressCount},{(int)(gaugeTime * 1000f)}" : "x";
    }

    /// <summary>
    /// This is the gauge state machine: 0 waits for the delay, 1 runs the charge, 3 waits for the
    /// player to resume, and 2 is done. It returns true while the gauge overlay should show, and
    /// UpdateMinigame then freezes the minigame clock. inputBlocked is cleared first, so it stays
    /// true only on frames that return true.
    /// </summary>
    private bool UpdateGauge(float elapsed) {
        inputBlocked = false;
        if (gaugeDelay < 0f || gaugeState == 2) {
            return false;
        }
        if (gaugeState == 0) {
            gaugeDelayElapsed += elapsed;
            if (gaugeDelayElapsed < gaugeDelay) {
                return false;
            }
            gaugeState = 1;
            gaugeCharge = gaugeDuration;
            gaugeTime = 0f;
            // wasGaugeHeld starts true so that a press already held when the gauge appears is not
            // counted as a new press.
            wasGaugeHeld = true;
            DispatchCommand(Severity.Error);
        }
        // Holding is taken from any of three sources: a pointer down inside the minigame bounds,
        // comma, period, N or M while not paused, or the right mouse button over the bounds while
        // the window is active. The bounds come from the previous frame's DrawTitledFrame, because
        // this runs before the scene draws.
        var held = pointerDown && UiRenderer.Contains(minigameBounds, pointerPosition);
        if (!isPaused) {
            var keyboard = Keyboard.GetState();
            held |= IsKeyActive(keyboard, Keys.OemComma) || IsKeyActive(keyboard, Keys.OemPeriod) || IsKeyActive(keyboard, Keys.N) || IsKeyActive(keyboard, Keys.M);
        }
        if (base.IsActive && UiRenderer.Contains(minigameBounds, pointerPosition)) {
            held |= Mouse.GetState().RightButton == ButtonState.Pressed;
        }
        // In the resume state, a hold, a pending click inside the bounds, or 8 seconds of waiting
        // all end the gauge for good.
        if (gaugeState == 3) {
            gaugeCooldown += elapsed;
            if (held || (clickPending && UiRenderer.Contains(minigameBounds, pointerPosition)) || gaugeCooldown >= 8f) {
                gaugeState = 2;
                return false;
            }
            inputBlocked = true;
            return true;
        }
        gaugeTime += elapsed;
        // Holds in the first 0.8 s are ignored, so during that grace time the charge still drains.
        // A counted hold adds to gaugeHeld, and it raises the press count only on a rising edge.
        var pressing = held && gaugeTime > 0.8f;
        if (pressing) {
            gaugeHeld += elapsed;
            if (!wasGaugeHeld) {
                gaugePressCount++;
            }
        } else {
            gaugeCharge -= elapsed;
        }
        wasGaugeHeld = held;
        isGaugeActive = pressing;
        // A 20-second cap ends the gauge even if the charge never runs out.
        if (gaugeTime >= 20f) {
            gaugeState = 2;
            return false;
        }
        // When the charge is used up, the gauge moves to state 3, where it waits for the player to
        // resume.
        if (gaugeCharge <= 0f) {
            gaugeState = 3;
            gaugeCooldown = 0f;
            isGaugeActive = false;
        }
        inputBlocked = true;
        return true;
    }

    /// <summary>
    /// The border tint shows the state: green while waiting to resume, red while a counted hold is
    /// active, and amber otherwise. The countdown rounds the remaining charge up with a floor of 1,
    /// so 2.3 shows 3 and 0.2 shows 1.
    /// </summary>
    private void DrawGauge() {
        var frame = minigameBounds;
        var waiting = gaugeState == 3;
        var tint = waiting ? new Color(96, 190, 96) : isGaugeActive ? new Color(214, 72, 60) : new Color(236, 178, 52);
        var thickness = Math.Max(2, ui.A(3f));
        ui.Fill(new Rectangle(frame.X, frame.Y, frame.Width, thickness), tint);
        ui.Fill(new Rectangle(frame.X, frame.Bottom - thickness, frame.Width, thickness), tint);
        ui.Fill(new Rectangle(frame.X, frame.Y, thickness, frame.Height), tint);
        ui.Fill(new Rectangle(frame.Right - thickness, frame.Y, thickness, frame.Height), tint);
        // The banner is 54 units narrower than the frame, which keeps it clear of the top-right
        // button area that IsInfoButtonClicked uses.
        var banner = new Rectangle(frame.X + ui.A(6f), frame.Y + ui.A(4f), frame.Width - ui.A(54f), ui.A(30f));
        ui.RoundRect(banner, tint, ui.A(6f));
        var secondsLeft = Math.Max(1, (int) MathF.Ceiling(gaugeCharge));
        var message = isGaugeActive ? Localize("손을 떼야 다시 시작해요") : Localize("잠깐! 손을 떼고 기다려 주세요");
        if (waiting) {
            ui.DrawTextCentered(Localize("이제 눌러서 이어 하세요"), banner, 15f, new Color(10, 40, 10));
            return;
        }
        ui.DrawTextCentered($"{message}  {secondsLeft}", banner, 15f, isGaugeActive ? Color.White : new Color(40, 28, 0));
    }

    /// <summary>
    /// This returns false once no minigame is running, including on the frame where time runs out.
    /// </summary>
    private bool UpdateMinigame(Viewport viewport) {
        if (activeMinigame == 0) {
            return false;
        }
        // The frame delta is clamped to 0–0.1 s, so a 0.5 s hitch advances the game by only 0.1 s.
        // lastFrameSeconds is updated before the fetch check, so time spent fetching is never
        // charged later.
        var delta = MathHelper.Clamp((float) (totalSeconds - lastFrameSeconds), 0f, 0.1f);
        lastFrameSeconds = totalSeconds;
        if (isFetching) {
            return true;
        }
        var gaugeShown = UpdateGauge(delta);
        // While the gauge shows, the zeroed delta stops both the countdown and the scene's own
        // animation.
        if (gaugeShown) {
            delta = 0f;
        }
        remainingSeconds -= delta;
        if (remainingSeconds <= 0f) {
            // On timeout, kind 8 counts as a success when progressScore has reached progressLevel.
            // Every other case ends the job as failed.
            if (activeMinigame == 8 && progressScore >= progressLevel) {
                FinishMinigame();
            } else {
                EndJobSession(true);
            }
            return false;
        }
        switch (activeMinigame) {
            case 5:
                DrawCookingScene(viewport, delta);
                break;
            case 4:
                DrawMinigame(viewport, delta);
                break;
            case 6:
                DrawScreen(viewport, delta);
                break;
            case 8:
                DrawGameplay(viewport, delta);
                break;
        }
        // The gauge is drawn after the scene so it sits on top. It is skipped if the scene ended
        // the minigame during this frame.
        if (gaugeShown && activeMinigame != 0) {
            DrawGauge();
        }
        return true;
    }

    /// <summary>
    /// On mobile the frame is zoomed between 1 and 1.8 to fill the screen. On every platform the
    /// size is capped to the viewport minus its margins and the frame is centred. Storing
    /// minigameBounds here is what the gauge's hit tests and border drawing depend on.
    /// </summary>
    private Rectangle DrawTitledFrame(Viewport viewport, string title, int width, int height) {
        var zoom = 1f;
        if (IsMobilePlatform()) {
            zoom = Math.Clamp(MathF.Min((viewport.Width - ui.A(12f)) / (float) ui.A((float) width), (viewport.Height - ui.A(20f)) / (float) ui.A((float) height)), 1f, 1.8f);
        }
        var frameWidth = Math.Min((int) (ui.A((float) width) * zoom), viewport.Width - ui.A(12f));
        var frameHeight = Math.Min((int) (ui.A((float) height) * zoom), viewport.Height - ui.A(20f));
        var frame = new Rectangle((viewport.Width - frameWidth) / 2, (viewport.Height - frameHeight) / 2, frameWidth, frameHeight);
        minigameBounds = frame;
        ui.RoundRect(new Rectangle(frame.X - ui.A(2f), frame.Y - ui.A(2f), frameWidth + ui.A(4f), frameHeight + ui.A(4f)), new Color(58, 108, 46), ui.A(10f));
        ui.RoundRect(frame, new Color(23, 59, 21), ui.A(9f));
        ui.CapturePanel(frame);
        ui.DrawTextCentered(title, new Rectangle(frame.X, frame.Y + ui.A(8f), frameWidth, ui.A(24f)), 16f, Color.White);
        return frame;
    }

    /// <summary>
    /// The content area sits below the 34-unit title strip, with 8-unit side insets and room kept
    /// for bottomReserve. The content is scaled evenly and centred. For example, a 400×300 area
    /// with 200×100 content gives scale 2, a 400×200 box, and an origin 50 pixels below the area's
    /// top.
    /// </summary>
    private (float, int, int) ComputeFitScale(Rectangle frame, int contentWidth, int contentHeight, int bottomReserve) {
        var area = new Rectangle(frame.X + ui.A(8f), frame.Y + ui.A(34f), frame.Width - ui.A(16f), frame.Height - ui.A(42f) - bottomReserve);
        var scale = MathF.Min(area.Width / (float) contentWidth, area.Height / (float) contentHeight);
        return (scale, area.X + (area.Width - (int) (contentWidth * scale)) / 2, area.Y + (area.Height - (int) (contentHeight * scale)) / 2);
    }

    private void DrawTexture(string sheet, int index, Rectangle destination) {
        var texture = GetTextureCache().GetTexture(sheet, index);
        if (texture is not null) {
            spriteBatch.Draw(texture, destination, Color.White);
        }
    }

    /// <summary>
    /// The source rectangle is cut to the texture's edge, and the destination shrinks in the same
    /// ratio. For example, a 64-wide source with only 48 pixels inside the texture, drawn to 128
    /// wide, draws 96 wide.
    /// </summary>
    private void DrawTextureRegion(string sheet, int index, Rectangle destination, Rectangle source, Rectangle? cacheRegion = null) {
        var texture = GetTextureCache().GetTexture(sheet, index);
        if (texture is null || source.Width <= 0 || source.Height <= 0) {
            return;
        }
        var visibleWidth = Math.Min(source.Width, texture.Width - source.X);
        var visibleHeight = Math.Min(source.Height, texture.Height - source.Y);
        if (visibleWidth <= 0 || visibleHeight <= 0) {
            return;
        }
        // When the cache returns a separate texture for the region, the source coordinates are
        // shifted to that region's origin. Otherwise the full texture is drawn with the clipped
        // source.
        var region = cacheRegion ?? source;
        var regionTexture = GetTextureCache().GetTexture(sheet, index, region);
        var dst = new Rectangle(destination.X, destination.Y, destination.Width * visibleWidth / source.Width, destination.Height * visibleHeight / source.Height);
        if (regionTexture is null || regionTexture == texture) {
            spriteBatch.Draw(texture, dst, new Rectangle(source.X, source.Y, visibleWidth, visibleHeight), Color.White);
            return;
        }
        spriteBatch.Draw(regionTexture, dst, new Rectangle(source.X - region.X, source.Y - region.Y, visibleWidth, visibleHeight), Color.White);
    }

    /// <summary>
    /// The layout is drawn in units of a 37-unit-tall design scaled to the bounds. The top
    /// emptyRows units are redrawn in the darker panel, so half time left gives 37 - 17 = 20 rows.
    /// Even at full time, 2 rows stay dark.
    /// </summary>
    private void DrawTimerBar(Rectangle bounds, float scale) {
        InsetFrame frame = default;
        frame.Rect = bounds;
        frame.Owner = this;
        var remaining = timeLimit > 0f ? MathHelper.Clamp(remainingSeconds / timeLimit, 0f, 1f) : 0f;
        frame.Scale = frame.Rect.Height / 37f;
        ui.RoundRect(frame.Rect, new Color(0, 0, 0), Thickness(4f, ref frame));
        ui.RoundRect(InsetRect(1f, ref frame), new Color(86, 132, 94), Thickness(3.5f, ref frame));
        DrawFramedPanel(new Color(160, 60, 30), new Color(192, 126, 104), new Color(206, 174, 150), new Color(184, 118, 80), new Color(158, 52, 36), ref frame);
        var emptyRows = 37 - (int) (remaining * 35f);
        if (emptyRows > 0) {
            var clip = ui.BeginClip(new Rectangle(frame.Rect.X, frame.Rect.Y, frame.Rect.Width, (int) MathF.Round(emptyRows * frame.Scale)));
            DrawFramedPanel(new Color(8, 56, 16), new Color(99, 125, 99), new Color(148, 170, 140), new Color(70, 118, 72), new Color(44, 96, 52), ref frame);
            ui.EndClip(clip);
        }
        // The timer reads as m:ss, for example 75 seconds shows 1:15, and it turns red at 10
        // seconds or less.
        var seconds = (int) MathF.Max(0f, remainingSeconds);
        ui.DrawText($"{seconds / 60}:{seconds % 60:D2}", new Vector2(frame.Rect.X, frame.Rect.Y + 42f * scale), 12f, seconds <= 10 ? new Color(240, 120, 120) : Color.White);
    }

    /// <summary>
    /// The bar is sized from a 27-unit design height. The fill covers (5 + p·170)/175 of the inner
    /// width, so any positive progress shows at least a small sliver, and 0.5 fills 90/175, about
    /// 51%. Nothing is filled at zero.
    /// </summary>
    private void DrawProgressBar(Rectangle bounds, float progress) {
        BarFrame frame = default;
        frame.Rect = bounds;
        frame.Owner = this;
        progress = MathHelper.Clamp(progress, 0f, 1f);
        frame.Scale = frame.Rect.Height / 27f;
        ui.RoundRect(frame.Rect, new Color(0, 0, 0), HalfHeight(frame.Rect));
        var outer = InsetRect(1f, ref frame);
        ui.RoundGradient(outer, new Color(90, 158, 107), new Color(41, 105, 57), HalfHeight(outer), (byte) 0);
        var middle = InsetRect(2.5f, ref frame);
        ui.RoundRect(middle, new Color(0, 56, 8), HalfHeight(middle));
        var inner = InsetRect(7f, ref frame);
        ui.RoundRect(inner, new Color(0, 14, 0), HalfHeight(inner));
        frame.Bounds = InsetRect(8f, ref frame);
        DrawBarGloss(new Color(140, 182, 120), new Color(104, 160, 64), new Color(24, 66, 6), new Color(181, 199, 189), frame.Rect, ref frame);
        var fillWidth = (int) MathF.Round((5f + progress * 170f) / 175f * frame.Rect.Width);
        if (progress > 0f) {
            var fill = new Rectangle(frame.Rect.X, frame.Rect.Y, fillWidth, frame.Rect.Height);
            var clip = ui.BeginClip(fill);
            DrawBarGloss(new Color(222, 207, 132), new Color(198, 195, 90), new Color(115, 105, 33), new Color(255, 223, 189), fill, ref frame);
            ui.EndClip(clip);
        }
    }
    private static void ListJobDescriptions() {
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

    /// <summary>
    /// This collects the localized names of entries other than jobId whose stamina field is below
    /// 4, matching each entry's strength field against the definitions' GetId. Entries with no
    /// matching definition are skipped.
    /// </summary>
    private List<string> GetDisappearingJobs(int jobId) {
        var names = new List<string>();
        foreach (var entry in jobs) {
            if (entry.strength != jobId && entry.stamina < 4) {
                var definition = JobDefinitions.FirstOrDefault(candidate => candidate.GetId() == entry.strength);
                if (definition is not null) {
                    names.Add(Localize(definition.GetName()));
                }
            }
        }
        return names;
    }

    /// <summary>
    /// When no job would be lost, the change is sent at once. Otherwise it is sent only from the
    /// confirmation dialog's callback.
    /// </summary>
    private void ConfirmJobChange(int jobId) {
        var lost = GetDisappearingJobs(jobId);
        if (lost.Count == 0) {
            gameSession?.ChangeJob(jobId);
            return;
        }
        ShowMessage(LocalizeFormat("마스터 레벨이 아닌 직업은 사라집니다.\n사라지는 직업: {0}\n정말 변경하시겠습니까?", new object[] { string.Join(", ", lost) }), Localize("변경"), () => gameSession?.ChangeJob(jobId));
    }

    /// <summary>
    /// This draws nothing while a dialog text is up, so the confirmation raised by ConfirmJobChange
    /// is shown without the panel under it.
    /// </summary>
    private void DrawJobAgency(Viewport viewport) {
        if (activeDialogText is not null) {
            return;
        }
        ui.DimScreen(viewport, (byte) 150);
        var panelWidth = Math.Min(ui.A(440f), viewport.Width - ui.A(16f));
        var panelHeight = Math.Min(ui.A(420f), viewport.Height - ui.A(24f));
        var panel = new Rectangle((viewport.Width - panelWidth) / 2, (viewport.Height - panelHeight) / 2, panelWidth, panelHeight);
        ui.DrawDefaultPanel(panel);
        var left = panel.X + ui.A(14f);
        var contentWidth = panelWidth - ui.A(28f);
        ui.DrawTextCentered(Localize("직업 소개소"), new Rectangle(panel.X, panel.Y + ui.A(10f), panelWidth, ui.A(26f)), 18f, UiRenderer.TextLight);
        var top = panel.Y + ui.A(42f);
        var tabWidth = (contentWidth - ui.A(16f)) / 3;
        for (var tier = 1; tier <= 3; tier++) {
            var tab = new Rectangle(left + (tier - 1) * (tabWidth + ui.A(8f)), top, tabWidth, ui.A(30f));
            if (ui.TextButton(tab, LocalizeFormat("{0}차직업", new object[] { tier }), 13f)) {
                jobStage = tier;
            }
            if (jobStage == tier) {
                ui.DrawOutline(tab, UiRenderer.Cyan(220), ui.A(2f));
            }
        }
        top += ui.A(40f);
        // Only jobs whose definition tier matches the selected tab are listed, each row taking 72
        // units (a 66-unit row plus a gap). Enumerable.First throws if an info has no matching
        // definition.
        foreach (var info in JobInfos) {
            var matcher = new TargetMatcher();
            matcher.Target = info;
            if (JobDefinitions.First(matcher.Matches).GetTier() == jobStage) {
                var owned = jobs.Any(matcher.Matches);
                var row = new Rectangle(left, top, contentWidth, ui.A(66f));
                ui.RoundRect(row, new Color(50, 50, 50, 235), ui.A(6f));
                var icon = GetTextureCache().GetTexture("j0022", info.Id() * 2 + 8);
                if (icon is not null) {
                    spriteBatch.Draw(icon, new Rectangle(row.X + ui.A(8f), row.Y + ui.A(13f), ui.A(40f), ui.A(40f)), Color.White);
                }
                var textLeft = row.X + ui.A(56f);
                var buttonLeft = row.Right - ui.A(96f);
                ui.DrawText(Localize(info.Title()), new Vector2(textLeft, row.Y + ui.A(8f)), 14f, info.TitleColor());
                ui.DrawWrappedText(Localize(info.Description()), new Rectangle(textLeft, row.Y + ui.A(30f), buttonLeft - textLeft - ui.A(6f), row.Height - ui.A(34f)), 10f, new Color(200, 208, 218));
                var button = new Rectangle(buttonLeft, row.Y + ui.A(16f), ui.A(86f), ui.A(34f));
                if (owned) {
                    ui.DrawTextCentered(Localize("보유중"), button, 12f, new Color(150, 160, 175));
                } else if (ui.TextButton(button, Localize("직업 얻기"), 12f)) {
                    ConfirmJobChange(info.Id());
                }
                top += ui.A(72f);
            }
        }
        var closeHeight = ui.A(36f);
        if (ui.TextButton(new Rectangle(left, panel.Bottom - closeHeight - ui.A(10f), contentWidth, closeHeight), Localize("닫기"), 15f)) {
            isJobDialogOpen = false;
        }
    }

    /// <summary>
    /// With Alt or Shift held, or no jobs, or a minigame running, no shortcut is taken. Only the
    /// first matching key acts on each call.
    /// </summary>
    private void HandleKeyboardInput(KeyboardState keyboard) {
        KeyHolder keys = default;
        keys.State = keyboard;
        keys.Owner = this;
        if (keys.State.IsKeyDown(Keys.LeftAlt) || keys.State.IsKeyDown(Keys.RightAlt) || keys.State.IsKeyDown(Keys.LeftShift) || keys.State.IsKeyDown(Keys.RightShift)) {
            return;
        }
        if (jobs.Count == 0 || activeMinigame != 0) {
            return;
        }
        // Zero ids are dropped, so the S, D and F keys pick the 1st, 2nd and 3rd unlocked jobs,
        // and an index past the end gives 0, which SelectJob ignores.
        var unlocked = (from id in BuildUnlockedList()
                        where id != 0
                        select id).ToList();
        // With the keyboard walk on, S, D and A walk (GetKeyboardMoveInput) and switch no job.
        bool walkKeys = IsFeatureEnabled("keyboardWalk");
        if (!walkKeys && IsNewKeyDown(Keys.S, ref keys)) {
            SelectJob((unlocked.Count > 0) ? unlocked[0] : 0);
            return;
        }
        if (!walkKeys && IsNewKeyDown(Keys.D, ref keys)) {
            SelectJob((unlocked.Count > 1) ? unlocked[1] : 0);
            return;
        }
        if (IsNewKeyDown(Keys.F, ref keys)) {
            SelectJob((unlocked.Count > 2) ? unlocked[2] : 0);
            return;
        }
        // G starts the repair job only when HasBlockingEffect is true. The key is still used up
        // either way.
        if (IsNewKeyDown(Keys.G, ref keys)) {
            if (HasBlockingEffect()) {
                lastSelectedJobId = 9;
                currentMode = InputState.UpperE;
                BeginRepairJob(0L);
            }
            return;
        }
        // A picks the first unlocked id, the same job as S, unless the game is paused while
        // inputText has content.
        if (!walkKeys && IsNewKeyDown(Keys.A, ref keys) && (!isPaused || inputText.Length <= 0)) {
            var first = unlocked.FirstOrDefault(id => id != 0);
            if (first != 0) {
                SelectJob(first);
            }
        }
    }

    /// <summary>
    /// lastSelectedJobId is updated even when the job is already current, and the server change is
    /// sent only when the job differs. Jobs 4–6 open crafting in UpperE mode, and job 7 manages the
    /// stall or shows a hint.
    /// </summary>
    private void SelectJob(int jobId) {
        if (jobId == 0) {
            return;
        }
        lastSelectedJobId = jobId;
        if (jobId != currentJobId) {
            gameSession?.ChangeJob(jobId);
        }
        switch (jobId) {
            default:
                return;
            case 4:
            case 5:
            case 6:
                currentMode = InputState.UpperE;
                craftingOpen = true;
                cookingMode = false;
                pendingIds.Clear();
                return;
            case 7:
                if (hasStall) {
                    ManageStall();
                } else {
                    ShowNotification(Localize("좌판 아이템을 더블클릭(더블탭)해 도시에서 좌판을 펴보세요"), null);
                }
                break;
        }
    }

    /// <summary>
    /// The target is 65 + 5 × the level clamped to 0–5, so level 3 needs 80. The starting score is
    /// clamped to 0–50 and replaces the zero set just above.
    /// </summary>
    private void ResetStageState(int level, int startScore = 0) {
        gaugeValue2 = pressIntensity = smoothedTarget2 = progressScore = 0.0;
        progressLevel = 65 + 5 * Math.Clamp(level, 0, 5);
        stageProgress = 0f;
        stageCount = 0;
        hasStageBonus = hasStageWarning = false;
        progressScore = MathHelper.Clamp(startScore, 0, 50);
    }
}

/*
 * Runs a timed cooking minigame, resets a 5x5 pair-matching tile board, edits sprite pixel buffers
 * and paints a layered 5x5 board background. DrawGameplay both steps and draws the minigame. Each
 * frame it turns pointer and key presses on two controls into held flags, moves a gauge in fixed
 * 0.1 s ticks and counts the ticks spent in a target band. ResetBoard calls ShuffleTiles and then
 * RevealRandomTile; all three share the faceGrid, isTilePlaced and shuffledTiles arrays. The pixel
 * helpers read 4 bytes per pixel, with blue at offset 0, green at 1, red at 2 and alpha at 3.
 */
using App.Region;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;

namespace Canvas
{
    public partial class MainGame : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Does one frame of the minigame, with input, simulation and drawing in a single call, so
        /// the game only advances while this runs each frame. It ends the job session when the info
        /// button is clicked, and it finishes the minigame once progressScore reaches 100.
        /// </summary>
        private void DrawGameplay(Viewport viewport, float deltaSeconds)
        {
            var rect = DrawTitledFrame(viewport, Localize("마법요리"), 300, 400);
            PanelLayout layout = default;
            // The fit result is unpacked into layout, and every later ScaledPanelRect call reads
            // that layout by ref, so it must be filled before the first rectangle is made.
            var fit = ComputeFitScale(rect, 363, 460, ui.Sc(6f));
            layout.Ratio = fit.Item1;
            layout.Index = fit.Item2;
            layout.Count = fit.Item3;
            var oven = ScaledPanelRect(258f, 156f, 70f, 61f, ref layout);
            var pot = ScaledPanelRect(258f, 363f, 70f, 67f, ref layout);
            // The pot rectangle drives the hot press and the oven rectangle drives the cold press,
            // for both clicks and hover.
            bool hotPress = pointerDown && UiRenderer.Contains(pot, clickPosition);
            bool coldPress = pointerDown && UiRenderer.Contains(oven, clickPosition);
            // Keys count only off mobile and while not paused: comma or N press hot, and period or
            // M press cold.
            if (!IsMobilePlatform() && !isPaused)
            {
                var keyboard = Keyboard.GetState();
                hotPress |= CanAcceptKey(keyboard, Keys.OemComma) || CanAcceptKey(keyboard, Keys.N);
                coldPress |= CanAcceptKey(keyboard, Keys.OemPeriod) || CanAcceptKey(keyboard, Keys.M);
            }
            // inputBlocked overrides both pointer and keyboard, so nothing below sees a press.
            if (inputBlocked) hotPress = coldPress = false;
            // hasStageBonus still holds last frame's hot state, so this block runs only on the
            // frame the press starts. It adds 0.45 to intensity, capped at 1. It also draws new
            // random values: maxSwing in [1.8, 2.4), swingSpeed in [0.09, 0.16) and decayRate in
            // [0.008, 0.016).
            if (hotPress && !hasStageBonus)
            {
                pressIntensity = Math.Min(1, pressIntensity + 0.45);
                // Restarting lastPressTick restarts the face animation computed further down.
                lastPressTick = stageCount;
                maxSwing = 1.8 + Random.Shared.NextDouble() * 0.6;
                swingSpeed = 0.09 + Random.Shared.NextDouble() * 0.07;
                decayRate = 0.008 + Random.Shared.NextDouble() * 0.008;
                LogEvent("F"); HandleCommandCode("");
                gameSession?.SendCookingInput(true);
                lastBeatTick = stageCount;
            }
            // A lowercase event marks the release edge, the counterpart of the uppercase press
            // event.
            if (!hotPress && hasStageBonus) LogEvent("f");
            // This is the same edge trigger for the cold press. It redraws minSwing in [0.9, 1.4)
            // and swingSpeed, but leaves intensity unchanged until the next tick.
            if (coldPress && !hasStageWarning)
            {
                minSwing = 0.9 + Random.Shared.NextDouble() * 0.5;
                swingSpeed = 0.09 + Random.Shared.NextDouble() * 0.07;
                LogEvent("W"); HandleCommandCode("");
                gameSession?.SendCookingInput(false);
                lastBeatTick = stageCount;
            }
            if (!coldPress && hasStageWarning) LogEvent("w");
            // These flags are stored after the edge checks, so next frame compares against this
            // frame; the tick loop below also reads them as the held state.
            hasStageBonus = hotPress; hasStageWarning = coldPress;
            stageProgress += deltaSeconds;
            // This is a fixed-step loop, so the simulation rate does not depend on frame rate. For
            // example, 0.25 s of accumulated time runs two ticks and leaves 0.05 s for the next
            // frame.
            while (stageProgress >= 0.1f)
            {
                stageProgress -= 0.1f; stageCount++;
                // While a control is held, the input is re-sent: hot every 8 ticks (0.8 s), and
                // cold every 20 ticks (2 s) only when hot is not also held.
                if (hasStageBonus && stageCount - lastBeatTick >= 8) { gameSession?.SendCookingInput(true); lastBeatTick = stageCount; }
                else if (hasStageWarning && !hasStageBonus && stageCount - lastBeatTick >= 20) { gameSession?.SendCookingInput(false); lastBeatTick = stageCount; }
                var r = System.Random.Shared;
                // Hot adds 0.12 and cold removes 0.12, so holding both roughly cancels. With
                // neither held, intensity decays by decayRate per tick; every result stays clamped
                // to 0..1.
                if (hasStageBonus) pressIntensity = Math.Min(1, pressIntensity + 0.12);
                if (hasStageWarning) pressIntensity = Math.Max(0, pressIntensity - 0.12);
                else if (!hasStageBonus) pressIntensity = Math.Max(0, pressIntensity - decayRate);
                // Intensity maps linearly from -minSwing to +maxSwing. With minSwing 1 and
                // maxSwing 2, an intensity of 0.5 gives -1 + 3 × 0.5 = 0.5.
                double target = -minSwing + (maxSwing + minSwing) * pressIntensity;
                // Holding cold with intensity already at zero pushes the target a further 0.5
                // down.
                if (hasStageWarning && pressIntensity <= 0) target -= 0.5;
                // The smoothed value moves toward the target by at most swingSpeed per tick and
                // stops exactly on it, without overshooting.
                if (smoothedTarget2 < target) smoothedTarget2 = Math.Min(target, smoothedTarget2 + swingSpeed);
                else if (smoothedTarget2 > target) smoothedTarget2 = Math.Max(target, smoothedTarget2 - swingSpeed);
                // Noise in [-0.05, 0.05) is added to the step on every tick.
                double area = smoothedTarget2 + (r.NextDouble() - 0.5) * 0.1;
                // The band is checked before this tick's step is applied. barPos 70..80
                // corresponds to gaugeValue2 in [100, about 115.7). Each tick spent there adds one
                // point, so 100 ticks (10 s) in the band finish the game.
                int barPos = (int)(gaugeValue2 / 200 * 140);
                if (barPos >= 70 && barPos <= 80) progressScore++;
                gaugeValue2 += area;
                // Clamping to 0..199 keeps barPos at 139 or below, inside the 140-unit meter.
                if (gaugeValue2 < 0) gaugeValue2 = 0;
                if (gaugeValue2 > 199) gaugeValue2 = 199;
            }
            // If the first sheet texture is present, the layered sprites are drawn; otherwise a
            // single rounded box stands in for the whole scene.
            if (GetTextureCache().GetTexture("j0004", 3) != null)
            {
                DrawTexture("j0004", 3, ScaledPanelRect(12f, 58f, 168f, 404f, ref layout));
                DrawTexture("j0004", 14, ScaledPanelRect(180f, 58f, 168f, 404f, ref layout));
                // animation cycles 0..11 from the last hot press. The face index rises 28..34 and
                // falls back to 29 while hot is held; animation 9, for example, gives 28 + 3 = 31.
                int animation = (stageCount - lastPressTick) % 12;
                int face = hasStageBonus ? 28 + (animation < 7 ? animation : 12 - animation) : 27;
                DrawTexture("j0004", face, ScaledPanelRect(52f, 98f, 208f, 110f, ref layout));
                DrawTexture("j0004", 9, ScaledPanelRect(52f, 208f, 205f, 140f, ref layout));
                // While intensity is above 0.02, the sprite cycles through indices 21..26 once per
                // tick; otherwise it shows a fixed sprite.
                DrawTexture("j0004", pressIntensity > 0.02 ? 21 + stageCount % 6 : 10, ScaledPanelRect(52f, 348f, 208f, 79f, ref layout));
            }
            else ui.RoundRect(ScaledPanelRect(12f, 58f, 336f, 404f, ref layout), UiRenderer.Ink(190), ui.Sc(8f));
            // At most five pending items are drawn, each at its own SeatPoints offset. An id with
            // no item leaves its seat empty rather than shifting later items forward.
            for (int i = 0; i < pendingIds.Count && i < 5; i++)
            {
                var texture = FindItemById(pendingIds[i]);
                if (texture == null) continue;
                var slot = ScaledPanelRect(12 + SeatPoints[i].X, 58 + SeatPoints[i].Y, 36f, 36f, ref layout);
                ui.Fill(slot, new Color(0, 0, 0, 140));
                DrawSlot(slot, texture);
            }
            // This is the same 0..139 mapping used for barPos in the tick loop.
            int gauge = (int)(gaugeValue2 / 200 * 140);
            var meter = ScaledPanelRect(266f, 221f, 60f, 140f, ref layout);
            if (GetTextureCache().GetTexture("j0004", 6) != null)
            {
                // The lower half of the sheet (rows 140..279) is drawn as the full meter. Then the
                // top `remaining` rows of the upper half cover the top of the meter. For example,
                // a gauge of 100 leaves 40 rows covered and 100 rows of the filled image showing
                // from the bottom.
                DrawTextureRegion("j0004", 6, meter, new Rectangle(0, 140, 60, 140), null);
                int remaining = 140 - gauge;
                if (remaining > 0)
                    DrawTextureRegion("j0004", 6, new Rectangle(meter.X, meter.Y, meter.Width, meter.Height * remaining / 140), new Rectangle(0, 0, 60, remaining), new Rectangle(0, 0, 60, 140));
            }
            else
            {
                ui.RoundRect(meter, UiRenderer.Ink(170), ui.Sc(4f));
                // The fallback fill uses a different color inside the same 70..80 band that scores
                // points.
                bool perfect = gauge >= 70 && gauge <= 80;
                int filled = (int)(meter.Height * gauge / 140d);
                ui.Fill(new Rectangle(meter.X + 2, meter.Y + meter.Height - filled, meter.Width - 4, filled), perfect ? new Color(160, 120, 240) : new Color(240, 140, 90));
            }
            DrawTexture("j0004", 4, ScaledPanelRect(283f, 77f, 32f, 49f, ref layout));
            // Negative time shows as zero, and the text is M:SS. For example, 75.9 s becomes 75,
            // shown as "1:15"; it turns red at 10 s or less.
            int seconds = (int)MathF.Max(0f, remainingSeconds);
            // This zero-size rectangle is used only for its scaled position.
            var textPoint = ScaledPanelRect(283f, 130f, 0f, 0f, ref layout);
            ui.RoundRect(ScaledPanelRect(279f, 127f, 40f, 20f, ref layout), new Color(0, 0, 0, 160), ui.Sc(4f));
            ui.DrawText($"{seconds / 60}:{seconds % 60:D2}", new Vector2(textPoint.X, textPoint.Y), 12f, seconds <= 10 ? new Color(240, 120, 120) : Color.White);
            var heatGauge = ScaledPanelRect(33f, 472f, 216f, 46f, ref layout);
            if (GetTextureCache().GetTexture("j0004", 13) != null)
            {
                DrawTextureRegion("j0004", 13, heatGauge, new Rectangle(0, 0, 216, 46), null);
                // Three rows of the sheet are stacked: the background, a target bar from
                // progressLevel and a bar from progressScore capped at 100. Each bar's width is 5
                // + value/100 × 210; a value of 50 gives 110 of 216.
                int target = 5 + (int)((double)progressLevel / 100 * 210);
                DrawTextureRegion("j0004", 13, new Rectangle(heatGauge.X, heatGauge.Y, heatGauge.Width * target / 216, heatGauge.Height), new Rectangle(0, 46, target, 46), new Rectangle(0, 46, 216, 46));
                int actual = 5 + (int)((double)Math.Min(progressScore, 100) / 100 * 210);
                DrawTextureRegion("j0004", 13, new Rectangle(heatGauge.X, heatGauge.Y, heatGauge.Width * actual / 216, heatGauge.Height), new Rectangle(0, 92, actual, 46), new Rectangle(0, 92, 216, 46));
            }
            else DrawProgressBar(heatGauge, (float)(progressScore / 100));
            // Hover shows only off mobile, or where hover is enabled, and never while the pointer
            // is down. A control that is currently pressed shows its pressed state instead of
            // hover.
            bool controlsEnabled = (!IsMobilePlatform() || GameSettings.HoverEnabled) && !pointerDown;
            bool hotHover = controlsEnabled && !hasStageBonus && UiRenderer.Contains(pot, pointerPosition);
            bool coldHover = controlsEnabled && !hasStageWarning && UiRenderer.Contains(oven, pointerPosition);
            if (GetTextureCache().GetTexture("j0004", 5) != null)
            {
                // Each button sheet stacks three frames, each one button-height tall: normal at 0,
                // hover at one height and pressed at two heights (61 for the oven, 67 for the
                // pot).
                DrawTextureRegion("j0004", 5, oven, new Rectangle(0, hasStageWarning ? 122 : coldHover ? 61 : 0, 70, 61), null);
                DrawTextureRegion("j0004", 7, pot, new Rectangle(0, hasStageBonus ? 134 : hotHover ? 67 : 0, 70, 67), null);
            }
            else
            {
                ui.RoundRect(oven, hasStageWarning ? new Color(80, 140, 230) : coldHover ? new Color(60, 70, 100) : UiRenderer.Ink(190), ui.Sc(10f));
                ui.RoundRect(pot, hasStageBonus ? new Color(220, 110, 70) : hotHover ? new Color(100, 70, 60) : UiRenderer.Ink(190), ui.Sc(10f));
                ui.DrawTextCentered(Localize("찬물"), oven, 14f, Color.White);
                ui.DrawTextCentered(Localize("불"), pot, 14f, Color.White);
            }
            // The info-button check runs before the finish check, so both can run in the same
            // frame.
            if (IsInfoButtonClicked(rect)) EndJobSession(false);
            if (progressScore >= 100) FinishMinigame();
        }

        /// <summary>
        /// Clears every cell to face 18, unplaced and with zeroed timers, then deals a fresh
        /// shuffle. It reveals one random pair for each earned reveal, which is 12 ×
        /// clamp(clearedLines, 0, 50) / 100 in integer math. For example, 30 gives 3 and 50 gives
        /// 6. Each reveal counts as two moves in initialMoves. previousFaceGrid is copied last, so
        /// it starts equal to faceGrid including the pre-revealed pairs.
        /// </summary>
        private void ResetBoard(int clearedLines = 0)
        {
            initialMoves = 0;
            pendingRow = pendingCol = -1;
            cursorY = 0f;
            cursorX = 0f;
            elapsedTime3 = 0f;
            for (int y = 0; y < 5; y++)
                for (int x = 0; x < 5; x++)
                {
                    faceGrid[x, y] = 18;
                    isTilePlaced[x, y] = false;
                    flipProgress[x, y] = matchFlashTimers[x, y] = mismatchShakeTimers[x, y] = 0f;
                }
            ShuffleTiles(false);
            int completedRows = Math.Clamp(12 * MathHelper.Clamp(clearedLines, 0, 50) / 100, 0, 11);
            for (int i = 0; i < completedRows; i++) RevealRandomTile();
            initialMoves = completedRows * 2;
            for (int y = 0; y < 5; y++)
                for (int x = 0; x < 5; x++) previousFaceGrid[x, y] = faceGrid[x, y];
        }

        /// <summary>
        /// Collects the distinct ids of unplaced tiles, leaving out 19, the single unpaired stone.
        /// It picks one id uniformly and places every cell that holds it, which is both tiles of a
        /// pair. If nothing is left to reveal, it returns without changes.
        /// </summary>
        private void RevealRandomTile()
        {
            var stoneIds = new List<int>();
            for (int y = 0; y < 5; y++)
                for (int x = 0; x < 5; x++)
                    if (!isTilePlaced[x, y] && shuffledTiles[x, y] != 19 && !stoneIds.Contains(shuffledTiles[x, y])) stoneIds.Add(shuffledTiles[x, y]);
            if (stoneIds.Count == 0) return;
            int stoneId = stoneIds[System.Random.Shared.Next(stoneIds.Count)];
            for (int y = 0; y < 5; y++)
                for (int x = 0; x < 5; x++)
                    if (shuffledTiles[x, y] == stoneId) { faceGrid[x, y] = stoneId; isTilePlaced[x, y] = true; }
        }

        /// <summary>
        /// Builds 25 stones, one for each cell: ids 20..31 twice each plus one 19. It then
        /// Fisher–Yates shuffles them and deals them row by row. With keepMatched set, it removes
        /// one instance for each placed cell and fills only unplaced cells, so the list length
        /// matches the cells it writes.
        /// </summary>
        private void ShuffleTiles(bool keepMatched)
        {
            var stones = new List<int>();
            for (int id = 20; id <= 31; id++) { stones.Add(id); stones.Add(id); }
            stones.Add(19);
            if (keepMatched)
                for (int y = 0; y < 5; y++)
                    for (int x = 0; x < 5; x++)
                        if (isTilePlaced[x, y]) stones.Remove(shuffledTiles[x, y]);
            var random = System.Random.Shared;
            for (int i = stones.Count - 1; i > 0; i--)
            {
                int swap = random.Next(i + 1);
                (stones[i], stones[swap]) = (stones[swap], stones[i]);
            }
            int index = 0;
            for (int y = 0; y < 5; y++)
                for (int x = 0; x < 5; x++)
                    if (!keepMatched || !isTilePlaced[x, y]) shuffledTiles[x, y] = stones[index++];
        }

        [System.Runtime.CompilerServices.SpecialName]
        internal static int GetSlotCount() => ItemSlotCodes.Length;
        /// <summary>
        /// Skips fully transparent pixels. For the rest, it pushes each channel 15% away from the
        /// pixel's Rec. 601 luminance, scales the result by 1.15, adds 6 and clamps to 0..255. For
        /// example, a gray of 100 becomes 121. The buffer length must be a multiple of 4.
        /// </summary>
        private static void BrightenPixels(byte[] px)
        {
            for (int i = 0; i < px.Length; i += 4)
            {
                if (px[i + 3] == 0) continue;
                float blue = px[i], green = px[i + 1], red = px[i + 2];
                float brightness = 0.299f * red + 0.587f * green + 0.114f * blue;
                px[i] = (byte)Math.Clamp((brightness + (blue - brightness) * 1.15f) * 1.15f + 6f, 0, 255);
                px[i + 1] = (byte)Math.Clamp((brightness + (green - brightness) * 1.15f) * 1.15f + 6f, 0, 255);
                px[i + 2] = (byte)Math.Clamp((brightness + (red - brightness) * 1.15f) * 1.15f + 6f, 0, 255);
            }
        }

        /// <summary>
        /// Finds the bounding box of pixels whose alpha is above 24 and copies those rows into a
        /// new tight buffer. For example, a 10x10 image with one such pixel at (3,2) becomes 1x1.
        /// If no pixel passes, it returns the input array and size unchanged.
        /// </summary>
        private static (int Width, int Height, byte[] Pixels) CropToOpaque(byte[] px, int w, int h)
        {
            int left = w, top = h, right = -1, bottom = -1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (px[(y * w + x) * 4 + 3] > 24)
                    {
                        left = Math.Min(left, x); top = Math.Min(top, y);
                        right = Math.Max(right, x); bottom = Math.Max(bottom, y);
                    }
            if (right < left) return (w, h, px);
            int cw = right - left + 1, ch = bottom - top + 1;
            var cropped = new byte[cw * ch * 4];
            for (int y = 0; y < ch; y++)
                Buffer.BlockCopy(px, ((top + y) * w + left) * 4, cropped, y * cw * 4, cw * 4);
            return (cw, ch, cropped);
        }

        /// <summary>
        /// Scales the longer side to 80% of maxSize and keeps the aspect ratio; each side is at
        /// least 1. For example, 200x100 with maxSize 64 gives a scale of 0.256, which yields
        /// 51x26.
        /// </summary>
        internal static (int Width, int Height) ComputeScaledSize(int sourceWidth, int sourceHeight, float maxSize)
        {
            float scale = maxSize * 0.8f / Math.Max(1, Math.Max(sourceWidth, sourceHeight));
            return (Math.Max(1, (int)MathF.Round(sourceWidth * scale)), Math.Max(1, (int)MathF.Round(sourceHeight * scale)));
        }

        /// <summary>
        /// Flood-fills inward from every border pixel, setting alpha to zero on each connected
        /// pixel that IsDarkPixel accepts. The fill stops at pixels it rejects, so dark areas
        /// enclosed by other colors are kept. Corner pixels are pushed twice.
        /// </summary>
        private static void RemoveBackground(byte[] px, int width, int height)
        {
            ByteBufferState buffer = default;
            buffer.Bytes = px;
            var visited = new Stack<int>();
            for (int x = 0; x < width; x++) { visited.Push(x); visited.Push((height - 1) * width + x); }
            for (int y = 0; y < height; y++) { visited.Push(y * width); visited.Push(y * width + width - 1); }
            while (visited.Count > 0)
            {
                int index = visited.Pop();
                if (!IsDarkPixel(index, ref buffer)) continue;
                px[index * 4 + 3] = 0;
                int x = index % width, y = index / width;
                if (x > 0) visited.Push(index - 1);
                if (x < width - 1) visited.Push(index + 1);
                if (y > 0) visited.Push(index - width);
                if (y < height - 1) visited.Push(index + width);
            }
        }

        /// <summary>
        /// Recolors the opaque source sprite to the color tone of a template region. Template
        /// pixels count only if they are non-transparent, within 13.5 px of the center and not near
        /// any of three reference colors. Each source pixel is mapped proportionally into that
        /// region's bounding box. It takes the region's blue and red offsets from luminance, and
        /// its own luminance scaled by the ratio of the two mean luminances.
        /// </summary>
        private static void MatchColorTone(byte[] source, int width, int height, byte[] templatePixels, int templateWidth, int templateHeight)
        {
            var valid = new bool[templateWidth * templateHeight];
            int minimumX = templateWidth, minimumY = templateHeight, maximumX = -1, maximumY = -1; double templateLuminance = 0;
            int sampleCount = 0;
            for (int y = 0; y < templateHeight; y++)
                for (int x = 0; x < templateWidth; x++)
                {
                    int t = (y * templateWidth + x) * 4;
                    float dx = x - templateWidth / 2f, dy = y - templateHeight / 2f;
                    bool withinRadius = dx * dx + dy * dy < 13.5f * 13.5f;
                    bool lightGround = IsColorNear(templatePixels, t, 82, 178, 222, 60) || IsColorNear(templatePixels, t, 107, 190, 231, 50) || IsColorNear(templatePixels, t, 74, 162, 206, 50);
                    if (!withinRadius || lightGround || templatePixels[t + 3] == 0) continue;
                    valid[y * templateWidth + x] = true;
                    minimumX = Math.Min(minimumX, x); minimumY = Math.Min(minimumY, y); maximumX = Math.Max(maximumX, x); maximumY = Math.Max(maximumY, y);
                    templateLuminance += Luminance(templatePixels[t + 2], templatePixels[t + 1], templatePixels[t]);
                    sampleCount++;
                }
            int sourceMinimumX = width, sourceMinimumY = height, sourceMaximumX = -1, sourceMaximumY = -1; double sourceLuminance = 0;
            int sourceSampleCount = 0;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int s = (y * width + x) * 4;
                    if (source[s + 3] == 0) continue;
                    sourceMinimumX = Math.Min(sourceMinimumX, x); sourceMinimumY = Math.Min(sourceMinimumY, y); sourceMaximumX = Math.Max(sourceMaximumX, x); sourceMaximumY = Math.Max(sourceMaximumY, y);
                    sourceLuminance += Luminance(source[s + 2], source[s + 1], source[s]);
                    sourceSampleCount++;
                }
            // If either side has no samples, the source is left untouched.
            if (sampleCount == 0 || sourceSampleCount == 0) return;
            // The source mean is floored at 1, so a near-black source cannot divide by zero.
            float exposure = (float)(templateLuminance / sampleCount / Math.Max(1, sourceLuminance / sourceSampleCount));
            // Making the maxima exclusive keeps every span at least 1, so the mapping below never
            // divides by zero.
            sourceMaximumX++; sourceMaximumY++; maximumX++; maximumY++;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int s = (y * width + x) * 4;
                    if (source[s + 3] == 0) continue;
                    // Pixel centers map onto pixel centers. For example, a source span of 0..9
                    // mapped onto a template span of 5..24 sends x = 0 to 5.5.
                    float targetX = (minimumX + (x - sourceMinimumX + 0.5f) / (sourceMaximumX - sourceMinimumX) * (maximumX - minimumX)) - 0.5f;
                    float targetY = (minimumY + (y - sourceMinimumY + 0.5f) / (sourceMaximumY - sourceMinimumY) * (maximumY - minimumY)) - 0.5f;
                    // Bilinear interpolation makes the sample follow fractional boundaries instead of snapping to whole pixels.
                    int left = (int)MathF.Floor(targetX), bottom = (int)MathF.Floor(targetY);
                    // shadow accumulates the blue-minus-luminance offset and red accumulates the
                    // red-minus-luminance offset. Invalid neighbors are skipped and the total
                    // weight renormalizes the result.
                    float shadow = 0, red = 0, weight = 0;
                    for (int sampleY = bottom; sampleY <= bottom + 1; sampleY++)
                        for (int sampleX = left; sampleX <= left + 1; sampleX++)
                        {
                            if (sampleX < 0 || sampleY < 0 || sampleX >= templateWidth || sampleY >= templateHeight || !valid[sampleY * templateWidth + sampleX]) continue;
                            float sampleWeight = (1 - Math.Abs(targetX - sampleX)) * (1 - Math.Abs(targetY - sampleY));
                            int ti = (sampleY * templateWidth + sampleX) * 4;
                            float luminance = Luminance(templatePixels[ti + 2], templatePixels[ti + 1], templatePixels[ti]);
                            shadow += sampleWeight * (templatePixels[ti] - luminance);
                            red += sampleWeight * (templatePixels[ti + 2] - luminance);
                            weight += sampleWeight;
                        }
                    // When no neighbor is valid, a brute-force search takes the nearest valid
                    // template pixel instead.
                    if (weight <= 0)
                    {
                        float bestDistance = float.MaxValue; int bestIndex = -1;
                        for (int pixel = 0; pixel < valid.Length; pixel++)
                            if (valid[pixel])
                            {
                                float ex = pixel % templateWidth - targetX, ey = pixel / templateWidth - targetY, distance = ex * ex + ey * ey;
                                if (distance < bestDistance) { bestDistance = distance; bestIndex = pixel * 4; }
                            }
                        if (bestIndex < 0) continue;
                        float bestLuminance = Luminance(templatePixels[bestIndex + 2], templatePixels[bestIndex + 1], templatePixels[bestIndex]);
                        shadow = templatePixels[bestIndex] - bestLuminance; red = templatePixels[bestIndex + 2] - bestLuminance; weight = 1;
                    }
                    shadow /= weight; red /= weight;
                    float lum = Luminance(source[s + 2], source[s + 1], source[s]) * exposure;
                    // g is solved from lum = 0.299r + 0.587g + 0.114b, so the output keeps the
                    // scaled luminance under those weights while taking the template's color
                    // offsets.
                    float r = lum + red, b = lum + shadow, g = (lum - 0.299f * r - 0.114f * b) / 0.587f;
                    source[s + 2] = (byte)Math.Clamp((int)MathF.Round(r), 0, 255);
                    source[s + 1] = (byte)Math.Clamp((int)MathF.Round(g), 0, 255);
                    source[s] = (byte)Math.Clamp((int)MathF.Round(b), 0, 255);
                }
        }

        /// <summary>
        /// Paints the board as rings drawn in passes from the largest radius down. Each pass covers
        /// all 25 slots before the next starts, so smaller rings sit on top of neighbors' larger
        /// ones. Small diamonds then go at the 16 points offset 18 units from the slots in the
        /// first four rows and columns.
        /// </summary>
        private void DrawBackground(Rectangle rect, float scale)
        {
            Canvas2 canvas = default;
            canvas.Rect = rect;
            canvas.Scale = scale;
            canvas.Owner = this;
            var undersea = new Color(8, 20, 41);
            for (int y = 0; y < 5; y++)
                for (int x = 0; x < 5; x++)
                    DrawCircleAt(SlotOffset(x), SlotOffset(y), 28.3f, new(0, 22, 0), new(0, 22, 0), ref canvas);
            for (int y = 0; y < 5; y++)
                for (int x = 0; x < 5; x++)
                    DrawCircleAt(SlotOffset(x), SlotOffset(y), 27.6f, new(165, 199, 173), new(74, 117, 82), ref canvas);
            for (int y = 0; y < 5; y++)
                for (int x = 0; x < 5; x++)
                    DrawCircleAt(SlotOffset(x), SlotOffset(y), 26.7f, new(96, 154, 104), new(82, 142, 92), ref canvas);
            for (int y = 0; y < 5; y++)
                for (int x = 0; x < 5; x++)
                    DrawCircleAt(SlotOffset(x), SlotOffset(y), 24.6f, undersea, undersea, ref canvas);
            // The dark fill between the first and last slot positions comes after the 24.6 pass.
            // It covers what is left between slots, and the inner rings are then drawn over it.
            FillCanvasRect(SlotOffset(0), SlotOffset(0), SlotOffset(4), SlotOffset(4), undersea, ref canvas);
            for (int y = 0; y < 5; y++)
                for (int x = 0; x < 5; x++)
                    DrawCircleAt(SlotOffset(x), SlotOffset(y), 22.5f, new(40, 66, 80), new(33, 56, 66), ref canvas);
            for (int y = 0; y < 5; y++)
                for (int x = 0; x < 5; x++)
                    DrawCircleAt(SlotOffset(x), SlotOffset(y), 20.5f, new(28, 58, 74), new(24, 52, 66), ref canvas);
            for (int y = 0; y < 5; y++)
                for (int x = 0; x < 5; x++)
                    DrawCircleAt(SlotOffset(x), SlotOffset(y), 17.8f, new(20, 44, 58), new(52, 88, 104), ref canvas);
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 4; x++)
                {
                    float lx = SlotOffset(x) + 18, ly = SlotOffset(y) + 18;
                    DrawDiamond(lx, ly, 2.3f, new(57, 101, 82), ref canvas);
                    DrawDiamond(lx, ly, 1.5f, new(90, 150, 99), ref canvas);
                    DrawDiamond(lx, ly, 0.7f, new(74, 138, 99), ref canvas);
                }
        }

        // Mobile "hover with a pointer" switch; false unless a platform sets it (twin GameConfig.HasPointer).
        private static class GameSettings { internal static bool HoverEnabled; }
    }
}

/*
 * Runs a timed heat-balancing minigame, keeps a 5×5 paired-tile board, and provides pixel helpers
 * for 4-byte-per-pixel images. DrawScene handles both the game and its drawing each frame: it
 * reads pointer or keyboard input, advances the game in fixed 0.1-second ticks, and then draws the
 * panel. Heat from the two buttons sets a target rate that bonusScore follows step by step, and
 * bonusScore moves gaugeLevel; each tick the gauge spends inside a band adds score, and reaching
 * 100 submits results. ResetBoard fills the board through FillShuffledTiles and then reveals pairs
 * through ResolveRandomTile. The static helpers boost saturation, crop to opaque bounds,
 * flood-clear edge background and transfer colour tone between buffers, and DrawBoardBackground
 * draws layered dots over the grid.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using b;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Client;

public partial class MainGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// P/Invoke declaration for the Win32 GetWindowThreadProcessId, which returns the id of the
    /// thread that created the window hWnd and writes the owning process id to processId.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    private void DrawScene(Viewport viewport, float elapsed)
	{
            // FitImage's three results are stored in layout, and every later MapRectangleScaled
            // call reads layout by ref, so the fit must happen before any rectangle is mapped.
            LayoutState layout = default(LayoutState);
            Rectangle rectangle = DrawPanel(viewport, Localize("마법요리"), 300, 400);
            (float, int, int) fit = FitImage(rectangle, 363, 460, ui.Scale(6f));
            layout.Delay = fit.Item1;
            layout.Frame = fit.Item2;
            layout.Step = fit.Item3;
            // Both button rectangles are mapped before input handling because the press tests
            // below need them; rectangle2 is the button that raises heat and waterButton lowers
            // it.
            Rectangle waterButton = this.MapRectangleScaled(258f, 156f, 70f, 61f, ref layout);
            Rectangle rectangle2 = this.MapRectangleScaled(258f, 363f, 70f, 67f, ref layout);
            // A button counts as pressed for as long as the pointer stays down inside it, not just
            // on the frame of the click.
            bool flag = this.pointerDown && UiRenderer.Contains(rectangle2, this.clickPosition);
            bool flag2 = this.pointerDown && UiRenderer.Contains(waterButton, this.clickPosition);
            // Keyboard alternatives apply only off mobile and while no close is pending: comma or
            // N acts as the rectangle2 button, and period or M acts as waterButton.
            if (!this.IsMobilePlatform() && !this.isPendingClose)
            {
                KeyboardState state = Keyboard.GetState();
                flag = flag || this.IsKeyPressed(state, Keys.OemComma) || this.IsKeyPressed(state, Keys.N);
                flag2 = flag2 || this.IsKeyPressed(state, Keys.OemPeriod) || this.IsKeyPressed(state, Keys.M);
            }
            // forgeLocked forces both inputs off, so the edge checks below treat any held button
            // as released.
            if (this.forgeLocked)
            {
                flag = (flag2 = false);
            }
            // Rising edge of the heat button: heat jumps by 0.45 (capped at 1), lastPressTick
            // restarts the flame animation phase, and the curve values are re-rolled: upperLimit
            // in [1.8, 2.4), smoothingStep in [0.09, 0.16), cooldownRate in [0.008, 0.016).
            if (flag && !this.isFireHeld)
            {
                this.heat = Math.Min(1.0, this.heat + 0.45);
                this.lastPressTick = this.sparkCount;
                this.upperLimit = 1.8 + System.Random.Shared.NextDouble() * 0.6;
                this.smoothingStep = 0.09 + System.Random.Shared.NextDouble() * 0.07;
                this.cooldownRate = 0.008 + System.Random.Shared.NextDouble() * 0.008;
                this.AppendLog("F");
                this.PlaySound("");
                this.Listener?.SendHeatInput(true);
                this.lastEmitTick = this.sparkCount;
            }
            else if (!flag && this.isFireHeld)
            {
                // Releasing the heat button only logs a lowercase marker; heat then falls by
                // cooldownRate per tick.
                this.AppendLog("f");
            }
            // Rising edge of waterButton re-rolls lowerLimit in [0.9, 1.4) and smoothingStep,
            // logs, and sends a false heat input right away.
            if (flag2 && !this.isSparkDone)
            {
                this.lowerLimit = 0.9 + System.Random.Shared.NextDouble() * 0.5;
                this.smoothingStep = 0.09 + System.Random.Shared.NextDouble() * 0.07;
                this.AppendLog("W");
                this.PlaySound("");
                this.Listener?.SendHeatInput(false);
                this.lastEmitTick = this.sparkCount;
            }
            else if (!flag2 && this.isSparkDone)
            {
                this.AppendLog("w");
            }
            // The states are stored after the edge checks, so the next frame's checks compare
            // against this frame's input.
            this.isFireHeld = flag;
            this.isSparkDone = flag2;
            // Fixed-step accumulator: for example, elapsed 0.25 s runs two ticks and carries 0.05
            // s, so the game speed does not depend on frame rate.
            this.sparkTimer += elapsed;
            while (this.sparkTimer >= 0.1f)
            {
                this.sparkTimer -= 0.1f;
                this.sparkCount++;
                // While the heat button is held, the true input is resent every 8 ticks (0.8 s).
                // With only water held, false is resent every 20 ticks (2 s); heat takes
                // precedence when both are held.
                if (this.isFireHeld && this.sparkCount - this.lastEmitTick >= 8)
                {
                    this.Listener?.SendHeatInput(true);
                    this.lastEmitTick = this.sparkCount;
                }
                else if (this.isSparkDone && !this.isFireHeld && this.sparkCount - this.lastEmitTick >= 20)
                {
                    this.Listener?.SendHeatInput(false);
                    this.lastEmitTick = this.sparkCount;
                }
                Random shared = Random.Shared;
                // Heat rises 0.12 per tick while the heat button is held and falls 0.12 while
                // water is held, so holding both roughly cancels; with neither held it decays by
                // cooldownRate.
                if (this.isFireHeld)
                {
                    this.heat = Math.Min(1.0, this.heat + 0.12);
                }
                if (this.isSparkDone)
                {
                    this.heat = Math.Max(0.0, this.heat - 0.12);
                }
                else if (!this.isFireHeld)
                {
                    this.heat = Math.Max(0.0, this.heat - this.cooldownRate);
                }
                // The target rate runs linearly from -lowerLimit at heat 0 to upperLimit at heat
                // 1. For example, lowerLimit 1.0, upperLimit 2.0 and heat 0.5 give -1 + 3 × 0.5 =
                // 0.5. Holding water at zero heat pushes it 0.5 lower.
                double num = (0.0 - this.lowerLimit) + (this.upperLimit + this.lowerLimit) * this.heat;
                if (this.isSparkDone && this.heat <= 0.0)
                {
                    num -= 0.5;
                }
                // bonusScore moves toward the target by at most smoothingStep per tick and never
                // overshoots it, which smooths sudden heat changes.
                if (this.bonusScore < num)
                {
                    this.bonusScore = Math.Min(num, this.bonusScore + this.smoothingStep);
                }
                else if (this.bonusScore > num)
                {
                    this.bonusScore = Math.Max(num, this.bonusScore - this.smoothingStep);
                }
                // Adds noise of up to ±0.05 per tick to the change applied to the gauge.
                double num2 = this.bonusScore + (shared.NextDouble() - 0.5) * 0.1;
                // Scoring uses the gauge before this tick's change, mapped to a 0–140 scale as
                // gaugeLevel × 0.7. The 70–80 band therefore covers gaugeLevel from 100 up to
                // about 115.7, and each tick inside it adds 1, so 100 such ticks (10 s) finish the
                // game.
                int num3 = (int)(this.gaugeLevel / 200.0 * 140.0);
                if (num3 >= 70 && num3 <= 80)
                {
                    this.score += 1.0;
                }
                this.gaugeLevel += num2;
                // The gauge is clamped to [0, 199], so its mapped height tops out at 139 of 140.
                if (this.gaugeLevel < 0.0)
                {
                    this.gaugeLevel = 0.0;
                }
                if (this.gaugeLevel > 199.0)
                {
                    this.gaugeLevel = 199.0;
                }
            }
            // The textured path is taken only when frame 3 exists; otherwise a plain rounded panel
            // stands in for the backdrop.
            if (GetTextures().Get("j0004", 3) != null)
            {
                DrawTexture("j0004", 3, MapRectangleScaled(12f, 58f, 168f, 404f, ref layout));
                DrawTexture("j0004", 14, MapRectangleScaled(180f, 58f, 168f, 404f, ref layout));
                // num4 cycles 0–11 from the last press, and the expression turns it into a
                // ping-pong offset: 0–6 gives 28–34, and 7–11 gives 33–29. When the button is not
                // held, frame 27 is drawn instead.
                int num4 = (this.sparkCount - this.lastPressTick) % 12;
                int num5 = (this.isFireHeld ? (28 + ((num4 >= 7) ? (12 - num4) : num4)) : 27);
                DrawTexture("j0004", num5, MapRectangleScaled(52f, 98f, 208f, 110f, ref layout));
                DrawTexture("j0004", 9, MapRectangleScaled(52f, 208f, 205f, 140f, ref layout));
                // While heat exceeds 0.02, the frame cycles through 21–26 with sparkCount;
                // otherwise frame 10 is drawn.
                DrawTexture("j0004", (this.heat > 0.02) ? (21 + this.sparkCount % 6) : 10, MapRectangleScaled(52f, 348f, 208f, 79f, ref layout));
            }
            else
            {
                ui.FillRoundedRect(MapRectangleScaled(12f, 58f, 336f, 404f, ref layout), UiRenderer.PanelColor(190), ui.Scale(8f));
            }
            // At most five captured items are drawn. An id that FindItem3 does not resolve leaves
            // its slot empty but still uses up that slot index, so later items keep their
            // positions.
            for (int i = 0; i < this.capturedIds.Count && i < 5; i++)
            {
                Item item = this.FindItem3(this.capturedIds[i]);
                if (item != null)
                {
                    Rectangle rectangle3 = this.MapRectangleScaled(12 + SlotPositions[i].X, 58 + SlotPositions[i].Y, 36f, 36f, ref layout);
                    ui.FillRect(rectangle3, new Color(0, 0, 0, 140));
                    this.DrawStackItem(rectangle3, item);
                }
            }
            // Uses the same 0–140 mapping as the scoring check, so the drawn fill matches the band
            // test.
            int num6 = (int)(this.gaugeLevel / 200.0 * 140.0);
            Rectangle destinationRectangle = MapRectangleScaled(266f, 221f, 60f, 140f, ref layout);
            if (GetTextures().Get("j0004", 6) != null)
            {
                // The lower half of the source (rows 140–279) is drawn as the full bar. The top
                // num7 rows of the upper half are then drawn over the top of the bar, leaving num6
                // rows of fill showing from the bottom; for example, num6 = 70 covers the upper
                // half.
                DrawTextureRegion("j0004", 6, destinationRectangle, new Rectangle(0, 140, 60, 140));
                int num7 = 140 - num6;
                if (num7 > 0)
                {
                    DrawTextureRegion("j0004", 6, new Rectangle(destinationRectangle.X, destinationRectangle.Y, destinationRectangle.Width, destinationRectangle.Height * num7 / 140), new Rectangle(0, 0, 60, num7), new Rectangle(0, 0, 60, 140));
                }
            }
            else
            {
                ui.FillRoundedRect(destinationRectangle, UiRenderer.PanelColor(170), ui.Scale(4f));
                // In the fallback, the bar changes colour while the gauge is inside the scoring
                // band, which tells the player that score is rising.
                bool flag3 = num6 >= 70 && num6 <= 80;
                int height = (int)((double)destinationRectangle.Height * (double)num6 / 140.0);
                ui.FillRect(new Rectangle(destinationRectangle.X + 2, destinationRectangle.Y + destinationRectangle.Height - height, destinationRectangle.Width - 4, height), flag3 ? new Color(160, 120, 240) : new Color(240, 140, 90));
            }
            DrawTexture("j0004", 4, MapRectangleScaled(283f, 77f, 32f, 49f, ref layout));
            // The remaining time is clamped at 0 and shown as m:ss, so 75 s reads "1:15"; the text
            // turns red at 10 s or less.
            int num8 = (int)MathF.Max(0f, this.remainingSeconds);
            Rectangle pos = MapRectangleScaled(283f, 130f, 0f, 0f, ref layout);
            ui.FillRoundedRect(MapRectangleScaled(279f, 127f, 40f, 20f, ref layout), new Color(0, 0, 0, 160), ui.Scale(4f));
            ui.DrawText($"{num8 / 60}:{num8 % 60:D2}", new Vector2(pos.X, pos.Y), 12f, (num8 <= 10) ? new Color(240, 120, 120) : Color.White);
            Rectangle arg = MapRectangleScaled(33f, 472f, 216f, 46f, ref layout);
            if (GetTextures().Get("j0004", 13) != null)
            {
                DrawTextureRegion("j0004", 13, arg, new Rectangle(0, 0, 216, 46));
                // Both bars map 0–100 onto 5–215 of the 216 source columns, so an empty bar still
                // shows 5 columns; progress 50 gives 5 + 105 = 110 columns. Score is capped at 100
                // before mapping.
                int width = 5 + (int)((double)this.progress / 100.0 * 210.0);
                DrawTextureRegion("j0004", 13, new Rectangle(arg.X, arg.Y, arg.Width * width / 216, arg.Height), new Rectangle(0, 46, width, 46), new Rectangle(0, 46, 216, 46));
                int item5 = 5 + (int)(Math.Min(this.score, 100.0) / 100.0 * 210.0);
                DrawTextureRegion("j0004", 13, new Rectangle(arg.X, arg.Y, arg.Width * item5 / 216, arg.Height), new Rectangle(0, 92, item5, 46), new Rectangle(0, 92, 216, 46));
            }
            else
            {
                this.DrawGauge(arg, (float)(this.score / 100.0));
            }
            // Hover is shown only when a pointer exists (any non-mobile platform, or HasPointer)
            // and nothing is pressed, and never on a button that is already held.
            bool flag4 = (!this.IsMobilePlatform() || GameConfig.HasPointer) && !this.pointerDown;
            bool num9 = flag4 && !this.isFireHeld && UiRenderer.Contains(rectangle2, this.pointerPosition);
            bool flag5 = flag4 && !this.isSparkDone && UiRenderer.Contains(waterButton, this.pointerPosition);
            if (GetTextures().Get("j0004", 5) != null)
            {
                // Sprite rows are idle at 0, hover at one button height (61 or 67) and pressed at
                // two button heights (122 or 134).
                DrawTextureRegion("j0004", 5, waterButton, new Rectangle(0, this.isSparkDone ? 122 : (flag5 ? 61 : 0), 70, 61));
                DrawTextureRegion("j0004", 7, rectangle2, new Rectangle(0, this.isFireHeld ? 134 : (num9 ? 67 : 0), 70, 67));
            }
            else
            {
                ui.FillRoundedRect(waterButton, this.isSparkDone ? new Color(80, 140, 230) : (flag5 ? new Color(60, 70, 100) : UiRenderer.PanelColor(190)), ui.Scale(10f));
                ui.FillRoundedRect(rectangle2, this.isFireHeld ? new Color(220, 110, 70) : (num9 ? new Color(100, 70, 60) : UiRenderer.PanelColor(190)), ui.Scale(10f));
                ui.DrawCenteredText(Localize("찬물"), waterButton, 14f, Color.White);
                ui.DrawCenteredText(Localize("불"), rectangle2, 14f, Color.White);
            }
            // Closing ends the task with false. The score check below runs on every frame that
            // score stays at or above 100.
            if (this.IsCloseClicked(rectangle))
            {
                this.EndTask(false);
            }
            if (this.score >= 100.0)
            {
                this.SubmitResults();
            }
	}
	
	/// <summary>
	/// Resets the board: it clears the selection and effects, covers every cell with 18, clears
	/// masks and weights, shuffles CellPlaneA and then pre-reveals pairs. openedPercent is clamped
	/// to 0–50, so 50 (or more) gives 12 × 50 / 100 = 6 pairs; 6 is the real maximum because the
	/// clamp to 11 is never reached. initialMoves counts two per revealed pair, and boardSnapshot
	/// copies CellPlaneB after the reveals.
	/// </summary>
	private void ResetBoard(int openedPercent = 0)
	{
            this.initialMoves = 0;
            this.selectedRow = (this.selectedCol = -1);
            this.pulseLevel = 0f;
            this.moveCooldown = 0f;
            this.shakeAmount = 0f;
            for (int i = 0; i < 5; i++)
            {
                for (int j = 0; j < 5; j++)
                {
                    this.CellPlaneB[i, j] = 18;
                    this.CellMask[i, j] = false;
                    this.CellWeightsA[i, j] = (this.CellWeightsB[i, j] = (this.CellWeightsC[i, j] = 0f));
                }
            }
            this.FillShuffledTiles(false);
            int num = Math.Clamp(12 * MathHelper.Clamp(openedPercent, 0, 50) / 100, 0, 11);
            for (int k = 0; k < num; k++)
            {
                this.ResolveRandomTile();
            }
            this.initialMoves = num * 2;
            for (int l = 0; l < 5; l++)
            {
                for (int m = 0; m < 5; m++)
                {
                    this.boardSnapshot[l, m] = this.CellPlaneB[l, m];
                }
            }
	}
	
	private void ResolveRandomTile()
	{
            // Collects the distinct values still hidden, skipping 19. After FillShuffledTiles,
            // each of 20–31 appears twice, so one call reveals a matching pair.
            List<int> list = new List<int>();
            for (int i = 0; i < 5; i++)
            {
                for (int j = 0; j < 5; j++)
                {
                    if (!this.CellMask[i, j] && this.CellPlaneA[i, j] != 19 && !list.Contains(this.CellPlaneA[i, j]))
                    {
                        list.Add(this.CellPlaneA[i, j]);
                    }
                }
            }
            // With nothing left to reveal, the board is left unchanged.
            if (list.Count == 0)
            {
                return;
            }
            // Picks one value uniformly and reveals every cell holding it, setting its mask so
            // later calls skip it.
            int num = list[System.Random.Shared.Next(list.Count)];
            for (int k = 0; k < 5; k++)
            {
                for (int l = 0; l < 5; l++)
                {
                    if (this.CellPlaneA[k, l] == num)
                    {
                        this.CellPlaneB[k, l] = num;
                        this.CellMask[k, l] = true;
                    }
                }
            }
	}
	
	/// <summary>
	/// Builds 25 values, 20–31 twice each plus a single 19, which exactly fills the 5×5 grid. With
	/// includeOpenedInShuffle, one copy of each masked cell's value is removed, so the list length
	/// matches the unmasked cells, and only those cells are refilled while revealed cells keep
	/// their places.
	/// </summary>
	private void FillShuffledTiles(bool includeOpenedInShuffle)
	{
            List<int> list = new List<int>();
            for (int i = 20; i <= 31; i++)
            {
                list.Add(i);
                list.Add(i);
            }
            list.Add(19);
            if (includeOpenedInShuffle)
            {
                for (int j = 0; j < 5; j++)
                {
                    for (int k = 0; k < 5; k++)
                    {
                        if (this.CellMask[j, k])
                        {
                            list.Remove(this.CellPlaneA[j, k]);
                        }
                    }
                }
            }
            Random shared = Random.Shared;
            // Fisher–Yates shuffle: each position from the end swaps with a random index in [0,
            // num], which gives every order the same chance.
            for (int num = list.Count - 1; num > 0; num--)
            {
                int num2 = shared.Next(num + 1);
                List<int> list2 = list;
                int index = num;
                List<int> list3 = list;
                int index2 = num2;
                int item = list[num2];
                int item2 = list[num];
                list2[index] = item;
                list3[index2] = item2;
            }
            int num3 = 0;
            for (int l = 0; l < 5; l++)
            {
                for (int m = 0; m < 5; m++)
                {
                    if (!includeOpenedInShuffle || !this.CellMask[l, m])
                    {
                        this.CellPlaneA[l, m] = list[num3++];
                    }
                }
            }
	}
	
	/// <summary>
	/// Returns the number of entries in TileScaleTable.
	/// </summary>
	internal static int TileKindCount()
	{
            return TileScaleTable.Length;
	}
	
	/// <summary>
	/// Skips fully transparent pixels. Byte i+2 is weighted as red and byte i as blue, as the luma
	/// weights show. Each channel is pushed 15% away from the luminance, then scaled by 1.15 and
	/// raised by 6; a grey of 100 becomes 100 × 1.15 + 6 = 121.
	/// </summary>
	private static void BoostSaturation(byte[] p)
	{
            for (int i = 0; i < p.Length; i += 4)
            {
                if (p[i + 3] != 0)
                {
                    float num = p[i];
                    float num2 = p[i + 1];
                    float num3 = p[i + 2];
                    float num4 = 0.299f * num3 + 0.587f * num2 + 0.114f * num;
                    p[i] = (byte)Math.Clamp((int)(((num4 + (num - num4) * 1.15f) * 1.15f + 6f)), 0, 255);
                    p[i + 1] = (byte)Math.Clamp((int)(((num4 + (num2 - num4) * 1.15f) * 1.15f + 6f)), 0, 255);
                    p[i + 2] = (byte)Math.Clamp((int)(((num4 + (num3 - num4) * 1.15f) * 1.15f + 6f)), 0, 255);
                }
            }
	}
	
	/// <summary>
	/// Alpha above 24 counts as opaque. When no pixel passes, the input array and size come back
	/// unchanged; otherwise each row of the bounding box is copied into a new tightly packed
	/// buffer.
	/// </summary>
	private static (int W, int H, byte[] P) CropToOpaqueBounds(byte[] p, int W, int H)
	{
            int minX = W;
            int minY = H;
            int num = -1;
            int num2 = -1;
            for (int i = 0; i < H; i++)
            {
                for (int j = 0; j < W; j++)
                {
                    if (p[(i * W + j) * 4 + 3] > 24)
                    {
                        minX = Math.Min(minX, j);
                        minY = Math.Min(minY, i);
                        num = Math.Max(num, j);
                        num2 = Math.Max(num2, i);
                    }
                }
            }
            if (num < minX)
            {
                return (W, H, p);
            }
            int num3 = num - minX + 1;
            int num4 = num2 - minY + 1;
            byte[] array = new byte[num3 * num4 * 4];
            for (int k = 0; k < num4; k++)
            {
                Buffer.BlockCopy(p, ((minY + k) * W + minX) * 4, array, k * num3 * 4, num3 * 4);
            }
            return (num3, num4, array);
	}
	
	/// <summary>
	/// Scales the longer side to 80% of size, keeping the aspect ratio. For example, 200×100 at
	/// size 64 gives a factor of 0.256 and a result of 51×26. The Max(1, …) guards stop a zero
	/// dimension from dividing by zero or producing an empty result.
	/// </summary>
	internal static (int W, int H) ComputeScaledSize(int width, int height, float size)
	{
            float num = size * 0.8f / (float)Math.Max(1, Math.Max(width, height));
            return (Math.Max(1, (int)MathF.Round((float)width * num)), Math.Max(1, (int)MathF.Round((float)height * num)));
	}
	
	/// <summary>
	/// Flood fill seeded from every border pixel: each pixel that IsOpaquePixel accepts gets alpha
	/// 0 and pushes its four neighbours. An explicit stack keeps the fill depth off the call stack
	/// on large regions.
	/// </summary>
	private static void ClearEdgeBackground(byte[] pixels, int width, int height)
	{
            BufferHolder buffer = default(BufferHolder);
            buffer.Data = pixels;
            Stack<int> stack = new Stack<int>();
            for (int i = 0; i < width; i++)
            {
                stack.Push(i);
                stack.Push((height - 1) * width + i);
            }
            for (int j = 0; j < height; j++)
            {
                stack.Push(j * width);
                stack.Push(j * width + width - 1);
            }
            while (stack.Count > 0)
            {
                int num = stack.Pop();
                if (IsOpaquePixel(num, ref buffer))
                {
                    buffer.Data[num * 4 + 3] = 0;
                    int num4 = num % width;
                    int num5 = num / width;
                    if (num4 > 0)
                    {
                        stack.Push(num - 1);
                    }
                    if (num4 < width - 1)
                    {
                        stack.Push(num + 1);
                    }
                    if (num5 > 0)
                    {
                        stack.Push(num - width);
                    }
                    if (num5 < height - 1)
                    {
                        stack.Push(num + width);
                    }
                }
            }
	}
	
	/// <summary>
	/// Copies the colour of a circular source region onto the opaque target pixels while keeping
	/// the target's shading, scaled to the source brightness.
	/// </summary>
	private static void TransferColorTone(byte[] target, int targetWidth, int targetHeight, byte[] source, int sourceWidth, int sourceHeight)
	{
            bool[] mask = new bool[sourceWidth * sourceHeight];
            long num = sourceWidth;
            long num2 = sourceHeight;
            long num3 = -1L;
            long num4 = -1L;
            double num5 = 0.0;
            int num6 = 0;
            for (int i = 0; i < sourceHeight; i++)
            {
                for (int j = 0; j < sourceWidth; j++)
                {
                    int num7 = (i * sourceWidth + j) * 4;
                    float num8 = j - sourceWidth / 2f;
                    float num9 = i - sourceHeight / 2f;
                    // A source pixel is sampled only if it lies within 13.5 px of the centre
                    // (13.5² = 182.25), matches none of the three reference colours within their
                    // tolerances, and has non-zero alpha.
                    bool flag = num8 * num8 + num9 * num9 < 182.25f;
                    bool flag2 = IsSimilarColor(source, num7, 82, 178, 222, 60) || IsSimilarColor(source, num7, 107, 190, 231, 50) || IsSimilarColor(source, num7, 74, 162, 206, 50);
                    if (!(!flag || flag2) && source[num7 + 3] != 0)
                    {
                        mask[i * sourceWidth + j] = true;
                        num = Math.Min(num, j);
                        num2 = Math.Min(num2, i);
                        num3 = Math.Max(num3, j);
                        num4 = Math.Max(num4, i);
                        num5 += ComputeLuminance(source[num7 + 2], source[num7 + 1], source[num7]);
                        num6++;
                    }
                }
            }
            long num10 = targetWidth;
            long num11 = targetHeight;
            long num12 = -1L;
            long num13 = -1L;
            double num14 = 0.0;
            int num15 = 0;
            for (int k = 0; k < targetHeight; k++)
            {
                for (int l = 0; l < targetWidth; l++)
                {
                    int num16 = (k * targetWidth + l) * 4;
                    if (target[num16 + 3] != 0)
                    {
                        num10 = Math.Min(num10, l);
                        num11 = Math.Min(num11, k);
                        num12 = Math.Max(num12, l);
                        num13 = Math.Max(num13, k);
                        num14 += ComputeLuminance(target[num16 + 2], target[num16 + 1], target[num16]);
                        num15++;
                    }
                }
            }
            // If either side has no usable pixels, the target is left as it is.
            if (num6 == 0 || num15 == 0)
            {
                return;
            }
            // Brightness ratio is the source mean luminance divided by the target mean, with the
            // target mean floored at 1.
            float num17 = (float)(num5 / num6 / Math.Max(1.0, num14 / num15));
            // The box maxima become exclusive, so the box widths used below are at least 1 and
            // never divide by zero.
            num3 += 1L;
            num4 += 1L;
            num12 += 1L;
            num13 += 1L;
            for (int m = 0; m < targetHeight; m++)
            {
                for (int n = 0; n < targetWidth; n++)
                {
                    int num18 = (m * targetWidth + n) * 4;
                    if (target[num18 + 3] != 0)
                    {
                        // Maps the target pixel's centre proportionally into the source box. For
                        // example, a target box of width 10 and a source box from 5 to 25 map
                        // pixel 0 to 5 + 0.05 × 20 − 0.5 = 5.5.
                        float num19 = num + (n - num10 + 0.5f) / (num12 - num10) * (num3 - num) - 0.5f;
                        float num20 = num2 + (m - num11 + 0.5f) / (num13 - num11) * (num4 - num2) - 0.5f;
                        int num21 = (int)MathF.Floor(num19);
                        int num22 = (int)MathF.Floor(num20);
                        float num23 = 0f;
                        float num24 = 0f;
                        float num25 = 0f;
                        // Bilinear sampling of the chroma offsets (blue minus luminance and red
                        // minus luminance) over the four neighbouring source pixels, using only
                        // masked ones. The weights are summed so they can be renormalised when
                        // some neighbours are missing.
                        for (int num26 = num22; num26 <= num22 + 1; num26++)
                        {
                            for (int num27 = num21; num27 <= num21 + 1; num27++)
                            {
                                if (num27 >= 0 && num26 >= 0 && num27 < sourceWidth && num26 < sourceHeight && mask[num26 * sourceWidth + num27])
                                {
                                    float num28 = (1f - Math.Abs(num19 - num27)) * (1f - Math.Abs(num20 - num26));
                                    int num29 = (num26 * sourceWidth + num27) * 4;
                                    float num30 = ComputeLuminance(source[num29 + 2], source[num29 + 1], source[num29]);
                                    num23 += num28 * (source[num29] - num30);
                                    num24 += num28 * (source[num29 + 2] - num30);
                                    num25 += num28;
                                }
                            }
                        }
                        // If no masked neighbour is found, the chroma is taken from the nearest
                        // masked source pixel by a full scan. If none is found, the pixel is
                        // skipped.
                        if (num25 <= 0f)
                        {
                            float num31 = float.MaxValue;
                            int num32 = -1;
                            for (int num33 = 0; num33 < mask.Length; num33++)
                            {
                                if (mask[num33])
                                {
                                    float num34 = num33 % sourceWidth - num19;
                                    float num35 = num33 / sourceWidth - num20;
                                    float num36 = num34 * num34 + num35 * num35;
                                    if (num36 < num31)
                                    {
                                        num31 = num36;
                                        num32 = num33 * 4;
                                    }
                                }
                            }
                            if (num32 < 0)
                            {
                                continue;
                            }
                            float num37 = ComputeLuminance(source[num32 + 2], source[num32 + 1], source[num32]);
                            num23 = source[num32] - num37;
                            num24 = source[num32 + 2] - num37;
                            num25 = 1f;
                        }
                        num23 /= num25;
                        num24 /= num25;
                        // The new luminance is the target's luminance times the ratio. Red and
                        // blue add their offsets, and green is solved from Y = 0.299R + 0.587G +
                        // 0.114B so the result keeps that luminance before clamping.
                        float num38 = ComputeLuminance(target[num18 + 2], target[num18 + 1], target[num18]) * num17;
                        float num39 = num38 + num24;
                        float num40 = num38 + num23;
                        float num41 = (num38 - 0.299f * num39 - 0.114f * num40) / 0.587f;
                        target[num18 + 2] = (byte)Math.Clamp((int)MathF.Round(num39), 0, 255);
                        target[num18 + 1] = (byte)Math.Clamp((int)MathF.Round(num41), 0, 255);
                        target[num18] = (byte)Math.Clamp((int)MathF.Round(num40), 0, 255);
                    }
                }
            }
	}
	
	/// <summary>
	/// Draws the board background as concentric dots at each of the 25 grid points, from radius
	/// 28.3 down to 17.8. Larger passes go first so each smaller dot draws over the centre of the
	/// last and leaves a ring. ComputeRowY supplies both coordinates, so rows and columns share the
	/// same spacing.
	/// </summary>
	private void DrawBoardBackground(Rectangle area, float alpha)
	{
            BoardDrawContext context = default(BoardDrawContext);
            context.Area = area;
            context.Alpha = alpha;
            context.Owner = this;
            Color color = new Color(8, 20, 41);
            for (int i = 0; i < 5; i++)
            {
                for (int j = 0; j < 5; j++)
                {
                    DrawDot(ComputeRowY(j), ComputeRowY(i), 28.3f, new Color(0, 22, 0), new Color(0, 22, 0), ref context);
                }
            }
            for (int k = 0; k < 5; k++)
            {
                for (int l = 0; l < 5; l++)
                {
                    DrawDot(ComputeRowY(l), ComputeRowY(k), 27.6f, new Color(165, 199, 173), new Color(74, 117, 82), ref context);
                }
            }
            for (int m = 0; m < 5; m++)
            {
                for (int n = 0; n < 5; n++)
                {
                    DrawDot(ComputeRowY(n), ComputeRowY(m), 26.7f, new Color(96, 154, 104), new Color(82, 142, 92), ref context);
                }
            }
            for (int num = 0; num < 5; num++)
            {
                for (int num2 = 0; num2 < 5; num2++)
                {
                    DrawDot(ComputeRowY(num2), ComputeRowY(num), 24.6f, color, color, ref context);
                }
            }
            // The diagonal from grid point (0,0) to (4,4) is drawn after the 24.6 pass, so the
            // three smaller passes that follow draw over it at each grid point.
            DrawLine(ComputeRowY(0), ComputeRowY(0), ComputeRowY(4), ComputeRowY(4), color, ref context);
            for (int num3 = 0; num3 < 5; num3++)
            {
                for (int num4 = 0; num4 < 5; num4++)
                {
                    DrawDot(ComputeRowY(num4), ComputeRowY(num3), 22.5f, new Color(40, 66, 80), new Color(33, 56, 66), ref context);
                }
            }
            for (int num5 = 0; num5 < 5; num5++)
            {
                for (int num6 = 0; num6 < 5; num6++)
                {
                    DrawDot(ComputeRowY(num6), ComputeRowY(num5), 20.5f, new Color(28, 58, 74), new Color(24, 52, 66), ref context);
                }
            }
            for (int num7 = 0; num7 < 5; num7++)
            {
                for (int num8 = 0; num8 < 5; num8++)
                {
                    DrawDot(ComputeRowY(num8), ComputeRowY(num7), 17.8f, new Color(20, 44, 58), new Color(52, 88, 104), ref context);
                }
            }
            // Small three-layer marks are drawn at the 4×4 points offset by 18 from each of the
            // first four grid coordinates, largest layer first.
            for (int num9 = 0; num9 < 4; num9++)
            {
                for (int num10 = 0; num10 < 4; num10++)
                {
                    float num11 = ComputeRowY(num10) + 18f;
                    float num12 = ComputeRowY(num9) + 18f;
                    DrawRotatedDot(num11, num12, 2.3f, new Color(57, 101, 82), ref context);
                    DrawRotatedDot(num11, num12, 1.5f, new Color(90, 150, 99), ref context);
                    DrawRotatedDot(num11, num12, 0.7f, new Color(74, 138, 99), ref context);
                }
            }
	}
}

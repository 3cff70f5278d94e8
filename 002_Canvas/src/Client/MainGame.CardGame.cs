/*
 * Draws and runs a 5x5 tile-matching board inside a panel, and also holds session reset, snapshot
 * loading and state-serialising helpers. DrawScreen runs every frame. It ticks the cooldown and
 * the mismatch reveal timer, lays out the board, hands drawing to DrawBoard or DrawClassicBoard,
 * and then resolves a pending click against the tile grids. CellPlaneA holds each cell's real
 * value and CellPlaneB what is shown, where 18 draws as a face-down "?" tile and 19 as a bomb.
 * CellMask marks matched cells, and the three CellWeights grids drive the flip, match-burst and
 * mismatch-flash animations that DrawBoard advances and decays.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FontStashSharp;

namespace Client;

public partial class MainGame : Game {
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    /// <summary>
    /// Scale is the shorter side of the area, so a non-square slot still gets square outer and
    /// inner shapes from the same factors. Nothing is drawn when the inner square is 2 pixels wide
    /// or less.
    /// </summary>
    private void DrawTile(Rectangle area, int tile, bool matched = false, bool hovered = false) {
        BoundsHolder bounds = new BoundsHolder();
        bounds.Area = area;
        bounds.Scale = Math.Min(bounds.Area.Width, bounds.Area.Height);
        Rectangle outer = CenteredSquare(16.6f, ref bounds);
        Rectangle inner = CenteredSquare(15.5f, ref bounds);
        if (inner.Width <= 2) {
            return;
        }

        // Value 18 is the face-down tile, drawn as a question mark with warmer colours while
        // hovered.
        if (tile == 18) {
            this.ui.A(outer, hovered ? new Color(255, 226, 120) : new Color(8, 20, 16), hovered ? new Color(196, 140, 40) : new Color(0, 4, 0), outer.Width / 2);
            this.ui.A(inner, hovered ? new Color(150, 238, 182) : new Color(122, 221, 160), hovered ? new Color(90, 220, 132) : new Color(74, 203, 115), inner.Width / 2, 24);
            // Prefers the fallback font system. When neither font system is loaded, the discs stay
            // drawn but no glyph is added.
            FontSystem labelFonts = this.fallbackFontSystem ?? this.fontSystem;
            if (labelFonts == null) {
                return;
            }

            // Font size is 74% of the inner height, floored at 10; for example, a 40-pixel inner
            // square gives size 29.
            SpriteFontBase font = labelFonts.GetFont((float)Math.Max(10, (int)(inner.Height * 0.74f)));
            Bounds textBounds = font.TextBounds("?", Vector2.Zero, null, 0f);
            // Centres the glyph by its measured bounds and subtracts the bounds' own X and Y
            // offsets, so the glyph's bearing does not push it off-centre.
            Vector2 position = new Vector2((float)inner.X + (float)(inner.Width - (textBounds.X2 - textBounds.X)) / 2f - textBounds.X, (float)inner.Y + (float)(inner.Height - (textBounds.Y2 - textBounds.Y)) / 2f - textBounds.Y);
            int outline = Math.Max(1, inner.Width / 30);
            Color outlineColor = new Color(22, 92, 46);
            // Draws the glyph at the eight neighbouring offsets first to build an outline one
            // thirtieth of the inner width thick (at least 1 pixel); the yellow glyph is then
            // drawn on top of it.
            for (int dy = -1; dy <= 1; dy++) {
                for (int dx = -1; dx <= 1; dx++) {
                    if (dx != 0 || dy != 0) {
                        spriteBatch.DrawString(font, "?", new Vector2(position.X + (float)(dx * outline), position.Y + (float)(dy * outline)), outlineColor);
                    }
                }
            }

            spriteBatch.DrawString(font, "?", position, new Color(255, 243, 0));
            return;
        }

        // Value 19 is the bomb, whose fuse spark flickers with elapsed time.
        if (tile == 19) {
            this.ui.A(outer, new Color(255, 190, 165), new Color(200, 120, 90), outer.Width / 2);
            this.ui.A(inner, new Color(244, 132, 96), new Color(226, 96, 38), inner.Width / 2, 40);
            // Every bomb part scales from size, which is 60% of the inner width; for example, an
            // inner width of 50 gives size 30, a cap of 8x6 and a spark of at least 4 pixels.
            int size = inner.Width * 60 / 100;
            Rectangle bomb = new Rectangle(inner.Center.X - size / 2 - inner.Width / 30, inner.Center.Y - size / 2 + inner.Height / 12, size, size);
            this.ui.a(new Rectangle(bomb.X - size / 6, bomb.Y - size / 6, size * 4 / 3, size * 4 / 3), new Color(60, 20, 0) * 0.5f);
            this.ui.A(bomb, new Color(92, 92, 100), new Color(10, 10, 14), size / 2);
            this.ui.a(new Rectangle(bomb.X + size * 14 / 100, bomb.Y + size * 12 / 100, size * 38 / 100, size * 30 / 100), Color.White * 0.75f);
            int capWidth = Math.Max(2, size * 28 / 100);
            int capHeight = Math.Max(2, size * 20 / 100);
            Rectangle cap = new Rectangle(bomb.Center.X + size * 16 / 100, bomb.Y - capHeight / 3, capWidth, capHeight);
            this.ui.A(cap, new Color(120, 120, 128), new Color(40, 40, 46), Math.Max(1, capHeight / 3));
            Vector2 fuseStart = new Vector2(cap.Center.X, cap.Y);
            Vector2 fuseEnd = new Vector2((float)cap.Center.X + (float)size * 0.16f, (float)cap.Y - (float)size * 0.2f);
            this.ui.A(fuseStart, fuseEnd, Math.Max(1.5f, (float)size * 0.06f), new Color(214, 180, 120));
            // Multiplying two sines at 31 and 17 gives an irregular flicker factor between 0.5 and
            // 1.0.
            float flicker = 0.75f + 0.25f * MathF.Sin(elapsedSeconds * 31f) * MathF.Sin(elapsedSeconds * 17f);
            int sparkSize = Math.Max(4, (int)((float)size * 0.5f * flicker));
            this.ui.a(new Rectangle((int)fuseEnd.X - sparkSize / 2, (int)fuseEnd.Y - sparkSize / 2, sparkSize, sparkSize), new Color(255, 190, 60));
            this.ui.a(new Rectangle((int)fuseEnd.X - sparkSize / 5, (int)fuseEnd.Y - sparkSize / 5, sparkSize * 2 / 5, sparkSize * 2 / 5), Color.White);
            return;
        }

        // Matched tiles get a gold outer ring instead of the blue one.
        if (matched) {
            this.ui.A(outer, new Color(255, 236, 150), new Color(206, 150, 44), outer.Width / 2);
        } else {
            this.ui.A(outer, new Color(150, 176, 214), new Color(96, 128, 176), outer.Width / 2);
        }

        this.ui.A(inner, new Color(181, 227, 247), new Color(74, 166, 212), inner.Width / 2, 40);
        this.ui.a(CenteredSquare(14f, ref bounds), Color.White * 0.55f);
        // Values from 20 upward map to face index tile minus 20. Any value outside that range,
        // including those below 18, draws only the blank face.
        int faceIndex = tile - 20;
        if (faceIndex < 0 || faceIndex >= TileKindCount()) {
            return;
        }

        Texture2D faceTexture = null;
        Rectangle faceRect = inner;
        (int Width, int Height, byte[] Bgra)? face = aE(faceIndex);
        if (face.HasValue) {
            var (width, height, _) = face.Value;
            var (scaledWidth, scaledHeight) = ComputeScaledSize(width, height, (float)inner.Width);
            faceTexture = GetTextures().A("matchface" + faceIndex, face.Value.Bgra, width, height, scaledWidth, scaledHeight);
            faceRect = new Rectangle(inner.Center.X - scaledWidth / 2, inner.Center.Y - scaledHeight / 2, scaledWidth, scaledHeight);
        }

        if (faceTexture != null) {
            this.spriteBatch.Draw(faceTexture, faceRect, Color.White);
        } else {
            // The fallback label is one-based, so face index 0 shows "1".
            this.ui.A((faceIndex + 1).ToString(), inner, (float)inner.Height * 0.5f / this.ui.FontScale(), Color.White);
        }
    }

    /// <summary>
    /// Scale maps board units to pixels. Cells sit 36 units apart after an 11-unit margin, which
    /// makes a 202-unit board (11 + 5×36 + 11).
    /// </summary>
    private void DrawBoard(Rectangle area, float scale, float deltaTime) {
        OffsetHolder board = new OffsetHolder();
        board.Alpha = scale;
        board.Area = area;
        this.DrawBoardBackground(board.Area, board.Alpha);
        Point shake = Point.Zero;
        if (shakeAmount > 0f) {
            // Shake decays linearly at 1.4 per second, so a full shake lasts about 0.71 s, and its
            // distance falls with the square of the remaining amount.
            shakeAmount = MathF.Max(0f, shakeAmount - deltaTime * 1.4f);
            float shakeDistance = this.ui.A(5f) * shakeAmount * shakeAmount;
            shake = new Point((int)(MathF.Sin(elapsedSeconds * 70f) * shakeDistance), (int)(MathF.Cos(elapsedSeconds * 57f) * shakeDistance));
        }

        // On mobile, hover shows only while the pointer is down unless global::b.GameConfig.evn is
        // set. Hover is off entirely during the move cooldown.
        bool canHover = (!IsMobilePlatform() || global::b.GameConfig.evn || pointerDown) && moveCooldown <= 0f;
        int hoverRow = -1;
        int hoverCol = -1;
        if (canHover) {
            // Converts the pointer to board units minus the margin. For example, with scale 2 and
            // the pointer 100 pixels right of the board, localX = 50 − 11 = 39, which is column 1.
            float localX = (pointerPosition.X - (float)board.Area.X) / board.Alpha - 11f;
            float localY = (pointerPosition.Y - (float)board.Area.Y) / board.Alpha - 11f;
            int col = (int)(localX / 36f);
            int row = (int)(localY / 36f);
            // The non-negative checks are needed because the int cast truncates toward zero, so
            // −0.5 would otherwise land in column 0. Only face-down cells (18) can be hovered.
            if (localX >= 0f && localY >= 0f && row >= 0 && row < 5 && col >= 0 && col < 5 && CellPlaneB[row, col] == 18) {
                hoverRow = row;
                hoverCol = col;
            }
        }

        for (int row = 0; row < 5; row++) {
            for (int col = 0; col < 5; col++) {
                Rectangle cell = ComputeSlotRect(row, col, ref board);
                cell.Offset(shake);
                int value = CellPlaneB[row, col];
                int shown = value;
                float cellScale = 1f;
                // When ctx (the last value shown) differs from CellPlaneB, a flip starts by
                // seeding a tiny positive progress value.
                if (ctx[row, col] != value && CellWeightsA[row, col] <= 0f) {
                    CellWeightsA[row, col] = 0.0001f;
                }

                if (CellWeightsA[row, col] > 0f) {
                    // A flip runs for 0.22 s. The old value shows for the first half and the new
                    // one after, while the scale dips to 0.5 at the midpoint so the tile appears
                    // to turn over.
                    float flip = (CellWeightsA[row, col] += deltaTime / 0.22f);
                    if (flip >= 1f) {
                        CellWeightsA[row, col] = 0f;
                        ctx[row, col] = value;
                    } else {
                        shown = ((flip < 0.5f) ? ctx[row, col] : value);
                        cellScale = 1f - 0.5f * MathF.Sin(MathF.PI * flip);
                    }
                }

                if (CellWeightsC[row, col] > 0f) {
                    // The mismatch flash fades over 0.5 s, jittering the cell sideways and drawing
                    // a red glow behind it.
                    float flash = (CellWeightsC[row, col] = MathF.Max(0f, CellWeightsC[row, col] - deltaTime * 2f));
                    cell.Offset((int)(MathF.Sin(elapsedSeconds * 55f) * this.ui.A(3f) * flash), 0);
                    this.ui.a(ScaleRectAroundCenter(cell, 1.5f), new Color(255, 40, 30) * (0.7f * flash));
                }

                bool hovered = row == hoverRow && col == hoverCol;
                if (hovered) {
                    float pulse = 0.5f + 0.5f * MathF.Sin(elapsedSeconds * 6f);
                    this.ui.a(ScaleRectAroundCenter(cell, 1.55f), new Color(255, 214, 90) * (0.45f + 0.25f * pulse));
                    // A hovered tile shrinks while the pointer is pressed and grows slightly
                    // otherwise.
                    cellScale *= (pointerDown ? 0.93f : 1.08f);
                }

                // Matched cells get an idle glow only after their burst has ended and while they
                // are unscaled. The row+col phase offset staggers the glow across the board.
                if (CellMask[row, col] && CellWeightsB[row, col] <= 0f && cellScale == 1f) {
                    this.ui.a(ScaleRectAroundCenter(cell, 1.3f), new Color(255, 220, 110) * (0.16f + 0.08f * MathF.Sin(elapsedSeconds * 2.5f + (float)row + (float)col)));
                }

                // Matched styling is passed only when the shown value equals the real one, so a
                // tile still showing its old face mid-flip is not drawn gold.
                DrawTile(cellScale == 1f ? cell : ScaleRectAroundCenter(cell, cellScale), shown, CellMask[row, col] && shown == value, hovered);
            }
        }

        // Match bursts are drawn in a second pass so they sit above every tile; each one fades
        // over about 0.625 s.
        for (int row = 0; row < 5; row++) {
            for (int col = 0; col < 5; col++) {
                if (!(CellWeightsB[row, col] <= 0f)) {
                    float fade = (CellWeightsB[row, col] = MathF.Max(0f, CellWeightsB[row, col] - deltaTime * 1.6f));
                    float spread = 1f - fade;
                    Rectangle cell = ComputeSlotRect(row, col, ref board);
                    cell.Offset(shake);
                    this.ui.a(ScaleRectAroundCenter(cell, 1.2f + spread * 1.3f), new Color(255, 214, 90) * (0.9f * fade));
                    this.ui.a(ScaleRectAroundCenter(cell, 0.9f), Color.White * (0.7f * fade * fade));
                    float cellSize = cell.Width;
                    for (int ray = 0; ray < 8; ray++) {
                        float angle = (float)ray * (MathF.PI * 2f) / 8f + spread * 1.2f;
                        float radius = cellSize * (0.3f + 0.55f * spread);
                        Vector2 position = new Vector2((float)cell.Center.X + MathF.Cos(angle) * radius, (float)cell.Center.Y + MathF.Sin(angle) * radius);
                        float length = cellSize * 0.22f * fade;
                        float thickness = MathF.Max(1.5f, cellSize * 0.035f);
                        Color color = ((ray % 2 == 0) ? new Color(255, 250, 200) : new Color(255, 200, 80)) * fade;
                        // Each ray is two 1-pixel quads stretched to length by thickness, rotated
                        // 0 and 90 degrees about their centre, which together form a cross.
                        spriteBatch.Draw(pixelTexture, position, null, color, 0f, new Vector2(0.5f, 0.5f), new Vector2(length, thickness), SpriteEffects.None, 0f);
                        spriteBatch.Draw(pixelTexture, position, null, color, MathF.PI / 2f, new Vector2(0.5f, 0.5f), new Vector2(length, thickness), SpriteEffects.None, 0f);
                    }
                }
            }
        }

        // An explosion glow centred on the bomb cell and an oversized orange wash over the whole
        // board both fade with the shake.
        if (shakeAmount > 0f) {
            Rectangle shaken = ComputeSlotRect(shakeRow, shakeCol, ref board);
            shaken.Offset(shake);
            float heat = shakeAmount;
            float spread = 1f - heat;
            this.ui.a(ScaleRectAroundCenter(shaken, 1.5f + spread * 5f), new Color(255, 120, 30) * (0.85f * heat));
            this.ui.a(ScaleRectAroundCenter(shaken, 1.2f + spread * 2f), new Color(255, 236, 170) * (heat * heat));
            this.ui.a(new Rectangle(board.Area.X - board.Area.Width / 4, board.Area.Y - board.Area.Height / 4, board.Area.Width * 3 / 2, board.Area.Height * 3 / 2), new Color(255, 90, 20) * (0.35f * heat * heat));
        }
    }

    /// <summary>
    /// Draws a per-value texture in each cell and falls back to DrawTile when none is returned. It
    /// uses the same 11-unit margin and 36-unit pitch as DrawBoard but has no animation or hover.
    /// </summary>
    private void DrawClassicBoard(Rectangle area, float scale) {
        this.DrawTexture("j0018", 17, area);
        for (int row = 0; row < 5; row++) {
            for (int col = 0; col < 5; col++) {
                Rectangle cell = new Rectangle(area.X + (int)((11f + 36f * (float)col) * scale), area.Y + (int)((11f + 36f * (float)row) * scale), (int)(36f * scale), (int)(36f * scale));
                int value = CellPlaneB[row, col];
                Texture2D texture = GetTextures().A("j0018", value);
                if (texture != null) {
                    this.spriteBatch.Draw(texture, cell, Color.White);
                } else {
                    this.DrawTile(cell, value, CellMask[row, col], false);
                }
            }
        }
    }

    private void DrawScreen(Viewport viewport, float deltaTime) {
        Rectangle panel;
        if (IsMobilePlatform()) {
            panel = DrawPanel(viewport, dop("주장이"), 440, 590);
        } else {
            panel = DrawPanel(viewport, dop("주장이"), 350, 452);
        }

        if (moveCooldown > 0f) {
            moveCooldown -= deltaTime;
        }

        // When the mismatch reveal timer runs out, both cells of the stored pair turn face down
        // again unless they were matched in the meantime.
        if (pulseLevel > 0f) {
            pulseLevel -= deltaTime;
            if (pulseLevel <= 0f) {
                if (!CellMask[pairRowA, pairColA]) {
                    CellPlaneB[pairRowA, pairColA] = 18;
                }

                if (!CellMask[pairRowB, pairColB]) {
                    CellPlaneB[pairRowB, pairColB] = 18;
                }
            }
        }

        // The board side leaves room for the margins and for the timer and gauge row beneath it.
        // Scale divides by the 202-unit board width.
        int boardSize = Math.Min(panel.Width - this.ui.A(20f), panel.Height - this.ui.A(114f));
        float scale = (float)boardSize / 202f;
        int side = boardSize;
        Rectangle board = new Rectangle(panel.X + (panel.Width - side) / 2, panel.Y + this.ui.A(36f), side, side);
        if (IsSettingEnabled("matchClassic")) {
            this.DrawClassicBoard(board, scale);
        } else {
            this.DrawBoard(board, scale, deltaTime);
        }

        // Clicks wait during the 0.1 s cooldown or while forgeLocked is set. clickPending is
        // cleared only when a face-down cell is actually hit.
        if (clickPending && moveCooldown <= 0f && !forgeLocked) {
            float localX = (pointerPosition.X - (float)board.X) / scale - 11f;
            float localY = (pointerPosition.Y - (float)board.Y) / scale - 11f;
            int col = (int)(localX / 36f);
            int row = (int)(localY / 36f);
            if (localX >= 0f && localY >= 0f && row >= 0 && row < 5 && col >= 0 && col < 5 && CellPlaneB[row, col] == 18) {
                clickPending = false;
                // A new valid click cuts a running mismatch reveal short and hides that pair at
                // once.
                if (pulseLevel > 0f) {
                    if (!CellMask[pairRowA, pairColA]) {
                        CellPlaneB[pairRowA, pairColA] = 18;
                    }

                    if (!CellMask[pairRowB, pairColB]) {
                        CellPlaneB[pairRowB, pairColB] = 18;
                    }

                    pulseLevel = 0f;
                }

                moveCooldown = 0.1f;
                // Reveals the real value. The change from ctx then starts the flip animation in
                // DrawBoard.
                CellPlaneB[row, col] = CellPlaneA[row, col];
                // Bomb: hides the selected tile, calls FillShuffledTiles(true) and turns every
                // unmatched cell face down. Both pair cells are then pointed at the bomb, so the
                // reveal timer hides it again after 1 s.
                if (CellPlaneA[row, col] == 19) {
                    if (selectedRow >= 0 && !CellMask[selectedRow, selectedCol]) {
                        CellPlaneB[selectedRow, selectedCol] = 18;
                    }

                    FillShuffledTiles(true);
                    for (int i = 0; i < 5; i++) {
                        for (int j = 0; j < 5; j++) {
                            if (!CellMask[i, j]) {
                                CellPlaneB[i, j] = 18;
                            }
                        }
                    }

                    CellPlaneB[row, col] = 19;
                    pairRowA = (pairRowB = row);
                    pairColA = (pairColB = col);
                    pulseLevel = 1f;
                    selectedRow = (selectedCol = -1);
                    shakeAmount = 1f;
                    shakeRow = row;
                    shakeCol = col;
                    aG("w0003");
                } else if (selectedRow < 0) {
                    selectedRow = row;
                    selectedCol = col;
                    aG("w0001");
                } else if (selectedRow != row || selectedCol != col) {
                    // A match marks both cells and adds 2 to initialMoves, so 24 means 12 pairs. A
                    // miss keeps both cells visible for 1 s through the pulse timer and flashes
                    // them.
                    if (CellPlaneA[selectedRow, selectedCol] == CellPlaneA[row, col]) {
                        CellMask[selectedRow, selectedCol] = (CellMask[row, col] = true);
                        initialMoves += 2;
                        CellWeightsB[selectedRow, selectedCol] = (CellWeightsB[row, col] = 1f);
                        aG("w0002");
                    } else {
                        pairRowA = selectedRow;
                        pairColA = selectedCol;
                        pairRowB = row;
                        pairColB = col;
                        pulseLevel = 1f;
                        CellWeightsC[selectedRow, selectedCol] = (CellWeightsC[row, col] = 1f);
                        aG("w0001");
                    }

                    selectedRow = (selectedCol = -1);
                }
            }
        }

        // The timer uses 37 as its reference height for scaling, and the gauge fills with matched
        // cells out of 24.
        Rectangle timerRect = new Rectangle(panel.X + this.ui.A(20f), board.Bottom + this.ui.A(10f), this.ui.A(25f), this.ui.A(37f));
        DrawTimerBar(timerRect, (float)timerRect.Height / 37f);
        Rectangle gaugeRect = new Rectangle(panel.X + this.ui.A(64f), board.Bottom + this.ui.A(15f), panel.Width - this.ui.A(84f), this.ui.A(27f));
        this.DrawGauge(gaugeRect, (float)initialMoves / 24f);
        if (IsCloseClicked(panel)) {
            EndTask(false);
        }

        // Reaching 24 matched cells ends the round by submitting the results.
        if (initialMoves >= 24) {
            SubmitResults();
        }
    }

    /// <summary>
    /// BeginGame also zeroes lastVersion and the scroll offset before the shared reset.
    /// </summary>
    private void BeginGame() {
        isActive = true;
        lastVersion = 0L;
        scrollOffset8 = 0f;
        ResetState2();
    }

    private void EndGame() {
        isActive = false;
        ResetState2();
    }

    /// <summary>
    /// Calls F on the active session, if one exists, before dropping it. It then clears the tracked
    /// slots and rectangles and sets retryLimit back to 2.
    /// </summary>
    private void ResetState2() {
        activeSession?.F();
        activeSession = null;
        cuj = null;
        loadedVersion = 0L;
        dirtySlots.Clear();
        slotCounts.Clear();
        TileRects.Clear();
        hasSnapshot = false;
        partIndex = 0;
        hintUntilTick = 0L;
        retryLimit = 2;
    }

    /// <summary>
    /// An item counts only when exo is "costume", exx is non-empty and exm is "inventory" or
    /// "worn".
    /// </summary>
    private static bool IsWearableCostume(global::b.Item item) {
        if (item.exo == "costume" && item.exx.Length > 0) {
            return item.exm == "inventory" || item.exm == "worn";
        }
        return false;
    }

    /// <summary>
    /// Always records the item's version, but calls e only when the loaded version differs or cuj
    /// is null.
    /// </summary>
    private void LoadSnapshot(global::b.Item item) {
        lastVersion = item.A;
        if (loadedVersion != item.A || cuj == null) {
            this.e(item);
        }
    }

    /// <summary>
    /// Serialises each dirty slot with a nonzero cuj.a value into flat JSON whose values are all
    /// strings; colours default to 255 each when cuj.B returns null. Returns an empty string when
    /// cuj is null or no slot qualifies.
    /// </summary>
    private string BuildStateJson() {
        if (cuj == null || dirtySlots.Count == 0) {
            return "";
        }

        // Reserves 48 characters per slot plus room for the braces.
        System.Text.StringBuilder json = new System.Text.StringBuilder(48 * dirtySlots.Count + 2);
        json.Append('{');
        bool first = true;
        foreach (int slot in dirtySlots) {
            int preorder = cuj.a(slot);
            if (preorder != 0) {
                (var red, var green, var blue) = cuj.B(slot) ?? ((byte)255, (byte)255, (byte)255);
                if (!first) {
                    json.Append(',');
                }

                first = false;
                // For example, slot 3 with preorder 2 and colour (10,20,30) appends
                // "preorder[3]":"2","r[3]":"10","g[3]":"20","b[3]":"30".
                json.Append($"\"preorder[{slot}]\":\"{preorder}\",\"r[{slot}]\":\"{red}\",\"g[{slot}]\":\"{green}\",\"b[{slot}]\":\"{blue}\"");
                AppendBoostFields(json, slot, cuj.C(slot));
            }
        }
        json.Append('}');
        // first stays true when every slot was skipped, so "{}" is never returned.
        if (!first) {
            return json.ToString();
        }

        return "";
    }
}

/*
 * Runs a 5×5 card-matching minigame with one bomb card, and holds the recolor state that item
 * snapshots feed. DrawScreen is the per-frame entry: it counts down the click cooldown and the
 * flip-back timer, draws the board through DrawClassicBoard or DrawCardGrid, turns a click into a
 * reveal, match, mismatch or bomb, and ends the game at 24 matched cells. DrawCardGrid animates
 * from arrays that DrawScreen writes (faceGrid, isTilePlaced, matchFlashTimers,
 * mismatchShakeTimers, elapsedTime3), and DrawCard paints one card per face code. ApplySnapshot,
 * LoadRecolorItem and ResetState3 share recolorModel, layers and the slot caches, and
 * BuildStateJson serializes that model.
 */
using StbImageSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using System;
using System.Runtime.InteropServices;
using Garvinex.Core;
using System.Net.Http;
using System.Text;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http.Headers;
using System.ComponentModel.Design;
using System.Text.Encodings.Web;
using System.Diagnostics.CodeAnalysis;
using FontStashSharp;
using App.Region;

namespace Canvas
{
    public partial class MainGame : Game
    {
        private void ApplySnapshot(Item item)
        {
            // lastSyncTick is stored on every call, even when the model is not rebuilt.
            this.lastSyncTick = item.Id;

            // Rebuilds only for a new item Id or when no model exists, so repeated snapshots of
            // the same item keep the current TextureCache.
            if (this.lastTick == item.Id && this.recolorModel != null) return;
            this.LoadRecolorItem(item);
        }

        private void LoadRecolorItem(Item item)
        {
            // Resetting first releases the previous TextureCache and clears recolorSlotIds and
            // cardCache before BuildCustomSprite receives them again.
            this.ResetState3();
            this.recolorModel = this.BuildCustomSprite(item.Detail, item.ResourceIndex, item.HasCharge, out _, out _, this.recolorSlotIds, this.cardCache);
            this.lastTick = item.Id;
            // The new TextureCache takes the freshly built model as its Appearance, so it must be
            // created after recolorModel is assigned.
            this.layers = new TextureCache(this.GraphicsDevice, this.frameTable) { Appearance = this.recolorModel, Enabled = true };
        }

        /// <summary>
        /// Face 18 draws a green "?" card back, face 19 draws a bomb with a flickering fuse, and
        /// faces from 20 upward draw slot (face − 20) as an image, or as its 1-based number when no
        /// texture is available.
        /// </summary>
        private void DrawCard(Rectangle bounds, int face, bool highlighted = false, bool hovered = false)
        {
            DotLayout layout = default;
            layout.Rect = bounds;
            // Opacity holds the shorter side of the card rectangle and is read through the layout
            // passed by ref to DotRect.
            layout.Opacity = Math.Min(layout.Rect.Width, layout.Rect.Height);
            Rectangle outer = DotRect(16.6f, ref layout);
            Rectangle inner = DotRect(15.5f, ref layout);
            // Cards whose inner rectangle is 2 px wide or less are skipped entirely.
            if (inner.Width <= 2) return;

            if (face == 18)
            {
                // Hovering swaps the dark rim and the green centre for gold and lighter green;
                // only this face reacts to hover.
                this.ui.RoundGradient(outer, hovered ? new Color(255, 226, 120) : new Color(8, 20, 16), hovered ? new Color(196, 140, 40) : new Color(0, 4, 0), outer.Width / 2, (byte)0);
                this.ui.RoundGradient(inner, hovered ? new Color(150, 238, 182) : new Color(122, 221, 160), hovered ? new Color(90, 220, 132) : new Color(74, 203, 115), inner.Width / 2, (byte)24);
                // The fallback font system is preferred when it is set, and the "?" is skipped if
                // neither font system exists.
                FontSystem fonts = this.fallbackFontSystem ?? this.fontSystem;
                if (fonts == null) return;
                SpriteFontBase font = fonts.GetFont(Math.Max(10, (int)(inner.Height * 0.74f)));
                Bounds textBounds = font.TextBounds("?", Vector2.Zero);
                // Subtracting the glyph's own X and Y bounds centres the visible ink rather than
                // the pen position.
                Vector2 textOrigin = new Vector2(
                    inner.X + (inner.Width - (textBounds.X2 - textBounds.X)) / 2f - textBounds.X,
                    inner.Y + (inner.Height - (textBounds.Y2 - textBounds.Y)) / 2f - textBounds.Y);
                // The outline offset grows with card size, for example an inner width of 60 gives
                // 60/30 = 2 px.
                int outline = Math.Max(1, inner.Width / 30);
                Color outlineColor = new Color(22, 92, 46);
                // Draws the "?" at the eight surrounding offsets (the centre is skipped) before
                // the yellow glyph on top, which forms the dark green outline.
                for (int dy = -1; dy <= 1; dy++)
                {
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if (dx != 0 || dy != 0)
                        {
                            this.spriteBatch.DrawString(font, "?", new Vector2(textOrigin.X + dx * outline, textOrigin.Y + dy * outline), outlineColor);
                        }
                    }
                }
                this.spriteBatch.DrawString(font, "?", textOrigin, new Color(255, 243, 0));
                return;
            }

            if (face == 19)
            {
                this.ui.RoundGradient(outer, new Color(255, 190, 165), new Color(200, 120, 90), outer.Width / 2, (byte)0);
                this.ui.RoundGradient(inner, new Color(244, 132, 96), new Color(226, 96, 38), inner.Width / 2, (byte)40);
                int bombSize = inner.Width * 60 / 100;
                // The bomb is 60% of the inner width, nudged left by width/30 and down by
                // height/12.
                Rectangle bomb = new Rectangle(inner.Center.X - bombSize / 2 - inner.Width / 30, inner.Center.Y - bombSize / 2 + inner.Height / 12, bombSize, bombSize);
                this.ui.DrawSoftCircle(new Rectangle(bomb.X - bombSize / 6, bomb.Y - bombSize / 6, bombSize * 4 / 3, bombSize * 4 / 3), new Color(60, 20, 0) * 0.5f);
                this.ui.RoundGradient(bomb, new Color(92, 92, 100), new Color(10, 10, 14), bombSize / 2, (byte)0);
                this.ui.DrawSoftCircle(new Rectangle(bomb.X + bombSize * 14 / 100, bomb.Y + bombSize * 12 / 100, bombSize * 38 / 100, bombSize * 30 / 100), Color.White * 0.75f);
                int capWidth = Math.Max(2, bombSize * 28 / 100);
                int capHeight = Math.Max(2, bombSize * 20 / 100);
                Rectangle cap = new Rectangle(bomb.Center.X + bombSize * 16 / 100, bomb.Y - capHeight / 3, capWidth, capHeight);
                this.ui.RoundGradient(cap, new Color(120, 120, 128), new Color(40, 40, 46), Math.Max(1, capHeight / 3), (byte)0);
                Vector2 fuseStart = new Vector2(cap.Center.X, cap.Y);
                Vector2 fuseEnd = new Vector2(cap.Center.X + bombSize * 0.16f, cap.Y - bombSize * 0.2f);
                this.ui.Line(fuseStart, fuseEnd, Math.Max(1.5f, bombSize * 0.06f), new Color(214, 180, 120));
                // The product of two sines lies in [-1, 1], so flicker ranges from 0.5 to 1.0 and
                // the spark never disappears.
                float flicker = 0.75f + 0.25f * MathF.Sin(this.elapsedTime * 31f) * MathF.Sin(this.elapsedTime * 17f);
                // The spark is at least 4 px, for example a bombSize of 30 at flicker 0.5 gives
                // max(4, 7) = 7.
                int sparkSize = Math.Max(4, (int)(bombSize * 0.5f * flicker));
                this.ui.DrawSoftCircle(new Rectangle((int)fuseEnd.X - sparkSize / 2, (int)fuseEnd.Y - sparkSize / 2, sparkSize, sparkSize), new Color(255, 190, 60));
                this.ui.DrawSoftCircle(new Rectangle((int)fuseEnd.X - sparkSize / 5, (int)fuseEnd.Y - sparkSize / 5, sparkSize * 2 / 5, sparkSize * 2 / 5), Color.White);
                return;
            }

            // Highlighted cards get a gold rim, and all others a blue rim.
            if (highlighted)
            {
                this.ui.RoundGradient(outer, new Color(255, 236, 150), new Color(206, 150, 44), outer.Width / 2, (byte)0);
            }
            else
            {
                this.ui.RoundGradient(outer, new Color(150, 176, 214), new Color(96, 128, 176), outer.Width / 2, (byte)0);
            }
            this.ui.RoundGradient(inner, new Color(181, 227, 247), new Color(74, 166, 212), inner.Width / 2, (byte)40);
            this.ui.DrawSoftCircle(DotRect(14f, ref layout), Color.White * 0.55f);
            int slot = face - 20;
            // Faces below 20, or at or past GetSlotCount() + 20, keep only the blue card with no
            // picture.
            if (slot < 0 || slot >= GetSlotCount()) return;

            Texture2D texture = null;
            Rectangle destination = inner;
            (int, int, byte[])? image = this.GetFaceImage(slot);
            if (image.HasValue)
            {
                (int width, int height, byte[] pixels) = image.Value;
                (int drawWidth, int drawHeight) = ComputeScaledSize(width, height, (float)inner.Width);
                // The cache key includes the slot, so each face image is resampled to its scaled
                // size under its own name.
                texture = this.GetTextureCache().GetResampledTexture("matchface" + slot, pixels, width, height, drawWidth, drawHeight);
                destination = new Rectangle(inner.Center.X - drawWidth / 2, inner.Center.Y - drawHeight / 2, drawWidth, drawHeight);
            }
            if (texture != null)
            {
                this.spriteBatch.Draw(texture, destination, Color.White);
                return;
            }
            // The slot number is drawn at about half the card's height when no texture was
            // produced.
            this.ui.DrawTextCentered((slot + 1).ToString(), inner, inner.Height * 0.5f / this.ui.FontScale(), Color.White);
        }

        /// <summary>
        /// The board is 202 units square at scale 1: an 11-unit margin, five 36-unit cells (180
        /// units) and another 11-unit margin.
        /// </summary>
        private void DrawCardGrid(Rectangle bounds, float scale, float deltaTime)
        {
            BoardLayout board = default;
            board.Alpha = scale;
            board.Rect = bounds;
            this.DrawBackground(board.Rect, board.Alpha);

            Point shake = Point.Zero;
            if (this.elapsedTime3 > 0f)
            {
                // elapsedTime3 decays by 1.4 per second, so a blast set to 1 lasts about 0.71 s.
                // The shake amplitude follows its square, so the shaking eases out quickly.
                this.elapsedTime3 = MathF.Max(0f, this.elapsedTime3 - deltaTime * 1.4f);
                float amplitude = this.ui.A(5f) * this.elapsedTime3 * this.elapsedTime3;
                shake = new Point((int)(MathF.Sin(this.elapsedTime * 70f) * amplitude), (int)(MathF.Cos(this.elapsedTime * 57f) * amplitude));
            }

            // Hover is only computed off mobile, or when hover is enabled or the pointer is down,
            // and never while the click cooldown cursorX is running.
            bool canHover = (!IsMobilePlatform() || GameSettings.HoverEnabled || this.pointerDown) && this.cursorX <= 0f;
            int hoverRow = -1;
            int hoverCol = -1;
            if (canHover)
            {
                // Pointer-to-cell mapping matches DrawScreen's click test. For example, at scale
                // 1.5 a pointer 100 px right of the board gives 100/1.5 − 11 ≈ 55.7, which is
                // column 1.
                float localX = (this.pointerPosition.X - board.Rect.X) / board.Alpha - 11f;
                float localY = (this.pointerPosition.Y - board.Rect.Y) / board.Alpha - 11f;
                int col = (int)(localX / 36f);
                int row = (int)(localY / 36f);
                // The localX/localY ≥ 0 checks are needed because the int cast truncates toward
                // zero, so −0.5 would otherwise land in cell 0. Only face-down (18) cells can be
                // hovered.
                if (localX >= 0f && localY >= 0f && row >= 0 && row < 5 && col >= 0 && col < 5 && this.faceGrid[row, col] == 18)
                {
                    hoverRow = row;
                    hoverCol = col;
                }
            }

            for (int row = 0; row < 5; row++)
            {
                for (int col = 0; col < 5; col++)
                {
                    Rectangle cell = GetFrameBounds(row, col, ref board);
                    cell.Offset(shake);
                    int face = this.faceGrid[row, col];
                    int shownFace = face;
                    float cardScale = 1f;

                    // A face change starts the flip at a tiny positive value, because a value
                    // above zero is what marks the animation as active.
                    if (this.previousFaceGrid[row, col] != face && this.flipProgress[row, col] <= 0f)
                    {
                        this.flipProgress[row, col] = 0.0001f;
                    }
                    if (this.flipProgress[row, col] > 0f)
                    {
                        // Advancing by deltaTime / 0.22 makes each flip take 0.22 s.
                        float progress = this.flipProgress[row, col] += deltaTime / 0.22f;
                        if (progress >= 1f)
                        {
                            this.flipProgress[row, col] = 0f;
                            // Once the flip completes, previousFaceGrid is updated so the next
                            // change of this cell is detected.
                            this.previousFaceGrid[row, col] = face;
                        }
                        else
                        {
                            // The old face shows for the first half and the new face for the
                            // second. The scale dips to 0.5 at progress 0.5, where the swap hides
                            // inside the narrowest frame.
                            shownFace = progress < 0.5f ? this.previousFaceGrid[row, col] : face;
                            cardScale = 1f - 0.5f * MathF.Sin(MathF.PI * progress);
                        }
                    }

                    if (this.mismatchShakeTimers[row, col] > 0f)
                    {
                        // The mismatch shake decays at 2 per second (0.5 s from 1). It offsets the
                        // card horizontally and adds a red glow that fades with it.
                        float shakeAmount = this.mismatchShakeTimers[row, col] = MathF.Max(0f, this.mismatchShakeTimers[row, col] - deltaTime * 2f);
                        cell.Offset((int)(MathF.Sin(this.elapsedTime * 55f) * this.ui.A(3f) * shakeAmount), 0);
                        this.ui.DrawSoftCircle(ScaleAroundCenter(cell, 1.5f), new Color(255, 40, 30) * (0.7f * shakeAmount));
                    }

                    bool isHovered = row == hoverRow && col == hoverCol;
                    if (isHovered)
                    {
                        float pulse = 0.5f + 0.5f * MathF.Sin(this.elapsedTime * 6f);
                        this.ui.DrawSoftCircle(ScaleAroundCenter(cell, 1.55f), new Color(255, 214, 90) * (0.45f + 0.25f * pulse));
                        // A hovered card shrinks to 93% while pressed, and otherwise grows to
                        // 108%.
                        cardScale *= this.pointerDown ? 0.93f : 1.08f;
                    }

                    // The idle glow on matched cards is skipped while their flash runs and
                    // whenever the card is flipping or hovered, because cardScale is then not
                    // exactly 1.
                    if (this.isTilePlaced[row, col] && this.matchFlashTimers[row, col] <= 0f && cardScale == 1f)
                    {
                        this.ui.DrawSoftCircle(ScaleAroundCenter(cell, 1.3f), new Color(255, 220, 110) * (0.16f + 0.08f * MathF.Sin(this.elapsedTime * 2.5f + row + col)));
                    }

                    // The highlight is withheld while a matched card still shows its old face
                    // mid-flip.
                    this.DrawCard(cardScale == 1f ? cell : ScaleAroundCenter(cell, cardScale), shownFace, this.isTilePlaced[row, col] && shownFace == face, isHovered);
                }
            }

            // Flashes are drawn in a second pass, after every card, so the rays overlap
            // neighbouring cards instead of being covered by them.
            for (int row = 0; row < 5; row++)
            {
                for (int col = 0; col < 5; col++)
                {
                    if (this.matchFlashTimers[row, col] <= 0f) continue;

                    // Flash decays at 1.6 per second (about 0.625 s from 1), and spread grows from
                    // 0 to 1 as it fades.
                    float flash = this.matchFlashTimers[row, col] = MathF.Max(0f, this.matchFlashTimers[row, col] - deltaTime * 1.6f);
                    float spread = 1f - flash;
                    Rectangle cell = GetFrameBounds(row, col, ref board);
                    cell.Offset(shake);
                    this.ui.DrawSoftCircle(ScaleAroundCenter(cell, 1.2f + spread * 1.3f), new Color(255, 214, 90) * (0.9f * flash));
                    this.ui.DrawSoftCircle(ScaleAroundCenter(cell, 0.9f), Color.White * (0.7f * flash * flash));
                    float size = cell.Width;
                    // Eight plus-shaped sparks orbit outward: each is pixelTexture stretched to
                    // (length, thickness) and drawn twice, at 0 and π/2 rotation.
                    for (int ray = 0; ray < 8; ray++)
                    {
                        float angle = ray * MathF.Tau / 8f + spread * 1.2f;
                        float distance = size * (0.3f + 0.55f * spread);
                        Vector2 center = new Vector2(cell.Center.X + MathF.Cos(angle) * distance, cell.Center.Y + MathF.Sin(angle) * distance);
                        float length = size * 0.22f * flash;
                        float thickness = MathF.Max(1.5f, size * 0.035f);
                        Color rayColor = (ray % 2 == 0 ? new Color(255, 250, 200) : new Color(255, 200, 80)) * flash;
                        this.spriteBatch.Draw(this.pixelTexture, center, null, rayColor, 0f, new Vector2(0.5f, 0.5f), new Vector2(length, thickness), SpriteEffects.None, 0f);
                        this.spriteBatch.Draw(this.pixelTexture, center, null, rayColor, MathF.PI / 2f, new Vector2(0.5f, 0.5f), new Vector2(length, thickness), SpriteEffects.None, 0f);
                    }
                }
            }

            if (this.elapsedTime3 > 0f)
            {
                // The blast centres on the cell where the bomb was revealed. It uses the same
                // elapsedTime3 value that was decremented at the top of this method.
                Rectangle blast = GetFrameBounds(this.winRow, this.winCol, ref board);
                blast.Offset(shake);
                float strength = this.elapsedTime3;
                float expansion = 1f - strength;
                this.ui.DrawSoftCircle(ScaleAroundCenter(blast, 1.5f + expansion * 5f), new Color(255, 120, 30) * (0.85f * strength));
                this.ui.DrawSoftCircle(ScaleAroundCenter(blast, 1.2f + expansion * 2f), new Color(255, 236, 170) * (strength * strength));
                this.ui.DrawSoftCircle(new Rectangle(board.Rect.X - board.Rect.Width / 4, board.Rect.Y - board.Rect.Height / 4, board.Rect.Width * 3 / 2, board.Rect.Height * 3 / 2), new Color(255, 90, 20) * (0.35f * strength * strength));
            }
        }

        private void DrawClassicBoard(Rectangle bounds, float scale)
        {
            this.DrawTexture("j0018", 17, bounds);
            for (int row = 0; row < 5; row++)
            {
                for (int col = 0; col < 5; col++)
                {
                    // Uses the same 11 + 36·index geometry as the click test, so clicks line up
                    // with drawn cells.
                    Rectangle cell = new Rectangle(bounds.X + (int)((11 + 36 * col) * scale), bounds.Y + (int)((11 + 36 * row) * scale), (int)(36f * scale), (int)(36f * scale));
                    int face = this.faceGrid[row, col];
                    // Each face code picks a texture from the "j0018" set, and DrawCard is used
                    // when that texture is missing.
                    Texture2D texture = this.GetTextureCache().GetTexture("j0018", face);
                    if (texture != null)
                    {
                        this.spriteBatch.Draw(texture, cell, Color.White);
                    }
                    else
                    {
                        this.DrawCard(cell, face, this.isTilePlaced[row, col], false);
                    }
                }
            }
        }

        private void DrawScreen(Viewport viewport, float deltaTime)
        {
            // The localized title and the frame size (440×590 on mobile, 350×452 otherwise) come
            // from DrawTitledFrame, which returns the panel rectangle.
            Rectangle panel = IsMobilePlatform()
                ? this.DrawTitledFrame(viewport, Localize("주장이"), 440, 590)
                : this.DrawTitledFrame(viewport, Localize("주장이"), 350, 452);

            // cursorX acts as a short click cooldown, which both blocks clicks and disables hover
            // until it reaches zero.
            if (this.cursorX > 0f)
            {
                this.cursorX -= deltaTime;
            }
            // cursorY counts down the flip-back delay. When it expires, the two recorded cells
            // turn face down again unless they have been matched meanwhile.
            if (this.cursorY > 0f)
            {
                this.cursorY -= deltaTime;
                if (this.cursorY <= 0f)
                {
                    if (!this.isTilePlaced[this.flipBackRowA, this.flipBackColA]) this.faceGrid[this.flipBackRowA, this.flipBackColA] = 18;
                    if (!this.isTilePlaced[this.flipBackRowB, this.flipBackColB]) this.faceGrid[this.flipBackRowB, this.flipBackColB] = 18;
                }
            }

            // The board fills the panel width minus 20 or the height minus 114 (UI-scaled),
            // whichever is smaller. Dividing by 202 gives the scale for the 202-unit layout.
            int boardSize = Math.Min(panel.Width - this.ui.A(20f), panel.Height - this.ui.A(114f));
            float scale = boardSize / 202f;
            Rectangle board = new Rectangle(panel.X + (panel.Width - boardSize) / 2, panel.Y + this.ui.A(36f), boardSize, boardSize);
            if (this.IsFeatureEnabled("matchClassic"))
            {
                this.DrawClassicBoard(board, scale);
            }
            else
            {
                this.DrawCardGrid(board, scale, deltaTime);
            }

            // Only a pending click on a face-down cell is consumed, so clicks elsewhere stay
            // pending.
            if (this.clickPending && this.cursorX <= 0f && !this.inputBlocked)
            {
                float localX = (this.pointerPosition.X - board.X) / scale - 11f;
                float localY = (this.pointerPosition.Y - board.Y) / scale - 11f;
                int col = (int)(localX / 36f);
                int row = (int)(localY / 36f);
                if (localX >= 0f && localY >= 0f && row >= 0 && row < 5 && col >= 0 && col < 5 && this.faceGrid[row, col] == 18)
                {
                    this.clickPending = false;
                    // A new click while a flip-back is waiting resolves it immediately, so the
                    // player does not have to wait out the delay.
                    if (this.cursorY > 0f)
                    {
                        if (!this.isTilePlaced[this.flipBackRowA, this.flipBackColA]) this.faceGrid[this.flipBackRowA, this.flipBackColA] = 18;
                        if (!this.isTilePlaced[this.flipBackRowB, this.flipBackColB]) this.faceGrid[this.flipBackRowB, this.flipBackColB] = 18;
                        this.cursorY = 0f;
                    }
                    this.cursorX = 0.1f;
                    // Revealing copies the hidden face from shuffledTiles. The change in faceGrid
                    // then triggers the flip animation in DrawCardGrid.
                    this.faceGrid[row, col] = this.shuffledTiles[row, col];

                    // After the bomb is revealed, the pending first card and every unmatched card
                    // are turned face down. ShuffleTiles(true) is called, and only the bomb stays
                    // visible for one second.
                    if (this.shuffledTiles[row, col] == 19)
                    {
                        if (this.pendingRow >= 0 && !this.isTilePlaced[this.pendingRow, this.pendingCol])
                        {
                            this.faceGrid[this.pendingRow, this.pendingCol] = 18;
                        }
                        this.ShuffleTiles(true);
                        for (int r = 0; r < 5; r++)
                        {
                            for (int c = 0; c < 5; c++)
                            {
                                if (!this.isTilePlaced[r, c]) this.faceGrid[r, c] = 18;
                            }
                        }
                        this.faceGrid[row, col] = 19;
                        // Both flip-back targets point at the bomb cell, so the timer turns that
                        // single card back over.
                        this.flipBackRowA = this.flipBackRowB = row;
                        this.flipBackColA = this.flipBackColB = col;
                        this.cursorY = 1f;
                        this.pendingRow = this.pendingCol = -1;
                        // Setting elapsedTime3 to 1 starts the screen shake and the blast glow at
                        // winRow/winCol.
                        this.elapsedTime3 = 1f;
                        this.winRow = row;
                        this.winCol = col;
                        this.HandleCommandCode("w0003");
                    }
                    else if (this.pendingRow < 0)
                    {
                        this.pendingRow = row;
                        this.pendingCol = col;
                        this.HandleCommandCode("w0001");
                    }
                    else if (this.pendingRow != row || this.pendingCol != col)
                    {
                        // A match sets both cells permanently as placed and adds 2 to
                        // initialMoves.
                        if (this.shuffledTiles[this.pendingRow, this.pendingCol] == this.shuffledTiles[row, col])
                        {
                            this.isTilePlaced[this.pendingRow, this.pendingCol] = true;
                            this.isTilePlaced[row, col] = true;
                            this.initialMoves += 2;
                            this.matchFlashTimers[this.pendingRow, this.pendingCol] = this.matchFlashTimers[row, col] = 1f;
                            this.HandleCommandCode("w0002");
                        }
                        else
                        {
                            // A mismatch records both cells for flip-back after 1 s and shakes
                            // them.
                            this.flipBackRowA = this.pendingRow;
                            this.flipBackColA = this.pendingCol;
                            this.flipBackRowB = row;
                            this.flipBackColB = col;
                            this.cursorY = 1f;
                            this.mismatchShakeTimers[this.pendingRow, this.pendingCol] = this.mismatchShakeTimers[row, col] = 1f;
                            this.HandleCommandCode("w0001");
                        }
                        // The pending pick is cleared after either outcome of the second pick.
                        this.pendingRow = this.pendingCol = -1;
                    }
                }
            }

            Rectangle timerBounds = new Rectangle(panel.X + this.ui.A(20f), board.Bottom + this.ui.A(10f), this.ui.A(25f), this.ui.A(37f));
            this.DrawTimerBar(timerBounds, timerBounds.Height / 37f);
            Rectangle progressBounds = new Rectangle(panel.X + this.ui.A(64f), board.Bottom + this.ui.A(15f), panel.Width - this.ui.A(84f), this.ui.A(27f));
            // Progress is matched cells out of 24. For example, three pairs give 6/24 = 0.25.
            this.DrawProgressBar(progressBounds, this.initialMoves / 24f);
            // The info button ends the job session with false.
            if (this.IsInfoButtonClicked(panel))
            {
                this.EndJobSession(false);
            }
            // Reaching 24 matched cells finishes the minigame.
            if (this.initialMoves >= 24)
            {
                this.FinishMinigame();
            }
        }

        /// <summary>
        /// lastSyncTick returns to 0 and the recolor state is reset whenever a session starts.
        /// </summary>
        private void StartSession()
        {
            this.isRunning = true;
            this.lastSyncTick = 0L;
            this.scrollOffset7 = 0f;
            this.ResetState3();
        }
        private void StopSession()
        {
            this.isRunning = false;
            this.ResetState3();
        }
        /// <summary>
        /// Releases the TextureCache before dropping it, then clears the model, all three caches
        /// and the move counters, and restores initialHints to 2.
        /// </summary>
        private void ResetState3()
        {
            if (this.layers != null)
            {
                this.layers.Release();
                this.layers = null;
            }
            this.recolorModel = null;
            this.lastTick = 0L;
            this.recolorSlotIds.Clear();
            this.cardCache.Clear();
            this.windowRectCache.Clear();
            this.hasPreview = false;
            this.moveCount = 0;
            this.lastMoveTick = 0L;
            this.initialHints = 2;
        }
        private static bool IsCostumeItem(Item item)
        {
            // Qualifies only costume items with a non-empty Detail that are in the inventory or
            // worn.
            return item.Category == "costume" && item.Detail.Length > 0 && (item.Location == "inventory" || item.Location == "worn");
        }
        /// <summary>
        /// Produces a flat JSON object of string values per recolored slot, or "" when there is no
        /// model, no slot ids, or no slot with a nonzero GetSlot value.
        /// </summary>
        private string BuildStateJson()
        {
            if (this.recolorModel == null || this.recolorSlotIds.Count == 0) return "";
            // The capacity estimate is about 48 characters per slot plus the two braces.
            System.Text.StringBuilder builder = new System.Text.StringBuilder(this.recolorSlotIds.Count * 48 + 2);
            builder.Append('{');
            bool isFirst = true;
            foreach (int key in this.recolorSlotIds)
            {
                // Slots whose GetSlot value is 0 are left out of the output.
                int preorder = this.recolorModel.GetSlot(key);
                if (preorder != 0)
                {
                    (byte red, byte green, byte blue) = this.recolorModel.GetColor(key) ?? ((byte)255, (byte)255, (byte)255);
                    if (!isFirst) builder.Append(',');
                    isFirst = false;
                    // For example, key 3 with GetSlot 5 and no color gives
                    // "preorder[3]":"5","r[3]":"255","g[3]":"255","b[3]":"255", followed by
                    // whatever AppendBoostJson adds for its offsets.
                    builder.Append($"\"preorder[{key}]\":\"{preorder}\",\"r[{key}]\":\"{red}\",\"g[{key}]\":\"{green}\",\"b[{key}]\":\"{blue}\"");
                    AppendBoostJson(builder, key, this.recolorModel.GetOffsets(key));
                }
            }
            builder.Append('}');
            // isFirst is still true only if nothing was appended, so the result is "" rather than
            // "{}" in that case.
            bool hasEntries = !isFirst;
            string result;
            if (hasEntries)
            {
                result = builder.ToString();
            }
            else
            {
                result = "";
            }
            return result;
        }
    }
}

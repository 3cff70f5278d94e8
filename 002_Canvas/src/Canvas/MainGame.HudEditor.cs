/*
 * Draws three things each frame: the timed age-rating overlay, the drag-to-move HUD layout editor,
 * and the HUD itself, including the chat input line and the stats panel. HUD positions come from
 * the regionOffsets dictionary, whose keys carry a ".p" or ".l" suffix so that portrait and
 * landscape keep separate offsets. OffsetRegion applies a stored offset and then ClampRegion keeps
 * the result on screen. The editor copies the dictionary in BeginLayoutEdit, edits it in place
 * while dragging, and either restores the copy or marks settings dirty in EndLayoutEdit. Offsets
 * are written as "hud.key=x,y" lines and read back one entry at a time by ParseRegionOffset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using App.Region;

namespace Canvas
{
    public partial class MainGame : Game
    {
        // ─── 이용등급 표시 ────────────────────────────────────────────
        private void DrawAgeRating(Viewport viewport)
        {
            // The overlay shows only while the cooldown is positive. A zero or negative value
            // skips all drawing, including the Begin/End pair.
            if (cooldownRemaining <= 0f)
            {
                return;
            }
            Texture2D ratingTexture = altDialog?.GetTexture("grade_12");
            Texture2D contentTexture = altDialog?.GetTexture("grade_sexual");
            // The rating image is required. The content image is optional, and without it only the
            // rating icon and its text are drawn.
            if (ratingTexture == null)
            {
                return;
            }
            // Alpha fades in over the first 0.2 s of elapsed time and out over the last 0.4 s
            // remaining. For example, cooldownRemaining 3.7 gives elapsed ≈0.1 and alpha ≈0.5, and
            // cooldownRemaining 0.2 gives alpha 0.5.
            float elapsed = 3.8000002f - cooldownRemaining;
            float alpha = elapsed < 0.2f ? elapsed / 0.2f : cooldownRemaining < 0.4f ? cooldownRemaining / 0.4f : 1f;
            int shortSide = Math.Min(viewport.Width, viewport.Height);
            // Sizes follow the shorter screen side with minimums. On a 1280×720 viewport the short
            // side is 720, so iconHeight is 115, gap is 7 and margin is 14.
            int iconHeight = Math.Max(64, (int)(shortSide * 0.16f));
            int gap = Math.Max(4, iconHeight / 16);
            int margin = Math.Max(8, iconHeight / 8);
            int right = viewport.Width - margin - (int)WindowBounds.Bottom;
            int top = margin + (int)WindowBounds.Left + (int)GetClassicOffset();
            // Width keeps the texture's aspect ratio at the chosen height. A 200×100 texture at
            // height 115 becomes 230 wide.
            int ratingWidth = ratingTexture.Width * iconHeight / ratingTexture.Height;
            Rectangle ratingRect = new Rectangle(right - ratingWidth, top, ratingWidth, iconHeight);
            Rectangle contentRect = Rectangle.Empty;
            if (contentTexture != null)
            {
                int contentWidth = contentTexture.Width * iconHeight / contentTexture.Height;
                // The content icon sits to the left of the rating icon, separated by gap, so both
                // stay right-aligned against the same edge.
                contentRect = new Rectangle(ratingRect.X - gap - contentWidth, top, contentWidth, iconHeight);
            }
            spriteBatch.Begin(samplerState: SamplerState.LinearClamp);
            if (contentTexture != null)
            {
                spriteBatch.Draw(contentTexture, contentRect, Color.White * alpha);
            }
            spriteBatch.Draw(ratingTexture, ratingRect, Color.White * alpha);
            if (fontSystem != null)
            {
                SpriteFontBase font = fontSystem.GetFont(Math.Max(12, iconHeight / 7));
                int lineY = ratingRect.Bottom + gap * 2;
                // Each line is right-aligned to the icons' right edge and stacked below them. A
                // black copy one pixel down-right at 75% of the current alpha serves as a shadow,
                // and lines step by 1.25× the measured height.
                foreach (string line in new string[] { "이 게임물은 12세 이상 이용할 수 있습니다.", "내용정보: 선정성" })
                {
                    Vector2 size = font.MeasureString(line);
                    Vector2 position = new Vector2(right - size.X, lineY);
                    spriteBatch.DrawString(font, line, position + new Vector2(1f, 1f), Color.Black * (0.75f * alpha));
                    spriteBatch.DrawString(font, line, position, Color.White * alpha);
                    lineY += (int)(size.Y * 1.25f);
                }
            }
            spriteBatch.End();
        }

        // ─── HUD 편집 ────────────────────────────────────────────────
        private static void RegisterLabelKeys()
        {
            // Calls Localize once for each HUD editor label and discards the results, so any
            // effect comes from Localize itself.
            Localize("상태창");
            Localize("채팅창");
            Localize("조이스틱");
            Localize("사진");
            Localize("보이스톡");
            Localize("표정");
            Localize("우클릭");
            Localize("UI 편집");
            Localize("끌어서 옮기세요");
            Localize("저장");
            Localize("취소");
            Localize("초기화");
        }

        private bool HasPositionBackup()
        {
            return regionOffsetBackup != null;
        }

        // 세로/가로 화면별로 따로 저장되는 키
        private static string GetLayoutKey(Viewport viewport, string key)
        {
            // Portrait means strictly taller than wide, so a square viewport counts as landscape.
            // For example, "chat" at 1080×1920 becomes "chat.p".
            return key + (viewport.Height > viewport.Width ? ".p" : ".l");
        }

        private bool HasSavedPosition(Viewport viewport, string key)
        {
            // Always false off mobile, even if an offset is stored, because offsets are applied
            // only on mobile platforms.
            return IsMobilePlatform() && regionOffsets.ContainsKey(GetLayoutKey(viewport, key));
        }

        private (float, float, float, float) OffsetRegion(Viewport viewport, string key, (float, float, float, float) region, bool mirrorX = true)
        {
            // Zero-width regions, non-mobile platforms and keys without a stored offset pass
            // through unchanged and unclamped.
            if (region.Item3 <= 0f || !IsMobilePlatform() || !regionOffsets.TryGetValue(GetLayoutKey(viewport, key), out Vector2 offset))
            {
                return region;
            }
            // When mirrored, X is negated for mirrorable regions. Region (100, 50) with offset
            // (20, −10) lands at (80, 40) mirrored and at (120, 40) otherwise, before clamping.
            float dx = mirrorX && mirrored ? -offset.X : offset.X;
            return ClampRegion(viewport, (region.Item1 + dx, region.Item2 + offset.Y, region.Item3, region.Item4));
        }

        private (float, float, float, float) ClampRegion(Viewport viewport, (float, float, float, float) region)
        {
            bool portrait = viewport.Height > viewport.Width;
            float minX = MaxWithTopMargin(portrait, 4f);
            float maxX = viewport.Width - MaxWithRightMargin(portrait, 4f) - region.Item3;
            float minY = MaxWithBottomMargin(portrait, 4f);
            float maxY = viewport.Height - MaxWithLeftMargin(portrait, 4f) - region.Item4;
            // The upper bound is raised to at least the lower one because Math.Clamp throws when
            // min exceeds max. A region wider than the space left between the margins therefore
            // pins to minX instead of failing.
            return (Math.Clamp(region.Item1, minX, Math.Max(minX, maxX)), Math.Clamp(region.Item2, minY, Math.Max(minY, maxY)), region.Item3, region.Item4);
        }

        private void BeginLayoutEdit()
        {
            // The copy is taken before any drag so that cancelling can restore the exact prior
            // state, including entries the reset button removes.
            regionOffsetBackup = new Dictionary<string, Vector2>(regionOffsets);
            currentMode = InputState.UpperA;
            isPickerOpen = false;
        }

        private void EndLayoutEdit(bool save)
        {
            // On cancel the live dictionary is cleared and refilled from the copy rather than
            // replaced, so the same dictionary instance keeps being used.
            if (!save && regionOffsetBackup != null)
            {
                regionOffsets.Clear();
                foreach (var (key, offset) in regionOffsetBackup)
                {
                    regionOffsets[key] = offset;
                }
            }
            regionOffsetBackup = null;
            if (save)
            {
                // Only saving schedules a settings write. The backup is dropped in both cases, and
                // cancelling restores but writes nothing.
                MarkSettingsDirty(0.35f);
            }
            currentMode = InputState.UpperC;
        }

        private Rectangle GetRegionBounds(Viewport viewport, string key)
        {
            (float, float, float, float) region;
            switch (key)
            {
                case "chat":
                    region = GetLayoutBounds(viewport);
                    break;
                case "photo":
                    region = GetPhotoBounds(viewport);
                    break;
                case "voice":
                    region = GetVoiceBounds(viewport);
                    break;
                case "emote":
                    region = GetEmoteBounds(viewport);
                    break;
                case "rclick":
                    region = GetRightClickBounds(viewport);
                    break;
                case "stick":
                    // A disabled stick yields a zero region, which becomes Rectangle.Empty below
                    // and is skipped by the editor.
                    region = StickEnabled ? GetStickRegion(viewport) : (0f, 0f, 0f, 0f);
                    break;
                case "stats":
                    (int, int, int, int) stats = avoidOverlap ? (statsBounds.X, statsBounds.Y, statsBounds.Width, statsBounds.Height) : (0, 0, 0, 0);
                    region = (stats.Item1, stats.Item2, stats.Item3, stats.Item4);
                    break;
                default:
                    region = (0f, 0f, 0f, 0f);
                    break;
            }
            // Any non-positive width maps to Rectangle.Empty, and float coordinates are truncated
            // toward zero.
            if (!(region.Item3 <= 0f))
            {
                return new Rectangle((int)region.Item1, (int)region.Item2, (int)region.Item3, (int)region.Item4);
            }
            return Rectangle.Empty;
        }

        private (float, float, float, float) GetStickRegion(Viewport viewport)
        {
            var (centerX, centerY, radius) = ComputeStickLayout(viewport);
            // Converts the stick's centre and radius into its bounding square. Centre (200, 600)
            // with radius 80 gives (120, 520, 160, 160).
            return (centerX - radius, centerY - radius, radius * 2f, radius * 2f);
        }

        private void DrawLayoutEditor(Viewport viewport)
        {
            ui.DimScreen(viewport, 70);
            for (int i = 0; i < PanelToggleOptions.Length; i++)
            {
                var (key, label) = PanelToggleOptions[i];
                // Controls with no current bounds, such as a disabled stick or hidden stats, get
                // no frame or handle.
                Rectangle bounds = GetRegionBounds(viewport, key);
                if (bounds.IsEmpty)
                {
                    continue;
                }
                // The frame extends past the control on every side, and circular controls get a
                // corner radius of half the frame width.
                Rectangle frame = new Rectangle(bounds.X - ui.Sc(3f), bounds.Y - ui.Sc(3f), bounds.Width + ui.Sc(6f), bounds.Height + ui.Sc(6f));
                bool round = key == "photo" || key == "voice" || key == "emote" || key == "rclick" || key == "stick";
                Color outline = new Color(110, 190, 255);
                ui.RoundRect(frame, new Color(60, 140, 255, 60), round ? frame.Width / 2 : ui.Sc(10f));
                DrawBorder(frame, outline, Math.Max(1, ui.Sc(2f)));
                ui.DrawTextCentered(Localize(label), new Rectangle(frame.X - ui.Sc(20f), frame.Y - ui.Sc(22f), frame.Width + ui.Sc(40f), ui.Sc(20f)), 13f, Color.White);
                string layoutKey = GetLayoutKey(viewport, key);
                // Stored offsets for mirrorable controls are kept unmirrored. X is negated when
                // read and again when written, so the handle moves in screen direction while the
                // stored value stays in layout direction. Stats are never mirrored, matching
                // UpdateStatsLayout.
                bool flip = key != "stats" && mirrored;
                Vector2 stored = regionOffsets.TryGetValue(layoutKey, out Vector2 saved) ? saved : Vector2.Zero;
                Vector2 offset = new Vector2(flip ? -stored.X : stored.X, stored.Y);
                Vector2 before = offset;
                // 34000 + i gives each option its own drag id. The dictionary is written only when
                // the drag actually moved the offset, so untouched controls gain no entry.
                bool released = ui.DragHandle(34000 + i, frame, ref offset);
                if (offset != before)
                {
                    regionOffsets[layoutKey] = new Vector2(flip ? -offset.X : offset.X, offset.Y);
                }
                if (released)
                {
                    // On release the stored offset is rewritten from where the control really
                    // ended up after clamping.
                    RecordRegionOffset(viewport, key);
                }
            }
            int buttonWidth = ui.Sc(96f);
            int buttonHeight = ui.Sc(44f);
            int spacing = ui.Sc(10f);
            // At scale 1 the three buttons are 96 wide with 10 spacing, so the row is 308 wide and
            // centred horizontally.
            int rowWidth = buttonWidth * 3 + spacing * 2;
            int left = (viewport.Width - rowWidth) / 2;
            int top = viewport.Height / 2 - buttonHeight / 2;
            Rectangle panel = new Rectangle(left - ui.Sc(12f), top - ui.Sc(34f), rowWidth + ui.Sc(24f), buttonHeight + ui.Sc(46f));
            ui.DrawPanel(panel, null);
            ui.DrawTextCentered(Localize("끌어서 옮기세요"), new Rectangle(panel.X, panel.Y + ui.Sc(6f), panel.Width, ui.Sc(22f)), 14f, new Color(200, 214, 230));
            if (ui.Button(new Rectangle(left, top, buttonWidth, buttonHeight), Localize("취소"), 15f))
            {
                EndLayoutEdit(false);
                // Returns at once so the other buttons are not processed after editing has ended.
                return;
            }
            if (ui.Button(new Rectangle(left + buttonWidth + spacing, top, buttonWidth, buttonHeight), Localize("초기화"), 15f))
            {
                // Reset clears only the current orientation's offsets. Keys are collected first
                // because removing from a Dictionary while enumerating it throws.
                string suffix = viewport.Height > viewport.Width ? ".p" : ".l";
                List<string> keys = new List<string>();
                foreach (string key in regionOffsets.Keys)
                {
                    if (key.EndsWith(suffix, StringComparison.Ordinal))
                    {
                        keys.Add(key);
                    }
                }
                foreach (string key in keys)
                {
                    regionOffsets.Remove(key);
                }
            }
            else if (ui.Button(new Rectangle(left + (buttonWidth + spacing) * 2, top, buttonWidth, buttonHeight), Localize("저장"), 15f))
            {
                EndLayoutEdit(true);
            }
        }

        private void RecordRegionOffset(Viewport viewport, string key)
        {
            string layoutKey = GetLayoutKey(viewport, key);
            // Only controls that already have an offset are recomputed, so this never creates
            // entries.
            if (!regionOffsets.ContainsKey(layoutKey))
            {
                return;
            }
            Rectangle current = GetRegionBounds(viewport, key);
            Rectangle original = GetUnoffsetBounds(viewport, key, false);
            if (current.IsEmpty || original.IsEmpty)
            {
                return;
            }
            bool flip = key != "stats" && mirrored;
            float dx = current.X - original.X;
            float dy = current.Y - original.Y;
            // Storing the actual displacement discards any part of the drag that clamping cut off.
            // If a control originally at X 900 was dragged +200 but clamped at 1000, the stored dx
            // becomes 100, and mirrored controls store it negated.
            regionOffsets[layoutKey] = new Vector2(flip ? -dx : dx, dy);
        }

        private Rectangle GetUnoffsetBounds(Viewport viewport, string key, bool withOffset)
        {
            if (withOffset)
            {
                return GetRegionBounds(viewport, key);
            }
            string layoutKey = GetLayoutKey(viewport, key);
            // The entry is removed temporarily so that the region getters compute the un-offset
            // position. The finally block puts the same value back even if a getter throws.
            if (!regionOffsets.Remove(layoutKey, out Vector2 saved))
            {
                return GetRegionBounds(viewport, key);
            }
            try
            {
                if (key == "stats")
                {
                    // statsBounds is a cached value that removing the entry does not recompute, so
                    // the un-offset stats rectangle is rebuilt by subtracting the statsOffset
                    // recorded in UpdateStatsLayout.
                    return new Rectangle(statsBounds.X - (int)statsOffset.X, statsBounds.Y - (int)statsOffset.Y, statsBounds.Width, statsBounds.Height);
                }
                return GetRegionBounds(viewport, key);
            }
            finally
            {
                regionOffsets[layoutKey] = saved;
            }
        }

        private void DrawBorder(Rectangle rect, Color color, int thickness)
        {
            // Four strips drawn inside the rectangle form the border. The corners are covered
            // twice.
            ui.Fill(new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
            ui.Fill(new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
            ui.Fill(new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
            ui.Fill(new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
        }

        private void ParseRegionOffset(string key, string value)
        {
            // The value is split on commas with entries trimmed. At least two parts are needed and
            // extra parts are ignored.
            string[] parts = value.Split(',', StringSplitOptions.TrimEntries);
            // An empty key or an unparsable number leaves the dictionary untouched. Invariant
            // culture means "12.5" parses the same in every locale.
            if (key.Length == 0 || parts.Length < 2
                || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                return;
            }
            // Offsets larger than 16000 in either axis are rejected. A valid duplicate key
            // overwrites the earlier value.
            if (Math.Abs(x) > 16000f || Math.Abs(y) > 16000f)
            {
                return;
            }
            regionOffsets[key] = new Vector2(x, y);
        }

        private string SerializeOffsets()
        {
            if (regionOffsets.Count == 0)
            {
                return "";
            }
            StringBuilder builder = new StringBuilder();
            foreach (var (key, offset) in regionOffsets)
            {
                // Each entry becomes one "hud.<key>=x,y" line with coordinates rounded to whole
                // pixels. MathF.Round rounds halves to even, so (12.6, −3.4) gives
                // "hud.chat.p=13,-3" and 2.5 gives 2.
                builder.Append("hud.").Append(key).Append('=').Append((int)MathF.Round(offset.X)).Append(',').Append((int)MathF.Round(offset.Y)).Append('\n');
            }
            return builder.ToString();
        }

        // ─── HUD ─────────────────────────────────────────────────────
        private void DrawHud(Viewport viewport)
        {
            if (fontSystem == null)
            {
                return;
            }
            // One sprite batch covers most HUD drawing. DrawChatInput may end and restart it
            // internally but always leaves it open for the calls that follow.
            spriteBatch.Begin();
            float scale = uiScaler.GetLayoutScale(viewport) * uiScale;
            // Runs first because it draws the stats panel and refreshes statsBounds and
            // shopButtonBounds, which GetRegionBounds reads for "stats" in the same frame.
            UpdateStatsLayout(scale);
            DrawHud(viewport, scale);
            var (chatX, chatY, chatWidth, chatHeight) = GetLayoutBounds(viewport);
            DrawHoverHint(viewport);
            Color? outline = isPaused ? accentColor : (Color?)null;
            // The radius is half the height, so the chat box draws as a pill. While paused it gets
            // the accent outline and full opacity instead of 0.82.
            DrawBubble((int)chatX, (int)chatY, (int)chatWidth, (int)chatHeight, chatHeight * 0.5f, (int)MathF.Max(1f, scale), outline, isPaused ? 1f : 0.82f);
            DrawChatInput(viewport, chatX, chatY, chatWidth, chatHeight, scale);
            DrawChatToggle(viewport);
            DrawStatusIcon(viewport, scale);
            DrawAlertIcon(viewport, scale);
            Draw2(viewport);
            DrawVirtualStick(viewport);
            spriteBatch.End();
            // Drawn after End, outside this batch.
            DrawMessagePanel(viewport);
        }

        private void DrawChatInput(Viewport viewport, float x, float y, float width, float height, float scale)
        {
            if (fontSystem == null)
            {
                return;
            }
            SpriteFontBase font = fontSystem.GetFont(Math.Max(14, (int)(GetIconSize(viewport) * 0.6f)));
            float textX = x + height * 0.55f;
            // When not paused, only the placeholder hint is drawn and no caret or text is shown.
            if (!isPaused)
            {
                Vector2 hintSize = font.MeasureString("메시지 입력...");
                spriteBatch.DrawString(font, Localize("메시지 입력..."), new Vector2(textX, y + (height - hintSize.Y) / 2f), new Color(255, 255, 255, 150));
                return;
            }
            if (!IsUiEnabled() || forceCaret)
            {
                // IME composition text is spliced in at the caret so that text still being
                // composed shows inline.
                string composition = Clipboard.GetCompositionText();
                int caret;
                if (IsMobilePlatform())
                {
                    int hostCaret = ActiveSession?.GetWindowId() ?? -1;
                    // On mobile the caret comes from ActiveSession's GetWindowId when that is
                    // non-negative, otherwise from the end of the text. Both caret paths clamp so
                    // that Substring never goes out of range.
                    caret = hostCaret >= 0 ? Math.Clamp(hostCaret, 0, inputText.Length) : inputText.Length;
                }
                else
                {
                    caret = Math.Clamp(caretIndex, 0, inputText.Length);
                }
                string before = inputText.Substring(0, caret);
                string after = inputText.Substring(caret);
                string shown = before + composition + after;
                Vector2 textSize = font.MeasureString(shown.Length > 0 ? shown : " ");
                float textY = y + (height - textSize.Y) / 2f;
                float caretX = before.Length + composition.Length > 0 ? font.MeasureString(before + composition).X : 0f;
                float visibleWidth = MathF.Max(1f, width - height * 1.1f);
                // Scrolls just far enough to keep the caret visible. With visibleWidth 300, caretX
                // 350 and scale 1, scroll is 52 and the text shifts 52 px left.
                float scroll = MathF.Max(0f, caretX + scale * 2f - visibleWidth);
                caretOffsetX = scroll;
                float drawX = textX - scroll;
                // The clip box covers only the text area and is intersected with the viewport so
                // it stays within the screen.
                Rectangle clip = Rectangle.Intersect(new Rectangle((int)textX, (int)y, (int)visibleWidth, (int)MathF.Ceiling(height)), new Rectangle(0, 0, viewport.Width, viewport.Height));
                // The batch is restarted with the scissor rasterizer state because scissoring
                // applies per batch. Only the text, selection, caret and underline are clipped.
                spriteBatch.End();
                Rectangle previousScissor = GraphicsDevice.ScissorRectangle;
                spriteBatch.Begin(rasterizerState: scissorState);
                GraphicsDevice.ScissorRectangle = clip;
                // The selection highlight is desktop-only and spans at least 2 px so that a narrow
                // selection stays visible.
                if (!IsMobilePlatform() && HasSelection2())
                {
                    var (selectionStart, selectionEnd) = SelectionRange;
                    float startX = drawX + (selectionStart > 0 ? font.MeasureString(inputText.Substring(0, selectionStart)).X : 0f);
                    float endX = drawX + (selectionEnd > 0 ? font.MeasureString(inputText.Substring(0, selectionEnd)).X : 0f);
                    DrawFilledQuad(startX, textY, MathF.Max(2f, endX - startX), textSize.Y, new Color(70, 120, 200, 120));
                }
                spriteBatch.DrawString(font, shown, new Vector2(drawX, textY), Color.White);
                // The caret is hidden while a selection exists and otherwise blinks, toggling
                // every 0.4 s of elapsedTime.
                if (!HasSelection2() && (int)(elapsedTime * 2.5f) % 2 == 0)
                {
                    DrawFilledQuad(drawX + caretX, textY, MathF.Max(1f, textSize.Y * 0.06f), textSize.Y, Color.White);
                }
                if (composition.Length > 0)
                {
                    float compositionX = before.Length > 0 ? font.MeasureString(before).X : 0f;
                    float compositionWidth = font.MeasureString(composition).X;
                    // A 2 px underline sits one pixel below the text under the composition
                    // segment.
                    DrawFilledQuad(drawX + compositionX, textY + textSize.Y + 1f, compositionWidth, 2f, Color.White);
                }
                spriteBatch.End();
                // Restores the previous scissor and reopens a plain batch, because DrawHud
                // continues drawing and ends the batch itself.
                GraphicsDevice.ScissorRectangle = previousScissor;
                spriteBatch.Begin();
                // When the text is scrolled, a dark box with an ellipsis covers the left edge to
                // show that text is hidden.
                if (scroll > 0.5f)
                {
                    float ellipsisWidth = font.MeasureString("…").X + scale * 6f;
                    DrawFilledQuad(textX - scale * 2f, y + height * 0.18f, ellipsisWidth, height * 0.64f, new Color(0, 0, 0, 150));
                    spriteBatch.DrawString(font, "…", new Vector2(textX + scale, textY), new Color(255, 255, 255, 200));
                }
            }
        }

        private void DrawOverheadText(string text, float worldX, float worldY, Matrix transform, float scale)
        {
            if (fontSystem == null)
            {
                return;
            }
            Vector2 screen = Vector2.Transform(new Vector2(worldX, worldY), transform);
            SpriteFontBase font = fontSystem.GetFont(Math.Max(13, (int)(14f * scale)));
            Vector2 size = font.MeasureString(text);
            // The label is centred horizontally on the transformed point and sits 4×scale above
            // it, with a one-pixel shadow drawn first.
            Vector2 position = new Vector2(screen.X - size.X / 2f, screen.Y - size.Y - 4f * scale);
            spriteBatch.DrawString(font, text, new Vector2(position.X + 1f, position.Y + 1f), new Color(0, 0, 0, 200));
            spriteBatch.DrawString(font, text, position, Color.White);
        }

        // ─── 상태창 (HP/EXP/BN/다이아) ────────────────────────────────

        private static int ScaleByAmount(int value, ref FloatState scale)
        {
            // Never returns less than 1, so a thin border or gap cannot vanish. Value 2 at scale
            // 0.4 gives 0.8, which truncates to 0 and is raised to 1.
            return Math.Max(1, (int)(value * scale.Amount));
        }

        private void UpdateStatsLayout(float scale)
        {
            FloatState scaleState;
            scaleState.Amount = scale;
            // Resetting first leaves barsBottom at 0 whenever the stats panel is hidden or no font
            // is loaded.
            barsBottom = 0;
            if (!avoidOverlap || fontSystem == null)
            {
                return;
            }
            Viewport viewport = GraphicsDevice.Viewport;
            bool portrait = viewport.Height > viewport.Width;
            // The origin is at least 12 scaled pixels in, or 4 past the safe-area values if those
            // are larger.
            int x = Math.Max(ScaleByAmount(12, ref scaleState), (int)GetSafeTop(portrait) + ScaleByAmount(4, ref scaleState));
            int y = Math.Max(ScaleByAmount(12, ref scaleState), (int)GetSafeBottom(portrait) + ScaleByAmount(4, ref scaleState));
            int width = ScaleByAmount(210, ref scaleState);
            int paddingX = ScaleByAmount(8, ref scaleState);
            int paddingY = ScaleByAmount(7, ref scaleState);
            int barHeight = ScaleByAmount(23, ref scaleState);
            int barGap = ScaleByAmount(2, ref scaleState);
            int frameHeight = paddingY * 2 + barHeight * 2 + barGap;
            // At scale 1 the frame is 7·2 + 23·2 + 2 = 62 high, and with the 4 px gap and 28 px
            // gauge row the total height is 94.
            int totalHeight = frameHeight + ScaleByAmount(4, ref scaleState) + ScaleByAmount(28, ref scaleState);
            int baseX = x;
            int baseY = y;
            if (IsMobilePlatform())
            {
                // The stats panel takes its offset unmirrored (mirrorX false) and clamped. The
                // displacement is kept in statsOffset so that GetUnoffsetBounds can recover the
                // base position.
                var region = OffsetRegion(viewport, "stats", ((float)x, (float)y, (float)width, (float)totalHeight), false);
                x = (int)region.Item1;
                y = (int)region.Item2;
            }
            statsOffset = new Vector2(x - baseX, y - baseY);
            statsBounds = new Rectangle(x, y, width, totalHeight);
            DrawPanelFrame(x, y, width, frameHeight, ScaleByAmount(12, ref scaleState), ScaleByAmount(1, ref scaleState));
            int barX = x + paddingX;
            int barWidth = width - paddingX * 2;
            int barY = y + paddingY;
            DrawExperienceBar(barX, barY, barWidth, barHeight, hpCurrent, hpMax, "HP", new Color(166, 32, 44), new Color(244, 70, 78), hpDisplay, hpTrail);
            barY += barHeight + barGap;
            DrawExperienceBar(barX, barY, barWidth, barHeight, expCurrent, expMax, "EXP", new Color(8, 108, 168), new Color(28, 204, 234), expDisplay, expTrail);
            int gaugeY = y + frameHeight + ScaleByAmount(4, ref scaleState);
            int gaugeHeight = ScaleByAmount(28, ref scaleState);
            int gaugeX = x;
            // The BN gauge is sized to its label and value but never wider than the panel. It
            // shows bnCap unless bnCap is negative, in which case it shows Balance.
            int balanceWidth = Math.Min(width, MeasureLabelWidth(gaugeHeight, Balance, "BN"));
            DrawGauge(gaugeX, gaugeY, balanceWidth, gaugeHeight, bnCap < 0L ? Balance : bnCap, "BN", null, null);
            // Cleared every frame so that a hidden diamond gauge leaves no stale hit area.
            shopButtonBounds = Rectangle.Empty;
            if (avoidOverlap && diamondBalance > 0L)
            {
                int diamondX = gaugeX + balanceWidth + ScaleByAmount(6, ref scaleState);
                int diamondWidth = MeasureLabelWidth(gaugeHeight, diamondBalance, "다이아");
                // The diamond gauge appears only for a positive balance and only if it ends within
                // 64 scaled pixels past the panel's right edge. Otherwise it is skipped for the
                // frame.
                if (diamondX + diamondWidth <= x + width + ScaleByAmount(64, ref scaleState))
                {
                    DrawGauge(diamondX, gaugeY, diamondWidth, gaugeHeight, diamondBalance, "다이아", new Color(150, 220, 255), new Color(40, 130, 190));
                    shopButtonBounds = new Rectangle(diamondX, gaugeY, diamondWidth, gaugeHeight);
                }
            }
            // Marks the vertical end of the stats block, 4 scaled pixels below the gauge row.
            barsBottom = gaugeY + gaugeHeight + ScaleByAmount(4, ref scaleState);
        }

        private void DrawPanelFrame(int x, int y, int width, int height, int radius, int border)
        {
            // The border is forced to at least 1. The first layer is offset one border right and
            // two borders down, then a gradient panel is drawn, then an inner panel inset by the
            // border with its radius reduced to match, never below 1.
            border = Math.Max(1, border);
            DrawNinePatchPanel(x + border, y + border * 2, width, height, radius, UiRenderer.Premul(0, 0, 0, 62));
            DrawGradientPanel(x, y, width, height, radius, UiRenderer.Premul(180, 218, 228, 78), UiRenderer.Premul(22, 54, 70, 58), 4);
            DrawShadowedPanel(x + border, y + border, width - border * 2, height - border * 2, MathF.Max(1f, radius - border), UiRenderer.Premul(18, 31, 39, 166), UiRenderer.Premul(2, 9, 16, 224), new Color(24, 156, 202), 42, 5);
        }
    }
}

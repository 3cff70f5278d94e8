/*
 * Draws the bottom-of-screen notifications, the chat panel with its scrollable and selectable log,
 * and the top menu bar with its buttons, tooltip, currency and stat bars. It also holds the small
 * entry points that check local state, show a localized notice on bad input and otherwise forward
 * a request to Listener, doing nothing when Listener is null. DrawChatLog wraps messages into
 * chatLines, and RebuildChatText maps each wrapped line to an offset in one joined chatText
 * string. GetCharIndexAt and DrawSelectionHighlight read those offsets and the geometry
 * DrawChatLog stores each frame, so all three must stay in step. UpdateHud sets menuOpen and
 * passes each slot name to AnimateSlot, while DrawMenuBar reads the per-name hoverAmounts and
 * focusAmounts through GetIconBounds.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using b;
using System.Collections.Generic;
using System;
using FontStashSharp;

namespace Client
{
    public partial class MainGame : Game
    {
        /// <summary>
        /// Issues no Begin or End, so the caller must already have spriteBatch begun. Item3 of each
        /// entry is compared with elapsedSeconds as its start time: it fades in over 0.3 s and,
        /// after 14.7 s, fades out over 0.3 s while sliding down. Entries stack upward from the
        /// bottom-left with the last one in the list lowest. Entries are not removed by age here,
        /// so from 15 s on they are drawn with alpha 0.
        /// </summary>
        private void DrawNotifications(int screenHeight, int screenWidth, float scale) {
            // Entries are pruned before layout, so stack positions are counted only over the
            // entries that remain.
            notifications.RemoveAll(IsLastWorld);
            if (notifications.Count == 0) return;
            // Prefers fallbackFontSystem and draws nothing if neither font system is loaded.
            FontSystem canvasFont = fallbackFontSystem ?? fontSystem;
            if (canvasFont == null) return;
            // Pixel size is 13·scale rounded, never below 10; at scale 2 this is 26, and at scale
            // 0.5 the value 6.5 rounds to 6 and is raised to 10.
            SpriteFontBase smallFont = canvasFont.GetFont(Math.Max(10, (int)MathF.Round(13f * scale)));
            float lineH = 22f * scale;
            float padX = 8f * scale;
            float margin = 12f * scale;
            float bottomY = screenHeight - 14f * scale;
            // The widest allowed box is the screen width less both margins, but never below
            // 60·scale, so very narrow screens still get a minimal box.
            float maxW = Math.Max(60f * scale, screenWidth - margin * 2f);
            for (int k = 0; k < notifications.Count; k++) {
                var o = notifications[k];
                float age = elapsedSeconds - o.Item3;
                float alpha = 1f;
                float slide = 0f;
                // Fade-in is linear: at age 0.15 s alpha is 0.5.
                if (age < 0.3f) alpha = age / 0.3f;
                else if (age > 14.7f) {
                    // At age 14.85 s, t is 0.5, which gives alpha 0.5 and a downward shift of
                    // 12·scale; t is capped at 1.
                    float t = Math.Min(1f, (age - 14.7f) / 0.3f);
                    alpha = 1f - t;
                    slide = t * 24f * scale;
                }
                // The last entry gets stackIndex 0 and sits lowest; each earlier entry moves up
                // one row.
                int stackIndex = notifications.Count - 1 - k;
                // y is the top of the box; at scale 1 with stackIndex 1 it is screenHeight − 14 −
                // 25 − 22 = screenHeight − 61.
                float y = bottomY - stackIndex * (lineH + 3f * scale) - lineH + slide;
                string txt = o.Item1;
                // PC에서 잘리지 않도록 한 줄 폭을 넘으면 축약한다.
                float tw = smallFont.MeasureString(txt).X;
                if (tw + padX * 2f > maxW) {
                    // After truncating, the text is measured again so the box width follows the
                    // shortened text that is actually drawn.
                    txt = ui.TruncateToWidth(txt, maxW - padX * 2f, 13f);
                    tw = smallFont.MeasureString(txt).X;
                }
                // The box is left-aligned at the margin and is never narrower than 60·scale, even
                // for short text.
                var box = new Rectangle((int)margin, (int)y, (int)Math.Max(60f * scale, tw + padX * 2f), (int)lineH);
                // The backing is black at 60% opacity, scaled by the same fade alpha as the text.
                ui.FillRoundedRectangle(box, new Color(0, 0, 0) * (0.6f * alpha), (int)(8f * scale));
                // Centres the font's line height inside the row, and the draw position is rounded
                // to whole pixels.
                float ty = y + (lineH - smallFont.LineHeight) / 2f;
                spriteBatch.DrawString(smallFont, txt, new Vector2(MathF.Round(box.X + padX), MathF.Round(ty)), o.Item2 * alpha);
            }
        }
        /// <summary>
        /// Fills the chat panel and input strip, draws the dividers, the "&gt;" prompt and the
        /// input text in one batch, and then ends that batch before DrawChatLog. That order is
        /// needed because DrawChatLog begins its own batches, one with a scissor state, and a
        /// SpriteBatch cannot be begun twice.
        /// </summary>
        private void DrawPanelFrame(Viewport viewport, PanelLayout layout, float scale) {
                // The divider is at least 2 px thick, so DrawDivider always has room for both of
                // its bands.
                int thickness = Math.Max(2, (int)(2f * scale));
                spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null);
                spriteBatch.Draw(pixelTexture, layout.ChatPanel(), darkForest);
                DrawDivider(layout.ChatPanel().X, layout.ChatPanel().Y, layout.ChatPanel().Width, thickness);
                spriteBatch.Draw(pixelTexture, layout.ChatInput(), forest);
                // This divider sits thickness pixels above the input's top edge, inside the panel
                // area just over the input strip.
                DrawDivider(layout.ChatInput().X, layout.ChatInput().Y - thickness, layout.ChatInput().Width, thickness);
                // While isPendingClose is set, a thin mint line, at least 1 px tall and at 70%
                // opacity, runs along the top of the input.
                if (isPendingClose) spriteBatch.Draw(pixelTexture, new Rectangle(layout.ChatInput().X, layout.ChatInput().Y, layout.ChatInput().Width, Math.Max(1, (int)(1.5f * scale))), mint * 0.7f);
                SpriteFontBase smallFont = (fallbackFontSystem ?? fontSystem).GetFont(Math.Max(12, (int)(15f * scale)));
                Vector2 promptSize = smallFont.MeasureString(">");
                // The prompt is inset 8·scale from the left and centred vertically by its measured
                // height.
                spriteBatch.DrawString(smallFont, ">", new Vector2(layout.ChatInput().X + 8f * scale, layout.ChatInput().Y + (layout.ChatInput().Height - promptSize.Y) / 2f), mint);
                DrawChatInput(viewport, layout.ChatInput().X, layout.ChatInput().Y, layout.ChatInput().Width, layout.ChatInput().Height, scale);
                spriteBatch.End();
                DrawChatLog(viewport, layout.ChatLog(), scale);
            }
        /// <summary>
        /// Splits the given height into a black upper band and a white band at alpha 13 below it. A
        /// height of 3 gives bands of 1 and 2 px. A height of 1 gives a 1 px black band and a
        /// zero-height light band.
        /// </summary>
        private void DrawDivider(int x, int y, int width, int height) {
            int half = Math.Max(1, height / 2);
            spriteBatch.Draw(pixelTexture, new Rectangle(x, y, width, half), Color.Black);
            spriteBatch.Draw(pixelTexture, new Rectangle(x, y + half, width, height - half), UiRenderer.Rgba(255, 255, 255, 13));
        }
        /// <summary>
        /// Draws the wrapped log bottom-up, where scrollOffset is how far the view is scrolled up
        /// from the newest line. It rewraps only when the log version changes while no selection
        /// exists, or when width or row height changes. It stores its geometry and font in fields
        /// for GetCharIndexAt, and draws a scrollbar when the content overflows.
        /// </summary>
        private void DrawChatLog(Viewport viewport, Rectangle bounds, float scale) {
                if (fontSystem == null) return;
                SpriteFontBase font = fontSystem.GetFont(GetScaledSize(Math.Max(12, (int)(16f * scale))));
                // Row height is the measured height of one Hangul syllable plus 3 px; it is also
                // published through lineHeight.
                float rowHeight = font.MeasureString("가").Y + 3f;
                lineHeight = rowHeight;
                float pad = 10f * scale, barWidth = 6f * scale, gap = 4f * scale;
                // Text width leaves out both paddings, the scrollbar and the gap; a 300 px panel
                // at scale 1 leaves 300 − 20 − 6 − 4 = 270.
                float textWidth = bounds.Width - pad * 2f - barWidth - gap;
                float left = bounds.X + pad, top = bounds.Y + pad;
                float bottom = bounds.Bottom - pad, viewHeight = Math.Max(1f, bottom - top);
                // Compares against last frame's stored width and row height with a 0.5 px
                // tolerance, so float jitter does not trigger a rewrap.
                bool layoutChanged = Math.Abs(textWidth - lastPanelWidth) > 0.5f || Math.Abs(rowHeight - measuredLineHeight) > 0.5f;
                // Selection offsets refer to the old wrapping, so they are dropped whenever the
                // layout changes.
                if (layoutChanged) ClearSelection();
                // Reads as (no selection, not selecting, version changed) OR layoutChanged. New
                // messages are held back while the user selects text, which keeps lineOffsets
                // valid for that selection; they appear once it is cleared.
                if (!HasSelection() && !isSelecting && !(messageLog.GetVersion() == lastSourceVersion) || layoutChanged) {
                    int oldCount = chatLines.Count;
                    RebuildLines(font, textWidth);
                    // When scrolled up, new lines would shift the view, so their height is added
                    // to both offsets to keep the same lines on screen. For example, 2 new lines
                    // at 20 px add 40. At offset 0 the view stays pinned to the newest line.
                    if (scrollOffset > 0f && chatLines.Count > oldCount) {
                        float added = (chatLines.Count - oldCount) * rowHeight;
                        scrollOffset += added;
                        targetScrollOffset += added;
                    }
                    // RebuildChatText must run after RebuildLines because it maps the fresh
                    // chatLines onto offsets in the joined text.
                    lastSourceVersion = messageLog.GetVersion(); lastPanelWidth = textWidth; RebuildChatText();
                }
                chatLogBounds = bounds; chatTextLeft = left; chatTextTop = top; chatTextBottom = bottom; measuredLineHeight = rowHeight; chatFont = font;
                int lineCount = chatLines.Count;
                if (lineCount == 0) return;
                // Scrolling stops when the oldest line reaches the top: 30 rows of 20 px in a 400
                // px view give a maxScroll of 200.
                float maxScroll = Math.Max(0f, lineCount * rowHeight - viewHeight);
                targetScrollOffset = MathHelper.Clamp(targetScrollOffset, 0f, maxScroll);
                // Each call closes 30% of the remaining gap, and the offset snaps to the target
                // once within 0.5 px, so the easing always ends exactly on the target.
                scrollOffset += (targetScrollOffset - scrollOffset) * 0.3f;
                if (Math.Abs(targetScrollOffset - scrollOffset) < 0.5f) scrollOffset = targetScrollOffset;
                scrollOffset = MathHelper.Clamp(scrollOffset, 0f, maxScroll);
                Rectangle clip = Rectangle.Intersect(new Rectangle(bounds.X, (int)top, bounds.Width, (int)(viewHeight + 1f)), new Rectangle(0, 0, viewport.Width, viewport.Height)); // 뷰포트 밖 좌표로 scissor를 만들면 SpriteBatch가 죽어 넘기지 않는다.
                if (clip.Width <= 0 || clip.Height <= 0) return;
                // The previous scissor rectangle is saved and restored after End so later drawing
                // is not clipped to the log.
                Rectangle previousClip = base.GraphicsDevice.ScissorRectangle;
                // With Deferred sorting, sprites are submitted at End, so the scissor rectangle
                // set just after Begin is the one applied to these lines.
                spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, scissorState, null);
                base.GraphicsDevice.ScissorRectangle = clip;
                // baseY is the bottom of the newest line, pushed below the view by scrollOffset
                // when scrolled up.
                float baseY = bottom + scrollOffset;
                // Walks from newest to oldest. Lines still below the view are skipped, and the
                // loop stops at the first line above the top because every older line lies higher.
                for (int i = lineCount - 1; i >= 0; i--) {
                    float lineBottom = baseY - ((lineCount - 1 - i) * rowHeight), lineTop = lineBottom - rowHeight;
                    if (lineTop >= bottom) continue;
                    if (lineBottom <= top) break;
                    System.ValueTuple<string, Color, bool, int> line = chatLines[i];
                    string text = line.Item1; Color color = line.Item2; bool continued = line.Item3;
                    // Continuation lines are indented by a fixed 14 px, not scaled; GetCharIndexAt
                    // subtracts the same 14 when hit-testing.
                    float x = left + (continued ? 14f : 0f);
                    DrawSelectionHighlight(font, i, text, x, lineTop, rowHeight);
                    DrawTextWithOutline(font, text, new Vector2(x, lineTop), color, 1f, 0f);
                }
                spriteBatch.End();
                base.GraphicsDevice.ScissorRectangle = previousClip;
                // The scrollbar uses its own unclipped batch and is drawn only when the content is
                // taller than the view.
                if (maxScroll > 0f) {
                    spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null);
                    float barX = bounds.Right - pad - barWidth;
                    Rectangle track = new Rectangle((int)barX, (int)top, (int)barWidth, (int)viewHeight);
                    ui.FillRoundedRectangle(track, new Color(0, 0, 0, 70), (int)(barWidth / 2f));
                    // Thumb height is view² / content height, at least twice the bar width; a 400
                    // px view over 800 px of content gives 200.
                    float thumbHeight = Math.Max(barWidth * 2f, viewHeight * viewHeight / (lineCount * rowHeight));
                    float ratio = scrollOffset / maxScroll;
                    // A ratio of 0, the newest lines, puts the thumb at the bottom of the track,
                    // and a ratio of 1 puts it at the top.
                    float thumbY = bottom - thumbHeight - ratio * (viewHeight - thumbHeight);
                    ui.FillRoundedRectangle(new Rectangle((int)barX, (int)thumbY, (int)barWidth, (int)thumbHeight), UiRenderer.Rgba(74, 122, 78, 200), (int)(barWidth / 2f));
                    spriteBatch.End();
                }
            }
        /// <summary>
        /// A start of −1 means no selection, and equal ends are only a caret, so neither case
        /// counts as a selection.
        /// </summary>
        private bool HasSelection() {
            return selectionStart >= 0 && selectionStart != selectionEnd;
        }
        private void ClearSelection() {
            isSelecting = false;
            selectionStart = selectionEnd = -1;
        }
        /// <summary>
        /// Joins every log message as "Sender: Text" or plain Text, separated by NewLine, into
        /// chatText. It records in lineOffsets the start of each wrapped line within that string.
        /// It assumes chatLines lists each message's wrapped parts in log order, with Item3 marking
        /// continuations. For example, "A: hello world" wrapped as "A: hello " and "world" yields
        /// start+0 and start+9.
        /// </summary>
        private void RebuildChatText() {
            lineOffsets.Clear();
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            int lineIndex = 0;
            foreach (ChatHistory.ChatLine message in messageLog.GetLines()) {
                if (builder.Length > 0) builder.Append(Environment.NewLine);
                // An empty sender produces no "Sender: " prefix.
                string full = message.Sender.Length > 0 ? message.Sender + ": " + message.Text : message.Text;
                int start = builder.Length;
                int searchFrom = 0;
                builder.Append(full);
                // Takes the message's first wrapped line, then each following continuation line,
                // and stops before the next line whose Item3 is false.
                while (lineIndex < chatLines.Count) {
                    string part = chatLines[lineIndex].Item1;
                    int found = full.IndexOf(part, searchFrom, StringComparison.Ordinal);
                    // If a wrapped part is not found verbatim in the message, the current search
                    // position is used as its offset instead.
                    if (found < 0) found = searchFrom;
                    lineOffsets.Add(start + found);
                    // Searching resumes after the matched part, capped at the message length, so a
                    // repeated word maps to its next occurrence rather than the first.
                    searchFrom = Math.Min(full.Length, found + part.Length);
                    lineIndex++;
                    if (lineIndex >= chatLines.Count || !chatLines[lineIndex].Item3) break; // 이어지는 줄은 앞 줄과 같은 논리 줄이다.
                }
            }
            // Selection indices and GetCharIndexAt results index into this string.
            chatText = builder.ToString();
        }
        /// <summary>
        /// Turns a screen point into an offset in chatText using the geometry stored by
        /// DrawChatLog. It returns 0 when there is no font, no lines, or when offsets and lines are
        /// out of step. Points above or below the text clamp to the first or last line.
        /// </summary>
        private int GetCharIndexAt(Vector2 point) {
            if (chatFont == null || chatLines.Count == 0 || lineOffsets.Count != chatLines.Count) return 0;
            // This is the top of the oldest line: the view bottom plus the scroll offset, less the
            // total height of all rows.
            float firstTop = chatTextBottom + scrollOffset - chatLines.Count * measuredLineHeight;
            int row = Math.Clamp((int)MathF.Floor((point.Y - firstTop) / measuredLineHeight), 0, chatLines.Count - 1);
            System.ValueTuple<string, Color, bool, int> line = chatLines[row];
            string text = line.Item1; bool continued = line.Item3;
            float localX = point.X - chatTextLeft - (continued ? 14f : 0f);
            int charIndex = 0; float prevWidth = 0f;
            // Walks text elements rather than chars, so surrogate pairs and combining sequences
            // are never split.
            var elements = System.Globalization.StringInfo.GetTextElementEnumerator(text);
            while (elements.MoveNext()) {
                int end = elements.ElementIndex + elements.GetTextElement().Length;
                // Each step measures the whole prefix, so the cost grows with the square of the
                // line length.
                float width = chatFont.MeasureString(text.Substring(0, end)).X;
                // Picks the boundary nearest the pointer by testing against the midpoint of each
                // element's extent. For "ab" with prefix widths 8 and 16, x = 5 passes midpoint 4
                // and stops before midpoint 12, which returns 1.
                if (localX < (prevWidth + width) * 0.5f) break;
                charIndex = end; prevWidth = width;
            }
            // Adds the line's start offset and caps the result at the length of chatText.
            return Math.Min(chatText.Length, lineOffsets[row] + charIndex);
        }
        /// <summary>
        /// Orders the selection ends and converts them to this line's local range by subtracting
        /// its offset, clamped to the line text. A selection spanning several lines therefore
        /// highlights the covered part of each. NewLine separators fall outside every line and are
        /// never highlighted.
        /// </summary>
        private void DrawSelectionHighlight(SpriteFontBase font, int lineIndex, string text, float x, float y, float height) {
            if (!HasSelection() || lineIndex >= lineOffsets.Count) return;
            var selStart = Math.Min(selectionStart, selectionEnd); var selEnd = Math.Max(selectionStart, selectionEnd);
            int lineStart = lineOffsets[lineIndex];
            // With lineStart 50, a selection of 45..53 and a 10-char line, from is 0 and to is 3.
            int from = Math.Clamp(selStart - lineStart, 0, text.Length), to = Math.Clamp(selEnd - lineStart, 0, text.Length);
            if (to <= from) return;
            float fromX = font.MeasureString(text.Substring(0, from)).X;
            float toX = font.MeasureString(text.Substring(0, to)).X;
            // The highlight is at least 1 px wide and its height is rounded up so adjacent rows
            // meet.
            spriteBatch.Draw(pixelTexture, new Rectangle((int)(x + fromX), (int)y, Math.Max(1, (int)MathF.Ceiling(toX - fromX)), (int)MathF.Ceiling(height)), new Color(70, 145, 110) * 0.65f);
        }
        private float GetUiScale(Viewport viewport) {
            return scaler.GetScale(viewport) * uiScale;
        }
        /// <summary>
        /// Works in unscaled units: height/scale − 146, clamped to 80..480. A 720 px view at scale
        /// 1 gives 574, which clamps to 480; a 300 px view gives 154.
        /// </summary>
        private float GetChatHeight(Viewport viewport, float scale) {
            return Math.Max(80f, Math.Min(480f, viewport.Height / scale - 46f - 100f));
        }
        /// <summary>
        /// Decides menuOpen from the pointer and runs AnimateSlot for every menu slot and the five
        /// fixed buttons with one shared context. needsRedraw is reset to false before the slots
        /// run.
        /// </summary>
        private void UpdateHud(PanelLayout layout, float scale, float deltaTime) {
            AnimationContext context = default;
            context.Owner = this;
            context.X5 = scale;
            needsRedraw = false;
            MainGame game = this;
            // Hover applies only off mobile, while the window is active, not during a bar resize,
            // with no active touches, and with the pointer inside the bar.
            bool hovering = !IsMobilePlatform() && IsActive && !isResizingBar && TouchPanel.GetState().Count == 0 && UiRenderer.Contains(layout.Bar(), pointerPosition);
            bool open;
            if (hovering) {
                // The top 8·scale strip of the bar is excluded; DrawMenuBar highlights that same
                // strip as the resize edge.
                open = (pointerPosition.Y >= layout.Bar().Y + 8f * context.X5);
            }
            else {
                open = false;
            }
            game.menuOpen = open;
            // Assigns 1 − e^(−18·dt) with dt clamped to 0..0.1 s; at 60 fps this is about 0.26,
            // and a long stall cannot exceed about 0.83.
            context.Y5 = 1f - MathF.Exp(-18f * Math.Clamp(deltaTime, 0f, 0.1f));
            // Slot names must match those used by DrawMenuBar, because hoverAmounts and
            // focusAmounts are keyed by name.
            foreach (ValueTuple<ChoiceEntry, Rectangle> entry in this.BuildMenuItems(layout, context.X5)) {
                ChoiceEntry item = entry.Item1;
                Rectangle bounds = entry.Item2;
                this.AnimateSlot(item.Name, bounds, ref context);
            }
            this.AnimateSlot("voice", layout.Voice(), ref context);
            this.AnimateSlot("photo", layout.Photo(), ref context);
            this.AnimateSlot("emote", layout.Emote(), ref context);
            this.AnimateSlot("settings", chatToggleBounds, ref context);
            this.AnimateSlot("web", panelButtonBounds, ref context);
        }
        /// <summary>
        /// Scales the slot by 1 + 0.24·hover − 0.08·focus around its centre and lifts it by
        /// (4·hover − 2·focus)·scale. A name missing from either dictionary reads as 0. A 40 px
        /// slot at full hover becomes 49.6, which rounds to 50, and rises 4·scale.
        /// </summary>
        private Rectangle GetIconBounds(string name, Rectangle bounds, float scale) {
            float hover;
            this.hoverAmounts.TryGetValue(name, out hover);
            float focus;
            this.focusAmounts.TryGetValue(name, out focus);
            float growth = 1f + 0.24f * hover - 0.08f * focus;
            int width = (int)MathF.Round(bounds.Width * growth);
            int height = (int)MathF.Round(bounds.Height * growth);
            float lift = (4f * hover - 2f * focus) * scale;
            return new Rectangle(bounds.Center.X - width / 2, bounds.Y - (height - bounds.Height) / 2 - (int)MathF.Round(lift), width, height);
        }
        /// <summary>
        /// Without fonts it falls back to 120·scale. Otherwise it uses the currency width capped at
        /// 220·scale, plus a 6·scale gap and the diamond width when the diamond balance is
        /// positive, matching the right-side layout in DrawMenuBar.
        /// </summary>
        private int GetMenuWidth(float scale) {
            int height = (int)(28f * scale);
            if (fontSystem == null) return (int)(120f * scale);
            int width = Math.Min((int)(220f * scale), this.MeasureCurrency(height, this.balance, "BN"));
            if (this.diamondBalance > 0L)
            {
                width += (int)(6f * scale) + this.MeasureCurrency(height, this.diamondBalance, this.Localize("다이아"));
            }
            return width;
        }
        /// <summary>
        /// Fills and returns the shared menuItemBuffer, so the next call overwrites the list and
        /// callers must not keep it. GroupCPrimary entries and slots CanUseSlot rejects are
        /// skipped. Slots are 40·scale squares laid left to right from 16·scale with 4·scale
        /// spacing; at scale 1, x is 16, 60, 104 and so on.
        /// </summary>
        private List<ValueTuple<ChoiceEntry, Rectangle>> BuildMenuItems(PanelLayout layout, float scale) {
            List<ValueTuple<ChoiceEntry, Rectangle>> items = this.menuItemBuffer;
            items.Clear();
            int size = (int)(40f * scale);
            int spacing = (int)(4f * scale);
            // Centres the slots vertically in the bar, then nudges them down by at least 1 px.
            int y = layout.Bar().Y + (layout.Bar().Height - size) / 2 + Math.Max(1, (int)(2f * scale));
            int x = (int)(16f * scale);
            foreach (ChoiceEntry item in this.layoutItems)
            {
                if (item.Choice != ScreenState.GroupCPrimary && this.CanUseSlot(item))
                {
                    items.Add(new ValueTuple<ChoiceEntry, Rectangle>(item, new Rectangle(x, y, size, size)));
                    x += size + spacing;
                }
            }
            return items;
        }
        /// <summary>
        /// Draws into the caller's open batch in a fixed order: background, top glow, buttons,
        /// expression menu, currency and stat bars, then the tooltip last so it sits on top. When
        /// several buttons report hover, the last one checked supplies the tooltip.
        /// </summary>
        private void DrawMenuBar(Viewport viewport, PanelLayout layout, float scale) {
            this.EnsureTextures2();
            Rectangle bar = layout.Bar();
            this.spriteBatch.Draw(this.barGradientTexture, bar, Color.White);
            int edge = Math.Max(2, (int)(3f * scale));
            this.spriteBatch.Draw(this.edgeGlowTexture, new Rectangle(bar.X, bar.Y, bar.Width, edge), Color.White);
            // A second glow band directly below the first at 38% opacity softens the edge.
            this.spriteBatch.Draw(this.edgeGlowTexture, new Rectangle(bar.X, bar.Y + edge, bar.Width, edge), Color.White * 0.38f);
            // The edge glow brightens while the pointer is over the top 8·scale resize strip or a
            // resize is in progress.
            if (UiRenderer.Contains(new Rectangle(bar.X, bar.Y, bar.Width, (int)(8f * scale)), this.pointerPosition) || this.isResizingBar)
            {
                this.spriteBatch.Draw(this.edgeGlowTexture, new Rectangle(bar.X, bar.Y, bar.Width, edge), Color.White * 0.6f);
            }
            string tooltip = null;
            Rectangle tooltipAnchor = Rectangle.Empty;
            foreach (ValueTuple<ChoiceEntry, Rectangle> entry in this.BuildMenuItems(layout, scale))
            {
                ChoiceEntry item = entry.Item1;
                Rectangle itemBounds = entry.Item2;
                bool selected = this.screen == item.Choice;
                // ReadTabFlag may override the selected state through the ref argument.
                this.ReadTabFlag(item.Choice, ref selected);
                bool hovered;
                this.DrawMenuButton(item.Name, itemBounds, selected, scale, out hovered);
                // The unread badge appears only on the "note" slot and only while the unread count
                // is positive.
                if (item.Name == "note" && this.unreadCount > 0)
                {
                    this.DrawUnreadBadge(this.GetIconBounds(item.Name, itemBounds, scale), 1f, false);
                }
                if (hovered)
                {
                    tooltip = this.Localize(item.Description);
                    tooltipAnchor = this.GetIconBounds(item.Name, itemBounds, scale);
                }
            }
            // The voice and photo buttons are drawn only when their layout rectangles have width.
            if (layout.Voice().Width > 0)
            {
                bool voiceOn = this.Settings != null && this.Settings.IsVoiceEnabled();
                bool voiceHovered;
                this.DrawMenuButton("voice", layout.Voice(), voiceOn, scale, out voiceHovered);
                Rectangle voiceBounds = this.GetIconBounds("voice", layout.Voice(), scale);
                // When voice is on but audio is disabled, a diagonal line from lower-left to
                // upper-right, inset 25% on each side, strikes through the icon.
                if (voiceOn && this.isAudioDisabled)
                {
                    ui.DrawLine(new Vector2((float)voiceBounds.X + (float)voiceBounds.Width * 0.25f, (float)voiceBounds.Bottom - (float)voiceBounds.Height * 0.25f), new Vector2((float)voiceBounds.Right - (float)voiceBounds.Width * 0.25f, (float)voiceBounds.Y + (float)voiceBounds.Height * 0.25f), MathF.Max(1.5f, 2f * scale), UiRenderer.AccentColor);
                }
                if (voiceHovered)
                {
                    tooltip = (voiceOn ? this.Localize("보이스톡 끄기") : this.Localize("보이스톡 켜기"));
                    tooltipAnchor = voiceBounds;
                }
            }
            if (layout.Photo().Width > 0)
            {
                bool photoHovered;
                this.DrawMenuButton("photo", layout.Photo(), false, scale, out photoHovered);
                if (photoHovered)
                {
                    tooltip = this.Localize("사진 보내기");
                    tooltipAnchor = this.GetIconBounds("photo", layout.Photo(), scale);
                }
            }
            bool emoteHovered;
            this.DrawMenuButton("emote", layout.Emote(), this.isEmoteWheelOpen, scale, out emoteHovered);
            if (emoteHovered)
            {
                tooltip = this.Localize("표정 (길게 누르면 고르기)");
                tooltipAnchor = this.GetIconBounds("emote", layout.Emote(), scale);
            }
            bool webHovered;
            this.DrawMenuButton("web", this.panelButtonBounds, false, scale, out webHovered);
            if (webHovered)
            {
                tooltip = this.Localize("홈페이지");
                tooltipAnchor = this.GetIconBounds("web", this.panelButtonBounds, scale);
            }
            bool settingsHovered;
            // The settings button shows as selected on the GroupCPrimary screen, the entry
            // BuildMenuItems leaves out.
            this.DrawMenuButton("settings", this.chatToggleBounds, this.screen == ScreenState.GroupCPrimary, scale, out settingsHovered);
            if (settingsHovered)
            {
                tooltip = this.Localize("설정");
                tooltipAnchor = this.GetIconBounds("settings", this.chatToggleBounds, scale);
            }
            this.DrawExpressionMenu(viewport);
            if (this.hasStats)
            {
                int currencyHeight = (int)(28f * scale);
                int currencyWidth = Math.Min((int)(220f * scale), this.MeasureCurrency(currencyHeight, this.balance, "BN"));
                int y = bar.Y + (bar.Height - currencyHeight) / 2 + Math.Max(1, (int)(1f * scale));
                int currencyX = viewport.Width - (int)(14f * scale) - currencyWidth;
                // Shows bnDisplayed, or balance while bnDisplayed is negative.
                this.DrawCurrency(currencyX, y, currencyWidth, currencyHeight, (this.bnDisplayed < 0L) ? this.balance : this.bnDisplayed, "BN", null, null);
                // barsRight tracks the left edge of the currency group less a 12·scale gap, so the
                // stat bars sit just left of whichever currency is drawn last.
                int barsRight = currencyX - (int)(12f * scale);
                if (this.diamondBalance > 0L)
                {
                    int diamondWidth = this.MeasureCurrency(currencyHeight, this.diamondBalance, this.Localize("다이아"));
                    int diamondX = currencyX - (int)(6f * scale) - diamondWidth;
                    this.DrawCurrency(diamondX, y, diamondWidth, currencyHeight, this.diamondBalance, this.Localize("다이아"), new Color?(new Color(150, 220, 255)), new Color?(new Color(40, 130, 190)));
                    this.diamondBounds = new Rectangle(diamondX, y, diamondWidth, currencyHeight);
                    barsRight = diamondX - (int)(12f * scale);
                }
                int statWidth = (int)(150f * scale);
                // The two stacked bars share the bar height less at least 2 px, each taking half.
                int statHeight = (bar.Height - Math.Max(2, (int)(4f * scale))) / 2;
                int statX = barsRight - statWidth;
                int statY = bar.Y + (bar.Height - statHeight * 2) / 2 + Math.Max(1, (int)(1f * scale));
                this.DrawBar(statX, statY, statWidth, statHeight, this.hpValue, this.hpMax, "HP", this.deepRed, this.red, this.hpTarget, this.hpDecay);
                this.DrawBar(statX, statY + statHeight, statWidth, statHeight, this.expValue, this.expMax, "EXP", this.purple, this.pink, this.expTarget, this.expDecay);
            }
            if (tooltip != null)
            {
                SpriteFontBase tooltipFont = (this.fallbackFontSystem ?? this.fontSystem).GetFont(Math.Max(10, (int)(12f * scale)));
                Vector2 textSize = tooltipFont.MeasureString(tooltip);
                int boxWidth = (int)(textSize.X + 14f * scale);
                int boxHeight = (int)(textSize.Y + 8f * scale);
                // Centres the tooltip over its anchor, keeps it 4·scale inside the screen edges,
                // and places it 6·scale above the anchor.
                int boxX = Math.Clamp(tooltipAnchor.X + (tooltipAnchor.Width - boxWidth) / 2, (int)(4f * scale), viewport.Width - boxWidth - (int)(4f * scale));
                Rectangle tooltipBox = new Rectangle(boxX, tooltipAnchor.Y - boxHeight - (int)(6f * scale), boxWidth, boxHeight);
                ui.FillRoundedRectangle(tooltipBox, UiRenderer.Rgba(20, 14, 10, 235), ui.Scaled(6f));
                this.spriteBatch.DrawString(tooltipFont, tooltip, new Vector2((float)tooltipBox.X + 7f * scale, (float)tooltipBox.Y + 4f * scale), UiRenderer.LightColor);
            }
        }
        /// <summary>
        /// Reports hover only while menuOpen, so buttons respond only when UpdateHud has opened the
        /// menu. Selected buttons use the light colour; others blend from idle to hover colour by
        /// the animated hover amount.
        /// </summary>
        private void DrawMenuButton(string name, Rectangle bounds, bool selected, float scale, out bool hovered) {
                hovered = (this.menuOpen && UiRenderer.Contains(bounds, this.pointerPosition));
                float hover;
                this.hoverAmounts.TryGetValue(name, out hover);
                Color color = selected ? UiRenderer.LightColor : Color.Lerp(UiRenderer.IdleIconColor, UiRenderer.HoverIconColor, hover);
                Rectangle iconBounds = this.GetIconBounds(name, bounds, scale);
                ui.DrawIcon(name, iconBounds, color, 0.66f);
        }
        /// <summary>
        /// Creates each texture on first use and again if it has been disposed. The 1×64 bar
        /// texture is a vertical gradient from darkWood to wood. The 256×1 glow texture runs
        /// transparent→accent over the first 20%, accent→light by 50%, back to accent by 80%, then
        /// fades out. Draw stretches both textures to their target rectangles.
        /// </summary>
        private void EnsureTextures2() {
            if (this.barGradientTexture == null || this.barGradientTexture.IsDisposed)
            {
                Color[] gradient = new Color[64];
                for (int i = 0; i < 64; i++)
                {
                    gradient[i] = Color.Lerp(this.darkWood, this.wood, (float)i / 63f);
                }
                this.barGradientTexture = new Texture2D(base.GraphicsDevice, 1, 64);
                this.barGradientTexture.SetData(gradient);
            }
            if (this.edgeGlowTexture == null || this.edgeGlowTexture.IsDisposed)
            {
                Color[] glow = new Color[256];
                Color transparent = Color.Transparent;
                Color edge = UiRenderer.AccentColor;
                Color center = UiRenderer.LightColor;
                for (int j = 0; j < 256; j++)
                {
                    float t = (float)j / 255f;
                    glow[j] = ((t < 0.2f) ? Color.Lerp(transparent, edge, t / 0.2f) : ((t < 0.5f) ? Color.Lerp(edge, center, (t - 0.2f) / 0.3f) : ((t < 0.8f) ? Color.Lerp(center, edge, (t - 0.5f) / 0.3f) : Color.Lerp(edge, transparent, (t - 0.8f) / 0.2f))));
                }
                this.edgeGlowTexture = new Texture2D(base.GraphicsDevice, 256, 1);
                this.edgeGlowTexture.SetData(glow);
            }
        }
        /// <summary>
        /// Selecting the current screen sets it straight to Idle without calling SetViewState. Any
        /// other screen clears hover tracking first and goes through SetViewState. Both paths clear
        /// clickPending and set postClickCooldown to 2.
        /// </summary>
        private void SelectPanel(ScreenState state) {
            if (this.screen == state)
            {
                this.screen = ScreenState.Idle;
            }
            else
            {
                this.hoveredMenuIndex = -1;
                this.hoverTriggered = false;
                this.SetViewState(state, true);
            }
            this.clickPending = false;
            this.postClickCooldown = 2;
        }
        /// <summary>
        /// Its only effect is CloseHousing.
        /// </summary>
        internal void RequestRefresh()
        {
            this.CloseHousing();
        }
        internal void VisitRoom(int roomNumber)
        {
            // Only positive room numbers are sent; zero or negative shows a notice instead.
            if (roomNumber > 0)
            {
                var t = this.Listener;
                if (t == null)
                {
                    return;
                }
                t.RequestVisit(roomNumber);
                return;
            }
            else
            {
                this.ShowNotice(this.Localize("방문할 호수를 입력해주세요."), null);
                return;
            }
        }
        internal void SelectRoomKind(int kind)
        {
            // Rejects kinds outside roomCodes. For valid kinds, remodelStep is stored before the
            // Listener check, so local state changes even when nothing is sent.
            if (kind < 0 || kind >= this.roomCodes.Length)
            {
                this.ShowNotice(this.Localize("방 종류를 먼저 선택해주세요."), null);
                return;
            }
            this.remodelStep = kind;
            var t = this.Listener;
            if (t == null)
            {
                return;
            }
            t.RequestSelectRoomKind(kind);
        }
        internal void RemodelRoom(int kind)
        {
            if (kind < 0 || kind >= this.roomCodes.Length)
            {
                this.ShowNotice(this.Localize("방 종류를 먼저 선택해주세요."), null);
                return;
            }
            // A player who owns a room may remodel only from their home lobby; a player with no
            // room skips this check.
            if (this.hasRoom && !this.isHomeInThisLobby)
            {
                this.ShowNotice(this.Localize("개조는 내 방의 로비에서만 할 수 있어요."), null);
                return;
            }
            this.remodelStep = kind;
            var t = this.Listener;
            if (t == null)
            {
                return;
            }
            t.RequestRemodel(kind);
        }
        internal void MoveInToLobby()
        {
            if (this.isHomeInThisLobby)
            {
                this.ShowNotice(this.Localize("이미 이 로비에 살고 있어요."), null);
                return;
            }
            var t = this.Listener;
            if (t == null)
            {
                return;
            }
            t.RequestMoveIn();
        }
        internal void ClearNameFilter()
        {
            // Does nothing when no owner name is set. Otherwise it closes the awards panel and
            // resets both drag and hover indices to −1.
            if (this.ownerName.Length == 0)
            {
                return;
            }
            this.isAwardsPanelOpen = false;
            this.ownerName = "";
            this.dragAwardIndex = (this.hoveredAwardIndex = -1);
        }
        internal void RefreshIfReady()
        {
            // Only closes the block panel, and only when it is open.
            if (this.blockPanelOpen)
            {
                this.CloseBlockPanel();
            }
        }
        internal void SetFilterTag(string category, bool blocked)
        {
            // Acts only while the block panel is open and only for categories listed in
            // blockCategories. The local set is updated before the request is sent, so it changes
            // even without a Listener.
            if (!this.blockPanelOpen)
            {
                return;
            }
            bool known = false;
            foreach (ValueTuple<string, string> entry in this.blockCategories)
            {
                if (entry.Item1 == category)
                {
                    known = true;
                    break;
                }
            }
            if (!known)
            {
                return;
            }
            if (blocked)
            {
                this.blockedCategories.Add(category);
            }
            else
            {
                this.blockedCategories.Remove(category);
            }
            var t = this.Listener;
            if (t == null)
            {
                return;
            }
            t.RequestSetBlockCategory(category, blocked);
        }
        internal void ResetAndRefresh()
        {
            if (!this.blockPanelOpen)
            {
                return;
            }
            // Closing and then opening the banned-word panel rebuilds it from scratch.
            this.CloseBlockPanel();
            this.OpenBannedWordPanel();
        }
        internal void OpenEntry(string productId)
        {
            // Works only while the popup is open. The first product whose id matches starts a
            // purchase with its Item2 value, and an unknown id does nothing.
            if (!this.isPopupOpen)
            {
                return;
            }
            foreach (ValueTuple<string, int, string> product in this.diaProducts)
            {
                if (product.Item1 == productId)
                {
                    this.StartPurchase(product.Item1, product.Item2);
                    break;
                }
            }
        }
        internal void ApplyCurrent()
        {
            this.OpenUrl(this.GetSiteBaseUrl());
        }
        internal void ClearPending()
        {
            // Closes the popup, clears the status text and sets its expiry to 0.
            this.isPopupOpen = false;
            this.statusMessage = "";
            this.statusExpireAt = 0f;
        }
        internal void RefreshInventory2()
        {
            this.CloseClubPanel();
        }
        internal void CreateClub(string name)
        {
            // Trims first, so input that is only whitespace counts as empty and shows a notice.
            name = name.Trim();
            if (name.Length == 0)
            {
                this.ShowNotice(this.Localize("동아리 이름을 입력해주세요."), null);
                return;
            }
            var t = this.Listener;
            if (t == null)
            {
                return;
            }
            t.RequestCreateClub(name);
        }
        internal void JoinClub(string name)
        {
            name = name.Trim();
            if (name.Length == 0)
            {
                this.ShowNotice(this.Localize("입장할 동아리 이름을 입력해주세요."), null);
                return;
            }
            var t = this.Listener;
            if (t == null)
            {
                return;
            }
            t.RequestJoinClub(name);
        }
        internal void RemoveMember(long memberId)
        {
            // Forwarded with no local checks; PromoteMember and AppointByName, unlike this method,
            // require isClubAdmin.
            var t = this.Listener;
            if (t == null)
            {
                return;
            }
            t.RequestRemoveMember(memberId);
        }
        internal void ReloadClub()
        {
            this.SortClubsByName();
        }
        /// <summary>
        /// Reorders clubList to follow the given id list through IdOrderComparer, then calls
        /// SyncClubIds so dependent state matches the new order.
        /// </summary>
        internal void MaxLayer(List<long> order)
        {
            IdOrderComparer comparer = new IdOrderComparer();
            comparer.orderedIds = order;
            this.clubList.Sort(comparer.Compare);
            this.SyncClubIds();
        }
        internal void CloseMemberDialog()
        {
            this.memberDialogOpen = false;
        }
        internal void PromoteMember(long memberId)
        {
            if (!this.isClubAdmin)
            {
                return;
            }
            var t = this.Listener;
            if (t == null)
            {
                return;
            }
            t.RequestPromoteMember(this.clubId, memberId);
        }
        internal void AppointByName(string nickname)
        {
            if (!this.isClubAdmin)
            {
                return;
            }
            nickname = nickname.Trim();
            if (nickname.Length == 0)
            {
                this.ShowNotice(this.Localize("임명할 닉네임을 입력해주세요."), null);
                return;
            }
            var t = this.Listener;
            if (t == null)
            {
                return;
            }
            t.RequestAppoint(this.clubId, nickname);
        }
        internal void SetNotify(bool enabled)
        {
            // Sends only when the user is an admin and the value actually changes; editText is
            // cleared in every case.
            if (this.isClubAdmin && enabled != this.notifyEnabled)
            {
                var t = this.Listener;
                if (t != null)
                {
                    t.RequestSetNotify(this.clubId, enabled);
                }
            }
            this.editText = "";
        }
        internal void ToggleFlag()
        {
            if (!this.isClubAdmin)
            {
                return;
            }
            var t = this.Listener;
            if (t == null)
            {
                return;
            }
            // Sends true while flagTimer is zero or above, and false while it is negative.
            t.RequestSetFlag(this.clubId, this.flagTimer >= 0f);
        }
        internal void DismissMember()
        {
            // Gated on fontReady. The member dialog is closed even when no Listener is set.
            if (!this.fontReady)
            {
                return;
            }
            var t = this.Listener;
            if (t != null)
            {
                t.RequestDismiss(this.clubId);
            }
            this.memberDialogOpen = false;
        }
        /// <summary>
        /// Linear search over inventory items; returns the first item with the id, or null when
        /// none matches.
        /// </summary>
        private Item FindMemberById(long id)
        {
            foreach (Item item in this.inventory.GetItems())
            {
                if (item.Id == id)
                {
                    return item;
                }
            }
            return null;
        }
        /// <summary>
        /// Cooking fixes capacity at 5. Otherwise capacity is 3 plus one at tier 2 or above and
        /// another at tier 3 or above. A jobId with no matching entry counts as tier 1, giving 3;
        /// tier 3 gives 5.
        /// </summary>
        private int GetRoomCapacity()
        {
            if (this.cooking)
            {
                return 5;
            }
            JobEntry job = null;
            foreach (JobEntry entry in this.jobs)
            {
                if (entry.JobId == this.jobId)
                {
                    job = entry;
                    break;
                }
            }
            return 3 + (((job != null) ? job.Tier : 1) >= 2 ? 1 : 0) + (((job != null) ? job.Tier : 1) >= 3 ? 1 : 0);
        }
        /// <summary>
        /// An item counts when its status is "worn", when it is listed, or when it is queued as a
        /// material.
        /// </summary>
        private bool IsWorn(Item item)
        {
            return item.Status == "worn" || this.IsItemListed(item.Id) || this.IsMaterialQueued(item.Id);
        }
    }
}

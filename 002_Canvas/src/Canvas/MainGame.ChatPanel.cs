/*
 * Builds the chat log overlay and a few nearby mobile UI pieces on the MainGame partial class.
 * Procedural textures (rounded panels, rounded-square glows, narrowing fades) are filled pixel by
 * pixel with premultiplied colour. Each frame, DrawMessagePanel rewraps the message log through
 * RebuildMessageLines and WrapTextByWidth when the log, panel width or font size changes, eases
 * the scroll, and draws clipped lines newest first. Touch input (HandleTouchEvent →
 * BeginPress/UpdateDrag/EndPressAndCheckTap) writes scrollOffset and scrollTarget, which the draw
 * pass clamps. On mobile, pending bounds requests are queued and pushed to ActiveSession only by
 * FlushPendingRequest.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using App.Region;

namespace Canvas;

public partial class MainGame : Game
{
    /// <summary>
    /// Rasterises a rounded rectangle with a signed distance per pixel and a smoothstep vertical
    /// gradient. Example with width 100, height 100, radius 10: innerHalfWidth is 40. Pixel (0,50)
    /// has dx 9.5 and distance -0.5, so coverage is 1. Corner pixel (0,0) has distance about 3.4,
    /// so coverage is 0.
    /// </summary>
    private Microsoft.Xna.Framework.Graphics.Texture2D CreateRoundedPanelTexture(int width, int height, int radius, Microsoft.Xna.Framework.Color topColor, Microsoft.Xna.Framework.Color bottomColor, byte sheen)
    {
        Microsoft.Xna.Framework.Color[] pixels = new Microsoft.Xna.Framework.Color[width * height];
        float halfWidth = (float)width * 0.5f;
        float halfHeight = (float)height * 0.5f;
        float innerHalfWidth = MathF.Max(0.01f, halfWidth - (float)radius);
        float innerHalfHeight = MathF.Max(0.01f, halfHeight - (float)radius);
        for (int y = 0; y < height; y++)
        {
            // t runs 0..1 from top row to bottom row; a single-row texture uses 0 to avoid
            // dividing by zero.
            float t = ((height <= 1) ? 0f : ((float)y / (float)(height - 1)));
            float eased = t * t * (3f - 2f * t);
            Microsoft.Xna.Framework.Color rowColor = LerpColor(topColor, bottomColor, eased);
            if (sheen > 0)
            {
                // The highlight peaks at t = 0.18 and falls linearly to zero 0.22 away, so only
                // rows with t in about (-0.04, 0.40) get sheen.
                float highlight = MathF.Max(0f, 1f - MathF.Abs(t - 0.18f) / 0.22f);
                // The blend target has every channel equal to the row's alpha, which is
                // premultiplied white at that opacity, so the sheen brightens without changing
                // alpha.
                rowColor = LerpColorKeepAlpha(rowColor, new Microsoft.Xna.Framework.Color(rowColor.A, rowColor.A, rowColor.A, rowColor.A), highlight * (float)sheen / 255f);
            }
            for (int x = 0; x < width; x++)
            {
                Microsoft.Xna.Framework.Color pixelColor = rowColor;
                float dx = MathF.Abs((float)x + 0.5f - halfWidth) - innerHalfWidth;
                float dy = MathF.Abs((float)y + 0.5f - halfHeight) - innerHalfHeight;
                float outsideX = MathF.Max(dx, 0f);
                float outsideY = MathF.Max(dy, 0f);
                // Standard rounded-box distance: the length outside the inner rectangle plus the
                // (negative) inside depth, minus the radius; negative values are inside the shape.
                float distance = MathF.Sqrt(outsideX * outsideX + outsideY * outsideY) + MathF.Min(MathF.Max(dx, dy), 0f) - (float)radius;
                // A half-pixel ramp around the edge gives one pixel of antialiasing.
                float coverage = Math.Clamp(0.5f - distance, 0f, 1f);
                // Scaling all four channels by coverage keeps the output premultiplied.
                pixels[y * width + x] = ScaleColor(pixelColor, coverage);
            }
        }
        Microsoft.Xna.Framework.Graphics.Texture2D texture2D = new Microsoft.Xna.Framework.Graphics.Texture2D(base.GraphicsDevice, width, height);
        texture2D.SetData(pixels);
        return texture2D;
    }
    private static Microsoft.Xna.Framework.Color LerpColor(Microsoft.Xna.Framework.Color from, Microsoft.Xna.Framework.Color to, float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        // Channel differences are computed as int, so a falling channel gives a negative step; the
        // byte cast truncates toward zero.
        return new Microsoft.Xna.Framework.Color((byte)((float)(int)from.R + (float)(to.R - from.R) * amount), (byte)((float)(int)from.G + (float)(to.G - from.G) * amount), (byte)((float)(int)from.B + (float)(to.B - from.B) * amount), (byte)((float)(int)from.A + (float)(to.A - from.A) * amount));
    }
    private static Microsoft.Xna.Framework.Color LerpColorKeepAlpha(Microsoft.Xna.Framework.Color from, Microsoft.Xna.Framework.Color to, float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        // Same as LerpColor, except alpha is taken from the start colour unchanged.
        return new Microsoft.Xna.Framework.Color((byte)((float)(int)from.R + (float)(to.R - from.R) * amount), (byte)((float)(int)from.G + (float)(to.G - from.G) * amount), (byte)((float)(int)from.B + (float)(to.B - from.B) * amount), from.A);
    }
    private static Microsoft.Xna.Framework.Color ScaleColor(Microsoft.Xna.Framework.Color color, float factor)
    {
        factor = Math.Clamp(factor, 0f, 1f);
        // Multiplies every channel, alpha included, so a premultiplied colour stays premultiplied.
        return new Microsoft.Xna.Framework.Color((byte)((float)(int)color.R * factor), (byte)((float)(int)color.G * factor), (byte)((float)(int)color.B * factor), (byte)((float)(int)color.A * factor));
    }
    /// <summary>
    /// Fills a rounded square rather than a round spot. Each pixel's distance is measured to the
    /// nearest point of the inner square inset by radius. Pixels within radius are opaque, with a
    /// one-pixel soft edge. Math.Clamp throws when its minimum exceeds its maximum, so radius must
    /// be at most (size - 1) / 2.
    /// </summary>
    private Microsoft.Xna.Framework.Graphics.Texture2D CreateRadialGlowTexture(int size, int radius)
    {
        Microsoft.Xna.Framework.Color[] pixels = new Microsoft.Xna.Framework.Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                int nearestX = Math.Clamp(x, radius, size - 1 - radius);
                int nearestY = Math.Clamp(y, radius, size - 1 - radius);
                float dx = (float)x - (float)nearestX;
                float dy = (float)y - (float)nearestY;
                float distance = MathF.Sqrt(dx * dx + dy * dy);
                byte b = (byte)(Math.Clamp((float)radius - distance + 0.5f, 0f, 1f) * 255f);
                pixels[y * size + x] = new Microsoft.Xna.Framework.Color(b, b, b, b);
            }
        }
        Microsoft.Xna.Framework.Graphics.Texture2D texture2D = new Microsoft.Xna.Framework.Graphics.Texture2D(base.GraphicsDevice, size, size);
        texture2D.SetData(pixels);
        return texture2D;
    }
    /// <summary>
    /// Produces a downward-narrowing triangle. Row y keeps a half span of width/2 * (1 - y/height)
    /// around the centre. Example with width 16, height 8, row 4: the half span is 4, so x = 7 is
    /// fully opaque and x = 3 is transparent.
    /// </summary>
    private Microsoft.Xna.Framework.Graphics.Texture2D CreateFadeTexture(int width, int height)
    {
        Microsoft.Xna.Framework.Color[] pixels = new Microsoft.Xna.Framework.Color[width * height];
        float center = (float)(width - 1) / 2f;
        for (int y = 0; y < height; y++)
        {
            float halfSpan = (float)width / 2f * (1f - (float)y / (float)height);
            for (int x = 0; x < width; x++)
            {
                byte b = (byte)(Math.Clamp(halfSpan - MathF.Abs((float)x - center) + 0.5f, 0f, 1f) * 255f);
                pixels[y * width + x] = new Microsoft.Xna.Framework.Color(b, b, b, b);
            }
        }
        Microsoft.Xna.Framework.Graphics.Texture2D texture2D = new Microsoft.Xna.Framework.Graphics.Texture2D(base.GraphicsDevice, width, height);
        texture2D.SetData(pixels);
        return texture2D;
    }
    private int ScaleToUi(int value)
    {
        // Multiplies by the chat font scale and rounds, never below 8; for example 20 at scale 1.5
        // gives 30.
        return Math.Max(8, (int)MathF.Round((float)value * GetChatFontScale()));
    }
    /// <summary>
    /// A cached layout's chat log rectangle wins. Otherwise the panel runs from a fixed top (104 on
    /// portrait mobile, else 78) down to 8 px above the layout bounds. On mobile, when that leaves
    /// less than two lines, it is placed below the layout bounds instead, between one and five
    /// lines tall.
    /// </summary>
    private (float X, float Y, float W, float H) GetPanelBounds(Microsoft.Xna.Framework.Graphics.Viewport viewport)
    {
        if (GetCachedLayout(viewport) is { } layout)
        {
            Microsoft.Xna.Framework.Rectangle chatLog = layout.GetChatLog();
            return (chatLog.X, chatLog.Y, chatLog.Width, chatLog.Height);
        }
        bool isPortrait = viewport.Height > viewport.Width;
        var (left, top, width, height) = GetLayoutBounds(viewport);
        float panelWidth = width;
        float panelBottom = top - 8f;
        float panelTop = (IsMobilePlatform() && isPortrait ? 104 : 78);
        // lineHeight is written by DrawMessagePanel, so before the first draw this falls back to
        // 1.
        float minLineHeight = Math.Max(1f, this.lineHeight);
        if (IsMobilePlatform() && panelBottom - panelTop < minLineHeight * 2f)
        {
            float belowTop = top + height + 8f;
            float belowHeight = Math.Clamp((float)viewport.Height - MaxWithLeftMargin(isPortrait, 16f) - belowTop, minLineHeight, minLineHeight * 5f);
            return (left, belowTop, panelWidth, belowHeight);
        }
        return (left, panelTop, panelWidth, panelBottom - panelTop);
    }
    /// <summary>
    /// Hit test for the visible list with an 8 px slop on every side. Without lines, or when
    /// collapsed and no cached layout exists, it never reports a hit.
    /// </summary>
    private bool IsPointInsidePanel(float x, float y)
    {
        if (this.chatLines.Count == 0)
        {
            return false;
        }
        if (this.isChatCollapsed && !GetCachedLayout(base.GraphicsDevice.Viewport).HasValue)
        {
            return false;
        }
        var (left, top, width, height) = GetVisibleListBounds(base.GraphicsDevice.Viewport);
        float margin = 8f;
        return x >= left - margin && x <= left + width + margin && y >= top - margin && y <= top + height + margin;
    }
    /// <summary>
    /// Without a cached layout, the visible list is a whole number of rows, one to five, anchored
    /// to the panel's bottom. For example height 130 with rows of 24 gives 5 rows (120 px), and
    /// height 50 gives 2 rows (48 px).
    /// </summary>
    private (float X, float Y, float W, float H) GetVisibleListBounds(Microsoft.Xna.Framework.Graphics.Viewport viewport)
    {
        var (left, top, width, height) = GetPanelBounds(viewport);
        if (GetCachedLayout(viewport).HasValue)
        {
            return (left, top, width, height);
        }
        float rowHeight = Math.Max(1f, this.lineHeight);
        float visibleHeight = (float)Math.Min(Math.Max(1, (int)(height / rowHeight)), 5) * rowHeight;
        float bottom = top + height;
        return (left, bottom - visibleHeight, width, visibleHeight);
    }
    /// <summary>
    /// Only the touch that last pressed is tracked. A new press always takes over, and moves from
    /// other ids are ignored. Returns true only when the tracked touch ends (any state other than
    /// Moved or Pressed) without having become a drag.
    /// </summary>
    private bool HandleTouchEvent(TouchLocation touch)
    {
        switch (touch.State)
        {
            case TouchLocationState.Moved:
                if (touch.Id == this.activeTouchId)
                {
                    this.UpdateDrag(touch.Position.X, touch.Position.Y);
                }
                return false;
            case TouchLocationState.Pressed:
                this.activeTouchId = touch.Id;
                BeginPress(touch.Position.X, touch.Position.Y);
                return false;
        }
        if (touch.Id != this.activeTouchId)
        {
            return false;
        }
        this.activeTouchId = -1;
        return this.EndPressAndCheckTap();
    }
    private void BeginPress(float x, float y)
    {
        this.isPressed = true;
        this.isDragging = false;
        this.pressStartX = x;
        this.pressStartY = y;
        // fadeAlpha is used here as the last pointer Y, the reference for drag deltas in
        // UpdateDrag.
        this.fadeAlpha = y;
        // Setting the target to the current offset stops any easing still in progress.
        this.scrollTarget = this.scrollOffset;
    }
    private void UpdateDrag(float x, float y)
    {
        if (!this.isPressed)
        {
            return;
        }
        if (!this.isDragging)
        {
            // A press becomes a drag only after moving 8 px or more on either axis, so small
            // jitter still counts as a tap.
            if (Math.Abs(x - this.pressStartX) < 8f && Math.Abs(y - this.pressStartY) < 8f)
            {
                return;
            }
            this.isDragging = true;
            // Resetting the reference to the current Y keeps the 8 px threshold from being applied
            // as a scroll jump.
            this.fadeAlpha = y;
        }
        // Dragging down (Y growing) increases scrollOffset, which moves the view toward older
        // lines. Only the lower bound is clamped here; DrawMessagePanel clamps the upper bound.
        this.scrollOffset += y - this.fadeAlpha;
        this.fadeAlpha = y;
        if (this.scrollOffset < 0f)
        {
            this.scrollOffset = 0f;
        }
        this.scrollTarget = this.scrollOffset;
    }
    private bool EndPressAndCheckTap()
    {
        bool result = this.isPressed && !this.isDragging;
        this.isPressed = false;
        this.isDragging = false;
        return result;
    }
    /// <summary>
    /// Flattens the log into wrapped display lines. chatLines and lineGroupIds stay parallel, one
    /// entry id per line. Each chatLines tuple holds the text, tint, a continuation flag (true for
    /// wrapped lines after the first) and the entry index.
    /// </summary>
    private void RebuildMessageLines(SpriteFontBase font, float maxWidth)
    {
        this.chatLines.Clear();
        this.lineGroupIds.Clear();
        IReadOnlyList<LogBuffer.LogEntry> entries = this.messageLog.Entries();
        // The wrap cache is keyed by text alone, so it is cleared when the font or wrap width
        // changes (cachedFontSize holds the width here). It is also cleared when it grows past
        // twice the entry count plus 64, for example past 264 for 100 entries.
        if (font != this.cachedFont || Math.Abs(maxWidth - this.cachedFontSize) > 0.5f || this.wrapCache.Count > entries.Count * 2 + 64)
        {
            this.wrapCache.Clear();
            this.cachedFont = font;
            this.cachedFontSize = maxWidth;
        }
        for (int i = 0; i < entries.Count; i++)
        {
            LogBuffer.LogEntry entry = entries[i];
            string text = ((entry.Title.Length > 0) ? (entry.Title + ": " + entry.Message) : entry.Message);
            if (!this.wrapCache.TryGetValue(text, out List<string> wrapped))
            {
                // 14 px is reserved because continuation lines are drawn indented by 14 px.
                wrapped = WrapTextByWidth(font, text, maxWidth - 14f);
                this.wrapCache[text] = wrapped;
            }
            for (int j = 0; j < wrapped.Count; j++)
            {
                this.chatLines.Add((wrapped[j], entry.Tint, j > 0, i));
                this.lineGroupIds.Add(entry.Id);
            }
        }
    }
    /// <summary>
    /// Fades linearly from 1 at the bottom to 0.58 at range. For example distance 60 of range 120
    /// gives 0.79. Ranges of 1 or less disable the fade.
    /// </summary>
    private static float ComputeFadeAlpha(float distance, float range)
    {
        if (range <= 1f)
        {
            return 1f;
        }
        float ratio = MathHelper.Clamp(distance / range, 0f, 1f);
        return MathHelper.Clamp(1f - ratio * 0.42f, 0.58f, 1f);
    }
    private static float ApplyAlphaCurve(float alpha)
    {
        alpha = MathHelper.Clamp(alpha, 0f, 1f);
        // The 1.8 power makes outlines fade faster than text; for example 0.58 becomes about
        // 0.375.
        return MathHelper.Clamp(MathF.Pow(alpha, 1.8f), 0f, 1f);
    }
    /// <summary>
    /// Draws black copies of the text offset one pixel left, right, up and down, then the text on
    /// top. A negative outlineAlpha means the outline reuses the text alpha. Nearly invisible text
    /// (alpha 0.01 or less) or empty text draws nothing.
    /// </summary>
    private void DrawOutlinedText(SpriteFontBase font, string text, Microsoft.Xna.Framework.Vector2 position, Microsoft.Xna.Framework.Color color, float alpha, float outlineAlpha = -1f)
    {
        alpha = MathHelper.Clamp(alpha, 0f, 1f);
        if (!(alpha <= 0.01f) && !string.IsNullOrEmpty(text))
        {
            outlineAlpha = ((outlineAlpha < 0f) ? alpha : MathHelper.Clamp(outlineAlpha, 0f, 1f));
            // 190 caps outline opacity below full black, and outlines at 3 or less are skipped to
            // save four draw calls.
            byte outlineByte = (byte)MathHelper.Clamp(190f * outlineAlpha, 0f, 255f);
            if (outlineByte > 3)
            {
                // Black with only alpha set is a premultiplied black, matching the premultiplied
                // text colour times alpha.
                Microsoft.Xna.Framework.Color outlineColor = new Microsoft.Xna.Framework.Color((byte)0, (byte)0, (byte)0, outlineByte);
                this.spriteBatch.DrawString(font, text, position + new Microsoft.Xna.Framework.Vector2(-1f, 0f), outlineColor);
                this.spriteBatch.DrawString(font, text, position + new Microsoft.Xna.Framework.Vector2(1f, 0f), outlineColor);
                this.spriteBatch.DrawString(font, text, position + new Microsoft.Xna.Framework.Vector2(0f, -1f), outlineColor);
                this.spriteBatch.DrawString(font, text, position + new Microsoft.Xna.Framework.Vector2(0f, 1f), outlineColor);
            }
            this.spriteBatch.DrawString(font, text, position, color * alpha);
        }
    }
    /// <summary>
    /// Draws the chat log for one frame: it rewraps when needed, keeps the scroll anchored, eases
    /// the scroll, then draws the background, the clipped lines and an unread badge. The sprite
    /// batch must not already be begun, because this method begins and ends its own batches.
    /// </summary>
    private void DrawMessagePanel(Microsoft.Xna.Framework.Graphics.Viewport viewport)
    {
        if (this.fontSystem == null || (this.isChatCollapsed && !GetCachedLayout(viewport).HasValue))
        {
            return;
        }
        float layoutHeight = GetLayoutBounds(viewport).Item4;
        int fontSize = ScaleToUi(Math.Max(14, (int)((float)this.GetIconSize(viewport) * 0.66f)));
        SpriteFontBase font = this.fontSystem.GetFont(fontSize);
        // Row height is the measured height of one Hangul syllable plus 3 px. It is stored in
        // lineHeight so the bounds and hit-test methods use the same rows.
        float rowHeight = font.MeasureString("가").Y + 3f;
        this.lineHeight = rowHeight;
        var (panelX, panelY, panelWidth, panelHeight) = GetPanelBounds(viewport);
        float padding = MathF.Max(8f, layoutHeight * 0.3f);
        float textX = panelX + padding;
        float panelBottom = panelY + panelHeight;
        // Rewraps when the log version, panel width or font size changes. lastViewportHeight holds
        // the panel width and lastLineCapacity holds the font size here.
        if (this.messageLog.GetVersion() != this.lastFeedVersion || Math.Abs(panelWidth - this.lastViewportHeight) > 0.5f || fontSize != this.lastLineCapacity)
        {
            this.lastLineCapacity = fontSize;
            // scrollOffset counts pixels up from the newest line, so this is the line at the
            // bottom of the view. For example 50 lines, rows of 20 and offset 65 give index 46
            // with remainder 5.
            int anchorIndex = Math.Clamp(this.chatLines.Count - 1 - (int)(this.scrollOffset / rowHeight), 0, Math.Max(0, this.chatLines.Count - 1));
            long anchorId = ((this.lineGroupIds.Count > anchorIndex) ? this.lineGroupIds[anchorIndex] : 0);
            int linesAbove = 0;
            // Counts how many earlier wrapped lines belong to the same entry, so the same line
            // within that entry can be found again after rewrapping.
            for (int i = anchorIndex - 1; i >= 0 && this.lineGroupIds[i] == anchorId; i--)
            {
                linesAbove++;
            }
            float remainder = this.scrollOffset % rowHeight;
            this.RebuildMessageLines(font, panelWidth - padding * 2f);
            // The anchor is only restored when scrolled away from the newest line; at offset 0 the
            // view keeps following new messages. Id 0 is treated as no anchor.
            if (this.scrollOffset > 0f && anchorId != 0)
            {
                int restoredIndex = this.lineGroupIds.IndexOf(anchorId);
                if (restoredIndex >= 0)
                {
                    // Walks forward within the entry by the same number of lines, stopping early
                    // if the entry now wraps to fewer lines.
                    while (linesAbove-- > 0 && restoredIndex + 1 < this.lineGroupIds.Count && this.lineGroupIds[restoredIndex + 1] == anchorId)
                    {
                        restoredIndex++;
                    }
                    float restoredOffset = (float)(this.chatLines.Count - 1 - restoredIndex) * rowHeight + remainder;
                    // The target is shifted by the same delta so an easing scroll continues from
                    // the new position instead of jumping.
                    this.scrollTarget += restoredOffset - this.scrollOffset;
                    this.scrollOffset = restoredOffset;
                }
            }
            this.lastFeedVersion = this.messageLog.GetVersion();
            this.lastViewportHeight = panelWidth;
        }
        int count = this.chatLines.Count;
        if (count == 0)
        {
            // With nothing to show, everything is counted as read.
            this.lastReadTick = this.messageLog.GetLastId();
            return;
        }
        // Messages count as read only while the view rests at the newest line.
        if (this.scrollOffset < 1f && this.scrollTarget < 1f)
        {
            this.lastReadTick = this.messageLog.GetLastId();
        }
        float visibleHeight = (float)Math.Min(Math.Max(1, (int)(panelHeight / rowHeight)), 5) * rowHeight;
        float listTopY = panelBottom - visibleHeight;
        float maxScroll = Math.Max(0f, (float)count * rowHeight - visibleHeight);
        this.scrollTarget = MathHelper.Clamp(this.scrollTarget, 0f, maxScroll);
        // Moves 30% of the remaining distance each frame and snaps within 0.5 px. For example a
        // target of 100 from 0 goes 30, 51, 65.7 and so on.
        this.scrollOffset += (this.scrollTarget - this.scrollOffset) * 0.3f;
        if (Math.Abs(this.scrollTarget - this.scrollOffset) < 0.5f)
        {
            this.scrollOffset = this.scrollTarget;
        }
        this.scrollOffset = MathHelper.Clamp(this.scrollOffset, 0f, maxScroll);
        // While scrolled, the plainer bubble background is used and the age fade is switched off
        // so older lines stay fully readable.
        bool scrolled = this.scrollOffset > 0.5f;
        this.spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, null);
        float backX = panelX;
        float backY = listTopY - 6f;
        float backWidth = panelWidth;
        float backHeight = visibleHeight + 12f;
        float cornerRadius = Math.Max(8f, layoutHeight * 0.34f);
        if (scrolled)
        {
            this.DrawBubble((int)backX, (int)backY, (int)backWidth, (int)backHeight, cornerRadius, 1, null, 1f);
        }
        else
        {
            this.DrawShadowedPanel(backX, backY, backWidth, backHeight, cornerRadius, UiRenderer.Premul(8, 13, 26, 104), UiRenderer.Premul(5, 9, 20, 172), new Microsoft.Xna.Framework.Color(12, 100, 132), 12, 0);
        }
        this.spriteBatch.End();
        // The clip covers only the visible rows plus one pixel. It is cut to the viewport because
        // an empty or off-screen scissor rectangle would be invalid.
        Microsoft.Xna.Framework.Rectangle clipRect = new Microsoft.Xna.Framework.Rectangle(Math.Max(0, (int)panelX), Math.Max(0, (int)listTopY), (int)panelWidth, (int)(visibleHeight + 1f));
        clipRect = Microsoft.Xna.Framework.Rectangle.Intersect(clipRect, new Microsoft.Xna.Framework.Rectangle(0, 0, viewport.Width, viewport.Height));
        if (clipRect.Width <= 0 || clipRect.Height <= 0)
        {
            // The background batch has already ended, so returning here leaves no batch open.
            return;
        }
        // The device scissor is saved and restored after the batch ends, so later draws are not
        // clipped to the chat list.
        Microsoft.Xna.Framework.Rectangle scissorRectangle = base.GraphicsDevice.ScissorRectangle;
        this.spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, this.scissorState);
        base.GraphicsDevice.ScissorRectangle = clipRect;
        float baseY = panelBottom + this.scrollOffset;
        this.listTop = listTopY;
        this.listBottom = panelBottom;
        this.chatTop = baseY;
        // Walks from the newest line upward. Lines pushed below the panel by scrolling are
        // skipped, and the loop stops at the first line entirely above the list top.
        for (int index = count - 1; index >= 0; index--)
        {
            float lineBottom = baseY - (float)(count - 1 - index) * rowHeight;
            float lineTop = lineBottom - rowHeight;
            if (lineTop >= panelBottom)
            {
                continue;
            }
            if (lineBottom <= listTopY)
            {
                break;
            }
            float alpha = (scrolled ? 1f : ComputeFadeAlpha(panelBottom - lineBottom, visibleHeight)) * this.chatLogOpacity;
            var (lineText, lineColor, isContinuation, _) = this.chatLines[index];
            float lineX = textX + (isContinuation ? 14f : 0f);
            // When not scrolled, the outline gets the steeper curve so faded lines lose their dark
            // halo before their text.
            this.DrawOutlinedText(font, lineText, new Microsoft.Xna.Framework.Vector2(lineX, lineTop), lineColor, alpha, scrolled ? 1f : ApplyAlphaCurve(alpha));
        }
        this.spriteBatch.End();
        base.GraphicsDevice.ScissorRectangle = scissorRectangle;
        // Unread messages are log ids issued since the view last rested at the newest line; the
        // badge shows at most 999.
        long unreadCount = this.messageLog.GetLastId() - this.lastReadTick;
        if (scrolled && unreadCount > 0)
        {
            this.spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, null);
            string text = "↓ " + Math.Min(unreadCount, 999L);
            Microsoft.Xna.Framework.Vector2 textSize = font.MeasureString(text);
            // The badge sits at the right edge, one row above the list top.
            this.DrawOutlinedText(font, text, new Microsoft.Xna.Framework.Vector2(panelX + panelWidth - textSize.X - 6f, listTopY - rowHeight - 4f), new Microsoft.Xna.Framework.Color(110, 226, 255), 1f, 1f);
            this.spriteBatch.End();
        }
    }
    /// <summary>
    /// Wraps each newline-separated paragraph and keeps at most four lines. When a fifth line would
    /// be added, an ellipsis is appended to the fourth instead, so exactly four lines get no
    /// ellipsis.
    /// </summary>
    private static List<string> WrapTextLimited(SpriteFontBase font, string text, float maxWidth)
    {
        List<string> lines = new List<string>();
        string[] paragraphs = text.Split('\n');
        foreach (string paragraph in paragraphs)
        {
            foreach (string item in WrapTextByWidth(font, paragraph, maxWidth))
            {
                if (lines.Count >= 4)
                {
                    lines[3] += "…";
                    return lines;
                }
                lines.Add(item);
            }
        }
        if (lines.Count == 0)
        {
            lines.Add("");
        }
        return lines;
    }
    /// <summary>
    /// 한 문장을 너비 제한에 맞춰 줄바꿈.
    /// 공백으로만 나누면 붙여 쓴 한국어는 글자가 넘쳐 흐르니까, 공백이 떨어질 때만 거기서 끊고
    /// 안 되면 글자 단위로 끊는다.
    /// </summary>
    private static List<string> WrapTextByWidth(SpriteFontBase font, string text, float maxWidth)
    {
        List<string> list = [];
        string current = "";
        for (int i = 0; i < text.Length; i++)
        {
            string piece;
            // Surrogate pairs are kept together so emoji are measured and never split; a lone
            // surrogate is replaced with "?".
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                piece = text.Substring(i, 2);
                i++;
            }
            else if (char.IsSurrogate(text[i]))
            {
                piece = "?";
            }
            else
            {
                piece = text[i].ToString();
            }
            string candidate = current + piece;
            // The first piece of a line is always accepted even if it is wider than maxWidth, so
            // every line makes progress and the loop cannot stall.
            if (current.Length > 0 && font.MeasureString(candidate).X > maxWidth)
            {
                int lastSpace = current.LastIndexOf(' ');
                // Breaks at the last space when there is one past the first character. The words
                // after that space carry over with the new piece; for example "hello wor" plus an
                // overflowing "l" emits "hello" and continues with "worl".
                if (lastSpace > 0 && !(piece == " "))
                {
                    list.Add(current.Substring(0, lastSpace));
                    current = current.Substring(lastSpace + 1) + piece;
                    continue;
                }
                list.Add(current);
                // Without a usable space the line is cut at the character, and a space that caused
                // the overflow is dropped rather than starting the next line.
                current = (piece == " " ? "" : piece);
            }
            else
            {
                current = candidate;
            }
        }
        if (current.Length > 0)
        {
            list.Add(current);
        }
        if (list.Count == 0)
        {
            list.Add("");
        }
        return list;
    }
    /// <summary>
    /// The pending bounds requests below are only used on mobile platforms.
    /// </summary>
    private bool IsUiEnabled()
    {
        return IsMobilePlatform();
    }
    private void ClearPendingRequest()
    {
        if (IsUiEnabled())
        {
            this.pendingRequest = null;
        }
    }
    private void SetPendingRequest(float x, float y, float width, float height, float fontSize, bool visible = false)
    {
        if (IsUiEnabled())
        {
            // Width and height are kept at least 1 and the font size at least 8; a cleared request
            // is sent as all zeros.
            this.pendingRequest = ((int)x, (int)y, (int)Math.Max(1f, width), (int)Math.Max(1f, height), (int)Math.Max(8f, fontSize), visible);
        }
    }
    /// <summary>
    /// Sends the queued bounds to ActiveSession only when they differ from the last ones sent,
    /// except during a cooldown. While cooldownFrames is positive, a request with a size is sent at
    /// once. Otherwise the count drops each frame and a send is forced when it reaches 1. For
    /// example with a cooldown of 3 and no request, zeros are sent on the third frame.
    /// </summary>
    private void FlushPendingRequest()
    {
        if (!IsUiEnabled() || ActiveSession == null)
        {
            return;
        }
        var request = this.pendingRequest ?? (0, 0, 0, 0, 0, false);
        bool hasSize = request.Item3 > 0;
        bool forceSend = this.cooldownFrames > 0 && (hasSize || this.cooldownFrames == 1);
        if (this.cooldownFrames > 0 && !forceSend)
        {
            this.cooldownFrames--;
        }
        bool unchanged = this.lastSentRequest == request;
        if (unchanged && !forceSend)
        {
            return;
        }
        if (forceSend)
        {
            this.cooldownFrames = 0;
        }
        this.lastSentRequest = request;
        ActiveSession.SetBounds(request.Item1, request.Item2, request.Item3, request.Item4, request.Item5, request.Item6);
    }
    /// <summary>
    /// Only queues hint bounds while the game is paused and forceCaret is off; the actual send
    /// happens later in FlushPendingRequest. The area is inset from the layout bounds by 0.55 of
    /// their height on the left.
    /// </summary>
    private void DrawHoverHint(Microsoft.Xna.Framework.Graphics.Viewport viewport)
    {
        if (!IsUiEnabled() || !this.isPaused || this.forceCaret)
        {
            return;
        }
        var (left, top, width, height) = GetLayoutBounds(viewport);
        float x = left + height * 0.55f;
        float hintWidth = MathF.Max(1f, width - height * 1.1f);
        this.SetPendingRequest(x, top, hintWidth, height, Math.Max(14, (int)((float)this.GetIconSize(viewport) * 0.6f)), false);
    }
    /// <summary>
    /// On mobile, runs draw with a viewport shortened by the value from GetZoom, which applies only
    /// when avoidKeyboard is set. The scale factor can only shrink: min(1, max(0.5, fitScale) /
    /// GetScale()). For example fitScale 0.8 at scale 1 gives 0.8, 1.2 gives 1, and 0.3 is floored
    /// at 0.5.
    /// </summary>
    private void RunInScaledViewport(Microsoft.Xna.Framework.Graphics.Viewport viewport, int contentWidth, int contentHeight, bool avoidKeyboard, Action<Microsoft.Xna.Framework.Graphics.Viewport> draw)
    {
        if (!IsMobilePlatform())
        {
            draw(viewport);
            return;
        }
        float keyboardInset = (avoidKeyboard ? (ActiveSession?.GetZoom() ?? 0f) : 0f);
        int availableHeight = Math.Max(1, viewport.Height - (int)Math.Clamp(keyboardInset, 0f, viewport.Height - 1f));
        Microsoft.Xna.Framework.Graphics.Viewport scaledViewport = new Microsoft.Xna.Framework.Graphics.Viewport(viewport.X, viewport.Y, viewport.Width, availableHeight);
        float fitScale = Math.Min(((float)viewport.Width - WindowBounds.Right - (float)WindowBounds.Bottom - 16f) / (float)contentWidth, ((float)availableHeight - (float)WindowBounds.Left - (keyboardInset > 0f ? 0f : (float)WindowBounds.Top) - 16f) / (float)contentHeight);
        float previousScale = this.ui.MultiplyScale(Math.Min(1f, Math.Max(0.5f, fitScale) / this.ui.GetScale()));
        try
        {
            draw(scaledViewport);
        }
        finally
        {
            // The value from MultiplyScale goes back to SetScale in finally, so it is restored
            // even if draw throws.
            this.ui.SetScale(previousScale);
        }
    }
    private bool CanExpandInventory()
    {
        // Expansion requires a positive cost; a zero or negative CapCost means it is unavailable
        // even below CapMax.
        if (this.inventory.CapCost > 0)
        {
            return this.inventory.Cap < this.inventory.CapMax;
        }
        return false;
    }
    /// <summary>
    /// Draws the round plus button at the row's right edge and toggles the confirm prompt on a
    /// click. Returns the horizontal space it uses, or 0 when expansion is unavailable.
    /// </summary>
    private int DrawExpandButton(Microsoft.Xna.Framework.Rectangle row)
    {
        // The prompt closes when this button was not drawn for more than 0.25 s, so leaving the
        // row and coming back starts closed.
        if (this.elapsedTime - this.lastFrameTime2 > 0.25f)
        {
            this.isConfirmOpen2 = false;
        }
        this.lastFrameTime2 = this.elapsedTime;
        if (!CanExpandInventory())
        {
            this.isConfirmOpen2 = false;
            return 0;
        }
        int size = this.ui.Sc(IsMobilePlatform() ? 34f : 28f);
        Microsoft.Xna.Framework.Rectangle button = new Microsoft.Xna.Framework.Rectangle(row.Right - size - this.ui.Sc(12f), row.Y + (this.ui.Sc(46f) - size) / 2, size, size);
        int hitPadding = this.ui.Sc(IsMobilePlatform() ? 10f : 4f);
        Microsoft.Xna.Framework.Rectangle hitArea = new Microsoft.Xna.Framework.Rectangle(button.X - hitPadding, button.Y - hitPadding, button.Width + hitPadding * 2, button.Height + hitPadding * 2);
        bool hovered = UiRenderer.Contains(hitArea, this.pointerPosition);
        this.ui.RoundRect(button, this.isConfirmOpen2 ? new Microsoft.Xna.Framework.Color(120, 205, 255) : (hovered ? new Microsoft.Xna.Framework.Color(100, 195, 255) : new Microsoft.Xna.Framework.Color(64, 176, 255)), size / 2);
        // The plus arms are 26% of the size long and 13% thick (at least 2); for example size 34
        // gives arms of 8 and thickness 4.
        int armLength = size * 26 / 100;
        int armThickness = Math.Max(2, size * 13 / 100);
        this.ui.Fill(new Microsoft.Xna.Framework.Rectangle(button.Center.X - armLength, button.Center.Y - armThickness / 2, armLength * 2, armThickness), Microsoft.Xna.Framework.Color.White);
        this.ui.Fill(new Microsoft.Xna.Framework.Rectangle(button.Center.X - armThickness / 2, button.Center.Y - armLength, armThickness, armLength * 2), Microsoft.Xna.Framework.Color.White);
        // The click toggles only when it landed in the padded hit area and the pointer is still
        // over it, with no input block, dragged item or open dialog. The click is consumed so
        // nothing else handles it.
        if (this.clickPending && !this.ui.IsInputBlocked() && hovered && UiRenderer.Contains(hitArea, this.clickPosition) && this.draggedItem == null && this.activeDialogId == 0L)
        {
            this.isConfirmOpen2 = !this.isConfirmOpen2;
            this.clickPending = false;
        }
        return size + this.ui.Sc(18f);
    }
    /// <summary>
    /// Shows the current and next cap, the cost next to the balance, and a short note. The cost
    /// line turns red and the note becomes a shortage warning when Balance is below the cost. The
    /// #,0 format adds thousands separators.
    /// </summary>
    private void DrawExpandPrompt(Microsoft.Xna.Framework.Rectangle area)
    {
        int cap = this.inventory.Cap;
        long cost = this.inventory.CapCost;
        bool insufficient = this.Balance < cost;
        int textX = area.X + this.ui.Sc(12f);
        int textWidth = area.Width - this.ui.Sc(24f);
        this.ui.DrawText("+1", new Microsoft.Xna.Framework.Vector2(area.Right - this.ui.Sc(12f) - this.ui.MeasureTextWidth("+1", 24f), area.Y + this.ui.Sc(6f)), 24f, new Microsoft.Xna.Framework.Color(64, 176, 255));
        this.ui.DrawText(LocalizeFormat("아이템창을 한 칸 늘릴까요? ({0}칸 → {1}칸)", cap, cap + 1), new Microsoft.Xna.Framework.Vector2(textX, area.Y + this.ui.Sc(10f)), 14f, Microsoft.Xna.Framework.Color.White);
        this.ui.DrawText(LocalizeFormat("비용 {0:#,0} BN (보유 {1:#,0} BN)", cost, this.Balance), new Microsoft.Xna.Framework.Vector2(textX, area.Y + this.ui.Sc(32f)), 13f, insufficient ? new Microsoft.Xna.Framework.Color(255, 150, 140) : new Microsoft.Xna.Framework.Color(255, 214, 90));
        this.ui.DrawWrappedText(insufficient ? Localize("BN 이 모자라요") : Localize("다음 칸은 더 비싸져요. 늘린 칸은 되돌릴 수 없어요."), new Microsoft.Xna.Framework.Rectangle(textX, area.Y + this.ui.Sc(54f), textWidth, area.Height - this.ui.Sc(58f)), 12f, new Microsoft.Xna.Framework.Color(185, 198, 214));
    }
}

/*
 * Immediate-mode HUD drawing helpers that issue SpriteBatch draws, sharing spriteBatch,
 * atlasTexture, arrowTexture and several texture caches across this partial class. Strokes come
 * from one stretched pixel texture: DrawLine feeds DrawCircle, DrawArc and DrawRoundedRectOutline,
 * and the status and alert icons combine these with bubble backgrounds. Filled shapes are either
 * nine-sliced from atlasTexture or rasterized per pixel with a rounded-rectangle distance function
 * into textures cached by size and colors. Cached panel entries store elapsedTime as a last-used
 * time so EvictStaleEntries can dispose textures not drawn recently. As with any SpriteBatch.Draw,
 * these methods must run between spriteBatch.Begin and End.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using App.Region;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Canvas;

public partial class MainGame : Game
{
    /// <summary>
    /// Three-slice horizontal stretch: the left and right caps are copied unscaled from the source
    /// edges, and only the middle column band is stretched. With height 20, sourceWidth 48 and
    /// width 100, capWidth is 10; the middle 80 pixels are filled from source x 10..38.
    /// </summary>
    private void DrawHorizontalStrip(Texture2D texture, int x, int y, int width, int height, int sourceWidth)
    {
        if (width <= 0 || height <= 0) return;

        // Caps are limited to half the height and half the source width, so the two caps never
        // overlap in the source.
        var capWidth = Math.Min(height / 2, sourceWidth / 2);
        // A zero cap (height or sourceWidth under 2) leaves nothing to slice, so the whole texture
        // is stretched once.
        if (capWidth <= 0)
        {
            spriteBatch.Draw(texture, new Rectangle(x, y, width, height), Color.White);
            return;
        }

        // When the strip is too narrow for two full caps, it is split in half, taking the left
        // half from the source's left edge and the right half from its right edge. For example,
        // width 15 with cap 10 gives left 7 from source x 0 and right 8 from source x
        // sourceWidth-8.
        if (width <= capWidth * 2)
        {
            var leftWidth = width / 2;
            var rightWidth = width - leftWidth;
            if (leftWidth > 0)
                spriteBatch.Draw(texture, new Rectangle(x, y, leftWidth, height), new Rectangle(0, 0, leftWidth, height), Color.White);
            if (rightWidth > 0)
                spriteBatch.Draw(texture, new Rectangle(x + leftWidth, y, rightWidth, height), new Rectangle(sourceWidth - rightWidth, 0, rightWidth, height), Color.White);
            return;
        }

        spriteBatch.Draw(texture, new Rectangle(x, y, capWidth, height), new Rectangle(0, 0, capWidth, height), Color.White);
        spriteBatch.Draw(texture, new Rectangle(x + capWidth, y, width - capWidth * 2, height), new Rectangle(capWidth, 0, sourceWidth - capWidth * 2, height), Color.White);
        spriteBatch.Draw(texture, new Rectangle(x + width - capWidth, y, capWidth, height), new Rectangle(sourceWidth - capWidth, 0, capWidth, height), Color.White);
    }

    /// <summary>
    /// Builds, or reuses, a horizontally graded pill-shaped texture (ends rounded with radius
    /// height/2), cached per key in shapeCache. The slot is rebuilt only when the size or either
    /// color changes; its Tint and Mask fields hold the packed start and end colors.
    /// </summary>
    private Texture2D? CreateGradientTexture(string key, int width, int height, Color startColor, Color endColor)
    {
        if (height <= 0) return null;

        // A missing key gets an empty slot first, so the comparison below fails and the texture is
        // created.
        if (!shapeCache.TryGetValue(key, out var slot))
        {
            slot = new SpriteSlot();
            shapeCache[key] = slot;
        }

        var startPacked = startColor.PackedValue;
        var endPacked = endColor.PackedValue;
        if (slot.Texture != null && slot.Width == width && slot.Height == height && slot.Tint == startPacked && slot.Mask == endPacked)
            return slot.Texture;

        // For width 60 and height 20: radius 10, centre (30, 10), and the straight middle section
        // spans 20 pixels either side of the centre.
        var pixels = new Color[width * height];
        var radius = height * 0.5f;
        var centerX = width * 0.5f;
        var centerY = height * 0.5f;
        // The 0.01 floor keeps the inner half width positive when the texture is no wider than it
        // is tall, which makes the shape a circle.
        var innerHalfWidth = Math.Max(0.01f, centerX - radius);

        for (var row = 0; row < height; row++)
        {
            // Normalized row position from 0 at the top to 1 at the bottom; used for the highlight
            // and shade bands.
            var verticalPosition = height <= 1 ? 0f : (float)row / (height - 1);
            for (var column = 0; column < width; column++)
            {
                // dx and dy measure from the pixel centre to the inner straight segment. The next
                // lines form the signed distance to the rounded outline: negative inside and
                // positive outside.
                var dx = MathF.Abs(column + 0.5f - centerX) - innerHalfWidth;
                var dy = MathF.Abs(row + 0.5f - centerY);
                var outsideX = MathF.Max(dx, 0f);
                var outsideY = MathF.Max(dy, 0f);
                var distance = MathF.Sqrt(outsideX * outsideX + outsideY * outsideY) + MathF.Min(MathF.Max(dx, dy), 0f) - radius;
                // 0.5 minus the distance gives a one-pixel antialiased edge: a pixel centre lying
                // on the outline gets coverage 0.5.
                var coverage = Math.Clamp(0.5f - distance, 0f, 1f);
                // Pixels fully outside are skipped and keep the array default, which is
                // transparent black.
                if (coverage <= 0f) continue;

                // Smoothstep of the column position eases the start-to-end color blend at both
                // ends.
                var blend = width > 1 ? (float)column / (width - 1) : 0f;
                blend = blend * blend * (3f - 2f * blend);
                var red = (int)(startColor.R + (endColor.R - startColor.R) * blend);
                var green = (int)(startColor.G + (endColor.G - startColor.G) * blend);
                var blue = (int)(startColor.B + (endColor.B - startColor.B) * blend);

                // Highlight peaks at 10% toward white at verticalPosition 0.18 and fades out 0.28
                // either side. Shade darkens linearly from row 0.6 to 12% at the bottom. For red
                // 100 at row 0.18, this gives 100 + 155*0.1 = 115.
                var highlight = MathF.Max(0f, 1f - MathF.Abs(verticalPosition - 0.18f) / 0.28f) * 0.1f;
                var shade = MathF.Max(0f, (verticalPosition - 0.6f) / 0.4f) * 0.12f;
                red = (int)(red + (255 - red) * highlight);
                green = (int)(green + (255 - green) * highlight);
                blue = (int)(blue + (255 - blue) * highlight);
                red = (int)(red * (1f - shade));
                green = (int)(green * (1f - shade));
                blue = (int)(blue * (1f - shade));

                // All four channels are multiplied by coverage, so the stored pixels are
                // premultiplied alpha.
                pixels[row * width + column] = new Color(
                    (byte)Math.Clamp((int)(red * coverage), 0, 255),
                    (byte)Math.Clamp((int)(green * coverage), 0, 255),
                    (byte)Math.Clamp((int)(blue * coverage), 0, 255),
                    (byte)Math.Clamp((int)(255f * coverage), 0, 255));
            }
        }

        var texture = new Texture2D(GraphicsDevice, width, height);
        texture.SetData(pixels);
        // The slot owns its texture, so the previous one is disposed only after the replacement
        // exists.
        slot.Texture?.Dispose();
        slot.Texture = texture;
        slot.Width = width;
        slot.Height = height;
        slot.Tint = startPacked;
        slot.Mask = endPacked;
        return texture;
    }

    /// <summary>
    /// Stretches pixelTexture along the segment: x is scaled by the length and y by the thickness
    /// (at least 1), and the sprite is rotated to the segment's angle. An origin y of 0.5 centres
    /// the thickness on the line. Segments of 0.01 or shorter are not drawn.
    /// </summary>
    private void DrawLine(Vector2 start, Vector2 end, float thickness, Color color)
    {
        var delta = end - start;
        var length = delta.Length();
        if (length <= 0.01f) return;
        spriteBatch.Draw(pixelTexture, start, null, color, MathF.Atan2(delta.Y, delta.X), new Vector2(0f, 0.5f), new Vector2(length, MathF.Max(1f, thickness)), SpriteEffects.None, 0f);
    }

    /// <summary>
    /// Approximates a circle with segments chords, starting at angle 0. The loop runs from 1
    /// through segments, so the last point lands at a full turn and closes the ring.
    /// </summary>
    private void DrawCircle(float centerX, float centerY, float radius, float thickness, Color color, int segments = 28)
    {
        var previous = new Vector2(centerX + radius, centerY);
        for (var i = 1; i <= segments; i++)
        {
            var angle = MathF.Tau * i / segments;
            var next = new Vector2(centerX + radius * MathF.Cos(angle), centerY + radius * MathF.Sin(angle));
            DrawLine(previous, next, thickness, color);
            previous = next;
        }
    }

    /// <summary>
    /// Draws segments chords by linearly interpolating the angle in degrees from startDegrees to
    /// endDegrees. A decreasing range is traced backwards. Because screen y grows downward, 90
    /// degrees lies below the centre, so 180 to 0 passes through the bottom. Separate x and y radii
    /// allow elliptical arcs.
    /// </summary>
    private void DrawArc(float centerX, float centerY, float radiusX, float radiusY, float startDegrees, float endDegrees, float thickness, Color color, int segments = 16)
    {
        for (var i = 0; i < segments; i++)
        {
            var fromAngle = (startDegrees + (endDegrees - startDegrees) * ((float)i / segments)) * MathF.PI / 180f;
            var toAngle = (startDegrees + (endDegrees - startDegrees) * ((float)(i + 1) / segments)) * MathF.PI / 180f;
            DrawLine(
                new Vector2(centerX + radiusX * MathF.Cos(fromAngle), centerY + radiusY * MathF.Sin(fromAngle)),
                new Vector2(centerX + radiusX * MathF.Cos(toAngle), centerY + radiusY * MathF.Sin(toAngle)),
                thickness, color);
        }
    }

    private void DrawRoundedRectOutline(float x, float y, float width, float height, float radius, float thickness, Color color)
    {
        // The radius is capped at half the shorter side so opposite corner arcs cannot cross.
        radius = MathF.Min(radius, MathF.Min(width, height) * 0.5f);
        DrawLine(new Vector2(x + radius, y), new Vector2(x + width - radius, y), thickness, color);
        DrawLine(new Vector2(x + radius, y + height), new Vector2(x + width - radius, y + height), thickness, color);
        DrawLine(new Vector2(x, y + radius), new Vector2(x, y + height - radius), thickness, color);
        DrawLine(new Vector2(x + width, y + radius), new Vector2(x + width, y + height - radius), thickness, color);
        // Quarter arcs in screen coordinates: 180-270 is top-left, 270-360 top-right, 0-90
        // bottom-right and 90-180 bottom-left. Each uses 5 chords, meeting the straight edges at
        // the tangent points.
        DrawArc(x + radius, y + radius, radius, radius, 180f, 270f, thickness, color, 5);
        DrawArc(x + width - radius, y + radius, radius, radius, 270f, 360f, thickness, color, 5);
        DrawArc(x + width - radius, y + height - radius, radius, radius, 0f, 90f, thickness, color, 5);
        DrawArc(x + radius, y + height - radius, radius, radius, 90f, 180f, thickness, color, 5);
    }

    /// <summary>
    /// Draws a microphone-style glyph over a round bubble. The bubble is accent-filled when
    /// MuteSource is enabled, and a dash badge is added when it is also in the micTransmitOff
    /// state.
    /// </summary>
    private void DrawStatusIcon(Viewport viewport, float shadowOffset)
    {
        FloatRectState bounds = default;
        var voiceBounds = GetVoiceBounds(viewport);
        // The tuple's first three items are used as x, y and bubble size. Despite the field names,
        // Width carries the y value and Y9 carries the size.
        bounds.X9 = voiceBounds.Item1;
        bounds.Width = voiceBounds.Item2;
        bounds.Y9 = voiceBounds.Item3;
        bounds.Height = voiceBounds.Item4;
        // A non-positive size or a missing MuteSource draws nothing.
        if (bounds.Y9 <= 0f || MuteSource == null) return;

        var isActive = MuteSource.IsEnabled();
        var highlighted = isActive && micTransmitOff;
        DrawBubbleAt(bounds.X9, bounds.Width, bounds.Y9, isActive ? accentColor : (Color?)null);

        // Icon color: muted blue-gray when highlighted, white when only active, and light gray
        // when inactive.
        var iconColor = highlighted ? new Color(150, 170, 188) : isActive ? Color.White : new Color(205, 214, 228);
        // The stroke grows with size at 2.6 pixels per 72, with a 1.5 floor. Size 72 gives 2.6;
        // size 36 would give 1.3, which rises to 1.5.
        var stroke = MathF.Max(1.5f, bounds.Y9 / 72f * 2.6f);
        // Body outline, a U-shaped cradle arc (180 to 0 passes below the centre), a stem, and a
        // base bar. The numeric arguments are passed through ScaleX, ScaleY and ScaleLength
        // together with the bounds.
        DrawRoundedRectOutline(ScaleX(29f, ref bounds), ScaleY(16f, ref bounds), ScaleLength(14f, ref bounds), ScaleLength(23f, ref bounds), ScaleLength(7f, ref bounds), stroke, iconColor);
        DrawArc(ScaleX(36f, ref bounds), ScaleY(33f, ref bounds), ScaleLength(13f, ref bounds), ScaleLength(13f, ref bounds), 180f, 0f, stroke, iconColor, 16);
        DrawLine(new Vector2(ScaleX(36f, ref bounds), ScaleY(46f, ref bounds)), new Vector2(ScaleX(36f, ref bounds), ScaleY(52f, ref bounds)), stroke, iconColor);
        DrawLine(new Vector2(ScaleX(29f, ref bounds), ScaleY(52f, ref bounds)), new Vector2(ScaleX(43f, ref bounds), ScaleY(52f, ref bounds)), stroke, iconColor);

        if (highlighted)
        {
            // The badge is 32% of the bubble size and pushed toward the bottom-right corner. For x
            // 100 and size 72, the badge is 23.04 wide and badgeX is 100 + 72 - 19.81 = 152.19.
            // badgeY is computed the same way from the second and fourth tuple values.
            var badgeSize = bounds.Y9 * 0.32f;
            var badgeX = bounds.X9 + bounds.Y9 - badgeSize * 0.86f;
            var badgeY = bounds.Width + bounds.Height - badgeSize * 0.86f;
            // A translucent black copy offset by shadowOffset is drawn first so it lies beneath
            // the badge. The radius of half the badge size makes both copies circles.
            DrawNinePatchPanel(badgeX + shadowOffset, badgeY + shadowOffset, badgeSize, badgeSize, badgeSize * 0.5f, new Color((byte)0, (byte)0, (byte)0, (byte)72));
            DrawNinePatchPanel(badgeX, badgeY, badgeSize, badgeSize, badgeSize * 0.5f, UiTheme.Premul(5, 14, 24, 220));
            // A horizontal bar across the badge's middle, 52% of its width and at least 1 pixel
            // tall.
            DrawFilledQuad(badgeX + badgeSize * 0.24f, badgeY + badgeSize * 0.47f, badgeSize * 0.52f, MathF.Max(1f, badgeSize * 0.1f), UiTheme.Cyan(210));
        }
    }

    private void DrawAlertIcon(Viewport viewport, float alpha)
    {
        // The tuple is read as Left = x, Right = y and Top = size, matching the DrawBubbleAt
        // argument order.
        FontSizingB bounds = default;
        var photoBounds = GetPhotoBounds(viewport);
        bounds.Left = photoBounds.Item1;
        bounds.Right = photoBounds.Item2;
        bounds.Top = photoBounds.Item3;
        bounds.Bottom = photoBounds.Item4;
        if (bounds.Top <= 0f) return;

        // A null fill selects the default unfilled bubble colors and 0.72 opacity.
        DrawBubbleAt(bounds.Left, bounds.Right, bounds.Top, null);
        var fg = new Color(238, 242, 250);
        var stroke = MathF.Max(1.5f, bounds.Top / 72f * 2.6f);
        DrawRoundedRectOutline(ScaleX(15f, ref bounds), ScaleY(28f, ref bounds), ScaleLength(42f, ref bounds), ScaleLength(27f, ref bounds), ScaleLength(9f, ref bounds), stroke, fg);
        // Three segments form the raised hump on top of the body outline: up, across, and down.
        DrawLine(new Vector2(ScaleX(25f, ref bounds), ScaleY(28f, ref bounds)), new Vector2(ScaleX(27.6f, ref bounds), ScaleY(23f, ref bounds)), stroke, fg);
        DrawLine(new Vector2(ScaleX(27.6f, ref bounds), ScaleY(23f, ref bounds)), new Vector2(ScaleX(35.4f, ref bounds), ScaleY(23f, ref bounds)), stroke, fg);
        DrawLine(new Vector2(ScaleX(35.4f, ref bounds), ScaleY(23f, ref bounds)), new Vector2(ScaleX(38f, ref bounds), ScaleY(28f, ref bounds)), stroke, fg);

        DrawCircle(ScaleX(36f, ref bounds), ScaleY(41.5f, ref bounds), ScaleLength(7.6f, ref bounds), stroke, fg, 24);
        // The small dot is a nine-patch whose radius equals half its size, which renders as a
        // filled disc centred on the scaled point.
        var dotRadius = ScaleLength(1.8f, ref bounds);
        DrawNinePatchPanel(ScaleX(49f, ref bounds) - dotRadius, ScaleY(34f, ref bounds) - dotRadius, dotRadius * 2f, dotRadius * 2f, dotRadius, fg);
    }

    /// <summary>
    /// Draws one frame of sprite 1100 from the "cef" atlas, fitted into the given rectangle. Any
    /// missing atlas, sprite, frame list or frames ends the call without drawing.
    /// </summary>
    private void DrawGlyphBoxes(float x, float y, float width, float height)
    {
        var atlas = activeScene?.GetAtlas("cef");
        if (atlas == null || !atlas.GetIndex().HasSprite(1100u))
            return;
        var frameIds = atlas.GetIndex().GetSpriteIds(1100u, 11);
        if (frameIds == null || frameIds.Length == 0)
            return;
        // cellSize modulo the frame count selects which frame id is used.
        var sprites = atlas.GetFrames(1100u, frameIds[cellSize % frameIds.Length], null, -1, 0);
        if (sprites == null || sprites.Count == 0)
            return;

        // Computes the union bounding box of all sprite parts so the group can be fitted as a
        // whole.
        var minX = float.MaxValue;
        var minY = float.MaxValue;
        var maxRight = float.MinValue;
        var maxBottom = float.MinValue;
        foreach (var sprite in sprites)
        {
            minX = MathF.Min(minX, sprite.OriginX);
            minY = MathF.Min(minY, sprite.OriginY);
            maxRight = MathF.Max(maxRight, sprite.OriginX + sprite.ScaledWidth);
            maxBottom = MathF.Max(maxBottom, sprite.OriginY + sprite.ScaledHeight);
        }

        var sourceWidth = maxRight - minX;
        var sourceHeight = maxBottom - minY;
        if (sourceWidth <= 0f || sourceHeight <= 0f)
            return;

        // Separate x and y scales stretch the group to fill the rectangle exactly, without keeping
        // the aspect ratio. For example, a 40-wide source in an 80-wide box gives a scale of 2: a
        // part at OriginX 10 and width 5 lands at x+20 and is 10 wide.
        var fitScaleX = width / sourceWidth;
        var fitScaleY = height / sourceHeight;

        foreach (var sprite in sprites)
        {
            var targetRect = new Rectangle(
                (int)MathF.Round(x + (sprite.OriginX - minX) * fitScaleX),
                (int)MathF.Round(y + (sprite.OriginY - minY) * fitScaleY),
                Math.Max(1, (int)MathF.Round(sprite.ScaledWidth * fitScaleX)),
                Math.Max(1, (int)MathF.Round(sprite.ScaledHeight * fitScaleY)));
            // Each part keeps at least one pixel in each dimension and is tinted by its own
            // opacity.
            DrawSpriteInRect(sprite, targetRect, Color.White * sprite.Opacity);
        }
    }

    /// <summary>
    /// Draws a text bubble: wrapped lines centred over a world position, on a dark rounded panel
    /// with an arrow tail. The panel fades out as remaining runs low once visible is false.
    /// </summary>
    private void DrawWrappedText(string text, float remaining, float duration, bool visible, System.Numerics.Vector2 position, float iconSize, Matrix transform, float scale, bool emphasized = false, Color? textColor = null)
    {
        if (fontSystem == null) return;
        // The layout is measured with a 24-size font and then scaled, so the cached wrap results
        // do not depend on the display scale.
        var font = fontSystem.GetFont(24f);
        // With scale 1 and bubbleFontSize 12, fontScale is 1 and textScale is 0.5, so a 300-unit
        // measured width becomes 150 on screen.
        var fontScale = scale * (GetFeatureValue("bubbleFontSize") / 12f);
        var textScale = 12f * fontScale / 24f;
        var cacheKey = (text, 0);
        if (!wrappedTextCache.TryGetValue(cacheKey, out var layout))
        {
            // Wrapping at 466 in 24-size units equals about 233 at a text scale of 0.5. This fits
            // inside the 245 bubble cap.
            var wrappedLines = WrapTextLimited(font, text, 466f);
            var maxWidth = 0f;
            foreach (var line in wrappedLines)
                maxWidth = MathF.Max(maxWidth, font.MeasureString(line).X);
            layout = (wrappedLines, maxWidth);
            // Once the cache holds more than 64 entries, it is cleared entirely before the new
            // layout is added.
            if (wrappedTextCache.Count > 64)
                wrappedTextCache.Clear();
            wrappedTextCache[cacheKey] = layout;
        }

        var lines = layout.Item1;
        var textWidth = layout.Item2 * textScale;
        var lineHeight = font.LineHeight * textScale;
        var totalHeight = lines.Count * lineHeight;
        // Width is the text plus 16 of padding, clamped to the 38-245 range. 150 of text gives
        // 166. Height is capped at 80, and lines beyond that cap are still drawn.
        var bubbleWidth = Math.Clamp(textWidth + 16f * fontScale, 38f * fontScale, 245f * fontScale);
        var bubbleHeight = MathF.Min(totalHeight + 10f * fontScale, 80f * fontScale);
        // The world position is offset upward, including the name tag offset and half the icon
        // size, before transform maps it to the screen.
        var screenPosition = Vector2.Transform(new Vector2(position.X - 16f, position.Y - 16f - 121f + GetNameTagOffset() - iconSize / 2f), transform);
        var bubbleX = screenPosition.X - bubbleWidth / 2f;
        var bubbleY = screenPosition.Y - bubbleHeight + 70f * scale;
        var baseAlpha = emphasized ? (byte)120 : (byte)160;
        var alpha = baseAlpha;
        // Hidden bubbles fade over the last max(5, duration/3 + 3) units of remaining. For
        // duration 12, the fade spans 7; with remaining 3.5, alpha is 160*0.5 = 80.
        if (!visible)
        {
            var fadeDistance = MathF.Max(5f, duration / 3f + 3f);
            if (remaining < fadeDistance)
                alpha = (byte)(baseAlpha * MathF.Max(0f, remaining / fadeDistance));
        }
        else
        {
            // Visible bubbles always use alpha 120, even when the base is 160.
            alpha = 120;
        }

        DrawRoundedPanel(bubbleX, bubbleY, bubbleWidth, bubbleHeight, 10f * fontScale, new Color((byte)0, (byte)0, (byte)0, alpha));
        // The text is scaled by alpha/baseAlpha so it fades with the panel. Emphasized text is
        // additionally dimmed to 78%.
        var drawColor = (textColor ?? Color.White) * ((emphasized ? 0.78f : 1f) * ((float)alpha / baseAlpha));
        // The text is rendered at the real pixel size, at least 8, and its line-height difference
        // is split evenly to centre it vertically within each measured line.
        var renderedFont = fontSystem.GetFont(Math.Max(8, (int)MathF.Round(12f * fontScale)));
        var lineY = bubbleY + 5f * fontScale + (lineHeight - renderedFont.LineHeight) / 2f;
        foreach (var line in lines)
        {
            var lineWidth = renderedFont.MeasureString(line).X;
            // Positions are rounded to whole pixels so glyphs stay sharp.
            renderedFont.DrawText(spriteBatch, line, new Vector2(MathF.Round(screenPosition.X - lineWidth / 2f), MathF.Round(lineY)), drawColor);
            lineY += lineHeight;
        }
    }

    /// <summary>
    /// Nine-slice panel from atlasTexture plus a speech-bubble arrow under the bottom centre.
    /// Nothing is drawn if either texture is missing.
    /// </summary>
    private void DrawRoundedPanel(float x, float y, float width, float height, float radius, Color color)
    {
        ColorHolderState state = default;
        state.Owner = this;
        state.Color = color;
        if (atlasTexture == null || arrowTexture == null)
            return;

        radius = MathF.Min(radius, MathF.Min(width, height) / 2f);
        // Only the atlas width is read, so the nine-slice math treats the atlas as square. The
        // 24-pixel source corners leave the centre band: a 64-wide atlas gives 16.
        var sourceSize = atlasTexture.Width;
        var sourceCornerSize = 24;
        var sourceCenterSize = sourceSize - sourceCornerSize * 2;
        // Screen corners are sized from the clamped radius (at least 1 pixel), independent of the
        // 24-pixel source corners, so the corners are scaled.
        var cornerPixelSize = Math.Max(1, (int)radius);
        var screenX = (int)x;
        var top = (int)y;
        var right = (int)(x + width);
        var bottom = (int)(y + height);
        var innerLeft = screenX + cornerPixelSize;
        var innerTop = top + cornerPixelSize;
        var innerRight = right - cornerPixelSize;
        var innerBottom = bottom - cornerPixelSize;

        // Four corners are drawn unstretched, then the top and bottom edges stretch horizontally,
        // the left and right edges vertically, and the centre in both directions.
        DrawAtlasRegion(0, 0, sourceCornerSize, sourceCornerSize, screenX, top, cornerPixelSize, cornerPixelSize, ref state);
        DrawAtlasRegion(sourceSize - sourceCornerSize, 0, sourceCornerSize, sourceCornerSize, innerRight, top, cornerPixelSize, cornerPixelSize, ref state);
        DrawAtlasRegion(0, sourceSize - sourceCornerSize, sourceCornerSize, sourceCornerSize, screenX, innerBottom, cornerPixelSize, cornerPixelSize, ref state);
        DrawAtlasRegion(sourceSize - sourceCornerSize, sourceSize - sourceCornerSize, sourceCornerSize, sourceCornerSize, innerRight, innerBottom, cornerPixelSize, cornerPixelSize, ref state);

        DrawAtlasRegion(sourceCornerSize, 0, sourceCenterSize, sourceCornerSize, innerLeft, top, innerRight - innerLeft, cornerPixelSize, ref state);
        DrawAtlasRegion(sourceCornerSize, sourceSize - sourceCornerSize, sourceCenterSize, sourceCornerSize, innerLeft, innerBottom, innerRight - innerLeft, cornerPixelSize, ref state);

        DrawAtlasRegion(0, sourceCornerSize, sourceCornerSize, sourceCenterSize, screenX, innerTop, cornerPixelSize, innerBottom - innerTop, ref state);
        DrawAtlasRegion(sourceSize - sourceCornerSize, sourceCornerSize, sourceCornerSize, sourceCenterSize, innerRight, innerTop, cornerPixelSize, innerBottom - innerTop, ref state);

        DrawAtlasRegion(sourceCornerSize, sourceCornerSize, sourceCenterSize, sourceCenterSize, innerLeft, innerTop, innerRight - innerLeft, innerBottom - innerTop, ref state);

        // The arrow scales with the radius: radius 10 gives 18 by 10. Starting at bottom - 1
        // overlaps the panel by one pixel so no seam shows.
        var arrowScale = radius / 10f;
        var arrowWidth = (int)(18f * arrowScale);
        var arrowHeight = (int)(10f * arrowScale);
        spriteBatch.Draw(arrowTexture, new Rectangle((int)(x + width / 2f - arrowWidth / 2f), bottom - 1, arrowWidth, arrowHeight), state.Color);
    }

    /// <summary>
    /// Same nine-slice as DrawRoundedPanel but without the arrow. With the radius set to half the
    /// size, it draws a disc.
    /// </summary>
    private void DrawNinePatchPanel(float x, float y, float width, float height, float radius, Color color)
    {
        ColorState state = default;
        state.Owner = this;
        state.Color = color;
        // Without the atlas or with an empty size, a plain filled quad is drawn instead.
        if (atlasTexture == null || width <= 0f || height <= 0f)
        {
            DrawFilledQuad(x, y, width, height, state.Color);
            return;
        }

        radius = MathF.Min(radius, MathF.Min(width, height) / 2f);
        var sourceSize = atlasTexture.Width;
        var sourceCornerSize = 24;
        var sourceCenterSize = sourceSize - sourceCornerSize * 2;
        var cornerPixelSize = Math.Max(1, (int)radius);
        var screenX = (int)x;
        var top = (int)y;
        var right = (int)(x + width);
        var bottom = (int)(y + height);
        var innerLeft = screenX + cornerPixelSize;
        var innerTop = top + cornerPixelSize;
        var innerRight = right - cornerPixelSize;
        var innerBottom = bottom - cornerPixelSize;

        DrawAtlasRegion(0, 0, sourceCornerSize, sourceCornerSize, screenX, top, cornerPixelSize, cornerPixelSize, ref state);
        DrawAtlasRegion(sourceSize - sourceCornerSize, 0, sourceCornerSize, sourceCornerSize, innerRight, top, cornerPixelSize, cornerPixelSize, ref state);
        DrawAtlasRegion(0, sourceSize - sourceCornerSize, sourceCornerSize, sourceCornerSize, screenX, innerBottom, cornerPixelSize, cornerPixelSize, ref state);
        DrawAtlasRegion(sourceSize - sourceCornerSize, sourceSize - sourceCornerSize, sourceCornerSize, sourceCornerSize, innerRight, innerBottom, cornerPixelSize, cornerPixelSize, ref state);

        DrawAtlasRegion(sourceCornerSize, 0, sourceCenterSize, sourceCornerSize, innerLeft, top, innerRight - innerLeft, cornerPixelSize, ref state);
        DrawAtlasRegion(sourceCornerSize, sourceSize - sourceCornerSize, sourceCenterSize, sourceCornerSize, innerLeft, innerBottom, innerRight - innerLeft, cornerPixelSize, ref state);

        DrawAtlasRegion(0, sourceCornerSize, sourceCornerSize, sourceCenterSize, screenX, innerTop, cornerPixelSize, innerBottom - innerTop, ref state);
        DrawAtlasRegion(sourceSize - sourceCornerSize, sourceCornerSize, sourceCornerSize, sourceCenterSize, innerRight, innerTop, cornerPixelSize, innerBottom - innerTop, ref state);

        DrawAtlasRegion(sourceCornerSize, sourceCornerSize, sourceCenterSize, sourceCenterSize, innerLeft, innerTop, innerRight - innerLeft, innerBottom - innerTop, ref state);
    }

    /// <summary>
    /// Layers a bubble in three passes: a drop shadow offset by (thickness, 2*thickness), a
    /// full-size gradient rim, then an inner glowing panel inset by thickness. All alphas pass
    /// through ScaleByFraction with opacityScale.
    /// </summary>
    private void DrawBubble(int x, int y, int width, int height, float radius, int thickness, Color? fillColor = null, float opacityScale = 1f)
    {
        FloatValueState opacity = default;
        opacity.Value = opacityScale;
        // Thickness is at least 1, so the inner panel is always inset.
        thickness = Math.Max(1, thickness);
        var fill = fillColor.GetValueOrDefault();
        var hasFill = fillColor.HasValue;

        DrawNinePatchPanel(x + thickness, y + thickness * 2, width, height, radius, UiTheme.Premul(0, 0, 0, ScaleByFraction(58, ref opacity)));

        // With a fill, the rim runs from a mix of the fill with 236 down to a third of the fill.
        // Without one, fixed teal tones are used.
        DrawGradientPanel(x, y, width, height, radius,
            hasFill
                ? UiTheme.Premul(Midpoint(fill.R, 236), Midpoint(fill.G, 236), Midpoint(fill.B, 236), ScaleByFraction(148, ref opacity))
                : UiTheme.Premul(178, 222, 230, ScaleByFraction(94, ref opacity)),
            hasFill
                ? UiTheme.Premul(fill.R / 3, fill.G / 3, fill.B / 3, ScaleByFraction(78, ref opacity))
                : UiTheme.Premul(32, 78, 88, ScaleByFraction(58, ref opacity)),
            (byte)10);

        // The inner panel's radius shrinks by thickness, with a floor of 1, so it follows the
        // rim's curve. Its glow uses the fill color, or a fixed cyan when there is none.
        DrawShadowedPanel(x + thickness, y + thickness, width - thickness * 2, height - thickness * 2, MathF.Max(1f, radius - thickness),
            hasFill
                ? UiTheme.Premul(fill.R / 6 + 16, fill.G / 6 + 16, fill.B / 6 + 20, ScaleByFraction(150, ref opacity))
                : UiTheme.Premul(24, 46, 50, ScaleByFraction(142, ref opacity)),
            hasFill
                ? UiTheme.Premul(fill.R / 12, fill.G / 12, fill.B / 12 + 14, ScaleByFraction(206, ref opacity))
                : UiTheme.Premul(2, 14, 22, ScaleByFraction(202, ref opacity)),
            hasFill ? fill : new Color(20, 166, 190),
            hasFill ? (byte)88 : (byte)72,
            (byte)10);
    }

    /// <summary>
    /// A square bubble with radius half its size renders as a circle. The rim is 4.5% of the size:
    /// size 72 gives round(3.24) = 3.
    /// </summary>
    private void DrawBubbleAt(float x, float y, float size, Color? fillColor = null)
    {
        var thickness = Math.Max(1, (int)MathF.Round(size * 0.045f));
        // Unfilled bubbles are drawn at 0.72 opacity.
        DrawBubble((int)x, (int)y, (int)size, (int)size, size * 0.5f, thickness, fillColor, fillColor.HasValue ? 1f : 0.72f);
    }

    /// <summary>
    /// Draws a rounded panel rasterized once per parameter set into gradientPanelCache. The panel
    /// has a vertical gradient, an optional sheen band and a glow rising from below, then is drawn
    /// 1:1 at the rounded position.
    /// </summary>
    private void DrawShadowedPanel(float x, float y, float width, float height, float radius, Color topColor, Color bottomColor, Color glowColor, byte glowStrength, byte sheenStrength)
    {
        var pixelWidth = Math.Max(1, (int)MathF.Round(width));
        var pixelHeight = Math.Max(1, (int)MathF.Round(height));
        // The radius is rounded and clamped to 1..half the shorter side. For 40 by 30 with radius
        // 50, the result is 15.
        var pixelRadius = Math.Clamp((int)MathF.Round(radius), 1, Math.Max(1, Math.Min(pixelWidth, pixelHeight) / 2));
        // Every parameter that affects pixels is part of the key, so any change creates a new
        // texture instead of reusing a stale one.
        var key = new HudGlowKey(pixelWidth, pixelHeight, pixelRadius, topColor.PackedValue, bottomColor.PackedValue, glowColor.PackedValue, glowStrength, sheenStrength);
        if (!gradientPanelCache.TryGetValue(key, out var entry))
        {
            var pixels = new Color[pixelWidth * pixelHeight];
            var centerX = pixelWidth * 0.5f;
            var centerY = pixelHeight * 0.5f;
            var innerHalfWidth = Math.Max(0.01f, centerX - pixelRadius);
            var innerHalfHeight = Math.Max(0.01f, centerY - pixelRadius);
            var glowCenterX = pixelWidth * 0.55f;
            // The glow centre sits slightly below the bottom edge and right of centre, so the glow
            // brightens the lower part most.
            var glowCenterY = pixelHeight * 1.08f;
            var glowRadius = MathF.Max(pixelWidth * 0.62f, pixelHeight * 1.45f);
            var glowAmount = glowStrength / 255f;

            for (var row = 0; row < pixelHeight; row++)
            {
                var verticalPosition = pixelHeight <= 1 ? 0f : (float)row / (pixelHeight - 1);
                // Rows blend from top to bottom color with smoothstep easing.
                var rowColor = LerpColor(topColor, bottomColor, verticalPosition * verticalPosition * (3f - 2f * verticalPosition));
                if (sheenStrength > 0)
                {
                    var sheen = MathF.Max(0f, 1f - MathF.Abs(verticalPosition - 0.18f) / 0.22f) * sheenStrength / 255f;
                    // The sheen moves each row toward (A, A, A, A), which is white at the row's
                    // own alpha in premultiplied terms. It peaks at row 0.18 and fades out 0.22
                    // either side.
                    rowColor = LerpColorKeepAlpha(rowColor, new Color(rowColor.A, rowColor.A, rowColor.A, rowColor.A), sheen);
                }

                for (var column = 0; column < pixelWidth; column++)
                {
                    var pixel = rowColor;
                    if (glowAmount > 0f)
                    {
                        var glowDx = column + 0.5f - glowCenterX;
                        var glowDy = row + 0.5f - glowCenterY;
                        // Radial falloff is smoothstepped and then squared, so the glow fades
                        // quickly away from its centre, scaled by glowStrength/255.
                        var falloff = Math.Clamp(1f - MathF.Sqrt(glowDx * glowDx + glowDy * glowDy) / glowRadius, 0f, 1f);
                        var glow = falloff * falloff * (3f - 2f * falloff);
                        glow = glow * glow * glowAmount;
                        // The glow color is premultiplied by the pixel's alpha so the blend stays
                        // in premultiplied space. Alpha is then raised by up to 70.
                        var glowPixel = new Color((byte)(glowColor.R * pixel.A / 255), (byte)(glowColor.G * pixel.A / 255), (byte)(glowColor.B * pixel.A / 255), pixel.A);
                        pixel = LerpColorKeepAlpha(pixel, glowPixel, glow);
                        pixel.A = (byte)Math.Clamp(pixel.A + glow * 70f, 0f, 255f);
                    }

                    var dx = MathF.Abs(column + 0.5f - centerX) - innerHalfWidth;
                    var dy = MathF.Abs(row + 0.5f - centerY) - innerHalfHeight;
                    var outsideX = MathF.Max(dx, 0f);
                    var outsideY = MathF.Max(dy, 0f);
                    var distance = MathF.Sqrt(outsideX * outsideX + outsideY * outsideY) + MathF.Min(MathF.Max(dx, dy), 0f) - pixelRadius;
                    // The same rounded-rectangle distance coverage as the pill texture, with an
                    // inner half height added, antialiases the edge.
                    pixels[row * pixelWidth + column] = ScaleColor(pixel, Math.Clamp(0.5f - distance, 0f, 1f));
                }
            }

            var texture = new Texture2D(GraphicsDevice, pixelWidth, pixelHeight);
            texture.SetData(pixels);
            // Eviction runs before the new entry is inserted, so it cannot dispose the texture
            // being created.
            EvictStaleEntries(gradientPanelCache);
            entry = new TextureFader { Texture = texture };
            gradientPanelCache[key] = entry;
        }

        // Opacity stores the last-used elapsedTime, which EvictStaleEntries compares against.
        entry.Opacity = elapsedTime;
        spriteBatch.Draw(entry.Texture, new Rectangle((int)MathF.Round(x), (int)MathF.Round(y), pixelWidth, pixelHeight), Color.White);
    }

    /// <summary>
    /// Same cache-and-draw flow as DrawShadowedPanel, but the pixels come from
    /// CreateRoundedPanelTexture and are stored in panelCache.
    /// </summary>
    private void DrawGradientPanel(float x, float y, float width, float height, float radius, Color topColor, Color bottomColor, byte sheen = 0)
    {
        var pixelWidth = Math.Max(1, (int)MathF.Round(width));
        var pixelHeight = Math.Max(1, (int)MathF.Round(height));
        var pixelRadius = Math.Clamp((int)MathF.Round(radius), 1, Math.Max(1, Math.Min(pixelWidth, pixelHeight) / 2));
        var key = new HudGradientKey(pixelWidth, pixelHeight, pixelRadius, topColor.PackedValue, bottomColor.PackedValue, sheen);
        if (!panelCache.TryGetValue(key, out var entry))
        {
            var texture = CreateRoundedPanelTexture(pixelWidth, pixelHeight, pixelRadius, topColor, bottomColor, sheen);
            EvictStaleEntries(panelCache);
            entry = new TextureFader { Texture = texture };
            panelCache[key] = entry;
        }

        entry.Opacity = elapsedTime;
        spriteBatch.Draw(entry.Texture, new Rectangle((int)MathF.Round(x), (int)MathF.Round(y), pixelWidth, pixelHeight), Color.White);
    }

    /// <summary>
    /// Runs only once a cache holds 64 or more entries. It disposes and removes every entry whose
    /// last-used time is more than 1 behind elapsedTime. If none are stale, the cache keeps
    /// growing.
    /// </summary>
    private void EvictStaleEntries<TKey>(Dictionary<TKey, TextureFader> cache) where TKey : notnull
    {
        if (cache.Count < 64) return;

        // Keys are collected first because a Dictionary cannot be modified while it is being
        // enumerated. The list is allocated only when a stale entry is found.
        List<TKey>? staleKeys = null;
        foreach (var entry in cache)
        {
            if (elapsedTime - entry.Value.Opacity > 1f)
                (staleKeys ??= new List<TKey>()).Add(entry.Key);
        }

        if (staleKeys == null) return;

        foreach (var key in staleKeys)
        {
            // The cache owns its textures, so each is disposed before its entry is dropped.
            cache[key].Texture.Dispose();
            cache.Remove(key);
        }
    }
}

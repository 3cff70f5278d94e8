/*
 * Draws the mobile status pill (clock, battery, signal) and the HUD's gauge and bar widgets, and
 * keeps the text measuring and number formatting helpers they share. DrawHud sizes every element
 * from one scale factor, places the pill against the toolbar and safe insets, and may push it
 * below the shared barsBottom field. DrawGauge and DrawExperienceBar draw numbers through
 * GetTextLayout and DrawLayoutText, which put each digit in a cell as wide as the widest digit, so
 * changing values do not shift sideways. The char, layout and number caches are emptied all at
 * once when they pass their size limit. Every draw goes through spriteBatch, so these methods must
 * run between its Begin and End.
 */
using System.Runtime.InteropServices;
using FontStashSharp;

namespace Canvas;

public partial class MainGame : Microsoft.Xna.Framework.Game
{
    private void DrawHud(Microsoft.Xna.Framework.Graphics.Viewport viewport, float scale)
    {
        FontDrawState state = default;

        state.Owner = this;
        // Draws nothing unless on a mobile platform with showMobileStatusHud set and a font loaded.
        if (!IsMobilePlatform() || !showMobileStatusHud || fontSystem == null)
            return;

        // Clamped to at least 1 so the pill never shrinks below its base size; every size below is
        // a base pixel value times this factor.
        state.Size = System.MathF.Max(1f, scale);
        bool portrait = viewport.Height > viewport.Width;
        // Font size grows with scale but never drops below 10; at scale 1, (int)10.5 gives 10, and
        // at scale 2 it gives 21.
        state.Font = (fallbackFontSystem ?? fontSystem).GetFont(System.Math.Max(10, (int)(10.5f * state.Size)));

        string clock = System.DateTime.Now.ToString("HH:mm");
        float? level = Battery?.GetScaleFactor();
        bool charging = Battery?.GetHighDensity() ?? false;
        // The level is clamped to 0..1 and rounded to a whole percent, so 0.456 shows as "46%";
        // with no level it falls back to "--%".
        string levelText = level.HasValue
            ? ((int)System.MathF.Round(System.Math.Clamp(level.Value, 0f, 1f) * 100f)) + "%"
            : "--%";
        GetSignalStatus(out var signalColor, out var signalBars);
        var clockSize = state.Font.MeasureString(clock);
        var levelSize = state.Font.MeasureString(levelText);
        float padding = 7f * state.Size;
        float gap = 5f * state.Size;
        float batteryWidth = 21f * state.Size;
        float batteryHeight = 10.5f * state.Size;
        float signalWidth = 16f * state.Size;
        float signalHeight = 11.5f * state.Size;
        // Height is the larger of a 22-unit minimum and the taller text plus 7 units, so a large
        // font widens the pill instead of clipping.
        float height = System.MathF.Max(22f * state.Size, System.MathF.Max(clockSize.Y, levelSize.Y) + 7f * state.Size);
        // Width is the sum of the pieces drawn left to right below: padding, clock, gap, battery
        // body, a 2.5-unit spacer, level text, gap, signal, padding.
        float width = padding * 2f + clockSize.X + gap + batteryWidth + 2.5f * state.Size + levelSize.X + gap + signalWidth;
        var toolbar = GetToolbarBounds(viewport);
        float rightMargin = System.MathF.Max(8f * state.Size, GetSafeRight(portrait) + 8f * state.Size);
        float leftMargin = System.MathF.Max(8f * state.Size, GetSafeTop(portrait) + 8f * state.Size);
        float spacing = 8f * state.Size;
        float x;
        float y;

        // In portrait the pill goes to the right edge or beside the toolbar, chosen from
        // WindowBounds.Left; in landscape it always sits left of the toolbar and is vertically
        // centred on it.
        if (portrait)
        {
            if (System.OperatingSystem.IsIOS() && global::App.Region.WindowBounds.Left >= 52f * state.Size)
            {
                x = viewport.Width - rightMargin - width;
                // The pill is centred vertically in a band as tall as WindowBounds.Left, but never
                // closer than 4 units to the top.
                y = System.MathF.Max(4f * state.Size, (global::App.Region.WindowBounds.Left - height) * 0.5f);
            }
            else if (global::App.Region.WindowBounds.Left > 0f)
            {
                x = toolbar.X - spacing - width;
                y = toolbar.Y + (toolbar.Height - height) * 0.5f;
            }
            else
            {
                x = viewport.Width - rightMargin - width;
                y = 8f * state.Size;
            }
        }
        else
        {
            x = toolbar.X - spacing - width;
            y = System.MathF.Max(8f * state.Size, toolbar.Y + (toolbar.Height - height) * 0.5f);
        }

        // The upper bound is raised to at least leftMargin because Math.Clamp throws when min
        // exceeds max, which would happen on a viewport narrower than the pill plus both margins.
        x = System.Math.Clamp(x, leftMargin, System.Math.Max(leftMargin, viewport.Width - rightMargin - width));

        // When the pill starts left of the reserved region and above barsBottom, it is moved 6
        // units below barsBottom, and barsBottom then records the pill's bottom edge.
        if (avoidOverlap)
        {
            float reserved = System.MathF.Max(12f * state.Size, GetSafeTop(portrait) + 4f * state.Size) + 236f * state.Size;
            if (x < reserved && y < barsBottom)
            {
                y = barsBottom + 6f * state.Size;
                barsBottom = (int)(y + height);
            }
        }

        float radius = height * 0.5f;

        // Three stacked layers: a faint black shadow shifted down-right, a steel border, and a
        // gradient body inset by one unit on every side.
        DrawNinePatchPanel(x + state.Size, y + state.Size * 1.4f, width, height, radius, new Microsoft.Xna.Framework.Color(0, 0, 0, 42));
        DrawNinePatchPanel(x, y, width, height, radius, global::App.Region.UiColors.Steel(30));
        DrawGradientPanel(x + state.Size, y + state.Size, width - state.Size * 2f, height - state.Size * 2f,
            System.MathF.Max(1f, radius - state.Size),
            global::App.Region.UiColors.Premul(9, 17, 29, 168), global::App.Region.UiColors.Premul(5, 11, 21, 150), 2);

        float cursorX = x + padding;
        float textY = y + (height - clockSize.Y) * 0.5f;
        DrawShadowedString(clock, new Microsoft.Xna.Framework.Vector2(cursorX, textY), new Microsoft.Xna.Framework.Color(232, 244, 250), ref state);
        // cursorX moves right by each element's width plus its gap, in the same order as the width
        // sum above, so the last element ends one padding short of the right edge.
        cursorX += clockSize.X + gap;

        float batteryY = y + (height - batteryHeight) * 0.5f;
        // Battery outline, dark interior inset one unit, then a small nub centred vertically on
        // the right side.
        DrawNinePatchPanel(cursorX, batteryY, batteryWidth, batteryHeight, batteryHeight * 0.3f, global::App.Region.UiColors.Steel(112));
        DrawNinePatchPanel(cursorX + state.Size, batteryY + state.Size, batteryWidth - state.Size * 2f, batteryHeight - state.Size * 2f, System.MathF.Max(1f, batteryHeight * 0.22f), global::App.Region.UiColors.Premul(3, 8, 14, 188));
        DrawNinePatchPanel(cursorX + batteryWidth + state.Size * 0.5f, batteryY + batteryHeight * 0.3f, System.MathF.Max(1f, state.Size * 1.7f), batteryHeight * 0.4f, System.MathF.Max(1f, state.Size * 0.65f), global::App.Region.UiColors.Steel(112));

        if (level.HasValue)
        {
            float fraction = System.Math.Clamp(level.Value, 0f, 1f);
            // Fill turns red at 18% or below; otherwise it is cyan, drawn more opaque (218 vs 174)
            // while charging.
            var fillColor = fraction <= 0.18f ? new Microsoft.Xna.Framework.Color(235, 112, 120) : global::App.Region.UiColors.Cyan(charging ? 218 : 174);
            float maxFill = batteryWidth - state.Size * 4f;
            // The fill is at least one unit wide, so 0% still shows a sliver; at scale 1 maxFill
            // is 21 - 4 = 17, and 50% gives 8.5.
            float fillWidth = System.MathF.Max(state.Size, maxFill * fraction);

            DrawNinePatchPanel(cursorX + state.Size * 2f, batteryY + state.Size * 2f, fillWidth, System.MathF.Max(1f, batteryHeight - state.Size * 4f), System.MathF.Min(fillWidth * 0.5f, System.MathF.Max(1f, batteryHeight * 0.16f)), fillColor);

            if (charging)
                DrawCheckmark(cursorX + batteryWidth * 0.52f, batteryY + batteryHeight * 0.5f, batteryHeight * 0.72f, state.Size);
        }

        cursorX += batteryWidth + 2.5f * state.Size;
        DrawShadowedString(levelText, new Microsoft.Xna.Framework.Vector2(cursorX, y + (height - levelSize.Y) * 0.5f),
            charging ? new Microsoft.Xna.Framework.Color(226, 249, 255) : new Microsoft.Xna.Framework.Color(210, 228, 238), ref state);
        cursorX += levelSize.X + gap;

        // signalBars runs 0..4 while DrawSegmentedBar draws three segments, so any count of 3 or
        // more lights all three.
        DrawSegmentedBar(cursorX, y + (height - signalHeight) * 0.5f, signalWidth, signalHeight, signalBars, signalColor, state.Size);
    }

    /// <summary>
    /// Draws a three-segment polyline: from upper right down to a point left of centre, a short
    /// horizontal step right, then down to lower left.
    /// </summary>
    private void DrawCheckmark(float centerX, float centerY, float size, float scale)
    {
        var top = new Microsoft.Xna.Framework.Vector2(centerX + size * 0.16f, centerY - size * 0.48f);
        var middleLeft = new Microsoft.Xna.Framework.Vector2(centerX - size * 0.13f, centerY - size * 0.03f);
        var middleRight = new Microsoft.Xna.Framework.Vector2(centerX + size * 0.08f, centerY - size * 0.03f);
        var bottom = new Microsoft.Xna.Framework.Vector2(centerX - size * 0.16f, centerY + size * 0.48f);
        float thickness = System.MathF.Max(1.4f * scale, size * 0.15f);
        // The shadow is offset by at least (0.7, 0.8) pixels so it stays visible at small scales;
        // shadow strokes are drawn first so the light strokes cover them.
        var shadowOffset = new Microsoft.Xna.Framework.Vector2(System.MathF.Max(0.7f, scale * 0.35f), System.MathF.Max(0.8f, scale * 0.45f));
        DrawLine(top + shadowOffset, middleLeft + shadowOffset, thickness, new Microsoft.Xna.Framework.Color(0, 18, 28, 190));
        DrawLine(middleLeft + shadowOffset, middleRight + shadowOffset, thickness, new Microsoft.Xna.Framework.Color(0, 18, 28, 190));
        DrawLine(middleRight + shadowOffset, bottom + shadowOffset, thickness, new Microsoft.Xna.Framework.Color(0, 18, 28, 190));
        var color = new Microsoft.Xna.Framework.Color(238, 252, 255);
        DrawLine(top, middleLeft, thickness, color);
        DrawLine(middleLeft, middleRight, thickness, color);
        DrawLine(middleRight, bottom, thickness, color);
    }

    /// <summary>
    /// Draws three rounded bars rising left to right and bottom-aligned, with heights of 38%, 62%
    /// and 86% of height; bars below index bars use color, the others use dim steel.
    /// </summary>
    private void DrawSegmentedBar(float x, float y, float width, float height, int bars, Microsoft.Xna.Framework.Color color, float scale)
    {
        // Bar width and gap both have a floor of 1.5 units; for width 16 at scale 1 they come to
        // 2.88 and 2.24.
        float barWidth = System.MathF.Max(1.5f * scale, width * 0.18f);
        float barGap = System.MathF.Max(1.5f * scale, width * 0.14f);

        for (int i = 0; i < 3; i++)
        {
            float barHeight = height * (0.38f + i * 0.24f);
            float barX = x + i * (barWidth + barGap);
            float barY = y + height - barHeight;
            var barColor = i < bars ? color : global::App.Region.UiColors.Steel(54);
            DrawNinePatchPanel(barX, barY, barWidth, barHeight, barWidth * 0.5f, barColor);
        }

        // With no bars a diagonal slash is drawn over the segments: a dark line first, then the
        // coloured line a little above it.
        if (bars == 0)
        {
            float thickness = System.MathF.Max(1.25f * scale, height * 0.12f);
            DrawLine(new Microsoft.Xna.Framework.Vector2(x - scale * 0.3f, y + height * 0.16f), new Microsoft.Xna.Framework.Vector2(x + width * 0.82f, y + height), thickness, new Microsoft.Xna.Framework.Color(0, 0, 0, 150));
            DrawLine(new Microsoft.Xna.Framework.Vector2(x - scale * 0.3f, y + height * 0.1f), new Microsoft.Xna.Framework.Vector2(x + width * 0.82f, y + height * 0.94f), thickness, color);
        }
    }

    /// <summary>
    /// Returns the pixel width for a label and amount: 10 units padding, label, 12 units gap,
    /// amount text, 12 units padding, using the same starting font sizes as DrawGauge with each
    /// text width rounded up.
    /// </summary>
    private int MeasureLabelWidth(int height, long amount, string label = "BN")
    {
        CounterState state = default;
        state.Value = height;

        var labelFont = (fallbackFontSystem ?? fontSystem).GetFont(System.Math.Max(10, (int)(state.Value * 0.43f)));
        var valueFont = (fallbackFontSystem ?? fontSystem).GetFont(System.Math.Max(11, (int)(state.Value * 0.55f)));

        return ScaleUnit(10f, ref state)
               + (int)System.MathF.Ceiling(labelFont.MeasureString(label).X)
               + ScaleUnit(12f, ref state)
               + (int)System.MathF.Ceiling(MeasureTextWidth(valueFont, FormatNumber(amount)))
               + ScaleUnit(12f, ref state);
    }

    private void DrawGauge(int x, int y, int width, int height, long amount, string label = "BN",
        Microsoft.Xna.Framework.Color? labelColor = null, Microsoft.Xna.Framework.Color? fillColor = null)
    {
        HandleScale state = default;
        state.Value = height;

        string amountText = FormatNumber(amount);
        int leftPadding = ScaleUnit(10f, ref state);
        int rightPadding = ScaleUnit(12f, ref state);

        // The corner radius is 42% of height, so a 40-pixel gauge gets rounded ends of radius
        // 16.8.
        float radius = state.Value * 0.42f;
        DrawNinePatchPanel(x + ScaleUnit(1f, ref state), y + ScaleUnit(2f, ref state), width, state.Value, radius, global::App.Region.UiColors.Premul(0, 0, 0, 54));
        DrawGradientPanel(x, y, width, state.Value, radius, global::App.Region.UiColors.Premul(166, 211, 222, 70), global::App.Region.UiColors.Premul(20, 51, 65, 50), 3);

        float innerX = x + ScaleUnit(1f, ref state);
        float innerY = y + ScaleUnit(1f, ref state);
        float innerWidth = width - ScaleUnit(2f, ref state);
        float innerHeight = state.Value - ScaleUnit(2f, ref state);
        float innerRadius = System.MathF.Max(1f, radius - ScaleUnit(1f, ref state));
        var innerTop = global::App.Region.UiColors.Premul(16, 28, 35, 164);
        var innerBottom = global::App.Region.UiColors.Premul(2, 9, 15, 220);

        // The inner panel is inset one unit from the rim and filled with fillColor, which defaults
        // to blue when none is given.
        DrawShadowedPanel(innerX, innerY, innerWidth, innerHeight, innerRadius, innerTop, innerBottom, fillColor ?? new Microsoft.Xna.Framework.Color(22, 146, 192), 30, 4);

        var labelFont = (fallbackFontSystem ?? fontSystem).GetFont(System.Math.Max(10, (int)(state.Value * 0.43f)));
        var labelSize = labelFont.MeasureString(label);
        // The label sits at the left padding, centred vertically by its ink bounds; labelColor
        // defaults to gold.
        DrawShadowedText(labelFont, label, new Microsoft.Xna.Framework.Vector2(x + leftPadding, CenterTextY(labelFont, label, y, state.Value)), labelColor ?? new Microsoft.Xna.Framework.Color(228, 199, 124), ScaleUnit(1f, ref state));

        int fontSize = System.Math.Max(11, (int)(state.Value * 0.55f));
        int minFontSize = System.Math.Max(9, (int)(state.Value * 0.42f));
        var amountFontSystem = fallbackFontSystem ?? fontSystem;
        var amountFont = amountFontSystem.GetFont(fontSize);
        // Room for the amount is what remains after the left padding, label, a 12-unit gap and the
        // right padding.
        float available = width - leftPadding - labelSize.X - ScaleUnit(12f, ref state) - rightPadding;
        // The amount font shrinks one size at a time until the text fits or the floor is reached;
        // for height 40 it starts at 22 and stops at 16, after which the text may overflow.
        while (fontSize > minFontSize && MeasureTextWidth(amountFont, amountText) > available)
            amountFont = amountFontSystem.GetFont(--fontSize);
        float amountWidth = MeasureTextWidth(amountFont, amountText);
        // The amount is right-aligned against the right padding and drawn with tabular digits
        // through DrawLayoutText.
        DrawLayoutText(amountFont, amountText, new Microsoft.Xna.Framework.Vector2(x + width - rightPadding - amountWidth, CenterTextY(amountFont, amountText, y, state.Value)), new Microsoft.Xna.Framework.Color(255, 244, 210), ScaleUnit(1f, ref state));
    }

    /// <summary>
    /// Draws the text four times in translucent black, shifted by outline pixels left, right, up
    /// and down, and then once in color on top.
    /// </summary>
    private void DrawOutlinedText(FontStashSharp.SpriteFontBase font, string text, Microsoft.Xna.Framework.Vector2 pos,
        Microsoft.Xna.Framework.Color color, int outline = 1)
    {
        var shadow = new Microsoft.Xna.Framework.Color(0, 0, 0, 190);
        spriteBatch.DrawString(font, text, new Microsoft.Xna.Framework.Vector2(pos.X - outline, pos.Y), shadow);
        spriteBatch.DrawString(font, text, new Microsoft.Xna.Framework.Vector2(pos.X + outline, pos.Y), shadow);
        spriteBatch.DrawString(font, text, new Microsoft.Xna.Framework.Vector2(pos.X, pos.Y - outline), shadow);
        spriteBatch.DrawString(font, text, new Microsoft.Xna.Framework.Vector2(pos.X, pos.Y + outline), shadow);
        spriteBatch.DrawString(font, text, pos, color);
    }

    private void DrawShadowedText(FontStashSharp.SpriteFontBase font, string text, Microsoft.Xna.Framework.Vector2 pos,
        Microsoft.Xna.Framework.Color color, int outline)
    {
        DrawOutlinedText(font, text, pos, color, outline);
        // After the outline the text is drawn again shifted sideways by at least 0.45 pixels to
        // thicken the strokes; outline 2 gives 0.64.
        float offset = System.MathF.Max(0.45f, outline * 0.32f);
        spriteBatch.DrawString(font, text, new Microsoft.Xna.Framework.Vector2(pos.X - offset, pos.Y), color);
        spriteBatch.DrawString(font, text, new Microsoft.Xna.Framework.Vector2(pos.X + offset, pos.Y), color);
        spriteBatch.DrawString(font, text, pos, color);
    }

    /// <summary>
    /// Draws a labelled horizontal bar filled to value/maximum, with an optional pending segment,
    /// glow, sweeping shine and numeric readout; a label of "EXP" turns off the low-value colours
    /// and the pending segment and shows a percentage.
    /// </summary>
    private void DrawExperienceBar(int x, int y, int width, int height, int value, int maximum,
        string label, Microsoft.Xna.Framework.Color fillTop, Microsoft.Xna.Framework.Color fillBottom,
        float pending = -1f, float shine = 0f)
    {
        GaugeScale state = default;
        state.Index = height;

        var isExperience = label == "EXP";
        // Math.Max(1, maximum) avoids dividing by zero; a maximum of 0 or less is treated as 1, so
        // any positive value reads as full.
        var ratio = System.Math.Clamp((float)value / System.Math.Max(1, maximum), 0f, 1f);
        // Only non-"EXP" bars can go low, at 20% or less, which switches the label, track and text
        // to red tones.
        var isLow = (!isExperience) && (ratio <= 0.2f);
        var labelFont = (fallbackFontSystem ?? fontSystem).GetFont(System.Math.Max(10, (int)(state.Index * 0.57f)));
        int labelWidth = ScaleUnit(38f, ref state);
        var labelSize = labelFont.MeasureString(label);
        // The label is right-aligned inside a 38-unit column, 6 units from its right edge, so
        // labels of different widths line up against the bar.
        DrawShadowedText(labelFont, label, new Microsoft.Xna.Framework.Vector2(x + labelWidth - ScaleUnit(6f, ref state) - labelSize.X, CenterTextY(labelFont, label, y, state.Index)), isExperience
            ? new Microsoft.Xna.Framework.Color(174, 230, 244)
            : (isLow ? new Microsoft.Xna.Framework.Color(255, 78, 88) : new Microsoft.Xna.Framework.Color(247, 130, 136)), ScaleUnit(1f, ref state));

        int barX = x + labelWidth;
        int barWidth = width - labelWidth;
        int barHeight = ScaleUnit(16f, ref state);
        // The 16-unit track is centred vertically in the row; integer division rounds odd
        // leftovers down.
        int barY = y + (state.Index - barHeight) / 2;
        float barRadius = barHeight * 0.5f;
        DrawNinePatchPanel(barX, barY + ScaleUnit(2f, ref state), barWidth, barHeight, barRadius, global::App.Region.UiColors.Premul(0, 0, 0, 76));
        DrawGradientPanel(barX, barY, barWidth, barHeight, barRadius, isLow ? global::App.Region.UiColors.Premul(238, 92, 102, 118) : global::App.Region.UiColors.Premul(148, 196, 210, 94),
            isLow ? global::App.Region.UiColors.Premul(72, 20, 27, 132) : global::App.Region.UiColors.Premul(17, 48, 62, 112), 4);

        int inset = ScaleUnit(2f, ref state);
        int fillX = barX + inset;
        int fillY = barY + inset;
        int fillWidth = barWidth - inset * 2;
        int fillHeight = barHeight - inset * 2;
        // A dark inner panel inset one unit covers the track's centre, leaving the track gradient
        // visible only as a thin rim.
        DrawGradientPanel(barX + ScaleUnit(1f, ref state), barY + ScaleUnit(1f, ref state), barWidth - ScaleUnit(2f, ref state), barHeight - ScaleUnit(2f, ref state),
            System.MathF.Max(1f, barRadius - ScaleUnit(1f, ref state)), global::App.Region.UiColors.Premul(2, 8, 13, 228), isLow ? global::App.Region.UiColors.Premul(30, 8, 12, 222) : global::App.Region.UiColors.Premul(5, 20, 29, 220), 0);

        // A pending value of 0 or more overrides the target and is clamped to 0..1; the default of
        // -1 means no pending value, so target equals the ratio.
        float target = pending >= 0f ? System.Math.Clamp(pending, 0f, 1f) : ratio;
        // Pending is shown only when the target exceeds the ratio by more than 0.002; the fill
        // then stays at the ratio and the gap up to the target is drawn separately. For "EXP" bars
        // the fill goes straight to the target.
        var hasPending = (!isExperience) && target > ratio + 0.002f;
        float shown = hasPending ? ratio : target;
        int fillLength = (int)System.Math.Round(fillWidth * shown);

        // Any nonzero value gets a fill at least half the fill height long, so the rounded end
        // stays visible; with fillWidth 100, height 12 and a 1% ratio, 1 pixel becomes 6.
        if (value > 0 && shown > 0f)
            fillLength = System.Math.Max(fillLength, fillHeight / 2);

        if (hasPending)
        {
            float pendingStart = fillX + fillLength;
            float pendingEnd = fillX + fillWidth * target;
            float halfHeight = fillHeight * 0.5f;
            // The pending strip starts no further left than 0.6 of the half height into the fill,
            // and its end is capped at the fill's right edge.
            pendingStart = System.MathF.Max(pendingStart, fillX + halfHeight * 0.6f);
            pendingEnd = System.MathF.Min(pendingEnd, fillX + fillWidth);
            DrawTextureSpan(pendingStart, fillY, pendingEnd - pendingStart, fillHeight, pendingStart, pendingEnd, new Microsoft.Xna.Framework.Color(255, 236, 236), 46, true);
        }

        if (fillLength > 0)
        {
            // The gradient texture is made for the full fillWidth, and DrawHorizontalStrip
            // receives both the visible length and that full width.
            var fillTexture = CreateGradientTexture(label, fillWidth, fillHeight, fillTop, fillBottom);
            if (fillTexture != null)
                DrawHorizontalStrip(fillTexture, fillX, fillY, fillLength, fillHeight, fillWidth);

            if (fillLength > ScaleUnit(5f, ref state))
            {
                float glowWidth = ScaleUnit(14f, ref state);
                // A 14-unit glow ends at the fill's leading edge and is clipped to the filled
                // range, so it cannot spill into empty track.
                DrawTextureSpan(fillX + fillLength - glowWidth, fillY, glowWidth, fillHeight, fillX, fillX + fillLength,
                    isExperience ? new Microsoft.Xna.Framework.Color(198, 246, 255) : new Microsoft.Xna.Framework.Color(255, 218, 220),
                    isExperience ? 38 : 30, false);
            }

            if (shine > 0.01f && fillLength > ScaleUnit(8f, ref state))
            {
                // shine counts down from 1 to 0 while progress counts up, so the 28-unit band
                // sweeps from just left of the fill (shineX = fillX - shineWidth) to just past its
                // end (shineX = fillX + fillLength), clipped to the fill.
                float progress = 1f - System.Math.Clamp(shine, 0f, 1f);
                float shineWidth = ScaleUnit(28f, ref state);
                float shineX = fillX + (progress * (fillLength + shineWidth)) - shineWidth;
                DrawTextureSpan(shineX, fillY, shineWidth, fillHeight, fillX, fillX + fillLength, Microsoft.Xna.Framework.Color.White, 42, false);
            }
        }

        int highlightHeight = System.Math.Max(1, fillHeight / 4);
        // A gradient from translucent black to transparent over the top quarter of the fill area
        // darkens its upper edge; it is drawn whether or not there is any fill.
        DrawGradientPanel(fillX, fillY, fillWidth, highlightHeight, System.MathF.Min(fillHeight * 0.5f, highlightHeight * 0.5f),
            global::App.Region.UiColors.Premul(0, 0, 0, 78), global::App.Region.UiColors.Premul(0, 0, 0, 0), 0);

        if (!IsFeatureEnabled("showExpNumbers"))
            return;

        // "EXP" shows the displayed fraction as a percentage with at most one decimal plus "%";
        // other bars show the value and " / maximum".
        string valueText = isExperience ? FormatDecimal(shown * 100f) : FormatNumber(value);
        string suffixText = isExperience ? "%" : FormatTotal(maximum);
        int fontSize = System.Math.Max(9, (int)(barHeight * 0.72f));
        int minFontSize = System.Math.Max(8, (int)(barHeight * 0.54f));
        var valueFontSystem = fallbackFontSystem ?? fontSystem;
        // The suffix always uses fontSystem, not the fallback, one size below the value font but
        // never below the floor.
        var suffixFontSystem = fontSystem;
        var valueFont = valueFontSystem.GetFont(fontSize);
        var suffixFont = suffixFontSystem.GetFont(System.Math.Max(minFontSize, fontSize - 1));
        float available = barWidth - ScaleUnit(12f, ref state);
        // Both fonts shrink together until value and suffix fit within the bar minus 12 units, or
        // the value font reaches the floor.
        while (fontSize > minFontSize && MeasureTextWidth(valueFont, valueText) + MeasureTextWidth(suffixFont, suffixText) > available)
        {
            fontSize--;
            valueFont = valueFontSystem.GetFont(fontSize);
            suffixFont = suffixFontSystem.GetFont(System.Math.Max(minFontSize, fontSize - 1));
        }

        float valueWidth = MeasureTextWidth(valueFont, valueText);
        float suffixWidth = MeasureTextWidth(suffixFont, suffixText);
        // The value and suffix together are right-aligned 8 units inside the bar's right end, with
        // the suffix placed directly after the value.
        float textX = barX + barWidth - ScaleUnit(8f, ref state) - valueWidth - suffixWidth;
        DrawLayoutText(valueFont, valueText, new Microsoft.Xna.Framework.Vector2(textX, CenterTextY(valueFont, valueText, barY, barHeight)), isLow
            ? new Microsoft.Xna.Framework.Color(255, 230, 232)
            : Microsoft.Xna.Framework.Color.White, ScaleUnit(1f, ref state));
        DrawLayoutText(suffixFont, suffixText, new Microsoft.Xna.Framework.Vector2(textX + valueWidth, CenterTextY(suffixFont, suffixText, barY, barHeight)), isLow
            ? new Microsoft.Xna.Framework.Color(230, 170, 174)
            : new Microsoft.Xna.Framework.Color(188, 207, 214), ScaleUnit(1f, ref state));
    }

    private float MeasureCharWidth(FontStashSharp.SpriteFontBase font, char ch)
    {
        // Widths are cached per font and character; once the cache holds more than 512 entries it
        // is emptied before the next insert, so it never exceeds 513.
        if (charWidthCache.TryGetValue((font, ch), out float value))
            return value;

        value = font.MeasureString(ch.ToString()).X;
        if (charWidthCache.Count > 512)
            charWidthCache.Clear();
        return charWidthCache[(font, ch)] = value;
    }

    private float MeasureDigitWidth(FontStashSharp.SpriteFontBase font)
    {
        float max = 0f;
        // The widest of the ten ASCII digits becomes the cell width for every digit in
        // GetTextLayout.
        for (char ch = '0'; ch <= '9'; ch++)
            max = System.MathF.Max(max, MeasureCharWidth(font, ch));
        return max;
    }

    private float MeasureTextWidth(FontStashSharp.SpriteFontBase font, string text)
    {
        // Returns the total advance of the tabular layout, which can differ from the font's own
        // measurement whenever digits differ in width.
        return GetTextLayout(font, text).Weight;
    }

    private TextLayout GetTextLayout(FontStashSharp.SpriteFontBase font, string text)
    {
        if (layoutCache.TryGetValue((font, text), out var layout))
            return layout;

        if (layoutCache.Count > 256)
            layoutCache.Clear();

        // First pass: every digit takes a cell as wide as the widest digit and is centred in it,
        // while other characters keep their own width. With a digit cell of 10 and '1' 6 pixels
        // wide, a leading '1' is placed at 2 and the next character at 10.
        float digit = MeasureDigitWidth(font);
        int count = text.Length;
        float[] positions = new float[count];
        float cursor = 0f;
        for (int i = 0; i < count; i++)
        {
            char ch = text[i];
            if (char.IsDigit(ch))
            {
                positions[i] = cursor + (digit - MeasureCharWidth(font, ch)) * 0.5f;
                cursor += digit;
            }
            else
            {
                positions[i] = cursor;
                cursor += MeasureCharWidth(font, ch);
            }
        }

        var parts = new System.Collections.Generic.List<(string Text, float Offset)>();
        // Second pass: starting at each character, the run keeps growing while the font's natural
        // width of the run lands within 0.05 pixels of the next planned position, so runs that
        // need no adjusting become a single draw call.
        for (int i = 0; i < count;)
        {
            int length = 1;
            while (i + length < count &&
                   System.MathF.Abs(positions[i] +
                       font.MeasureString(text.Substring(i, length)).X -
                       positions[i + length]) <= 0.05f)
            {
                length++;
            }

            parts.Add((text.Substring(i, length), positions[i]));
            i += length;
        }

        // Weight is the total advance after the last character; empty text gives a weight of 0 and
        // no entries.
        var result = new TextLayout
        {
            Weight = cursor,
            Entries = parts.ToArray()
        };
        return layoutCache[(font, text)] = result;
    }

    private string FormatNumber(long value)
    {
        if (numberCache.TryGetValue(value, out var text))
            return text;
        if (numberCache.Count > 256)
            numberCache.Clear();
        // "N0" uses the current culture's group separator and no decimals; the cache is emptied
        // once it holds more than 256 values.
        return numberCache[value] = value.ToString("N0");
    }

    private string FormatTotal(long value)
    {
        if (suffixedNumberCache.TryGetValue(value, out var text))
            return text;
        if (suffixedNumberCache.Count > 256)
            suffixedNumberCache.Clear();
        // Produces the suffix with its leading " / ", for example 1500 becomes " / 1,500" in a
        // culture that groups with commas.
        return suffixedNumberCache[value] = $" / {value:N0}";
    }

    private string FormatDecimal(float value)
    {
        if (decimalCache.TryGetValue(value, out var text))
            return text;
        if (decimalCache.Count > 256)
            decimalCache.Clear();
        // "0.#" keeps at most one decimal and drops a trailing zero: 37.46 becomes "37.5" and 50
        // becomes "50".
        return decimalCache[value] = $"{value:0.#}";
    }

    private void DrawLayoutText(FontStashSharp.SpriteFontBase font, string text, Microsoft.Xna.Framework.Vector2 pos,
        Microsoft.Xna.Framework.Color color, int outline = 1)
    {
        // Each segment is drawn at its layout offset, so the total width always matches
        // MeasureTextWidth for the same font and text.
        var layout = GetTextLayout(font, text);
        foreach (var (segment, offset) in layout.Entries)
            DrawOutlinedText(font, segment, new Microsoft.Xna.Framework.Vector2(pos.X + offset, pos.Y), color, outline);
    }

    private static float CenterTextY(FontStashSharp.SpriteFontBase font, string text, float y, float height)
    {
        // The ink bounds measured at the origin give the glyphs' real top and height, so the ink
        // is centred rather than the line box: with height 20 and ink from 4 to 16, the result is
        // y + 4 - 4 = y, which puts the ink top at y + 4.
        var bounds = font.TextBounds(text, Microsoft.Xna.Framework.Vector2.Zero);
        float textHeight = bounds.Y2 - bounds.Y;
        return y + ((height - textHeight) / 2f) - bounds.Y;
    }

    private void DrawTextureSpan(float x, float y, float width, float height, float clipStart, float clipEnd,
        Microsoft.Xna.Framework.Color color, int alpha, bool soft)
    {
        // Spans half a pixel wide or less, flat spans and fully transparent ones are skipped.
        if (width <= 0.5f || height <= 0f || alpha <= 0)
            return;

        float left = System.MathF.Max(x, clipStart);
        float right = System.MathF.Min(x + width, clipEnd);
        if (right <= left)
            return;

        var texture = GetShineTexture(soft);
        // Only the clipped part of the span is drawn, and it samples the matching columns of the
        // 64-pixel texture, so the gradient stays fixed to the whole span. For x = 0, width 28 and
        // a clip starting at 14, sampling starts at column 32; the end column is always at least
        // one past the start.
        int sourceStart = System.Math.Clamp((int)System.MathF.Floor((left - x) / width * texture.Width), 0, texture.Width - 1);
        int sourceEnd = System.Math.Clamp((int)System.MathF.Ceiling((right - x) / width * texture.Width), sourceStart + 1, texture.Width);
        var source = new Microsoft.Xna.Framework.Rectangle(sourceStart, 0, sourceEnd - sourceStart, 1);
        var destination = new Microsoft.Xna.Framework.Rectangle(
            (int)System.MathF.Round(left),
            (int)System.MathF.Round(y),
            System.Math.Max(1, (int)System.MathF.Round(right - left)),
            System.Math.Max(1, (int)System.MathF.Round(height)));
        // The colour is premultiplied with the given alpha before being multiplied with the white
        // gradient.
        spriteBatch.Draw(texture, destination, source, global::App.Region.UiColors.Premul(color.R, color.G, color.B, alpha));
    }

    private Microsoft.Xna.Framework.Graphics.Texture2D[] shineTextures;
    // A 64x1 white strip whose alpha peaks mid-way and falls to 0 at both ends (eased when soft).
    private Microsoft.Xna.Framework.Graphics.Texture2D GetShineTexture(bool soft)
    {
        // Two textures are created on first use and kept: index 0 for the linear ramp and index 1
        // for the smoothed ramp.
        shineTextures ??= new Microsoft.Xna.Framework.Graphics.Texture2D[2];
        int index = soft ? 1 : 0;
        if (shineTextures[index] == null)
        {
            var pixels = new Microsoft.Xna.Framework.Color[64];
            for (int i = 0; i < 64; i++)
            {
                // t is 1 minus the distance from the centre column divided by 32, so column 0
                // gives 0.015625 and column 31 gives about 0.984.
                float t = 1f - System.MathF.Abs(i - 31.5f) / 32f;
                pixels[i] = Microsoft.Xna.Framework.Color.White * (soft ? SmoothStep(t) : t);
            }
            shineTextures[index] = new Microsoft.Xna.Framework.Graphics.Texture2D(GraphicsDevice, 64, 1);
            shineTextures[index].SetData(pixels);
        }
        return shineTextures[index];
    }

    // Bars from the session state and the last measured latency: none offline, 4 at or under
    // LatencyWarningMs, one fewer per doubling, at least 1.
    private void GetSignalStatus(out Microsoft.Xna.Framework.Color color, out int bars)
    {
        // For example, a latency of three times LatencyWarningMs is at most four times the
        // threshold, which gives 2 bars.
        bars = !IsOnline() ? 0 : latency <= LatencyWarningMs ? 4 : latency <= LatencyWarningMs * 2 ? 3 : latency <= LatencyWarningMs * 4 ? 2 : 1;
        // Three or more bars are drawn near-white, two amber, and one or none red.
        color = bars >= 3 ? new Microsoft.Xna.Framework.Color(232, 244, 250) : bars == 2 ? new Microsoft.Xna.Framework.Color(255, 210, 120) : new Microsoft.Xna.Framework.Color(240, 120, 110);
    }

    private static float SmoothStep(float value)
    {
        // After clamping to 0..1 this returns 3v² - 2v³, which is 0 and 1 at the ends with zero
        // slope there; 0.5 maps to 0.5 and 0.25 to 0.15625.
        value = System.Math.Clamp(value, 0f, 1f);
        return value * value * (3f - 2f * value);
    }
}

/*
 * Draws the heads-up display: a stats panel holding HP and EXP bars with currency slots below
 * them, a mobile status pill showing time, battery and signal, and the text helpers these use.
 * DrawStatsPanel resets and then sets statsBounds, diamondBounds and fallbackTopY, and
 * DrawStatusBar reads statsBounds and fallbackTopY to keep clear of the panel, so both see the
 * same frame's values when the panel is drawn first. MeasureCurrency adds up the same parts that
 * DrawCurrency lays out, so a slot can be sized before it is drawn. The value text in DrawBar and
 * DrawCurrency is shrunk one font size at a time until TextWidth says it fits.
 */
using System;
using System.Runtime.InteropServices;
using b;
using FontStashSharp;
using Microsoft.Xna.Framework;
using MGRectangle = Microsoft.Xna.Framework.Rectangle;
using MGVector2 = Microsoft.Xna.Framework.Vector2;
using MGMatrix = Microsoft.Xna.Framework.Matrix;
using MGColor = Microsoft.Xna.Framework.Color;
using MGTexture2D = Microsoft.Xna.Framework.Graphics.Texture2D;
using MGViewport = Microsoft.Xna.Framework.Graphics.Viewport;

namespace Client;

public partial class MainGame : Game {
	/// <summary>
	/// Win32 function that returns the id of the thread that created the given window and writes
	/// that window's process id to the out parameter.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
	private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);

	/// <summary>
	/// Maps the point through transform to screen space, then draws the text centred on it
	/// horizontally with its bottom 4*scale above the point. The font size is never below 13: at
	/// scale 0.5, 14*0.5 gives 7, so size 13 is used. Nothing is drawn until fontSystem exists.
	/// </summary>
	private void DrawLabel(string text, float x, float y, MGMatrix transform, float scale) {
		if (fontSystem == null) {
			return;
		}
		MGVector2 mGVector = MGVector2.Transform(new MGVector2(x, y), transform);
		SpriteFontBase font = fontSystem.GetFont(Math.Max(13, (int)(14f * scale)));
		MGVector2 mGVector2 = font.MeasureString(text);
		MGVector2 position = new(mGVector.X - mGVector2.X / 2f, mGVector.Y - mGVector2.Y - 4f * scale);
		// A black copy offset one pixel down and right at alpha 200 acts as a drop shadow beneath
		// the white text.
		spriteBatch.DrawString(font, text, new MGVector2(position.X + 1f, position.Y + 1f), new MGColor(0, 0, 0, 200));
		spriteBatch.DrawString(font, text, position, MGColor.White);
	}

	private void DrawStatsPanel(float uiScale) {
		DimensionScale scale = default;
		scale.Opacity = uiScale;
		// Cleared before the early return, so when stats are hidden the status bar's overlap check
		// sees 0.
		fallbackTopY = 0;
		if (!hasStats || fontSystem == null)
		{
			return;
		}
		var viewport = GraphicsDevice.Viewport;
		bool isVertical = viewport.Height > viewport.Width;
		// The left offset is 12 scaled units, or this orientation's row height plus 4 if that is
		// larger.
		int margin = Math.Max(ScaleDimension(12, ref scale), (int)GetRowHeight(isVertical) + ScaleDimension(4, ref scale));
		// Despite its name, this value is used as the panel's top y.
		int bottomMargin = Math.Max(ScaleDimension(12, ref scale), (int)GetPanelWidth(isVertical) + ScaleDimension(4, ref scale));
		scale.Opacity = scale.Opacity * GetScale(viewport, "stats");
		int panelWidth = ScaleDimension(210, ref scale);
		int innerMargin = ScaleDimension(8, ref scale);
		int innerPaddingY = ScaleDimension(7, ref scale);
		int barHeight = ScaleDimension(23, ref scale);
		int barGap = ScaleDimension(2, ref scale);
		// With unscaled sizes this is 7*2 + 23*2 + 2 = 62. The full panel adds a 4 gap and a 28
		// currency row, giving 94.
		int panelContentHeight = innerPaddingY * 2 + barHeight * 2 + barGap;
		int panelHeight = panelContentHeight + ScaleDimension(4, ref scale) + ScaleDimension(28, ref scale);
		int oldHudPadding = margin;
		int oldHudBottomOffset = bottomMargin;
		// Only on mobile can ApplyLayout move the panel. Its returned width and height are
		// ignored.
		if (IsMobilePlatform())
		{
			(float, float, float, float) layout = ApplyLayout(viewport, "stats", ((float)margin, (float)bottomMargin, (float)panelWidth, (float)panelHeight), false, false);
			margin = (int)layout.Item1;
			bottomMargin = (int)layout.Item2;
		}
		// Records how far the layout moved the panel from its default spot, in whole pixels.
		statsDragOffset = new MGVector2(margin - oldHudPadding, bottomMargin - oldHudBottomOffset);
		// The bounds cover the bars and the currency row. The frame drawn next covers the bars
		// only.
		statsBounds = new MGRectangle(margin, bottomMargin, panelWidth, panelHeight);
		DrawPanelFrame(margin, bottomMargin, panelWidth, panelContentHeight, ScaleDimension(12, ref scale), ScaleDimension(1, ref scale));
		int barX = margin + innerMargin;
		int barWidth = panelWidth - innerMargin * 2;
		int barY = bottomMargin + innerPaddingY;
		DrawBar(barX, barY, barWidth, barHeight, hpValue, hpMax, "HP", new MGColor(166, 32, 44), new MGColor(244, 70, 78), hpTarget, hpDecay);
		barY += barHeight + barGap;
		DrawBar(barX, barY, barWidth, barHeight, expValue, expMax, "EXP", new MGColor(8, 108, 168), new MGColor(28, 204, 234), expTarget, expDecay);
		int slotY = bottomMargin + panelContentHeight + ScaleDimension(4, ref scale);
		int slotHeight = ScaleDimension(28, ref scale);
		int x = margin;
		// The BN slot takes its measured width, but never more than the panel width. DrawCurrency
		// then shrinks the value font if the text no longer fits.
		int slotWidth = Math.Min(panelWidth, MeasureCurrency(slotHeight, balance, "BN"));
		// A negative bnDisplayed means no displayed count is set, so the real balance is shown.
		DrawCurrency(x, slotY, slotWidth, slotHeight, bnDisplayed < 0 ? balance : bnDisplayed, "BN");
		diamondBounds = MGRectangle.Empty;
		if (hasStats && diamondBalance > 0)
		{
			int x2 = x + slotWidth + ScaleDimension(6, ref scale);
			int diamondWidth = MeasureCurrency(slotHeight, diamondBalance, "다이아");
			// The diamond slot is drawn only if its right edge stays within 64 scaled units past
			// the panel's right edge. Otherwise diamondBounds stays Empty, so there is no area for
			// it.
			if (x2 + diamondWidth <= margin + panelWidth + ScaleDimension(64, ref scale))
			{
				DrawCurrency(x2, slotY, diamondWidth, slotHeight, diamondBalance, "다이아", new MGColor(150, 220, 255), new MGColor(40, 130, 190));
				diamondBounds = new MGRectangle(x2, slotY, diamondWidth, slotHeight);
			}
		}
		// Points just below the currency row. DrawStatusBar uses it as the bottom of the stats
		// area.
		fallbackTopY = slotY + slotHeight + ScaleDimension(4, ref scale);
	}

	/// <summary>
	/// Three layers: a dark shadow shifted border right and 2*border down, a rounded outline box,
	/// then a glow box inset by border on each side. Its radius is reduced by border but never goes
	/// below 1.
	/// </summary>
	private void DrawPanelFrame(int x, int y, int width, int height, int radius, int border)
	{
		border = Math.Max(1, border);
		DrawFramedPanel(x + border, y + border * 2, width, height, radius, UiRenderer.A(0, 0, 0, 62));
		DrawRoundedBox(x, y, width, height, radius, UiRenderer.A(180, 218, 228, 78), UiRenderer.A(22, 54, 70, 58), 4);
		DrawGlowBox(x + border, y + border, width - border * 2, height - border * 2, MathF.Max(1f, radius - border), UiRenderer.A(18, 31, 39, 166), UiRenderer.A(2, 9, 16, 224), new MGColor(24, 156, 202), 42, 5);
	}

	/// <summary>
	/// Draws only on mobile, when bus is set and a font exists. statusBounds is cleared first, so a
	/// skipped frame leaves no area behind.
	/// </summary>
	private void DrawStatusBar(MGViewport viewport, float uiScale) {
		FontHolder text = default;
		text.Owner = this;
		statusBounds = MGRectangle.Empty;
		if (!IsMobilePlatform() || !bus || fontSystem == null) {
			return;
		}
		float baseScale = MathF.Max(1f, uiScale);
		// text.Size is the unit for every padding, icon and offset below: max(1, uiScale) times
		// the "status" element scale.
		text.Size = baseScale * GetScale(viewport, "status");
		bool isVertical = viewport.Height > viewport.Width;
		text.Font = (fallbackFontSystem ?? fontSystem).GetFont(Math.Max(10, (int)(10.5f * text.Size)));
		string time = DateTime.Now.ToString("HH:mm");
		float? battery = CurrentStatus?.A();
		PlayerStatus status = CurrentStatus;
		bool charging = status != null && status.a().GetValueOrDefault();
		// A charge of 0.456 becomes 45.6, rounds to 46 and shows "46%". Values outside 0..1 are
		// clamped, and an unknown charge shows "--%".
		string batteryText = battery.HasValue ? $"{(int)MathF.Round(Math.Clamp(battery.Value, 0f, 1f) * 100f)}%" : "--%";
		GetSignalStatus(out MGColor signalColor, out int signalBars);
		MGVector2 timeSize = text.Font.MeasureString(time);
		MGVector2 batterySize = text.Font.MeasureString(batteryText);
		float padding = 7f * text.Size;
		float gap = 5f * text.Size;
		float batteryWidth = 21f * text.Size;
		float batteryHeight = 10.5f * text.Size;
		float signalWidth = 16f * text.Size;
		float signalHeight = 11.5f * text.Size;
		float height = MathF.Max(22f * text.Size, MathF.Max(timeSize.Y, batterySize.Y) + 7f * text.Size);
		// Width is the time text plus the battery icon, a 2.5-unit gap, the percent text and the
		// signal icon, with padding at both ends and a gap between groups.
		float width = padding * 2f + timeSize.X + gap + batteryWidth + 2.5f * text.Size + batterySize.X + gap + signalWidth;
		MGRectangle menuBounds = ComputeMenuButtonBounds(viewport);
		float rightMargin = MathF.Max(8f * baseScale, GetColumnWidth(isVertical) + 8f * baseScale);
		float leftMargin = MathF.Max(8f * baseScale, GetRowHeight(isVertical) + 8f * baseScale);
		float spacing = 8f * baseScale;
		float x;
		float y;
		// In portrait on iOS, when Layout2.fie is at least 52*baseScale, the pill is right-aligned
		// and centred in a band of that height, but never above 4*baseScale. Any other positive
		// fie puts it left of the menu button. Otherwise it sits in the top-right corner.
		if (isVertical)
		{
			if (OperatingSystem.IsIOS() && Layout2.fie >= 52f * baseScale)
			{
				x = viewport.Width - rightMargin - width;
				y = MathF.Max(4f * baseScale, (Layout2.fie - height) * 0.5f);
			}
			else if (Layout2.fie > 0f)
			{
				x = menuBounds.X - spacing - width;
				y = menuBounds.Y + (menuBounds.Height - height) * 0.5f;
			}
			else
			{
				x = viewport.Width - rightMargin - width;
				y = 8f * baseScale;
			}
		}
		else
		{
			// In landscape the pill always sits left of the menu button, centred on it vertically,
			// and at least 8*baseScale from the top.
			x = menuBounds.X - spacing - width;
			y = MathF.Max(8f * baseScale, menuBounds.Y + (menuBounds.Height - height) * 0.5f);
		}
		// The inner Math.Max keeps the upper bound from dropping below leftMargin on narrow
		// screens. There the pill pins to the left margin.
		x = Math.Clamp(x, leftMargin, Math.Max(leftMargin, viewport.Width - rightMargin - width));
		bool pushedDown = false;
		if (hasStats) {
			float statsRight = statsBounds.Right + 26f * baseScale;
			// The stats area used here is widened 26*baseScale to the right and ends at
			// fallbackTopY. If the pill overlaps it, the pill drops to 6*baseScale below that
			// point.
			if (x < statsRight && x + width > statsBounds.X && y < fallbackTopY && y + height > statsBounds.Y) {
				y = fallbackTopY + 6f * baseScale;
				pushedDown = true;
			}
		}
		float layoutX = x;
		float layoutY = y;
		(float, float, float, float) layout = ApplyLayout(viewport, "status", (x, y, width, height), false, false);
		x = layout.Item1;
		y = layout.Item2;
		// cnt is the offset ApplyLayout added to the computed spot. Both positions are truncated
		// to int first.
		cnt = new MGVector2((int)x - (int)layoutX, (int)y - (int)layoutY);
		statusBounds = new MGRectangle((int)x, (int)y, (int)MathF.Ceiling(width), (int)MathF.Ceiling(height));
		// Only a pill that was pushed down and not moved by the layout extends fallbackTopY to its
		// own bottom, so later users of that value sit below both elements.
		if (pushedDown && cnt == MGVector2.Zero) {
			fallbackTopY = (int)(y + height);
		}
		float radius = height * 0.5f;
		// A dark copy offset 1 unit right and 1.4 units down acts as the pill's shadow.
		DrawFramedPanel(x + text.Size, y + text.Size * 1.4f, width, height, radius, new MGColor(0, 0, 0, 42));
		DrawFramedPanel(x, y, width, height, radius, UiRenderer.Steel(30));
		DrawRoundedBox(x + text.Size, y + text.Size, width - text.Size * 2f, height - text.Size * 2f, MathF.Max(1f, radius - text.Size), UiRenderer.A(9, 17, 29, 168), UiRenderer.A(5, 11, 21, 150), 2);
		float cursorX = x + padding;
		float timeY = y + (height - timeSize.Y) * 0.5f;
		DrawShadowedText(time, new MGVector2(cursorX, timeY), new MGColor(232, 244, 250), ref text);
		cursorX += timeSize.X + gap;
		float batteryY = y + (height - batteryHeight) * 0.5f;
		// The battery icon is drawn as three panels: a steel body, a dark interior inset by 1
		// unit, and a small terminal nub to its right.
		DrawFramedPanel(cursorX, batteryY, batteryWidth, batteryHeight, batteryHeight * 0.3f, UiRenderer.Steel(112));
		DrawFramedPanel(cursorX + text.Size, batteryY + text.Size, batteryWidth - text.Size * 2f, batteryHeight - text.Size * 2f, MathF.Max(1f, batteryHeight * 0.22f), UiRenderer.A(3, 8, 14, 188));
		DrawFramedPanel(cursorX + batteryWidth + text.Size * 0.5f, batteryY + batteryHeight * 0.3f, MathF.Max(1f, text.Size * 1.7f), batteryHeight * 0.4f, MathF.Max(1f, text.Size * 0.65f), UiRenderer.Steel(112));
		if (battery.HasValue)
		{
			float progress = Math.Clamp(battery.Value, 0f, 1f);
			// At 18% or below the fill turns red. Otherwise the colour is UiRenderer.C with 218
			// while charging or 174 when not.
			MGColor mGColor = ((progress <= 0.18f) ? new MGColor(235, 112, 120) : UiRenderer.C(charging ? 218 : 174));
			float fullWidth = batteryWidth - text.Size * 4f;
			// The fill is at least one unit wide, so 0% still shows a sliver. Its inner width
			// leaves 2 units of margin on each side.
			float fillWidth = MathF.Max(text.Size, fullWidth * progress);
			DrawFramedPanel(cursorX + text.Size * 2f, batteryY + text.Size * 2f, fillWidth, MathF.Max(1f, batteryHeight - text.Size * 4f), MathF.Min(fillWidth * 0.5f, MathF.Max(1f, batteryHeight * 0.16f)), mGColor);
			if (charging) {
				DrawChevron(cursorX + batteryWidth * 0.52f, batteryY + batteryHeight * 0.5f, batteryHeight * 0.72f, text.Size);
			}
		}
		cursorX += batteryWidth + 2.5f * text.Size;
		DrawShadowedText(batteryText, new MGVector2(cursorX, y + (height - batterySize.Y) * 0.5f), charging ? new MGColor(226, 249, 255) : new MGColor(210, 228, 238), ref text);
		cursorX += batterySize.X + gap;
		DrawSegments(cursorX, y + (height - signalHeight) * 0.5f, signalWidth, signalHeight, signalBars, signalColor, text.Size);
	}

	/// <summary>
	/// Joins four points into a three-segment zig-zag. At height 10 around (0,0) the points are
	/// (1.6,-4.8), (-1.3,-0.3), (0.8,-0.3) and (-1.6,4.8). A dark copy shifted down-right by at
	/// least (0.7, 0.8) is drawn first as a shadow.
	/// </summary>
	private void DrawChevron(float centerX, float centerY, float height, float strokeWidth) {
		MGVector2 vector = new(centerX + height * 0.16f, centerY - height * 0.48f);
		MGVector2 vector2 = new(centerX - height * 0.13f, centerY - height * 0.03f);
		MGVector2 vector3 = new(centerX + height * 0.08f, centerY - height * 0.03f);
		MGVector2 vector4 = new(centerX - height * 0.16f, centerY + height * 0.48f);
		float thickness = Math.Max(1.4f * strokeWidth, height * 0.15f);
		MGVector2 mGVector = new(Math.Max(0.7f, strokeWidth * 0.35f), Math.Max(0.8f, strokeWidth * 0.45f));
		DrawLine(vector + mGVector, vector2 + mGVector, thickness, new MGColor(0, 18, 28, 190));
		DrawLine(vector2 + mGVector, vector3 + mGVector, thickness, new MGColor(0, 18, 28, 190));
		DrawLine(vector3 + mGVector, vector4 + mGVector, thickness, new MGColor(0, 18, 28, 190));
		MGColor mGColor = new(238, 252, 255);
		DrawLine(vector, vector2, thickness, mGColor);
		DrawLine(vector2, vector3, thickness, mGColor);
		DrawLine(vector3, vector4, thickness, mGColor);
	}

	/// <summary>
	/// Draws three bottom-aligned rounded bars rising in height, 38%, 62% and 86% of height (3.8,
	/// 6.2 and 8.6 at height 10). Bars with index below activeBars take color, and the rest are
	/// steel. Bar width and gap are each at least 1.5 units.
	/// </summary>
	private void DrawSegments(float x, float y, float width, float height, int activeBars, MGColor color, float unit) {
		float barWidth = Math.Max(1.5f * unit, width * 0.18f);
		float barGap = Math.Max(1.5f * unit, width * 0.14f);
		for (int i = 0; i < 3; i++)
		{
			float barHeight = height * (0.38f + (float)i * 0.24f);
			float barX = x + (barWidth + barGap) * (float)i;
			float barY = y + height - barHeight;
			MGColor barColor = ((i < activeBars) ? color : UiRenderer.Steel(54));
			DrawFramedPanel(barX, barY, barWidth, barHeight, barWidth * 0.5f, barColor);
		}
		// With no active bars, a diagonal slash is drawn across the icon, with a dark shadow line
		// slightly lower.
		if (activeBars == 0)
		{
			float lineWidth = Math.Max(1.25f * unit, height * 0.12f);
			DrawLine(new MGVector2(x - unit * 0.3f, y + height * 0.16f), new MGVector2(x + width * 0.82f, y + height), lineWidth, new MGColor(0, 0, 0, 150));
			DrawLine(new MGVector2(x - unit * 0.3f, y + height * 0.1f), new MGVector2(x + width * 0.82f, y + height * 0.94f), lineWidth, color);
		}
	}

	/// <summary>
	/// Adds the same parts DrawCurrency places, in the same order: a 10 left pad, the unit label at
	/// 0.43*height, a 12 gap, the value at the largest font (0.55*height, at least 11), and a 12
	/// right pad. The text widths are rounded up.
	/// </summary>
	private int MeasureCurrency(int height, long value, string unit = "BN") {
		BarMetrics metrics = default;
		metrics.Index = height;
		SpriteFontBase font = (fallbackFontSystem ?? fontSystem).GetFont(Math.Max(10, (int)(metrics.Index * 0.43f)));
		SpriteFontBase font2 = (fallbackFontSystem ?? fontSystem).GetFont(Math.Max(11, (int)(metrics.Index * 0.55f)));
		return ComputeCellSize(10f, ref metrics) + (int)MathF.Ceiling(font.MeasureString(unit).X) + ComputeCellSize(12f, ref metrics) + (int)MathF.Ceiling(TextWidth(font2, FormatNumber(value))) + ComputeCellSize(12f, ref metrics);
	}

	/// <summary>
	/// Draws a shadow, an outline box and an inset glow box, then the unit label on the left and
	/// the value right-aligned. At height 28 the label uses size 12, and the value starts at 15 and
	/// may shrink to 11.
	/// </summary>
	private void DrawCurrency(int x, int y, int width, int height, long value, string unit = "BN", MGColor? labelColor = null, MGColor? glowColor = null) {
		IconScale scale = default;
		scale.Value = height;
		string text = FormatNumber(value);
		int labelPadding = ComputeIconSize(10f, ref scale);
		int valuePadding = ComputeIconSize(12f, ref scale);
		float cornerRadius = scale.Value * 0.42f;
		DrawFramedPanel(x + ComputeIconSize(1f, ref scale), y + ComputeIconSize(2f, ref scale), width, scale.Value, cornerRadius, UiRenderer.A(0, 0, 0, 54));
		DrawRoundedBox(x, y, width, scale.Value, cornerRadius, UiRenderer.A(166, 211, 222, 70), UiRenderer.A(20, 51, 65, 50), 3);
		float x2 = x + ComputeIconSize(1f, ref scale);
		float y2 = y + ComputeIconSize(1f, ref scale);
		float width2 = width - ComputeIconSize(2f, ref scale);
		float height2 = scale.Value - ComputeIconSize(2f, ref scale);
		float radius = Math.Max(1f, cornerRadius - ComputeIconSize(1f, ref scale));
		MGColor background2 = UiRenderer.A(16, 28, 35, 164);
		MGColor mGColor = UiRenderer.A(2, 9, 15, 220);
		MGColor mGColor2 = glowColor ?? new MGColor(22, 146, 192);
		DrawGlowBox(x2, y2, width2, height2, radius, background2, mGColor, mGColor2, 30, 4);
		SpriteFontBase font = (fallbackFontSystem ?? fontSystem).GetFont(Math.Max(10, (int)(scale.Value * 0.43f)));
		MGVector2 mGVector = font.MeasureString(unit);
		MGColor color = labelColor ?? new MGColor(228, 199, 124);
		DrawThickText(font, unit, new MGVector2(x + labelPadding, GetTextCenterOffset(font, unit, y, scale.Value)), color, ComputeIconSize(1f, ref scale));
		int fontSize = Math.Max(11, (int)(scale.Value * 0.55f));
		int minFontSize = Math.Max(9, (int)(scale.Value * 0.42f));
		FontSystem valueFonts = fallbackFontSystem ?? fontSystem;
		SpriteFontBase font2 = valueFonts.GetFont(fontSize);
		// The space for the value is what remains after the label padding, the label width, a 12
		// gap and the right padding.
		float available = width - labelPadding - mGVector.X - ComputeIconSize(12f, ref scale) - valuePadding;
		// Shrinks one size at a time until the value fits. The loop stops at minFontSize even if
		// the text is still wider than available.
		while (fontSize > minFontSize && TextWidth(font2, text) > available) {
			fontSize--;
			font2 = valueFonts.GetFont(fontSize);
		}
		float textWidth = TextWidth(font2, text);
		DrawTextLayout(font2, text, new MGVector2(x + width - valuePadding - textWidth, GetTextCenterOffset(font2, text, y, scale.Value)), new MGColor(255, 244, 210), ComputeIconSize(1f, ref scale));
	}

	/// <summary>
	/// Draws four black copies at alpha 190, shifted depth pixels left, right, up and down, then
	/// the text itself on top. The result is an outline.
	/// </summary>
	private void DrawOutlinedText(SpriteFontBase font, string text, MGVector2 position, MGColor color, int depth = 1) {
		MGColor color2 = new(0, 0, 0, 190);
		spriteBatch.DrawString(font, text, new MGVector2(position.X - (float)depth, position.Y), color2);
		spriteBatch.DrawString(font, text, new MGVector2(position.X + (float)depth, position.Y), color2);
		spriteBatch.DrawString(font, text, new MGVector2(position.X, position.Y - (float)depth), color2);
		spriteBatch.DrawString(font, text, new MGVector2(position.X, position.Y + (float)depth), color2);
		spriteBatch.DrawString(font, text, position, color);
	}

	/// <summary>
	/// Adds two coloured copies shifted horizontally by max(0.45, 0.32*depth) on top of the outline
	/// to thicken the strokes. That is 0.45 at depth 1 and 0.96 at depth 3.
	/// </summary>
	private void DrawThickText(SpriteFontBase font, string text, MGVector2 position, MGColor color, int depth) {
		DrawOutlinedText(font, text, position, color, depth);
		float num = MathF.Max(0.45f, depth * 0.32f);
		spriteBatch.DrawString(font, text, new MGVector2(position.X - num, position.Y), color);
		spriteBatch.DrawString(font, text, new MGVector2(position.X + num, position.Y), color);
		spriteBatch.DrawString(font, text, position, color);
	}

	/// <summary>
	/// ratio is value over max(1, max), clamped to 0..1, so a zero max does not divide by zero. For
	/// HP, 30 of 200 gives 0.15, which is at or below 0.2 and switches the bar to the low-HP reds.
	/// </summary>
	private void DrawBar(int x, int y, int width, int height, int value, int max, string label, MGColor fillColor, MGColor borderColor, float cursorPercent = -1f, float cursorBarPercent = 0f) {
		CounterHolder scale = default;
		scale.Count = height;
		bool isExp = label == "EXP";
		float ratio = Math.Clamp((float)value / (float)Math.Max(1, max), 0f, 1f);
		bool isLowHp = !isExp && ratio <= 0.2f;
		SpriteFontBase font = (fallbackFontSystem ?? fontSystem).GetFont(Math.Max(10, (int)(scale.Count * 0.57f)));
		int labelWidth = ComputeSmallIconSize(38f, ref scale);
		MGVector2 mGVector = font.MeasureString(label);
		// The label is right-aligned to 6 units short of the label column's right edge.
		DrawThickText(font, label, new MGVector2(x + labelWidth - ComputeSmallIconSize(6f, ref scale) - mGVector.X, GetTextCenterOffset(font, label, y, scale.Count)), isExp ? new MGColor(174, 230, 244) : (isLowHp ? new MGColor(255, 78, 88) : new MGColor(247, 130, 136)), ComputeSmallIconSize(1f, ref scale));
		int trackX = x + labelWidth;
		int trackWidth = width - labelWidth;
		int trackHeight = ComputeSmallIconSize(16f, ref scale);
		int trackY = y + (scale.Count - trackHeight) / 2;
		float trackRadius = (float)trackHeight * 0.5f;
		DrawFramedPanel(trackX, trackY + ComputeSmallIconSize(2f, ref scale), trackWidth, trackHeight, trackRadius, UiRenderer.A(0, 0, 0, 76));
		DrawRoundedBox(trackX, trackY, trackWidth, trackHeight, trackRadius, isLowHp ? UiRenderer.A(238, 92, 102, 118) : UiRenderer.A(148, 196, 210, 94), isLowHp ? UiRenderer.A(72, 20, 27, 132) : UiRenderer.A(17, 48, 62, 112), 4);
		DrawRoundedBox(trackX + ComputeSmallIconSize(1f, ref scale), trackY + ComputeSmallIconSize(1f, ref scale), trackWidth - ComputeSmallIconSize(2f, ref scale), trackHeight - ComputeSmallIconSize(2f, ref scale), MathF.Max(1f, trackRadius - ComputeSmallIconSize(1f, ref scale)), UiRenderer.A(2, 8, 13, 228), isLowHp ? UiRenderer.A(30, 8, 12, 222) : UiRenderer.A(5, 20, 29, 220), 0);
		int inset = ComputeSmallIconSize(2f, ref scale);
		int fillX = trackX + inset;
		int fillY = trackY + inset;
		int fillWidth = trackWidth - inset * 2;
		int fillHeight = trackHeight - inset * 2;
		// cursorPercent is a target fraction. A negative value means none, and the real ratio is
		// used.
		float cursor = ((cursorPercent >= 0f) ? Math.Clamp(cursorPercent, 0f, 1f) : ratio);
		// HP is draining when the target exceeds the real ratio by more than 0.002. The fill then
		// shows the ratio, and a pale strip covers the lost part. For EXP the fill shows the
		// target itself.
		bool draining = !isExp && cursor > ratio + 0.002f;
		float shown = (draining ? ratio : cursor);
		// With fillWidth 100 and shown 0.15 this gives 15 pixels. Any positive value keeps at
		// least half the fill height, so the rounded end still shows.
		int filled = (int)Math.Round((double)((float)fillWidth * shown));
		if (value > 0 && shown > 0f) {
			filled = Math.Max(filled, fillHeight / 2);
		}
		if (draining) {
			float start = (float)fillX + (float)filled;
			float end = (float)fillX + (float)fillWidth * cursor;
			float halfHeight = (float)fillHeight * 0.5f;
			// The strip starts no further left than 0.3*fillHeight into the track and ends no
			// further right than the track's end.
			start = MathF.Max(start, (float)fillX + halfHeight * 0.6f);
			end = MathF.Min(end, fillX + fillWidth);
			DrawBlurredStrip(start, fillY, end - start, fillHeight, start, end, new MGColor(255, 236, 236), 46, true);
		}
		if (filled > 0) {
			MGTexture2D mGTexture2D = GetGradientTexture(label, fillWidth, fillHeight, fillColor, borderColor);
			if (mGTexture2D != null) {
				// The full fillWidth is passed along with the drawn width filled.
				DrawNineSlice(mGTexture2D, fillX, fillY, filled, fillHeight, fillWidth);
			}
			// A 14-unit highlight sits at the fill's leading edge once the fill is wider than 5
			// units.
			if (filled > ComputeSmallIconSize(5f, ref scale)) {
				float xOffset = ComputeSmallIconSize(14f, ref scale);
				DrawBlurredStrip(fillX + filled - xOffset, fillY, xOffset, fillHeight, fillX, fillX + filled, isExp ? new MGColor(198, 246, 255) : new MGColor(255, 218, 220), isExp ? 38 : 30, false);
			}
			if (cursorBarPercent > 0.01f && filled > ComputeSmallIconSize(8f, ref scale)) {
				// The sweep moves left to right as cursorBarPercent falls toward 0. With filled
				// 100 and width 28 at 0.5, x2 is fillX + 0.5*128 - 28 = fillX + 36.
				float progress = 1f - Math.Clamp(cursorBarPercent, 0f, 1f);
				float xOffset2 = ComputeSmallIconSize(28f, ref scale);
				float x2 = (float)fillX + progress * ((float)filled + xOffset2) - xOffset2;
				DrawBlurredStrip(x2, fillY, xOffset2, fillHeight, fillX, fillX + filled, MGColor.White, 42, false);
			}
		}
		int shadeHeight = Math.Max(1, fillHeight / 4);
		// A dark band over the top quarter of the fill area is drawn whatever the fill level.
		DrawRoundedBox(fillX, fillY, fillWidth, shadeHeight, Math.Min((float)fillHeight * 0.5f, (float)shadeHeight * 0.5f), UiRenderer.A(0, 0, 0, 78), UiRenderer.A(0, 0, 0, 0), 0);
		if (!IsSettingEnabled("showExpNumbers"))
		{
			return;
		}
		// EXP shows the shown fraction as a percent. HP shows the value followed by FormatPerTotal
		// of max.
		string progressValueText = isExp ? FormatDecimal(shown * 100f) : FormatNumber(value);
		string suffix = (isExp ? "%" : FormatPerTotal(max));
		int fontSize = Math.Max(9, (int)((float)trackHeight * 0.72f));
		int minFontSize = Math.Max(8, (int)((float)trackHeight * 0.54f));
		FontSystem valueFonts = fallbackFontSystem ?? fontSystem;
		FontSystem suffixFonts = fontSystem;
		SpriteFontBase font2 = valueFonts.GetFont(fontSize);
		SpriteFontBase font3 = suffixFonts.GetFont(Math.Max(minFontSize, fontSize - 1));
		float available = (float)trackWidth - (float)ComputeSmallIconSize(12f, ref scale);
		// Value and suffix shrink together. The suffix stays one size smaller but never below
		// minFontSize.
		while (fontSize > minFontSize && TextWidth(font2, progressValueText) + TextWidth(font3, suffix) > available)
		{
			fontSize--;
			font2 = valueFonts.GetFont(fontSize);
			font3 = suffixFonts.GetFont(Math.Max(minFontSize, fontSize - 1));
		}
		float valueWidth = TextWidth(font2, progressValueText);
		float suffixWidth = TextWidth(font3, suffix);
		// The combined text is right-aligned 8 units in from the track's right end.
		float textX = (float)trackX + (float)trackWidth - (float)ComputeSmallIconSize(8f, ref scale) - valueWidth - suffixWidth;
		DrawTextLayout(font2, progressValueText, new MGVector2(textX, GetTextCenterOffset(font2, progressValueText, trackY, trackHeight)), isLowHp ? new MGColor(255, 230, 232) : MGColor.White, ComputeSmallIconSize(1f, ref scale));
		DrawTextLayout(font3, suffix, new MGVector2(textX + valueWidth, GetTextCenterOffset(font3, suffix, trackY, trackHeight)), isLowHp ? new MGColor(230, 170, 174) : new MGColor(188, 207, 214), ComputeSmallIconSize(1f, ref scale));
	}

	/// <summary>
	/// Glyph widths are cached per font and character. Once the cache passes 512 entries it is
	/// cleared entirely rather than trimmed, so it stays bounded.
	/// </summary>
	private float CharWidth(SpriteFontBase font, char character) {
		if (GlyphWidthCache.TryGetValue((font, character), out var value)) {
			return value;
		}
		value = font.MeasureString(character.ToString()).X;
		if (GlyphWidthCache.Count > 512) {
			GlyphWidthCache.Clear();
		}
		GlyphWidthCache[(font, character)] = value;
		return value;
	}

	/// <summary>
	/// Returns the widest of the ten digit glyphs, using the cached widths.
	/// </summary>
	private float MaxDigitWidth(SpriteFontBase font) {
		float num = 0f;
		for (char c = '0'; c <= '9'; c++) {
			num = MathF.Max(num, CharWidth(font, c));
		}
		return num;
	}

	/// <summary>
	/// Width comes from the Weight of BuildTextLayout's result rather than MeasureString. The fit
	/// loops in DrawBar and DrawCurrency measure through this same layout routine.
	/// </summary>
	private float TextWidth(SpriteFontBase font, string text) {
		return BuildTextLayout(font, text).Weight;
	}
}

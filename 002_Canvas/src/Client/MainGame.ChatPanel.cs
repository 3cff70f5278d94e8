/*
 * Draws the chat log panel and its rounded backdrops, and lets the user scroll it by touch.
 * Gradient, sheen and glow boxes are drawn with signed-distance antialiasing into textures, which
 * are cached by their parameters and pruned when unused. RebuildLines wraps each message into
 * capped, cached display lines. DrawLog re-anchors the scroll position, eases it, and draws the
 * visible rows newest-first inside a scissor clip. The touch handlers and DrawLog share
 * scrollOffset and targetScrollOffset, and DrawLog stores lineHeight, which the bounds methods
 * read later. On mobile, a pending box rectangle is forwarded to ActivePanel only when it changes
 * or a held frame forces it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using b;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

namespace Client;

public partial class MainGame : Game
{
	/// <summary>
	/// Win32 call that returns the id of the thread that created the window and writes the owning
	/// process id to processId.
	/// </summary>
	[DllImport("user32.dll")]
	private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

	private void DrawGlowBox(float x, float y, float width, float height, float radius, Color top, Color bottom, Color glow, byte glowStrength, byte sheen)
	{
		// Sizes are rounded and kept at least 1 pixel, so the texture is never empty and the cache
		// key matches the drawn rectangle exactly.
		int w = Math.Max(1, (int)MathF.Round(width));
		int h = Math.Max(1, (int)MathF.Round(height));
		// The radius is limited to half the shorter side: for w=100, h=20 and radius 30, r becomes
		// 10.
		int r = Math.Clamp((int)MathF.Round(radius), 1, Math.Max(1, Math.Min(w, h) / 2));
		var key = new GlowKey(w, h, r, top.PackedValue, bottom.PackedValue, glow.PackedValue, glowStrength, sheen);
		if (!glowCache.TryGetValue(key, out Backdrop entry))
		{
			var pixels = new Color[w * h];
			float halfW = w * 0.5f;
			float halfH = h * 0.5f;
			float innerW = Math.Max(0.01f, halfW - r);
			float innerH = Math.Max(0.01f, halfH - r);
			// The glow centre lies below the bottom edge (1.08 × h), so the tint rises from the
			// bottom; the radius covers the whole box.
			float glowX = w * 0.55f;
			float glowY = h * 1.08f;
			float glowRadius = MathF.Max(w * 0.62f, h * 1.45f);
			float glowAmount = glowStrength / 255f;
			for (int row = 0; row < h; row++)
			{
				float t = h <= 1 ? 0f : (float)row / (float)(h - 1);
				// Smoothstep eases the vertical gradient: t=0.25 gives 0.156 rather than 0.25.
				Color rowColor = LerpColor(top, bottom, t * t * (3f - 2f * t));
				if (sheen > 0)
				{
					// The sheen band peaks at t=0.18 and fades to zero 0.22 away, so it covers
					// only the top 40% of rows; at t=0.29 it is half strength.
					float shine = MathF.Max(0f, 1f - MathF.Abs(t - 0.18f) / 0.22f) * sheen / 255f;
					rowColor = LerpColorKeepAlpha(rowColor, new Color(rowColor.A, rowColor.A, rowColor.A, rowColor.A), shine);
				}
				for (int col = 0; col < w; col++)
				{
					Color c = rowColor;
					if (glowAmount > 0f)
					{
						float dx = col + 0.5f - glowX;
						float dy = row + 0.5f - glowY;
						float g = Math.Clamp(1f - MathF.Sqrt(dx * dx + dy * dy) / glowRadius, 0f, 1f);
						float falloff = g * g * (3f - 2f * g);
						falloff = falloff * falloff * glowAmount;
						// The tint is scaled by the pixel's alpha to keep the colour
						// premultiplied, which matches SpriteBatch's default alpha blending.
						var tint = new Color((byte)(glow.R * c.A / 255), (byte)(glow.G * c.A / 255), (byte)(glow.B * c.A / 255), c.A);
						c = LerpColorKeepAlpha(c, tint, falloff);
						// Besides tinting, the glow raises alpha by up to 70 where it is
						// strongest, making that part more opaque.
						c.A = (byte)Math.Clamp(c.A + falloff * 70f, 0f, 255f);
					}
					// Signed distance to a rounded rectangle. Outside the inner rectangle the
					// corner term is positive, inside the box it is negative, and it is zero on
					// the edge.
					float qx = MathF.Abs(col + 0.5f - halfW) - innerW;
					float qy = MathF.Abs(row + 0.5f - halfH) - innerH;
					float ox = MathF.Max(qx, 0f);
					float oy = MathF.Max(qy, 0f);
					float dist = MathF.Sqrt(ox * ox + oy * oy) + MathF.Min(MathF.Max(qx, qy), 0f) - r;
					// Coverage 0.5 − dist gives about one pixel of antialiasing. For w=h=20 and
					// r=5, the corner pixel's dist is about 1.36, so it is transparent; the centre
					// pixel's is −9.5, so it is fully opaque.
					pixels[row * w + col] = ScaleColor(c, Math.Clamp(0.5f - dist, 0f, 1f));
				}
			}
			var texture = new Texture2D(GraphicsDevice, w, h);
			texture.SetData(pixels);
			// Pruning runs before the new entry is inserted, so the texture just created can never
			// be disposed in the same call.
			PruneCache(glowCache);
			entry = new Backdrop { Texture = texture };
			glowCache[key] = entry;
		}
		// Opacity is used as a last-used time; PruneCache compares it against elapsedSeconds.
		entry.Opacity = elapsedSeconds;
		spriteBatch.Draw(entry.Texture, new Rectangle((int)MathF.Round(x), (int)MathF.Round(y), w, h), Color.White);
	}

	/// <summary>
	/// Same pipeline as DrawGlowBox without the glow term; textures come from CreateBoxTexture and
	/// are cached in boxCache.
	/// </summary>
	private void DrawRoundedBox(float x, float y, float width, float height, float radius, Color top, Color bottom, byte sheen = 0)
	{
		int w = Math.Max(1, (int)MathF.Round(width));
		int h = Math.Max(1, (int)MathF.Round(height));
		int r = Math.Clamp((int)MathF.Round(radius), 1, Math.Max(1, Math.Min(w, h) / 2));
		var key = new BoxKey(w, h, r, top.PackedValue, bottom.PackedValue, sheen);
		if (!boxCache.TryGetValue(key, out Backdrop entry))
		{
			Texture2D texture = CreateBoxTexture(w, h, r, top, bottom, sheen);
			PruneCache(boxCache);
			entry = new Backdrop { Texture = texture };
			boxCache[key] = entry;
		}
		entry.Opacity = elapsedSeconds;
		spriteBatch.Draw(entry.Texture, new Rectangle((int)MathF.Round(x), (int)MathF.Round(y), w, h), Color.White);
	}

	/// <summary>
	/// Does nothing below 64 entries. Above that, it disposes and removes only entries not drawn
	/// for more than 1 unit of elapsedSeconds, so busy caches can still grow.
	/// </summary>
	private void PruneCache<TKey>(Dictionary<TKey, Backdrop> cache)
	{
		if (cache.Count < 64)
		{
			return;
		}
		// Keys are collected first because a Dictionary cannot be modified while it is being
		// enumerated.
		List<TKey>? stale = null;
		foreach (KeyValuePair<TKey, Backdrop> pair in cache)
		{
			if (elapsedSeconds - pair.Value.Opacity > 1f)
			{
				stale ??= new List<TKey>();
				stale.Add(pair.Key);
			}
		}
		if (stale == null)
		{
			return;
		}
		foreach (TKey key in stale)
		{
			cache[key].Texture.Dispose();
			cache.Remove(key);
		}
	}

	private Texture2D CreateBoxTexture(int width, int height, int radius, Color top, Color bottom, byte sheen)
	{
		var pixels = new Color[width * height];
		float halfW = width * 0.5f;
		float halfH = height * 0.5f;
		float innerW = Math.Max(0.01f, halfW - radius);
		float innerH = Math.Max(0.01f, halfH - radius);
		for (int row = 0; row < height; row++)
		{
			// A single-row texture uses t=0 to avoid dividing by zero.
			float t = height <= 1 ? 0f : (float)row / (float)(height - 1);
			float eased = t * t * (3f - 2f * t);
			Color rowColor = LerpColor(top, bottom, eased);
			if (sheen > 0)
			{
				float shine = MathF.Max(0f, 1f - MathF.Abs(t - 0.18f) / 0.22f);
				rowColor = LerpColorKeepAlpha(rowColor, new Color(rowColor.A, rowColor.A, rowColor.A, rowColor.A), shine * sheen / 255f);
			}
			for (int col = 0; col < width; col++)
			{
				Color c = rowColor;
				float qx = MathF.Abs(col + 0.5f - halfW) - innerW;
				float qy = MathF.Abs(row + 0.5f - halfH) - innerH;
				float ox = MathF.Max(qx, 0f);
				float oy = MathF.Max(qy, 0f);
				float dist = MathF.Sqrt(ox * ox + oy * oy) + MathF.Min(MathF.Max(qx, qy), 0f) - radius;
				float coverage = Math.Clamp(0.5f - dist, 0f, 1f);
				pixels[row * width + col] = ScaleColor(c, coverage);
			}
		}
		var texture = new Texture2D(GraphicsDevice, width, height);
		texture.SetData(pixels);
		return texture;
	}

	private static Color LerpColor(Color from, Color to, float amount)
	{
		amount = Math.Clamp(amount, 0f, 1f);
		return new Color((byte)(from.R + (to.R - from.R) * amount), (byte)(from.G + (to.G - from.G) * amount), (byte)(from.B + (to.B - from.B) * amount), (byte)(from.A + (to.A - from.A) * amount));
	}

	private static Color LerpColorKeepAlpha(Color from, Color to, float amount)
	{
		amount = Math.Clamp(amount, 0f, 1f);
		return new Color((byte)(from.R + (to.R - from.R) * amount), (byte)(from.G + (to.G - from.G) * amount), (byte)(from.B + (to.B - from.B) * amount), from.A);
	}

	private static Color ScaleColor(Color color, float factor)
	{
		factor = Math.Clamp(factor, 0f, 1f);
		// All four channels are scaled, so partially covered edge pixels stay premultiplied.
		return new Color((byte)(color.R * factor), (byte)(color.G * factor), (byte)(color.B * factor), (byte)(color.A * factor));
	}

	private Texture2D CreateShadowTexture(int size, int radius)
	{
		var pixels = new Color[size * size];
		for (int y = 0; y < size; y++)
		{
			for (int x = 0; x < size; x++)
			{
				// Each pixel is measured to the nearest point of the inner square inset by radius.
				// For size 32 and radius 8, pixel (0,0) is about 11.3 away and gets alpha 0.
				int cx = Math.Clamp(x, radius, size - 1 - radius);
				int cy = Math.Clamp(y, radius, size - 1 - radius);
				float dx = x - cx;
				float dy = y - cy;
				float dist = MathF.Sqrt(dx * dx + dy * dy);
				byte alpha = (byte)(Math.Clamp(radius - dist + 0.5f, 0f, 1f) * 255f);
				pixels[y * size + x] = new Color(alpha, alpha, alpha, alpha);
			}
		}
		var texture = new Texture2D(GraphicsDevice, size, size);
		texture.SetData(pixels);
		return texture;
	}

	private Texture2D CreateConeTexture(int width, int height)
	{
		var pixels = new Color[width * height];
		float center = (width - 1) / 2f;
		for (int y = 0; y < height; y++)
		{
			// The half-width shrinks linearly from width/2 on the first row toward zero at the
			// bottom, forming a downward-pointing triangle. For width 20 and height 10, row 5 has
			// half-width 5.
			float halfWidth = width / 2f * (1f - (float)y / (float)height);
			for (int x = 0; x < width; x++)
			{
				byte alpha = (byte)(Math.Clamp(halfWidth - MathF.Abs(x - center) + 0.5f, 0f, 1f) * 255f);
				pixels[y * width + x] = new Color(alpha, alpha, alpha, alpha);
			}
		}
		var texture = new Texture2D(GraphicsDevice, width, height);
		texture.SetData(pixels);
		return texture;
	}

	private int GetScaledSize(int size)
	{
		// The result is never below 8. Size 14 at scale 0.5 rounds to 7 and becomes 8.
		return Math.Max(8, (int)MathF.Round(size * ChatFontScale()));
	}

	private (float X, float Y, float Width, float Height) GetPanelBounds(Viewport viewport)
	{
		PanelLayout? layout = ComputeLayout(viewport);
		if (layout.HasValue)
		{
			PanelLayout value = layout.GetValueOrDefault();
			return (value.ChatLog().X, value.ChatLog().Y, value.ChatLog().Width, value.ChatLog().Height);
		}
		// Fallback layout: the panel fills the space from a fixed top (104 in mobile portrait,
		// otherwise 78) down to 8 pixels above the chat bounds.
		bool portrait = viewport.Height > viewport.Width;
		var (x, y, width, height) = GetChatBounds(viewport);
		float panelWidth = width;
		float bottom = y - 8f;
		float top = IsMobilePlatform() && portrait ? 104f : 78f;
		// lineHeight is the row height stored by the last DrawLog; before that, 1 is used.
		float row = Math.Max(1f, lineHeight);
		// On mobile, if fewer than two rows fit above, the panel moves 8 pixels below the chat
		// bounds and gets between one and five rows of height.
		if (IsMobilePlatform() && bottom - top < row * 2f)
		{
			float below = y + height + 8f;
			float available = Math.Clamp(viewport.Height - ClampMinHeight(portrait, 16f) - below, row, row * 5f);
			return (x, below, panelWidth, available);
		}
		return (x, top, panelWidth, bottom - top);
	}

	private bool IsOverPanel(float x, float y)
	{
		if (chatLines.Count == 0)
		{
			return false;
		}
		// A collapsed chat with no computed layout has no hit area.
		if (chatCollapsed && !ComputeLayout(GraphicsDevice.Viewport).HasValue)
		{
			return false;
		}
		var (left, top, width, height) = GetContentBounds(GraphicsDevice.Viewport);
		float margin = 8f;
		// The hit area extends 8 pixels beyond the content on each side.
		return x >= left - margin && x <= left + width + margin && y >= top - margin && y <= top + height + margin;
	}

	private (float X, float Y, float Width, float Height) GetContentBounds(Viewport viewport)
	{
		var (x, y, width, height) = GetPanelBounds(viewport);
		if (ComputeLayout(viewport).HasValue)
		{
			return (x, y, width, height);
		}
		float row = Math.Max(1f, lineHeight);
		// The content is bottom-aligned and holds one to five whole rows: height 100 with 22-pixel
		// rows gives 4 rows, or 88 pixels.
		float visible = Math.Min(Math.Max(1, (int)(height / row)), 5) * row;
		float bottom = y + height;
		return (x, bottom - visible, width, visible);
	}

	/// <summary>
	/// Only one touch id is followed at a time, and a new press replaces it. Returns true only when
	/// the tracked touch ends without having dragged, i.e. a tap.
	/// </summary>
	private bool HandleTouch(TouchLocation touch)
	{
		TouchLocationState state = touch.State;
		if (state == TouchLocationState.Moved)
		{
			if (touch.Id == activeTouchId)
			{
				UpdateTouch(touch.Position.X, touch.Position.Y);
			}
			return false;
		}
		if (state == TouchLocationState.Pressed)
		{
			activeTouchId = touch.Id;
			BeginTouch(touch.Position.X, touch.Position.Y);
			return false;
		}
		// Any state other than Moved or Pressed ends the tracked touch.
		if (touch.Id == activeTouchId)
		{
			activeTouchId = -1;
			return ConsumeTap();
		}
		return false;
	}

	private void BeginTouch(float x, float y)
	{
		touchActive = true;
		dragMoved = false;
		touchStartX = x;
		touchStartY = y;
		// btn holds the last y applied to the scroll.
		btn = y;
		targetScrollOffset = scrollOffset;
	}

	private void UpdateTouch(float x, float y)
	{
		if (!touchActive)
		{
			return;
		}
		if (!dragMoved)
		{
			// An 8-pixel dead zone in both axes keeps small jitters counting as taps.
			if (Math.Abs(x - touchStartX) < 8f && Math.Abs(y - touchStartY) < 8f)
			{
				return;
			}
			dragMoved = true;
			// btn is reset when dragging starts, so the distance crossed in the dead zone is not
			// applied as a jump.
			btn = y;
		}
		// Dragging down increases the offset and shows older lines. Only the lower bound is
		// enforced here; DrawLog clamps to maxScroll.
		scrollOffset += y - btn;
		btn = y;
		if (scrollOffset < 0f)
		{
			scrollOffset = 0f;
		}
		// The target follows the finger, so DrawLog's easing does not pull the offset back.
		targetScrollOffset = scrollOffset;
	}

	private bool ConsumeTap()
	{
		bool tapped = touchActive && !dragMoved;
		touchActive = false;
		dragMoved = false;
		return tapped;
	}

	private void RebuildLines(SpriteFontBase font, float width)
	{
		chatLines.Clear();
		lineTimestamps.Clear();
		IReadOnlyList<ChatHistory.ChatLine> lines = messageLog.A();
		// The wrap cache keyed by text is reset when the font object changes, when the width
		// (stored in cachedFontSize) moves by more than 0.5, or when it holds more than twice the
		// line count plus 64 entries.
		if (!ReferenceEquals(font, cachedFont) || Math.Abs(width - cachedFontSize) > 0.5f || optionsByName.Count > lines.Count * 2 + 64)
		{
			optionsByName.Clear();
			cachedFont = font;
			cachedFontSize = width;
		}
		for (int i = 0; i < lines.Count; i++)
		{
			ChatHistory.ChatLine line = lines[i];
			// When line.A is non-empty, it is prefixed to line.a followed by ": ".
			string text = line.A.Length > 0 ? line.A + ": " + line.a : line.a;
			if (!optionsByName.TryGetValue(text, out List<string> wrapped))
			{
				// The wrap width is 14 pixels narrower to leave room for the indent given to
				// continuation lines.
				optionsByName[text] = wrapped = WrapLines(font, text, width - 14f);
			}
			for (int j = 0; j < wrapped.Count; j++)
			{
				// Each wrapped piece keeps its source index, and pieces after the first are
				// flagged as continuations. Every piece gets the line's timestamp, which DrawLog
				// uses to re-anchor scrolling.
				chatLines.Add((wrapped[j], line.fht, j > 0, i));
				lineTimestamps.Add(line.fhs);
			}
		}
	}

	private static float GetFadeFactor(float distance, float range)
	{
		if (range <= 1f)
		{
			return 1f;
		}
		float t = MathHelper.Clamp(distance / range, 0f, 1f);
		// Opacity falls from 1 at the bottom to 0.58 at range; halfway it is 0.79.
		return MathHelper.Clamp(1f - t * 0.42f, 0.58f, 1f);
	}

	private static float ApplyFadeCurve(float value)
	{
		value = MathHelper.Clamp(value, 0f, 1f);
		// The power curve fades outlines faster than text: 0.58 becomes about 0.375.
		return MathHelper.Clamp(MathF.Pow(value, 1.8f), 0f, 1f);
	}

	private void DrawTextWithOutline(SpriteFontBase font, string text, Vector2 position, Color color, float opacity, float outlineOpacity = -1f)
	{
		opacity = MathHelper.Clamp(opacity, 0f, 1f);
		if (opacity <= 0.01f || string.IsNullOrEmpty(text))
		{
			return;
		}
		outlineOpacity = outlineOpacity < 0f ? opacity : MathHelper.Clamp(outlineOpacity, 0f, 1f);
		// The outline is drawn at up to 190 alpha and skipped once its alpha falls to 3 or less.
		byte outlineAlpha = (byte)MathHelper.Clamp(190f * outlineOpacity, 0f, 255f);
		if (outlineAlpha > 3)
		{
			var outline = new Color((byte)0, (byte)0, (byte)0, outlineAlpha);
			spriteBatch.DrawString(font, text, position + new Vector2(-1f, 0f), outline);
			spriteBatch.DrawString(font, text, position + new Vector2(1f, 0f), outline);
			spriteBatch.DrawString(font, text, position + new Vector2(0f, -1f), outline);
			spriteBatch.DrawString(font, text, position + new Vector2(0f, 1f), outline);
		}
		// Multiplying the colour by opacity keeps the premultiplied output consistent with the
		// backdrop textures.
		spriteBatch.DrawString(font, text, position, color * opacity);
	}

	private void DrawLog(Viewport viewport)
	{
		if (fontSystem == null)
		{
			return;
		}
		if (chatCollapsed && !ComputeLayout(viewport).HasValue)
		{
			return;
		}
		float chatHeight = GetChatBounds(viewport).Item4;
		int fontSize = GetScaledSize(Math.Max(14, (int)(GetRowHeight(viewport) * 0.66f)));
		SpriteFontBase font = fontSystem.GetFont(fontSize);
		// Row height is measured from a Hangul glyph plus 3 pixels of spacing.
		float rowHeight = font.MeasureString("가").Y + 3f;
		lineHeight = rowHeight;
		var (panelX, panelY, panelWidth, panelHeight) = GetPanelBounds(viewport);
		float padding = MathF.Max(8f, chatHeight * 0.3f);
		float textX = panelX + padding;
		float panelBottom = panelY + panelHeight;
		// Wrapping is rebuilt when the log version, the panel width or the font size (stored in
		// lastWrapWidth) changes.
		if (messageLog.a() != lastSourceVersion || Math.Abs(panelWidth - lastPanelWidth) > 0.5f || fontSize != lastWrapWidth)
		{
			lastWrapWidth = fontSize;
			int anchorIndex = Math.Clamp(chatLines.Count - 1 - (int)(scrollOffset / rowHeight), 0, Math.Max(0, chatLines.Count - 1));
			long anchorStamp = lineTimestamps.Count > anchorIndex ? lineTimestamps[anchorIndex] : 0L;
			int linesAbove = 0;
			// The count of earlier wrapped lines sharing the anchor's timestamp is its position
			// within its message.
			for (int i = anchorIndex - 1; i >= 0 && lineTimestamps[i] == anchorStamp; i--)
			{
				linesAbove++;
			}
			float remainder = scrollOffset % rowHeight;
			RebuildLines(font, panelWidth - padding * 2f);
			if (scrollOffset > 0f && anchorStamp != 0L)
			{
				int index = lineTimestamps.IndexOf(anchorStamp);
				if (index >= 0)
				{
					// After rewrapping, the code moves the same number of lines into the message,
					// without leaving it, so the view stays on the same text.
					while (linesAbove-- > 0 && index + 1 < lineTimestamps.Count && lineTimestamps[index + 1] == anchorStamp)
					{
						index++;
					}
					float newOffset = (chatLines.Count - 1 - index) * rowHeight + remainder;
					// The target shifts by the same delta, so any easing in progress continues
					// from the new position.
					targetScrollOffset += newOffset - scrollOffset;
					scrollOffset = newOffset;
				}
			}
			lastSourceVersion = messageLog.a();
			lastPanelWidth = panelWidth;
		}
		int count = chatLines.Count;
		if (count == 0)
		{
			lastSeenCount = messageLog.B();
			return;
		}
		// At the bottom of the log, every message counts as seen.
		if (scrollOffset < 1f && targetScrollOffset < 1f)
		{
			lastSeenCount = messageLog.B();
		}
		float visibleHeight = Math.Min(Math.Max(1, (int)(panelHeight / rowHeight)), 5) * rowHeight;
		float visibleTop = panelBottom - visibleHeight;
		// For example, 30 rows of 20 pixels with a 100-pixel view gives a maximum scroll of 500.
		float maxScroll = Math.Max(0f, count * rowHeight - visibleHeight);
		targetScrollOffset = MathHelper.Clamp(targetScrollOffset, 0f, maxScroll);
		// The offset moves 30% of the way to the target each frame and snaps once it is within
		// half a pixel.
		scrollOffset += (targetScrollOffset - scrollOffset) * 0.3f;
		if (Math.Abs(targetScrollOffset - scrollOffset) < 0.5f)
		{
			scrollOffset = targetScrollOffset;
		}
		scrollOffset = MathHelper.Clamp(scrollOffset, 0f, maxScroll);
		bool scrolled = scrollOffset > 0.5f;
		spriteBatch.Begin();
		float boxX = panelX;
		float boxY = visibleTop - 6f;
		float boxWidth = panelWidth;
		float boxHeight = visibleHeight + 12f;
		float boxRadius = Math.Max(8f, chatHeight * 0.34f);
		if (scrolled)
		{
			// A scrolled view gets a different backdrop from the glowing box used at rest.
			DrawButton((int)boxX, (int)boxY, (int)boxWidth, (int)boxHeight, boxRadius, 1, null, 1f);
		}
		else
		{
			DrawGlowBox(boxX, boxY, boxWidth, boxHeight, boxRadius, UiRenderer.A(8, 13, 26, 104), UiRenderer.A(5, 9, 20, 172), new Color(12, 100, 132), 12, 0);
		}
		spriteBatch.End();
		var clip = new Rectangle(Math.Max(0, (int)panelX), Math.Max(0, (int)visibleTop), (int)panelWidth, (int)(visibleHeight + 1f));
		// The clip is kept inside the viewport, and drawing is skipped when it is empty.
		clip = Rectangle.Intersect(clip, new Rectangle(0, 0, viewport.Width, viewport.Height));
		if (clip.Width <= 0 || clip.Height <= 0)
		{
			return;
		}
		Rectangle previousScissor = GraphicsDevice.ScissorRectangle;
		spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, scissorState);
		// With Deferred sorting, sprites are drawn at End, so setting the scissor after Begin
		// still applies to them.
		GraphicsDevice.ScissorRectangle = clip;
		float baseline = panelBottom + scrollOffset;
		clipTop = visibleTop;
		clipBottom = panelBottom;
		clipEnd = baseline;
		for (int i = count - 1; i >= 0; i--)
		{
			float lineBottom = baseline - (count - 1 - i) * rowHeight;
			float lineTop = lineBottom - rowHeight;
			// Rows are drawn newest-first from the bottom. Rows pushed below the panel by
			// scrolling are skipped, and the loop stops at the first row above the view.
			if (lineTop >= panelBottom)
			{
				continue;
			}
			if (lineBottom <= visibleTop)
			{
				break;
			}
			float opacity = (scrolled ? 1f : GetFadeFactor(panelBottom - lineBottom, visibleHeight)) * contentOpacity;
			var (text, color, indent, _) = chatLines[i];
			float lineX = textX + (indent ? 14f : 0f);
			DrawTextWithOutline(font, text, new Vector2(lineX, lineTop), color, opacity, scrolled ? 1f : ApplyFadeCurve(opacity));
		}
		spriteBatch.End();
		GraphicsDevice.ScissorRectangle = previousScissor;
		// Unread is the growth of messageLog.B() since the view was last at the bottom. The label
		// shows at most 999 and sits above the box.
		long unread = messageLog.B() - lastSeenCount;
		if (scrolled && unread > 0L)
		{
			spriteBatch.Begin();
			string label = "↓ " + Math.Min(unread, 999L).ToString();
			Vector2 size = font.MeasureString(label);
			DrawTextWithOutline(font, label, new Vector2(panelX + panelWidth - size.X - 6f, visibleTop - rowHeight - 4f), new Color(110, 226, 255), 1f, 1f);
			spriteBatch.End();
		}
	}

	private static List<string> WrapLines(SpriteFontBase font, string text, float maxWidth)
	{
		var lines = new List<string>();
		foreach (string paragraph in text.Split('\n'))
		{
			foreach (string line in WrapLine(font, paragraph, maxWidth))
			{
				// Output is capped at four lines; when more text remains, the fourth line ends
				// with an ellipsis.
				if (lines.Count >= 4)
				{
					lines[3] = lines[3] + "…";
					return lines;
				}
				lines.Add(line);
			}
		}
		if (lines.Count == 0)
		{
			lines.Add("");
		}
		return lines;
	}

	/// <summary>
	/// Text is built one character at a time and measured on each step. Surrogate pairs stay
	/// together, and a lone surrogate becomes "?".
	/// </summary>
	private static List<string> WrapLine(SpriteFontBase font, string text, float maxWidth)
	{
		var lines = new List<string>();
		string current = "";
		for (int i = 0; i < text.Length; i++)
		{
			string piece;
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
			// The first piece of a line is always accepted, so a glyph wider than maxWidth still
			// occupies a line alone.
			if (current.Length > 0 && font.MeasureString(candidate).X > maxWidth)
			{
				int space = current.LastIndexOf(' ');
				// The line breaks at the last space when that space is not the first character.
				// For "hello world", if "hello w" overflows, "hello" is emitted and "w" starts the
				// next line.
				if (space > 0 && piece != " ")
				{
					lines.Add(current.Substring(0, space));
					current = current.Substring(space + 1) + piece;
					continue;
				}
				lines.Add(current);
				// A space that causes overflow is dropped rather than starting the next line.
				current = piece == " " ? "" : piece;
				continue;
			}
			current = candidate;
		}
		if (current.Length > 0)
		{
			lines.Add(current);
		}
		if (lines.Count == 0)
		{
			lines.Add("");
		}
		return lines;
	}

	private bool IsEnabled => IsMobilePlatform();

	private void ResetPendingBox()
	{
		if (IsEnabled)
		{
			pendingBox = null;
		}
	}

	private void SetPendingBox(float x, float y, float width, float height, float radius, bool flag = false)
	{
		if (!IsEnabled)
		{
			return;
		}
		// The stored box is whole pixels, at least 1×1, with a radius of at least 8.
		pendingBox = ((int)x, (int)y, (int)Math.Max(1f, width), (int)Math.Max(1f, height), (int)Math.Max(8f, radius), flag);
	}

	private void FlushPendingBox()
	{
		if (!IsEnabled || ActivePanel == null)
		{
			return;
		}
		(int, int, int, int, int, bool) box = pendingBox ?? (0, 0, 0, 0, 0, false);
		bool hasBox = box.Item3 > 0;
		// While frames are held, the code sends immediately when there is a box or on the last
		// held frame; otherwise it counts down. With 3 held frames and no box, it sends zeros on
		// the third call.
		bool forced = framesToHold > 0 && (hasBox || framesToHold == 1);
		if (framesToHold > 0 && !forced)
		{
			framesToHold--;
		}
		bool unchanged = lastBox.HasValue && lastBox.GetValueOrDefault() == box;
		// Unchanged boxes are not resent unless forced.
		if (unchanged && !forced)
		{
			return;
		}
		if (forced)
		{
			framesToHold = 0;
		}
		lastBox = box;
		ActivePanel.A(box.Item1, box.Item2, box.Item3, box.Item4, box.Item5, box.Item6);
	}
}

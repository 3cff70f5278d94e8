/*
 * Draws the HUD layer: fading toast messages, the chat panel with a scrollable and selectable log,
 * and the top menu bar with icon buttons, tooltips and status gauges. DrawChatLog re-wraps the log
 * into chatLines when the log version or wrap width changes. RebuildChatText then joins the
 * entries into one flat string and records where each row starts in it, which GetCharIndexAt and
 * DrawSelection use to map pointer positions and selections. UpdateMenu sets isPointerDown and
 * advances the hover fades that DrawMenuButton and GetButtonBounds read. The remaining internal
 * methods check local state or trimmed input before forwarding requests to gameSession, which may
 * be null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using App.Region;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

namespace Canvas
{
	public partial class MainGame : Game
	{
		/// <summary>
		/// Stacks recentMessages as rounded pills along the left edge, with the newest at the
		/// bottom and its bottom edge at x - 14*s. Each pill fades in over 0.3 s. After 14.7 s it
		/// fades out over 0.3 s while sliding down by up to 24*s.
		/// </summary>
		private void DrawToasts(int x, int maxW, float s)
		{
			// Entries matching IsCurrentAccount are removed from the list itself, not just
			// skipped, so they stay gone on later frames.
			recentMessages.RemoveAll(IsCurrentAccount);
			if (recentMessages.Count == 0)
			{
				return;
			}
			FontSystem toastFonts = fallbackFontSystem ?? fontSystem;
			if (toastFonts == null)
			{
				return;
			}
			SpriteFontBase font = toastFonts.GetFont((float)Math.Max(10, (int)MathF.Round(13f * s)));
			float rowH = 22f * s;
			float gap = 3f * s;
			float padX = 8f * s;
			float right = (float)x - 14f * s;
			float left = 12f * s;
			// Pills may use maxW minus a left margin on both sides, but never less than 60*s. For
			// example, maxW 400 at s = 1 gives 376.
			float contentW = Math.Max(60f * s, (float)maxW - left * 2f);
			for (int i = 0; i < recentMessages.Count; i++)
			{
				ValueTuple<string, Color, float> tuple = recentMessages[i];
				float item = elapsedTime - tuple.Item3;
				float num = 1f;
				float amount = 0f;
				// Item3 is the time the toast was posted. At age 0.15 the alpha is 0.5. At age
				// 14.85, value is 0.5, so alpha is 0.5 and the shift is 12*s. Because value is
				// capped at 1, from age 15 on the alpha stays 0.
				if (item < 0.3f)
				{
					num = item / 0.3f;
				}
				else if (item > 14.7f)
				{
					float value = Math.Min(1f, (item - 14.7f) / 0.3f);
					num = 1f - value;
					amount = value * 24f * s;
				}
				// num2 counts back from the last entry, so the last toast's top is at right - rowH
				// and each older toast sits rowH + gap higher.
				int num2 = recentMessages.Count - 1 - i;
				float y = right - (float)num2 * (rowH + gap) - rowH + amount;
				string text = tuple.Item1;
				float x2 = font.MeasureString(text).X;
				// Text too wide for the padded content width is ellipsized and then measured
				// again, so the pill hugs the shortened text.
				if (x2 + padX * 2f > contentW)
				{
					float ellW = contentW - padX * 2f;
					text = ui.Ellipsize(text, ellW, 13f);
					x2 = font.MeasureString(text).X;
				}
				Rectangle rect = new Rectangle((int)left, (int)y, (int)Math.Max(60f * s, x2 + padX * 2f), (int)rowH);
				ui.RoundRect(rect, new Color(0, 0, 0) * (0.6f * num), (int)(8f * s));
				// Centres the text vertically in the row, and the draw position is rounded to
				// whole pixels.
				float num4 = y + (rowH - font.LineHeight) / 2f;
				spriteBatch.DrawString(font, text, new Vector2(MathF.Round((float)rect.X + padX), MathF.Round(num4)), tuple.Item2 * num);
			}
		}

		/// <summary>
		/// Draws the panel background, the two dividers, the input strip and the "&gt;" prompt in
		/// one sprite batch. That batch must end before DrawChatLog, which begins its own scissored
		/// batches.
		/// </summary>
		private void DrawPanel(Viewport viewport, HudLayout layout, float s)
		{
			int num = Math.Max(2, (int)(2f * s));
			spriteBatch.Begin(SpriteSortMode.Deferred);
			spriteBatch.Draw(pixelTexture, layout.GetChatPanel(), PanelGreen);
			DrawDivider(layout.GetChatPanel().X, layout.GetChatPanel().Y, layout.GetChatPanel().Width, num);
			spriteBatch.Draw(pixelTexture, layout.GetChatInput(), PanelGreenDeep);
			DrawDivider(layout.GetChatInput().X, layout.GetChatInput().Y - num, layout.GetChatInput().Width, num);
			// While paused, a thin mint line marks the top edge of the input strip.
			if (isPaused)
			{
				spriteBatch.Draw(pixelTexture, new Rectangle(layout.GetChatInput().X, layout.GetChatInput().Y, layout.GetChatInput().Width, Math.Max(1, (int)(1.5f * s))), AccentMint * 0.7f);
			}
			SpriteFontBase font = (fallbackFontSystem ?? fontSystem).GetFont(Math.Max(12, (int)(15f * s)));
			Vector2 vector = font.MeasureString(">");
			spriteBatch.DrawString(font, ">", new Vector2((float)layout.GetChatInput().X + 8f * s, (float)layout.GetChatInput().Y + ((float)layout.GetChatInput().Height - vector.Y) / 2f), AccentMint);
			// DrawChatInput draws into the batch opened above, before it is ended.
			DrawChatInput(viewport, layout.GetChatInput().X, layout.GetChatInput().Y, layout.GetChatInput().Width, layout.GetChatInput().Height, s);
			spriteBatch.End();
			DrawChatLog(viewport, layout.GetChatLog(), s);
		}

		/// <summary>
		/// Splits thickness a into a black upper part of at least 1 px and a faint white remainder
		/// below it. With a = 2 each part is 1 px. With a = 1 the white part has zero height.
		/// </summary>
		private void DrawDivider(int x, int y, int w, int a)
		{
			int value = Math.Max(1, a / 2);
			spriteBatch.Draw(pixelTexture, new Rectangle(x, y, w, value), Color.Black);
			spriteBatch.Draw(pixelTexture, new Rectangle(x, y + value, w, a - value), UiRenderer.Premul(255, 255, 255, 13));
		}

		private void DrawChatLog(Viewport viewport, Rectangle rect, float s)
		{
			if (fontSystem == null)
			{
				return;
			}
			SpriteFontBase font = fontSystem.GetFont(ScaleToUi(Math.Max(12, (int)(16f * s))));
			// Row height is the measured height of one glyph plus 3 px, and it is also copied into
			// lineHeight.
			float rowHeight = font.MeasureString("가").Y + 3f;
			lineHeight = rowHeight;
			float pad = 10f * s;
			float barWidth = 6f * s;
			float gap = 4f * s;
			// The wrap width leaves room for padding on both sides, the scrollbar and its gap. For
			// example, width 300 at s = 1 gives 300 - 20 - 6 - 4 = 270.
			float textWidth = (float)rect.Width - pad * 2f - barWidth - gap;
			float left = (float)rect.X + pad;
			float contentTop = (float)rect.Y + pad;
			float bottom = (float)rect.Bottom - pad;
			float viewHeight = Math.Max(1f, bottom - contentTop);
			// textWidth is the wrap width and is compared against the value saved in
			// lastViewportHeight. A change of more than half a pixel in it, or in line height,
			// makes the wrapped rows and their offsets stale.
			bool layoutChanged = Math.Abs(textWidth - lastViewportHeight) > 0.5f || Math.Abs(rowHeight - chatLineHeight) > 0.5f;
			if (layoutChanged)
			{
				ResetSelection();
			}
			// Re-wrapping waits while a selection exists or is being dragged, because selection
			// offsets point into the current flat text. A width or line-height change forces it
			// anyway, and the check above has already cleared the selection in that case.
			if ((!HasSelection() && !isTextDragging && messageLog.GetVersion() != lastFeedVersion) || layoutChanged)
			{
				int oldCount = chatLines.Count;
				RebuildMessageLines(font, textWidth);
				// scrollOffset is the distance scrolled up from the newest row. When rows are
				// added while scrolled up, both offset and target grow by the added height so the
				// visible text stays put. For example, 3 new rows at 20 px add 60.
				if (scrollOffset > 0f && chatLines.Count > oldCount)
				{
					float added = (float)(chatLines.Count - oldCount) * rowHeight;
					scrollOffset += added;
					scrollTarget += added;
				}
				// The version and wrap width are stored so later frames skip the rebuild.
				// RebuildChatText must follow RebuildMessageLines because it maps the new
				// chatLines onto the log entries.
				lastFeedVersion = messageLog.GetVersion();
				lastViewportHeight = textWidth;
				RebuildChatText();
			}
			// These cached values give GetCharIndexAt the same geometry that was used for drawing.
			safeArea = rect;
			chatContentLeft = left;
			chatContentTop = contentTop;
			chatContentBottom = bottom;
			chatLineHeight = rowHeight;
			fontRegular = font;
			int lineCount = chatLines.Count;
			if (lineCount == 0)
			{
				return;
			}
			// The maximum scroll is the content height minus the view height. For example, 50 rows
			// of 20 px in a 300 px view give 700.
			float maxScroll = Math.Max(0f, (float)lineCount * rowHeight - viewHeight);
			scrollTarget = MathHelper.Clamp(scrollTarget, 0f, maxScroll);
			// Each frame eases 30% of the remaining distance toward the target, then snaps to it
			// once within half a pixel.
			scrollOffset += (scrollTarget - scrollOffset) * 0.3f;
			if (Math.Abs(scrollTarget - scrollOffset) < 0.5f)
			{
				scrollOffset = scrollTarget;
			}
			scrollOffset = MathHelper.Clamp(scrollOffset, 0f, maxScroll);
			// The clip is the content area intersected with the viewport, and nothing is drawn if
			// that intersection is empty.
			Rectangle clip = Rectangle.Intersect(new Rectangle(rect.X, (int)contentTop, rect.Width, (int)(viewHeight + 1f)), new Rectangle(0, 0, viewport.Width, viewport.Height));
			if (clip.Width <= 0 || clip.Height <= 0)
			{
				return;
			}
			// The current scissor rectangle is saved here and restored after the clipped batch
			// ends.
			Rectangle scissorRectangle = base.GraphicsDevice.ScissorRectangle;
			spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, scissorState);
			base.GraphicsDevice.ScissorRectangle = clip;
			// Rows are placed upward from bottom + scrollOffset, starting with the newest. Rows
			// still below the view are skipped, and the loop stops at the first row entirely above
			// it.
			float baseY = bottom + scrollOffset;
			for (int i = lineCount - 1; i >= 0; i--)
			{
				float lineBottom = baseY - (float)(lineCount - 1 - i) * rowHeight;
				float lineTop = lineBottom - rowHeight;
				if (lineTop >= bottom)
				{
					continue;
				}
				if (lineBottom <= contentTop)
				{
					break;
				}
				ValueTuple<string, Color, bool, int> line = chatLines[i];
				string text = line.Item1;
				Color color = line.Item2;
				bool continued = line.Item3;
				// Continuation rows are indented a fixed 14 px that does not scale; GetCharIndexAt
				// subtracts the same amount.
				float drawX = left + (float)(continued ? 14 : 0);
				// The highlight is queued before the text in the deferred batch, so the text draws
				// over it.
				DrawSelection(font, i, text, drawX, lineTop, rowHeight);
				DrawOutlinedText(font, text, new Vector2(drawX, lineTop), color, 1f, 0f);
			}
			spriteBatch.End();
			base.GraphicsDevice.ScissorRectangle = scissorRectangle;
			if (maxScroll > 0f)
			{
				spriteBatch.Begin();
				float barX = (float)rect.Right - pad - barWidth;
				Rectangle track = new Rectangle((int)barX, (int)contentTop, (int)barWidth, (int)viewHeight);
				ui.RoundRect(track, new Color(0, 0, 0, 70), (int)(barWidth / 2f));
				// The thumb's share of the track equals the visible fraction of the content, with
				// a minimum of twice the bar width. For example, a 300 px view over 1000 px of
				// content gives 90.
				float thumbHeight = Math.Max(barWidth * 2f, viewHeight * viewHeight / ((float)lineCount * rowHeight));
				float ratio = scrollOffset / maxScroll;
				// A ratio of 0 puts the thumb at the bottom, next to the newest rows, and a ratio
				// of 1 puts it at the top.
				float thumbY = bottom - thumbHeight - ratio * (viewHeight - thumbHeight);
				ui.RoundRect(new Rectangle((int)barX, (int)thumbY, (int)barWidth, (int)thumbHeight), UiRenderer.Premul(74, 122, 78, 200), (int)(barWidth / 2f));
				spriteBatch.End();
			}
		}

		/// <summary>
		/// A value of -1 marks no selection. A start equal to the end is an empty caret, which also
		/// counts as no selection.
		/// </summary>
		[SpecialName]
		private bool HasSelection()
		{
			if (selectionStart >= 0)
			{
				return selectionStart != selectionEnd;
			}
			return false;
		}

		private void ResetSelection()
		{
			isTextDragging = false;
			selectionStart = (selectionEnd = -1);
		}

		/// <summary>
		/// Builds the flat text in playerName from each entry, as "Title: Message" or just the
		/// message when the title is empty, joined by Environment.NewLine. It records in
		/// lineStartOffsets the flat offset of each chatLines row. One entry consumes its first row
		/// plus every following row flagged as continued (Item3). Each row is located with an
		/// ordinal IndexOf from the end of the previous row.
		/// </summary>
		private void RebuildChatText()
		{
			lineStartOffsets.Clear();
			StringBuilder stringBuilder = new StringBuilder();
			int num = 0;
			foreach (LogBuffer.LogEntry item in messageLog.Entries())
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(Environment.NewLine);
				}
				string text = ((item.Title.Length > 0) ? (item.Title + ": " + item.Message) : item.Message);
				int length = stringBuilder.Length;
				int num2 = 0;
				stringBuilder.Append(text);
				do
				{
					// Once chatLines runs out, later entries get no offsets, and the count
					// mismatch makes GetCharIndexAt return 0.
					if (num >= chatLines.Count)
					{
						break;
					}
					string item2 = chatLines[num].Item1;
					// Suppose "Ann: hi there" is wrapped into "Ann: hi" and "there". The search
					// for "there" starts at 7 and finds 8, so the dropped space is skipped. If a
					// row is not found, the previous end position is used.
					int num3 = text.IndexOf(item2, num2, StringComparison.Ordinal);
					if (num3 < 0)
					{
						num3 = num2;
					}
					lineStartOffsets.Add(length + num3);
					num2 = Math.Min(text.Length, num3 + item2.Length);
					num++;
				}
				while (num < chatLines.Count && chatLines[num].Item3);
			}
			playerName = stringBuilder.ToString();
		}

		/// <summary>
		/// Turns a screen point into an offset in the flat chat text. It returns 0 unless the font,
		/// rows and row offsets are cached and have matching counts.
		/// </summary>
		private int GetCharIndexAt(Vector2 growth)
		{
			if (fontRegular == null || chatLines.Count == 0 || lineStartOffsets.Count != chatLines.Count)
			{
				return 0;
			}
			// This is the top of row 0, inverting DrawChatLog's bottom-up layout. The row index is
			// clamped, so points above or below the log hit the first or last row.
			float num = chatContentBottom + scrollOffset - (float)chatLines.Count * chatLineHeight;
			int elementIndex = Math.Clamp((int)MathF.Floor((growth.Y - num) / chatLineHeight), 0, chatLines.Count - 1);
			ValueTuple<string, Color, bool, int> tuple = chatLines[elementIndex];
			string item = tuple.Item1;
			bool item2 = tuple.Item3;
			float num2 = growth.X - chatContentLeft - (float)(item2 ? 14 : 0);
			int num3 = 0;
			float num4 = 0f;
			// Walks text elements so that surrogate pairs and combining sequences are never split.
			// For each element it measures the prefix width. It stops when the point lies left of
			// the midpoint between the previous and current prefix widths. For example, with
			// widths 0 and 10, x = 4 yields offset 0 and x = 6 yields the offset after the first
			// element.
			TextElementEnumerator enumerator = StringInfo.GetTextElementEnumerator(item);
			while (enumerator.MoveNext())
			{
				int len = enumerator.ElementIndex + enumerator.GetTextElement().Length;
				float x = fontRegular.MeasureString(item.Substring(0, len)).X;
				if (num2 < (num4 + x) * 0.5f)
				{
					break;
				}
				num3 = len;
				num4 = x;
			}
			// The result is clamped to the flat text length.
			return Math.Min(playerName.Length, lineStartOffsets[elementIndex] + num3);
		}

		/// <summary>
		/// Intersects the ordered selection with this row's slice, which starts at
		/// lineStartOffsets[row] and spans the row text. It then fills between the measured prefix
		/// widths. For example, selection 5..20 on a 6-character row at offset 12 maps to 0..6, so
		/// the whole row is highlighted.
		/// </summary>
		private void DrawSelection(SpriteFontBase font, int row, string text, float x, float y, float rowH)
		{
			if (!HasSelection() || row >= lineStartOffsets.Count)
			{
				return;
			}
			int val = Math.Min(selectionStart, selectionEnd);
			int val2 = Math.Max(selectionStart, selectionEnd);
			int num = lineStartOffsets[row];
			int num2 = Math.Clamp(val - num, 0, text.Length);
			int num3 = Math.Clamp(val2 - num, 0, text.Length);
			if (num3 > num2)
			{
				float x2 = font.MeasureString(text.Substring(0, num2)).X;
				float x3 = font.MeasureString(text.Substring(0, num3)).X;
				spriteBatch.Draw(pixelTexture, new Rectangle((int)(x + x2), (int)y, Math.Max(1, (int)MathF.Ceiling(x3 - x2)), (int)MathF.Ceiling(rowH)), new Color(70, 145, 110) * 0.65f);
			}
		}

		private float ComputeScale(Viewport viewport)
		{
			// Multiplies the layout scale by the user's UI scale.
			return uiScaler.GetLayoutScale(viewport) * uiScale;
		}

		private float ComputeChatHeight(Viewport viewport, float chatButton)
		{
			// Divides the viewport height by chatButton, subtracts 146 and clamps the result to
			// 80..480. For example, 1080 / 2 - 146 = 394.
			return Math.Max(80f, Math.Min(480f, (float)viewport.Height / chatButton - 46f - 100f));
		}

		/// <summary>
		/// Sets isPointerDown only on non-mobile platforms, when the window is active, no chat
		/// resize is underway, no touches are present, and the pointer is in the bar below its top
		/// 8*s strip. It then passes one FadeState with a frame-rate independent step, 1 -
		/// e^(-18·dt), to UpdateHoverFade for every menu item and fixed button.
		/// </summary>
		private void UpdateMenu(HudLayout layout, float s, float dt)
		{
			FadeState state = default;
			state.Owner = this;
			state.FadeIn = s;
			isRedrawNeeded = false;
			bool held;
			if (!IsMobilePlatform() && base.IsActive && !isResizingChat && TouchPanel.GetState().Count == 0 && UiRenderer.Contains(layout.GetBar(), pointerPosition))
			{
				held = pointerPosition.Y >= (float)layout.GetBar().Y + 8f * state.FadeIn;
			}
			else
			{
				held = false;
			}
			isPointerDown = held;
			// dt is clamped to 0.1. At dt = 1/60 the step is about 0.26.
			state.FadeOut = 1f - MathF.Exp(-18f * Math.Clamp(dt, 0f, 0.1f));
			foreach (ValueTuple<MenuButton, Rectangle> tuple in BuildMenuItems(layout, state.FadeIn))
			{
				MenuButton item2 = tuple.Item1;
				Rectangle item3 = tuple.Item2;
				UpdateHoverFade(item2.key, item3, ref state);
			}
			UpdateHoverFade("voice", layout.GetVoice(), ref state);
			UpdateHoverFade("photo", layout.GetPhoto(), ref state);
			UpdateHoverFade("emote", layout.GetEmote(), ref state);
			UpdateHoverFade("settings", toggleButtonBounds, ref state);
			UpdateHoverFade("web", inputBounds, ref state);
		}

		/// <summary>
		/// Scales the base rectangle by 1 + 0.24·hover - 0.08·selected around its centre, then
		/// lifts it by 4·hover·s and lowers it by 2·selected·s. Missing keys read as 0 and leave d
		/// unchanged. For example, 40 px at full hover becomes 50 px, and at s = 1 it moves up by
		/// 9.
		/// </summary>
		private Rectangle GetButtonBounds(string key, Rectangle d, float s)
		{
			hoverProgress.TryGetValue(key, out var value);
			selectedProgress.TryGetValue(key, out var value2);
			float num = 1f + 0.24f * value - 0.08f * value2;
			int num2 = (int)MathF.Round((float)d.Width * num);
			int num3 = (int)MathF.Round((float)d.Height * num);
			return new Rectangle(d.Center.X - num2 / 2, d.Y - (num3 - d.Height) / 2 - (int)MathF.Round((4f * value - 2f * value2) * s), num2, num3);
		}

		/// <summary>
		/// Computes the gauge area width: the BN gauge capped at 220*s, plus a 6*s gap and the
		/// diamond gauge when the diamond balance is positive. It returns 120*s when no font is
		/// loaded.
		/// </summary>
		private int ComputeBarsWidth(float s)
		{
			int num = (int)(28f * s);
			if (fontSystem == null)
			{
				return (int)(120f * s);
			}
			int a = MeasureLabelWidth(num, Balance, "BN");
			int num2 = Math.Min((int)(220f * s), a);
			if (diamondBalance > 0)
			{
				num2 += (int)(6f * s) + MeasureLabelWidth(num, diamondBalance, Localize("다이아"));
			}
			return num2;
		}

		private List<ValueTuple<MenuButton, Rectangle>> BuildMenuItems(HudLayout layout, float s)
		{
			// Reuses the shared menuButtons list and clears it on every call, so the result of an
			// earlier call is overwritten.
			List<ValueTuple<MenuButton, Rectangle>> list = menuButtons;
			list.Clear();
			int num = (int)(40f * s);
			int num2 = (int)(4f * s);
			int num3 = layout.GetBar().Y + (layout.GetBar().Height - num) / 2 + Math.Max(1, (int)(2f * s));
			int num4 = (int)(16f * s);
			// Lays out 40*s squares left to right from x = 16*s with 4*s gaps. UpperC items are
			// skipped because settings is drawn separately at toggleButtonBounds, and unavailable
			// items are skipped too.
			foreach (MenuButton button in MenuEntries)
			{
				if (button.kind != InputState.UpperC && IsItemAvailable(in button))
				{
					list.Add(new ValueTuple<MenuButton, Rectangle>(button, new Rectangle(num4, num3, num, num)));
					num4 += num + num2;
				}
			}
			return list;
		}

		/// <summary>
		/// Draws into a sprite batch the caller has already begun. Buttons are drawn first, then
		/// the optional gauges, and last the tooltip of the hovered button.
		/// </summary>
		private void DrawMenuBar(Viewport viewport, HudLayout layout, float s)
		{
			EnsureGradientTextures();
			Rectangle hazeRect = layout.GetBar();
			spriteBatch.Draw(barGradientTexture, hazeRect, Color.White);
			int num = Math.Max(2, (int)(3f * s));
			spriteBatch.Draw(barSheenTexture, new Rectangle(hazeRect.X, hazeRect.Y, hazeRect.Width, num), Color.White);
			spriteBatch.Draw(barSheenTexture, new Rectangle(hazeRect.X, hazeRect.Y + num, hazeRect.Width, num), Color.White * 0.38f);
			Rectangle rectangle = new Rectangle(hazeRect.X, hazeRect.Y, hazeRect.Width, (int)(8f * s));
			// The top 8*s strip is brightened while the pointer is over it or while the chat is
			// being resized.
			if (UiRenderer.Contains(rectangle, pointerPosition) || isResizingChat)
			{
				spriteBatch.Draw(barSheenTexture, new Rectangle(hazeRect.X, hazeRect.Y, hazeRect.Width, num), Color.White * 0.6f);
			}
			// If several buttons report hover, the last one drawn supplies the tooltip.
			string text = null;
			Rectangle rect = Rectangle.Empty;
			foreach (ValueTuple<MenuButton, Rectangle> tuple in BuildMenuItems(layout, s))
			{
				MenuButton item = tuple.Item1;
				Rectangle item2 = tuple.Item2;
				bool item3 = currentMode == item.kind;
				// ReadPanelValue may override the active flag through the ref argument.
				ReadPanelValue(item.kind, ref item3);
				DrawMenuButton(item.key, item2, item3, s, out var hovered);
				if (item.key == "note" && mailCount > 0)
				{
					DrawUnreadBadge(GetButtonBounds(item.key, item2, s), 1f, false);
				}
				if (hovered)
				{
					text = Localize(item.label);
					rect = GetButtonBounds(item.key, item2, s);
				}
			}
			if (layout.GetVoice().Width > 0)
			{
				// Voice counts as active only when MuteSource exists and reports enabled. An
				// orange diagonal slash is added when micTransmitOff is also set.
				bool flag = MuteSource?.IsEnabled() == true;
				DrawMenuButton("voice", layout.GetVoice(), flag, s, out var hovered2);
				Rectangle rectangle2 = GetButtonBounds("voice", layout.GetVoice(), s);
				if (flag && micTransmitOff)
				{
					ui.Line(new Vector2((float)rectangle2.X + (float)rectangle2.Width * 0.25f, (float)rectangle2.Bottom - (float)rectangle2.Height * 0.25f), new Vector2((float)rectangle2.Right - (float)rectangle2.Width * 0.25f, (float)rectangle2.Y + (float)rectangle2.Height * 0.25f), MathF.Max(1.5f, 2f * s), UiRenderer.AccentOrange);
				}
				if (hovered2)
				{
					text = Localize(flag ? "보이스톡 끄기" : "보이스톡 켜기");
					rect = rectangle2;
				}
			}
			if (layout.GetPhoto().Width > 0)
			{
				DrawMenuButton("photo", layout.GetPhoto(), false, s, out var photoHovered);
				if (photoHovered)
				{
					text = Localize("사진 보내기");
					rect = GetButtonBounds("photo", layout.GetPhoto(), s);
				}
			}
			DrawMenuButton("emote", layout.GetEmote(), isPickerOpen, s, out var emoteHovered);
			if (emoteHovered)
			{
				text = Localize("표정 (길게 누르면 고르기)");
				rect = GetButtonBounds("emote", layout.GetEmote(), s);
			}
			DrawMenuButton("web", inputBounds, false, s, out var webHovered);
			if (webHovered)
			{
				text = Localize("홈페이지");
				rect = GetButtonBounds("web", inputBounds, s);
			}
			DrawMenuButton("settings", toggleButtonBounds, currentMode == InputState.UpperC, s, out var settingsHovered);
			if (settingsHovered)
			{
				text = Localize("설정");
				rect = GetButtonBounds("settings", toggleButtonBounds, s);
			}
			DrawExpressionPicker(viewport);
			// Gauges are placed right to left from the viewport edge: the BN gauge first, then the
			// diamond gauge if the balance is positive, whose rectangle is also kept in
			// shopButtonBounds. The HP and EXP bars sit in a 150*s column left of those. A
			// negative bnCap means Balance is shown instead.
			if (avoidOverlap)
			{
				int num3 = (int)(28f * s);
				int num4 = Math.Min((int)(220f * s), MeasureLabelWidth(num3, Balance, "BN"));
				int num5 = layout.GetBar().Y + (layout.GetBar().Height - num3) / 2 + Math.Max(1, (int)(1f * s));
				int gaugeX = viewport.Width - (int)(14f * s) - num4;
				DrawGauge(gaugeX, num5, num4, num3, (bnCap < 0) ? Balance : bnCap, "BN", null, null);
				int nextRight = gaugeX - (int)(12f * s);
				if (diamondBalance > 0)
				{
					int num6 = MeasureLabelWidth(num3, diamondBalance, Localize("다이아"));
					int num7 = gaugeX - (int)(6f * s) - num6;
					DrawGauge(num7, num5, num6, num3, diamondBalance, Localize("다이아"), new Color(150, 220, 255), new Color(40, 130, 190));
					shopButtonBounds = new Rectangle(num7, num5, num6, num3);
					nextRight = num7 - (int)(12f * s);
				}
				int num8 = (int)(150f * s);
				int bgH = (layout.GetBar().Height - Math.Max(2, (int)(4f * s))) / 2;
				int num9 = nextRight - num8;
				int bgY = layout.GetBar().Y + (layout.GetBar().Height - bgH * 2) / 2 + Math.Max(1, (int)(1f * s));
				DrawExperienceBar(num9, bgY, num8, bgH, hpCurrent, hpMax, "HP", AlertDarkRed, AlertRed, hpDisplay, hpTrail);
				DrawExperienceBar(num9, bgY + bgH, num8, bgH, expCurrent, expMax, "EXP", AccentPurple, AccentPink, expDisplay, expTrail);
			}
			if (text != null)
			{
				SpriteFontBase spriteFontBase = (fallbackFontSystem ?? fontSystem).GetFont(Math.Max(10, (int)(12f * s)));
				Vector2 vector = spriteFontBase.MeasureString(text);
				int num10 = (int)(vector.X + 14f * s);
				int num11 = (int)(vector.Y + 8f * s);
				// The tooltip is centred above the hovered button, 6*s above it, and clamped to
				// stay 4*s inside the viewport edges.
				int num12 = Math.Clamp(rect.X + (rect.Width - num10) / 2, (int)(4f * s), viewport.Width - num10 - (int)(4f * s));
				Rectangle rectangle3 = new Rectangle(num12, rect.Y - num11 - (int)(6f * s), num10, num11);
				ui.RoundRect(rectangle3, UiRenderer.Premul(20, 14, 10, 235), ui.A(6f));
				spriteBatch.DrawString(spriteFontBase, text, new Vector2((float)rectangle3.X + 7f * s, (float)rectangle3.Y + 4f * s), UiRenderer.AccentHover);
			}
		}

		private void DrawMenuButton(string key, Rectangle d, bool active, float s, out bool hovered)
		{
			// Hover is tested against the unscaled rectangle d and requires the isPointerDown flag
			// set by UpdateMenu.
			hovered = isPointerDown && UiRenderer.Contains(d, pointerPosition);
			hoverProgress.TryGetValue(key, out var value);
			Color color = (active ? UiRenderer.AccentHover : Color.Lerp(UiRenderer.TextDim, UiRenderer.HighlightLine, value));
			Rectangle rect = GetButtonBounds(key, d, s);
			ui.DrawVectorIcon(key, rect, color, 0.66f);
		}

		/// <summary>
		/// Lazily creates, or recreates if disposed, a 1x64 brown vertical gradient stretched over
		/// the bar and a 256x1 sheen. The sheen fades from transparent to orange by 0.2, to the
		/// hover accent at 0.5, back to orange at 0.8, then to transparent.
		/// </summary>
		private void EnsureGradientTextures()
		{
			if (barGradientTexture == null || ((GraphicsResource)barGradientTexture).IsDisposed)
			{
				Color[] array = new Color[64];
				for (int i = 0; i < 64; i++)
				{
					array[i] = Color.Lerp(PanelBrown, PanelBrownDeep, (float)i / 63f);
				}
				barGradientTexture = new Texture2D(base.GraphicsDevice, 1, 64);
				barGradientTexture.SetData(array);
			}
			if (barSheenTexture != null && !((GraphicsResource)barSheenTexture).IsDisposed)
			{
				return;
			}
			Color[] array2 = new Color[256];
			Color transparent = Color.Transparent;
			Color fhc = UiRenderer.AccentOrange;
			Color fhd = UiRenderer.AccentHover;
			for (int j = 0; j < 256; j++)
			{
				float frequence = (float)j / 255f;
				if (frequence < 0.2f)
				{
					array2[j] = Color.Lerp(transparent, fhc, frequence / 0.2f);
				}
				else if (frequence < 0.5f)
				{
					array2[j] = Color.Lerp(fhc, fhd, (frequence - 0.2f) / 0.3f);
				}
				else if (frequence < 0.8f)
				{
					array2[j] = Color.Lerp(fhd, fhc, (frequence - 0.5f) / 0.3f);
				}
				else
				{
					array2[j] = Color.Lerp(fhc, transparent, (frequence - 0.8f) / 0.2f);
				}
			}
			barSheenTexture = new Texture2D(base.GraphicsDevice, 256, 1);
			barSheenTexture.SetData(array2);
		}

		/// <summary>
		/// Selecting the current tab returns to UpperA. Any other tab clears the selection index
		/// and fired flag and calls ChangeView. Both paths clear clickPending and set clickCooldown
		/// to 2.
		/// </summary>
		private void SetActiveTab(InputState id)
		{
			if (currentMode == id)
			{
				currentMode = InputState.UpperA;
			}
			else
			{
				selectedIndex2 = -1;
				selectionFired = false;
				ChangeView(id, true);
			}
			clickPending = false;
			clickCooldown = 2;
		}

		internal void CloseApartmentScreen()
		{
			CloseApartment();
		}

		internal void VisitRoom(int i)
		{
			// Only positive room numbers are forwarded; anything else shows a prompt.
			if (i > 0)
			{
				gameSession?.VisitRoom(i);
			}
			else
			{
				ShowNotification(Localize("방문할 호수를 입력해주세요."), null);
			}
		}

		internal void BuyRoom(int i)
		{
			// The index must lie within RoomNames. purchaseIndex is stored before the request is
			// sent.
			if (i < 0 || i >= RoomNames.Length)
			{
				ShowNotification(Localize("방 종류를 먼저 선택해주세요."), null);
				return;
			}
			purchaseIndex = i;
			gameSession?.BuyApartment(i);
		}

		internal void RemodelRoom(int i)
		{
			if (i < 0 || i >= RoomNames.Length)
			{
				ShowNotification(Localize("방 종류를 먼저 선택해주세요."), null);
				return;
			}
			// Remodelling is refused when the player owns a room but is not in their own lobby.
			if (hasOwnedRoom && !isInOwnLobby)
			{
				ShowNotification(Localize("개조는 내 방의 로비에서만 할 수 있어요."), null);
				return;
			}
			purchaseIndex = i;
			gameSession?.RemodelApartment(i);
		}

		internal void MoveIn()
		{
			if (isInOwnLobby)
			{
				ShowNotification(Localize("이미 이 로비에 살고 있어요."), null);
			}
			else
			{
				gameSession?.MoveIn();
			}
		}

		internal void CloseOwnerAwards()
		{
			// Acts only while ownerName is non-empty, and also clears the drag and hover indices.
			if (ownerName.Length != 0)
			{
				awardsOpen = false;
				ownerName = "";
				dragIndex = (hoverIndex = -1);
			}
		}

		internal void DismissBlockPanel()
		{
			if (chatOpen)
			{
				CloseBlockPanel();
			}
		}

		/// <summary>
		/// Ignored unless chatOpen is set. The key must appear in BlockOptionNames before the local
		/// blockedTypes set is updated and the change is forwarded.
		/// </summary>
		internal void SetBlockOption(string key, bool enabled)
		{
			if (!chatOpen)
			{
				return;
			}
			bool flag = false;
			ValueTuple<string, string>[] array = BlockOptionNames;
			for (int i = 0; i < array.Length; i++)
			{
				if (array[i].Item1 == key)
				{
					flag = true;
					break;
				}
			}
			if (flag)
			{
				if (enabled)
				{
					blockedTypes.Add(key);
				}
				else
				{
					blockedTypes.Remove(key);
				}
				gameSession?.SetBlockOption(key, enabled);
			}
		}

		internal void OpenBannedWordsFromBlock()
		{
			if (chatOpen)
			{
				CloseBlockPanel();
				OpenBannedWordPanel();
			}
		}

		/// <summary>
		/// Ignored without the overlay. Only the first package with a matching id starts a
		/// purchase, using that package's int value.
		/// </summary>
		internal void BuyDiamondPackage(string id)
		{
			if (!hasOverlay)
			{
				return;
			}
			ValueTuple<string, int, string>[] array = DiamondPackages;
			for (int i = 0; i < array.Length; i++)
			{
				ValueTuple<string, int, string> tuple = array[i];
				if (tuple.Item1 == id)
				{
					StartPurchase(tuple.Item1, tuple.Item2);
					break;
				}
			}
		}

		internal void OpenHomepage()
		{
			OpenUrl(GetSiteBaseUrl());
		}

		internal void CloseDiamondShop()
		{
			hasOverlay = false;
			purchaseMessage = "";
			purchaseTimeout = 0f;
		}

		internal void CloseClub()
		{
			CloseClubPanel();
		}

		internal void CreateClub(string name)
		{
			// Input is trimmed, and a blank name shows a prompt instead of sending a request.
			name = name.Trim();
			if (name.Length == 0)
			{
				ShowNotification(Localize("동아리 이름을 입력해주세요."), null);
			}
			else
			{
				gameSession?.CreateClubNamed(name);
			}
		}

		internal void JoinClub(string code)
		{
			code = code.Trim();
			if (code.Length == 0)
			{
				ShowNotification(Localize("입장할 동아리 이름을 입력해주세요."), null);
			}
			else
			{
				gameSession?.JoinClubByCode(code);
			}
		}

		internal void OpenClubThread(long threadId)
		{
			gameSession?.OpenClubThread(threadId);
		}

		internal void SortClubMembers()
		{
			SortMembersByGroup();
		}

		/// <summary>
		/// Sorts clubs by the position of each club's id in votedPostIds, with absent ids ordered
		/// after all listed ones, then calls SyncClubMemberIds. List.Sort is not stable, so absent
		/// clubs may end up in any order among themselves.
		/// </summary>
		internal void GetMaxLayer(List<long> votedPostIds)
		{
			IdOrderComparer comparer = new IdOrderComparer();
			comparer.orderedIds = votedPostIds;
			clubs.Sort(comparer.Compare);
			SyncClubMemberIds();
		}

		private sealed class IdOrderComparer
		{
			public List<long> orderedIds;

			internal int Compare(ValueTuple<long, string, int, bool, string> first, ValueTuple<long, string, int, bool, string> second)
			{
				int firstIndex = orderedIds.IndexOf(first.Item1);
				int secondIndex = orderedIds.IndexOf(second.Item1);
				int firstRank = ((firstIndex < 0) ? int.MaxValue : firstIndex);
				return firstRank.CompareTo((secondIndex >= 0) ? secondIndex : int.MaxValue);
			}
		}

		internal void CloseClubDialog()
		{
			isClubManagerOpen = false;
		}

		internal void AppointMember(long passerbyUserId)
		{
			if (isClubManager)
			{
				gameSession?.AppointMember(clubId, passerbyUserId);
			}
		}

		internal void AppointByNickname(string nickname)
		{
			if (!isClubManager)
			{
				return;
			}
			nickname = nickname.Trim();
			if (nickname.Length == 0)
			{
				ShowNotification(Localize("임명할 닉네임을 입력해주세요."), null);
			}
			else
			{
				gameSession?.AppointByName(clubId, nickname);
			}
		}

		internal void SetFlag(bool active)
		{
			if (isClubManager && active != isClubActive)
			{
				gameSession?.SetClubFlag(clubId, active);
			}
			clubStatusText = "";
		}

		internal void SubmitClubTimer()
		{
			if (isClubManager)
			{
				// Sends whether clubTimer is non-negative.
				gameSession?.SetClubTimer(clubId, clubTimer >= 0f);
			}
		}

		internal void DissolveClub()
		{
			// Only the owner can dissolve a club. The dialog closes locally right after the
			// request, without waiting for a reply.
			if (isClubOwner)
			{
				gameSession?.DissolveClub(clubId);
				isClubManagerOpen = false;
			}
		}

		/// <summary>
		/// Returns the first inventory item with this Id, or null if there is none.
		/// </summary>
		private Item FindResident(long p)
		{
			foreach (Item item in inventory.Items)
			{
				if (item.Id == p)
				{
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns 5 in cooking mode. Otherwise it returns 3, plus one if the current job's stamina
		/// is at least 2 and one more if it is at least 3. A job with stamina 2 gives 4, and no
		/// matching job gives 3.
		/// </summary>
		private int GetMemberRank()
		{
			if (cookingMode)
			{
				return 5;
			}
			JobEntry job = jobs.FirstOrDefault((JobEntry k) => k.strength == currentJobId);
			return 3 + ((job != null && job.stamina >= 2) ? 1 : 0) + ((job != null && job.stamina >= 3) ? 1 : 0);
		}

		/// <summary>
		/// An item is shown when it is worn, when ContainsItem reports it, or when
		/// IsMaterialTracked reports it.
		/// </summary>
		private bool CanShowResident(Item inventoryItem)
		{
			if (!(inventoryItem.Location == "worn") && !ContainsItem(inventoryItem.Id))
			{
				return IsMaterialTracked(inventoryItem.Id);
			}
			return true;
		}
	}
}

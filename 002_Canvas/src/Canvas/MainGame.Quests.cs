/*
 * Draws the nickname-decoration shop, the newcomer quest checklist with its banner and photo
 * overlay, and a host name tag, and drives a five-step tutorial; all of it is immediate-mode UI
 * rebuilt on every call. Quest JSON fills chatLines2, a list of UiState entries holding each
 * task's code, title, description, progress and done flag. The banner, panel, hint and tutorial
 * all read that list together with the shared flags isQuestPanelOpen, isQuestsDismissed,
 * isQuestHintReady and isQuestHintSuppressed. DrawTitleBanner records nameTagBottom, and
 * TryGetQuestBanner places the banner just below that value. Clicks are consumed by clearing
 * clickPending or calling ResetInputFlags, so one tap triggers only one action.
 */
#pragma warning disable CA1416

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using App.Region;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Canvas;

public partial class MainGame : Game
{
	/// <summary>
	/// Draws text in a parsed style, one glyph at a time, so a colour gradient can run across its
	/// width. The gradient position p of each glyph is the centre of that glyph divided by size.X.
	/// For example, a glyph 10 px wide starting 20 px into a 100 px run samples at (20 + 5) / 100 =
	/// 0.25. An optional border is drawn first as four offset copies of the whole string, so the
	/// glyphs end up on top of it.
	/// </summary>
	private void DrawStyledText(SpriteFontBase font, string text, Vector2 position, Vector2 size, float outline, string style, bool animate)
	{
		ui.BeginBatch(true); // the caller ends the UI batch around this call
		// If the style does not parse, the text is drawn plain white. The batch opened above is
		// ended before returning, so batch calls stay balanced on this early exit.
		if (!MapData.StyleSpec.Parse(style, out var spec, out _)) { spriteBatch.DrawString(font, text, position, Color.White); ui.EndBatch(); return; }
		// Unpacks a colour with red in the highest byte and alpha in the lowest: 0xFF8000FF gives
		// R 255, G 128, B 0, A 255.
		static Color ToColor(uint v) => new Color((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
		// cycle counts animation periods since start and is negative when the animation is
		// reversed. For example, with elapsedTime 3 and AnimationSeconds 2 it is 1.5, or -1.5 when
		// reversed. It stays 0 when animate is false or the period is not positive, which freezes
		// the effect.
		float cycle = animate && spec.AnimationSeconds > 0f ? elapsedTime / spec.AnimationSeconds * (spec.AnimationReverse ? -1f : 1f) : 0f;
		if (spec.Border != null && !spec.BorderNone)
		{
			// The border uses a single colour, sampled at the middle of its gradient without
			// wrapping.
			Color border = ToColor(spec.Border.SampleAt(0.5f, false));
			// Border thickness scales the caller's outline; outline 2 with BorderWidth 1.5 offsets
			// each copy by 3 px.
			float w = outline * spec.BorderWidth;
			foreach (var d in new[] { new Vector2(-w, 0f), new Vector2(w, 0f), new Vector2(0f, -w), new Vector2(0f, w) }) spriteBatch.DrawString(font, text, position + d, border);
		}
		float x = position.X;
		foreach (char c in text)
		{
			string glyph = c.ToString();
			float gw = font.MeasureString(glyph).X;
			// A zero width makes every glyph sample position 0, so the whole run gets one colour.
			float p = size.X > 0f ? (x - position.X + gw / 2f) / size.X : 0f;
			// Flow animation shifts the sample point by cycle and asks the gradient to wrap, which
			// makes the colours slide along the text. Without a colour gradient the glyph is
			// white.
			uint rgba = spec.Color?.SampleAt(spec.Animation == MapData.StyleSpec.AnimationKind.Flow ? p + cycle : p, spec.Animation == MapData.StyleSpec.AnimationKind.Flow) ?? MapData.StyleSpec.WhiteRgba;
			// Hue animation rotates the hue 360 degrees per cycle, so at cycle 0.25 the hue moves
			// a quarter turn.
			if (spec.Animation == MapData.StyleSpec.AnimationKind.Hue) rgba = MapData.StyleSpec.ShiftHue(rgba, cycle * 360f);
			spriteBatch.DrawString(font, glyph, new Vector2(x, position.Y), ToColor(rgba));
			x += gw;
		}
		ui.EndBatch();
	}

	/// <summary>
	/// Builds the shop panel: a status line, the diamond balance, a scrollable list of decorations
	/// with up to two priced buttons each, an optional message strip, and Close and top-up buttons.
	/// Input blocking is set up before drawing and undone by RestoreInput at the end.
	/// </summary>
	private void DrawNicknameShop(Viewport viewport)
	{
		// activePurchaseId is compared as a TickCount64 timestamp. If no result has cleared it
		// within 15 s, the wait is abandoned and an error message asks the user to reopen the
		// window and check.
		if (activePurchaseId != 0L && Environment.TickCount64 - activePurchaseId > 15000L)
		{
			activePurchaseId = 0L;
			purchaseError = Localize("처리 결과를 확인하지 못했어요. 창을 다시 열어 꾸밈과 다이아를 확인해 주세요");
			purchaseSucceeded = false;
		}
		// The panel keeps its design size but shrinks to leave 8 px a side horizontally and 12 px
		// a side vertically; the offset lets the user drag it away from the centre.
		int width = Math.Min(ui.A(400f), viewport.Width - ui.A(16f));
		int height = Math.Min(ui.A(560f), viewport.Height - ui.A(24f));
		Vector2 offset = GetPanelOffset("nameshop", width, height, viewport, 12);
		Rectangle bounds = new Rectangle((viewport.Width - width) / 2 + (int)offset.X, (viewport.Height - height) / 2 + (int)offset.Y, width, height);
		panelBounds = bounds;
		// While a dialog or overlay is up, input under the panel is blocked and every button
		// action below is ignored.
		bool blockInput = activeDialogText != null || hasOverlay;
		if (blockInput)
		{
			ui.BlockInputUnder(bounds);
		}
		ui.DrawDefaultPanel(bounds);
		// Only the top 34 px strip of the panel works as a drag handle.
		TryDragPanel("nameshop", 96, new Rectangle(bounds.X, bounds.Y, width, ui.A(34f)));
		int left = bounds.X + ui.A(12f);
		int contentWidth = width - ui.A(24f);
		ui.DrawTextCentered(Localize("닉네임 꾸밈"), new Rectangle(bounds.X, bounds.Y + ui.A(8f), width, ui.A(24f)), 16f, UiRenderer.TextLight);
		int top = bounds.Y + ui.A(38f);
		// A decoration counts as worn only if an id is set and its expiry is still in the future.
		bool hasDecoration = equippedDecoration.Length > 0 && decorationExpiresAt > Environment.TickCount64;
		string text;
		Color fmt = new Color(170, 182, 198);
		if (isLockedByAdmin)
		{
			text = Localize("운영자가 지정한 꾸밈을 쓰고 있어요 (구매할 수 없어요)");
			fmt = new Color(255, 214, 90);
		}
		else if (hasDecoration)
		{
			string decorationName = equippedDecoration;
			// Shows the shop's display name for the worn id, and falls back to the raw id when it
			// is not in the list.
			foreach (NameShopRow row in shopItems)
			{
				if (row.Id == equippedDecoration)
				{
					decorationName = row.Name;
					break;
				}
			}
			text = LocalizeFormat("지금 꾸밈: {0} · {1}", decorationName, FormatTimeRemaining());
			fmt = new Color(255, 214, 90);
		}
		else
		{
			text = Localize("지금 꾸밈: 없음");
		}
		ui.DrawText(text, new Vector2(left, top), 12f, fmt);
		top += ui.A(19f);
		ui.DrawText(LocalizeFormat("보유 {0:#,##0} 다이아", diamondBalance), new Vector2(left, top), 12f, new Color(150, 220, 255));
		top += ui.A(22f);
		int buttonHeight = ui.A(36f);
		// Space for the message strip is reserved only when there is an error, a purchase in
		// flight, or isPurchasePending2 is set.
		int messageHeight = ((purchaseError.Length > 0 || activePurchaseId != 0L || isPurchasePending2) ? ui.A(34f) : 0);
		// The list takes all the height left after the header, the message strip, the bottom
		// buttons and their margins.
		Rectangle listBounds = new Rectangle(left, top, contentWidth, bounds.Bottom - ui.A(10f) - buttonHeight - ui.A(8f) - messageHeight - top);
		int rowHeight = ui.A(64f);
		int contentHeight = shopItems.Count * rowHeight;
		if (shopItems.Count == 0)
		{
			// An empty list says "connecting" when offline. Online, it says there is nothing to
			// buy if hasPendingPurchase is set, and "loading" otherwise.
			string emptyText = (IsOnline() ? (hasPendingPurchase ? Localize("지금은 살 수 있는 꾸밈이 없어요") : Localize("불러오는 중…")) : Localize("연결 중…"));
			ui.DrawTextCentered(emptyText, new Rectangle(listBounds.X, listBounds.Y + ui.A(16f), listBounds.Width, ui.A(20f)), 12f, new Color(180, 190, 204));
		}
		else
		{
			// pulse is the list's scroll offset; ScrollArea updates it through the ref before the
			// rows are placed.
			ui.ScrollArea(97, listBounds, contentHeight, ref pulse);
			Rectangle result = ui.BeginClip(listBounds);
			FontSystem nameFontSystem = fallbackFontSystem ?? fontSystem;
			// The preview font is at least 14 px and uses the fallback font system when one
			// exists.
			SpriteFontBase spriteFontBase = nameFontSystem?.GetFont(Math.Max(14, ui.A(15f)));
			string previewName = ((nickname.Length > 0) ? nickname : Localize("닉네임"));
			float outline = Math.Max(1f, ui.A(1f));
			int buttonGap = ui.A(6f);
			// Price button width is clamped between 58 and 84 scaled px. At scale 1 with
			// contentWidth 376, (376 - 140) / 2 = 118, which is clamped to 84.
			int buttonWidth = Math.Clamp((contentWidth - ui.A(140f)) / 2, ui.A(58f), ui.A(84f));
			int priceButtonHeight = rowHeight - ui.A(4f) - ui.A(14f);
			bool pointerInList = UiRenderer.Contains(listBounds, pointerPosition);
			// Rows start above the list top by the scroll offset, so scrolling moves every row up
			// together.
			int rowY = listBounds.Y - (int)pulse;
			foreach (NameShopRow item in shopItems)
			{
				Rectangle rectangle = new Rectangle(listBounds.X, rowY, listBounds.Width, rowHeight - ui.A(4f));
				rowY += rowHeight;
				// Rows fully outside the list are skipped; rowY has already been advanced for
				// them, so later rows stay in place.
				if (rectangle.Bottom <= listBounds.Y || rectangle.Y >= listBounds.Bottom)
				{
					continue;
				}
				bool isEquipped = hasDecoration && item.Id == equippedDecoration;
				if (isEquipped)
				{
					ui.RoundRect(rectangle, UiRenderer.Cyan(150), ui.A(7f));
				}
				Rectangle innerBounds = (isEquipped ? new Rectangle(rectangle.X + ui.A(1f), rectangle.Y + ui.A(1f), rectangle.Width - ui.A(2f), rectangle.Height - ui.A(2f)) : rectangle);
				ui.RoundRect(innerBounds, UiRenderer.Premul(24, 28, 36, isEquipped ? 235 : 190), ui.A(6f));
				int textLeft = rectangle.X + ui.A(10f);
				Vector2 position = new Vector2(textLeft, rectangle.Y + ui.A(9f));
				if (spriteFontBase != null)
				{
					if (item.Style != null)
					{
						Vector2 textSize = spriteFontBase.MeasureString(previewName);
						// DrawStyledText opens and closes its own batch, so the UI batch is ended
						// first and reopened afterwards.
						ui.EndBatch();
						DrawStyledText(spriteFontBase, previewName, position, textSize, outline, item.Style, true);
						ui.BeginBatch(true);
					}
					else
					{
						ui.DrawText(previewName, position, 15f, Color.White);
					}
				}
				// Tier is a 1-based index into ModeNames; zero, negative or too-large values show
				// no mode name.
				string modeName = ((item.Tier <= 0 || item.Tier > ModeNames.Length) ? "" : Localize(ModeNames[item.Tier - 1]));
				string caption = ((modeName.Length <= 0) ? item.Name : (item.Name + " · " + modeName));
				if (isEquipped)
				{
					caption = caption + " · " + Localize("사용 중");
				}
				ui.DrawText(caption, new Vector2(textLeft, rectangle.Bottom - ui.A(21f)), 11f, isEquipped ? new Color(255, 214, 90) : new Color(170, 182, 198));
				// Tier 0 is the short rental and tier 1 the long one. A price of zero or less
				// hides that button.
				for (int tier = 0; tier < 2; tier++)
				{
					int days = ((tier == 0) ? shortDays : longDays);
					int price = ((tier == 0) ? item.Price1 : item.Price2);
					if (price <= 0)
					{
						continue;
					}
					// Buttons sit at the right edge of the row. Tier 0 lies one button width plus
					// the gap further left than tier 1, so with both shown they are laid out left
					// to right.
					Rectangle buttonBounds = new Rectangle(rectangle.Right - ui.A(8f) - buttonWidth * (2 - tier) - buttonGap * (1 - tier), rectangle.Y + (rectangle.Height - priceButtonHeight) / 2, buttonWidth, priceButtonHeight);
					// canBuy only chooses the button colour here.
					bool canBuy = !isLockedByAdmin && !isPurchasePending2 && activePurchaseId == 0L;
					bool hovered = !blockInput && pointerInList && UiRenderer.Contains(buttonBounds, pointerPosition);
					ui.RoundRect(buttonBounds, canBuy ? (hovered ? UiRenderer.Cyan(200) : UiRenderer.Cyan(120)) : UiRenderer.Steel(60), ui.A(7f));
					ui.DrawTextCentered(LocalizeFormat("{0}일", days), new Rectangle(buttonBounds.X, buttonBounds.Y + ui.A(3f), buttonBounds.Width, buttonBounds.Height / 2 - ui.A(2f)), 12f, Color.White);
					bool insufficient = diamondBalance < price;
					ui.DrawTextCentered(LocalizeFormat("{0:#,##0} 다이아", price), new Rectangle(buttonBounds.X, buttonBounds.Y + buttonBounds.Height / 2 - ui.A(1f), buttonBounds.Width, buttonBounds.Height / 2 - ui.A(2f)), 11f, insufficient ? new Color(255, 110, 100) : new Color(150, 220, 255));
					// A purchase needs the press to be inside the button both now and at click
					// time, with no drag in progress. Input flags are reset first so the same
					// click cannot act twice.
					if (hovered && clickPending && !ui.IsDragging && UiRenderer.Contains(buttonBounds, clickPosition))
					{
						ResetInputFlags();
						TryPurchaseDecoration(item, days, price);
					}
				}
			}
			ui.EndClip(result);
			ui.DrawScrollHint(listBounds, contentHeight, pulse, elapsedTime);
		}
		if (messageHeight > 0)
		{
			// The strip shows, in order of priority: processing while a purchase is in flight,
			// then the stored error or result text, then the account-registration notice that
			// isPurchasePending2 brings up.
			string message = ((activePurchaseId != 0L) ? Localize("처리하고 있어요…") : ((purchaseError.Length > 0) ? purchaseError : Localize("닉네임 꾸밈은 조이톡 계정 등록 후 살 수 있어요 (설정 → 계정 등록)")));
			// Grey is used for processing or no text, green for a message with purchaseSucceeded
			// set, and red for any other message.
			Color defaultColor = ((activePurchaseId != 0L) ? new Color(180, 190, 204) : ((purchaseError.Length <= 0 || !purchaseSucceeded) ? ((purchaseError.Length <= 0) ? new Color(180, 190, 204) : new Color(255, 150, 140)) : new Color(140, 205, 130)));
			ui.DrawWrappedText(message, new Rectangle(left, listBounds.Bottom + ui.A(4f), contentWidth, messageHeight - ui.A(4f)), 11f, defaultColor);
		}
		int halfWidth = (contentWidth - ui.A(8f)) / 2;
		int y = bounds.Bottom - buttonHeight - ui.A(10f);
		// The button is always drawn, but its click counts only when input is not blocked.
		if (ui.TextButton(new Rectangle(left, y, halfWidth, buttonHeight), Localize("닫기"), 15f) && !blockInput)
		{
			CloseShop();
		}
		if (ui.TextButton(new Rectangle(left + halfWidth + ui.A(8f), y, contentWidth - halfWidth - ui.A(8f), buttonHeight), Localize("다이아 충전"), 15f) && !blockInput)
		{
			BeginPurchaseFlow();
		}
		ui.RestoreInput();
	}

	/// <summary>
	/// Gameplay input is allowed only with a map loaded and ready, and with no street view, menu,
	/// busy state or cutscene.
	/// </summary>
	private bool IsInteractive()
	{
		return map != null && isReady && !IsStreetActive() && !isMenuOpen2 && !isBusy3 && !isInCutscene;
	}

	private bool IsSlotSelectable(in MenuButton item, bool requireAvailable)
	{
		return item.kind != InputState.UpperC && (!requireAvailable || IsItemAvailable(in item));
	}

	/// <summary>
	/// activeSlot's count is the slot index. The unsigned cast turns -1 (no slot) into a huge
	/// value, so both a missing slot and one past MenuEntries are rejected in one comparison.
	/// </summary>
	private void CycleActiveSlot()
	{
		int slot = ((activeSlot != null) ? activeSlot.GetCount() : (-1));
		if ((uint)slot >= (uint)MenuEntries.Length || !IsInteractive() || IsUiBlocking())
		{
			return;
		}
		int target = slot;
		// Slots 7 and 8 swap with each other; every other slot toggles itself.
		switch (target)
		{
		case 7:
			target = 8;
			break;
		case 8:
			target = 7;
			break;
		}
		TryToggleFunctionSlot(target);
	}

	/// <summary>
	/// Replaces the quest list with the server data and marks it loaded. Quests count as dismissed
	/// if either "all" or "skip" is JSON true. A task's done flag is set only by a literal JSON
	/// true. When nothing is dismissed or suppressed and no task has any progress yet, the hint is
	/// armed so the panel can open on its own.
	/// </summary>
	private void ApplyQuestData(JsonElement data)
	{
		chatLines2.Clear();
		questsLoaded = true;
		JsonElement allValue;
		JsonElement skipValue;
		isQuestsDismissed = (data.TryGetProperty("all", out allValue) && allValue.ValueKind == JsonValueKind.True) || (data.TryGetProperty("skip", out skipValue) && skipValue.ValueKind == JsonValueKind.True);
		JsonElement tasks;
		if (data.TryGetProperty("tasks", out tasks) && tasks.ValueKind == JsonValueKind.Array)
		{
			using JsonElement.ArrayEnumerator arrayEnumerator = tasks.EnumerateArray().GetEnumerator();
			while (arrayEnumerator.MoveNext())
			{
				// Wraps the current array element so ReadJsonString and ReadJsonInt can read
				// fields from it.
				JsonSourceState entry;
				entry.Element = arrayEnumerator.Current;
				chatLines2.Add(new UiState
				{
					title = ReadJsonString("code", ref entry),
					subtitle = ReadJsonString("title", ref entry),
					caption = ReadJsonString("desc", ref entry),
					selectedIndex = ReadJsonInt("cur", ref entry),
					scrollOffset = ReadJsonInt("max", ref entry),
					isVisible = (entry.Element.TryGetProperty("done", out var done) && done.ValueKind == JsonValueKind.True)
				});
			}
		}
		// Dismissed quests also close the panel if it is open.
		if (isQuestsDismissed)
		{
			isQuestPanelOpen = false;
			return;
		}
		if (isQuestHintSuppressed)
		{
			return;
		}
		bool noProgress = true;
		foreach (UiState item in chatLines2)
		{
			if (item.selectedIndex > 0)
			{
				noProgress = false;
				break;
			}
		}
		// An empty list never arms the hint, even when no progress was found.
		if (noProgress && chatLines2.Count > 0)
		{
			isQuestHintReady = true;
		}
	}

	/// <summary>
	/// isVisible holds the done flag, so this counts finished tasks.
	/// </summary>
	private int CountCompletedQuests()
	{
		int count = 0;
		foreach (UiState item in chatLines2)
		{
			if (item.isVisible)
			{
				count++;
			}
		}
		return count;
	}

	/// <summary>왼쪽 위 작은 글씨 — 누르면 과제 목록이 열린다. 과제를 숨겼으면 숨는다</summary>
	private bool TryGetQuestBanner(Viewport viewport, out Rectangle bounds, out string label)
	{
		bounds = Rectangle.Empty;
		label = "";
		// The banner is hidden until quests load, after they are dismissed, while the panel is
		// open, or when there are no tasks.
		if (!questsLoaded || isQuestsDismissed || isQuestPanelOpen || chatLines2.Count == 0)
		{
			return false;
		}
		// It also hides outside mode 0 and while either busy flag is set.
		if (currentMode != 0 || isBusy || isBusy3)
		{
			return false;
		}
		bool portrait = viewport.Height > viewport.Width;
		int left = Math.Max(ui.A(12f), (int)GetSafeTop(portrait) + ui.A(4f)) - ui.A(6f);
		// The banner sits below the name tag if one was drawn, otherwise below the bars, otherwise
		// at a safe inset of at least 12 px.
		int top = ((nameTagBottom > 0) ? nameTagBottom : ((barsBottom > 0) ? barsBottom : Math.Max(ui.A(12f), (int)GetSafeBottom(portrait) + ui.A(4f))));
		label = LocalizeFormat("새내기 과제 {0}/{1}", CountCompletedQuests(), chatLines2.Count);
		// The width fits the label plus 22 px of padding, so it grows with the completed and total
		// counts.
		bounds = new Rectangle(left, top + ui.A(8f), (int)ui.MeasureTextWidth(label, 12f) + ui.A(22f), ui.A(24f));
		return true;
	}

	private void DrawQuestBanner(Viewport viewport)
	{
		if (TryGetQuestBanner(viewport, out var bounds, out var label) && ui.Button(bounds, label, 12f))
		{
			OpenQuestPanel();
		}
	}

	/// <summary>
	/// Opening the panel resets scroll and any pending dismiss confirmation. It also disarms the
	/// hint and suppresses future automatic hints. Quests are requested only if none have loaded
	/// yet.
	/// </summary>
	private void OpenQuestPanel()
	{
		isQuestPanelOpen = true;
		questScrollOffset = 0f;
		isConfirmingDismiss = false;
		isQuestHintReady = false;
		isQuestHintSuppressed = true;
		if (!questsLoaded)
		{
			gameSession?.RequestQuests();
		}
	}

	/// <summary>
	/// Opens the panel for an armed hint, but only once the player is in mode 0 with nothing busy
	/// and no dialog showing.
	/// </summary>
	private void ShowPendingQuestHint()
	{
		if (!isQuestHintReady || isQuestPanelOpen)
		{
			return;
		}
		if (currentMode != 0 || isBusy || isBusy3 || activeDialogText != null)
		{
			return;
		}
		OpenQuestPanel();
	}

	/// <summary>새내기 과제 목록(체크리스트)</summary>
	private void DrawQuestPanel(Viewport viewport)
	{
		// Switching away from mode 0 closes the panel instead of drawing it.
		if (currentMode != 0)
		{
			isQuestPanelOpen = false;
			return;
		}
		int width = Math.Min(ui.A(340f), viewport.Width - ui.A(16f));
		int height = Math.Min(ui.A(430f), viewport.Height - ui.A(24f));
		Rectangle rectangle = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
		ui.DrawDefaultPanel(rectangle);
		ui.DrawTextCentered(Localize("새내기 과제"), new Rectangle(rectangle.X, rectangle.Y + ui.A(12f), width, ui.A(28f)), 19f, UiRenderer.TextLight);
		ui.DrawTextCentered(Localize("순서대로 안 해도 괜찮아요 — 과제를 누르면 그림으로 알려줄게요"), new Rectangle(rectangle.X, rectangle.Y + ui.A(40f), width, ui.A(18f)), 11f, new Color(170, 182, 198));
		int left = rectangle.X + ui.A(14f);
		int contentWidth = width - ui.A(28f);
		int buttonHeight = ui.A(40f);
		Rectangle bounds = new Rectangle(left, rectangle.Y + ui.A(62f), contentWidth, height - ui.A(62f) - buttonHeight - ui.A(22f));
		int rowHeight = ui.A(74f);
		if (chatLines2.Count == 0)
		{
			string text = (IsOnline() ? Localize("불러오는 중…") : Localize("연결 중…"));
			ui.DrawTextCentered(text, new Rectangle(bounds.X, bounds.Y + ui.A(20f), bounds.Width, ui.A(20f)), 12f, new Color(180, 190, 204));
		}
		else
		{
			// nextIndex is the first unfinished task, which gets a brighter row; it stays -1 when
			// every task is done.
			int nextIndex = -1;
			for (int i = 0; i < chatLines2.Count; i++)
			{
				if (!chatLines2[i].isVisible)
				{
					nextIndex = i;
					break;
				}
			}
			ui.ScrollArea(87, bounds, chatLines2.Count * rowHeight, ref questScrollOffset);
			Rectangle result = ui.BeginClip(bounds);
			int rowY = bounds.Y - (int)questScrollOffset;
			for (int j = 0; j < chatLines2.Count; j++)
			{
				UiState quest = chatLines2[j];
				Rectangle rowBounds = new Rectangle(bounds.X, rowY, bounds.Width, rowHeight - ui.A(6f));
				// Rows outside the view still advance rowY so later rows keep their positions.
				if (rowBounds.Bottom <= bounds.Y || rowBounds.Y >= bounds.Bottom)
				{
					rowY += rowHeight;
					continue;
				}
				ui.RoundRect(rowBounds, quest.isVisible ? UiRenderer.Premul(28, 42, 56, 200) : ((j != nextIndex) ? UiRenderer.Premul(20, 22, 28, 185) : UiRenderer.Premul(38, 52, 74, 225)), ui.A(6f));
				int markSize = ui.A(20f);
				Rectangle markBounds = new Rectangle(rowBounds.X + ui.A(9f), rowBounds.Y + ui.A(10f), markSize, markSize);
				if (quest.isVisible)
				{
					ui.RoundRect(markBounds, UiRenderer.Cyan(230), markSize / 2);
					ui.DrawCheck(markBounds, new Color(12, 22, 30), Math.Max(2f, (float)markSize * 0.16f));
				}
				else
				{
					ui.RoundRect(markBounds, UiRenderer.Ink(170), markSize / 2);
					ui.DrawTextCentered((j + 1).ToString(), markBounds, 11f, (j == nextIndex) ? new Color(255, 214, 130) : new Color(140, 150, 165));
				}
				// Only the visible part of a row takes clicks, so a clipped row cannot catch taps
				// outside the list. A click starts the photo only when none is already showing. It
				// stores the task code in joinCode and the start time in photoShownAt.
				Rectangle visibleBounds = Rectangle.Intersect(rowBounds, bounds);
				if (joinCode.Length == 0 && UiRenderer.Contains(visibleBounds, pointerPosition) && clickPending && !ui.IsDragging)
				{
					joinCode = quest.title;
					photoShownAt = elapsedTime;
					clickPending = false;
				}
				int textLeft = markBounds.Right + ui.A(9f);
				int textWidth = rowBounds.Right - textLeft - ui.A(10f);
				ui.DrawText(quest.subtitle, new Vector2(textLeft, rowBounds.Y + ui.A(7f)), 13.5f, quest.isVisible ? new Color(130, 190, 205) : ((j == nextIndex) ? new Color(255, 214, 130) : new Color(200, 208, 220)));
				DrawWrappedText(quest.caption, textLeft, rowBounds.Y + ui.A(25f), textWidth, 10.5f, quest.isVisible ? new Color(120, 132, 148) : new Color(178, 188, 202), 2);
				// The progress bar appears only when max is above 1. With cur 3, max 4 and a 200
				// px bar, the fill is 150 px. Fills of 2 px or less are not drawn.
				if (quest.scrollOffset > 1)
				{
					Rectangle barBounds = new Rectangle(textLeft, rowBounds.Bottom - ui.A(13f), textWidth - ui.A(40f), ui.A(6f));
					ui.RoundRect(barBounds, UiRenderer.Ink(200), barBounds.Height / 2);
					int fillWidth = (int)((float)barBounds.Width * Math.Clamp((float)quest.selectedIndex / (float)quest.scrollOffset, 0f, 1f));
					if (fillWidth > 2)
					{
						ui.RoundRect(new Rectangle(barBounds.X, barBounds.Y, fillWidth, barBounds.Height), quest.isVisible ? UiRenderer.Cyan(200) : new Color(120, 150, 180, 220), barBounds.Height / 2);
					}
					ui.DrawText((string)$"{quest.selectedIndex}/{quest.scrollOffset}", new Vector2(barBounds.Right + ui.A(6f), barBounds.Y - ui.A(4f)), 10f, new Color(190, 200, 214));
				}
				rowY += rowHeight;
			}
			ui.EndClip(result);
		}
		int y = rectangle.Bottom - buttonHeight - ui.A(12f);
		int buttonWidth = (contentWidth - ui.A(10f)) / 2;
		if (ui.TextButton(new Rectangle(left, y, buttonWidth, buttonHeight), Localize("닫기"), 15f))
		{
			isQuestPanelOpen = false;
			isConfirmingDismiss = false;
		}
		Rectangle dismissBounds = new Rectangle(left + buttonWidth + ui.A(10f), y, buttonWidth, buttonHeight);
		// Dismissing takes two presses: the first switches the label to a confirmation, and the
		// second tells the session, closes the panel and shows a notice.
		if (ui.TextButton(dismissBounds, isConfirmingDismiss ? Localize("정말 그만 볼까요?") : Localize("그만 보기"), 15f))
		{
			if (!isConfirmingDismiss)
			{
				isConfirmingDismiss = true;
			}
			else
			{
				gameSession?.DismissQuests();
				isConfirmingDismiss = false;
				isQuestPanelOpen = false;
				isQuestsDismissed = true;
				ShowNotification(Localize("새내기 과제를 더 이상 보지 않을게요"), null);
			}
		}
		// The photo overlay is drawn last so it covers the panel.
		DrawPhotoOverlay(viewport);
	}

	/// <summary>과제 그림: 아무 곳이나 누르면 닫힌다(터치는 여기서 삼킨다)</summary>
	private void DrawPhotoOverlay(Viewport viewport)
	{
		// joinCode names the task photo to show; an empty string means no overlay.
		if (joinCode.Length == 0)
		{
			return;
		}
		textureCache3?.ProcessQueue();
		Texture2D texture2D = textureCache3?.GetTexture(joinCode + ".jpg");
		// While the image is not in the cache yet, nothing is drawn. After 4 s of waiting the
		// request is dropped by clearing joinCode.
		if (texture2D == null)
		{
			if (elapsedTime - photoShownAt > 4f)
			{
				joinCode = "";
			}
			return;
		}
		ui.DimScreen(viewport, (byte)210);
		int margin = ui.A(14f);
		int captionHeight = ui.A(34f);
		float availableWidth = (float)viewport.Width - (float)(margin * 2);
		float availableHeight = (float)viewport.Height - (float)(margin * 2) - (float)captionHeight;
		// The image is scaled to fit inside the margins above the caption, keeping its aspect
		// ratio. In a 400x800 view, the space is 372x738; a 1000x500 image gets scale min(0.372,
		// 1.476) = 0.372 and is drawn at 372x186.
		float scale = Math.Min(availableWidth / (float)texture2D.Width, availableHeight / (float)texture2D.Height);
		int imageWidth = (int)((float)texture2D.Width * scale);
		int imageHeight = (int)((float)texture2D.Height * scale);
		Rectangle rectangle = new Rectangle((viewport.Width - imageWidth) / 2, (viewport.Height - captionHeight - imageHeight) / 2, imageWidth, imageHeight);
		ui.RoundRect(new Rectangle(rectangle.X - ui.A(3f), rectangle.Y - ui.A(3f), rectangle.Width + ui.A(6f), rectangle.Height + ui.A(6f)), UiRenderer.Premul(0, 0, 0, 160), ui.A(8f));
		spriteBatch.Draw(texture2D, rectangle, Color.White);
		ui.DrawTextCentered(Localize("아무 곳이나 누르면 닫혀요"), new Rectangle(0, rectangle.Bottom + ui.A(8f), viewport.Width, ui.A(20f)), 12f, new Color(190, 200, 214));
		// Any click not part of a drag closes the overlay and is consumed, so the panel underneath
		// never sees it.
		if (clickPending && !ui.IsDragging)
		{
			joinCode = "";
			clickPending = false;
		}
		ui.HandCursorActive = true;
	}

	/// <summary>글을 폭에 맞춰 줄바꿈해 그린다. 마지막 줄에 다 들어가지 않으면 "…"로 줄인다</summary>
	private void DrawWrappedText(string text, int left, int top, int maxWidth, float fontSize, Color color, int maxLines)
	{
		int line = 0;
		int start = 0;
		int lineHeight = ui.A(13f);
		// Each line takes as many characters as fit, measured one more character at a time. At
		// least one character is taken even if it alone is too wide, so the loop always moves
		// forward. Line spacing is a fixed 13 scaled px whatever the font size.
		for (; start < text.Length && line < maxLines; line++)
		{
			int length = 0;
			while (start + length < text.Length && ui.MeasureTextWidth(text.Substring(start, length + 1), fontSize) <= maxWidth)
			{
				length++;
			}
			if (length == 0)
			{
				length = 1;
			}
			// Only the last allowed line is shortened, and only if text remains after it.
			bool truncate = line == maxLines - 1 && start + length < text.Length;
			string segment = text.Substring(start, length);
			if (truncate)
			{
				while (segment.Length > 1 && ui.MeasureTextWidth(segment + "…", fontSize) > maxWidth)
				{
					// Characters are removed from the end until the text plus "…" fits. A trailing
					// low surrogate is removed together with its pair so no half character is
					// left.
					int cut = (char.IsLowSurrogate(segment[segment.Length - 1]) ? 2 : 1);
					segment = segment.Substring(0, segment.Length - cut);
				}
				segment += "…";
			}
			ui.DrawText(segment, new Vector2(left, top + line * lineHeight), fontSize, color);
			start += length;
		}
	}

	private void DrawTitleBanner(Viewport viewport)
	{
		// Reset first so the quest banner falls back to the bars position when no tag is drawn.
		nameTagBottom = 0;
		if (hostName.Length == 0)
		{
			return;
		}
		bool portrait = viewport.Height > viewport.Width;
		int left = Math.Max(ui.A(12f), (int)GetSafeTop(portrait) + ui.A(4f)) - ui.A(6f);
		int top = ((barsBottom > 0) ? barsBottom : Math.Max(ui.A(12f), (int)GetSafeBottom(portrait) + ui.A(4f))) + ui.A(8f);
		float fontSize = 13f;
		int maxWidth = viewport.Width - left - ui.A(96f);
		string text = hostName;
		// If the name is too wide at 13 px, the font drops to 11.5 px before any trimming.
		if (ui.MeasureTextWidth(text, fontSize) > maxWidth)
		{
			fontSize = 11.5f;
		}
		// Trimming stops at 4 characters even if the text still overflows; surrogate pairs are
		// removed whole.
		while (text.Length > 4 && ui.MeasureTextWidth(text + "…", fontSize) > (float)maxWidth)
		{
			string dst = text;
			int count = (char.IsLowSurrogate(text[text.Length - 1]) ? 2 : 1);
			text = dst.Substring(0, dst.Length - count);
		}
		// The ellipsis is added only when something was cut.
		if (text.Length != hostName.Length)
		{
			text += "…";
		}
		int padding = ui.A(8f);
		int boxWidth = (int)ui.MeasureTextWidth(text, fontSize) + padding * 2;
		int boxHeight = ui.A(24f);
		ui.RoundRect(new Rectangle(left, top, boxWidth, boxHeight), new Color(0, 0, 0, 110), ui.A(8f));
		ui.DrawTextCentered(text, new Rectangle(left, top, boxWidth, boxHeight), fontSize, Color.White);
		nameTagBottom = top + boxHeight;
	}

	/// <summary>튜토리얼: 점선/스포트라이트가 가리킬 영역(없거나 표시하지 않는 단계면 false)</summary>
	private bool TryGetTutorialBounds(Viewport viewport, out Rectangle bounds)
	{
		// Steps 1 and 3 point at the toolbar, step 2 at the tool buttons, and step 4 at the quest
		// banner, which only exists while the banner is shown. Step 0 and any other value have no
		// target.
		bounds = Rectangle.Empty;
		int step = tutorialStep;
		switch (step)
		{
		case 1:
		case 3:
			bounds = GetToolbarBounds(viewport);
			return true;
		case 2:
			return GetHighlightBounds(viewport, out bounds);
		case 4:
		{
			string label;
			return TryGetQuestBanner(viewport, out bounds, out label);
		}
		default:
			return false;
		}
	}

	private bool GetHighlightBounds(Viewport viewport, out Rectangle bounds)
	{
		bounds = GetToolbarBounds(viewport);
		// Outside mode UpperB, and when no tool buttons are built, the whole toolbar is
		// highlighted; otherwise the box is the union of all the button rectangles.
		if (currentMode != InputState.UpperB)
		{
			return true;
		}
		List<(MenuButton, Rectangle)> list = BuildToolButtons(viewport, true);
		if (list.Count == 0)
		{
			return true;
		}
		Rectangle rectangle = list[0].Item2;
		for (int i = 1; i < list.Count; i++)
		{
			rectangle = Rectangle.Union(rectangle, list[i].Item2);
		}
		bounds = rectangle;
		return true;
	}

	/// <summary>지금 단계가 바라는 것(두 줄로 그린다)</summary>
	private (string, string) GetTutorialText()
	{
		switch (tutorialStep)
		{
		case 0:
			return (Localize("바닥을 눌러서 걸어보세요"), Localize("가고 싶은 곳을 누르면 그리로 걸어가요."));
		case 1:
			return (Localize("오른쪽 위 ≡ 를 눌러보세요"), Localize("아이템·직업·버스 창이 전부 여기 있어요."));
		case 2:
			return (Localize("아이콘을 꾸욱 눌러보세요"), Localize("자주 쓰는 것은 ≡ 아래에 남아 바로 열 수 있어요."));
		case 3:
			return (Localize("≡ 를 한 번 더 누르면 닫혀요"), Localize("창을 닫으면 다시 게임으로 돌아와요."));
		default:
			return (Localize("왼쪽 위 [새내기 과제] 를 눌러보세요"), Localize("무엇부터 하면 되는지 여기에 적혀 있어요."));
		}
	}

	/// <summary>
	/// Step 0 waits for stepDone, step 1 for menu mode UpperB, step 2 for at least one pinned
	/// entry, step 3 for a return to UpperA, and the last step for the quest panel to be open.
	/// </summary>
	private bool IsTutorialStepComplete()
	{
		bool done;
		switch (tutorialStep)
		{
		case 0:
			done = stepDone;
			break;
		case 1:
			done = currentMode == InputState.UpperB;
			break;
		case 2:
			done = pinnedMenuKeys.Count > 0;
			break;
		case 3:
			done = currentMode == InputState.UpperA;
			break;
		default:
			done = isQuestPanelOpen;
			break;
		}
		return done;
	}

	private void AdvanceTutorial(float deltaTime)
	{
		elapsedTime4 += deltaTime;
		// classicUi aborts the tutorial and hands over to the quest hint without marking the
		// tutorial finished.
		if (classicUi)
		{
			if (tutorialStep >= 0)
			{
				tutorialStep = -1;
				isQuestHintReady = true;
				isQuestHintSuppressed = false;
			}
			return;
		}
		if (tutorialStep < 0)
		{
			if (tutorialFinished || !isQuestHintReady || isQuestPanelOpen)
			{
				return;
			}
			if (isBusy || isBusy3 || activeDialogText != null || currentMode != 0)
			{
				return;
			}
			tutorialStep = 0;
			stepElapsed = 0f;
			stepDone = false;
			isQuestHintReady = false;
			isQuestHintSuppressed = true;
			return;
		}
		stepElapsed += deltaTime;
		if (!IsTutorialStepComplete())
		{
			return;
		}
		tutorialStep++;
		stepElapsed = 0f;
		if (tutorialStep >= 5)
		{
			FinishTutorial();
		}
	}

	/// <summary>
	/// tutorialStep is always cleared, but the finished flag is set and settings are marked dirty
	/// only the first time.
	/// </summary>
	private void FinishTutorial()
	{
		tutorialStep = -1;
		if (!tutorialFinished)
		{
			tutorialFinished = true;
			MarkSettingsDirty(0.35f);
		}
	}

	/// <summary>
	/// Places the tutorial button at the bottom right, inside the layout bounds and the safe
	/// margins. After 10 s on one step, a skip button of the same size appears to its left.
	/// </summary>
	private bool TryGetTutorialTarget(Viewport viewport, out Rectangle target, out Rectangle skipBounds)
	{
		target = (skipBounds = Rectangle.Empty);
		if (tutorialStep < 0)
		{
			return false;
		}
		int buttonWidth = ui.A(96f);
		int buttonHeight = ui.A(30f);
		bool portrait = viewport.Height > viewport.Width;
		int right = viewport.Width - (int)MaxWithRightMargin(portrait, 24f) - ui.A(4f);
		int bottom = Math.Min((int)GetLayoutBounds(viewport).Item2 - ui.A(10f), viewport.Height - (int)MaxWithLeftMargin(portrait, 24f) - ui.A(4f));
		target = new Rectangle(right - buttonWidth, bottom - buttonHeight, buttonWidth, buttonHeight);
		if (stepElapsed >= 10f)
		{
			skipBounds = new Rectangle(target.X - buttonWidth - ui.A(8f), target.Y, buttonWidth, buttonHeight);
		}
		return true;
	}
}

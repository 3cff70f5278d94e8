/*
 * Draws the storage window, the text fields, the transfer-buyer picker, the top title bar and the
 * sky beam effects for the game's partial class. The draw methods also handle input: they read
 * `clickPending`, `pointerPosition` and `autoEquip`, and a handler clears the flag it acts on so
 * no other control reacts to the same click. Storage selection lives in `selectedPlot`, where -1
 * means nothing is selected. Single-line and wrapped text editors share the caret helpers
 * `SetCaretFromPoint`/`SetCaretFromRect` → `MoveCaret`, which use a remembered field, index and
 * tick to detect double clicks. The remaining methods build lazily created glow textures, palette
 * blends and edge hit tests used elsewhere in the class.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Collections.Concurrent;
using App.Region;

namespace Canvas;

public partial class MainGame : Game
{
	private void DrawStorage(Viewport viewport)
	{
		// The slot index is rebuilt first, so `plotsById` and `slots` reflect current data before
		// any cell is drawn or clicked.
		RebuildSlotIndex();
		// Storage grids are six columns wide, and the row count is rounded up: for example, 20
		// slots give (20 + 5) / 6 = 4 rows.
		int storageRows = (slotCount + 6 - 1) / 6;
		int inventoryRows = 5;
		int gap = ui.Sc(4f);
		int headerHeight = ui.Sc(46f);
		int sectionGap = ui.Sc(8f);
		int footerHeight = ui.Sc(88f);
		int columnGap = ui.Sc(12f);
		int chromeHeight = headerHeight + sectionGap + footerHeight;
		bool portrait = viewport.Height >= viewport.Width;
		// Reserves twice the larger of the bottom and right safe-area insets, taking space from
		// the height budget on both sides.
		int safeMargin = 2 * (int)Math.Max(GetSafeBottom(portrait), GetSafeRight(portrait));
		int maxHeight = viewport.Height - ui.Sc(24f) - safeMargin;
		int maxWidth = viewport.Width - ui.Sc(16f);
		int cellSize = ui.Sc(40f);
		int rowCount = storageRows + inventoryRows;
		// The grids go side by side only when stacking them would exceed the height budget, the
		// screen is landscape, and two six-column grids plus the column gap and padding fit in
		// `maxWidth`.
		bool sideBySide = chromeHeight + rowCount * (cellSize + gap) > maxHeight && !portrait && 2 * (6 * cellSize + 5 * gap) + columnGap + ui.Sc(32f) <= maxWidth;
		if (sideBySide)
		{
			rowCount = Math.Max(storageRows, inventoryRows);
		}
		if (chromeHeight + rowCount * (cellSize + gap) > maxHeight)
		{
			// Shrinks cells to fit the remaining height, clamped to the 24–40 scaled range. If
			// `Sc` returned its argument unchanged, a chrome height of 142, a maxHeight of 500 and
			// 9 rows would give (358 / 9) - 4 = 35.
			cellSize = Math.Clamp((maxHeight - chromeHeight) / rowCount - gap, ui.Sc(24f), ui.Sc(40f));
		}
		int gridWidth = 6 * cellSize + 5 * gap;
		int contentWidth = (sideBySide ? (gridWidth * 2 + columnGap) : gridWidth);
		int panelWidth = Math.Min(contentWidth + ui.Sc(32f), maxWidth);
		int panelHeight = Math.Min(chromeHeight + rowCount * (cellSize + gap), maxHeight);
		// The offset comes from the stored drag position for the "storage" key, and 12 is passed
		// as the clamp margin.
		Vector2 offset = GetPanelOffset("storage", panelWidth, panelHeight, viewport, 12);
		Rectangle panel = new Rectangle((viewport.Width - panelWidth) / 2 + (int)offset.X, (viewport.Height - panelHeight) / 2 + (int)offset.Y, panelWidth, panelHeight);
		panelBounds3 = panel;
		ui.DrawPanel(panel);
		// Only the top 34 scaled pixels act as the drag handle, so clicks on cells below are not
		// taken by dragging.
		TryDragPanel("storage", 61, new Rectangle(panel.X, panel.Y, panelWidth, ui.Sc(34f)));
		int innerX = panel.X + ui.Sc(16f);
		int innerWidth = panelWidth - ui.Sc(32f);
		ui.DrawTextCentered(playerRegion, new Rectangle(panel.X, panel.Y + ui.Sc(10f), panelWidth, ui.Sc(26f)), 17f, UiRenderer.TitleColor);
		bool quickTransfer = IsFeatureEnabled("rcStorage");
		int storageTop = panel.Y + ui.Sc(40f);
		int storageLeft = innerX + (innerWidth - contentWidth) / 2;
		int inventoryLeft = (sideBySide ? (storageLeft + gridWidth + columnGap) : storageLeft);
		int inventoryTop = (sideBySide ? storageTop : (storageTop + storageRows * (cellSize + gap) + sectionGap));
		// Cells stop at `slotCount` even when the last row is only partly filled.
		for (int slot = 0; slot < slotCount && slot < 6 * storageRows; slot++)
		{
			Rectangle cell = new Rectangle(storageLeft + slot % 6 * (cellSize + gap), storageTop + slot / 6 * (cellSize + gap), cellSize, cellSize);
			ui.Fill(cell, new Color(0, 0, 0, 200));
			ui.DrawOutline(cell, (slot == selectedPlot) ? UiRenderer.Cyan(255) : UiRenderer.Steel(110), ui.Sc(1f));
			plotsById.TryGetValue(slot, out Item stored);
			if (stored != null)
			{
				DrawSlot(cell, stored);
				if (stored.Quantity > 1)
				{
					ui.DrawText($"{stored.Quantity}", new Vector2(cell.Right - ui.Sc(13f), cell.Bottom - ui.Sc(14f)), 9f, Color.White);
				}
			}
			// Quick transfer is a feature-gated shortcut. It moves a filled storage cell under the
			// pointer straight out with target -1, and it clears `autoEquip` so the action fires
			// once.
			if (quickTransfer && stored != null && autoEquip && UiRenderer.Contains(cell, pointerPosition))
			{
				autoEquip = false;
				gameSession?.TransferStorageItem(activeFilter, slot, -1);
				selectedPlot = -1;
			}
			else if (clickPending && !ui.IsPopupOpen() && UiRenderer.Contains(cell, pointerPosition))
			{
				clickPending = false;
				if (selectedPlot < 0)
				{
					if (stored != null)
					{
						selectedPlot = slot;
					}
				}
				else if (selectedPlot == slot)
				{
					selectedPlot = -1;
				}
				else
				{
					gameSession?.MoveStorageItem(activeFilter, selectedPlot, slot);
					selectedPlot = -1;
				}
			}
		}
		// `DrawScrollbar` returns the first visible inventory row. Only five rows are shown at
		// once, and the loop below maps each index to its on-screen row by subtracting `firstRow`.
		int firstRow = DrawScrollbar(new Rectangle(inventoryLeft, inventoryTop, 6 * cellSize + 5 * gap, inventoryRows * (cellSize + gap)), 6, cellSize + gap, inventoryRows);
		// The range is also capped by `ResolveSlotCount()`, so `slots[index]` is never read beyond
		// the resolved inventory size.
		for (int index = firstRow * 6; index < (firstRow + inventoryRows) * 6 && index < ResolveSlotCount(); index++)
		{
			Rectangle cell = new Rectangle(inventoryLeft + index % 6 * (cellSize + gap), inventoryTop + (index / 6 - firstRow) * (cellSize + gap), cellSize, cellSize);
			ui.RoundRect(cell, UiRenderer.Ink(150), ui.Sc(6f));
			Item item = slots[index];
			if (item == null)
			{
				// An empty inventory cell acts only as a drop target for the selected storage
				// slot, sending that slot's item to this inventory index.
				if (selectedPlot >= 0 && clickPending && !ui.IsPopupOpen() && UiRenderer.Contains(cell, pointerPosition))
				{
					clickPending = false;
					gameSession?.TransferStorageItem(activeFilter, selectedPlot, index);
					selectedPlot = -1;
				}
				continue;
			}
			// Worn items, items reported by `ContainsItem`, and tracked materials are dimmed and
			// excluded from transfer below.
			bool locked = item.Location == "worn" || ContainsItem(item.Id) || IsMaterialTracked(item.Id);
			DrawSlot(cell, item);
			if (locked)
			{
				ui.Fill(cell, new Color(0, 0, 0, 150));
			}
			if (item.Quantity > 1)
			{
				ui.DrawText($"{item.Quantity}", new Vector2(cell.Right - ui.Sc(13f), cell.Bottom - ui.Sc(14f)), 9f, Color.White);
			}
			// Either a normal click or the quick-transfer shortcut deposits the item into the
			// first free storage slot found by `FindFreeSlot`. Both flags are cleared so the same
			// input is not reused.
			if (!locked && UiRenderer.Contains(cell, pointerPosition) && ((clickPending && !ui.IsPopupOpen()) || (quickTransfer && autoEquip)))
			{
				clickPending = false;
				autoEquip = false;
				int freeSlot = FindFreeSlot();
				if (freeSlot >= 0)
				{
					gameSession?.TransferStorageItem(activeFilter, item.Id, freeSlot);
				}
				else
				{
					// A -1 result means every storage slot index is occupied, so a notification is
					// shown instead of sending a request.
					ShowNotification(Localize("창고가 가득 찼어요."), null);
				}
			}
		}
		int buttonHeight = ui.Sc(38f);
		int buttonWidth = (innerWidth - ui.Sc(10f)) / 2;
		int buttonY = panel.Bottom - buttonHeight - ui.Sc(12f);
		if (ui.Button(new Rectangle(innerX, buttonY, buttonWidth, buttonHeight), Localize("닫기"), 15f))
		{
			ResetPlotState();
		}
		// `ui.Button` is evaluated before the selection check, so the button is drawn and consumes
		// its click even when nothing is selected.
		if (ui.Button(new Rectangle(innerX + buttonWidth + ui.Sc(10f), buttonY, buttonWidth, buttonHeight), Localize("꺼내기"), 15f) && selectedPlot >= 0)
		{
			gameSession?.TransferStorageItem(activeFilter, selectedPlot, -1);
			selectedPlot = -1;
		}
	}

	/// <summary>
	/// Returns the lowest slot index below `slotCount` that has no entry in `plotsById`, or -1 if
	/// all are taken.
	/// </summary>
	private int FindFreeSlot()
	{
		for (int slot = 0; slot < slotCount; slot++)
		{
			if (!plotsById.ContainsKey(slot))
			{
				return slot;
			}
		}
		return -1;
	}

	/// <summary>
	/// Draws a single-line editor that scrolls horizontally when given a clip rectangle.
	/// </summary>
	private void DrawTextField(TextEditor editor, bool focused, float x, float y, float fontSize, string placeholder, Color? placeholderColor = null, Rectangle? clip = null)
	{
		// When focused with UI enabled, the field only registers its rectangle and scaled font
		// size through `SetPendingRequest` and draws nothing itself. Without a clip, the width is
		// 12 × and the height is 1.5 × the scaled font size; for example, a font size of 14 at
		// scale 1 gives 168 × 21.
		if (focused && IsUiEnabled())
		{
			if (clip.HasValue)
			{
				Rectangle area = clip.GetValueOrDefault();
				int inset = Math.Max(0, (int)(x - area.X));
				SetPendingRequest(x, area.Y, area.Width - inset * 2, area.Height, fontSize * ui.FontScale(), false);
				return;
			}
			SetPendingRequest(x, y, fontSize * ui.FontScale() * 12f, fontSize * ui.FontScale() * 1.5f, fontSize * ui.FontScale(), false);
			return;
		}
		// The caret blinks on a one-second cycle: visible for 500 ms, then hidden for 500 ms.
		bool caretVisible = focused && Environment.TickCount64 / 500L % 2L == 0L;
		// On non-mobile platforms the text from `ClipboardText()` is shown inline at the caret as
		// uncommitted composition text.
		string composition = (focused && !IsMobilePlatform()) ? ClipboardText() : "";
		// On mobile the caret comes from the active session, falling back to the text end. Both
		// paths clamp it into [0, Text.Length] so `Insert` and `Substring` below cannot go out of
		// range.
		int caret = IsMobilePlatform()
			? Math.Clamp(ActiveSession?.GetWindowId() ?? editor.Text.Length, 0, editor.Text.Length)
			: Math.Clamp(editor.CaretIndex, 0, editor.Text.Length);
		string shown = (composition.Length > 0) ? editor.Text.Insert(caret, composition) : editor.Text;
		if (focused && !IsMobilePlatform() && clip.HasValue)
		{
			ApplyScissor(clip.GetValueOrDefault());
		}
		if (shown.Length > 0)
		{
			int caretEnd = caret + composition.Length;
			float caretX = ui.MeasureTextWidth(shown.Substring(0, caretEnd), fontSize);
			float scroll = 0f;
			Rectangle previousClip = default(Rectangle);
			bool clipped = false;
			if (clip.HasValue)
			{
				Rectangle area = clip.GetValueOrDefault();
				int inset = Math.Max(0, (int)(x - area.X));
				int visibleWidth = Math.Max(0, area.Width - inset * 2);
				// Scrolls just enough to keep the caret inside the visible width. For example,
				// caretX 250, visible width 200 and Sc(2) = 2 give a scroll of 52.
				scroll = Math.Max(0f, caretX + ui.Sc(2f) - visibleWidth);
				// The scroll amount is stored in `editor.FontSize`. The hit tests at 243 and 266
				// subtract it from x so that clicks map onto the scrolled text.
				editor.FontSize = scroll;
				previousClip = ui.BeginClip(new Rectangle((int)x, area.Y, visibleWidth, area.Height));
				clipped = true;
			}
			// Selection is highlighted only when no composition text is shown, because the
			// composition shifts character positions away from `editor.Text`.
			if (focused && !IsMobilePlatform() && editor.HasSelection && composition.Length == 0)
			{
				(int selectionStart, int selectionEnd) = editor.SelectionRange;
				float startX = x - scroll + ui.MeasureTextWidth(editor.Text.Substring(0, selectionStart), fontSize);
				float endX = x - scroll + ui.MeasureTextWidth(editor.Text.Substring(0, selectionEnd), fontSize);
				float highlightHeight = fontSize * ui.FontScale() * 1.25f;
				ui.RoundRect(new Rectangle((int)startX, (int)y, (int)MathF.Max(2f, endX - startX), (int)highlightHeight), new Color(70, 120, 200, 120), ui.Sc(2f));
			}
			ui.DrawText(shown, new Vector2(x - scroll, y), fontSize, Color.White);
			// While a selection exists, the highlight replaces the caret bar unless composition
			// text is showing.
			if (caretVisible && (!editor.HasSelection || composition.Length > 0))
			{
				float barX = x - scroll + caretX - ui.Sc(1f);
				ui.DrawText("|", new Vector2(barX, y), fontSize, Color.White);
			}
			if (composition.Length > 0)
			{
				float underlineX = x - scroll + ui.MeasureTextWidth(shown.Substring(0, caret), fontSize);
				float underlineWidth = ui.MeasureTextWidth(composition, fontSize);
				float underlineY = y + fontSize * ui.FontScale() * 1.15f;
				ui.Fill(new Rectangle((int)underlineX, (int)underlineY, (int)MathF.Max(2f, underlineWidth), Math.Max(1, ui.Sc(2f))), Color.White);
			}
			if (clipped)
			{
				ui.EndClip(previousClip);
			}
		}
		else
		{
			// Empty text resets the stored scroll to zero, so the next non-empty draw starts
			// unscrolled.
			editor.FontSize = 0f;
			string text = focused ? (caretVisible ? "|" : "") : placeholder;
			Color color = focused ? Color.White : (placeholderColor ?? new Color(130, 142, 156));
			ui.DrawText(text, new Vector2(x, y), fontSize, color);
		}
		// Drag selection applies only while the composition string is empty. The anchor comes from
		// the press position and the caret from the current pointer. A press that maps to a single
		// index leaves `clickPending` untouched.
		if (!IsMobilePlatform() && focused && clip.HasValue && UiRenderer.Contains(clip.GetValueOrDefault(), clickPosition) && (pointerDown || clickPending) && ClipboardLength() == 0)
		{
			int anchor = ui.CaretIndexAt(editor.Text, x - editor.FontSize, clickPosition.X, fontSize);
			int current = ui.CaretIndexAt(editor.Text, x - editor.FontSize, pointerPosition.X, fontSize);
			if (anchor != current)
			{
				editor.AnchorIndex = anchor;
				editor.CaretIndex = current;
				clickPending = false;
			}
		}
	}

	/// <summary>
	/// Caches the last rectangle, so `Clipboard.SetInputRect` is called only when the bounds
	/// actually change rather than on every frame.
	/// </summary>
	private void ApplyScissor(Rectangle bounds)
	{
		if (bounds == lastClip)
		{
			return;
		}
		lastClip = bounds;
		Clipboard.SetInputRect(bounds.X, bounds.Y, bounds.Width, bounds.Height);
	}

	/// <summary>
	/// On mobile the hit-tested index goes to the active session; elsewhere it goes through
	/// `MoveCaret` for shift-extend and double-click handling.
	/// </summary>
	private void SetCaretFromPoint(TextEditor editor, float x, float pointerX, float fontSize)
	{
		int index = ui.CaretIndexAt(editor.Text, x - editor.FontSize, pointerX, fontSize);
		if (IsMobilePlatform())
		{
			ActiveSession?.SetLayer(index);
			return;
		}
		MoveCaret(editor, index);
	}

	private void MoveCaret(TextEditor editor, int index)
	{
		KeyboardState keyboard = Keyboard.GetState();
		bool extend = keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift);
		long now = Environment.TickCount64;
		// A second click counts as a double click if it lands on the same editor within 400 ms and
		// within one index of the previous click; it then selects the word instead of moving the
		// caret. Shift always moves and extends instead.
		if (!extend && ReferenceEquals(lastField, editor) && now - lastKeyTick < 400L && Math.Abs(index - lastCaret) <= 1)
		{
			editor.SelectWordAt(index);
		}
		else
		{
			editor.MoveCaret(index, extend);
		}
		// These values are updated after either branch, so a third fast click also selects a word.
		lastKeyTick = now;
		lastField = editor;
		lastCaret = index;
	}

	/// <summary>
	/// Draws the multi-line counterpart of `DrawTextField`, using wrapped text and 2D caret
	/// positions instead of horizontal scrolling.
	/// </summary>
	private void DrawTextBox(TextEditor editor, bool focused, Rectangle bounds, float fontSize, string placeholder, Color? placeholderColor = null)
	{
		if (focused && IsUiEnabled())
		{
			SetPendingRequest(bounds.X, bounds.Y, bounds.Width, bounds.Height, fontSize * ui.FontScale(), true);
			return;
		}
		bool caretVisible = focused && Environment.TickCount64 / 500L % 2L == 0L;
		string composition = (focused && !IsMobilePlatform()) ? ClipboardText() : "";
		int caret = IsMobilePlatform()
			? Math.Clamp(ActiveSession?.GetWindowId() ?? editor.Text.Length, 0, editor.Text.Length)
			: Math.Clamp(editor.CaretIndex, 0, editor.Text.Length);
		string shown = (composition.Length > 0) ? editor.Text.Insert(caret, composition) : editor.Text;
		if (focused && !IsMobilePlatform())
		{
			ApplyScissor(bounds);
		}
		if (shown.Length == 0)
		{
			if (!focused)
			{
				ui.DrawWrappedText(placeholder, bounds, fontSize, placeholderColor ?? new Color(130, 142, 156));
				return;
			}
			if (caretVisible)
			{
				ui.DrawText("|", new Vector2(bounds.X, bounds.Y), fontSize, Color.White);
			}
			return;
		}
		if (focused && !IsMobilePlatform() && editor.HasSelection && composition.Length == 0)
		{
			(int selectionStart, int selectionEnd) = editor.SelectionRange;
			Vector2 start = ui.CaretPosition(editor.Text, bounds, fontSize, selectionStart);
			Vector2 end = ui.CaretPosition(editor.Text, bounds, fontSize, selectionEnd);
			float lineHeight = fontSize * ui.FontScale() * 1.3f;
			Color selectionColor = new Color(70, 120, 200, 120);
			// Selection ends less than half a line height apart count as the same line and get one
			// rectangle. Otherwise the first line runs to the right edge, middle lines are full
			// width, and the last line runs from the left edge to the end point.
			if (end.Y - start.Y < lineHeight * 0.5f)
			{
				ui.RoundRect(new Rectangle((int)start.X, (int)start.Y, (int)MathF.Max(2f, end.X - start.X), (int)lineHeight), selectionColor, ui.Sc(2f));
			}
			else
			{
				ui.RoundRect(new Rectangle((int)start.X, (int)start.Y, (int)MathF.Max(2f, bounds.Right - start.X), (int)lineHeight), selectionColor, ui.Sc(2f));
				for (float lineY = start.Y + lineHeight; lineY < end.Y - lineHeight * 0.5f; lineY += lineHeight)
				{
					ui.RoundRect(new Rectangle(bounds.X, (int)lineY, bounds.Width, (int)lineHeight), selectionColor, ui.Sc(2f));
				}
				ui.RoundRect(new Rectangle(bounds.X, (int)end.Y, (int)MathF.Max(2f, end.X - bounds.X), (int)lineHeight), selectionColor, ui.Sc(2f));
			}
		}
		ui.DrawWrappedText(shown, bounds, fontSize, Color.White);
		if (caretVisible && (!editor.HasSelection || composition.Length > 0))
		{
			Vector2 caretPosition = ui.CaretPosition(shown, bounds, fontSize, caret + composition.Length);
			ui.DrawText("|", new Vector2(caretPosition.X - ui.Sc(1f), caretPosition.Y), fontSize, Color.White);
		}
		if (composition.Length > 0)
		{
			Vector2 start = ui.CaretPosition(shown, bounds, fontSize, caret);
			Vector2 end = ui.CaretPosition(shown, bounds, fontSize, caret + composition.Length);
			float lineHeight = fontSize * ui.FontScale() * 1.3f;
			// The composition underline is drawn only when the composition stays on one line and
			// has positive width; a wrapped composition gets no underline.
			if (MathF.Abs(end.Y - start.Y) < lineHeight * 0.5f && end.X > start.X)
			{
				ui.Fill(new Rectangle((int)start.X, (int)(start.Y + lineHeight * 0.88f), (int)(end.X - start.X), Math.Max(1, ui.Sc(2f))), Color.White);
			}
		}
		if (!IsMobilePlatform() && focused && UiRenderer.Contains(bounds, clickPosition) && (pointerDown || clickPending) && ClipboardLength() == 0)
		{
			int anchor = ui.CaretIndexAtPoint(editor.Text, bounds, fontSize, clickPosition.X, clickPosition.Y);
			int current = ui.CaretIndexAtPoint(editor.Text, bounds, fontSize, pointerPosition.X, pointerPosition.Y);
			if (anchor != current)
			{
				editor.AnchorIndex = anchor;
				editor.CaretIndex = current;
				clickPending = false;
			}
		}
	}

	private void SetCaretFromRect(TextEditor editor, Rectangle bounds, float pointerX, float pointerY, float fontSize)
	{
		int index = ui.CaretIndexAtPoint(editor.Text, bounds, fontSize, pointerX, pointerY);
		if (IsMobilePlatform())
		{
			ActiveSession?.SetLayer(index);
			return;
		}
		MoveCaret(editor, index);
	}

	/// <summary>
	/// Builds a new list on each call, keeping avatar entries with a positive `SourceIndex`,
	/// `IsLoaded` false and a name that is neither empty nor "?". The list is sorted by name using
	/// the current culture.
	/// </summary>
	private List<AtlasEntryInfo> GetNearbyBuyers()
	{
		List<AtlasEntryInfo> buyers = new List<AtlasEntryInfo>();
		foreach (AtlasEntryInfo entry in avatarById.Values)
		{
			if (entry.SourceIndex > 0 && !entry.IsLoaded && entry.Name.Length > 0 && entry.Name != "?")
			{
				buyers.Add(entry);
			}
		}
		buyers.Sort((AtlasEntryInfo left, AtlasEntryInfo right) => string.Compare(left.Name, right.Name, StringComparison.CurrentCulture));
		return buyers;
	}

	private void ConfirmTransfer()
	{
		// An id of 0 means no buyer is chosen. The lookup also fails if the chosen entry has left
		// `avatarById` since it was picked.
		if (selectedBuyerId == 0 || !avatarById.TryGetValue(selectedBuyerId, out var buyer))
		{
			ShowNotification(Localize("구매자를 선택해 주세요."), null);
		}
		else
		{
			// Ownership is transferred by the buyer's name, and the picker closes only on this
			// path.
			gameSession?.TransferOwnership(buyer.Name);
			CloseBuyerPicker();
		}
	}

	private void DrawTransferWindow(Viewport viewport)
	{
		List<AtlasEntryInfo> buyers = GetNearbyBuyers();
		int panelWidth = Math.Min(ui.Sc(320f), viewport.Width - ui.Sc(16f));
		int panelHeight = Math.Min(ui.Sc(400f), viewport.Height - ui.Sc(24f));
		// The drag offset is re-clamped each frame, keeping the window inside the viewport after a
		// resize.
		buyerWindowOffset = ClampToViewport(buyerWindowOffset, panelWidth, panelHeight, viewport, 12);
		Rectangle panel = new Rectangle((viewport.Width - panelWidth) / 2 + (int)buyerWindowOffset.X, (viewport.Height - panelHeight) / 2 + (int)buyerWindowOffset.Y, panelWidth, panelHeight);
		ui.DimScreen(viewport, (byte)110);
		ui.DrawPanel(panel);
		ui.DragHandle(67, new Rectangle(panel.X, panel.Y, panelWidth, ui.Sc(34f)), ref buyerWindowOffset);
		ui.DrawTextCentered(Localize("리치빌 매매"), new Rectangle(panel.X, panel.Y + ui.Sc(10f), panelWidth, ui.Sc(26f)), 17f, UiRenderer.TitleColor);
		int innerX = panel.X + ui.Sc(16f);
		int innerWidth = panelWidth - ui.Sc(32f);
		int textTop = panel.Y + ui.Sc(42f);
		// The tax set by `OpenBuyerPicker` is formatted with thousands separators into the
		// localized instructions.
		ui.DrawWrappedText(LocalizeFormat("리치빌을 넘길 사람을 고르세요. 같은 곳에 있는 사람만 보여요.\n양도세 {0:N0} BN 은 받는 분이 내요.", (object)transferTax), new Rectangle(innerX, textTop, innerWidth, ui.Sc(40f)), 11.5f, new Color(170, 182, 198));
		textTop += ui.Sc(46f);
		int buttonHeight = ui.Sc(38f);
		int buttonY = panel.Bottom - buttonHeight - ui.Sc(12f);
		Rectangle listArea = new Rectangle(innerX, textTop, innerWidth, buttonY - ui.Sc(10f) - textTop);
		ui.RoundRect(listArea, UiRenderer.Ink(150), ui.Sc(6f));
		int rowHeight = ui.Sc(34f);
		int rowGap = ui.Sc(3f);
		int contentHeight = buyers.Count * (rowHeight + rowGap);
		// The list can scroll until its last row sits one row gap above the bottom. For example,
		// 10 buyers with row 34 and gap 3 in a 200-pixel list give 370 - 200 + 3 = 173.
		float maxScroll = Math.Max(0, contentHeight - listArea.Height + rowGap);
		if (borderWidth != 0 && UiRenderer.Contains(listArea, pointerPosition))
		{
			// Treats `borderWidth` as a wheel delta in 120-unit notches. One notch moves the list
			// by one row height, and a positive value scrolls toward the top.
			listScroll2 -= (float)borderWidth * (float)rowHeight / 120f;
		}
		listScroll2 = MathHelper.Clamp(listScroll2, 0f, maxScroll);
		if (buyers.Count == 0)
		{
			ui.DrawTextCentered(Localize("주변에 다른 사람이 없어요"), listArea, 12f, new Color(150, 162, 178));
		}
		else
		{
			Rectangle previousClip = ui.BeginClip(listArea);
			int rowY = listArea.Y + rowGap - (int)listScroll2;
			foreach (AtlasEntryInfo buyer in buyers)
			{
				Rectangle row = new Rectangle(listArea.X + rowGap, rowY, listArea.Width - rowGap * 2, rowHeight);
				// Rows entirely outside the list area are skipped. Rows partly visible are drawn
				// and clipped by `BeginClip`.
				if (row.Bottom >= listArea.Y && row.Y <= listArea.Bottom)
				{
					bool selected = buyer.SourceIndex == selectedBuyerId;
					ui.RoundRect(row, selected ? UiRenderer.Cyan(140) : UiRenderer.Ink(90), ui.Sc(5f));
					ui.DrawText(buyer.Name, new Vector2(row.X + ui.Sc(10f), row.Y + (rowHeight - ui.Sc(15f)) / 2), 13f, Color.White);
					// The pointer must also be inside `listArea`, so the clipped-away part of a
					// partly visible row cannot be clicked.
					if (clickPending && !ui.IsPopupOpen() && UiRenderer.Contains(row, pointerPosition) && UiRenderer.Contains(listArea, pointerPosition))
					{
						clickPending = false;
						selectedBuyerId = buyer.SourceIndex;
					}
				}
				rowY += rowHeight + rowGap;
			}
			ui.EndClip(previousClip);
		}
		int buttonWidth = (innerWidth - ui.Sc(10f)) / 2;
		if (ui.Button(new Rectangle(innerX, buttonY, buttonWidth, buttonHeight), Localize("취소"), 15f))
		{
			CloseBuyerPicker();
		}
		if (ui.Button(new Rectangle(innerX + buttonWidth + ui.Sc(10f), buttonY, buttonWidth, buttonHeight), Localize("넘기기"), 15f))
		{
			ConfirmTransfer();
		}
	}

	private static bool IsUiBlocked()
	{
		// With no `BlockCheck` delegate assigned, the UI counts as not blocked.
		return BlockCheck?.Invoke() ?? false;
	}

	/// <summary>
	/// Latches the over-UI state when a press begins, if the pointer is on an edge or the UI is
	/// blocked. The state holds for the rest of the press and clears on release. `wasOverUi` stores
	/// the previous pressed flag, so the test runs only on the first pressed frame.
	/// </summary>
	private bool UpdateOverUi(Vector2 position, bool pressed)
	{
		if (!pressed)
		{
			isOverUi = false;
		}
		else if (!wasOverUi && (IsPointerInEdge(position) || IsUiBlocked()))
		{
			isOverUi = true;
		}
		wasOverUi = pressed;
		return isOverUi;
	}

	private bool IsPointerInEdge(Vector2 position)
	{
		// A top band of height `Opacity` always counts, ahead of the edge checks.
		if (Opacity > 0f && position.Y >= 0f && position.Y < Opacity)
		{
			return true;
		}
		float edge = EdgeWidth;
		if (edge <= 0f || position.X < 0f || position.Y < 0f)
		{
			return false;
		}
		PresentationParameters parameters = base.GraphicsDevice.PresentationParameters;
		if (position.X >= (float)parameters.BackBufferWidth || position.Y >= (float)parameters.BackBufferHeight)
		{
			return false;
		}
		// Only the left, right and bottom strips of width `EdgeWidth` count here, and only for
		// positions inside the back buffer.
		return position.X < edge || position.X >= (float)parameters.BackBufferWidth - edge || position.Y >= (float)parameters.BackBufferHeight - edge;
	}

	private void DrawVignette(Viewport viewport)
	{
		// The bar height is the integer part of `Opacity`, and nothing is drawn if it is zero or
		// the pixel texture is missing.
		int barHeight = (int)Opacity;
		if (barHeight <= 0 || pixelTexture == null)
		{
			return;
		}
		// The hairline scales with UI scale above 1 and never drops below one pixel. For example,
		// a UiScale of 3 gives round(1.5) = 2.
		int lineWidth = Math.Max(1, (int)MathF.Round((UiScale > 1f) ? (UiScale * 0.5f) : 1f));
		(Texture2D backdrop, Rectangle backdropBounds) = ui.Backdrop;
		Rectangle visible = Rectangle.Intersect(new Rectangle(0, 0, viewport.Width, barHeight), backdropBounds);
		bool hasBackdrop = backdrop != null && !backdrop.IsDisposed && visible.Width > 0 && visible.Height > 0;
		spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, null);
		if (hasBackdrop)
		{
			float scaleX = (float)backdrop.Width / (float)backdropBounds.Width;
			float scaleY = (float)backdrop.Height / (float)backdropBounds.Height;
			// Maps the visible screen rectangle into backdrop texture pixels. For example, a
			// 640-wide texture shown across 1280 screen pixels gives scaleX 0.5. Sizes are kept at
			// least 1.
			Rectangle source = new Rectangle((int)((float)(visible.X - backdropBounds.X) * scaleX), (int)((float)(visible.Y - backdropBounds.Y) * scaleY), Math.Max(1, (int)((float)visible.Width * scaleX)), Math.Max(1, (int)((float)visible.Height * scaleY)));
			spriteBatch.Draw(backdrop, visible, source, Color.White * 0.85f);
		}
		// The tint is stronger when there is no backdrop, so the bar stays readable over the raw
		// scene.
		spriteBatch.Draw(pixelTexture, new Rectangle(0, 0, viewport.Width, barHeight), new Color(14, 20, 30) * (hasBackdrop ? 0.34f : 0.42f));
		spriteBatch.Draw(pixelTexture, new Rectangle(0, barHeight - lineWidth, viewport.Width, lineWidth), Color.White * 0.14f);
		// Window controls are drawn inside the same sprite batch, before `End`.
		DrawWindowControls(viewport.Width);
		spriteBatch.End();
	}

	private void CloseBuyerPicker()
	{
		isBuyerPickerOpen = false;
		selectedBuyerId = 0;
	}

	/// <summary>
	/// Opening the picker clears any earlier selection and scroll, so a stale buyer is never
	/// preselected.
	/// </summary>
	private void OpenBuyerPicker(long tax)
	{
		transferTax = tax;
		selectedBuyerId = 0;
		listScroll2 = 0f;
		isBuyerPickerOpen = true;
	}

	private void ClearParticles()
	{
		particleCount = 0;
		particles2 = null;
	}

	private void DrawSky()
	{
		int width = screenWidth;
		int height = screenHeight;
		float time = elapsedTime;
		float intensity = (float)Math.Clamp(intensityPercent, 0, 100) / 100f;
		// `pulse` oscillates between 0.45 and 1.0, driving both the overlay alpha and the beam
		// brightness.
		float pulse = 0.45f + 0.55f * (float)Math.Abs(Math.Sin((double)(time * 2.2f)));
		DrawQuad2(0f, 0f, width, height, MakeColor(10, 5, 25, (int)((35f + 30f * pulse) * intensity)));
		byte[][] colors = new byte[5][]
		{
			new byte[3] { 255, 40, 120 },
			new byte[3] { 40, 200, 255 },
			new byte[3] { 120, 255, 80 },
			new byte[3] { 255, 180, 40 },
			new byte[3] { 180, 80, 255 }
		};
		for (int beam = 0; beam < 5; beam++)
		{
			// Beam bases are spaced evenly at 15%, 32.5%, 50%, 67.5% and 85% of the width. Each
			// tip sways by up to a quarter of the width and moves vertically around 72% of the
			// height.
			float baseX = (float)width * (0.15f + 0.175f * (float)beam);
			float sway = (float)Math.Sin((double)(time * (0.6f + 0.15f * (float)beam) + (float)beam * 1.3f));
			float tipX = baseX + sway * (float)width * 0.25f;
			float tipY = (float)height * (0.72f + 0.16f * (float)Math.Sin((double)(time * 0.4f + (float)beam)));
			byte[] color = colors[beam % colors.Length];
			int alpha = (int)((45f + 60f * pulse) * intensity);
			// Each beam is drawn widest first (40, 24, then 8 pixels), with alpha divided by 3, 2
			// and 1, so the narrow core is the brightest layer.
			for (int layer = 2; layer >= 0; layer--)
			{
				float thickness = 8f + (float)layer * 16f;
				DrawLine(baseX, -20f, tipX, tipY, MakeColor(color[0], color[1], color[2], alpha / (layer + 1)), thickness);
			}
			DrawGlow(baseX, 4f, 7f, 7f, MakeColor(color[0], color[1], color[2], (int)(190f * intensity)));
			DrawGlow(tipX, tipY, 22f + 36f * pulse, 11f, MakeColor(color[0], color[1], color[2], alpha));
		}
	}

	private static (float R, float G, float B) InterpolatePalette(double time)
	{
		double period = 12.5;
		int paletteCount = PaletteBytes.Length;
		// Each palette is held for 12.5 seconds and the index wraps around, so the last palette
		// blends back into the first.
		int current = (int)(time / period) % paletteCount;
		int next = (current + 1) % paletteCount;
		// The blend stays at 0 for the first 9 seconds of each period, then ramps to 1 over the
		// final 3.5 seconds through smoothstep. For example, time 11.25 gives 0.643, which smooths
		// to about 0.71.
		float blend = (float)Math.Clamp((time % period - 9.0) / 3.5, 0.0, 1.0);
		blend = blend * blend * (3f - 2f * blend);
		// As a side effect, this writes the blended byte colours of every scratch buffer; only the
		// float triple is returned.
		for (int buffer = 0; buffer < ScratchBuffers.Length; buffer++)
		{
			for (int channel = 0; channel < 3; channel++)
			{
				ScratchBuffers[buffer][channel] = (byte)((float)(int)PaletteBytes[current][buffer][channel] + (float)(PaletteBytes[next][buffer][channel] - PaletteBytes[current][buffer][channel]) * blend);
			}
		}
		float[] from = PaletteFloats[current];
		float[] to = PaletteFloats[next];
		return (from[0] + (to[0] - from[0]) * blend, from[1] + (to[1] - from[1]) * blend, from[2] + (to[2] - from[2]) * blend);
	}

	private void ResetParticles()
	{
		particleCount = 0;
		particles2 = null;
	}

	/// <summary>
	/// Creates each texture once, lazily. Each one is checked on its own, so one can be rebuilt
	/// without touching the other.
	/// </summary>
	private void CreateGlowTextures()
	{
		if (glowTexture2 == null)
		{
			int size = 64;
			float center = (size - 1) / 2f;
			Color[] pixels = new Color[size * size];
			for (int row = 0; row < size; row++)
			{
				for (int column = 0; column < size; column++)
				{
					// Distance is normalised by 31, so the falloff (1 - d²)² reaches zero just
					// inside the 64-pixel edge.
					float distance = MathF.Sqrt((column - center) * (column - center) + (row - center) * (row - center)) / 31f;
					float falloff = ((distance >= 1f) ? 0f : ((1f - distance * distance) * (1f - distance * distance)));
					pixels[row * size + column] = Color.White * falloff;
				}
			}
			glowTexture2 = new Texture2D(base.GraphicsDevice, size, size);
			glowTexture2.SetData(pixels);
		}
		if (beamTexture != null)
		{
			return;
		}
		Color[] beamPixels = new Color[128 * 256];
		float halfHeight = 63.5f;
		for (int column = 0; column < 256; column++)
		{
			float progress = (float)column / 255f;
			// The beam texture widens from 5% to 100% of its half height along x and fades toward
			// the right, giving a cone that narrows and brightens at the left end.
			float halfWidth = (0.05f + 0.95f * progress) * halfHeight;
			float fade = MathF.Pow(1f - progress, 1.25f) * (0.3f + 0.7f * (1f - progress));
			for (int row = 0; row < 128; row++)
			{
				float distance = MathF.Abs((float)row - halfHeight) / halfWidth;
				float falloff = ((distance >= 1f) ? 0f : ((1f - distance * distance) * (1f - distance * distance)));
				beamPixels[row * 256 + column] = Color.White * (falloff * fade);
			}
		}
		beamTexture = new Texture2D(base.GraphicsDevice, 256, 128);
		beamTexture.SetData(beamPixels);
	}

	private static Color ShadeColor(int red, int green, int blue, float alpha)
	{
		// Clamps the alpha to 0–255, then premultiplies the clamped RGB by alpha / 255 and sets
		// the alpha channel to 0. For example, (255, 128, 0) at alpha 127.5 gives (127, 64, 0, 0).
		alpha = (float)Math.Clamp(alpha, 0f, 255f) / 255f;
		return new Color((int)((float)Math.Clamp(red, 0, 255) * alpha), (int)((float)Math.Clamp(green, 0, 255) * alpha), (int)((float)Math.Clamp(blue, 0, 255) * alpha), 0);
	}
}

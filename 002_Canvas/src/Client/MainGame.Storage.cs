/*
 * Draws several in-game panels and effects for the main game. The storage window lays out a
 * storage grid and an inventory grid, and turns clicks into Listener requests that move items
 * between them. The text-field painters draw text, an in-progress composition string, a blinking
 * caret and a selection, and turn pointer drags into a selection. The trade window lists nearby
 * actors and sends the chosen one's name. Shared flags such as clickPending are cleared by
 * whichever control handles the click, so controls drawn later in the same frame do not react to
 * it again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Client;

public partial class MainGame : Game
{
	/// <summary>
	/// Win32 call that returns the id of the thread that created the window and writes the owning
	/// process id to processId.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
	private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);

	private void DrawStorageWindow(Viewport viewport)
	{
		RefreshSlotCache();
		// Rounds up to whole rows of six, so 20 storage slots give (20+5)/6 = 4 rows.
		int storageRows = (slotCount3 + 6 - 1) / 6;
		int inventoryRows = 5;
		int gap = ui.A(4f);
		int headerHeight = ui.A(46f);
		int sectionGap = ui.A(8f);
		int footerHeight = ui.A(88f);
		int columnGap = ui.A(12f);
		int chromeHeight = headerHeight + sectionGap + footerHeight;
		bool portrait = viewport.Height >= viewport.Width;
		// The larger of the panel width and height insets is reserved on both sides of the
		// vertical space.
		int insets = 2 * (int)Math.Max(GetPanelWidth(portrait), GetPanelHeight(portrait));
		int availableHeight = viewport.Height - ui.A(24f) - insets;
		int availableWidth = viewport.Width - ui.A(16f);
		int cellSize = ui.A(40f);
		int totalRows = storageRows + inventoryRows;
		// Switches to two grids side by side only when stacking them would be too tall, the screen
		// is landscape, and two full-size grids plus the column gap and padding still fit the
		// width.
		bool sideBySide = chromeHeight + totalRows * (cellSize + gap) > availableHeight && !portrait && !(2 * (6 * cellSize + 5 * gap) + columnGap + ui.A(32f) > availableWidth);
		if (sideBySide)
		{
			// Side by side, the taller of the two grids sets the height instead of their sum.
			totalRows = Math.Max(storageRows, inventoryRows);
		}
		if (chromeHeight + totalRows * (cellSize + gap) > availableHeight)
		{
			// Shrinks cells to fit the height, within 24 to 40. For example, with chrome 142, gap
			// 4, 9 rows and 500 pixels available, cells become 358/9 - 4 = 35.
			cellSize = Math.Clamp((availableHeight - chromeHeight) / totalRows - gap, ui.A(24f), ui.A(40f));
		}
		int gridWidth = 6 * cellSize + 5 * gap;
		int contentWidth = sideBySide ? gridWidth * 2 + columnGap : gridWidth;
		int panelWidth = Math.Min(contentWidth + ui.A(32f), availableWidth);
		int panelHeight = Math.Min(chromeHeight + totalRows * (cellSize + gap), availableHeight);
		Vector2 offset = GetPanelPosition("storage", panelWidth, panelHeight, viewport, 12);
		Rectangle panel = new Rectangle((viewport.Width - panelWidth) / 2 + (int)offset.X, (viewport.Height - panelHeight) / 2 + (int)offset.Y, panelWidth, panelHeight);
		// Records the panel rectangle in hoverRect each frame it is drawn.
		hoverRect = panel;
		ui.f(panel);
		TryDragPanel("storage", 61, new Rectangle(panel.X, panel.Y, panelWidth, ui.A(34f)));
		int innerX = panel.X + ui.A(16f);
		int innerWidth = panelWidth - ui.A(32f);
		ui.A(storageTitle, new Rectangle(panel.X, panel.Y + ui.A(10f), panelWidth, ui.A(26f)), 17f, global::b.UiRenderer.TextLight);
		bool quickMove = IsSettingEnabled("rcStorage");
		int storageTop = panel.Y + ui.A(40f);
		int storageLeft = innerX + (innerWidth - contentWidth) / 2;
		int inventoryLeft = sideBySide ? storageLeft + gridWidth + columnGap : storageLeft;
		int inventoryTop = sideBySide ? storageTop : storageTop + storageRows * (cellSize + gap) + sectionGap;
		// Also bounded by the row count, so the loop never runs past the grid that was sized
		// above.
		for (int slot = 0; slot < slotCount3 && slot < 6 * storageRows; slot++)
		{
			Rectangle cell = new Rectangle(storageLeft + slot % 6 * (cellSize + gap), storageTop + slot / 6 * (cellSize + gap), cellSize, cellSize);
			ui.A(cell, new Color(0, 0, 0, 200));
			ui.a(cell, slot == selectedSlot ? global::b.UiRenderer.C(255) : global::b.UiRenderer.Steel(110), ui.A(1f));
			// Storage contents are keyed by slot index, and a missing key means the slot is empty.
			ItemsByKey.TryGetValue(slot, out global::b.Item stored);
			if (stored != null)
			{
				DrawStackItem(cell, stored);
				// The number is drawn only when it is above 1.
				if (stored.a > 1)
				{
					ui.A($"{stored.a}", new Vector2(cell.Right - ui.A(13f), cell.Bottom - ui.A(14f)), 9f, Color.White);
				}
			}
			// With the rcStorage setting on, an occupied slot under the pointer is sent out right
			// away while allowAutoEquip is set. It uses the same -1 target as the take-out button,
			// and the flag is cleared so only one slot fires.
			if (quickMove && stored != null && allowAutoEquip && global::b.UiRenderer.A(cell, pointerPosition))
			{
				allowAutoEquip = false;
				Listener?.A(filterName, slot, -1);
				selectedSlot = -1;
			}
			else if (clickPending && !ui.IsDragging && global::b.UiRenderer.A(cell, pointerPosition))
			{
				clickPending = false;
				// The first click selects an occupied slot, a second click on the same slot
				// deselects it, and a click on another slot asks the Listener to move from the
				// selected slot to that one.
				if (selectedSlot < 0)
				{
					if (stored != null)
					{
						selectedSlot = slot;
					}
				}
				else if (selectedSlot == slot)
				{
					selectedSlot = -1;
				}
				else
				{
					Listener?.a(filterName, selectedSlot, slot);
					selectedSlot = -1;
				}
			}
		}
		// DrawItemScrollbar returns the first inventory row to show. Only inventoryRows rows of
		// six are drawn from there.
		int scrollRow = DrawItemScrollbar(new Rectangle(inventoryLeft, inventoryTop, 6 * cellSize + 5 * gap, inventoryRows * (cellSize + gap)), 6, cellSize + gap, inventoryRows);
		for (int index = scrollRow * 6; index < (scrollRow + inventoryRows) * 6 && index < VisibleSlotCount(); index++)
		{
			// Subtracting scrollRow puts the first visible row at inventoryTop.
			Rectangle cell = new Rectangle(inventoryLeft + index % 6 * (cellSize + gap), inventoryTop + (index / 6 - scrollRow) * (cellSize + gap), cellSize, cellSize);
			ui.A(cell, global::b.UiRenderer.B(150), ui.A(6f));
			global::b.Item item = inventorySlots[index];
			if (item == null)
			{
				// An empty inventory cell is a drop target only while a storage slot is selected,
				// and the request uses that storage slot and this inventory index.
				if (selectedSlot >= 0 && clickPending && !ui.IsDragging && global::b.UiRenderer.A(cell, pointerPosition))
				{
					clickPending = false;
					Listener?.A(filterName, selectedSlot, index);
					selectedSlot = -1;
				}
			}
			else
			{
				// Worn, listed or queued items are dimmed and skipped by the click handling below,
				// so they cannot be put into storage.
				bool locked = item.exm == "worn" || IsItemListed(item.A) || IsMaterialQueued(item.A);
				DrawStackItem(cell, item);
				if (locked)
				{
					ui.A(cell, new Color(0, 0, 0, 150));
				}
				if (item.a > 1)
				{
					ui.A($"{item.a}", new Vector2(cell.Right - ui.A(13f), cell.Bottom - ui.A(14f)), 9f, Color.White);
				}
				if (!locked && global::b.UiRenderer.A(cell, pointerPosition))
				{
					// Either a normal click or the quick-move mode stores the item in the first
					// free storage slot. A notice is shown when FindFreeSlot returns -1.
					if ((clickPending && !ui.IsDragging) || (quickMove && allowAutoEquip))
					{
						clickPending = false;
						allowAutoEquip = false;
						int freeSlot = FindFreeSlot();
						if (freeSlot >= 0)
						{
							Listener?.A(filterName, item.A, freeSlot);
						}
						else
						{
							ShowNotice(Localize("창고가 가득 찼어요."), null);
						}
					}
				}
			}
		}
		int buttonHeight = ui.A(38f);
		int buttonWidth = (innerWidth - ui.A(10f)) / 2;
		int buttonY = panel.Bottom - buttonHeight - ui.A(12f);
		if (ui.b(new Rectangle(innerX, buttonY, buttonWidth, buttonHeight), Localize("닫기"), 15f))
		{
			// The close button calls ResetStallView to leave this window.
			ResetStallView();
		}
		// The take-out button acts only while a storage slot is selected, and uses the same call
		// as the quick-move path.
		if (ui.b(new Rectangle(innerX + buttonWidth + ui.A(10f), buttonY, buttonWidth, buttonHeight), Localize("꺼내기"), 15f) && selectedSlot >= 0)
		{
			Listener?.A(filterName, selectedSlot, -1);
			selectedSlot = -1;
		}
	}

	/// <summary>
	/// Linear scan for the lowest storage index with no entry in ItemsByKey. Returns -1 when all
	/// slotCount3 slots are occupied.
	/// </summary>
	private int FindFreeSlot()
	{
		for (int slot = 0; slot < slotCount3; slot++)
		{
			if (!ItemsByKey.ContainsKey(slot))
			{
				return slot;
			}
		}
		return -1;
	}

	private void DrawEditableText(global::b.TextInputBox field, bool focused, float x, float y, float fontSize, string placeholder, Color? placeholderColor = null, Rectangle? clip = null)
	{
		// When focused and IsEnabled() is true, nothing is drawn here. A box goes to SetPendingBox
		// instead. With a clip, the width loses the left margin twice, so the right side gets the
		// same margin.
		if (focused && IsEnabled())
		{
			if (clip.HasValue)
			{
				Rectangle area = clip.GetValueOrDefault();
				int margin = Math.Max(0, (int)(x - area.X));
				SetPendingBox(x, area.Y, area.Width - margin * 2, area.Height, fontSize * ui.FontScale(), false);
				return;
			}
			SetPendingBox(x, y, fontSize * ui.FontScale() * 12f, fontSize * ui.FontScale() * 1.5f, fontSize * ui.FontScale(), false);
			return;
		}
		// Caret blink: the caret shows for 500 ms and hides for 500 ms, based on the tick count.
		bool caretVisible = focused && Environment.TickCount64 / 500L % 2L == 0L;
		string composition = focused && !IsMobilePlatform() ? ProductLabel() : "";
		// On mobile the caret position comes from ActivePanel, and elsewhere from field.fih. Both
		// are clamped into the text so Insert and Substring below stay in range.
		int caret = IsMobilePlatform() ? Math.Clamp(ActivePanel?.A() ?? field.fig.Length, 0, field.fig.Length) : Math.Clamp(field.fih, 0, field.fig.Length);
		// Any composition text is shown inserted at the caret, but is not written into field.fig.
		string shown = composition.Length > 0 ? field.fig.Insert(caret, composition) : field.fig;
		if (focused && !IsMobilePlatform() && clip.HasValue)
		{
			SetClipRect(clip.GetValueOrDefault());
		}
		if (shown.Length > 0)
		{
			int caretEnd = caret + composition.Length;
			float caretX = ui.A(shown.Substring(0, caretEnd), fontSize);
			float scroll = 0f;
			Rectangle savedClip = default(Rectangle);
			bool clipped = false;
			if (clip.HasValue)
			{
				Rectangle area = clip.GetValueOrDefault();
				int margin = Math.Max(0, (int)(x - area.X));
				int visibleWidth = Math.Max(0, area.Width - margin * 2);
				// Scrolls left just enough to keep the caret plus 2 pixels visible. For example,
				// with caretX 250 and visibleWidth 200, scroll is 52. It is stored in field.fim so
				// the hit tests below can subtract it.
				scroll = Math.Max(0f, caretX + ui.A(2f) - visibleWidth);
				field.fim = scroll;
				savedClip = ui.d(new Rectangle((int)x, area.Y, visibleWidth, area.Height));
				clipped = true;
			}
			// A selection is drawn only when nothing is being composed, and it is measured on
			// field.fig without the composition text.
			if (focused && !IsMobilePlatform() && field.a() && composition.Length == 0)
			{
				(int selectionStart, int selectionEnd) = field.A;
				float startX = x - scroll + ui.A(field.fig.Substring(0, selectionStart), fontSize);
				float endX = x - scroll + ui.A(field.fig.Substring(0, selectionEnd), fontSize);
				float lineHeight = fontSize * ui.FontScale() * 1.25f;
				ui.A(new Rectangle((int)startX, (int)y, (int)MathF.Max(2f, endX - startX), (int)lineHeight), new Color(70, 120, 200, 120), ui.A(2f));
			}
			ui.A(shown, new Vector2(x - scroll, y), fontSize, Color.White);
			if (caretVisible)
			{
				// The caret bar is hidden while a selection exists, unless a composition is in
				// progress.
				if (!field.a() || composition.Length > 0)
				{
					float barX = x - scroll + caretX - ui.A(1f);
					ui.A("|", new Vector2(barX, y), fontSize, Color.White);
				}
			}
			if (composition.Length > 0)
			{
				float underlineX = x - scroll + ui.A(shown.Substring(0, caret), fontSize);
				float underlineWidth = ui.A(composition, fontSize);
				float underlineY = y + fontSize * ui.FontScale() * 1.15f;
				ui.A(new Rectangle((int)underlineX, (int)underlineY, (int)MathF.Max(2f, underlineWidth), Math.Max(1, ui.A(2f))), Color.White);
			}
			if (clipped)
			{
				ui.E(savedClip);
			}
		}
		else
		{
			// Empty text resets the stored scroll, so hit testing starts again from x.
			field.fim = 0f;
			string text = focused ? (caretVisible ? "|" : "") : placeholder;
			Color color = focused ? Color.White : (placeholderColor ?? new Color(130, 142, 156));
			ui.A(text, new Vector2(x, y), fontSize, color);
		}
		if (!IsMobilePlatform() & focused && clip.HasValue)
		{
			Rectangle hitArea = clip.GetValueOrDefault();
			if (global::b.UiRenderer.A(hitArea, clickPosition))
			{
				if (pointerDown || clickPending)
				{
					if (ProductCount() == 0)
					{
						// Turns a drag that started inside the clip into a selection: the click
						// point becomes the anchor in fii and the current pointer becomes the
						// caret in fih. The click is cleared only when the two differ, so a plain
						// click is left for other handlers.
						int anchor = ui.A(field.fig, x - field.fim, clickPosition.X, fontSize);
						int current = ui.A(field.fig, x - field.fim, pointerPosition.X, fontSize);
						if (anchor != current)
						{
							field.fii = anchor;
							field.fih = current;
							if (clickPending)
							{
								clickPending = false;
							}
						}
					}
				}
			}
		}
	}

	private void SetClipRect(Rectangle rect)
	{
		// Skips ClipManager.A when the rectangle has not changed since the last call.
		if (rect == clipBounds)
		{
			return;
		}
		clipBounds = rect;
		global::b.ClipManager.A(rect.X, rect.Y, rect.Width, rect.Height);
	}

	private void SetCaretAtPoint(global::b.TextInputBox field, float x, float pointerX, float fontSize)
	{
		// Converts the pointer X into a character index, using the same scroll offset fim that the
		// painter stored.
		int index = ui.A(field.fig, x - field.fim, pointerX, fontSize);
		if (IsMobilePlatform())
		{
			ActivePanel?.A(index);
			return;
		}
		MoveCaret(field, index);
	}

	private void MoveCaret(global::b.TextInputBox field, int index)
	{
		KeyboardState keyboard = Keyboard.GetState();
		bool shift = keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift);
		long now = Environment.TickCount64;
		// A second click on the same field within 400 ms, within one character of the last click
		// and without Shift, uses the one-argument field.A. Other clicks pass the Shift state to
		// the two-argument form.
		if (!shift && ReferenceEquals(lastField, field) && now - lastClickTime < 400L && Math.Abs(index - lastCaretIndex) <= 1)
		{
			field.A(index);
		}
		else
		{
			field.A(index, shift);
		}
		// Saves the time, field and index for the next click's comparison.
		lastClickTime = now;
		lastField = field;
		lastCaretIndex = index;
	}

	/// <summary>
	/// Multi-line version of DrawEditableText. Positions come from the bounds-based ui.A overloads,
	/// which return a point for a character index, instead of a single x offset, and there is no
	/// horizontal scroll.
	/// </summary>
	private void DrawFieldContents(global::b.TextInputBox field, bool focused, Rectangle bounds, float fontSize, string placeholder, Color? placeholderColor = null)
	{
		if (focused && IsEnabled())
		{
			SetPendingBox(bounds.X, bounds.Y, bounds.Width, bounds.Height, fontSize * ui.FontScale(), true);
			return;
		}
		bool caretVisible = focused && Environment.TickCount64 / 500L % 2L == 0L;
		string composition = focused && !IsMobilePlatform() ? ProductLabel() : "";
		int caret = IsMobilePlatform() ? Math.Clamp(ActivePanel?.A() ?? field.fig.Length, 0, field.fig.Length) : Math.Clamp(field.fih, 0, field.fig.Length);
		string shown = composition.Length > 0 ? field.fig.Insert(caret, composition) : field.fig;
		if (focused && !IsMobilePlatform())
		{
			SetClipRect(bounds);
		}
		if (shown.Length == 0)
		{
			if (!focused)
			{
				ui.a(placeholder, bounds, fontSize, placeholderColor ?? new Color(130, 142, 156));
				return;
			}
			if (caretVisible)
			{
				ui.A("|", new Vector2(bounds.X, bounds.Y), fontSize, Color.White);
			}
			return;
		}
		if (focused && !IsMobilePlatform() && field.a() && composition.Length == 0)
		{
			(int selectionStart, int selectionEnd) = field.A;
			Vector2 startPoint = ui.A(field.fig, bounds, fontSize, selectionStart);
			Vector2 endPoint = ui.A(field.fig, bounds, fontSize, selectionEnd);
			float lineHeight = fontSize * ui.FontScale() * 1.3f;
			Color highlight = new Color(70, 120, 200, 120);
			// Ends less than half a line apart count as one line. Otherwise the selection is drawn
			// in pieces: from the start to the right edge, full-width middle lines, and from the
			// left edge to the end.
			if (endPoint.Y - startPoint.Y < lineHeight * 0.5f)
			{
				ui.A(new Rectangle((int)startPoint.X, (int)startPoint.Y, (int)MathF.Max(2f, endPoint.X - startPoint.X), (int)lineHeight), highlight, ui.A(2f));
			}
			else
			{
				ui.A(new Rectangle((int)startPoint.X, (int)startPoint.Y, (int)MathF.Max(2f, bounds.Right - startPoint.X), (int)lineHeight), highlight, ui.A(2f));
				for (float lineY = startPoint.Y + lineHeight; lineY < endPoint.Y - lineHeight * 0.5f; lineY += lineHeight)
				{
					ui.A(new Rectangle(bounds.X, (int)lineY, bounds.Width, (int)lineHeight), highlight, ui.A(2f));
				}
				ui.A(new Rectangle(bounds.X, (int)endPoint.Y, (int)MathF.Max(2f, endPoint.X - bounds.X), (int)lineHeight), highlight, ui.A(2f));
			}
		}
		ui.a(shown, bounds, fontSize, Color.White);
		if (caretVisible)
		{
			if (!field.a() || composition.Length > 0)
			{
				Vector2 caretPoint = ui.A(shown, bounds, fontSize, caret + composition.Length);
				ui.A("|", new Vector2(caretPoint.X - ui.A(1f), caretPoint.Y), fontSize, Color.White);
			}
		}
		if (composition.Length > 0)
		{
			Vector2 underlineStart = ui.A(shown, bounds, fontSize, caret);
			Vector2 underlineEnd = ui.A(shown, bounds, fontSize, caret + composition.Length);
			float lineHeight = fontSize * ui.FontScale() * 1.3f;
			// The composition underline is drawn only when the composition stays on one line and
			// has positive width.
			if (MathF.Abs(underlineEnd.Y - underlineStart.Y) < lineHeight * 0.5f && underlineEnd.X > underlineStart.X)
			{
				ui.A(new Rectangle((int)underlineStart.X, (int)(underlineStart.Y + lineHeight * 0.88f), (int)(underlineEnd.X - underlineStart.X), Math.Max(1, ui.A(2f))), Color.White);
			}
		}
		// Same drag-to-select handling as DrawEditableText, but it hit-tests with both X and Y
		// against the bounds.
		if (!IsMobilePlatform() & focused && global::b.UiRenderer.A(bounds, clickPosition))
		{
			if (pointerDown || clickPending)
			{
				if (ProductCount() == 0)
				{
					int anchor = ui.A(field.fig, bounds, fontSize, clickPosition.X, clickPosition.Y);
					int current = ui.A(field.fig, bounds, fontSize, pointerPosition.X, pointerPosition.Y);
					if (anchor != current)
					{
						field.fii = anchor;
						field.fih = current;
						if (clickPending)
						{
							clickPending = false;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Mobile sends the index to ActivePanel, while desktop goes through MoveCaret for the
	/// double-click and Shift handling.
	/// </summary>
	private void SetCaretAtRect(global::b.TextInputBox field, Rectangle bounds, float pointerX, float pointerY, float fontSize)
	{
		int index = ui.A(field.fig, bounds, fontSize, pointerX, pointerY);
		if (IsMobilePlatform())
		{
			ActivePanel?.A(index);
			return;
		}
		MoveCaret(field, index);
	}

	/// <summary>
	/// Starts the trade dialog with no buyer selected and the list scrolled to the top. The amount
	/// is only used for the message text.
	/// </summary>
	private void BeginTrade(long amount)
	{
		tradeAmount = amount;
		selectedTraderId = 0;
		traderScrollOffset = 0f;
		tradeActive = true;
	}

	private void CloseTrade()
	{
		tradeActive = false;
		selectedTraderId = 0;
	}

	/// <summary>
	/// Rebuilt on every call from ObjectsById. It keeps actors with a positive fdh, fdj unset, and
	/// an fdi that is neither empty nor "?". The list is then sorted with CompareByFontName.
	/// </summary>
	private List<global::b.ActorView> GetNearbyTraders()
	{
		List<global::b.ActorView> traders = new List<global::b.ActorView>();
		foreach (global::b.ActorView actor in ObjectsById.Values)
		{
			if (actor.fdh > 0 && !actor.fdj && actor.fdi.Length > 0 && actor.fdi != "?")
			{
				traders.Add(actor);
			}
		}
		traders.Sort(CjkFontLoader.Instance.CompareByFontName);
		return traders;
	}

	private void SubmitTrade()
	{
		// The selected actor is looked up again, so a buyer who is no longer in ObjectsById gives
		// the notice instead of a send.
		if (selectedTraderId == 0 || !ObjectsById.TryGetValue(selectedTraderId, out global::b.ActorView trader))
		{
			ShowNotice(Localize("구매자를 선택해 주세요."), null);
			return;
		}
		// Sends the chosen actor's fdi through Listener.K, then closes the dialog.
		Listener?.K(trader.fdi);
		CloseTrade();
	}

	private void DrawTradeWindow(Viewport viewport)
	{
		List<global::b.ActorView> traders = GetNearbyTraders();
		int panelWidth = Math.Min(ui.A(320f), viewport.Width - ui.A(16f));
		int panelHeight = Math.Min(ui.A(400f), viewport.Height - ui.A(24f));
		// tradeScroll holds the dialog's drag offset. It is clamped to the viewport before use and
		// then updated by reference from the title-bar strip.
		tradeScroll = ClampDialogPosition(tradeScroll, panelWidth, panelHeight, viewport, 12);
		Rectangle panel = new Rectangle((viewport.Width - panelWidth) / 2 + (int)tradeScroll.X, (viewport.Height - panelHeight) / 2 + (int)tradeScroll.Y, panelWidth, panelHeight);
		ui.A(viewport, (byte)110);
		ui.f(panel);
		ui.A(67, new Rectangle(panel.X, panel.Y, panelWidth, ui.A(34f)), ref tradeScroll);
		ui.A(Localize("리치빌 매매"), new Rectangle(panel.X, panel.Y + ui.A(10f), panelWidth, ui.A(26f)), 17f, global::b.UiRenderer.TextLight);
		int innerX = panel.X + ui.A(16f);
		int innerWidth = panelWidth - ui.A(32f);
		int top = panel.Y + ui.A(42f);
		ui.a(LocalizeFormat("리치빌을 넘길 사람을 고르세요. 같은 곳에 있는 사람만 보여요.\n양도세 {0:N0} BN 은 받는 분이 내요.", new object[] { tradeAmount }), new Rectangle(innerX, top, innerWidth, ui.A(40f)), 11.5f, new Color(170, 182, 198));
		top += ui.A(46f);
		int buttonHeight = ui.A(38f);
		int buttonY = panel.Bottom - buttonHeight - ui.A(12f);
		Rectangle listArea = new Rectangle(innerX, top, innerWidth, buttonY - ui.A(10f) - top);
		ui.A(listArea, global::b.UiRenderer.B(150), ui.A(6f));
		int rowHeight = ui.A(34f);
		int rowGap = ui.A(3f);
		int contentHeight = traders.Count * (rowHeight + rowGap);
		// The list can scroll until its last row plus one gap reaches the bottom. It cannot scroll
		// when all rows fit.
		float maxScroll = Math.Max(0, contentHeight - listArea.Height + rowGap);
		if (panelStyle != 0 && global::b.UiRenderer.A(listArea, pointerPosition))
		{
			// Scrolls only while the pointer is over the list. A panelStyle of 120 moves the list
			// by one row height.
			traderScrollOffset -= panelStyle * rowHeight / 120f;
		}
		traderScrollOffset = MathHelper.Clamp(traderScrollOffset, 0f, maxScroll);
		if (traders.Count == 0)
		{
			ui.A(Localize("주변에 다른 사람이 없어요"), listArea, 12f, new Color(150, 162, 178));
		}
		else
		{
			Rectangle savedClip = ui.d(listArea);
			int rowY = listArea.Y + rowGap - (int)traderScrollOffset;
			foreach (global::b.ActorView trader in traders)
			{
				Rectangle row = new Rectangle(listArea.X + rowGap, rowY, listArea.Width - rowGap * 2, rowHeight);
				// Rows fully outside the list area are skipped but still advance rowY.
				if (row.Bottom >= listArea.Y && row.Y <= listArea.Bottom)
				{
					bool selected = trader.fdh == selectedTraderId;
					ui.A(row, selected ? global::b.UiRenderer.C(140) : global::b.UiRenderer.B(90), ui.A(5f));
					ui.A(trader.fdi, new Vector2(row.X + ui.A(10f), row.Y + (rowHeight - ui.A(15f)) / 2), 13f, Color.White);
					// A hit must be inside both the row and the list, so the clipped-off part of a
					// partly visible row cannot be clicked.
					if (clickPending && !ui.IsDragging && global::b.UiRenderer.A(row, pointerPosition) && global::b.UiRenderer.A(listArea, pointerPosition))
					{
						clickPending = false;
						selectedTraderId = trader.fdh;
					}
				}
				rowY += rowHeight + rowGap;
			}
			ui.E(savedClip);
		}
		int buttonWidth = (innerWidth - ui.A(10f)) / 2;
		if (ui.b(new Rectangle(innerX, buttonY, buttonWidth, buttonHeight), Localize("취소"), 15f))
		{
			CloseTrade();
		}
		if (ui.b(new Rectangle(innerX + buttonWidth + ui.A(10f), buttonY, buttonWidth, buttonHeight), Localize("넘기기"), 15f))
		{
			SubmitTrade();
		}
	}

	private static bool IsUiBlocked()
	{
		// Returns false when CanStart is null.
		return CanStart?.Invoke() ?? false;
	}

	private bool IsNearScreenEdge(Vector2 position)
	{
		// Any position inside a top band EffectVolume pixels tall counts first, when that band is
		// positive.
		if (EffectVolume > 0f && position.Y >= 0f && position.Y < EffectVolume)
		{
			return true;
		}
		// FrameDelta is used as the width of the left, right and bottom edge bands. For example,
		// on a 1280-wide back buffer with 8 as the band, x = 1275 counts and x = 640 does not.
		float edge = FrameDelta;
		if (edge <= 0f || position.X < 0f || position.Y < 0f)
		{
			return false;
		}
		PresentationParameters presentation = GraphicsDevice.PresentationParameters;
		if (position.X >= presentation.BackBufferWidth || position.Y >= presentation.BackBufferHeight)
		{
			return false;
		}
		return position.X < edge || position.X >= presentation.BackBufferWidth - edge || position.Y >= presentation.BackBufferHeight - edge;
	}

	private bool UpdateHoverState(Vector2 position, bool pressed)
	{
		// Latches on the frame a press begins. It is set when that press starts near an edge or
		// IsUiBlocked() is true, stays set while the press is held, and clears on release.
		if (!pressed)
		{
			uiHovered = false;
		}
		else if (!wasPressed)
		{
			if (IsNearScreenEdge(position) || IsUiBlocked())
			{
				uiHovered = true;
			}
		}
		wasPressed = pressed;
		return uiHovered;
	}

	private void DrawBackdrop(Viewport viewport)
	{
		// The backdrop covers only the top band, EffectVolume pixels tall, and nothing is drawn
		// when that height is zero or less or no pixel texture exists.
		int height = (int)EffectVolume;
		if (height <= 0 || pixelTexture == null)
		{
			return;
		}
		// The bottom line is half of AmbientVolume when that is above 1, rounded, and at least 1.
		// For example, 3 gives 1.5, which rounds to 2.
		int lineThickness = Math.Max(1, (int)MathF.Round(AmbientVolume > 1f ? AmbientVolume * 0.5f : 1f));
		(Texture2D source, Rectangle sourceBounds) = ui.A;
		Rectangle visible = Rectangle.Intersect(new Rectangle(0, 0, viewport.Width, height), sourceBounds);
		bool hasSource = source != null && !source.IsDisposed && visible.Width > 0 && visible.Height > 0;
		spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp);
		if (hasSource)
		{
			// Maps the visible part of the band back into source texture pixels, so a source whose
			// bounds are scaled still crops correctly.
			float scaleX = (float)source.Width / (float)sourceBounds.Width;
			float scaleY = (float)source.Height / (float)sourceBounds.Height;
			Rectangle sourceRect = new Rectangle((int)((visible.X - sourceBounds.X) * scaleX), (int)((visible.Y - sourceBounds.Y) * scaleY), Math.Max(1, (int)(visible.Width * scaleX)), Math.Max(1, (int)(visible.Height * scaleY)));
			spriteBatch.Draw(source, visible, sourceRect, Color.White * 0.85f);
		}
		// The dark overlay is more opaque when there is no source image to draw under it.
		spriteBatch.Draw(pixelTexture, new Rectangle(0, 0, viewport.Width, height), new Color(14, 20, 30) * (hasSource ? 0.34f : 0.42f));
		spriteBatch.Draw(pixelTexture, new Rectangle(0, height - lineThickness, viewport.Width, lineThickness), Color.White * 0.14f);
		DrawWindowControls(viewport.Width);
		// This method begins and ends its own sprite batch, so it must not be called while another
		// Begin is open.
		spriteBatch.End();
	}

	private void ResetParticles()
	{
		activeCount = 0;
		particles = null;
	}

	private void DrawAmbientEffects()
	{
		int width = screenWidth;
		int height = screenHeight;
		float time = ElapsedSeconds();
		// effectStrength is read as a percentage clamped to 0 to 100, and it scales every alpha
		// below.
		float strength = Math.Clamp(effectStrength, 0, 100) / 100f;
		// pulse moves between 0.45 and 1 about 2.2 radians per second, and sets the overlay and
		// beam brightness.
		float pulse = 0.45f + 0.55f * (float)Math.Abs(Math.Sin(time * 2.2f));
		DrawRectangle(0f, 0f, width, height, MakeColor(10, 5, 25, (int)((35f + 30f * pulse) * strength)));
		byte[][] beamColors = new byte[][]
		{
			new byte[] { 255, 40, 120 },
			new byte[] { 40, 200, 255 },
			new byte[] { 120, 255, 80 },
			new byte[] { 255, 180, 40 },
			new byte[] { 180, 80, 255 }
		};
		for (int beam = 0; beam < 5; beam++)
		{
			// Beams start at 15%, 32.5%, 50%, 67.5% and 85% of the width, and each tip sways up to
			// a quarter of the width either way.
			float baseX = width * (0.15f + 0.175f * beam);
			float sway = (float)Math.Sin(time * (0.6f + 0.15f * beam) + beam * 1.3f);
			float tipX = baseX + sway * width * 0.25f;
			float tipY = height * (0.72f + 0.16f * (float)Math.Sin(time * 0.4f + beam));
			byte[] rgb = beamColors[beam % beamColors.Length];
			int alpha = (int)((45f + 60f * pulse) * strength);
			// Layers go from thickest and faintest to thinnest and brightest. At full strength
			// with pulse 1, alpha 105 gives widths 40, 24 and 8 with alphas 35, 52 and 105.
			for (int layer = 2; layer >= 0; layer--)
			{
				float thickness = 8f + layer * 16f;
				DrawLine(baseX, -20f, tipX, tipY, MakeColor(rgb[0], rgb[1], rgb[2], alpha / (layer + 1)), thickness);
			}
			DrawGlow(baseX, 4f, 7f, 7f, MakeColor(rgb[0], rgb[1], rgb[2], (int)(190f * strength)));
			DrawGlow(tipX, tipY, 22f + 36f * pulse, 11f, MakeColor(rgb[0], rgb[1], rgb[2], alpha));
		}
	}

	private static (float, float, float) InterpolateSkyColor(double time)
	{
		double period = 12.5;
		int schemeCount = colorSchemes.Length;
		// Each scheme lasts 12.5 seconds. For example, time 35 gives scheme 2 of at least 3 and
		// blends toward scheme 3.
		int current = (int)(time / period) % schemeCount;
		int next = (current + 1) % schemeCount;
		// The blend happens only in the last 3.5 seconds of each period, smoothed with 3b² - 2b³.
		// For example, 10 seconds in gives 0.286, which smooths to about 0.198.
		float blend = (float)Math.Clamp((time % period - 9d) / 3.5, 0d, 1d);
		blend = blend * blend * (3f - 2f * blend);
		for (int entry = 0; entry < palette.Length; entry++)
		{
			for (int channel = 0; channel < 3; channel++)
			{
				// Writes the blended colors into the static palette as a side effect, besides
				// returning the blended palettes triple.
				palette[entry][channel] = (byte)(colorSchemes[current][entry][channel] + (colorSchemes[next][entry][channel] - colorSchemes[current][entry][channel]) * blend);
			}
		}
		float[] from = palettes[current];
		float[] to = palettes[next];
		return (from[0] + (to[0] - from[0]) * blend, from[1] + (to[1] - from[1]) * blend, from[2] + (to[2] - from[2]) * blend);
	}

	private void ResetSparkles()
	{
		// Clears the same activeCount and particles fields as ResetParticles.
		activeCount = 0;
		particles = null;
	}

	private void CreateTextures()
	{
		// Both textures are built once and reused while the fields are non-null.
		if (glowTexture4 == null)
		{
			int size = 64;
			float center = (size - 1) / 2f;
			Color[] glowPixels = new Color[size * size];
			for (int row = 0; row < size; row++)
			{
				for (int column = 0; column < size; column++)
				{
					// Distance is normalized to a radius of 31 pixels. Intensity falls as (1 -
					// d²)² and is zero at or beyond the radius.
					float distance = MathF.Sqrt((column - center) * (column - center) + (row - center) * (row - center)) / 31f;
					float intensity = distance >= 1f ? 0f : (1f - distance * distance) * (1f - distance * distance);
					glowPixels[row * size + column] = Color.White * intensity;
				}
			}
			glowTexture4 = new Texture2D(GraphicsDevice, size, size);
			glowTexture4.SetData(glowPixels);
		}
		if (gradientTexture == null)
		{
			// Holds 256 × 128 pixels, stored row by row.
			Color[] gradientPixels = new Color[32768];
			float halfHeight = 63.5f;
			for (int column = 0; column < 256; column++)
			{
				float progress = column / 255f;
				// Along the 256 columns the vertical spread widens from 5% to all of the half
				// height, while fade drops to zero at the last column.
				float spread = (0.05f + 0.95f * progress) * halfHeight;
				float fade = MathF.Pow(1f - progress, 1.25f) * (0.3f + 0.7f * (1f - progress));
				for (int row = 0; row < 128; row++)
				{
					float distance = MathF.Abs(row - halfHeight) / spread;
					float intensity = distance >= 1f ? 0f : (1f - distance * distance) * (1f - distance * distance);
					gradientPixels[row * 256 + column] = Color.White * (intensity * fade);
				}
			}
			gradientTexture = new Texture2D(GraphicsDevice, 256, 128);
			gradientTexture.SetData(gradientPixels);
		}
	}

	private static Color MakeFadedColor(int red, int green, int blue, float alpha)
	{
		// Multiplies RGB by alpha and sets the alpha channel to 0. With XNA's premultiplied
		// AlphaBlend this adds the color onto what is behind. For example, (255, 100, 0) at alpha
		// 128 becomes (128, 50, 0, 0).
		alpha = Math.Clamp(alpha, 0f, 255f) / 255f;
		return new Color((int)(Math.Clamp(red, 0, 255) * alpha), (int)(Math.Clamp(green, 0, 255) * alpha), (int)(Math.Clamp(blue, 0, 255) * alpha), 0);
	}
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using b;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client;

public partial class MainGame : Game
{
	[DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
	private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

	/// <summary>
	/// Draws the resell panel: the selected items on one grid and the scrollable inventory on
	/// another, placed side by side when the viewport is wide enough.
	/// </summary>
	private void DrawSellPanel(Viewport viewport)
	{
		RefreshSlotCache();
		int cell = ui.A(46f);
		int gap = ui.A(5f);
		int gridWidth = 6 * cell + 5 * gap;
		int columnGap = ui.A(16f);
		// The side-by-side layout needs two grid widths plus the gap and 32 of padding. With cell
		// 46 and gap 5 a grid is 6*46 + 5*5 = 301 wide, so this needs 650 of the width left after
		// the 16 margin.
		bool sideBySide = 2 * gridWidth + columnGap + ui.A(32f) <= viewport.Width - ui.A(16f);
		int panelWidth = (sideBySide ? (2 * gridWidth + columnGap + ui.A(32f)) : Math.Min(gridWidth + ui.A(32f), viewport.Width - ui.A(16f)));
		// The stacked layout adds one row per six selections, up to five rows. 0 to 5 items give 1
		// row, 6 give 2 and 30 give 5, which matches the cap of 30 below.
		int sellRows = (sideBySide ? 5 : Math.Clamp(selectedItemIds.Count / 6 + 1, 1, 5));
		int sellHeight = sellRows * (cell + gap) - gap;
		int inventoryHeight = 5 * (cell + gap) - gap;
		// Both layouts are capped at the viewport height minus 24.
		int panelHeight = (sideBySide ? Math.Min(ui.A(40f) + Math.Max(sellHeight, inventoryHeight) + ui.A(24f) + ui.A(64f), viewport.Height - ui.A(24f)) : Math.Min(ui.A(70f) + sellHeight + ui.A(16f) + 5 * (cell + gap) + ui.A(64f), viewport.Height - ui.A(24f)));
		Vector2 offset = GetPanelPosition("resell", panelWidth, panelHeight, viewport, 12);
		Rectangle panel = new Rectangle((viewport.Width - panelWidth) / 2 + (int)offset.X, (viewport.Height - panelHeight) / 2 + (int)offset.Y, panelWidth, panelHeight);
		panelBounds = panel;
		ui.f(panel);
		TryDragPanel("resell", 59, new Rectangle(panel.X, panel.Y, panelWidth, ui.A(34f)));
		int left = panel.X + ui.A(16f);
		int contentWidth = panelWidth - ui.A(32f);
		ui.A(dop("고물상 — 되팔기"), new Rectangle(panel.X, panel.Y + ui.A(10f), panelWidth, ui.A(26f)), 17f, UiRenderer.flf);
		int top = panel.Y + ui.A(40f);
		int gridTop = top;
		int sellLeft = (sideBySide ? left : (left + (contentWidth - gridWidth) / 2));
		int removeIndex = -1;
		// A click only records the index here and the removal happens after the loop, so indices
		// stay aligned with the slots drawn this frame.
		for (int i = 0; i < sellRows * 6; i++)
		{
			Rectangle slot = new Rectangle(sellLeft + i % 6 * (cell + gap), top + i / 6 * (cell + gap), cell, cell);
			ui.A(slot, new Color(0, 0, 0, 210));
			ui.a(slot, UiRenderer.a(120), ui.A(1f));
			if (i < selectedItemIds.Count)
			{
				Item item = FindItem3(selectedItemIds[i]);
				if (item != null)
				{
					DrawStackItem(slot, item);
					if (item.a > 1)
					{
						ui.A((string)$"{item.a}", new Vector2(slot.Right - ui.A(14f), slot.Bottom - ui.A(15f)), 10f, Color.White);
					}
				}
				if (clickPending && !ui.A() && UiRenderer.A(slot, pointerPosition))
				{
					clickPending = false;
					removeIndex = i;
				}
			}
		}
		if (removeIndex >= 0 && removeIndex < selectedItemIds.Count)
		{
			selectedItemIds.RemoveAt(removeIndex);
			EndSelling();
		}
		// Order of precedence: the equipped-item warning, then the empty selection, then the
		// amount once lastSoldId is zero or more, and otherwise the waiting text.
		string status = (hasEquippedSellItems ? dop("기능복이 있어요! 팔면 기능도 사라져요") : ((selectedItemIds.Count == 0) ? dop("팔 물건을 올려보세요") : ((lastSoldId >= 0) ? A("받을 금액: {0:N0} BN", new object[] { lastSoldId }) : dop("금액 계산 중…"))));
		int statusY = (sideBySide ? (gridTop + Math.Max(sellHeight, inventoryHeight) + ui.A(6f)) : (top + sellHeight + ui.A(6f)));
		ui.A(status, new Rectangle(panel.X, statusY, panelWidth, ui.A(16f)), 10f, hasEquippedSellItems ? new Color(255, 110, 100) : ((lastSoldId >= 0 && selectedItemIds.Count > 0) ? new Color(255, 214, 90) : new Color(170, 182, 198)));
		top = (sideBySide ? gridTop : (statusY + ui.A(18f)));
		int inventoryLeft = (sideBySide ? (left + gridWidth + columnGap) : (left + (contentWidth - gridWidth) / 2));
		int firstRow = DrawItemScrollbar(new Rectangle(inventoryLeft, top, gridWidth, 5 * (cell + gap)), 6, cell + gap, 5);
		for (int j = firstRow * 6; j < (firstRow + 5) * 6 && j < VisibleSlotCount(); j++)
		{
			Rectangle slot = new Rectangle(inventoryLeft + j % 6 * (cell + gap), top + (j / 6 - firstRow) * (cell + gap), cell, cell);
			ui.A(slot, UiRenderer.B(150), ui.A(6f));
			Item item = inventorySlots[j];
			if (item == null)
			{
				continue;
			}
			// Locked items are never marked as picked, even if their id is already in
			// selectedItemIds, and cannot be clicked.
			bool locked = item.exm == "worn" || IsItemListed(item.A) || IsMaterialQueued(item.A) || item.exw;
			bool picked = !locked && selectedItemIds.Contains(item.A);
			DrawStackItem(slot, item);
			if (locked)
			{
				ui.A(slot, new Color(0, 0, 0, 150));
			}
			if (picked)
			{
				ui.A(slot, new Color(0, 0, 0, 130));
				int markSize = (int)((float)slot.Width * 0.52f);
				ui.B(new Rectangle(slot.X + (slot.Width - markSize) / 2, slot.Y + (slot.Height - markSize) / 2, markSize, markSize));
			}
			if (item.a > 1)
			{
				ui.A((string)$"{item.a}", new Vector2(slot.Right - ui.A(14f), slot.Bottom - ui.A(15f)), 10f, Color.White);
			}
			if (!locked && !picked && clickPending && !ui.A() && UiRenderer.A(slot, pointerPosition))
			{
				clickPending = false;
				// 30 fills the 5 rows of 6 in the sell grid.
				if (selectedItemIds.Count < 30)
				{
					selectedItemIds.Add(item.A);
					EndSelling();
				}
			}
		}
		int buttonHeight = ui.A(38f);
		int buttonWidth = (contentWidth - ui.A(10f)) / 2;
		int y = panel.Bottom - buttonHeight - ui.A(12f);
		if (ui.b(new Rectangle(left, y, buttonWidth, buttonHeight), dop("닫기"), 15f))
		{
			isSelling = false;
			selectedItemIds.Clear();
			hasEquippedSellItems = false;
		}
		// ui.b runs first so the button is always drawn; ConfirmSell is reached only with a click
		// and a non-empty selection.
		if (ui.b(new Rectangle(left + buttonWidth + ui.A(10f), y, buttonWidth, buttonHeight), hasEquippedSellItems ? dop("그래도 팔기") : dop("팔기"), 15f) && selectedItemIds.Count > 0 && ConfirmSell())
		{
			// Passes the list itself, not a copy.
			Listener?.a((IReadOnlyList<long>)selectedItemIds);
		}
	}

	// 선택된 품목 항목 객체.
	private PackageInfo FindSelectedListing()
	{
		// 0 means nothing is selected; the first listing whose Size matches wins.
		if (selectedListingId == 0L)
		{
			return null;
		}
		foreach (PackageInfo listing in shopListings)
		{
			if (listing.Size == selectedListingId)
			{
				return listing;
			}
		}
		return null;
	}

	/// <summary>
	/// Moves from GroupGSecondary back to GroupAPrimary, closes the add dialog and ends any field
	/// edit, releasing the camera only if it was frozen.
	/// </summary>
	private void CancelEdit()
	{
		if (screen == ScreenState.GroupGSecondary)
		{
			screen = ScreenState.GroupAPrimary;
		}
		isAddDialogOpen = false;
		if (activeFieldIndex != 0)
		{
			activeFieldIndex = 0;
			if (cameraFrozen)
			{
				cameraFrozen = false;
				ActivePanel?.b();
			}
		}
	}

	/// <summary>
	/// A current value of zero or less starts with empty input, so the user types from blank.
	/// </summary>
	private void BeginEdit(int step, long currentValue)
	{
		ResetInteractionState();
		if (isPendingClose)
		{
			ClearInput();
		}
		activeFieldIndex = step;
		cameraFrozen = true;
		amountInput = ((currentValue > 0) ? currentValue.ToString() : "");
		ActivePanel?.b();
	}

	private void DrawShopAdmin(Viewport viewport)
	{
		// An edit left open without a frozen camera is dropped.
		if (activeFieldIndex != 0 && !cameraFrozen)
		{
			activeFieldIndex = 0;
		}
		// The selected listing can disappear from shopListings, so the id is cleared and the
		// detail area shows its prompt.
		if (selectedListingId != 0L && FindSelectedListing() == null)
		{
			selectedListingId = 0L;
		}
		int padding = ui.A(14f);
		int spacing = ui.A(8f);
		int panelWidth = Math.Min(ui.A(380f), viewport.Width - ui.A(16f));
		int rowHeight = ui.A(40f);
		int count = shopListings.Count;
		int headerHeight = ui.A(40f);
		int detailHeight = ui.A(104f);
		int buttonHeight = ui.A(40f);
		// The list always reserves 3 to 6 rows. With no listings it still takes 3 rows, and with
		// 10 listings it shows 6 and scrolls.
		int listHeight = Math.Clamp(count, 3, 6) * rowHeight;
		int panelHeight = headerHeight + listHeight + spacing + detailHeight + spacing + buttonHeight + ui.A(12f);
		// Only the list gives up height when the panel does not fit; the header, detail area and
		// buttons keep their size.
		if (panelHeight > viewport.Height - ui.A(24f))
		{
			panelHeight = viewport.Height - ui.A(24f);
			listHeight = panelHeight - (headerHeight + spacing + detailHeight + spacing + buttonHeight + ui.A(12f));
		}
		Vector2 offset = GetPanelPosition("shopAdmin", panelWidth, panelHeight, viewport, 12);
		Rectangle panel = new Rectangle((viewport.Width - panelWidth) / 2 + (int)offset.X, (viewport.Height - panelHeight) / 2 + (int)offset.Y, panelWidth, panelHeight);
		int left = panel.X + padding;
		int contentWidth = panelWidth - padding * 2;
		bool portrait = viewport.Height >= viewport.Width;
		// The numpad appears only on mobile while a field is being edited; otherwise the rectangle
		// is empty.
		Rectangle numpad = ((IsMobilePlatform() && cameraFrozen && activeFieldIndex != 0) ? ComputeTextPanelRect(viewport, (int)GetRowHeight(portrait), (int)GetColumnWidth(portrait), (int)GetPanelHeight(portrait), true) : Rectangle.Empty);
		bool dialogOpen = isAddDialogOpen;
		if (dialogOpen)
		{
			ui.a(panel);
		}
		Rectangle detail = new Rectangle(left, panel.Y + headerHeight + listHeight + spacing, contentWidth, detailHeight);
		// The field rectangles are built before anything is drawn so the click-outside test below
		// can use them first.
		Rectangle[] fields = new Rectangle[5];
		int fieldWidth = (contentWidth - ui.A(6f) * 4) / 5;
		int fieldY = detail.Y + ui.A(28f) + ui.A(16f);
		for (int k = 0; k < 5; k++)
		{
			fields[k] = new Rectangle(detail.X + k * (fieldWidth + ui.A(6f)), fieldY, fieldWidth, ui.A(28f));
		}
		int field = activeFieldIndex;
		// This handles listing fields 1 to 5 only; dialog fields 11 to 13 are handled inside the
		// dialog.
		if (field >= 1 && field <= 5 && clickPending && !UiRenderer.A(fields[activeFieldIndex - 1], pointerPosition) && !UiRenderer.A(numpad, pointerPosition))
		{
			eY();
			clickPending = false;
		}
		ui.f(panel);
		TryDragPanel("shopAdmin", 66, new Rectangle(panel.X, panel.Y, panelWidth, headerHeight));
		ui.A(A("상점 관리 — {0}", new object[] { shopName }), new Rectangle(panel.X, panel.Y + ui.A(10f), panelWidth, ui.A(26f)), 16f, UiRenderer.flf);
		Rectangle list = new Rectangle(left, panel.Y + headerHeight, contentWidth, listHeight);
		// Kept at 1 or more so the scroll range is never computed from zero content.
		int contentHeight = Math.Max(1, count * rowHeight);
		// Scroll input is taken only while the dialog is closed.
		if (!dialogOpen)
		{
			ui.A(66000, list, (float)contentHeight, ref dir);
		}
		Rectangle clip = ui.d(list);
		bool listHovered = !dialogOpen && UiRenderer.A(list, pointerPosition);
		for (int i = 0; i < count; i++)
		{
			PackageInfo listing = shopListings[i];
			Rectangle row = new Rectangle(list.X, list.Y + i * rowHeight - (int)dir, contentWidth, rowHeight - ui.A(3f));
			// Rows lying wholly outside the list are skipped.
			if (row.Bottom >= list.Y && row.Y <= list.Bottom)
			{
				bool selected = listing.Size == selectedListingId;
				bool hovered = listHovered && UiRenderer.A(row, pointerPosition);
				ui.A(row, selected ? UiRenderer.C(150) : (hovered ? UiRenderer.a(110) : UiRenderer.a(64)), ui.A(6f));
				ui.A(new Rectangle(row.X + ui.A(1f), row.Y + ui.A(1f), row.Width - ui.A(2f), row.Height - ui.A(2f)), UiRenderer.b(selected | hovered), UiRenderer.C(selected | hovered), ui.A(5f), (byte)((selected | hovered) ? 12 : 4));
				Rectangle icon = new Rectangle(row.X + ui.A(4f), row.Y + ui.A(2f), row.Height - ui.A(4f), row.Height - ui.A(4f));
				DrawItemIcon(icon, listing.Path, listing.Revision, listing.Build != 0, listing.Length <= 0L);
				ui.A(listing.Name, new Vector2(icon.Right + ui.A(8f), row.Y + ui.A(6f)), 12f, Color.White);
				ui.A((string)$"def {listing.Major}", new Vector2(icon.Right + ui.A(8f), row.Y + ui.A(22f)), 9f, new Color(150, 162, 178));
				ui.A((string)$"{listing.Offset:N0} BN", new Vector2(row.Right - ui.A(150f), row.Y + ui.A(6f)), 11f, new Color(255, 214, 90));
				ui.A(A("P {0:N0}   재고 {1:N0}   #{2}", new object[] { listing.Crc, listing.Length, listing.Flags }), new Vector2(row.Right - ui.A(150f), row.Y + ui.A(22f)), 9f, new Color(170, 182, 198));
				if (hovered && clickPending && !ui.A())
				{
					selectedListingId = listing.Size;
					clickPending = false;
				}
			}
		}
		if (count == 0)
		{
			ui.A(dop("판매 품목 없음 — [품목 추가]로 시작"), list, 12f, new Color(150, 162, 178));
		}
		ui.E(clip);
		float maxScroll = MathF.Max(0f, contentHeight - list.Height);
		if (maxScroll > 0.5f)
		{
			int barWidth = ui.A(3f);
			Rectangle track = new Rectangle(list.Right - ui.A(5f), list.Y + ui.A(6f), barWidth, list.Height - ui.A(12f));
			ui.A(track, UiRenderer.A(255, 255, 255, 26), barWidth);
			// Example: a list of 240 with content of 400 gives maxScroll 160 and a track of 228.
			// The thumb is 228*240/400 = 136.8, cut to 136, and at dir 80 it sits (228-136)*0.5 =
			// 46 below the top of the track.
			int thumbHeight = Math.Max(ui.A(20f), (int)((float)track.Height * (list.Height / MathF.Max(contentHeight, list.Height))));
			int thumbY = track.Y + (int)((float)(track.Height - thumbHeight) * (dir / maxScroll));
			ui.A(new Rectangle(track.X, thumbY, track.Width, thumbHeight), UiRenderer.C(118), barWidth);
		}
		ui.A(detail, UiRenderer.a(62), ui.A(8f));
		ui.A(new Rectangle(detail.X + ui.A(1f), detail.Y + ui.A(1f), detail.Width - ui.A(2f), detail.Height - ui.A(2f)), UiRenderer.A(13, 18, 32, 150), UiRenderer.A(7, 10, 20, 142), ui.A(7f), (byte)4);
		PackageInfo current = FindSelectedListing();
		if (current == null)
		{
			ui.A(dop("품목을 선택하세요"), detail, 12f, new Color(145, 158, 174));
		}
		else
		{
			ui.A(current.Name, new Vector2(detail.X + ui.A(10f), detail.Y + ui.A(8f)), 13f, Color.White);
			Rectangle deleteButton = new Rectangle(detail.Right - ui.A(66f), detail.Y + ui.A(6f), ui.A(58f), ui.A(24f));
			if (ui.b(deleteButton, dop("삭제"), 12f) && !dialogOpen && bS())
			{
				Listener.A(shopId, current.Size);
			}
			string[] labels = new string[5]
			{
				dop("가격"),
				dop("다이아"),
				dop("재고"),
				dop("순서"),
				dop("기간(일)")
			};
			long[] values = new long[5] { current.Offset, current.Crc, current.Length, current.Flags, current.Priority };
			for (int l = 1; l <= 5; l++)
			{
				Rectangle box = fields[l - 1];
				bool active = activeFieldIndex == l;
				ui.A(labels[l - 1], new Vector2(box.X + ui.A(2f), box.Y - ui.A(14f)), 10f, new Color(170, 182, 198));
				ui.A(box, active ? UiRenderer.C(165) : UiRenderer.a(90), ui.A(6f));
				ui.A(new Rectangle(box.X + ui.A(1f), box.Y + ui.A(1f), box.Width - ui.A(2f), box.Height - ui.A(2f)), UiRenderer.A(20, 44, 48, 178), UiRenderer.A(8, 18, 25, 168), ui.A(5f), (byte)28);
				string text;
				if (active)
				{
					long result;
					// Input that does not parse shows only the cursor.
					string formatted = ((long.TryParse(amountInput, out result) && amountInput.Length > 0) ? result.ToString("N0") : "");
					text = formatted + "|";
				}
				else
				{
					text = values[l - 1].ToString("N0");
				}
				ui.A(text, new Vector2(box.X + ui.A(8f), box.Y + ui.A(7f)), 12f, active ? new Color(255, 214, 90) : Color.White);
				if (!dialogOpen && !active && clickPending && UiRenderer.A(box, pointerPosition) && !ui.A())
				{
					clickPending = false;
					BeginEdit(l, values[l - 1]);
				}
			}
		}
		int buttonY = panel.Bottom - buttonHeight - ui.A(12f);
		int buttonWidth = (contentWidth - ui.A(10f)) / 2;
		// Both buttons are still drawn while the dialog is open, but their clicks are ignored.
		if (ui.b(new Rectangle(left, buttonY, buttonWidth, buttonHeight), dop("닫기"), 15f) && !dialogOpen)
		{
			CancelEdit();
		}
		if (ui.b(new Rectangle(left + buttonWidth + ui.A(10f), buttonY, buttonWidth, buttonHeight), dop("품목 추가"), 14f) && !dialogOpen)
		{
			isAddDialogOpen = true;
			newItemDefId = "";
			div = "";
			newItemStock = "1";
			// Consumed here because the dialog is drawn later in this same frame, and it would
			// read a pending click outside itself as a request to close.
			clickPending = false;
		}
		ui.c();
		if (isAddDialogOpen)
		{
			DrawAddItemDialog(viewport, panel, numpad);
		}
		if (!numpad.IsEmpty)
		{
			DrawNumpad(numpad, true);
		}
	}

	private void DrawAddItemDialog(Viewport viewport, Rectangle parent, Rectangle numpad)
	{
		ui.A(viewport, (byte)130);
		int width = Math.Min(ui.A(260f), parent.Width - ui.A(20f));
		int height = ui.A(196f);
		Rectangle dialog = new Rectangle(parent.X + (parent.Width - width) / 2, parent.Y + (parent.Height - height) / 2, width, height);
		// The dialog is lifted above the numpad, but never to less than 8 from the top.
		if (!numpad.IsEmpty && dialog.Bottom > numpad.Y)
		{
			dialog.Y = Math.Max(ui.A(8f), numpad.Y - height - ui.A(8f));
		}
		string[] labels = new string[3]
		{
			dop("아이템 def_id"),
			dop("가격 (BN)"),
			dop("재고")
		};
		Rectangle[] boxes = new Rectangle[3];
		for (int i = 0; i < 3; i++)
		{
			boxes[i] = new Rectangle(dialog.X + ui.A(112f), dialog.Y + ui.A(34f) + i * ui.A(34f), width - ui.A(126f), ui.A(28f));
		}
		// A click outside the dialog and the numpad first ends an edit in a dialog field; only
		// when no dialog field is active does it close the dialog.
		if (clickPending && !UiRenderer.A(dialog, pointerPosition) && !UiRenderer.A(numpad, pointerPosition))
		{
			if (activeFieldIndex >= 11)
			{
				eY();
			}
			else
			{
				isAddDialogOpen = false;
			}
			clickPending = false;
		}
		ui.f(dialog);
		ui.A(dop("품목 추가"), new Rectangle(dialog.X, dialog.Y + ui.A(8f), width, ui.A(20f)), 14f, UiRenderer.flf);
		string[] values = new string[3] { newItemDefId, div, newItemStock };
		for (int j = 0; j < 3; j++)
		{
			// Dialog fields use 11 to 13 so they never clash with listing fields 1 to 5, and
			// activeFieldIndex >= 11 means a dialog field is active.
			int fieldIndex = 11 + j;
			Rectangle box = boxes[j];
			bool active = activeFieldIndex == fieldIndex;
			ui.A(labels[j], new Vector2(dialog.X + ui.A(12f), box.Y + ui.A(7f)), 11f, new Color(185, 198, 214));
			ui.A(box, active ? UiRenderer.C(165) : UiRenderer.a(90), ui.A(6f));
			ui.A(new Rectangle(box.X + ui.A(1f), box.Y + ui.A(1f), box.Width - ui.A(2f), box.Height - ui.A(2f)), UiRenderer.A(20, 44, 48, 178), UiRenderer.A(8, 18, 25, 168), ui.A(5f), (byte)28);
			// Unlike the listing fields, the active text here is shown raw, without digit
			// grouping.
			string text = (active ? (amountInput + "|") : values[j]);
			ui.A(text, new Vector2(box.X + ui.A(8f), box.Y + ui.A(7f)), 12f, active ? new Color(255, 214, 90) : Color.White);
			if (!active && clickPending && UiRenderer.A(box, pointerPosition) && !ui.A())
			{
				if (activeFieldIndex != 0)
				{
					eY();
				}
				clickPending = false;
				long result;
				// Text that is not a number gives 0, so the edit starts blank.
				long.TryParse(values[j], out result);
				BeginEdit(fieldIndex, result);
			}
		}
		int buttonHeight = ui.A(32f);
		int buttonWidth = (width - ui.A(24f) - ui.A(8f)) / 2;
		int y = dialog.Bottom - buttonHeight - ui.A(10f);
		if (ui.b(new Rectangle(dialog.X + ui.A(12f), y, buttonWidth, buttonHeight), dop("취소"), 13f))
		{
			// The camera is released only when the active field belongs to this dialog.
			if (activeFieldIndex >= 11)
			{
				activeFieldIndex = 0;
				cameraFrozen = false;
				ActivePanel?.b();
			}
			isAddDialogOpen = false;
			// Returning here skips drawing the add button for this frame.
			return;
		}
		if (ui.b(new Rectangle(dialog.X + ui.A(12f) + buttonWidth + ui.A(8f), y, buttonWidth, buttonHeight), dop("추가"), 13f))
		{
			if (activeFieldIndex >= 11)
			{
				// eY runs before newItemDefId is parsed, so the check sees whatever value it
				// leaves.
				eY();
			}
			// The def id must be a positive int.
			if (!int.TryParse(newItemDefId, out var defId) || defId <= 0)
			{
				ShowNotice(dop("추가할 아이템의 def_id를 입력해주세요"), (string)null);
				return;
			}
			if (bS())
			{
				// A price or stock that fails to parse is sent as 0. The dialog stays open after
				// sending.
				int.TryParse(div, out var price);
				long.TryParse(newItemStock, out var stock);
				Listener.A(shopId, defId, price, stock);
			}
		}
	}

	/// <summary>
	/// Joins only the non-zero stats, with Limit included only when positive, and trims the
	/// trailing spaces. Durability is shown as Timeout/Attempts only when Attempts is non-zero.
	/// </summary>
	private static string FormatStats(ShopItem item)
	{
		StringBuilder stringBuilder = new StringBuilder();
		if (item.Limit > 0)
		{
			stringBuilder.Append(A("기간 {0}일  ", new object[] { item.Limit }));
		}
		if (item.Chunks != 0)
		{
			stringBuilder.Append(A("체력 {0:#,##0}  ", new object[] { item.Chunks }));
		}
		if (item.Level != 0)
		{
			stringBuilder.Append(A("경험치 {0:#,##0}  ", new object[] { item.Level }));
		}
		if (item.Flags != 0)
		{
			stringBuilder.Append(A("획득BN {0:#,##0}  ", new object[] { item.Flags }));
		}
		if (item.Mode != 0)
		{
			stringBuilder.Append(A("횟수 {0:#,##0}", new object[] { item.Mode })).Append("  ");
		}
		if (item.Retries != 0)
		{
			stringBuilder.Append(A("연료: {0:#,##0}", new object[] { item.Retries })).Append("  ");
		}
		if (item.Attempts != 0)
		{
			stringBuilder.Append(A("내구도: {0:#,##0}/{1:#,##0}", new object[] { item.Timeout, item.Attempts }));
		}
		return stringBuilder.ToString().TrimEnd();
	}

	/// <summary>
	/// Matches on Bytes. 0 means nothing is selected, and the first match wins.
	/// </summary>
	private ShopItem FindSelectedCatalogEntry()
	{
		if (selectedCatalogId == 0L)
		{
			return null;
		}
		foreach (ShopItem entry in catalog)
		{
			if (entry.Bytes == selectedCatalogId)
			{
				return entry;
			}
		}
		return null;
	}

	/// <summary>
	/// ResetPurchase runs only while a session id is set.
	/// </summary>
	private void ResetPreorderView()
	{
		screen = ScreenState.GroupAPrimary;
		if (activeSessionId != 0L)
		{
			ResetPurchase();
		}
		pageIndex = 0;
		ClearPreorderState();
	}

	/// <summary>
	/// Restores the defaults: defaultMode 2, colorRange (100, 100) and an empty furnitureKey.
	/// </summary>
	private void ClearPreorderState()
	{
		partLibrary?.F();
		partLibrary = null;
		djc = null;
		loadedEntryId = 0L;
		partSlots.Clear();
		preorderCounts.Clear();
		boundsCache.Clear();
		isPreorderReady = false;
		scanCount = 0;
		highlightUntil = 0L;
		defaultMode = 2;
		furnitureMode = false;
		customColor = null;
		colorRange = (100, 100);
		furnitureKey = "";
	}

	/// <summary>
	/// An entry with an empty Hash has no preorder data, so the state is only cleared.
	/// </summary>
	private void SelectCatalogEntry(ShopItem entry)
	{
		selectedCatalogId = entry.Bytes;
		if (entry.Hash.Length == 0)
		{
			ClearPreorderState();
			return;
		}
		// Reselecting the loaded entry keeps its state, because re-parsing would clear it.
		if (loadedEntryId == entry.Bytes)
		{
			if ((object)djc != null || furnitureMode)
			{
				return;
			}
		}
		if (entry.IsSigned)
		{
			b(entry);
			return;
		}
		ParsePreorderJson(entry);
	}

	// 품목 JSON 에서 preorder 엔트리와 첫 색상/범위를 읽어 채운다.
	private void ParsePreorderJson(ShopItem entry)
	{
		// Cleared first so no slot or colour from an earlier entry survives.
		ClearPreorderState();
		try
		{
			using (JsonDocument document = JsonDocument.Parse(entry.Hash))
			{
				JsonElement root = document.RootElement;
				if (root.ValueKind == JsonValueKind.Object)
				{
					for (int i = 0; i < 20; i++)
					{
						if (TryGetIntProperty(root, $"preorder[{i}]", out var count) && count != 0)
						{
							partSlots.Add(i);
							preorderCounts[i] = count;
							bool hasRed = TryGetIntProperty(root, $"r[{i}]", out var red);
							bool hasGreen = TryGetIntProperty(root, $"g[{i}]", out var green);
							bool hasBlue = TryGetIntProperty(root, $"b[{i}]", out var blue);
							// Only the first slot carrying any of r, g or b sets the colour, and a
							// missing channel stays 0. For example
							// {"preorder[3]":"2","r[3]":"300"} gives slot 3 a count of 2 and the
							// colour (255, 0, 0), with s and v at 100.
							if ((hasRed | hasGreen | hasBlue) && !customColor.HasValue)
							{
								customColor = ((byte)Math.Clamp(red, 0, 255), (byte)Math.Clamp(green, 0, 255), (byte)Math.Clamp(blue, 0, 255));
								colorRange = (TryGetIntProperty(root, $"s[{i}]", out var saturation) ? Math.Clamp(saturation, 0, 200) : 100, TryGetIntProperty(root, $"v[{i}]", out var value) ? Math.Clamp(value, 0, 200) : 100);
							}
						}
					}
				}
			}
		}
		catch
		{
		}
		// Runs even after a parse failure, so a malformed entry still counts as loaded, with
		// whatever slots were read before the error.
		furnitureMode = true;
		furnitureKey = entry.Url;
		furnitureId = entry.Minor;
		parsedIsFlagged = entry.Patch != 0;
		loadedEntryId = entry.Bytes;
	}

	/// <summary>
	/// Null, empty, non-object or malformed JSON counts as 0. Only slots 0 to 19 with a non-zero
	/// count are counted.
	/// </summary>
	private static int CountPreorderEntries(string json)
	{
		if (string.IsNullOrEmpty(json))
		{
			return 0;
		}
		try
		{
			using (JsonDocument document = JsonDocument.Parse(json))
			{
				JsonElement root = document.RootElement;
				if (root.ValueKind != JsonValueKind.Object)
				{
					return 0;
				}
				int total = 0;
				for (int i = 0; i < 20; i++)
				{
					if (TryGetIntProperty(document.RootElement, $"preorder[{i}]", out var count) && count != 0)
					{
						total++;
					}
				}
				return total;
			}
		}
		catch
		{
			return 0;
		}
	}

	/// <summary>
	/// Accepts a JSON number that fits in int, or a string that parses as int, so it reads back the
	/// quoted values BuildPreorderJson writes. On any failure value is 0. For example "1.5" and
	/// 3000000000 both give false and 0. The element must be an object, because TryGetProperty
	/// throws otherwise; both callers check this first.
	/// </summary>
	private static bool TryGetIntProperty(JsonElement element, string name, out int value)
	{
		value = 0;
		if (!element.TryGetProperty(name, out var property))
		{
			return false;
		}
		if (property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out value))
		{
			return true;
		}
		if (property.ValueKind == JsonValueKind.String && int.TryParse(property.GetString(), out value))
		{
			return true;
		}
		return false;
	}

	// `{"preorder[N]":"count","r[N]":"R","g[N]":"G","b[N]":"B",...}` 형태의 JSON 문자열.
	private string BuildPreorderJson()
	{
		// In this mode every slot gets the same colour and colorRange. Counts and channels are
		// written as quoted strings. The reader accepts both forms and looks keys up by name, so
		// slot order does not matter.
		if (furnitureMode)
		{
			(byte, byte, byte)? color = customColor;
			if (!color.HasValue || preorderCounts.Count == 0)
			{
				return "";
			}
			(byte red, byte green, byte blue) = color.GetValueOrDefault();
			StringBuilder builder = new StringBuilder(preorderCounts.Count * 48 + 2);
			builder.Append('{');
			bool isFirst = true;
			foreach (var (slot, count) in preorderCounts)
			{
				if (!isFirst)
				{
					builder.Append(',');
				}
				isFirst = false;
				builder.Append($"\"preorder[{slot}]\":\"{count}\",\"r[{slot}]\":\"{red}\",\"g[{slot}]\":\"{green}\",\"b[{slot}]\":\"{blue}\"");
				AppendBoostFields(builder, slot, colorRange);
			}
			builder.Append('}');
			return builder.ToString();
		}
		if ((object)djc == null || partSlots.Count == 0)
		{
			return "";
		}
		StringBuilder stringBuilder = new StringBuilder(partSlots.Count * 48 + 2);
		stringBuilder.Append('{');
		bool first = true;
		foreach (int slot in partSlots)
		{
			int count = djc.a(slot);
			if (count == 0)
			{
				continue;
			}
			(byte, byte, byte)? tint = djc.B(slot);
			(byte, byte, byte) rgb = (tint.HasValue ? tint.GetValueOrDefault() : ((byte)255, (byte)255, (byte)255));
			// A slot without a tint is written as white (255, 255, 255).
			byte red = rgb.Item1;
			byte green = rgb.Item2;
			byte blue = rgb.Item3;
			if (!first)
			{
				stringBuilder.Append(',');
			}
			first = false;
			stringBuilder.Append($"\"preorder[{slot}]\":\"{count}\",\"r[{slot}]\":\"{red}\",\"g[{slot}]\":\"{green}\",\"b[{slot}]\":\"{blue}\"");
			AppendBoostFields(stringBuilder, slot, djc.C(slot));
		}
		stringBuilder.Append('}');
		// If every slot had a zero count, nothing was appended, and the result is empty rather
		// than "{}".
		if (!first)
		{
			return stringBuilder.ToString();
		}
		return "";
	}
}

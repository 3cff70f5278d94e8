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

}

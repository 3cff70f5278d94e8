/*
 * Draws the shop panel each frame. It lays out a six-column scrolling catalog grid, a detail box
 * for the selected entry, and close and buy buttons. When the selected entry has a non-empty Hash,
 * it adds a side column with a character-part or furniture preview and color controls. Cells
 * shrink to fit the viewport, and the layout switches to side-by-side when the stacked panel is
 * too tall for a landscape viewport. A handler that acts on a click clears clickPending, so
 * handlers later in the frame ignore that click. Purchases start from a buy-button tap or a
 * half-second hold, which opens a session keyed by activeSessionId that FindPendingItem reads and
 * ResetPurchase clears.
 */
using System;
using System.Collections.Generic;
using b;
using Garvinex.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client;

public partial class MainGame : Game
{
	[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
	private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);

	/// <summary>
	/// The sprite batch must already be begun, because the part preview path ends and restarts it.
	/// </summary>
	private void DrawShopPanel(Viewport viewport)
	{
		ShopItem selected = FindSelectedCatalogEntry();
		bool hasSide = selected != null && selected.Hash.Length != 0;
		int padding = ui.A(14f);
		int gap = ui.A(4f);
		int cell = ui.A(40f);
		int sideWidth = (hasSide ? ui.A(172f) : 0);
		// With padding 14, gap 4 and a 172 side column, an 800-wide viewport gives
		// (800-24-28-20-186)/6 = 90, so cell stays 40. A 400-wide one gives 23, so cell drops to
		// the ui.A(24f) floor.
		int fitCell = (viewport.Width - ui.A(24f) - padding * 2 - 5 * gap - ((sideWidth > 0) ? (sideWidth + padding) : 0)) / 6;
		if (fitCell < cell)
		{
			cell = Math.Max(ui.A(24f), fitCell);
		}
		int count = catalog.Count;
		// Ceiling division into six columns: 13 items give 3 rows, and an empty catalog still
		// counts as one row.
		int rows = Math.Max(1, (count + 6 - 1) / 6);
		// At most four rows are shown at once; the rest are reached by scrolling.
		int visibleRows = Math.Clamp(rows, 1, 4);
		int gridWidth = 6 * cell + 5 * gap;
		int gridHeight = visibleRows * cell + (visibleRows - 1) * gap;
		// Full scrollable height: three rows of 40-pixel cells with gap 4 give 3*44-4 = 128.
		int contentHeight = rows * (cell + gap) - gap;
		// One line per tag plus a header line, plus one extra line when the wear-blocked notice is
		// shown. This matches where the tag list starts further down.
		int tagHeight = ((selected != null && selected.Tags.Length != 0) ? (ui.A(16f) * (selected.Tags.Length + 1) + (IsWearBlocked(selected) ? ui.A(20f) : 0)) : 0);
		int headerHeight = ui.A(46f);
		int detailHeight = ui.A(118f) + tagHeight;
		int buttonHeight = ui.A(46f);
		int panelWidth = padding + gridWidth + padding + ((sideWidth > 0) ? (sideWidth + padding) : 0);
		int panelHeight = headerHeight + gridHeight + ui.A(10f) + detailHeight + ui.A(10f) + buttonHeight + ui.A(12f);
		// The wide layout is chosen only for landscape viewports where the stacked panel would
		// overflow the height.
		bool isWide = viewport.Width > viewport.Height && panelHeight > viewport.Height - ui.A(24f);
		int detailWidth = ui.A(220f);
		if (isWide)
		{
			// Same fit as before, but the detail column and its 10 spacing now sit beside the
			// grid.
			int wideCell = (viewport.Width - ui.A(24f) - padding * 2 - 5 * gap - ((sideWidth > 0) ? (sideWidth + padding) : 0) - detailWidth - ui.A(10f)) / 6;
			if (wideCell < cell)
			{
				cell = Math.Max(ui.A(24f), wideCell);
				gridWidth = 6 * cell + 5 * gap;
				gridHeight = visibleRows * cell + (visibleRows - 1) * gap;
				contentHeight = rows * (cell + gap) - gap;
			}
			// Grid and details sit side by side, so the panel height no longer includes the grid,
			// and the detail box is at least as tall as the grid.
			detailHeight = Math.Max(gridHeight, detailHeight);
			panelWidth = padding + gridWidth + ui.A(10f) + detailWidth + padding + ((sideWidth > 0) ? (sideWidth + padding) : 0);
			panelHeight = headerHeight + detailHeight + ui.A(10f) + buttonHeight + ui.A(12f);
		}
		// The panel is centered, then shifted by the offset returned for the "shop" key.
		Vector2 offset = GetPanelPosition("shop", panelWidth, panelHeight, viewport, 12);
		Vector2 origin = new Vector2((viewport.Width - panelWidth) / 2f, (viewport.Height - panelHeight) / 2f) + offset;
		Rectangle panel = new Rectangle((int)origin.X, (int)origin.Y, panelWidth, panelHeight);
		ui.f(panel);
		// Only the header strip acts as the drag handle.
		TryDragPanel("shop", 51, new Rectangle(panel.X, panel.Y, panelWidth, headerHeight));
		// Falls back to the default title when shopTitle is empty; the title spans the grid, plus
		// the detail column in the wide layout.
		ui.A((shopTitle.Length > 0) ? shopTitle : dop("상점"), new Rectangle(panel.X, panel.Y + ui.A(12f), isWide ? (padding + gridWidth + ui.A(10f) + detailWidth + padding) : (padding + gridWidth + padding), ui.A(28f)), 19f, UiRenderer.TextLight);
		int gridX = panel.X + padding;
		int gridY = panel.Y + headerHeight;
		Rectangle gridRect = new Rectangle(gridX, gridY, gridWidth, gridHeight);
		// myScrollOffset is passed by reference and is the value subtracted from each slot's Y
		// below.
		ui.A(51000, gridRect, contentHeight, ref myScrollOffset);
		// The value from ui.d is handed back to ui.E after the slot loop, bracketing the grid
		// drawing.
		Rectangle clipRect = ui.d(gridRect);
		// Slot hover requires the pointer inside the grid too, so scrolled slots poking past the
		// grid edge don't react there.
		bool gridHovered = UiRenderer.A(gridRect, pointerPosition);
		for (int i = 0; i < count; i++)
		{
			int column = i % 6;
			int row = i / 6;
			Rectangle slot = new Rectangle(gridX + column * (cell + gap), gridY + row * (cell + gap) - (int)myScrollOffset, cell, cell);
			// Slots wholly above or below the grid are skipped; partly visible ones are still
			// drawn and clipped.
			if (slot.Bottom < gridRect.Y || slot.Y > gridRect.Bottom)
			{
				continue;
			}
			ShopItem item = catalog[i];
			bool isHovered = gridHovered && UiRenderer.A(slot, pointerPosition);
			bool isSelected = item.Bytes == selectedCatalogId;
			// Timestamp serves as the stock count here; zero or less means sold out.
			bool soldOut = item.Timestamp <= 0;
			Color c = UiRenderer.a(isSelected, isHovered);
			ui.A(slot, c, ui.A(6f));
			Rect inner = default;
			Rectangle rect = new Rectangle(slot.X + ui.A(1f), slot.Y + ui.A(1f), slot.Width - ui.A(2f), slot.Height - ui.A(2f));
			ui.A(rect, UiRenderer.b(isSelected || isHovered), UiRenderer.SlotBottomColor(isSelected || isHovered), ui.A(5f), (byte)((isSelected || isHovered) ? 12 : 4));
			bool blocked = IsWearBlocked(item);
			DrawItemSlot(slot, item, soldOut || blocked);
			if (soldOut)
			{
				ui.A(dop("품절"), slot, 11f, new Color(240, 120, 110));
			}
			else if (pageIndex != 0)
			{
				// Pages other than 0 show the count as a badge, clamped to int range.
				DrawCountBadge(slot, (int)Math.Min(2147483647L, item.Timestamp), false);
			}
			// Selection needs a pending click, no drag, unlocked input and no open purchase
			// session. Clearing clickPending stops later handlers from reusing the click.
			if (isHovered && clickPending && !ui.IsDragging && !inputLocked && activeSessionId == 0L)
			{
				SelectCatalogEntry(item);
				clickPending = false;
			}
		}
		ui.E(clipRect);
		// The scrollbar appears only when content exceeds the grid by more than half a pixel.
		float maxScroll = MathF.Max(0f, contentHeight - gridRect.Height);
		if (maxScroll > 0.5f)
		{
			int barWidth = ui.A(3f);
			Rectangle track = new Rectangle(gridRect.Right - ui.A(5f), gridRect.Y + ui.A(6f), barWidth, gridRect.Height - ui.A(12f));
			ui.A(track, UiRenderer.A(255, 255, 255, 26), barWidth);
			// The thumb height is proportional to the visible fraction: a 160 track with grid 172
			// over content 260 gives 160*172/260 ≈ 105.
			int thumbHeight = Math.Max(ui.A(20f), (int)((float)track.Height * ((float)gridRect.Height / MathF.Max(contentHeight, gridRect.Height))));
			// The thumb position follows the scroll fraction, so the thumb reaches the track end
			// at maxScroll.
			int thumbY = track.Y + (int)((float)(track.Height - thumbHeight) * (myScrollOffset / maxScroll));
			ui.A(new Rectangle(track.X, thumbY, track.Width, thumbHeight), UiRenderer.C(118), barWidth);
		}
		// The detail box goes right of the grid in the wide layout and below it otherwise.
		Rectangle detailRect = (isWide ? new Rectangle(gridX + gridWidth + ui.A(10f), gridY, detailWidth, detailHeight) : new Rectangle(gridX, gridY + gridHeight + ui.A(10f), gridWidth, detailHeight));
		ui.A(detailRect, UiRenderer.Steel(62), ui.A(8f));
		ui.A(new Rectangle(detailRect.X + ui.A(1f), detailRect.Y + ui.A(1f), detailRect.Width - ui.A(2f), detailRect.Height - ui.A(2f)), UiRenderer.A(13, 18, 32, 150), UiRenderer.A(7, 10, 20, 142), ui.A(7f), (byte)4);
		if (selected != null)
		{
			ui.A(selected.Name, new Vector2(detailRect.X + ui.A(12f), detailRect.Y + ui.A(10f)), 16f, Color.White);
			// A positive Crc prices the item in diamonds; otherwise Offset is the price, with an
			// optional suffix from w.
			bool usesDiamonds = selected.Crc > 0;
			string priceText = (usesDiamonds ? A("가격: {0:#,##0} 다이아", selected.Crc) : (A("가격: {0:#,##0} BN", selected.Offset) + ((w(selected.Offset) is string suffix && suffix.Length > 0) ? (" " + suffix) : "")));
			// The price turns red when the matching balance is below it.
			Color priceColor = ((usesDiamonds ? (selected.Crc <= diamondBalance) : (selected.Offset <= balance)) ? (usesDiamonds ? new Color(150, 220, 255) : new Color(255, 210, 120)) : new Color(240, 120, 110));
			ui.A(priceText, new Vector2(detailRect.X + ui.A(12f), detailRect.Y + ui.A(36f)), 13f, priceColor);
			if (pageIndex == 0)
			{
				ui.A(A("재고: {0:#,##0}", selected.Timestamp), new Vector2(detailRect.X + ui.A(12f), detailRect.Y + ui.A(56f)), 13f, new Color(185, 198, 214));
			}
			else
			{
				ui.A(A("수량: {0:#,##0}", selected.Timestamp), new Vector2(detailRect.X + ui.A(12f), detailRect.Y + ui.A(56f)), 13f, new Color(185, 198, 214));
			}
			string stats = FormatStats(selected);
			if (stats.Length > 0)
			{
				ui.A(stats, new Vector2(detailRect.X + ui.A(12f), detailRect.Y + ui.A(76f)), 12f, new Color(160, 175, 195));
			}
			if (IsWearBlocked(selected))
			{
				ui.A(dop("지금 캐릭터로는 착용할 수 없어요"), new Vector2(detailRect.X + ui.A(12f), detailRect.Y + ui.A(96f)), 12f, new Color(240, 150, 110));
			}
			if (selected.Tags.Length != 0)
			{
				// Tags start one line lower when the wear-blocked notice occupies the 96 row.
				int tagY = detailRect.Y + ui.A((IsWearBlocked(selected) ? 116 : 96));
				ui.A(dop("[기능복 속성]"), new Vector2(detailRect.X + ui.A(12f), tagY), 12f, new Color(150, 220, 255));
				string[] tags = selected.Tags;
				foreach (string tag in tags)
				{
					tagY += ui.A(16f);
					ui.A("  " + tag, new Vector2(detailRect.X + ui.A(12f), tagY), 12f, new Color(150, 220, 255));
				}
			}
		}
		else
		{
			ui.A(dop("아이템을 선택하세요"), detailRect, 13f, new Color(145, 158, 174));
		}
		int buttonY = panel.Bottom - buttonHeight - ui.A(12f);
		// The two buttons split the row width evenly after a 10 gap.
		int buttonWidth = ((isWide ? (detailRect.Right - gridX) : gridWidth) - ui.A(10f)) / 2;
		bool locked = inputLocked;
		// Buying needs a selection with stock left and unlocked input.
		bool canBuy = selected != null && selected.Timestamp > 0 && !locked;
		if (ui.b(new Rectangle(panel.X + padding, buttonY, buttonWidth, buttonHeight), dop("닫기"), 15f) && !locked)
		{
			ResetPreorderView();
		}
		Rectangle buyRect = new Rectangle(panel.X + padding + buttonWidth + ui.A(10f), buttonY, buttonWidth, buttonHeight);
		// Hold tracking runs every frame, independent of the button's own click result.
		UpdateHoldToBuy(buyRect, selected, canBuy);
		// A tap buys one unit, but not while a session is open or another purchase is still
		// pending.
		if (ui.A(buyRect, dop(IsPurchasePending() ? "처리 중" : "구입"), 15f, 52001) & canBuy && bS() && activeSessionId == 0L && !IsPurchasePending())
		{
			ConfirmPurchase(selected, 1, false, false);
		}
		if (hasSide)
		{
			int sideX = (isWide ? (detailRect.Right + padding) : (gridX + gridWidth + padding));
			bool showArrows = !furnitureMode && partSlots.Count > 1;
			int controlsHeight = (showArrows ? ui.A(96f) : ui.A(56f));
			// The preview fills the side column height left after the controls rows.
			int previewHeight = panelHeight - headerHeight - ui.A(12f) - controlsHeight;
			Rectangle previewRect = new Rectangle(sideX, gridY, sideWidth, previewHeight);
			// Draws the preview and routes taps on it.
			HandleColorSlotTap(previewRect);
			int rowHeight = ui.A(34f);
			int rowY = previewRect.Bottom + ui.A(6f);
			int arrowWidth = ui.A(40f);
			int slotIndex = GetSelectedSlot();
			// Slot arrows appear only on page 0, for parts with more than one slot.
			if (pageIndex == 0 && showArrows)
			{
				if (ui.b(new Rectangle(sideX, rowY, arrowWidth, rowHeight), "◀", 15f) && !locked)
				{
					CycleSlot(-1);
				}
				if (ui.b(new Rectangle(sideX + sideWidth - arrowWidth, rowY, arrowWidth, rowHeight), "▶", 15f) && !locked)
				{
					CycleSlot(1);
				}
				rowY += rowHeight + ui.A(6f);
			}
			int halfWidth = (sideWidth - ui.A(6f)) / 2;
			if (pageIndex == 0)
			{
				if (ui.b(new Rectangle(sideX, rowY, halfWidth, rowHeight), dop("색상"), 13f) && !locked)
				{
					if (furnitureMode)
					{
						OpenFurnitureColorPicker();
					}
					else if (slotIndex >= 0)
					{
						OpenPartColorPicker(slotIndex);
					}
				}
				// In furniture mode this resets to no custom color with range (100,100), which
				// IsLastWorld maps to 0. For parts it calls djc.A and djc.b on the slot and stops
				// the blink highlight.
				if (ui.b(new Rectangle(sideX + halfWidth + ui.A(6f), rowY, halfWidth, rowHeight), furnitureMode ? dop("원래색") : dop("삭제"), 13f) && !locked)
				{
					if (furnitureMode)
					{
						customColor = null;
						colorRange = (100, 100);
					}
					else if (slotIndex >= 0 && djc != null)
					{
						djc.A(slotIndex, 0);
						djc.b(slotIndex);
						highlightUntil = 0L;
					}
				}
			}
		}
	}

	/// <summary>
	/// Clamps scanCount into range and writes it back, so a shrunken slot list never indexes out of
	/// bounds; returns -1 when there are no slots.
	/// </summary>
	private int GetSelectedSlot()
	{
		if (partSlots.Count == 0)
		{
			return -1;
		}
		scanCount = Math.Clamp(scanCount, 0, partSlots.Count - 1);
		return partSlots[scanCount];
	}

	private void CycleSlot(int step)
	{
		if (partSlots.Count != 0)
		{
			// Wraps both ways: with 3 slots, scanCount 0 and step -1 gives (0-1+3)%3 = 2. The new
			// slot then blinks for 1.5 seconds.
			scanCount = (scanCount + step + partSlots.Count) % partSlots.Count;
			highlightUntil = Environment.TickCount64 + 1500;
		}
	}

	/// <summary>
	/// The editor snapshots the slot's current color, offset and index before the picker opens.
	/// </summary>
	private void OpenPartColorPicker(int slotIndex)
	{
		PartColorEditor editor = new PartColorEditor();
		editor.owner = this;
		if (djc == null || inputLocked)
		{
			return;
		}
		editor.slotIndex = slotIndex;
		editor.eee = djc;
		editor.pendingColor = editor.eee.B(editor.slotIndex);
		editor.pendingOffset = editor.eee.C(editor.slotIndex);
		editor.colorIndex = editor.eee.a(editor.slotIndex);
		(byte, byte, byte) rgb = editor.pendingColor ?? (255, 255, 255);
		// Packs RGB as 0xRRGGBB: (255,128,0) becomes 0xFF8000.
		uint color = (uint)((rgb.Item1 << 16) | (rgb.Item2 << 8) | rgb.Item3);
		OpenColorPicker(dop("부위 색상"), color, editor.ApplyColor, editor.ApplyColor, editor.ApplyPending, true, editor.pendingOffset);
	}

	private void HandleFurnitureTap(Rectangle bounds)
	{
		if (!inputLocked && activeSessionId == 0L && pageIndex == 0 && UiRenderer.A(bounds, pointerPosition) && clickPending && !ui.IsDragging)
		{
			clickPending = false;
			OpenFurnitureColorPicker();
		}
	}

	/// <summary>
	/// Returns false when there is nothing to show, which also disables tapping the preview.
	/// </summary>
	private bool DrawFurniturePreview(Rectangle bounds)
	{
		int mask = 0;
		foreach (KeyValuePair<int, int> entry in preorderCounts)
		{
			// Sets one bit per preorderCounts key; with no keys, -1 sets every bit.
			mask |= 1 << entry.Key;
		}
		if (mask == 0)
		{
			mask = -1;
		}
		List<AssetPiece> pieces = assetHost.A(furnitureKey, (uint)furnitureId, customColor, animationTick, parsedIsFlagged, mask, IsLastWorld(colorRange));
		if (pieces == null || pieces.Count == 0)
		{
			ui.A(dop("미리보기 없음"), bounds, 12f, new Color(150, 160, 180));
			return false;
		}
		// Measures the bounding box of all pieces so the whole set can be fitted and centered.
		float minX = float.MaxValue;
		float minY = float.MaxValue;
		float maxX = float.MinValue;
		float maxY = float.MinValue;
		foreach (AssetPiece piece in pieces)
		{
			minX = Math.Min(minX, piece.feh);
			minY = Math.Min(minY, piece.fei);
			maxX = Math.Max(maxX, piece.feh + piece.A());
			maxY = Math.Max(maxY, piece.fei + piece.a());
		}
		float width = Math.Max(1f, maxX - minX);
		float height = Math.Max(1f, maxY - minY);
		int margin = ui.A(18f);
		float scale = Math.Min((float)(bounds.Width - margin) / width, (float)(bounds.Height - margin) / height);
		// The fit is capped at 2.4 times the ui.A(100f)/100 ratio, so small furniture is not blown
		// up.
		scale = Math.Min(scale, 2.4f * (ui.A(100f) / 100f));
		// Places the box center at the bounds center.
		float originX = (float)bounds.X + (float)bounds.Width / 2f - (minX + width / 2f) * scale;
		float originY = (float)bounds.Y + (float)bounds.Height / 2f - (minY + height / 2f) * scale;
		Rectangle clipRect = ui.d(bounds);
		foreach (AssetPiece piece in pieces)
		{
			spriteBatch.Draw(piece.fef, new Rectangle((int)(originX + piece.feh * scale), (int)(originY + piece.fei * scale), Math.Max(1, (int)((float)piece.A() * scale)), Math.Max(1, (int)((float)piece.a() * scale))), piece.feg, Color.White * piece.fej);
		}
		ui.E(clipRect);
		return true;
	}

	/// <summary>
	/// Snapshots the current color and range first, so the picker can restore them.
	/// </summary>
	private void OpenFurnitureColorPicker()
	{
		ColorStateCopier copier = new ColorStateCopier();
		copier.owner = this;
		if (!furnitureMode || inputLocked)
		{
			return;
		}
		copier.savedColor = customColor;
		copier.savedOffset = colorRange;
		(byte, byte, byte) rgb = copier.savedColor ?? (255, 255, 255);
		uint color = (uint)((rgb.Item1 << 16) | (rgb.Item2 << 8) | rgb.Item3);
		OpenColorPicker(dop("가구 색상"), color, copier.CaptureColor, copier.CaptureColor, copier.RestoreColor, true, copier.savedOffset);
	}

	/// <summary>
	/// Returns 0 for the default (100,100) range; otherwise hue goes in the high byte and sat in
	/// the low byte, so (120,80) gives 120*256+80 = 30800.
	/// </summary>
	private static int IsLastWorld((int hue, int sat) range)
	{
		if (range.hue != 100 || range.sat != 100)
		{
			return (range.hue << 8) | range.sat;
		}
		return 0;
	}

	private void DrawItemSlot(Rectangle bounds, ShopItem item, bool dimmed)
	{
		DrawItemIcon(bounds, item.Url, item.Build, item.Patch != 0, dimmed);
	}

	/// <summary>
	/// Index -1 means any character may wear the item. Otherwise it is blocked only when Index
	/// matches neither characterId nor boa.A().
	/// </summary>
	private bool IsWearBlocked(ShopItem item)
	{
		if (item.Index != -1 && item.Index != characterId)
		{
			return item.Index != boa.A();
		}
		return false;
	}

	/// <summary>
	/// Fits the texture inside a 4 inset, caps upscaling at 3x and centers it; dimmed icons draw at
	/// 35% alpha, and a missing texture draws a plain placeholder.
	/// </summary>
	private void DrawItemIcon(Rectangle bounds, string key, int variant, bool alternate, bool dimmed)
	{
		Texture2D texture2D = imageCache?.A(key, variant, alternate);
		Color color = ((!dimmed) ? Color.White : (Color.White * 0.35f));
		if (texture2D != null)
		{
			float inset = ui.A(4f);
			float available = (float)bounds.Width - inset * 2f;
			Point size = imageCache.A(texture2D);
			// A 32x16 texture in a 32 space gives min(1,2) = 1, drawing at 32x16.
			float scale = Math.Min(available / (float)size.X, available / (float)size.Y);
			if (scale > 3f)
			{
				scale = 3f;
			}
			int drawWidth = (int)((float)size.X * scale);
			int drawHeight = (int)((float)size.Y * scale);
			spriteBatch.Draw(texture2D, new Rectangle(bounds.X + (bounds.Width - drawWidth) / 2, bounds.Y + (bounds.Height - drawHeight) / 2, drawWidth, drawHeight), color);
		}
		else
		{
			int placeholderInset = ui.A(3f);
			ui.A(new Rectangle(bounds.X + placeholderInset, bounds.Y + placeholderInset, bounds.Width - placeholderInset * 2, bounds.Height - placeholderInset * 2), dimmed ? new Color(60, 70, 90) : new Color(120, 140, 180), ui.A(4f));
		}
	}

	/// <summary>
	/// In furniture mode a tap opens the color picker. For parts, a tap on a colorable slot opens
	/// that slot's picker; any other tap cycles the variant, left half back and right half forward.
	/// </summary>
	private void HandleColorSlotTap(Rectangle bounds)
	{
		bool drawn = DrawFurnitureStage(bounds);
		if (furnitureMode)
		{
			if (drawn)
			{
				HandleFurnitureTap(bounds);
			}
			return;
		}
		if (!drawn || !(!inputLocked && activeSessionId == 0L))
		{
			return;
		}
		if (UiRenderer.A(bounds, pointerPosition) && clickPending && !ui.IsDragging)
		{
			clickPending = false;
			// Picking a part under the pointer happens only on page 0; other pages always cycle.
			int slot = ((pageIndex == 0) ? m(pointerPosition) : (-1));
			if (slot >= 0 && partSlots.Contains(slot) && djc.a(slot) != 0)
			{
				scanCount = partSlots.IndexOf(slot);
				highlightUntil = 0L;
				OpenPartColorPicker(slot);
			}
			else
			{
				CycleVariant((!(pointerPosition.X < (float)bounds.X + (float)bounds.Width / 2f)) ? 1 : (-1));
			}
		}
	}

	private void CycleVariant(int step)
	{
		// An unknown defaultMode is treated as index 0 before stepping.
		int index = Array.IndexOf(keypadOrder, defaultMode);
		if (index < 0)
		{
			index = 0;
		}
		defaultMode = keypadOrder[(index + step + keypadOrder.Length) % keypadOrder.Length];
	}

	private bool DrawFurnitureStage(Rectangle bounds)
	{
		ui.A(bounds, UiRenderer.Steel(70), ui.A(8f));
		ui.A(new Rectangle(bounds.X + ui.A(1f), bounds.Y + ui.A(1f), bounds.Width - ui.A(2f), bounds.Height - ui.A(2f)), new Color(38, 22, 66, 200), new Color(12, 8, 28, 200), ui.A(7f), 8);
		// Stays false unless a part preview is fully drawn, so the stored origin and scale below
		// are current only when it is true.
		isPreorderReady = false;
		if (furnitureMode)
		{
			return DrawFurniturePreview(bounds);
		}
		if (djc == null || partLibrary == null || bny == null)
		{
			ui.A(dop("미리보기 없음"), bounds, 12f, new Color(150, 160, 180));
			return false;
		}
		uint category = (uint)categoryId;
		bool outfit = includeHidden;
		// Falls back to mode 2 frames when the current mode has none.
		uint[] frames = bny.A(category, defaultMode, outfit) ?? bny.A(category, 2, outfit);
		if (frames == null || frames.Length == 0)
		{
			return false;
		}
		uint frame = frames[frameIndex % frames.Length];
		List<AssetPiece> pieces = partLibrary.A(category, frame, true, -1);
		if (pieces == null || pieces.Count == 0)
		{
			return false;
		}
		Rectangle pieceBounds = GetPreviewBounds(category, frame);
		if (pieceBounds.Width <= 0 || pieceBounds.Height <= 0)
		{
			return false;
		}
		float scale = 1.4f * (ui.A(100f) / 100f);
		float originX = (float)bounds.X + (float)bounds.Width / 2f - ((float)pieceBounds.X + (float)pieceBounds.Width / 2f) * scale;
		float originY = (float)bounds.Y + (float)bounds.Height / 2f - ((float)pieceBounds.Y + (float)pieceBounds.Height / 2f) * scale;
		long tickCount = Environment.TickCount64;
		// While the highlight window is open, the selected slot blinks on and off every 150 ms.
		int highlightSlot = ((tickCount < highlightUntil) ? GetSelectedSlot() : (-1));
		bool blink = highlightSlot >= 0 && tickCount / 150 % 2 == 0;
		previewOffsetX = originX;
		previewOffsetY2 = originY;
		previewScale2 = scale;
		previewColor2 = frame;
		isPreorderReady = true;
		DrawPartPieces(bounds, pieces, originX, originY, scale, blink ? highlightSlot : (-1));
		return true;
	}

	/// <summary>
	/// Highlighted pieces are redrawn afterwards in an additive batch, full then at 0.7 strength.
	/// The batch is then restarted with default blending and scissorState.
	/// </summary>
	private void DrawPartPieces(Rectangle bounds, List<AssetPiece> pieces, float originX, float originY, float scale, int highlightSlot, float alpha = 1f)
	{
		Rectangle clipRect = ui.d(bounds);
		List<(AssetPiece, Rectangle)> highlighted = null;
		foreach (AssetPiece piece in pieces)
		{
			Rectangle rectangle = new Rectangle((int)(originX + (float)piece.feh * scale), (int)(originY + (float)piece.fei * scale), Math.Max(1, (int)((float)piece.A() * scale)), Math.Max(1, (int)((float)piece.a() * scale)));
			spriteBatch.Draw(piece.fef, rectangle, piece.feg, Color.White * (piece.fej * alpha));
			if (highlightSlot >= 0 && !piece.fek && piece.B == highlightSlot)
			{
				(highlighted ?? (highlighted = new List<(AssetPiece, Rectangle)>())).Add((piece, rectangle));
			}
		}
		if (highlighted != null)
		{
			spriteBatch.End();
			spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, null, null, scissorState);
			foreach (var entry in highlighted)
			{
				AssetPiece piece = entry.Item1;
				Rectangle target = entry.Item2;
				spriteBatch.Draw(piece.fef, target, piece.feg, Color.White);
				spriteBatch.Draw(piece.fef, target, piece.feg, Color.White * 0.7f);
			}
			spriteBatch.End();
			spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, scissorState);
		}
		ui.E(clipRect);
	}

	private Rectangle GetPreviewBounds(uint category, uint frame)
	{
		if (djc == null || bny == null)
		{
			return Rectangle.Empty;
		}
		(uint itemId, int equipFlags) key = (itemId: frame, equipFlags: djc.B());
		if (boundsCache.TryGetValue(key, out var value))
		{
			return value;
		}
		// The whole cache is dropped once it holds 64 entries, keeping it bounded.
		if (boundsCache.Count >= 64)
		{
			boundsCache.Clear();
		}
		Rectangle rectangle = A(bny.A(category, frame, includeHidden, djc, false));
		boundsCache[key] = rectangle;
		return rectangle;
	}

	/// <summary>
	/// Hold-to-buy is allowed only on page 0, and never for items whose name contains the listed
	/// word.
	/// </summary>
	private bool CanBuyItem(ShopItem item)
	{
		if (pageIndex == 0)
		{
			return !item.Name.Contains("복권", StringComparison.Ordinal);
		}
		return false;
	}

	private int GetMaxAffordable(ShopItem item)
	{
		// Buys are capped at 100, at stock and at what the balance covers. Stock 250, price 30 and
		// balance 1000 give min(100, 33) = 33, and negative stock gives 0.
		long max = Math.Min(100L, item.Timestamp);
		if (item.Crc > 0)
		{
			max = Math.Min(max, diamondBalance / item.Crc);
		}
		else if (item.Offset > 0)
		{
			max = Math.Min(max, balance / item.Offset);
		}
		return (int)Math.Max(0L, max);
	}

	private void UpdateHoldToBuy(Rectangle bounds, ShopItem item, bool enabled)
	{
		bool isDown = pointerDown;
		bool isInside = UiRenderer.A(bounds, pointerPosition);
		bool canHold = enabled && bS() && item != null && CanBuyItem(item) && activeSessionId == 0L;
		// A hold starts only on the press edge, and only if the press lands inside the button
		// while buying is allowed.
		if (isDown && !wasHolding2)
		{
			holdActive = isInside && canHold;
			holdStartTime2 = elapsedSeconds;
		}
		wasHolding2 = isDown;
		if (!holdActive)
		{
			return;
		}
		// Releasing, sliding off or losing permission cancels the hold.
		if (!isDown || !isInside || !canHold)
		{
			holdActive = false;
			return;
		}
		// The hold lasts 0.5 seconds, so 0.25 seconds held fills half the bar.
		float progress = (elapsedSeconds - holdStartTime2) / 0.5f;
		if (progress >= 1f)
		{
			holdActive = false;
			StartPurchase(item);
			ResetInteractionState();
		}
		else
		{
			int barHeight = Math.Max(2, ui.A(3f));
			ui.A(new Rectangle(bounds.X + ui.A(8f), bounds.Bottom - barHeight - ui.A(4f), (int)((float)(bounds.Width - ui.A(16f)) * Math.Clamp(progress, 0f, 1f)), barHeight), UiRenderer.C(210), barHeight);
		}
	}

	/// <summary>
	/// Opens a one-unit purchase session only when nothing is pending and at least one unit is
	/// affordable.
	/// </summary>
	private void StartPurchase(ShopItem item)
	{
		if (!IsPurchasePending() && GetMaxAffordable(item) >= 1)
		{
			activeSessionId = item.Bytes;
			buyQuantity = 1;
			countText = "";
			cpu = false;
			buyRequested = false;
			buyClickQueued = true;
		}
	}

	/// <summary>
	/// Clears every session field that StartPurchase set.
	/// </summary>
	private void ResetPurchase()
	{
		activeSessionId = 0L;
		holdActive = false;
		buyRequested = false;
		cpu = false;
		countText = "";
		ActivePanel?.b();
	}

	/// <summary>
	/// Returns null when no session is open or the session's item is no longer in the catalog.
	/// </summary>
	private ShopItem FindPendingItem()
	{
		if (activeSessionId == 0L)
		{
			return null;
		}
		foreach (ShopItem item in catalog)
		{
			if (item.Bytes == activeSessionId)
			{
				return item;
			}
		}
		return null;
	}
}

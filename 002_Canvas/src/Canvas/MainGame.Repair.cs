/*
 * Draws the repair panel each frame in immediate mode and also holds the bookkeeping for a refine
 * job and its materials. The left side is a scrollable six-column grid of costume items plus an
 * info box and back and repair buttons. The right side is an avatar preview where the player picks
 * a recolorable slot and edits its color. lastSyncTick holds the selected item's Id, moveCount and
 * lastMoveTick track the current slot and its blink window, and DrawAvatarPreview stores the
 * preview geometry that HitTestRepairLayer reads later in the same frame. activeJobId, cooldownEnd
 * and the material collections are shared by the job helpers and updated by server job-state
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using App.Region;

namespace Canvas {
	// ── repair panel ──
	public partial class MainGame {
		/// <summary>
		/// Rebuilds the item list on every call, so inventory changes show up on the next frame. A
		/// click is acted on only when clickPending is set, and handling it clears clickPending so
		/// no other control reacts to the same click.
		/// </summary>
		private void DrawRepairPanel(Viewport viewport) {
			var items = new List<Item>();
			foreach (var item in inventory.Items) if (IsCostumeItem(item)) items.Add(item);
			// Sorting by Id keeps each item in the same grid cell from frame to frame, whatever
			// order the inventory enumerates in.
			items.Sort((left, right) => left.Id.CompareTo(right.Id));
			Item selected = null;
			if (lastSyncTick != 0) {
				foreach (var item in items) if (item.Id == lastSyncTick) { selected = item; break; }
				// If the selected item has left the inventory, the selection is dropped and the
				// related state reset, so the info box and repair button never act on a missing
				// item.
				if (selected == null) { lastSyncTick = 0; ResetState3(); }
			}
			int padding = ui.A(14f), gap = ui.A(4f), cell = ui.A(40f);
			// fitCell is the largest cell that lets six cells, five gaps, the side column and the
			// paddings fit the viewport. The cell shrinks to it but never below 24 scaled units.
			int sideWidth = ui.A(172f), fitCell = (viewport.Width - ui.A(24f) - padding * 2 - 5 * gap - sideWidth - padding) / 6;
			if (fitCell < cell) cell = Math.Max(ui.A(24f), fitCell);
			int count = items.Count;
			// Ceiling division into rows of six: 13 items give (13 + 5) / 6 = 3 rows, and 0 items
			// still give 1 row.
			int rows = Math.Max(1, (count + 6 - 1) / 6);
			int visibleRows = Math.Clamp(rows, 2, 4);   // two rows by default, up to four
			int gridWidth = 6 * cell + 5 * gap;
			int gridHeight = visibleRows * cell + (visibleRows - 1) * gap;
			// The full scrollable height, which differs from gridHeight when there are more than
			// four rows. For example, 5 rows scroll within a 4-row window.
			int contentHeight = rows * (cell + gap) - gap;
			int headerHeight = ui.A(46f), infoHeight = ui.A(64f), buttonHeight = ui.A(46f);
			int panelWidth = padding + gridWidth + padding + sideWidth + padding;
			int panelHeight = headerHeight + gridHeight + ui.A(10f) + infoHeight + ui.A(10f) + buttonHeight + ui.A(12f);
			var offset = GetPanelOffset("recolor", panelWidth, panelHeight, viewport, 12);
			// The panel is centred in the viewport and then shifted by the offset the player
			// dragged it to, which is stored under the "recolor" key.
			var origin = new Vector2((viewport.Width - panelWidth) / 2f, (viewport.Height - panelHeight) / 2f) + offset;
			var panel = new Rectangle((int)origin.X, (int)origin.Y, panelWidth, panelHeight);
			ui.DrawDefaultPanel(panel);
			TryDragPanel("recolor", 60, new Rectangle(panel.X, panel.Y, panelWidth, headerHeight));
			ui.DrawTextCentered(Localize("수선하기"), new Rectangle(panel.X, panel.Y + ui.A(12f), padding + gridWidth + padding, ui.A(28f)), 19f, UiRenderer.TextLight);
			int gridX = panel.X + padding, gridY = panel.Y + headerHeight;
			var grid = new Rectangle(gridX, gridY, gridWidth, gridHeight);
			ui.ScrollArea(60000, grid, (float)contentHeight, ref scrollOffset7);
			var clip = ui.BeginClip(grid);
			bool pointerInGrid = UiRenderer.Contains(grid, pointerPosition);
			for (int index = 0; index < count; index++) {
				int column = index % 6, row = index / 6;
				var slot = new Rectangle(gridX + column * (cell + gap), gridY + row * (cell + gap) - (int)scrollOffset7, cell, cell);
				// Slots entirely above or below the clipped grid are skipped, so only visible rows
				// are drawn and can be hit-tested.
				if (slot.Bottom < grid.Y || slot.Y > grid.Bottom) continue;
				var item = items[index];
				bool hovered = pointerInGrid && UiRenderer.Contains(slot, pointerPosition);
				// A busy item is shown dimmed and cannot be selected. Material tracking counts as
				// busy only while the cooldown runs.
				bool isSelected = item.Id == lastSyncTick, busy = ContainsItem(item.Id) || IsMaterialTracked(item.Id);
				var frameColor = UiRenderer.BorderColor(isSelected, hovered);
				ui.RoundRect(slot, frameColor, ui.A(6f));
				var inner = new Rectangle(slot.X + ui.A(1f), slot.Y + ui.A(1f), slot.Width - ui.A(2f), slot.Height - ui.A(2f));
				ui.RoundGradient(inner, UiRenderer.CardFill(isSelected | hovered), UiRenderer.SlotBottomColor(isSelected | hovered), ui.A(5f), (byte)(isSelected | hovered ? 12 : 4));
				DrawPartSprite(slot, item.FileName, item.Number, item.HasCharge, busy);
				if (item.Location == "worn") ui.DrawText(Localize("착용"), new Vector2(slot.X + ui.A(2f), slot.Bottom - ui.A(12f)), 8f, UiRenderer.Cyan(230));
				if (hovered && !busy && clickPending && !ui.IsDragging && !isLocked) { ApplySnapshot(item); clickPending = false; }
			}
			if (count == 0) ui.DrawTextCentered(Localize("수선할 수 있는 옷이 없어요"), grid, 12f, new Color(150, 160, 180));
			ui.EndClip(clip);
			// gallery scroll rail
			float maxScroll = MathF.Max(0f, (float)(contentHeight - grid.Height));
			if (maxScroll > 0.5f) {
				int railWidth = ui.A(3f);
				var rail = new Rectangle(grid.Right - ui.A(5f), grid.Y + ui.A(6f), railWidth, grid.Height - ui.A(12f));
				ui.RoundRect(rail, UiRenderer.Premul(255, 255, 255, 26), railWidth);
				// The thumb is proportional to the visible fraction. For example, a 188-pixel rail
				// with a 200-pixel grid and 400-pixel content gives 94 pixels, with a floor of 20
				// scaled units.
				int thumbHeight = Math.Max(ui.A(20f), (int)(rail.Height * (grid.Height / MathF.Max(contentHeight, grid.Height))));
				int thumbY = rail.Y + (int)((rail.Height - thumbHeight) * (scrollOffset7 / maxScroll));
				ui.RoundRect(new Rectangle(rail.X, thumbY, rail.Width, thumbHeight), UiRenderer.Cyan(118), railWidth);
			}
			var info = new Rectangle(gridX, gridY + gridHeight + ui.A(10f), gridWidth, infoHeight);
			ui.RoundRect(info, UiRenderer.Steel(62), ui.A(8f));
			ui.RoundGradient(new Rectangle(info.X + ui.A(1f), info.Y + ui.A(1f), info.Width - ui.A(2f), info.Height - ui.A(2f)), UiRenderer.Premul(13, 18, 32, 150), UiRenderer.Premul(7, 10, 20, 142), ui.A(7f), (byte)4);
			if (selected != null) {
				ui.DrawText(selected.Name, new Vector2(info.X + ui.A(12f), info.Y + ui.A(10f)), 15f, Color.White);
				int remaining = Math.Max(0, selected.Durability);
				// Negative durability is shown as 0. The text turns red once no repairs remain.
				ui.DrawText(LocalizeFormat("남은 수선: {0}회", new object[] { remaining }), new Vector2(info.X + ui.A(12f), info.Y + ui.A(36f)), 13f, remaining > 0 ? new Color(255, 210, 120) : new Color(240, 120, 110));
			} else ui.DrawTextCentered(Localize("수선할 옷을 선택하세요"), info, 13f, new Color(145, 158, 174));
			int buttonY = panel.Bottom - buttonHeight - ui.A(12f), buttonWidth = (gridWidth - ui.A(10f)) / 2;
			bool locked = isLocked;
			if (ui.TextButton(new Rectangle(gridX, buttonY, buttonWidth, buttonHeight), Localize("뒤로"), 15f) && !locked) StopSession();
			// Repair needs a selection with durability left and a loaded recolor model, and the
			// panel must not be locked.
			bool canRepair = selected != null && selected.Durability > 0 && recolorModel != null && !locked;
			if (ui.TextButton(new Rectangle(gridX + buttonWidth + ui.A(10f), buttonY, buttonWidth, buttonHeight), Localize("수선하기"), 15f) && !locked) {
				// An exhausted item gets a notice instead of a request, even while offline.
				if (selected != null && selected.Durability <= 0) ShowNotification(Localize("더 이상 수선할 수 없어요"), null);
				else if (canRepair && IsOnline()) {
					string state = BuildStateJson();
					// An empty state string means every part was removed. Nothing is sent, and the
					// panel stays open so the player can restore a part with the color button.
					if (state.Length == 0) ShowNotification(Localize("남길 부위가 없어요 — 색상 버튼으로 부위를 되살려 주세요"), null);
					else { gameSession.RepairItem(selected.Id, state); StopSession(); }
				}
			}
			// ── right: preview + action buttons ──
			int sideX = gridX + gridWidth + padding, controlsHeight = recolorSlotIds.Count > 1 ? ui.A(96f) : ui.A(56f);
			// The preview takes the full column height minus the control rows below it. The
			// controls need two rows when slot arrows are shown and one row otherwise.
			int previewHeight = panelHeight - headerHeight - ui.A(12f) - controlsHeight;
			var preview = new Rectangle(sideX, gridY, sideWidth, previewHeight);
			// Runs before the buttons beneath it, so a click inside the preview is consumed there
			// first.
			HandleWardrobeClick(preview);
			int rowHeight = ui.A(34f), rowY = preview.Bottom + ui.A(6f), arrowWidth = ui.A(40f);
			int slotIndex = CurrentSlot();
			if (recolorSlotIds.Count > 1) {
				if (ui.TextButton(new Rectangle(sideX, rowY, arrowWidth, rowHeight), "◀", 15f) && !locked) CycleSlot(-1);
				if (ui.TextButton(new Rectangle(sideX + sideWidth - arrowWidth, rowY, arrowWidth, rowHeight), "▶", 15f) && !locked) CycleSlot(1);
				rowY += rowHeight + ui.A(6f);
			}
			int halfWidth = (sideWidth - ui.A(6f)) / 2;
			if (ui.TextButton(new Rectangle(sideX, rowY, halfWidth, rowHeight), Localize("색상"), 13f) && slotIndex >= 0 && !locked) OpenColorDialog(slotIndex);
			// Delete zeroes the slot value and clears its color. It also ends any blink highlight
			// by resetting lastMoveTick.
			if (ui.TextButton(new Rectangle(sideX + halfWidth + ui.A(6f), rowY, halfWidth, rowHeight), Localize("삭제"), 13f) && slotIndex >= 0 && recolorModel != null && !locked) { recolorModel.SetSlot(slotIndex, 0); recolorModel.ClearSlot(slotIndex); lastMoveTick = 0; }
		}

		/// <summary>
		/// Returns the slot id at the current position, or -1 when no slots are recolorable.
		/// Callers treat -1 as "no slot".
		/// </summary>
		private int CurrentSlot() {
			if (recolorSlotIds.Count == 0) return -1;
			// recolorSlotIds can shrink between frames, so the stored position is clamped on every read.
			moveCount = Math.Clamp(moveCount, 0, recolorSlotIds.Count - 1);
			return recolorSlotIds[moveCount];
		}

		private void CycleSlot(int step) {
			if (recolorSlotIds.Count == 0) return;
			// Adding Count before the modulo keeps the result non-negative. With 3 slots, stepping
			// -1 from position 0 gives (0 - 1 + 3) % 3 = 2.
			moveCount = (moveCount + step + recolorSlotIds.Count) % recolorSlotIds.Count;
			// Opens a 1.5-second window in which DrawAvatarPreview blinks the newly chosen slot.
			lastMoveTick = Environment.TickCount64 + 1500;
		}

		/// <summary>
		/// Captures the slot's color, offsets and slot value before the picker opens, so that
		/// cancelling can put them back.
		/// </summary>
		private void OpenColorDialog(int slot) {
			if (recolorModel == null || isLocked) return;
			var parts = recolorModel;
			var originalColor = parts.GetColor(slot);
			var partOffset = parts.GetOffsets(slot);
			var priority = parts.GetSlot(slot);
			var rgb = originalColor ?? ((byte)255, (byte)255, (byte)255);
			// An uncoloured slot starts as white. The components are packed as 0xRRGGBB, so (255,
			// 128, 0) becomes 0xFF8000.
			uint color = ((uint)rgb.Item1 << 16) | ((uint)rgb.Item2 << 8) | rgb.Item3;
			// The same callback is used for both live and confirmed changes. After setting the
			// color it re-applies the captured offsets and slot value, so those keep their values
			// from when the dialog opened.
			Action<uint> applyColor = value => { parts.SetColor(slot, (byte)(value >> 16), (byte)(value >> 8), (byte)value); parts.SetOffsets(slot, partOffset.Item1, partOffset.Item2); parts.SetSlot(slot, priority); };
			// Cancel restores the original color, or clears the slot if it had none, and then
			// restores the offsets and slot value.
			OpenColorPicker(Localize("부위 색상"), color, applyColor, applyColor, () => { if (originalColor is { } o) parts.SetColor(slot, o.r, o.g, o.b); else parts.ClearSlot(slot); parts.SetOffsets(slot, partOffset.Item1, partOffset.Item2); parts.SetSlot(slot, priority); }, true, partOffset);
		}

		/// <summary>
		/// Writes a fragment with a leading comma, so the caller must already have written an
		/// earlier entry. Index 2 with (80, 120) appends ,"s[2]":"80","v[2]":"120", and (100, 100)
		/// appends nothing.
		/// </summary>
		internal static void AppendBoostJson(System.Text.StringBuilder sb, int index, (int, int) boost) {
			if (boost.Item1 == 100 && boost.Item2 == 100) return;   // defaults stay out of the card
			sb.Append($",\"s[{index}]\":\"{boost.Item1}\",\"v[{index}]\":\"{boost.Item2}\"");
		}

		/// <summary>
		/// Uses the position, scale and frame saved by the last DrawAvatarPreview, and returns -1
		/// when no preview was drawn this frame.
		/// </summary>
		private int HitTestRepairLayer(Vector2 point) => hasPreview ? HitTestFrames(layers.GetFrames((uint)recolorModel.StateKey(), previewColor, true, -1), point, previewX, previewY, previewScale) : -1;

		private void HandleWardrobeClick(Rectangle bounds) {
			if (!DrawAvatarPreview(bounds)) return;
			if (!isLocked && UiRenderer.Contains(bounds, pointerPosition) && clickPending && !ui.IsDragging) {
				clickPending = false;
				int slot = HitTestRepairLayer(pointerPosition);
				// Clicking a recolorable, non-empty layer selects that slot, stops the blink and
				// opens its color dialog. A click anywhere else steps the variant left or right,
				// depending on which half of the preview was clicked.
				if (slot >= 0 && recolorSlotIds.Contains(slot) && recolorModel.GetSlot(slot) != 0) { moveCount = recolorSlotIds.IndexOf(slot); lastMoveTick = 0; OpenColorDialog(slot); }
				else CycleVariant(pointerPosition.X < bounds.X + bounds.Width / 2f ? -1 : 1);
			}
		}

		private void CycleVariant(int step) {
			// An initialHints value not found in SlotOrder is treated as position 0 before
			// stepping, and the step wraps in both directions.
			int index = Array.IndexOf(SlotOrder, initialHints);
			if (index < 0) index = 0;
			initialHints = SlotOrder[(index + step + SlotOrder.Length) % SlotOrder.Length];
		}

		private bool DrawAvatarPreview(Rectangle bounds) {
			ui.RoundRect(bounds, UiRenderer.Steel(70), ui.A(8f));
			ui.RoundGradient(new Rectangle(bounds.X + ui.A(1f), bounds.Y + ui.A(1f), bounds.Width - ui.A(2f), bounds.Height - ui.A(2f)), new Color(38, 22, 66, 200), new Color(12, 8, 28, 200), ui.A(7f), (byte)8);
			// Cleared first so that any early return below turns off hit-testing for this frame.
			hasPreview = false;
			if (recolorModel == null || layers == null || frameTable == null) { ui.DrawTextCentered(Localize("옷을 선택하세요"), bounds, 12f, new Color(150, 160, 180)); return false; }
			uint bodyId = (uint)recolorModel.StateKey();
			bool flag = recolorModel.IsActive();
			// If the current variant has no parts, variant 2 is tried before giving up.
			var frames = frameTable.GetPartIds(bodyId, initialHints, flag) ?? frameTable.GetPartIds(bodyId, 2, flag);
			if (frames == null || frames.Length == 0) return false;
			uint frame = frames[frameIndex % frames.Length];
			var sprites = layers.GetFrames(bodyId, frame, true, -1);
			if (sprites == null || sprites.Count == 0) return false;
			var frameBounds = ComputeFrameBounds(frameTable.RenderFrames(bodyId, frame, flag, recolorModel));
			if (frameBounds.Width <= 0 || frameBounds.Height <= 0) return false;
			float scale = 1.4f * (ui.A(100f) / 100f), maxWidth = frameBounds.Width, maxHeight = frameBounds.Height;
			// Uses the largest bounds over all animation frames, so the scale stays the same while
			// frames cycle and the avatar does not pulse in size.
			foreach (uint other in frames) {
				var otherBounds = ComputeFrameBounds(frameTable.RenderFrames(bodyId, other, flag, recolorModel));
				if (otherBounds.Width > maxWidth) maxWidth = otherBounds.Width;
				if (otherBounds.Height > maxHeight) maxHeight = otherBounds.Height;
			}
			float fitScale = MathF.Min((bounds.Width - ui.A(12f)) / (float)maxWidth, (bounds.Height - ui.A(12f)) / (float)maxHeight);
			// The fit only ever shrinks the base scale of 1.4 times the UI scale, and it is
			// ignored when the bounds are too small to give a positive value.
			if (fitScale > 0 && fitScale < scale) scale = fitScale;
			float drawX = bounds.X + bounds.Width / 2f - (frameBounds.X + frameBounds.Width / 2f) * scale;
			float drawY = bounds.Y + bounds.Height / 2f - (frameBounds.Y + frameBounds.Height / 2f) * scale;
			long now = Environment.TickCount64;
			int highlightSlot = now < lastMoveTick ? CurrentSlot() : -1;
			// While the blink window is open, the highlight toggles every 150 ms.
			bool blinkOn = highlightSlot >= 0 && (now / 150) % 2 == 0;
			previewX = drawX; previewY = drawY; previewScale = scale; previewColor = frame; hasPreview = true;
			DrawPreviewSprites(bounds, sprites, drawX, drawY, scale, blinkOn ? highlightSlot : -1, 1f);
			return true;
		}

		// ── material selection ──
		private bool IsCooldownActive2() => cooldownEnd != 0 && Environment.TickCount64 < cooldownEnd;

		private void ClearMaterials() { materialIds.Clear(); materialCounts.Clear(); }

		/// <summary>
		/// Entries added without an active job live only in the list, one entry per unit, so they
		/// are counted by occurrences. Counted entries come from the dictionary.
		/// </summary>
		private int CountMaterial(long id) => materialCounts.TryGetValue(id, out var amount) ? amount : materialIds.FindAll(p => p == id).Count;

		/// <summary>
		/// Without an active job, each call adds one unit as a list entry, up to 3 entries and at
		/// most the item's quantity. With a job, ids are distinct, at most 3, and counted in the
		/// dictionary.
		/// </summary>
		private void TrackMaterial(Item item, bool all) {
			if (!HasActiveJob()) {
				if (CountMaterial(item.Id) < item.Quantity && materialIds.Count < 3) materialIds.Add(item.Id);
				return;
			}
			if (!materialCounts.TryGetValue(item.Id, out var amount))
				{ if (materialIds.Count >= 3) return; materialIds.Add(item.Id); }
			// With a quantity of 5 and 2 already counted, a single add gives 3, while `all` jumps
			// straight to 5.
			materialCounts[item.Id] = all ? item.Quantity : Math.Min(item.Quantity, amount + 1);
		}

		/// <summary>
		/// Removes the entry at that position together with its count. An index out of range is
		/// ignored.
		/// </summary>
		private void RemoveMaterialAt(int index) {
			if (index < 0 || index >= materialIds.Count) return;
			materialCounts.Remove(materialIds[index]);
			materialIds.RemoveAt(index);
		}

		/// <summary>
		/// Returns null when nothing is counted. Otherwise it returns one level per listed id in
		/// list order, each at least 1.
		/// </summary>
		private List<int> BuildMaterialLevels() {
			if (materialCounts.Count == 0) return null;
			var levels = new List<int>(materialIds.Count);
			foreach (var id in materialIds) levels.Add(Math.Max(1, materialCounts.GetValueOrDefault(id, 1)));
			return levels;
		}

		private bool IsMaterialTracked(long id) { if (!IsCooldownActive2()) return false; foreach (long tracked in materialIds) if (tracked == id) return true; return false; }

		private bool HasBlockingEffect() { foreach (var entry in jobs) if (entry.strength is >= 4 and <= 6) return true; return false; }

		// ── craft facts the UI reads ──
		private static bool CanRepairItem(Item item) => item.FileName == "y" && item.DefId is >= 79 and <= 92 && item.DefId is not 85 and not 89 && item.Location != "worn";
		/// <summary>
		/// Starts a job, where the default id 0 means none. Materials survive only if a cooldown is
		/// still running.
		/// </summary>
		private void BeginRepairJob(long jobId = 0) { activeJobId = jobId; refineMode = true; cooldownNotified = false; if (!IsCooldownActive2()) { cooldownEnd = 0; ClearMaterials(); } }

		private string GetMaterialSummary() {
			// With no job, shows how many of the 3 entries are used. Otherwise it shows the summed
			// unit count, with a platform-specific hint about taking a whole stack.
			if (!HasActiveJob()) return LocalizeFormat("재료 {0}/{1}", new object[] { materialIds.Count, 3 });
			int total = 0;
			foreach (long id in materialIds) total += CountMaterial(id);
			if (!IsMobilePlatform()) return LocalizeFormat("재료 {0}개 · 우클릭하면 묶음 전부 · 결과물은 귀속(교환 불가)", new object[] { total });
			return LocalizeFormat("재료 {0}개 · 꾸욱 누르면 묶음 전부 · 결과물은 귀속(교환 불가)", new object[] { total });
		}

		// the big action button reads per phase
		private string GetJobTimeLabel(bool idle) {
			if (idle || !HasActiveJob()) return Localize("정제");
			// A positive id marks an item-based job. Only the timed job (-1) shows a countdown.
			if (activeJobId != -1) return Localize("정제기");
			long secondsLeft = jobEndUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			// Picks the largest whole unit, so 90000 s shows 1 day, 5400 s shows 1 hour, and
			// anything under two minutes shows 1 minute.
			string remaining = secondsLeft >= 86400 ? LocalizeFormat("{0}일 남음", new object[] { secondsLeft / 86400 }) : secondsLeft >= 3600 ? LocalizeFormat("{0}시간 남음", new object[] { secondsLeft / 3600 }) : LocalizeFormat("{0}분 남음", new object[] { Math.Max(1L, secondsLeft / 60) });
			return Localize("즉시 정제") + " · " + remaining;
		}

		/// <summary>
		/// Has side effects: an expired timed job, or a job whose item has left the inventory, is
		/// reset to 0. Its materials are cleared unless a cooldown is running.
		/// </summary>
		private bool HasActiveJob() {
			if (activeJobId == 0) return false;
			if (activeJobId == -1) {
				if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() < jobEndUnix) return true;
				activeJobId = 0; if (!IsCooldownActive2()) ClearMaterials(); return false;
			}
			foreach (var item in inventory.Items) if (item.Id == activeJobId) return true;
			activeJobId = 0; if (!IsCooldownActive2()) ClearMaterials(); return false;
		}

		/// <summary>
		/// Does nothing outside a running cooldown. It re-arms the notification flag before asking
		/// the session, if present, to flush.
		/// </summary>
		private void FlushPendingRepair() {
			if (!IsCooldownActive2()) return;
			cooldownNotified = false;
			gameSession?.FlushRepair();
		}

		// ── craft result ──
		private void HandleJobStateMessage(System.Text.Json.JsonElement message) {
			// A missing or null "state" becomes an empty string, which matches no case and is
			// ignored.
			string state = message.TryGetProperty("state", out var stateElement) ? stateElement.GetString() ?? "" : "";
			switch (state) {
				case "start":
					// Defaults to 30 seconds. For example, 45 gives cooldownMs 45000 and sets
					// cooldownEnd 45000 ms ahead of the current tick count.
					int seconds = message.TryGetProperty("secs", out var secondsElement) ? secondsElement.GetInt32() : 30;
					cooldownMs = Math.Max(1, seconds * 1000);
					cooldownEnd = Environment.TickCount64 + seconds * 1000L;
					ShowNotification(LocalizeFormat("정제를 시작했어요 — {0}초 뒤에 알려드릴게요", new object[] { seconds }), null);
					break;
				case "done": case "fail": case "cancel":
					// Any terminal state ends the cooldown and drops all tracked materials.
					cooldownEnd = 0; cooldownNotified = false; ClearMaterials();
					break;
			}
		}
	}
}

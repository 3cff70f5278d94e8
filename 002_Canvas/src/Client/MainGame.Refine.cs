/*
 * Draws a material-refining window, a lane-based stitching minigame and a few smaller panels, all
 * as a partial of MainGame that reads and writes the game's shared fields directly. The refine
 * window rebuilds a slot cache from the inventory, lets the player pick materials by tap or by a
 * half-second hold, and hands the picks to Listener; while a refine runs it shows only progress
 * and cancel controls. GenerateLanes fills the TileFlags note grid, the scroll interval and the
 * progress target that DrawForgeScreen2 then reads each frame. DrawForgeScreen2 scrolls rows,
 * scores presses against notes and ends the task at the target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using FontStashSharp;
using StbImageSharp;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;

namespace Client
{
	public partial class MainGame : Game
	{
		private void DrawRefineWindow(Viewport viewport)
		{
			// The slot cache is rebuilt only when inventory.A() differs from slotCacheVersion, and
			// Array.Clear first empties slots whose items are gone.
			if (slotCacheVersion != inventory!.A())
			{
				slotCacheVersion = inventory.A();
				Array.Clear(inventorySlots!);
				foreach (global::b.Item item in inventory.a())
				{
					// The uint cast rejects negative and too-large indexes in one comparison,
					// since -1 becomes 4294967295.
					if ((uint)item.B < (uint)inventorySlots!.Length)
					{
						inventorySlots[item.B] = item;
					}
				}
			}
			cellSize = 0;
			bool refining = this.IsRefining();
			int slotSize = ui.A(46f);
			int slotGap = ui.A(5f);
			// Six columns with five gaps between them; with slotSize 46 and slotGap 5 this is 301.
			int gridWidth = 6 * slotSize + 5 * slotGap;
			int panelWidth = Math.Min(gridWidth + ui.A(32f), viewport.Width - ui.A(16f));
			int materialSize = ui.A(52f);
			// While refining, the panel is a fixed short height; otherwise it fits the title, the
			// material row, five grid rows and the footer, and either way it is capped to the
			// viewport less a margin.
			int panelHeight = (refining ? Math.Min(ui.A(300f), viewport.Height - ui.A(24f)) : Math.Min(ui.A(70f) + materialSize + ui.A(16f) + 5 * (slotSize + slotGap) + ui.A(64f), viewport.Height - ui.A(24f)));
			Vector2 offset = this.GetPanelPosition("refine", panelWidth, panelHeight, viewport, 12);
			// The panel is centred in the viewport and then shifted by the drag offset stored
			// under the "refine" key.
			Rectangle panel = new Rectangle((viewport.Width - panelWidth) / 2 + (int)offset.X, (viewport.Height - panelHeight) / 2 + (int)offset.Y, panelWidth, panelHeight);
			lastPanelBounds = panel;
			if (screen == ScreenState.Grid)
			{
				blockedArea = panel;
			}
			ui.f(panel);
			// Only the top strip of the panel, 34 units high, is passed as the drag handle.
			this.TryDragPanel("refine", 59, new Rectangle(panel.X, panel.Y, panelWidth, ui.A(34f)));
			int contentX = panel.X + ui.A(16f);
			int contentWidth = panelWidth - ui.A(32f);
			ui.A(this.GetRefineStatusText(refining), new Rectangle(panel.X, panel.Y + ui.A(10f), panelWidth, ui.A(26f)), 17f, global::b.UiRenderer.TextLight);
			if (refining)
			{
				// Remaining time is clamped at zero once refineEndTick has passed.
				long remainingMs = Math.Max(0L, refineEndTick - Environment.TickCount64);
				// A zero duration gives 0 instead of dividing by zero; with a 10000 ms duration
				// and 2500 ms left, progress is 0.75.
				float progress = ((refineDurationMs > 0) ? (1f - (float)remainingMs / (float)refineDurationMs) : 0f);
				progress = Math.Clamp(progress, 0f, 1f);
				int materialY = panel.Y + ui.A(44f);
				int materialStep = materialSize + ui.A(10f);
				// Centres three slots: their total width is three steps minus the one trailing
				// gap.
				int materialX = contentX + (contentWidth - (3 * materialStep - ui.A(10f))) / 2;
				for (int slot = 0; slot < 3; slot++)
				{
					Rectangle materialRect = new Rectangle(materialX + slot * materialStep, materialY, materialSize, materialSize);
					ui.A(materialRect, new Color(0, 0, 0, 210));
					ui.a(materialRect, global::b.UiRenderer.Steel(120), ui.A(1f));
					// Slots past the number of chosen materials stay empty, as do ids that
					// FindItem3 cannot resolve.
					if (slot < materialIds.Count)
					{
						global::b.Item? material = this.FindItem3(materialIds[slot]);
						if (material != null)
						{
							this.DrawStackItem(materialRect, material);
						}
					}
				}
				int statusY = materialY + materialSize + ui.A(10f);
				ui.A(this.dop("정제 중…"), new Rectangle(panel.X, statusY, panelWidth, ui.A(24f)), 15f, global::b.UiRenderer.C(255));
				Rectangle progressBar = new Rectangle(contentX, statusY + ui.A(32f), contentWidth, ui.A(14f));
				ui.A(progressBar, global::b.UiRenderer.B(180), progressBar.Height / 2);
				int fillWidth = (int)((float)progressBar.Width * progress);
				// Fills of 2 or fewer are skipped.
				if (fillWidth > 2)
				{
					ui.A(new Rectangle(progressBar.X, progressBar.Y, fillWidth, progressBar.Height), global::b.UiRenderer.C(200), progressBar.Height / 2);
				}
				// Adding 999 rounds seconds up: 1001 ms shows 2, 1000 ms shows 1, 0 ms shows 0.
				ui.A(this.A("{0}초 남음", (remainingMs + 999) / 1000), new Rectangle(panel.X, progressBar.Bottom + ui.A(8f), panelWidth, ui.A(20f)), 13f, Color.White);
				ui.a(cancelConfirming ? this.dop("취소하면 넣은 재료는 돌아오지 않고 결과물도 없어요. 정말 취소할까요?") : this.dop("창을 닫아도 정제는 계속돼요. 끝나면 알려드릴게요."), new Rectangle(contentX, progressBar.Bottom + ui.A(32f), contentWidth, ui.A(36f)), 11.5f, cancelConfirming ? new Color(255, 208, 140) : new Color(170, 182, 198));
				int buttonHeight = ui.A(38f);
				int buttonWidth = (contentWidth - ui.A(10f)) / 2;
				int buttonY = panel.Bottom - buttonHeight - ui.A(12f);
				// Cancelling takes two clicks: the first sets cancelConfirming, and only the
				// confirm button calls FinishRefine, while the other button clears the flag.
				if (cancelConfirming)
				{
					if (ui.b(new Rectangle(contentX, buttonY, buttonWidth, buttonHeight), this.dop("아니요"), 15f))
					{
						cancelConfirming = false;
					}
					if (ui.b(new Rectangle(contentX + buttonWidth + ui.A(10f), buttonY, buttonWidth, buttonHeight), this.dop("취소 확정"), 15f))
					{
						this.FinishRefine();
					}
				}
				else
				{
					if (ui.b(new Rectangle(contentX, buttonY, buttonWidth, buttonHeight), this.dop("정제 취소"), 15f))
					{
						cancelConfirming = true;
					}
					if (ui.b(new Rectangle(contentX + buttonWidth + ui.A(10f), buttonY, buttonWidth, buttonHeight), this.dop("닫기 (계속 진행)"), 15f))
					{
						// Closing hides the window and leaves refineEndTick untouched.
						refineActive = false;
						cancelConfirming = false;
						screen = ScreenState.Idle;
					}
				}
				// Returning here keeps the material picker below from drawing while a refine runs.
				return;
			}
			int rowY = panel.Y + ui.A(40f);
			int slotStep = materialSize + ui.A(10f);
			int slotsX = contentX + (contentWidth - (3 * slotStep - ui.A(10f))) / 2;
			// Removal waits until after the loop, so materialIds does not shift while the loop
			// still indexes it.
			int removeIndex = -1;
			for (int slot = 0; slot < 3; slot++)
			{
				Rectangle slotRect = new Rectangle(slotsX + slot * slotStep, rowY, materialSize, materialSize);
				ui.A(slotRect, new Color(0, 0, 0, 210));
				ui.a(slotRect, global::b.UiRenderer.Steel(120), ui.A(1f));
				if (slot < materialIds.Count)
				{
					global::b.Item? material = this.FindItem3(materialIds[slot]);
					if (material != null)
					{
						this.DrawStackItem(slotRect, material);
					}
					int count;
					// The count badge appears only when SeenKeys holds more than one for this
					// material id.
					if (SeenKeys.TryGetValue(materialIds[slot], out count) && count > 1)
					{
						ui.A($"x{count}", new Vector2(slotRect.X + ui.A(3f), slotRect.Bottom - ui.A(16f)), 11f, global::b.UiRenderer.C(255));
					}
					// A click made while not dragging, or a pending allowAutoEquip, picks the
					// slot; both flags are cleared so one input acts once.
					if (!refining && global::b.UiRenderer.A(slotRect, pointerPosition) && ((clickPending && !ui.IsDragging) || allowAutoEquip))
					{
						clickPending = false;
						allowAutoEquip = false;
						removeIndex = slot;
					}
				}
			}
			if (removeIndex >= 0)
			{
				this.RemoveMaterialAt(removeIndex);
			}
			rowY += materialSize + ui.A(6f);
			string statusText = ((!refining) ? this.GetMaterialStatusText() : this.A("정제 중… {0}초 남음", Math.Max(0L, (refineEndTick - Environment.TickCount64 + 999) / 1000)));
			ui.A(statusText, new Rectangle(panel.X, rowY, panelWidth, ui.A(16f)), 10f, refining ? global::b.UiRenderer.C(255) : new Color(170, 182, 198));
			rowY += ui.A(18f);
			int gridX = contentX + (contentWidth - gridWidth) / 2;
			// canHold gates both hold-to-add and the add-all path on a tap.
			bool canHold = this.IsRefineValid();
			bool holding = false;
			// DrawItemScrollbar returns the first visible row for a grid of 6 columns and 5
			// visible rows; with firstRow 2 the loop covers indexes 12 to 41, also capped by
			// VisibleSlotCount.
			int firstRow = this.DrawItemScrollbar(new Rectangle(gridX, rowY, gridWidth, 5 * (slotSize + slotGap)), 6, slotSize + slotGap, 5);
			for (int index = firstRow * 6; index < (firstRow + 5) * 6 && index < this.VisibleSlotCount(); index++)
			{
				// Column is index % 6, and the row is index / 6 counted from firstRow.
				Rectangle cell = new Rectangle(gridX + index % 6 * (slotSize + slotGap), rowY + (index / 6 - firstRow) * (slotSize + slotGap), slotSize, slotSize);
				ui.A(cell, global::b.UiRenderer.B(150), ui.A(6f));
				global::b.Item item = inventorySlots![index];
				if (item == null)
				{
					continue;
				}
				bool usable = this.CanRepairGarment(item);
				int used = this.CountMaterial(item.A);
				this.DrawStackItem(cell, item);
				if (!usable)
				{
					ui.A(cell, new Color(0, 0, 0, 160));
				}
				// left is item.a minus the number already chosen and can reach zero or below.
				int left = item.a - used;
				if (used > 0)
				{
					// The overlay is darker, 150 against 110, once nothing is left.
					ui.A(cell, new Color(0, 0, 0, (left <= 0) ? 150 : 110));
					int checkSize = (int)((float)cell.Width * 0.34f);
					ui.B(new Rectangle(cell.X + ui.A(2f), cell.Y + ui.A(2f), checkSize, checkSize));
					string usedText = $"{used}";
					// fallbackFontSystem is used before fontSystem, at no less than size 12; with
					// neither font, the plain text call below is used instead.
					SpriteFontBase? font = (fallbackFontSystem ?? fontSystem)?.GetFont(Math.Max(12, (float)ui.A(15f)));
					if (font != null)
					{
						Vector2 textSize = font.MeasureString(usedText);
						Vector2 textPosition = new Vector2((float)cell.X + ((float)cell.Width - textSize.X) / 2f, (float)cell.Y + ((float)cell.Height - textSize.Y) / 2f);
						// The shadow is drawn first, offset by one pixel, so the main text sits
						// over it.
						spriteBatch.DrawString(font, usedText, textPosition + new Vector2(1f, 1f), new Color(0, 0, 0, 200), 0f, default(Vector2));
						spriteBatch.DrawString(font, usedText, textPosition, global::b.UiRenderer.C(255), 0f, default(Vector2));
					}
					else
					{
						ui.A(usedText, cell, 15f, global::b.UiRenderer.C(255));
					}
				}
				if (item.a > 1)
				{
					ui.A($"{left}", new Vector2(cell.Right - ui.A(14f), cell.Bottom - ui.A(15f)), 10f, (used > 0) ? new Color(255, 224, 130) : Color.White);
				}
				// Taps add only usable items that still have some left; addAll is true only for
				// auto-equip input when holding is allowed.
				if (usable && used < item.a && !refining && global::b.UiRenderer.A(cell, pointerPosition) && ((clickPending && !ui.IsDragging) || allowAutoEquip))
				{
					bool addAll = canHold && allowAutoEquip;
					clickPending = false;
					allowAutoEquip = false;
					this.RecordMaterial(item, addAll);
				}
				// A hold counts only while both the press origin and the current pointer are
				// inside the same cell, so sliding off cancels it.
				if (canHold && usable && !refining && pointerDown && !ui.IsDragging && global::b.UiRenderer.A(cell, clickPosition) && global::b.UiRenderer.A(cell, pointerPosition))
				{
					holding = true;
					// Moving to a different item restarts the hold timer.
					if (holdTargetId != item.A)
					{
						holdTargetId = item.A;
						holdStartTime = elapsedSeconds;
						holdFired = false;
					}
					// A full hold is 0.5 s; at 0.3 s progress is 0.6, and the bar fills 60 percent
					// of the cell width.
					float holdProgress = (elapsedSeconds - holdStartTime) / 0.5f;
					if (!holdFired && used < item.a)
					{
						if (holdProgress >= 1f)
						{
							// holdFired makes a hold add at most once until the pointer leaves or
							// is released.
							holdFired = true;
							this.RecordMaterial(item, true);
							this.ResetInteractionState();
						}
						else if (holdProgress > 0.25f)
						{
							int barHeight = Math.Max(2, ui.A(3f));
							ui.A(new Rectangle(cell.X + ui.A(3f), cell.Bottom - barHeight - ui.A(2f), (int)((float)(cell.Width - ui.A(6f)) * Math.Clamp(holdProgress, 0f, 1f)), barHeight), global::b.UiRenderer.C(230), barHeight);
						}
					}
				}
			}
			// When no cell was held this frame, tracking resets so the next press starts from
			// zero.
			if (!holding)
			{
				holdTargetId = 0L;
				holdFired = false;
			}
			int footerHeight = ui.A(38f);
			int footerWidth = (contentWidth - ui.A(10f)) / 2;
			int footerY = panel.Bottom - footerHeight - ui.A(12f);
			if (ui.b(new Rectangle(contentX, footerY, footerWidth, footerHeight), this.dop("뒤로"), 15f))
			{
				refineActive = false;
				if (!refining)
				{
					this.ClearMaterials();
				}
				// The screen returns to Idle only when pendingJobId is -1; otherwise it is left as
				// it is.
				if (pendingJobId == -1)
				{
					screen = ScreenState.Idle;
				}
			}
			Rectangle refineButton = new Rectangle(contentX + footerWidth + ui.A(10f), footerY, footerWidth, footerHeight);
			if (refining)
			{
				ui.A(refineButton, global::b.UiRenderer.B(150), ui.A(6f));
				ui.A(this.A("{0}초…", Math.Max(0L, (refineEndTick - Environment.TickCount64 + 999) / 1000)), refineButton, 13f, new Color(170, 182, 198));
			}
			else if (ui.b(refineButton, this.dop("정제하기"), 15f) && materialIds.Count > 0)
			{
				// The button has no effect with no materials chosen, and nothing is sent when
				// Listener is null.
				Listener?.A(materialIds, pendingJobId, this.BuildMaterialCounts());
			}
		}
		private void GenerateLanes(int tier, int startPercent = 0)
		{
			// Both grids are 10 lanes by 1000 rows; TileFlags holds notes and TileHeights holds
			// hit marks, cleared by the new allocation.
			TileFlags = new byte[10, 1000];
			TileHeights = new byte[10, 1000];
			cursorRow = 25;
			scrollAccumulator = 0f;
			tickAccumulator2 = 0f;
			selectedLane = 2;
			pressState = 0;
			clickSoundTimer = 0f;
			float interval;
			if (tier >= 5)
			{
				interval = 0.25f;
			}
			else
			{
				switch (tier)
				{
				default:
					interval = 0.5f;
					break;
				case 3:
					interval = 0.4f;
					break;
				case 4:
					interval = 0.35f;
					break;
				}
			}
			// FadeAlpha is the seconds per row that DrawForgeScreen2 uses to scroll: 0.25 from
			// tier 5, 0.35 at tier 4, 0.4 at tier 3, otherwise 0.5.
			FadeAlpha = interval;
			progressMax = tier switch
			{
				>= 5 => 450, 
				4 => 330, 
				_ => 250, 
			};
			// startPercent is clamped to 0 to 50 and multiplied before dividing; tier 4 with 30
			// gives 330 * 30 / 100 = 99.
			progressValue = progressMax * Microsoft.Xna.Framework.MathHelper.Clamp(startPercent, 0, 50) / 100;
			Random random = Random.Shared;
			int row = 20;
			// Each run takes one random lane for 3 to 6 rows, followed by a gap of 1 to 3 rows, so
			// no row gets more than one note.
			while (row < 990)
			{
				int lane = random.Next(0, 10);
				int length = random.Next(3, 7);
				TileFlags[lane, row] = 1;
				for (int step = 0; step < length && row + step < 1000; step++)
				{
					// Lane 0 and even lanes get 2 and odd lanes get 1, matching the left and right
					// press lanes that DrawForgeScreen2 derives.
					TileFlags[lane, row + step] = (byte)((lane != 0) ? (2 - lane % 2) : 2);
				}
				row += length + random.Next(1, 4);
			}
		}
		private void DrawForgeScreen2(Viewport viewport, float deltaSeconds)
		{
			AnimationState layout = default(AnimationState);
			layout.Owner = this;
			int buttonWidth = (IsMobilePlatform() ? 140 : 96);
			int buttonHeight = (IsMobilePlatform() ? 84 : 68);
			int footerHeight = buttonHeight + 12;
			int designHeight = 324 + footerHeight;
			Rectangle panel = this.DrawPanel(viewport, this.dop("의장이"), 334, designHeight);
			// Speed is never below 1, even when the panel is smaller than the design height.
			layout.Speed = Math.Max(1f, (float)panel.Height / (float)ui.A((float)designHeight));
			(float, int, int) fit = this.FitImage(panel, 318, 277, this.ScaleValue(footerHeight, ref layout));
			// layout.Progress acts as the design-to-screen scale: pointer offsets are divided by
			// it and fallback sizes multiplied by it.
			layout.Progress = fit.Item1;
			layout.Frames = fit.Item2;
			layout.Repeat = fit.Item3;
			bool hasTexture = this.GetTextures().A("j0017", 1) != null;
			Rectangle board = this.ScaleRect(22f, 10f, 275f, 200f, ref layout);
			if (hasTexture)
			{
				this.DrawTexture("j0017", 1, board);
			}
			else
			{
				ui.A(board, new Color((byte)30, (byte)26, (byte)40, (byte)235), ui.A(6f));
			}
			scrollAccumulator += deltaSeconds;
			// The while loop catches up after long frames; with FadeAlpha 0.25 and a 0.6 s frame
			// the cursor moves two rows and 0.1 s carries over.
			while (scrollAccumulator >= FadeAlpha)
			{
				scrollAccumulator -= FadeAlpha;
				cursorRow++;
			}
			// Past row 990 the cursor wraps back to 25, so the chart repeats.
			if (cursorRow > 990)
			{
				cursorRow = 25;
			}
			if (global::b.UiRenderer.A(board, pointerPosition))
			{
				float localX = (pointerPosition.X - (float)board.X) / layout.Progress;
				// Pointer x in design units picks a lane pair at 55, 105, 160 and 215; for
				// example, 120 gives pair 2.
				selectedLane = ((localX < 55f) ? 0 : ((localX < 105f) ? 1 : ((localX < 160f) ? 2 : ((!(localX < 215f)) ? 4 : 3))));
			}
			MouseState mouse = Mouse.GetState();
			KeyboardState keyboard = Keyboard.GetState();
			bool leftKey = !isPendingClose && this.IsKeyPressed(keyboard, Keys.OemComma);
			bool rightKey = !isPendingClose && this.IsKeyPressed(keyboard, Keys.OemPeriod);
			// pressState is 1 for a left press on the board or the comma key, 2 for a right press
			// or the period key, keeps 3, and is otherwise 0.
			pressState = (((mouse.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed && global::b.UiRenderer.A(board, pointerPosition)) || leftKey) ? 1 : ((mouse.RightButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed || rightKey) ? 2 : ((pressState == 3) ? 3 : 0)));
			int scaledButtonWidth = this.ScaleValue(buttonWidth, ref layout);
			int scaledButtonHeight = this.ScaleValue(buttonHeight, ref layout);
			int buttonY = panel.Bottom - scaledButtonHeight - this.ScaleValue(6, ref layout);
			Rectangle leftButton = new Rectangle(panel.X + panel.Width / 2 - scaledButtonWidth - this.ScaleValue(10, ref layout), buttonY, scaledButtonWidth, scaledButtonHeight);
			Rectangle rightButton = new Rectangle(panel.X + panel.Width / 2 + this.ScaleValue(10, ref layout), buttonY, scaledButtonWidth, scaledButtonHeight);
			// The buttons test clickPosition, where the press began, so holding still counts after
			// the pointer drifts off.
			bool leftHeld = !forgeLocked && pointerDown && global::b.UiRenderer.A(leftButton, clickPosition);
			bool rightHeld = !forgeLocked && pointerDown && global::b.UiRenderer.A(rightButton, clickPosition);
			if (forgeLocked)
			{
				pressState = 0;
			}
			else if (leftHeld)
			{
				pressState = 1;
			}
			else if (rightHeld)
			{
				pressState = 2;
			}
			else
			{
				int state = pressState;
				// The uint trick is true only for states 1 and 2, because 0 wraps to a huge value;
				// the state clears only once the pointer, both mouse buttons and both keys are
				// released.
				if ((uint)(state - 1) <= 1u && !pointerDown)
				{
					mouse = Mouse.GetState();
					if (mouse.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Released)
					{
						mouse = Mouse.GetState();
						if (mouse.RightButton == Microsoft.Xna.Framework.Input.ButtonState.Released && !leftKey && !rightKey)
						{
							pressState = 0;
						}
					}
				}
			}
			ui.A(leftButton, (leftHeld || pressState == 1) ? global::b.UiRenderer.C(160) : global::b.UiRenderer.B(190), ui.A(10f));
			ui.A(rightButton, (rightHeld || pressState == 2) ? global::b.UiRenderer.C(160) : global::b.UiRenderer.B(190), ui.A(10f));
			ui.A(this.dop("◀ 왼박음"), leftButton, IsMobilePlatform() ? 17f : 14f, Color.White);
			ui.A(this.dop("오른박음 ▶"), rightButton, IsMobilePlatform() ? 17f : 14f, Color.White);
			// While pressing, the sound repeats every 0.3 s; resetting the timer to 0 makes the
			// next press play it at once.
			if ((uint)(pressState - 1) <= 1u)
			{
				clickSoundTimer -= deltaSeconds;
				if (clickSoundTimer <= 0f)
				{
					this.aG("w0005");
					clickSoundTimer = 0.3f;
				}
			}
			else
			{
				clickSoundTimer = 0f;
			}
			tickAccumulator2 += deltaSeconds;
			// Scoring runs on fixed 0.1 s ticks, so the result does not depend on frame rate.
			while (tickAccumulator2 >= 0.1f)
			{
				tickAccumulator2 -= 0.1f;
				if ((uint)(pressState - 1) <= 1u)
				{
					// Each lane pair holds a left and a right lane; for example, pair 3 with a
					// right press gives lane 7.
					int lane = selectedLane * 2 + (pressState - 1);
					// Presses are judged against the row 22 behind the cursor.
					int row = cursorRow - 22;
					if (row >= 0 && row < 1000)
					{
						if (TileFlags[lane, row] == 0)
						{
							int tier = difficultyTier;
							// Missing costs 3, 4 at tier 4, or 6 from tier 5, never taking the
							// score below zero, and marks the cell 3.
							int penalty = ((tier < 5) ? ((tier == 4) ? 4 : 3) : 6);
							if (progressValue > 0)
							{
								progressValue = Math.Max(0, progressValue - penalty);
							}
							TileHeights[lane, row] = 3;
						}
						else
						{
							int current = progressValue;
							int tier = difficultyTier;
							// A hit gains 1, 2 at tier 4, or 3 from tier 5, and marks odd lanes 5
							// and even lanes 4.
							int gain = ((tier < 5) ? ((tier == 4) ? 2 : 1) : 3);
							progressValue = current + gain;
							TileHeights[lane, row] = (byte)((lane % 2 == 1) ? 5 : 4);
						}
					}
				}
			}
			if (hasTexture)
			{
				this.DrawTexture("j0017", 2, this.ScaleRect(32f, 130f, 253f, 7f, ref layout));
			}
			// Only the 33 rows behind the cursor are drawn, 5 units apart; a row 33 back lands at
			// 175, past 170, and is skipped.
			for (int row = Math.Max(0, cursorRow - 33); row < cursorRow && row < 1000; row++)
			{
				int offsetY = (cursorRow - row) * 5 + 10;
				if (offsetY > 170)
				{
					continue;
				}
				for (int lane = 0; lane < 10; lane++)
				{
					byte hit = TileHeights[lane, row];
					byte note = TileFlags[lane, row];
					if (hit == 0 && note == 0)
					{
						continue;
					}
					Rectangle noteRect = this.ScaleRect(22 + lane * 25 + 20, 10 + offsetY, 8f, 6f, ref layout);
					if (hasTexture)
					{
						if (hit != 0)
						{
							// Hit marks 3, 4 and 5 pick source rows 0, 6 and 12; note value 2 uses
							// row 0 and value 1 uses row 6.
							this.DrawTextureRegion("j0017", 5, noteRect, new Rectangle(0, (hit - 3) * 6, 8, 6), null);
							continue;
						}
						this.DrawTextureRegion("j0017", 4, noteRect, new Rectangle(0, (note == 2) ? 0 : 6, 8, 6), null);
					}
					else
					{
						ui.A(noteRect, (hit == 3) ? new Color(230, 90, 90) : ((hit == 4 || hit == 5) ? new Color(120, 230, 150) : new Color(210, 200, 120, 200)));
					}
				}
			}
			int currentState = pressState;
			// The needle sprite row follows pressState for 1 to 3, and row 0 otherwise.
			int frame = ((currentState >= 1 && currentState <= 3) ? pressState : 0);
			// Each lane pair spans 50 design units, two lanes of 25.
			int needleX = 22 + selectedLane * 50;
			Rectangle needle = this.ScaleRect(needleX + 22, 115f, 37f, 21f, ref layout);
			if (hasTexture)
			{
				this.DrawTextureRegion("j0017", 3, this.ScaleRect(needleX + 23, 115f, 17f, 21f, ref layout), new Rectangle(0, frame * 21, 17, 21), null);
				this.DrawTextureRegion("j0017", 3, this.ScaleRect(needleX + 44, 115f, 20f, 21f, ref layout), new Rectangle(17, frame * 21, 20, 21), null);
			}
			else
			{
				ui.A(new Rectangle(needle.X, board.Y + (int)(120f * layout.Progress) - ui.A(2f), (int)(37f * layout.Progress), ui.A(4f)), new Color((byte)255, (byte)255, (byte)255, (byte)90));
			}
			this.DrawTimerBar(this.ScaleRect(48f, 216f, 25f, 37f, ref layout), layout.Progress);
			Rectangle gauge = this.ScaleRect(96f, 231f, 175f, 27f, ref layout);
			// After GenerateLanes, progressMax is at least 250.
			this.DrawGauge(gauge, (float)progressValue / (float)progressMax);
			ui.A($"{progressValue}/{progressMax}", gauge, 11f, Color.White);
			// Both checks run every frame, so closing and reaching the target are handled
			// independently.
			if (this.IsCloseClicked(panel))
			{
				this.EndTask(false);
			}
			if (progressValue >= progressMax)
			{
				this.SubmitResults();
			}
		}
		public void BeginRefine(long jobId = 0L)
		{
			lastRefreshTime = elapsedSeconds;
			requestedJob = jobId;
			Listener?.C(jobId);
		}
		private void ShowResult(long resultPrice)
		{
			// A price of zero or less keeps the previous price.
			if (resultPrice > 0)
			{
				price = resultPrice;
			}
			showResult = true;
			resultStage = 1;
			nameInput.d();
		}
		private void ResetSelection()
		{
			hasSelection = false;
			hasHover = false;
			hoverIndex = -1;
			petPanelBounds = Rectangle.Empty;
			bagPanelBounds = Rectangle.Empty;
			// ActivePanel?.b() is called only when playback was active, and clearing the flag
			// first keeps it from being called again.
			if (isPlaybackActive)
			{
				isPlaybackActive = false;
				ActivePanel?.b();
			}
		}
		private void ClearHover()
		{
			showResult = false;
			dragBounds = Rectangle.Empty;
			if (isPlaybackActive)
			{
				// Same stop-once handling as in ResetSelection.
				isPlaybackActive = false;
				ActivePanel?.b();
			}
		}
		private void DrawAtlasPreview(Rectangle bounds, int itemId, int variant)
		{
			ui.A(bounds, new Color(0, 0, 0, 120));
			ui.a(bounds, global::b.UiRenderer.Steel(110), ui.A(1f));
			// The framed background is drawn even when there is nothing to preview.
			if (itemId <= 0 || assetHost == null)
			{
				return;
			}
			List<global::b.AssetPiece>? pieces = assetHost.A("jm", (uint)itemId, null, animationTick, false, -1, 0);
			if (pieces == null || pieces.Count == 0)
			{
				return;
			}
			// Bounds are the min and max over feh and feh plus A(), and over fei and fei plus a(),
			// for all pieces.
			int minX = int.MaxValue;
			int minY = int.MaxValue;
			int maxX = int.MinValue;
			int maxY = int.MinValue;
			foreach (global::b.AssetPiece piece in pieces)
			{
				if (piece.feh < minX)
				{
					minX = piece.feh;
				}
				if (piece.fei < minY)
				{
					minY = piece.fei;
				}
				if (piece.feh + piece.A() > maxX)
				{
					maxX = piece.feh + piece.A();
				}
				if (piece.fei + piece.a() > maxY)
				{
					maxY = piece.fei + piece.a();
				}
			}
			int width = maxX - minX;
			int height = maxY - minY;
			if (width <= 0 || height <= 0)
			{
				return;
			}
			float padding = ui.A(6f);
			float available = (float)Math.Min(bounds.Width, bounds.Height) - padding * 2f;
			// Fits into the square left after padding, capped at 2.5; a 100 by 80 bound with
			// padding 6 leaves 68, and a 34 by 20 box scales by min(2, 3.4) = 2.
			float scale = Math.Min(available / (float)width, available / (float)height);
			if (scale > 2.5f)
			{
				scale = 2.5f;
			}
			// Centres the scaled box and subtracts minX and minY times scale, so pieces with
			// offset origins still land inside.
			float originX = (float)bounds.X + ((float)bounds.Width - (float)width * scale) / 2f - (float)minX * scale;
			float originY = (float)bounds.Y + ((float)bounds.Height - (float)height * scale) / 2f - (float)minY * scale;
			foreach (global::b.AssetPiece piece in pieces)
			{
				spriteBatch.Draw(piece.fef, new Rectangle((int)(originX + (float)piece.feh * scale), (int)(originY + (float)piece.fei * scale), (int)((float)piece.A() * scale), (int)((float)piece.a() * scale)), piece.feg, Color.White);
			}
		}
		private void DrawLabeledBar(Rectangle bounds, string label, int value, int maxValue, Color fillColor)
		{
			int labelWidth = ui.A(48f);
			ui.A(label, new Vector2(bounds.X, (float)bounds.Y + ui.A(1f)), 11f, new Color(180, 192, 208));
			// The track starts after a 48-unit label column and leaves 38 units on the right for
			// the value text.
			Rectangle track = new Rectangle(bounds.X + labelWidth, bounds.Y + ui.A(2f), bounds.Width - labelWidth - ui.A(38f), bounds.Height - ui.A(4f));
			ui.A(track, new Color(0, 0, 0, 150), ui.A(3f));
			// A maxValue of zero or less gives no fill; value 30 of 120 on a 200-wide track fills
			// 50.
			int fillWidth = ((maxValue > 0) ? ((int)((float)track.Width * Math.Clamp((float)value / (float)maxValue, 0f, 1f))) : 0);
			if (fillWidth > 0)
			{
				ui.A(new Rectangle(track.X, track.Y, fillWidth, track.Height), fillColor, ui.A(3f));
			}
			ui.A($"{value}", new Vector2(track.Right + ui.A(6f), (float)bounds.Y + ui.A(1f)), 11f, Color.White);
		}
		private void DrawStatRadar(Rectangle bounds)
		{
			string[] labels = new string[5]
			{
				this.dop("지능"),
				this.dop("민첩"),
				this.dop("감성"),
				this.dop("매력"),
				this.dop("힘")
			};
			int[] values = new int[5] { intelligence, agility, sensibility, charm, strength };
			PositionHolder center = default(PositionHolder);
			center.Position = new Vector2((float)bounds.X + (float)bounds.Width / 2f, (float)bounds.Y + (float)bounds.Height / 2f + ui.A(4f));
			float radius = (float)Math.Min(bounds.Width, bounds.Height) / 2f - ui.A(30f);
			Color gridColor = global::b.UiRenderer.Steel(70);
			float lineWidth = Math.Max(1f, ui.A(1f));
			// Five rings at fifths of the radius, each drawn as a pentagon.
			for (int ring = 1; ring <= 5; ring++)
			{
				for (int axis = 0; axis < 5; axis++)
				{
					ui.A(PointOnRing(axis, radius * (float)ring / 5f, ref center), PointOnRing((axis + 1) % 5, radius * (float)ring / 5f, ref center), lineWidth, gridColor);
				}
			}
			for (int axis = 0; axis < 5; axis++)
			{
				ui.A(center.Position, PointOnRing(axis, radius, ref center), lineWidth, gridColor);
			}
			Vector2[] points = new Vector2[5];
			for (int axis = 0; axis < 5; axis++)
			{
				// Each stat is scaled against 500 and clamped, so 250 reaches half the radius and
				// anything above 500 the rim.
				points[axis] = PointOnRing(axis, radius * Math.Clamp((float)values[axis] / 500f, 0f, 1f), ref center);
			}
			FillPolygon(points, global::b.UiRenderer.C(80));
			for (int axis = 0; axis < 5; axis++)
			{
				ui.A(points[axis], points[(axis + 1) % 5], Math.Max(1.5f, ui.A(2f)), global::b.UiRenderer.C(230));
			}
			for (int axis = 0; axis < 5; axis++)
			{
				// Labels sit 17 units outside the radius, with the value drawn just below each
				// label.
				Vector2 labelPoint = PointOnRing(axis, radius + ui.A(17f), ref center);
				Rectangle labelRect = new Rectangle((int)labelPoint.X - ui.A(34f), (int)labelPoint.Y - ui.A(14f), ui.A(68f), ui.A(14f));
				ui.A(labels[axis], labelRect, 10f, new Color(196, 206, 220));
				ui.A(values[axis].ToString(), new Rectangle(labelRect.X, labelRect.Bottom, labelRect.Width, ui.A(14f)), 11f, new Color(140, 240, 170));
			}
		}
		/// <summary>
		/// Binds to the Win32 GetWindowThreadProcessId export, which returns the thread id of a
		/// window and writes its process id to the out parameter; it is available only on Windows.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
		private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);
	}
}

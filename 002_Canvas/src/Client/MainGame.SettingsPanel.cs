/*
 * Draws the settings, bus, profile and placeholder menus, and keeps the per-panel zoom for
 * floating panels and the pending purchase, sell and mail requests. In the settings menu, any
 * edited control sets a local changed flag; that one flag leads to ApplyUiSettings and
 * MarkSettingsDirty, and the settings are flushed when the pointer is released or the menu is
 * left. Floating panels go through ShowPanel into ShowFloatingPanel, which shares WidthByName
 * (zoom), RectByName and RectByLabel across frames; BuildPanelZoomSettings writes WidthByName out
 * as text and SetPanelZoomFromText reads it back. A request id of zero means no request is
 * pending; UpdatePendingRequests clears an id after 15 seconds or on disconnect, then re-queries
 * once connected. Chat bubbles are timed per avatar id and expire in UpdateChatBubbles.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using b;

namespace Client;

public partial class MainGame : global::Microsoft.Xna.Framework.Game
{
		/// <summary>
		/// Lays out a scrolling column of sliders and toggle rows in the panel, above a pair of
		/// back and close buttons. contentHeight must match the rows actually drawn below, or the
		/// scroll range will be wrong.
		/// </summary>
		private void DrawSettingsMenu(Rectangle panel, int left, int width)
		{
			int buttonHeight = ui.A(42f);
			int buttonY = panel.Bottom - buttonHeight - ui.A(12f);
			// The scroll area starts 54 scaled units below the panel top and ends 10 units above
			// the bottom buttons.
			Rectangle area = new Rectangle(left, panel.Y + ui.A(54f), width, buttonY - ui.A(10f) - (panel.Y + ui.A(54f)));
			int sliderHeight = ui.A(64f);
			int rowHeight = ui.A(52f);
			int gap = ui.A(8f);
			// Counts the toggle and button rows drawn below: 16 on mobile (11 shared plus 5
			// mobile-only), 13 on desktop (the window-scale toggle, the classic UI toggle and the
			// 11 shared rows), and 14 on Windows, which adds the title bar row.
			int toggleCount = 12 + ((!IsMobilePlatform()) ? 1 : 4) + (OperatingSystem.IsWindows() ? 1 : 0);
			// Four sliders are always drawn. The window-scale slider is added only on desktop, and
			// only while a fixed scale is set.
			int sliderCount = 4 + ((!IsMobilePlatform() && windowScaleOverride > 0f) ? 1 : 0);
			// Gaps sit between items, so there are one fewer than the total number of items. With
			// heights 64, 52 and 8, four sliders and 13 toggles give 4*64 + 13*52 + 16*8 = 1060.
			int contentHeight = sliderHeight * sliderCount + rowHeight * toggleCount + gap * (sliderCount - 1 + toggleCount);
			ui.A(32100, area, contentHeight, ref advancedScroll);
			Rectangle clip = ui.d(area);
			// y starts above the area by the scroll offset. Every row then moves it down by the
			// row's height plus the gap.
			int y = area.Y - (int)advancedScroll;
			bool changed = false;
			if (!IsMobilePlatform())
			{
				// A zero or negative override means the scale follows the system.
				bool followSystem = windowScaleOverride <= 0f;
				if (ui.A(new Rectangle(area.X, y, area.Width, rowHeight), Localize("화면 배율: 윈도우 배율 따르기"), followSystem, 16f))
				{
					// Leaving follow mode snaps systemScale to the nearest quarter, e.g. 1.37 →
					// 5.48 → 5 → 1.25, then clamps the result to 0.75–2.5. Entering follow mode
					// stores 0.
					windowScaleOverride = (followSystem ? (MathF.Round(systemScale * 4f) / 4f) : 0f);
					if (windowScaleOverride > 0f)
					{
						windowScaleOverride = global::System.Math.Clamp(windowScaleOverride, 0.75f, 2.5f);
					}
					changed = true;
				}
				y += rowHeight + gap;
				if (windowScaleOverride > 0f)
				{
					float scale = windowScaleOverride;
					// The slider label shows the value rounded to a quarter, and the stored value
					// is rounded the same way, e.g. 1.62 → 6.48 → 6 → 1.5.
					if (ui.A(32105, new Rectangle(area.X, y, area.Width, sliderHeight), Localize("화면 배율"), ref scale, 0.75f, 2.5f, FormatPercent(MathF.Round(scale * 4f) / 4f), 14f))
					{
						windowScaleOverride = MathF.Round(scale * 4f) / 4f;
						changed = true;
					}
					y += sliderHeight + gap;
				}
			}
			// Each slider call gets its field by ref with its own range (0.8–1.3, 0–1, 0–1,
			// 0.35–1), and its bool result is OR-ed into changed.
			changed |= ui.A(32101, new Rectangle(area.X, y, area.Width, sliderHeight), Localize("UI 크기"), ref uiScale, 0.8f, 1.3f, FormatPercent(uiScale), 14f);
			y += sliderHeight + gap;
			changed |= ui.A(32102, new Rectangle(area.X, y, area.Width, sliderHeight), Localize("배경음 볼륨"), ref musicVolume, 0f, 1f, FormatPercent(musicVolume), 14f);
			y += sliderHeight + gap;
			changed |= ui.A(32103, new Rectangle(area.X, y, area.Width, sliderHeight), Localize("효과음 볼륨"), ref soundVolume, 0f, 1f, FormatPercent(soundVolume), 14f);
			y += sliderHeight + gap;
			changed |= ui.A(32104, new Rectangle(area.X, y, area.Width, sliderHeight), Localize("채팅로그 투명도"), ref contentOpacity, 0.35f, 1f, FormatPercent(contentOpacity), 14f);
			y += sliderHeight + gap;
			// Every toggle row uses the same pattern: when the call returns true, the code flips
			// the field itself and sets changed. Some rows also push the new state out right away.
			if (ui.A(new Rectangle(area.X, y, area.Width, rowHeight), Localize("방송국 음악 듣기"), voiceReady, 16f))
			{
				voiceReady = !voiceReady;
				// Playback is updated after the flip, so it follows the new value of voiceReady.
				UpdateVoicePlayback();
				changed = true;
			}
			y += rowHeight + gap;
			if (ui.A(new Rectangle(area.X, y, area.Width, rowHeight), Localize("다른 사람 마법요리 소리 듣기"), otherCookingSoundEnabled, 16f))
			{
				otherCookingSoundEnabled = !otherCookingSoundEnabled;
				changed = true;
			}
			y += rowHeight + gap;
			if (ui.A(new Rectangle(area.X, y, area.Width, rowHeight), Localize("마이크 송출 끄기"), isAudioDisabled, 16f))
			{
				isAudioDisabled = !isAudioDisabled;
				changed = true;
			}
			y += rowHeight + gap;
			if (ui.A(new Rectangle(area.X, y, area.Width, rowHeight), Localize("보이스톡 버튼 숨기기"), isVoiceDisabled, 16f))
			{
				isVoiceDisabled = !isVoiceDisabled;
				// Voice chat is updated only when hiding the button and Settings?.A() is true; a
				// null Settings counts as false.
				if (isVoiceDisabled && (Settings?.A() ?? false))
				{
					UpdateVoiceChat();
				}
				changed = true;
			}
			y += rowHeight + gap;
			if (ui.A(new Rectangle(area.X, y, area.Width, rowHeight), Localize("사진 버튼 가리기"), diamondShopHidden, 16f))
			{
				diamondShopHidden = !diamondShopHidden;
				changed = true;
			}
			y += rowHeight + gap;
			if (ui.A(new Rectangle(area.X, y, area.Width, rowHeight), Localize("조작 버튼 왼쪽 배치"), isLayoutMirrored, 16f))
			{
				isLayoutMirrored = !isLayoutMirrored;
				changed = true;
			}
			// Each platform branch adds its step to y before each of its rows, because the
			// previous shared row added no trailing step.
			if (IsMobilePlatform())
			{
				y += rowHeight + gap;
				if (ui.A(new Rectangle(area.X, y, area.Width, rowHeight), Localize("상단 상태 표시"), showStatusBar, 16f))
				{
					showStatusBar = !showStatusBar;
					changed = true;
				}
				y += rowHeight + gap;
				if (ui.A(new Rectangle(area.X, y, area.Width, rowHeight), Localize("화면 항상 켜짐"), keepScreenOn, 16f))
				{
					keepScreenOn = !keepScreenOn;
					// The handler, if any, receives the new value.
					keepScreenOnChanged?.Invoke(keepScreenOn);
					changed = true;
				}
				y += rowHeight + gap;
				if (ui.A(new Rectangle(area.X, y, area.Width, rowHeight), Localize("진동 효과"), commandHandlerEnabled, 16f))
				{
					commandHandlerEnabled = !commandHandlerEnabled;
					// The command runs only when the setting turns on, not when it turns off.
					if (commandHandlerEnabled)
					{
						InvokeCommandHandler(CommandCodes.a);
					}
					changed = true;
				}
				y += rowHeight + gap;
				if (ui.A(new Rectangle(area.X, y, area.Width, rowHeight), Localize("가상 조이스틱"), stickEnabled, 16f))
				{
					stickEnabled = !stickEnabled;
					changed = true;
				}
				y += rowHeight + gap;
				// This button, like the reset button at the end, is drawn 8 units shorter than a
				// row but still takes a full row step. It does not set changed.
				if (ui.b(new Rectangle(area.X, y, area.Width, rowHeight - ui.A(8f)), Localize("UI 편집"), 15f))
				{
					TakeSnapshot();
				}
			}
			else
			{
				y += rowHeight + gap;
				if (ui.A(new Rectangle(area.X, y, area.Width, rowHeight), Localize("클래식 UI (조이톡2 배치)"), isDetached, 16f))
				{
					isDetached = !isDetached;
					// Switching layout while on the GroupBPrimary screen moves to GroupAPrimary.
					if (screen == ScreenState.GroupBPrimary)
					{
						screen = ScreenState.GroupAPrimary;
					}
					changed = true;
				}
				if (OperatingSystem.IsWindows())
				{
					y += rowHeight + gap;
					if (ui.A(new Rectangle(area.X, y, area.Width, rowHeight), Localize("제목 막대 숨기기"), hideTitleBar, 16f))
					{
						hideTitleBar = !hideTitleBar;
						changed = true;
					}
				}
			}
			y += rowHeight + gap;
			if (ui.A(new Rectangle(area.X, y, area.Width, rowHeight), Localize("사진 액자 모드"), isCompactLayout, 16f))
			{
				isCompactLayout = !isCompactLayout;
				changed = true;
			}
			y += rowHeight + gap;
			if (ui.A(new Rectangle(area.X, y, area.Width, rowHeight), Localize("채팅 자동 번역"), autoTranslateChat, 16f))
			{
				autoTranslateChat = !autoTranslateChat;
				// With no connection, only the local flag changes; it is still saved through
				// changed.
				connection?.F(autoTranslateChat);
				changed = true;
			}
			y += rowHeight + gap;
			if (ui.A(new Rectangle(area.X, y, area.Width, rowHeight), Localize("화면 효과 (틴트·블룸·조명)"), fxEnabled, 16f))
			{
				fxEnabled = !fxEnabled;
				changed = true;
			}
			y += rowHeight + gap;
			if (ui.A(new Rectangle(area.X, y, area.Width, rowHeight), Localize("창 위치 기억"), layoutEditMode, 16f))
			{
				// The flip goes through SetLayoutEditMode and does not set changed, so this path
				// does not call ApplyUiSettings.
				SetLayoutEditMode(!layoutEditMode);
			}
			y += rowHeight + gap;
			if (ui.b(new Rectangle(area.X, y, area.Width, rowHeight - ui.A(8f)), Localize("창 위치 초기화"), 15f))
			{
				ResetPanelLayouts();
			}
			// Runs with the value that ui.d returned at the start, after all rows have been drawn.
			ui.E(clip);
			ui.A(area, contentHeight, advancedScroll, elapsedSeconds);
			// However many controls changed this frame, the settings are applied and marked dirty
			// once.
			if (changed)
			{
				ApplyUiSettings();
				MarkSettingsDirty(0.35f);
			}
			// The flush waits while pointerDown is true, e.g. during a slider drag, and is forced
			// on the first frame after release.
			if (settingsDirty && !pointerDown)
			{
				FlushSettingsIfDue(true);
			}
			// The two buttons share the width with a 10-unit gap, e.g. width 300 gives two buttons
			// 145 wide.
			int halfWidth = (width - ui.A(10f)) / 2;
			if (ui.b(new Rectangle(left, buttonY, halfWidth, buttonHeight), Localize("뒤로"), 15f))
			{
				// Both exits flush first, so pending changes are written even if the pointer check
				// above has not fired yet.
				FlushSettingsIfDue(true);
				isAccountPending = false;
			}
			if (ui.b(new Rectangle(left + halfWidth + ui.A(10f), buttonY, halfWidth, buttonHeight), Localize("닫기"), 15f))
			{
				FlushSettingsIfDue(true);
				screen = ScreenState.GroupAPrimary;
			}
		}

		/// <summary>
		/// Draws a draggable panel with a three-column grid of destinations. Choosing a cell sends
		/// that map entry's first item through the connection, plays its effect and returns to the
		/// main screen.
		/// </summary>
		private void DrawBusMenu(Viewport viewport)
		{
			int cellWidth = ui.A(122f);
			int cellHeight = ui.A(108f);
			int columns = 3;
			int panelWidth = columns * cellWidth + ui.A(36f);
			// The height is capped at 470 units or the viewport height minus 30, whichever is
			// smaller.
			int panelHeight = global::System.Math.Min(ui.A(470f), viewport.Height - ui.A(30f));
			Vector2 offset = GetPanelPosition("bus", panelWidth, panelHeight, viewport, 12);
			// Centres the panel, then shifts it by the stored position for "bus".
			Vector2 origin = new Vector2((viewport.Width - panelWidth) / 2f, (viewport.Height - panelHeight) / 2f) + offset;
			Rectangle panel = new Rectangle((int)origin.X, (int)origin.Y, panelWidth, panelHeight);
			ui.A(panel, (Color?)null);
			Rectangle titleBar = new Rectangle(panel.X, panel.Y, panel.Width, ui.A(40f));
			// The 40-unit title bar is the drag handle.
			TryDragPanel("bus", 10, titleBar);
			ui.A(Localize("버스 — 어디로 갈까요?"), titleBar, 18f, new Color(180, 220, 255));
			RebuildAvatars();
			Rectangle listArea = new Rectangle(panel.X + ui.A(12f), panel.Y + ui.A(48f), panel.Width - ui.A(24f), panelHeight - ui.A(48f) - ui.A(62f));
			// A negative result means nothing was chosen this frame.
			int selected = ui.A(20, listArea, busDestinations, ref busProgress, columns, cellWidth, cellHeight);
			if (selected >= 0)
			{
				connection?.d(GetMapEntry(selected).Item1);
				PlayEffectFor(GetMapEntry(selected).Item1);
				screen = ScreenState.GroupAPrimary;
			}
			int closeHeight = ui.A(44f);
			if (ui.A(new Rectangle(panel.X + ui.A(12f), panel.Bottom - closeHeight - ui.A(12f), panel.Width - ui.A(24f), closeHeight), Localize("닫기"), 15f))
			{
				screen = ScreenState.GroupAPrimary;
			}
		}

		/// <summary>
		/// The awards panel and the popup take precedence over the profile and return early.
		/// Otherwise it draws a centred card of stats, family lines and buttons. row is passed by
		/// ref to DrawInfoRow, so later content starts from its updated Count.
		/// </summary>
		private void DrawProfileMenu(Viewport viewport)
		{
			InfoRow row = default;
			row.Owner = this;
			if (isAwardsPanelOpen)
			{
				DrawAwardsPanel(viewport);
				return;
			}
			if (isPopupOpen)
			{
				DrawDiamondShop(viewport);
				return;
			}
			// Row is used as the card width, Column as the height of each info row, and Count as
			// the running y.
			row.Row = ui.A(300f);
			row.Column = ui.A(40f);
			bool hasFamilyRoom = (SecondaryHitBox?.IsOpen ?? false) || (PrimaryHitBox?.IsOpen ?? false);
			int familyHeight = ui.A(94f) + (hasFamilyRoom ? ui.A(40f) : 0);
			// Reserves space for six info rows. With Column 40 and no family room: 58 + 240 + 94 +
			// 70 + 52 = 514; a family room adds 40.
			int panelHeight = ui.A(58f) + row.Column * 6 + familyHeight + ui.A(70f) + ui.A(52f);
			row.Bounds = new Rectangle((viewport.Width - row.Row) / 2, (viewport.Height - panelHeight) / 2, row.Row, panelHeight);
			ui.f(row.Bounds);
			ui.A(playerName, new Rectangle(row.Bounds.X, row.Bounds.Y + ui.A(14f), row.Row, ui.A(30f)), 20f, UiRenderer.TextLight);
			row.Width = row.Bounds.X + ui.A(22f);
			row.Height = row.Bounds.X + ui.A(112f);
			row.Count = row.Bounds.Y + ui.A(58f);
			// Uses the grade name with a step of at least 1, otherwise "Lv." with the level.
			// Without stats every value shows "-".
			string grade = ((gradeName.Length > 0) ? FormatLocalized("{0} {1}단계", Localize(gradeName), global::System.Math.Max(1, gradeStep)) : $"Lv.{level}");
			DrawInfoRow(Localize("시민등급"), hasStats ? grade : "-", Color.White, ref row);
			DrawInfoRow(Localize("경험치"), hasStats ? $"{expValue:#,##0} / {expMax:#,##0}" : "-", new Color(140, 205, 130), ref row);
			DrawInfoRow(Localize("체력"), hasStats ? $"{hpValue:#,##0} / {hpMax:#,##0}" : "-", new Color(239, 120, 116), ref row);
			DrawInfoRow(Localize("집주소"), GetAddressText(), new Color(200, 220, 240), ref row);
			DrawInfoRow(Localize("머니"), hasStats ? $"{balance:#,##0} BN" : "-", new Color(255, 210, 120), ref row);
			// The diamond row's y is saved before it is drawn, so the charge button lines up with
			// that row, 72 units in from the card's right edge.
			int diamondY = row.Count;
			DrawInfoRow(Localize("다이아"), hasStats ? $"{diamondBalance:#,##0}" : "-", new Color(150, 220, 255), ref row);
			Rectangle chargeButton = new Rectangle(row.Bounds.X + row.Row - ui.A(72f), diamondY + ui.A(4f), ui.A(54f), row.Column - ui.A(12f));
			if (ui.b(chargeButton, Localize("충전"), 11f))
			{
				OpenPurchaseDialog();
			}
			row.Count += ui.A(6f);
			ui.A(Localize("가족"), new Vector2(row.Width, row.Count), 13f, UiRenderer.C(255));
			row.Count += ui.A(22f);
			// Shows whichever of Title and Body is not the player's own name.
			string spouse = ((SecondaryHitBox == null) ? Localize("미혼") : ((SecondaryHitBox.Title == playerName) ? SecondaryHitBox.Body : SecondaryHitBox.Title));
			ui.A(FormatLocalized("배우자 : {0}", spouse) + (((SecondaryHitBox?.IsOpen ?? false) ? Localize(" (가족방)") : "")), new Vector2(row.Width + ui.A(4f), row.Count), 12f, Color.White);
			row.Count += ui.A(20f);
			// With no lines, a localized "none" is shown.
			string children = ((SecondaryHitBox?.Lines.Count ?? 0) > 0) ? string.Join(", ", SecondaryHitBox.Lines) : Localize("없음");
			ui.A(FormatLocalized("자녀 : {0}", children), new Vector2(row.Width + ui.A(4f), row.Count), 12f, new Color(190, 200, 214));
			row.Count += ui.A(20f);
			string parents = ((PrimaryHitBox == null) ? Localize("없음") : (PrimaryHitBox.Title + " ♥ " + PrimaryHitBox.Body));
			ui.A(FormatLocalized("부모 : {0}", parents) + (((PrimaryHitBox?.IsOpen ?? false) ? Localize(" (가족방)") : "")), new Vector2(row.Width + ui.A(4f), row.Count), 12f, new Color(190, 200, 214));
			row.Count += ui.A(20f);
			int buttonLeft = row.Bounds.X + ui.A(20f);
			int buttonWidth = row.Row - ui.A(40f);
			if (hasFamilyRoom)
			{
				bool hasOwnFamilyRoom = SecondaryHitBox?.IsOpen ?? false;
				bool hasParentFamilyRoom = PrimaryHitBox?.IsOpen ?? false;
				int halfWidth = (buttonWidth - ui.A(8f)) / 2;
				// The buttons are split into halves only when both rooms exist; otherwise the only
				// button spans the full width. For example, buttonWidth 260 gives halves of 126,
				// with the second starting 134 in.
				Rectangle ownRoomButton = (hasParentFamilyRoom ? new Rectangle(buttonLeft, row.Count + ui.A(2f), halfWidth, ui.A(34f)) : new Rectangle(buttonLeft, row.Count + ui.A(2f), buttonWidth, ui.A(34f)));
				Rectangle parentRoomButton = (hasOwnFamilyRoom ? new Rectangle(buttonLeft + halfWidth + ui.A(8f), row.Count + ui.A(2f), buttonWidth - halfWidth - ui.A(8f), ui.A(34f)) : new Rectangle(buttonLeft, row.Count + ui.A(2f), buttonWidth, ui.A(34f)));
				// Because of the else-if, at most one room button acts per frame. The argument is
				// false for the own room and true for the parents' room.
				if (hasOwnFamilyRoom && ui.b(ownRoomButton, Localize("현가족방 가기"), 15f))
				{
					connection?.E(false);
					screen = ScreenState.GroupAPrimary;
				}
				else if (hasParentFamilyRoom && ui.b(parentRoomButton, Localize("원가족방 가기"), 15f))
				{
					connection?.E(true);
					screen = ScreenState.GroupAPrimary;
				}
			}
			int closeHeight = ui.A(44f);
			int halfButtonWidth = (buttonWidth - ui.A(8f)) / 2;
			// The awards and nickname buttons share the row above Close, split the same way as the
			// room buttons.
			if (ui.b(new Rectangle(buttonLeft, row.Bounds.Bottom - closeHeight * 2 - ui.A(22f), halfButtonWidth, closeHeight), Localize("어워드"), 15f))
			{
				OpenAwards();
			}
			else if (ui.b(new Rectangle(buttonLeft + halfButtonWidth + ui.A(8f), row.Bounds.Bottom - closeHeight * 2 - ui.A(22f), buttonWidth - halfButtonWidth - ui.A(8f), closeHeight), Localize("닉네임 꾸밈"), 15f))
			{
				screen = ScreenState.GroupAPrimary;
				BeginLoad();
			}
			if (ui.b(new Rectangle(buttonLeft, row.Bounds.Bottom - closeHeight - ui.A(14f), buttonWidth, closeHeight), Localize("닫기"), 15f))
			{
				screen = ScreenState.GroupAPrimary;
			}
		}

		/// <summary>
		/// Draws a fixed 280×180 centred panel with the given title, a "preparing" message and a
		/// close button.
		/// </summary>
		private void DrawComingSoon(Viewport viewport, string title)
		{
			int panelWidth = ui.A(280f);
			int panelHeight = ui.A(180f);
			Rectangle panel = new Rectangle((viewport.Width - panelWidth) / 2, (viewport.Height - panelHeight) / 2, panelWidth, panelHeight);
			ui.f(panel);
			ui.A(title, new Rectangle(panel.X, panel.Y + ui.A(26f), panelWidth, ui.A(30f)), 20f, UiRenderer.TextLight);
			ui.A(Localize("준비 중입니다"), new Rectangle(panel.X, panel.Y + ui.A(74f), panelWidth, ui.A(26f)), 15f, new Color(185, 198, 214));
			int buttonHeight = ui.A(44f);
			int buttonLeft = panel.X + ui.A(20f);
			int buttonWidth = panelWidth - ui.A(40f);
			if (ui.b(new Rectangle(buttonLeft, panel.Bottom - buttonHeight - ui.A(16f), buttonWidth, buttonHeight), Localize("닫기"), 15f))
			{
				screen = ScreenState.GroupAPrimary;
			}
		}

		/// <summary>
		/// Returns EffectVolume on desktop and 0 on mobile.
		/// </summary>
		private static float FallbackZoom()
		{
			if (!IsMobilePlatform())
			{
				return EffectVolume;
			}
			return 0f;
		}

		/// <summary>
		/// A positive Layout2.fie is used as is. The negated &gt; test also treats NaN as unset.
		/// When unset, desktop returns EffectVolume and mobile returns 44 when compact, else 0.
		/// </summary>
		private float GetPanelWidth(bool compact)
		{
			if (!(Layout2.fie > 0f))
			{
				if (!IsMobilePlatform())
				{
					return EffectVolume;
				}
				if (!compact)
				{
					return 0f;
				}
				return 44f;
			}
			return Layout2.fie;
		}

		/// <summary>
		/// A positive Layout2.a wins. When unset, only compact mobile returns a value (24); every
		/// other case returns 0.
		/// </summary>
		private float GetPanelHeight(bool compact)
		{
			if (!(Layout2.a > 0f))
			{
				if (!IsMobilePlatform())
				{
					return 0f;
				}
				if (!compact)
				{
					return 0f;
				}
				return 24f;
			}
			return Layout2.a;
		}

		/// <summary>
		/// A positive Layout2.B wins. When unset, only non-compact mobile returns 44.
		/// </summary>
		private float GetRowHeight(bool compact)
		{
			if (!(Layout2.B > 0f))
			{
				if (!IsMobilePlatform() || compact)
				{
					return 0f;
				}
				return 44f;
			}
			return Layout2.B;
		}

		/// <summary>
		/// Same rule as GetRowHeight, but reading Layout2.b.
		/// </summary>
		private float GetColumnWidth(bool compact)
		{
			if (!(Layout2.b > 0f))
			{
				if (!IsMobilePlatform() || compact)
				{
					return 0f;
				}
				return 44f;
			}
			return Layout2.b;
		}

		/// <summary>
		/// Adds 8 to the derived value and keeps the larger of that and minimum, e.g. compact
		/// mobile with no layout value: Max(30, 44 + 8) = 52.
		/// </summary>
		private float ClampMinWidth(bool compact, float minimum)
		{
			return global::System.Math.Max(minimum, GetPanelWidth(compact) + 8f);
		}

		private float ClampMinHeight(bool compact, float minimum)
		{
			return global::System.Math.Max(minimum, GetPanelHeight(compact) + 8f);
		}

		private float ClampMinRowHeight(bool compact, float minimum)
		{
			return global::System.Math.Max(minimum, GetRowHeight(compact) + 8f);
		}

		private float ClampMinColumnWidth(bool compact, float minimum)
		{
			return global::System.Math.Max(minimum, GetColumnWidth(compact) + 8f);
		}

		/// <summary>
		/// Panels without a stored zoom use 1.
		/// </summary>
		private float GetPanelZoom(string name)
		{
			float zoom;
			return WidthByName.TryGetValue(name, out zoom) ? zoom : 1f;
		}

		/// <summary>
		/// Only GroupEPrimary has a floating-panel name, chosen in the fixed order craft, recolor,
		/// refine, stallmanage, then job. Every other state gets null.
		/// </summary>
		private string GetPanelModeName(ScreenState state)
		{
			return (state == ScreenState.GroupEPrimary) ? (crafting ? "craft" : (isActive ? "recolor" : (refineActive ? "refine" : (isAwaitingStall ? "stallmanage" : "job")))) : null;
		}

		/// <summary>
		/// States without a panel name are drawn directly. Named ones get the floating wrapper,
		/// with the context's Matches as the still-open check.
		/// </summary>
		private void ShowPanel(Viewport viewport, ScreenState state, global::System.Action draw)
		{
			PanelOpenContext context = new PanelOpenContext();
			context.owner = this;
			context.screenMode = state;
			context.expectedValue = GetPanelModeName(context.screenMode);
			if (context.expectedValue == null)
			{
				draw();
			}
			else
			{
				ShowFloatingPanel(viewport, context.expectedValue, draw, context.Matches);
			}
		}

		/// <summary>
		/// Wraps a draw call in the panel's zoom, and handles a zoom gesture that starts on the
		/// panel's stored rectangle. zoomingPanel lets only one panel zoom at a time. After
		/// drawing, it stores the panel's rectangles for the next frame's hit test.
		/// </summary>
		private void ShowFloatingPanel(Viewport viewport, string name, global::System.Action draw, global::System.Func<bool> stillOpen = null)
		{
			bool zooming = zoomingPanel == name;
			Rectangle storedRect;
			if (!zooming && RectByName.TryGetValue(name, out storedRect) && ui.c(storedRect))
			{
				zoomingPanel = name;
				zooming = true;
				zoomStart = GetPanelZoom(name);
				Rectangle drawnRect;
				// The gesture centres on the rectangle drawn last frame, falling back to the
				// stored one.
				CameraPosition = RectByLabel.TryGetValue(name, out drawnRect) ? drawnRect.Center.ToVector2() : storedRect.Center.ToVector2();
				// The start distance is at least 1, so the ratio below never divides by zero.
				zoomStartDistance = MathF.Max(1f, Vector2.Distance(ui.B(), CameraPosition));
			}
			bool captured = false;
			if (zooming)
			{
				float distance = Vector2.Distance(ui.B(), CameraPosition);
				// Zoom scales with the pointer's distance from the centre, e.g. start 1.0 with a
				// distance of 150 against 100 gives 1.5. It is clamped to 0.6–2 and rounded to two
				// decimals.
				WidthByName[name] = MathF.Round(global::System.Math.Clamp(zoomStart * distance / zoomStartDistance, 0.6f, 2f), 2);
				if (!ui.C())
				{
					// The gesture ends, and the new zoom is marked for saving.
					zoomingPanel = null;
					zooming = false;
					ui.D();
					MarkSettingsDirty(0.35f);
				}
				else
				{
					ui.a(new Rectangle(0, 0, viewport.Width, viewport.Height));
					captured = true;
				}
			}
			int handleSize = ui.A(IsMobilePlatform() ? 18f : 11f);
			int handleInset = ui.A(2f);
			// The returned value is handed back to ui.B after draw, so the panel's scale brackets
			// only this draw.
			float previousScale = ui.a(GetPanelZoom(name));
			ui.A(handleSize, handleInset, zooming);
			draw();
			Rectangle? rectangle = ui.E();
			ui.B(previousScale);
			// Matches the full-viewport call made while zooming.
			if (captured)
			{
				ui.c();
			}
			// A panel that produced no rectangle, or that is no longer open, loses its stored
			// rectangle and cannot start a gesture.
			if (!rectangle.HasValue)
			{
				RectByName.Remove(name);
				return;
			}
			Rectangle panelRect = rectangle.Value;
			if (stillOpen != null && !stillOpen())
			{
				RectByName.Remove(name);
				return;
			}
			// If the panel is wider or taller than the viewport minus 16 units, its zoom shrinks
			// to fit, floored to hundredths and never below 0.6. For example, zoom 1.2 with fit
			// 0.9 gives 1.08.
			float fit = MathF.Min((float)(viewport.Width - ui.A(16f)) / (float)panelRect.Width, (float)(viewport.Height - ui.A(16f)) / (float)panelRect.Height);
			if (fit < 1f && GetPanelZoom(name) > 0.6f)
			{
				WidthByName[name] = MathF.Max(0.6f, MathF.Floor(GetPanelZoom(name) * fit * 100f) / 100f);
			}
			// RectByName keeps the rectangle converted by ui.b for hit tests; RectByLabel keeps
			// the raw one for the zoom centre.
			RectByName[name] = ui.b(panelRect);
			RectByLabel[name] = panelRect;
		}

		/// <summary>
		/// Ignores empty names, unparsable text, values outside 0.6–2 and values equal to 1, since
		/// 1 is already the default. Invariant culture makes "1.25" parse whatever the locale.
		/// </summary>
		private void SetPanelZoomFromText(string name, string text)
		{
			if (name.Length == 0 || !float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float zoom))
			{
				return;
			}
			if (zoom >= 0.6f && zoom <= 2f && global::System.Math.Abs(zoom - 1f) > 0.001f)
			{
				WidthByName[name] = zoom;
			}
		}

		/// <summary>
		/// Writes one "panelzoom.name=value" line per panel whose zoom is not 1, with up to two
		/// decimals and invariant culture, so SetPanelZoomFromText can read it back. An empty map
		/// gives an empty string.
		/// </summary>
		private string BuildPanelZoomSettings()
		{
			if (WidthByName.Count == 0)
			{
				return "";
			}
			StringBuilder builder = new StringBuilder();
			using (Dictionary<string, float>.Enumerator enumerator = WidthByName.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					KeyValuePair<string, float> current = enumerator.Current;
					current.Deconstruct(out string key, out var value);
					string name = key;
					float zoom = value;
					if (global::System.Math.Abs(zoom - 1f) > 0.001f)
					{
						builder.Append("panelzoom.").Append(name).Append('=').Append(zoom.ToString("0.##", CultureInfo.InvariantCulture))
							.Append('\n');
					}
				}
				return builder.ToString();
			}
		}

		/// <summary>
		/// The first set flag in this fixed order decides which input box is active. If several are
		/// set, the earlier check wins. With none set it returns null.
		/// </summary>
		private TextInputBox GetActivePanel()
		{
			if (isRenameActive)
			{
				return memoInput;
			}
			if (isDialogOpen2)
			{
				return filterField;
			}
			if (hasUnread)
			{
				return recipientInput;
			}
			if (isInputFocused)
			{
				return renameField;
			}
			if (broadcastInputFocused)
			{
				return broadcastInput;
			}
			if (bannedWordInputFocused)
			{
				return bannedWordInput;
			}
			if (hudHidden)
			{
				return detailField;
			}
			if (isPlaybackActive)
			{
				return nameInput;
			}
			if (isBrowseMode)
			{
				return browseField;
			}
			if (isConfirmDialogOpen)
			{
				return SoundPlayer;
			}
			if (isCommandPaletteOpen)
			{
				return logField;
			}
			if (isDialogOpen)
			{
				return adDraft;
			}
			if (isHexEditing)
			{
				return hexInput;
			}
			if (isLeftMode)
			{
				return leftField;
			}
			if (isLinkEditing)
			{
				return rightField;
			}
			if (isCaptionMode)
			{
				return captionField;
			}
			return null;
		}

		/// <summary>
		/// True if any of the listed flags is set. This set includes isPendingClose,
		/// isOverlayActive and cameraFrozen, and leaves out the last three modes checked in
		/// GetActivePanel.
		/// </summary>
		private bool HasOpenOverlay()
		{
			if (!isPendingClose && !isOverlayActive && !cameraFrozen && !isPlaybackActive && !hudHidden && !hasUnread && !isDialogOpen2 && !isInputFocused && !broadcastInputFocused && !isRenameActive && !bannedWordInputFocused && !isBrowseMode && !isConfirmDialogOpen && !isCommandPaletteOpen && !isDialogOpen)
			{
				return isHexEditing;
			}
			return true;
		}

		/// <summary>
		/// Calls PasteClipboardText only while an overlay reported by HasOpenOverlay is open.
		/// </summary>
		private void CloseOverlayIfAny()
		{
			if (HasOpenOverlay())
			{
				PasteClipboardText();
			}
		}

		/// <summary>
		/// A non-zero id means a mail request is still awaiting its result; the purchase and sell
		/// checks below use the same rule.
		/// </summary>
		private bool IsMailPending()
		{
			return pendingMailRequestId != 0;
		}

		private bool IsPurchasePending()
		{
			return pendingPurchaseRequestId != 0;
		}

		private bool IsSellPending()
		{
			return pendingSellRequestId != 0;
		}

		/// <summary>
		/// Splits an amount into 억 (10^8), 만 (10^4) and units, skipping zero parts, e.g. 123456789
		/// → "1억 2,345만 6,789" and 50000 → "5만". Zero gives "0".
		/// </summary>
		internal static string FormatKoreanMoney(long amount)
		{
			long hundredMillions = amount / 100000000L;
			long tenThousands = amount % 100000000L / 10000L;
			long units = amount % 10000L;
			StringBuilder text = new StringBuilder();
			if (hundredMillions > 0)
			{
				text.Append($"{hundredMillions:N0}억");
			}
			if (tenThousands > 0)
			{
				text.Append((text.Length > 0) ? " " : "").Append($"{tenThousands:N0}만");
			}
			if (units > 0 || text.Length == 0)
			{
				text.Append((text.Length > 0) ? " " : "").Append($"{units:N0}");
			}
			return text.ToString();
		}

		/// <summary>
		/// Packs the item and count into a DeferredSaveAction, so a confirmation popup can run the
		/// purchase later. Nothing happens while a purchase is pending or the client is
		/// disconnected.
		/// </summary>
		private void ConfirmPurchase(ShopItem item, int count = 1, bool skipPriceConfirm = false, bool skipTicketNotice = false)
		{
			DeferredSaveAction pending = new DeferredSaveAction();
			pending.owner = this;
			pending.request = item;
			pending.slot = count;
			pending.forceFlag = skipPriceConfirm;
			if (!IsPurchasePending() && IsConnected())
			{
				// The pass notice is shown only when this check is not skipped and all four item
				// conditions hold, before any price check.
				if (!skipTicketNotice && pageIndex == 0 && pending.request.Limit > 0 && pending.request.Url == "r" && pending.request.Minor == 142)
				{
					ShowPopup(FormatLocalized("{0} · {1}일 이용권\n지금 이 캐릭터에 등록되고, 다른 캐릭터로 옮길 수 없어요.\n즉시 정제로 만든 물건은 귀속이라 교환·좌판·다른 캐릭터에게 주기가 안 돼요.\n구입할까요?", pending.request.Name, pending.request.Limit), Localize("구입"), pending.Execute);
					return;
				}
				// The count is at least 1. For example, 300,000 × 4 = 1,200,000 reaches the
				// 1,000,000 threshold and asks for confirmation.
				long total = pending.request.Offset * global::System.Math.Max(1, pending.slot);
				if (!pending.forceFlag && total >= 1000000)
				{
					// For Korean, the grouped form is added, e.g. "1,200,000 BN (120만)".
					string price = ((!(languageCode == "ko")) ? $"{total:N0} BN" : ($"{total:N0} BN (" + FormatKoreanMoney(total) + ")"));
					string itemLabel = ((pending.slot > 1) ? (pending.request.Name + " x" + pending.slot) : pending.request.Name);
					ShowPopup(FormatLocalized("{0}\n{1}\n이 금액으로 구입할까요?", itemLabel, price), Localize("구입"), pending.ExecuteQuiet);
				}
				else
				{
					// Records the send time for the 15-second timeout. A non-zero page uses the
					// page overload; otherwise preorder JSON is sent only when the item's Hash is
					// non-empty.
					purchaseRequestTime = Environment.TickCount64;
					pendingPurchaseRequestId = ((pageIndex != 0) ? connection.A(pageIndex, pending.request.Bytes) : connection.A(pending.request.Bytes, (pending.request.Hash.Length > 0) ? BuildPreorderJson() : "", pending.slot));
				}
			}
		}

		/// <summary>
		/// Requests a refresh only with an open exchange session whose fhg is false, no sell
		/// pending and a connection.
		/// </summary>
		private void RequestRefresh2()
		{
			if (exchangeSession != null && !exchangeSession.fhg && !IsSellPending() && IsConnected())
			{
				// The tick count is the pending id itself, and UpdatePendingRequests times out
				// against it.
				pendingSellRequestId = Environment.TickCount64;
				connection.V();
			}
		}

		/// <summary>
		/// Rejects a send while one is pending or the client is disconnected, showing a notice and
		/// reporting false. Otherwise it takes a fresh id, stores the callback and calls send with
		/// that id.
		/// </summary>
		private void BeginMailSend(global::System.Action<long> send, global::System.Action<bool> onResult)
		{
			if (IsMailPending() || !IsConnected())
			{
				ShowNotice(Localize(IsMailPending() ? "쪽지를 전송하고 있어요" : "연결을 확인한 뒤 다시 보내주세요"), (string)null);
				onResult(false);
				return;
			}
			pendingMailRequestId = connection.T();
			mailRequestTime = Environment.TickCount64;
			OnResult = onResult;
			send(pendingMailRequestId);
		}

		private void FinishMailSend(bool success)
		{
			// The callback and id are cleared before the callback runs, so it can start a new
			// send.
			global::System.Action<bool> callback = OnResult;
			OnResult = null;
			pendingMailRequestId = 0L;
			if (callback != null)
			{
				callback(success);
			}
		}

		private void UpdatePendingRequests()
		{
			long now = Environment.TickCount64;
			// After 15000 ms or a disconnect, a stuck purchase or sell clears both ids together
			// and flags the result as unknown.
			if ((IsPurchasePending() && (!IsConnected() || now - purchaseRequestTime > 15000)) || (IsSellPending() && (!IsConnected() || now - pendingSellRequestId > 15000)))
			{
				pendingPurchaseRequestId = 0L;
				pendingSellRequestId = 0L;
				purchaseResultUnknown = true;
				ShowNotice(Localize("처리 결과를 확인하지 못했어요. 연결되면 보유 아이템과 잔액을 다시 확인할게요."), (string)null);
			}
			// On reconnect, re-queries once through t(); on the GroupFSecondary screen it also
			// reloads the page, or the stall note if there is one.
			if (purchaseResultUnknown && IsConnected())
			{
				purchaseResultUnknown = false;
				connection.t();
				if (screen == ScreenState.GroupFSecondary)
				{
					if (pageIndex != 0)
					{
						connection.C(pageIndex);
					}
					else if (stallNote.Length > 0)
					{
						connection.J(stallNote);
					}
				}
			}
			// A stuck mail send reports failure to its callback, then waits for a connection to
			// re-query through X().
			if (IsMailPending() && (!IsConnected() || Environment.TickCount64 - mailRequestTime > 15000))
			{
				FinishMailSend(false);
				mailResultUnknown = true;
				ShowNotice(Localize("전송 결과를 확인하지 못했어요. 쪽지함을 확인한 뒤 다시 보내주세요. 작성한 내용은 보관했어요."), (string)null);
			}
			if (mailResultUnknown && IsConnected())
			{
				mailResultUnknown = false;
				connection.X();
			}
		}

		/// <summary>
		/// Empty text removes the avatar's bubble. Otherwise the text is appended to the existing
		/// bubble, or to a new one.
		/// </summary>
		private void ShowChatBubble(long avatarId, string name, string text)
		{
			if (text.Length == 0)
			{
				Achievements.Remove(avatarId);
				return;
			}
			if (!Achievements.TryGetValue(avatarId, out var bubble))
			{
				Dictionary<long, ChatBubble> bubbles = Achievements;
				bubble = new ChatBubble();
				bubbles[avatarId] = bubble;
			}
			// The append sees the remaining time in Scale before Scale is reset, from the new
			// text's length.
			bubble.Label = AppendChatBubble(bubble.Label, bubble.Scale, text);
			bubble.Scale = (bubble.Offset = GetScrollStep(text.Length));
			AssetHost.WorldObject avatar = FindAvatarById(avatarId);
			if (avatar != null)
			{
				// Avatar positions are multiplied by 32 for the visibility test. An avatar that is
				// off screen returns before logging; an avatar that is not found is still logged.
				if (!IsVisibleOnScreen(new System.Numerics.Vector2((float)(avatar.eyx * 32), (float)(avatar.eyy * 32))))
				{
					return;
				}
			}
			messageLog.A(name, text, textColor, 0);
		}

		/// <summary>
		/// Counts each bubble down by the frame time. A bubble is removed once its time reaches
		/// zero or its avatar is no longer found.
		/// </summary>
		private void UpdateChatBubbles(float deltaSeconds)
		{
			if (Achievements.Count == 0)
			{
				return;
			}
			List<long> expired = null;
			foreach (KeyValuePair<long, ChatBubble> item in Achievements)
			{
				item.Value.Scale -= deltaSeconds;
				if (!(item.Value.Scale <= 0f) && FindAvatarById(item.Key) != null)
				{
					continue;
				}
				// The expired list is created only when something expires, and keys are removed
				// after the loop, because changing the dictionary while enumerating it throws.
				List<long> list = expired;
				if (list == null)
				{
					List<long> created = new List<long>();
					expired = created;
					list = created;
				}
				list.Add(item.Key);
			}
			if (expired == null)
			{
				return;
			}
			foreach (long key in expired)
			{
				Achievements.Remove(key);
			}
		}

		/// <summary>
		/// A linear scan comparing eyt with the id; returns null when no object matches.
		/// </summary>
		private AssetHost.WorldObject FindAvatarById(long avatarId)
		{
			foreach (AssetHost.WorldObject item in assetHost.a())
			{
				if (item.eyt == avatarId)
				{
					return item;
				}
			}
			return null;
		}
}

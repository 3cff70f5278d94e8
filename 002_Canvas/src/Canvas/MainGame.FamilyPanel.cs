/*
 * Draws and drives several overlays on the game class: an expression picker grid, an intro
 * sequence that fades out or can be skipped, a terms dialog, a family panel with a confirmation
 * dialog, and a timed round bar with its progress messages. The drawing methods run every frame
 * and handle button presses in the same call that draws them, reading shared fields such as
 * pendingAction2, confirmButton and the round fields. Family actions that change server state only
 * set pendingAction2, so a confirmation dialog is shown before gameSession is called and family
 * data is then requested again. Round state is set by StartRound and HandleServerCode, polled by
 * PollRoundProgress and CheckResultTimeout, and cleared by EndRound or ClearRoundState.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using App.Region;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FontStashSharp;
using Microsoft.Xna.Framework.Input.Touch;
using System.Runtime.InteropServices;

namespace Canvas
{
	public partial class MainGame : Game
	{
		/// <summary>
		/// Returns early when the picker is closed or no font is loaded. Cell rectangles come from
		/// LayoutItemGrid, and cells[i] pairs with expressionIndices[i], so expressionIndices needs
		/// at least as many entries as there are cells.
		/// </summary>
		private void DrawExpressionPicker(Viewport viewport)
		{
			if (!isPickerOpen || fontSystem == null)
			{
				return;
			}
			List<Rectangle> cells = this.LayoutItemGrid(viewport);
			// An empty layout closes the picker instead of drawing an empty panel, so the next
			// frame returns at the first check.
			if (cells.Count == 0)
			{
				isPickerOpen = false;
				return;
			}
			Rectangle bounds = pickerBounds;
			// The panel's corner radius scales with the first cell's height and has a floor of 7;
			// a 40-pixel cell gives 8.8.
			float panelRadius = MathF.Max(7f, (float)cells[0].Height * 0.22f);
			this.DrawBubble(bounds.X, bounds.Y, bounds.Width, bounds.Height, panelRadius, 1, null, 1f);
			// The title font size is the larger of a platform minimum (17 on mobile, 14 elsewhere)
			// and 48% of cellHeight. fallbackFontSystem is used in preference when it is set.
			SpriteFontBase titleFont = (fallbackFontSystem ?? fontSystem).GetFont(Math.Max(IsMobilePlatform() ? 17 : 14, (int)((float)cellHeight * 0.48f)));
			string title = Localize("표정 선택");
			Vector2 titleSize = titleFont.MeasureString(title);
			// The title sits inside the panel padding and is centred vertically within one
			// cellHeight row at the top.
			Vector2 titlePosition = new Vector2((float)(bounds.X + cellPadding), (float)bounds.Y + (float)cellPadding + ((float)cellHeight - titleSize.Y) / 2f);
			this.DrawOutlinedText(titleFont, title, titlePosition, new Color(224, 242, 250), UiRenderer.Premul(0, 12, 22, 235));
			for (int i = 0; i < cells.Count; i++)
			{
				int index = expressionIndices[i];
				Rectangle cell = cells[i];
				bool hovered = UiRenderer.Contains(cell, pointerPosition);
				// A cell also counts as selected, and is highlighted, only while hoverTimer is
				// positive and its translated emote id equals selectedExpression.
				bool selected = hoverTimer > 0f && selectedExpression == this.TranslateKey(EmoteOptions[index].Id);
				bool highlighted = hovered || selected;
				float cellRadius = MathF.Max(6f, (float)cell.Height * 0.22f);
				this.DrawBubble(cell.X, cell.Y, cell.Width, cell.Height, cellRadius, 1, highlighted ? accentColor : default(Color?), 1f);
				// The icon size is capped at both 56% of the cell height and a quarter of its
				// width, so the icon fits in short wide cells and in narrow ones. For a 40x160
				// cell this is min(22.4, 40) = 22.4.
				float iconSize = MathF.Min((float)cell.Height * 0.56f, (float)cell.Width * 0.25f);
				float iconX = (float)cell.X + MathF.Max((float)cell.Height * 0.19f, iconSize * 0.68f);
				float iconY = (float)cell.Y + (float)cell.Height * 0.5f;
				this.DrawNinePatchPanel(iconX - iconSize * 0.5f, iconY - iconSize * 0.5f, iconSize, iconSize, iconSize * 0.5f, highlighted ? UiRenderer.Premul(18, 155, 190, 116) : UiRenderer.Premul(16, 72, 96, 92));
				this.DrawExpressionIcon(index, iconX, iconY, iconSize * 0.68f, highlighted ? Color.White : new Color(196, 220, 232));
				string label = Localize(EmoteOptions[index].Label);
				SpriteFontBase labelFont = (fallbackFontSystem ?? fontSystem).GetFont(Math.Max(IsMobilePlatform() ? 18 : 15, (int)((float)cell.Height * (IsMobilePlatform() ? 0.39f : 0.36f))));
				Vector2 labelSize = labelFont.MeasureString(label);
				// The label is centred in the space to the right of the icon, not across the whole
				// cell.
				float labelLeft = iconX + iconSize * 0.62f;
				Vector2 labelPosition = new Vector2(labelLeft + ((float)cell.Right - labelLeft - labelSize.X) / 2f, (float)cell.Y + ((float)cell.Height - labelSize.Y) / 2f);
				this.DrawOutlinedText(labelFont, label, labelPosition, highlighted ? Color.White : new Color(224, 234, 242), UiRenderer.Premul(0, 12, 22, 238));
			}
		}

		/// <summary>
		/// Makes an outline by drawing the text four times, shifted left, right, up and down, in
		/// outlineColor. It then draws a translucent black shadow down and to the right, and
		/// finally the text itself on top. The shift is 4.5% of a reference glyph's height, at
		/// least 1 pixel, so the outline grows with the font. All six draws go to spriteBatch,
		/// which must already be begun.
		/// </summary>
		private void DrawOutlinedText(SpriteFontBase font, string text, Vector2 position, Color color, Color outlineColor)
		{
			float offset = MathF.Max(1f, font.MeasureString("가").Y * 0.045f);
			spriteBatch.DrawString(font, text, position + new Vector2(0f - offset, 0f), outlineColor);
			spriteBatch.DrawString(font, text, position + new Vector2(offset, 0f), outlineColor);
			spriteBatch.DrawString(font, text, position + new Vector2(0f, 0f - offset), outlineColor);
			spriteBatch.DrawString(font, text, position + new Vector2(0f, offset), outlineColor);
			spriteBatch.DrawString(font, text, position + new Vector2(offset, offset), new Color(0, 0, 0, 120));
			spriteBatch.DrawString(font, text, position, color);
		}

		/// <summary>
		/// Draws a line-art glyph centred on (x, y) for an expression index. Stroke width and dot
		/// radius scale with size and have small floors. Indices up to 2, negatives included, share
		/// a round outline with two dots and differ in the mark below them: 0 and 1 draw arcs with
		/// opposite sweeps, 1 also adds a small cyan bar beside it, and the rest draw a small
		/// circle. Index 3 draws five strokes, 4 draws two joined segments, 5 draws two crossing
		/// diagonals, and any other value draws an arc, a stroke and a dot.
		/// </summary>
		private void DrawExpressionIcon(int kind, float x, float y, float size, Color color)
		{
			float lineWidth = MathF.Max(1.25f, size * 0.075f);
			float dotRadius = MathF.Max(1.2f, size * 0.07f);
			switch (kind)
			{
			case <= 2:
				this.DrawCircle(x, y, size * 0.42f, lineWidth, color, 20);
				this.DrawNinePatchPanel(x - size * 0.18f - dotRadius, y - size * 0.1f - dotRadius, dotRadius * 2f, dotRadius * 2f, dotRadius, color);
				this.DrawNinePatchPanel(x + size * 0.18f - dotRadius, y - size * 0.1f - dotRadius, dotRadius * 2f, dotRadius * 2f, dotRadius, color);
				if (kind == 0)
				{
					this.DrawArc(x, y + size * 0.08f, size * 0.19f, size * 0.13f, 180f, 0f, lineWidth, color, 8);
				}
				else if (kind == 1)
				{
					this.DrawArc(x, y + size * 0.22f, size * 0.18f, size * 0.12f, 0f, 180f, lineWidth, color, 8);
					this.DrawNinePatchPanel(x + size * 0.29f, y + size * 0.02f, size * 0.1f, size * 0.18f, size * 0.05f, UiRenderer.Cyan(220));
				}
				else
				{
					this.DrawCircle(x, y + size * 0.17f, size * 0.1f, lineWidth, color, 14);
				}
				break;
			case 3:
				this.DrawLine(new Vector2(x - size * 0.18f, y + size * 0.27f), new Vector2(x + size * 0.18f, y + size * 0.1f), lineWidth, color);
				this.DrawLine(new Vector2(x + size * 0.18f, y + size * 0.1f), new Vector2(x + size * 0.2f, y - size * 0.18f), lineWidth, color);
				this.DrawLine(new Vector2(x + size * 0.06f, y + size * 0.08f), new Vector2(x + size * 0.02f, y - size * 0.27f), lineWidth, color);
				this.DrawLine(new Vector2(x - size * 0.07f, y + size * 0.11f), new Vector2(x - size * 0.14f, y - size * 0.22f), lineWidth, color);
				this.DrawLine(new Vector2(x - size * 0.18f, y + size * 0.18f), new Vector2(x - size * 0.29f, y - size * 0.1f), lineWidth, color);
				break;
			case 4:
				this.DrawLine(new Vector2(x - size * 0.3f, y), new Vector2(x - size * 0.08f, y + size * 0.24f), lineWidth * 1.15f, color);
				this.DrawLine(new Vector2(x - size * 0.08f, y + size * 0.24f), new Vector2(x + size * 0.32f, y - size * 0.24f), lineWidth * 1.15f, color);
				break;
			case 5:
				this.DrawLine(new Vector2(x - size * 0.27f, y - size * 0.27f), new Vector2(x + size * 0.27f, y + size * 0.27f), lineWidth * 1.15f, color);
				this.DrawLine(new Vector2(x + size * 0.27f, y - size * 0.27f), new Vector2(x - size * 0.27f, y + size * 0.27f), lineWidth * 1.15f, color);
				break;
			default:
				// The sweep runs from 195 to 500 degrees, an arc of 305 degrees drawn with 12
				// segments.
				this.DrawArc(x - size * 0.04f, y - size * 0.11f, size * 0.22f, size * 0.2f, 195f, 500f, lineWidth, color, 12);
				this.DrawLine(new Vector2(x + size * 0.09f, y + size * 0.02f), new Vector2(x, y + size * 0.2f), lineWidth, color);
				this.DrawNinePatchPanel(x - dotRadius, y + size * 0.3f - dotRadius, dotRadius * 2f, dotRadius * 2f, dotRadius, color);
				break;
			}
		}

		/// <summary>
		/// The intro counts as showing exactly while inputMap holds a renderer; UpdateIntro sets it
		/// to null once the fade reaches zero.
		/// </summary>
		private bool IsIntroShowing()
		{
			return inputMap != null;
		}

		/// <summary>
		/// Any previous renderer is disposed before a new one is created, seeded with the current
		/// tick count. The skip time resets to -1, meaning no skip. The keyboard snapshot is
		/// refreshed so a key already held does not count as a new press, and frameClock restarts
		/// so intro timing begins at zero.
		/// </summary>
		private void StartIntro()
		{
			inputMap?.Dispose();
			inputMap = new GalaxyRenderer(base.GraphicsDevice, Environment.TickCount);
			skipRequestTime = -1f;
			previousKeyboard = Keyboard.GetState();
			frameClock.Restart();
		}

		/// <summary>
		/// Only the first skip request is kept. Requests in the first 1.5 seconds are ignored, and
		/// later requests do not move the recorded time.
		/// </summary>
		private void MarkSkipRequested()
		{
			float totalSec = (float)frameClock.Elapsed.TotalSeconds;
			if (totalSec > 1.5f && skipRequestTime < 0f)
			{
				skipRequestTime = totalSec;
			}
		}

		/// <summary>
		/// Maps value linearly to the range 0 to 1 between start and end, clamping outside that
		/// range; 18.5 between 17.5 and 19.5 gives 0.5. The callers here always pass an end greater
		/// than start.
		/// </summary>
		private static float InverseLerpClamped(float value, float start, float end)
		{
			if (value <= start) return 0f;
			if (value >= end) return 1f;
			return (value - start) / (end - start);
		}

		/// <summary>
		/// Computes the intro's opacity from frameClock each frame. It fades from 1 to 0 between
		/// 17.5 and 19.5 seconds. After a skip it also fades over 0.8 seconds from the skip time,
		/// and the lower value wins. At zero the renderer is disposed and released, which ends the
		/// intro. Otherwise the opacity is stored for DrawIntro and the renderer draws the current
		/// time at the viewport size.
		/// </summary>
		private void UpdateIntro()
		{
			if (inputMap == null)
			{
				return;
			}
			float elapsed = (float)frameClock.Elapsed.TotalSeconds;
			KeyboardState state = Keyboard.GetState();
			// Escape counts only on the frame it goes down, found by comparing with the previous
			// snapshot.
			if (state.IsKeyDown(Keys.Escape) && !previousKeyboard.IsKeyDown(Keys.Escape))
			{
				MarkSkipRequested();
			}
			previousKeyboard = state;
			float alpha = 1f - InverseLerpClamped(elapsed, 17.5f, 19.5f);
			if (skipRequestTime >= 0f)
			{
				// A skip at 5 s gives opacity 0.5 at 5.4 s and 0 at 5.8 s, well before the normal
				// fade.
				alpha = Math.Min(alpha, 1f - InverseLerpClamped(elapsed, skipRequestTime, skipRequestTime + 0.8f));
			}
			if ((double)alpha <= 0.0)
			{
				inputMap.Dispose();
				inputMap = null;
			}
			else
			{
				overlayAlpha = alpha;
				Viewport viewport = base.GraphicsDevice.Viewport;
				inputMap.Render(elapsed, viewport.Width, viewport.Height);
			}
		}

		/// <summary>
		/// Composites the intro using the opacity stored by UpdateIntro; it does nothing once
		/// inputMap is null.
		/// </summary>
		private void DrawIntro(Viewport viewport)
		{
			inputMap?.DrawPostProcess(viewport.Width, viewport.Height, overlayAlpha);
		}

		/// <summary>
		/// Any termsStage of 1 or more counts as accepted.
		/// </summary>
		private bool IsTermsAccepted()
		{
			return termsStage >= 1;
		}

		private int GetContentWidth()
		{
			return ui.A((float)(IsMobilePlatform() ? 352 : 340));
		}

		/// <summary>
		/// Saves acceptance through SaveSettings first. If a login was waiting on acceptance
		/// (termsPending), the flag is cleared and the login resumes.
		/// </summary>
		private void AcceptTerms()
		{
			termsStage = 1;
			SaveSettings();
			if (termsPending)
			{
				termsPending = false;
				ResumeLogin();
			}
		}

		/// <summary>
		/// Lays out from the top down: a title, the wrapped terms text, a row of two link buttons,
		/// and a full-width accept button at the bottom of bounds. The text gets whatever height is
		/// left after reserving two button rows and their gaps, so on a short dialog it can shrink
		/// to very little. The link buttons only open site pages; only the accept button changes
		/// state.
		/// </summary>
		private void DrawTermsDialog(Rectangle bounds, int left, int top, int width, int buttonHeight)
		{
			ui.DrawTextCentered(Localize("이용약관 동의"), new Rectangle(left, top, width, ui.A(22f)), 15f, UiRenderer.TextLight);
			top += ui.A(28f);
			string text = Localize("조이톡은 여러 사람이 함께 쓰는 공간이에요. 계속하려면 아래 약관에 동의해 주세요.\n\n• 욕설·혐오·성적 표현 등 불쾌한 콘텐츠와 괴롭힘은 허용하지 않아요.\n• 신고된 콘텐츠는 24시간 안에 검토해 삭제하고, 위반한 이용자는 이용을 제한하거나 퇴출해요.\n• 상대 프로필의 [신고하기]·[차단]으로 누구든 신고하고 차단할 수 있어요.");
			int textHeight = bounds.Bottom - top - buttonHeight * 2 - ui.A(12f) - ui.A(8f) - ui.A(12f);
			ui.DrawWrappedText(text, new Rectangle(left, top, width, textHeight), 12.5f, new Color(222, 230, 240));
			int linkTop = bounds.Bottom - buttonHeight * 2 - ui.A(12f) - ui.A(8f);
			// The two buttons share the width with an 8-unit gap. The right button takes the
			// remainder, so no pixel is lost when the width is odd.
			int halfWidth = (width - ui.A(8f)) / 2;
			if (ui.TextButton(new Rectangle(left, linkTop, halfWidth, buttonHeight), Localize("이용약관"), 13f))
			{
				OpenUrl(GetSiteBaseUrl() + "/terms");
			}
			if (ui.TextButton(new Rectangle(left + halfWidth + ui.A(8f), linkTop, width - halfWidth - ui.A(8f), buttonHeight), Localize("개인정보처리방침"), 13f))
			{
				OpenUrl(GetSiteBaseUrl() + "/privacy");
			}
			if (ui.TextButton(new Rectangle(left, bounds.Bottom - buttonHeight - ui.A(12f), width, buttonHeight), Localize("동의하고 시작하기"), 15f))
			{
				AcceptTerms();
			}
		}

		/// <summary>
		/// Returns the localized house name with the room number, adding the building number only
		/// when it is positive. An empty houseName gives the localized text for none.
		/// </summary>
		private string GetHouseLabel()
		{
			if (houseName.Length != 0)
			{
				if (buildingNumber <= 0)
				{
					return LocalizeFormat("{0} {1}호", new object[] { Localize(houseName), roomNumber });
				}
				return LocalizeFormat("{0} {1}동 {2}호", new object[] { Localize(houseName), buildingNumber, roomNumber });
			}
			return Localize("없음");
		}

		/// <summary>
		/// Opening clears any pending confirmation and the nickname input, then asks the session
		/// for fresh family data if a session exists.
		/// </summary>
		private void OpenFamilyPanel()
		{
			isFamilyOpen = true;
			pendingAction2 = 0;
			confirmButton.Clear();
			gameSession?.RefreshFamily();
		}

		/// <summary>
		/// Closing also clears a pending confirmation. If isConfirmOpen is set, it is cleared and
		/// ActiveSession is closed.
		/// </summary>
		private void CloseFamilyPanel()
		{
			isFamilyOpen = false;
			pendingAction2 = 0;
			if (isConfirmOpen)
			{
				isConfirmOpen = false;
				ActiveSession?.Close();
			}
		}

		/// <summary>
		/// Draws the family panel centred in the viewport, shifted by a per-panel drag offset, and
		/// handles its buttons in the same pass. The panel is capped at 330x450 and shrinks to fit
		/// small screens. The cursor holds the left edge in Start and the running vertical position
		/// in End as the two family sections, the nickname box and three button rows are stacked.
		/// Buttons that need confirmation only set pendingAction2: 1 to propose, 2 to divorce, 3 to
		/// buy a family room, 4 to leave the origin family. Adding or removing a child calls the
		/// session directly.
		/// </summary>
		private void DrawFamilyPanel(Viewport viewport)
		{
			LayoutCursor cursor = default;
			cursor.Owner = this;
			int width = Math.Min(ui.A(330f), viewport.Width - ui.A(16f));
			int height = Math.Min(ui.A(450f), viewport.Height - ui.A(24f));
			Vector2 offset = this.GetPanelOffset("family", width, height, viewport, 12);
			Rectangle block = new Rectangle((viewport.Width - width) / 2 + (int)offset.X, (viewport.Height - height) / 2 + (int)offset.Y, width, height);
			familyBounds = block;
			ui.DrawDefaultPanel(block);
			// Only the top 34-unit strip works as the drag handle.
			this.TryDragPanel("family", 65, new Rectangle(block.X, block.Y, width, ui.A(34f)));
			cursor.Start = block.X + ui.A(16f);
			int contentWidth = width - ui.A(32f);
			ui.DrawTextCentered(Localize("가족"), new Rectangle(block.X, block.Y + ui.A(10f), width, ui.A(26f)), 17f, UiRenderer.TextLight);
			// cursor.Enabled serves as the "confirmation pending" flag. Every panel button checks
			// it, so their clicks are ignored while the dialog is up.
			cursor.Enabled = pendingAction2 != 0;
			if (cursor.Enabled)
			{
				ui.BlockInputUnder(block);
			}
			cursor.End = block.Y + ui.A(40f);
			DrawFamilySection(Localize("원가족 (부모)"), originFamily, false, ref cursor);
			cursor.End += ui.A(4f);
			DrawFamilySection(Localize("현가족 (배우자/자녀)"), currentFamily, true, ref cursor);
			cursor.End += ui.A(6f);
			this.DrawTitledBox(new Rectangle(cursor.Start, cursor.End, contentWidth, ui.A(28f)), Localize("배우자/자녀 닉네임 입력"));
			cursor.End += ui.A(34f);
			int buttonWidth = (contentWidth - ui.A(8f)) / 2;
			int buttonHeight = ui.A(28f);
			// The nickname field is shared: it names the spouse for a proposal and the child for
			// adding or removing. Each guard shows a notification instead of going on when the
			// current state or the input rules out the action.
			if (ui.TextButton(new Rectangle(cursor.Start, cursor.End, buttonWidth, buttonHeight), Localize("혼인신고 (10만)"), 11f) && !cursor.Enabled)
			{
				if (currentFamily != null)
				{
					this.ShowNotification(Localize("이미 결혼한 상태예요."), null);
				}
				else if (confirmButton.Text.Trim().Length == 0)
				{
					this.ShowNotification(Localize("배우자 닉네임을 입력해주세요."), null);
				}
				else
				{
					pendingAction2 = 1;
				}
			}
			if (ui.TextButton(new Rectangle(cursor.Start + buttonWidth + ui.A(8f), cursor.End, buttonWidth, buttonHeight), Localize("이혼신고"), 11f) && !cursor.Enabled)
			{
				if (currentFamily == null)
				{
					this.ShowNotification(Localize("결혼한 상태가 아니에요."), null);
				}
				else
				{
					pendingAction2 = 2;
				}
			}
			cursor.End += buttonHeight + ui.A(6f);
			if (ui.TextButton(new Rectangle(cursor.Start, cursor.End, buttonWidth, buttonHeight), Localize("자녀 등록"), 11f) && !cursor.Enabled)
			{
				if (confirmButton.Text.Trim().Length == 0)
				{
					this.ShowNotification(Localize("자녀 닉네임을 입력해주세요."), null);
				}
				else
				{
					gameSession?.AddChild(confirmButton.Text.Trim());
				}
			}
			if (ui.TextButton(new Rectangle(cursor.Start + buttonWidth + ui.A(8f), cursor.End, buttonWidth, buttonHeight), Localize("자녀 삭제"), 11f) && !cursor.Enabled)
			{
				if (confirmButton.Text.Trim().Length == 0)
				{
					this.ShowNotification(Localize("삭제할 자녀 닉네임을 입력해주세요."), null);
				}
				else
				{
					gameSession?.RemoveChild(confirmButton.Text.Trim());
				}
			}
			cursor.End += buttonHeight + ui.A(6f);
			if (ui.TextButton(new Rectangle(cursor.Start, cursor.End, buttonWidth, buttonHeight), Localize("가족 탈퇴"), 11f) && !cursor.Enabled)
			{
				if (originFamily == null)
				{
					this.ShowNotification(Localize("소속된 원가족이 없어요."), null);
				}
				else
				{
					pendingAction2 = 4;
				}
			}
			// Buying needs a current family whose isActive is false.
			if (ui.TextButton(new Rectangle(cursor.Start + buttonWidth + ui.A(8f), cursor.End, buttonWidth, buttonHeight), Localize("가족방 구입 (1천만)"), 11f) && !cursor.Enabled)
			{
				if (currentFamily == null)
				{
					this.ShowNotification(Localize("결혼한 상태에서만 살 수 있어요."), null);
				}
				else if (currentFamily.isActive)
				{
					this.ShowNotification(Localize("이미 가족방이 있어요."), null);
				}
				else
				{
					pendingAction2 = 3;
				}
			}
			int closeHeight = ui.A(32f);
			if (ui.TextButton(new Rectangle(cursor.Start, block.Bottom - closeHeight - ui.A(12f), contentWidth, closeHeight), Localize("닫기"), 15f) && !cursor.Enabled)
			{
				CloseFamilyPanel();
			}
			// Called after the panel buttons and before the dialog's, which pairs it with
			// BlockInputUnder above.
			ui.RestoreInput();
			if (pendingAction2 != 0)
			{
				ui.DimScreen(viewport, 130);
				int dialogWidth = Math.Min(ui.A(272f), width - ui.A(16f));
				int dialogHeight = ui.A(150f);
				Rectangle dialog = new Rectangle(block.X + (width - dialogWidth) / 2, block.Y + (height - dialogHeight) / 2, dialogWidth, dialogHeight);
				ui.DrawDefaultPanel(dialog);
				// The message is chosen by pendingAction2. Value 1 puts the trimmed nickname into
				// the proposal text, 2 and 3 have fixed texts, and any other nonzero value gets
				// the leave-family text.
				string text = ((pendingAction2 != 1) ? ((pendingAction2 == 2) ? Localize("이혼하면 가족방과 자녀 등록이 사라져요.\n(가족방 안 아이템도 잃게 돼요) 진행할까요?") : ((pendingAction2 == 3) ? Localize("가족방을 10,000,000 BN에 구입할까요?") : Localize("원가족에서 탈퇴할까요?"))) : LocalizeFormat("'{0}' 님에게 청혼할까요?\n혼인신고 비용 100,000 BN (신청자 부담)", new object[] { confirmButton.Text.Trim() }));
				ui.DrawWrappedText(text, new Rectangle(dialog.X + ui.A(14f), dialog.Y + ui.A(16f), dialogWidth - ui.A(28f), dialogHeight - ui.A(70f)), 12f, Color.White);
				int dialogButtonHeight = ui.A(32f);
				int dialogButtonWidth = (dialogWidth - ui.A(28f) - ui.A(8f)) / 2;
				int dialogButtonTop = dialog.Bottom - dialogButtonHeight - ui.A(12f);
				if (ui.TextButton(new Rectangle(dialog.X + ui.A(14f), dialogButtonTop, dialogButtonWidth, dialogButtonHeight), Localize("취소"), 15f))
				{
					pendingAction2 = 0;
				}
				if (ui.TextButton(new Rectangle(dialog.X + ui.A(14f) + dialogButtonWidth + ui.A(8f), dialogButtonTop, dialogButtonWidth, dialogButtonHeight), Localize("확인"), 15f))
				{
					// Confirm runs the stored action, clears pendingAction2 and requests fresh
					// family data; Cancel only clears pendingAction2.
					switch (pendingAction2)
					{
					case 1:
						gameSession?.Propose(confirmButton.Text.Trim());
						break;
					case 2:
						gameSession?.Divorce();
						break;
					case 3:
						gameSession?.CreateFamilyRoom();
						break;
					case 4:
						gameSession?.LeaveOriginFamily();
						break;
					}
					pendingAction2 = 0;
					gameSession?.RefreshFamily();
				}
			}
		}

		/// <summary>
		/// True when the palette state key is 700 or lies from 2168 to 2173. The unsigned cast
		/// turns the range test into a single comparison, because keys below 2168 wrap around to
		/// huge values.
		/// </summary>
		private bool IsEventWindowOpen()
		{
			if (paletteState.StateKey() != 700)
			{
				return (uint)(paletteState.StateKey() - 2168) <= 5u;
			}
			return true;
		}

		/// <summary>
		/// Sets a cooldown deadline 0.8 s past elapsedTime, but only while the event-window check
		/// passes and IsLocked is false.
		/// </summary>
		private void TriggerCooldown()
		{
			if (IsEventWindowOpen() && !IsLocked())
			{
				cooldownUntil = elapsedTime + 0.8f;
			}
		}

		/// <summary>
		/// Handles each round update. On the first update (no active round, or a step of 1 or less)
		/// it dispatches Severity.None. On a later update with a higher step it dispatches Trace if
		/// successes grew and Error if not, which is why the comparison has to happen before the
		/// fields are overwritten. A repeat of the same step dispatches nothing. Every call then
		/// stores the counts and wave parameters and restarts the wave clock at the current UTC
		/// milliseconds.
		/// </summary>
		private void StartRound(int step, int total, int successes, int rate, int offset, int amplitude)
		{
			if (!isRoundActive || step <= 1)
			{
				this.DispatchCommand(Severity.None);
			}
			else if (step > currentStep)
			{
				this.DispatchCommand((successes > successCount) ? Severity.Trace : Severity.Error);
			}
			isRoundActive = true;
			currentStep = step;
			totalSteps = total;
			successCount = successes;
			oscillationRate = rate;
			oscillationOffset = offset;
			oscillationAmplitude = amplitude;
			roundStartMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			if (isPaused)
			{
				ClearInput();
				ActiveSession?.Close();
			}
		}

		/// <summary>
		/// A result is dispatched only when a round was active and a value was given: a nonzero
		/// value as Warning, zero as Critical. ClearRoundState passes no value, so it resets
		/// silently. The step, total and success counters all go back to 0 and the panel is hidden.
		/// </summary>
		private void EndRound(int? result = null)
		{
			if (isRoundActive && result.HasValue)
			{
				this.DispatchCommand((result.Value != 0) ? Severity.Warning : Severity.Critical);
			}
			isRoundActive = false;
			currentStep = (totalSteps = (successCount = 0));
			this.SetPanelVisible(false);
		}

		/// <summary>
		/// Only a real change of visibility toggles the input hooks, so repeated calls with the
		/// same value do nothing.
		/// </summary>
		private void SetPanelVisible(bool visible)
		{
			if (isPanelVisible != visible)
			{
				isPanelVisible = visible;
				this.SetInputHooksActive(visible);
			}
		}

		private void ClearRoundState()
		{
			this.EndRound();
			isWaitingForServer = false;
			cooldownUntil = 0f;
		}

		/// <summary>
		/// Code 132 starts a wait for a result. It stops movement, resets the cooldown and hover
		/// timers, and sets two deadlines from gameClock. expectedResultMs allows 90 ms per part id
		/// for the current state, or 900 ms when the table returns none; minimumWaitMs is 1500 ms
		/// ahead. Any other code cancels the wait.
		/// </summary>
		private void HandleServerCode(int code)
		{
			if (code == 132)
			{
				walker.StopMovement();
				cooldownUntil = 0f;
				hoverTimer = 0f;
				lastRoundIndex = frameIndex + 1;
				uint[] timings = frameTable?.GetPartIds((uint)paletteState.StateKey(), 132, paletteState.IsActive());
				long now = gameClock.ElapsedMilliseconds;
				// 12 part ids give now + 1080 ms; a null table gives now + 900 ms.
				expectedResultMs = now + ((timings == null) ? 900 : ((long)timings.Length * 90L));
				minimumWaitMs = now + 1500;
				isWaitingForServer = true;
				this.SetPanelVisible(true);
			}
			else if (isWaitingForServer)
			{
				isWaitingForServer = false;
			}
			// Codes 142–143, 2444–2445 and 2542–2543 hide the panel, but only when no round is
			// active. Each unsigned subtraction tests a two-value range in one comparison.
			if (((uint)(code - 142) <= 1u || (uint)(code - 2444) <= 1u || (uint)(code - 2542) <= 1u) && !isRoundActive)
			{
				this.SetPanelVisible(false);
			}
		}

		/// <summary>
		/// While waiting, sends a round timeout once either deadline has passed. The wait flag is
		/// cleared first, so the timeout is sent only once. Because the test is an OR, whichever
		/// deadline is earlier decides.
		/// </summary>
		private void CheckResultTimeout()
		{
			if (!isWaitingForServer || gameSession == null)
			{
				return;
			}
			long now = gameClock.ElapsedMilliseconds;
			if (now >= expectedResultMs || now >= minimumWaitMs)
			{
				isWaitingForServer = false;
				gameSession.SendRoundTimeout();
			}
		}

		/// <summary>
		/// Runs at most once per 100 ms of wall-clock time. Each run dispatches Information and
		/// sends the current wave value, measured from roundStartMs.
		/// </summary>
		private void PollRoundProgress()
		{
			if (!isRoundActive || gameSession == null)
			{
				return;
			}
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			if (now - lastTickMs >= 100)
			{
				lastTickMs = now;
				this.DispatchCommand(Severity.Information);
				gameSession.SendRoundProgress(this.ComputeTriangleWave(now - roundStartMs));
			}
		}

		/// <summary>
		/// Maps elapsed time to a triangle wave from 0 to 120 with a period of 240 phase units. The
		/// phase advances by rate × amplitude units per second, starting from the offset. The
		/// double modulo keeps it in 0 to 240 even when it is negative, so -30 becomes 210. Below
		/// 120 the phase is returned as is; above, it mirrors back down. With rate 2, amplitude 30
		/// and offset 0, at 3 s the phase is 180 and the result is 60.
		/// </summary>
		private int ComputeTriangleWave(long elapsedMs)
		{
			double phase = ((elapsedMs / 1000.0 * oscillationRate * oscillationAmplitude + oscillationOffset) % 240.0 + 240.0) % 240.0;
			if (!(phase < 120.0))
			{
				return (int)(240.0 - phase);
			}
			return (int)phase;
		}

		/// <summary>
		/// Places the bar from the walker's world position, shifted 16 left and 22 down, through
		/// the camera transform. It draws in layers: a light border, a dark track, a 22-unit yellow
		/// centre zone, and a blue marker at the current wave value. The track is 120 × scale wide,
		/// so wave values 0 to 120 span it exactly and 60 lands on the centre zone. A
		/// step/total/successes label with a drop shadow follows to the right.
		/// </summary>
		private void DrawRoundBar(Viewport viewport, Matrix transform)
		{
			if (!isRoundActive || pixelTexture == null)
			{
				return;
			}
			float scale = uiScaler.GetCombinedScale(viewport);
			System.Numerics.Vector2 anchor = walker.WorldPosition;
			Vector2 screenPosition = Vector2.Transform(new Vector2(anchor.X - 16f, anchor.Y + 16f + 6f), transform);
			float barWidth = 120f * scale;
			float barHeight = 12f * scale;
			float left = screenPosition.X - barWidth / 2f;
			float top = screenPosition.Y;
			spriteBatch.Draw(pixelTexture, MakeRectangle(left - 1f, top - 1f, barWidth + 2f, barHeight + 2f), new Color(230, 230, 230) * 0.9f);
			spriteBatch.Draw(pixelTexture, MakeRectangle(left, top, barWidth, barHeight), new Color(51, 51, 51) * 0.85f);
			spriteBatch.Draw(pixelTexture, MakeRectangle(left + barWidth / 2f - 11f * scale, top, 22f * scale, barHeight), new Color(255, 217, 26) * 0.9f);
			long elapsedMs = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - roundStartMs);
			float markerX = left + this.ComputeTriangleWave(elapsedMs) * scale;
			spriteBatch.Draw(pixelTexture, MakeRectangle(markerX - 3f * scale, top - scale, 7f * scale, barHeight + 2f * scale), new Color(102, 179, 255));
			if (fontSystem != null)
			{
				string label = LocalizeFormat("{0}/{1} (성공:{2})", new object[] { currentStep, totalSteps, successCount });
				SpriteFontBase font = fontSystem.GetFont(Math.Max(12, (int)(12f * scale)));
				Vector2 position = new Vector2(left + barWidth + 6f * scale, top - 3f * scale);
				spriteBatch.DrawString(font, label, position + new Vector2(1f, 1f), new Color(0, 0, 0, 160));
				spriteBatch.DrawString(font, label, position, Color.White);
			}
		}

		private bool IsCooldownActive()
		{
			return cooldownRemaining > 0f;
		}

		private void StartCooldown()
		{
			cooldownRemaining = 3.8000002f;
		}

		/// <summary>
		/// Counts the cooldown down, clamped at 0. cycleTimer builds up only while isReady is true
		/// and isMenuOpen2 is false. Each time it reaches 3600 seconds, 3600 is subtracted, which
		/// keeps the overshoot, and the cooldown of about 3.8 seconds restarts.
		/// </summary>
		private void UpdateTimers(float deltaSeconds)
		{
			if (cooldownRemaining > 0f)
			{
				cooldownRemaining = Math.Max(0f, cooldownRemaining - deltaSeconds);
			}
			if (isReady && !isMenuOpen2)
			{
				cycleTimer += deltaSeconds;
				if (cycleTimer >= 3600f)
				{
					cycleTimer -= 3600f;
					StartCooldown();
				}
			}
		}
	}
}

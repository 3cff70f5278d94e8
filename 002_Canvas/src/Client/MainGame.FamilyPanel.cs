/*
 * Draws and drives several parts of the game's interface: the expression picker with face icons
 * built from lines and circles, a timed fade overlay, a terms consent panel, a family menu with a
 * confirmation dialog, and an oscillating meter bar linked to network codes. The draw methods run
 * each frame and read fields that the update methods and network handlers set. HandleNetworkCode
 * arms a wait that UpdateResponseWait later ends, and StartMeter and StopMeter bracket the time in
 * which SendMeterUpdate and DrawMeter do anything. Family actions are deferred: a button only
 * records pendingAction, and the service call happens when the dialog's confirm button is pressed.
 */
using System;
using System.Collections.Generic;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using b;

namespace Client;

public partial class MainGame : Game
{
	/// <summary>
	/// Win32 import that returns the id of the thread that created a window and writes that
	/// window's process id to the out parameter.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("user32.dll")]
	private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);

	/// <summary>
	/// Draws only while the wheel flag is set and a font system exists. Cells from BuildEmoteRects
	/// line up by index with emoteIndices, so cell i shows emote emoteIndices[i]. An empty layout
	/// closes the wheel instead of drawing an empty frame.
	/// </summary>
	private void DrawExpressionMenu(Viewport viewport)
	{
		if (!isEmoteWheelOpen || fontSystem == null)
		{
			return;
		}
		List<Rectangle> cells = BuildEmoteRects(viewport);
		if (cells.Count == 0)
		{
			isEmoteWheelOpen = false;
			return;
		}
		Rectangle bounds = emoteWheelBounds;
		// The corner radius scales with the first cell's height: a 40-pixel cell gives 8.8, and
		// cells shorter than about 32 pixels clamp to 7.
		float radius = MathF.Max(7f, (float)cells[0].Height * 0.22f);
		DrawButton(bounds.X, bounds.Y, bounds.Width, bounds.Height, radius, 1, null, 1f);
		// The title size is the larger of a platform minimum (17 on mobile, 14 elsewhere) and 48%
		// of emoteLabelSize, truncated; a label size of 40 gives 19.
		SpriteFontBase titleFont = (fallbackFontSystem ?? fontSystem).GetFont((float)Math.Max(IsMobilePlatform() ? 17 : 14, (int)((float)emoteLabelSize * 0.48f)));
		string title = dop("표정 선택");
		Vector2 titleSize = titleFont.MeasureString(title);
		// The title is inset one cell size from the frame's corner and centred vertically in a
		// band of emoteLabelSize height.
		Vector2 titlePosition = new Vector2((float)(bounds.X + emoteCellSize), (float)bounds.Y + (float)emoteCellSize + ((float)emoteLabelSize - titleSize.Y) / 2f);
		DrawOutlinedText(titleFont, title, titlePosition, new Color(224, 242, 250), UiRenderer.A(0, 12, 22, 235));
		for (int i = 0; i < cells.Count; i++)
		{
			int emote = emoteIndices[i];
			Rectangle cell = cells[i];
			bool hovered = UiRenderer.A(cell, pointerPosition);
			// A cell also lights up from the keyboard while hoverTime2 is positive and
			// selectedIndex equals the mapped key code of that emote's binding. Pointer and key
			// highlighting combine with OR.
			bool keyHighlighted = hoverTime2 > 0f && selectedIndex == MapKeyCode(emoteBindings[emote].Id);
			bool highlighted = hovered || keyHighlighted;
			float cellRadius = MathF.Max(6f, (float)cell.Height * 0.22f);
			int cellX = cell.X;
			int cellY = cell.Y;
			int cellWidth = cell.Width;
			int cellHeight = cell.Height;
			float cornerRadius = cellRadius;
			int borderWidth = 1;
			Color? borderColor = (highlighted ? new Color?(accentColor2) : ((Color?)null));
			DrawButton(cellX, cellY, cellWidth, cellHeight, cornerRadius, borderWidth, borderColor, 1f);
			// The icon takes the smaller of 56% of the cell height and a quarter of its width; a
			// 200x50 cell gives min(28, 50) = 28.
			float iconSize = MathF.Min((float)cell.Height * 0.56f, (float)cell.Width * 0.25f);
			// The icon centre sits at least 19% of the height and at least 0.68 icon sizes in from
			// the left edge, so the round backdrop stays inside the cell. For a 50-pixel cell with
			// a 28 icon that is max(9.5, 19.04) = 19.04.
			float iconX = (float)cell.X + MathF.Max((float)cell.Height * 0.19f, iconSize * 0.68f);
			float iconY = (float)cell.Y + (float)cell.Height * 0.5f;
			DrawFramedPanel(iconX - iconSize * 0.5f, iconY - iconSize * 0.5f, iconSize, iconSize, iconSize * 0.5f, highlighted ? UiRenderer.A(18, 155, 190, 116) : UiRenderer.A(16, 72, 96, 92));
			DrawFace(emote, iconX, iconY, iconSize * 0.68f, highlighted ? Color.White : new Color(196, 220, 232));
			string label = dop(emoteBindings[emote].Label);
			SpriteFontBase labelFont = (fallbackFontSystem ?? fontSystem).GetFont((float)Math.Max(IsMobilePlatform() ? 18 : 15, (int)((float)cell.Height * (IsMobilePlatform() ? 0.39f : 0.36f))));
			Vector2 labelSize = labelFont.MeasureString(label);
			float labelLeft = iconX + iconSize * 0.62f;
			// The label is centred horizontally in the space between the icon's right side (0.62
			// icon sizes past its centre) and the cell's right edge, and centred vertically in the
			// cell.
			Vector2 labelPosition = new Vector2(labelLeft + ((float)cell.Right - labelLeft - labelSize.X) / 2f, (float)cell.Y + ((float)cell.Height - labelSize.Y) / 2f);
			DrawOutlinedText(labelFont, label, labelPosition, highlighted ? Color.White : new Color(224, 234, 242), UiRenderer.A(0, 12, 22, 238));
		}
	}

	/// <summary>
	/// Draws the text six times: four outline copies shifted left, right, up and down, then a
	/// translucent black copy offset down-right, and finally the text itself on top.
	/// </summary>
	private void DrawOutlinedText(SpriteFontBase font, string text, Vector2 position, Color color, Color outlineColor)
	{
		// The outline offset is 4.5% of a reference glyph's height, never below one pixel; a
		// 30-pixel glyph gives 1.35.
		float offset = MathF.Max(1f, font.MeasureString("가").Y * 0.045f);
		spriteBatch.DrawString(font, text, position + new Vector2(0f - offset, 0f), outlineColor);
		spriteBatch.DrawString(font, text, position + new Vector2(offset, 0f), outlineColor);
		spriteBatch.DrawString(font, text, position + new Vector2(0f, 0f - offset), outlineColor);
		spriteBatch.DrawString(font, text, position + new Vector2(0f, offset), outlineColor);
		spriteBatch.DrawString(font, text, position + new Vector2(offset, offset), new Color(0, 0, 0, 120));
		spriteBatch.DrawString(font, text, position, color);
	}

	/// <summary>
	/// Values of 2 and below, negatives included, share a round outline and two eyes and differ
	/// only in the mouth; any value there other than 0 or 1 gets a small circle. Values 3, 4 and 5
	/// are strokes only, and anything above 5 takes the final branch.
	/// </summary>
	private void DrawFace(int face, float centerX, float centerY, float size, Color color)
	{
		// Stroke width and eye radius scale with size, with floors so that very small icons still
		// show their strokes.
		float stroke = MathF.Max(1.25f, size * 0.075f);
		float eyeRadius = MathF.Max(1.2f, size * 0.07f);
		if (face <= 2)
		{
			DrawCircle(centerX, centerY, size * 0.42f, stroke, color, 20);
			DrawFramedPanel(centerX - size * 0.18f - eyeRadius, centerY - size * 0.1f - eyeRadius, eyeRadius * 2f, eyeRadius * 2f, eyeRadius, color);
			DrawFramedPanel(centerX + size * 0.18f - eyeRadius, centerY - size * 0.1f - eyeRadius, eyeRadius * 2f, eyeRadius * 2f, eyeRadius, color);
			if (face == 0)
			{
				DrawArc(centerX, centerY + size * 0.08f, size * 0.19f, size * 0.13f, 180f, 0f, stroke, color, 8);
			}
			else if (face == 1)
			{
				DrawArc(centerX, centerY + size * 0.22f, size * 0.18f, size * 0.12f, 0f, 180f, stroke, color, 8);
				DrawFramedPanel(centerX + size * 0.29f, centerY + size * 0.02f, size * 0.1f, size * 0.18f, size * 0.05f, UiRenderer.C(220));
			}
			else
			{
				DrawCircle(centerX, centerY + size * 0.17f, size * 0.1f, stroke, color, 14);
			}
		}
		else if (face == 3)
		{
			DrawLine(new Vector2(centerX - size * 0.18f, centerY + size * 0.27f), new Vector2(centerX + size * 0.18f, centerY + size * 0.1f), stroke, color);
			DrawLine(new Vector2(centerX + size * 0.18f, centerY + size * 0.1f), new Vector2(centerX + size * 0.2f, centerY - size * 0.18f), stroke, color);
			DrawLine(new Vector2(centerX + size * 0.06f, centerY + size * 0.08f), new Vector2(centerX + size * 0.02f, centerY - size * 0.27f), stroke, color);
			DrawLine(new Vector2(centerX - size * 0.07f, centerY + size * 0.11f), new Vector2(centerX - size * 0.14f, centerY - size * 0.22f), stroke, color);
			DrawLine(new Vector2(centerX - size * 0.18f, centerY + size * 0.18f), new Vector2(centerX - size * 0.29f, centerY - size * 0.1f), stroke, color);
		}
		else if (face == 4)
		{
			// Two joined segments drawn with a stroke 1.15 times heavier than the base stroke.
			DrawLine(new Vector2(centerX - size * 0.3f, centerY), new Vector2(centerX - size * 0.08f, centerY + size * 0.24f), stroke * 1.15f, color);
			DrawLine(new Vector2(centerX - size * 0.08f, centerY + size * 0.24f), new Vector2(centerX + size * 0.32f, centerY - size * 0.24f), stroke * 1.15f, color);
		}
		else if (face == 5)
		{
			DrawLine(new Vector2(centerX - size * 0.27f, centerY - size * 0.27f), new Vector2(centerX + size * 0.27f, centerY + size * 0.27f), stroke * 1.15f, color);
			DrawLine(new Vector2(centerX + size * 0.27f, centerY - size * 0.27f), new Vector2(centerX - size * 0.27f, centerY + size * 0.27f), stroke * 1.15f, color);
		}
		else
		{
			DrawArc(centerX - size * 0.04f, centerY - size * 0.11f, size * 0.22f, size * 0.2f, 195f, 500f, stroke, color, 12);
			DrawLine(new Vector2(centerX + size * 0.09f, centerY + size * 0.02f), new Vector2(centerX, centerY + size * 0.2f), stroke, color);
			DrawFramedPanel(centerX - eyeRadius, centerY + size * 0.3f - eyeRadius, eyeRadius * 2f, eyeRadius * 2f, eyeRadius, color);
		}
	}

	/// <summary>
	/// The overlay counts as active exactly while a FadeOverlay instance exists; UpdateOverlay
	/// drops it once alpha reaches zero.
	/// </summary>
	private bool IsOverlayActive()
	{
		return fadeOverlay != null;
	}

	/// <summary>
	/// Disposes any previous overlay before creating one seeded with Environment.TickCount. Setting
	/// fadeStartTime to -1 means no early fade has been requested. The keyboard snapshot stops an
	/// Escape that is already held from counting as a new press, and the stopwatch restart resets
	/// every overlay timing.
	/// </summary>
	private void StartOverlay()
	{
		fadeOverlay?.Dispose();
		fadeOverlay = new FadeOverlay(base.GraphicsDevice, Environment.TickCount);
		fadeStartTime = -1f;
		previousKeyboard2 = Keyboard.GetState();
		ReadyWatch.Restart();
	}

	/// <summary>
	/// An early fade is recorded only after 1.5 s on the stopwatch and only once; later presses
	/// keep the first recorded time.
	/// </summary>
	private void MarkFadeStart()
	{
		float elapsed = (float)ReadyWatch.Elapsed.TotalSeconds;
		if (elapsed > 1.5f && fadeStartTime < 0f)
		{
			fadeStartTime = elapsed;
		}
	}

	/// <summary>
	/// Returns 0 at or below from, 1 at or above to, and a linear value in between, so (18.5, 17.5,
	/// 19.5) gives 0.5. When from equals to, one of the clamps always applies first, so the
	/// division is never reached.
	/// </summary>
	private static float InverseLerp(float value, float from, float to)
	{
		if (!(value <= from))
		{
			if (!(value >= to))
			{
				return (value - from) / (to - from);
			}
			return 1f;
		}
		return 0f;
	}

	private void UpdateOverlay()
	{
		if (fadeOverlay == null)
		{
			return;
		}
		float elapsed = (float)ReadyWatch.Elapsed.TotalSeconds;
		KeyboardState keyboard = Keyboard.GetState();
		// Edge detection against the previous snapshot, so holding Escape triggers the early fade
		// only once.
		if (keyboard.IsKeyDown(Keys.Escape) && !previousKeyboard2.IsKeyDown(Keys.Escape))
		{
			MarkFadeStart();
		}
		previousKeyboard2 = keyboard;
		// The baseline alpha stays 1 until 17.5 s and falls to 0 at 19.5 s. An Escape fade runs
		// 0.8 s from its recorded time, and the minimum lets whichever fade is further along win:
		// Escape at 3 s gives alpha 0.5 at 3.4 s.
		float alpha = 1f - InverseLerp(elapsed, 17.5f, 19.5f);
		if (fadeStartTime >= 0f)
		{
			alpha = Math.Min(alpha, 1f - InverseLerp(elapsed, fadeStartTime, fadeStartTime + 0.8f));
		}
		// At zero the overlay is disposed and nulled, which ends IsOverlayActive and makes
		// DrawOverlay do nothing.
		if (alpha <= 0f)
		{
			fadeOverlay.Dispose();
			fadeOverlay = null;
			return;
		}
		overlayAlpha = alpha;
		Viewport viewport = base.GraphicsDevice.Viewport;
		fadeOverlay.A(elapsed, viewport.Width, viewport.Height);
	}

	private void DrawOverlay(Viewport viewport)
	{
		// Uses the alpha stored by the most recent UpdateOverlay.
		fadeOverlay?.A(viewport.Width, viewport.Height, overlayAlpha);
	}

	private bool HasAcceptedTerms()
	{
		return termsStage >= 1;
	}

	private int GetPanelWidth()
	{
		return ui.A((float)(IsMobilePlatform() ? 352 : 340));
	}

	/// <summary>
	/// The stage is saved first. If an auth attempt was waiting on consent, its flag is cleared and
	/// the attempt resumes through FinishAuthAttempt.
	/// </summary>
	private void AcceptTerms()
	{
		termsStage = 1;
		SaveSettings();
		if (isConsentPending2)
		{
			isConsentPending2 = false;
			FinishAuthAttempt();
		}
	}

	private void DrawTermsPanel(Rectangle panel, int x, int y, int width, int buttonHeight)
	{
		ui.A(dop("이용약관 동의"), new Rectangle(x, y, width, ui.A(22f)), 15f, UiRenderer.TextLight);
		y += ui.A(28f);
		string intro = dop("조이톡은 여러 사람이 함께 쓰는 공간이에요. 계속하려면 아래 약관에 동의해 주세요.\n\n• 욕설·혐오·성적 표현 등 불쾌한 콘텐츠와 괴롭힘은 허용하지 않아요.\n• 신고된 콘텐츠는 24시간 안에 검토해 삭제하고, 위반한 이용자는 이용을 제한하거나 퇴출해요.\n• 상대 프로필의 [신고하기]·[차단]으로 누구든 신고하고 차단할 수 있어요.");
		// The body gets the height left between the current y and the button area (two button rows
		// plus the scaled 12, 8 and 12 gaps), so the text stays above the buttons.
		int textHeight = panel.Bottom - y - buttonHeight * 2 - ui.A(12f) - ui.A(8f) - ui.A(12f);
		ui.a(intro, new Rectangle(x, y, width, textHeight), 12.5f, new Color(222, 230, 240));
		int linkY = panel.Bottom - buttonHeight * 2 - ui.A(12f) - ui.A(8f);
		// The two link buttons split the width minus an 8-unit gap; the second takes the remainder
		// so an odd width loses no pixel.
		int halfWidth = (width - ui.A(8f)) / 2;
		if (ui.b(new Rectangle(x, linkY, halfWidth, buttonHeight), dop("이용약관"), 13f))
		{
			OpenUrl(GetSiteBaseUrl() + "/terms");
		}
		if (ui.b(new Rectangle(x + halfWidth + ui.A(8f), linkY, width - halfWidth - ui.A(8f), buttonHeight), dop("개인정보처리방침"), 13f))
		{
			OpenUrl(GetSiteBaseUrl() + "/privacy");
		}
		if (ui.b(new Rectangle(x, panel.Bottom - buttonHeight - ui.A(12f), width, buttonHeight), dop("동의하고 시작하기"), 15f))
		{
			AcceptTerms();
		}
	}

	/// <summary>
	/// A non-positive buildingNumber leaves out the building part, and an empty cmd gives a "none"
	/// label.
	/// </summary>
	private string GetAddressText()
	{
		if (cmd.Length != 0)
		{
			if (buildingNumber <= 0)
			{
				return A("{0} {1}호", dop(cmd), unitNumber);
			}
			return A("{0} {1}동 {2}호", dop(cmd), buildingNumber, unitNumber);
		}
		return dop("없음");
	}

	/// <summary>
	/// Opening clears any pending confirmation and the name input, then calls P on bqt when bqt
	/// exists.
	/// </summary>
	private void OpenFamilyMenu()
	{
		isFamilyMenuOpen = true;
		pendingAction = 0;
		nameInput.d();
		bqt?.P();
	}

	/// <summary>
	/// Closing also drops a pending confirmation. If the playback flag is set, it is cleared and b
	/// is called on ActivePanel.
	/// </summary>
	private void CloseFamilyMenu()
	{
		isFamilyMenuOpen = false;
		pendingAction = 0;
		if (isPlaybackActive)
		{
			isPlaybackActive = false;
			MainGame.ActivePanel?.b();
		}
	}

	/// <summary>
	/// Immediate mode: each ui.b call draws a button and returns whether it was clicked this frame.
	/// cursor.Page holds the left x and cursor.Total the running y. The window is centred, shifted
	/// by the saved offset from GetPanelPosition, and dragged by its top strip.
	/// </summary>
	private void DrawFamilyMenu(Viewport viewport)
	{
		CardCursor cursor = default(CardCursor);
		cursor.Owner = this;
		int width = Math.Min(ui.A(330f), viewport.Width - ui.A(16f));
		int height = Math.Min(ui.A(450f), viewport.Height - ui.A(24f));
		Vector2 offset = GetPanelPosition("family", width, height, viewport, 12);
		Rectangle window = new Rectangle((viewport.Width - width) / 2 + (int)offset.X, (viewport.Height - height) / 2 + (int)offset.Y, width, height);
		familyWindowBounds = window;
		ui.f(window);
		TryDragPanel("family", 65, new Rectangle(window.X, window.Y, width, ui.A(34f)));
		cursor.Page = window.X + ui.A(16f);
		int contentWidth = width - ui.A(32f);
		ui.A(dop("가족"), new Rectangle(window.X, window.Y + ui.A(10f), width, ui.A(26f)), 17f, UiRenderer.TextLight);
		// While a confirmation is pending, Loaded is true and every main-menu button below also
		// checks !cursor.Loaded, so clicks on the menu are ignored until the dialog closes. ui.b
		// runs before that check, so the buttons still draw.
		cursor.Loaded = pendingAction != 0;
		if (cursor.Loaded)
		{
			ui.a(window);
		}
		cursor.Total = window.Y + ui.A(40f);
		DrawFamilyCard(dop("원가족 (부모)"), PrimaryHitBox, false, ref cursor);
		cursor.Total = cursor.Total + ui.A(4f);
		DrawFamilyCard(dop("현가족 (배우자/자녀)"), SecondaryHitBox, true, ref cursor);
		cursor.Total = cursor.Total + ui.A(6f);
		DrawColorPickerPanel(new Rectangle(cursor.Page, cursor.Total, contentWidth, ui.A(28f)), dop("배우자/자녀 닉네임 입력"));
		cursor.Total = cursor.Total + ui.A(34f);
		int buttonWidth = (contentWidth - ui.A(8f)) / 2;
		int buttonHeight = ui.A(28f);
		// These buttons only validate and set pendingAction (1 marriage, 2 divorce, 3 family room,
		// 4 leave), and the service call waits for confirmation. Child registration and removal
		// skip the dialog and call bqt directly with the trimmed name.
		if (ui.b(new Rectangle(cursor.Page, cursor.Total, buttonWidth, buttonHeight), dop("혼인신고 (10만)"), 11f) && !cursor.Loaded)
		{
			if (SecondaryHitBox != null)
			{
				ShowNotice(dop("이미 결혼한 상태예요."), null);
			}
			else if (nameInput.fig.Trim().Length == 0)
			{
				ShowNotice(dop("배우자 닉네임을 입력해주세요."), null);
			}
			else
			{
				pendingAction = 1;
			}
		}
		if (ui.b(new Rectangle(cursor.Page + buttonWidth + ui.A(8f), cursor.Total, buttonWidth, buttonHeight), dop("이혼신고"), 11f) && !cursor.Loaded)
		{
			if (SecondaryHitBox == null)
			{
				ShowNotice(dop("결혼한 상태가 아니에요."), null);
			}
			else
			{
				pendingAction = 2;
			}
		}
		cursor.Total = cursor.Total + (buttonHeight + ui.A(6f));
		if (ui.b(new Rectangle(cursor.Page, cursor.Total, buttonWidth, buttonHeight), dop("자녀 등록"), 11f) && !cursor.Loaded)
		{
			if (nameInput.fig.Trim().Length == 0)
			{
				ShowNotice(dop("자녀 닉네임을 입력해주세요."), null);
			}
			else
			{
				bqt?.G(nameInput.fig.Trim());
			}
		}
		if (ui.b(new Rectangle(cursor.Page + buttonWidth + ui.A(8f), cursor.Total, buttonWidth, buttonHeight), dop("자녀 삭제"), 11f) && !cursor.Loaded)
		{
			if (nameInput.fig.Trim().Length == 0)
			{
				ShowNotice(dop("삭제할 자녀 닉네임을 입력해주세요."), null);
			}
			else
			{
				bqt?.g(nameInput.fig.Trim());
			}
		}
		cursor.Total = cursor.Total + (buttonHeight + ui.A(6f));
		if (ui.b(new Rectangle(cursor.Page, cursor.Total, buttonWidth, buttonHeight), dop("가족 탈퇴"), 11f) && !cursor.Loaded)
		{
			if (PrimaryHitBox == null)
			{
				ShowNotice(dop("소속된 원가족이 없어요."), null);
			}
			else
			{
				pendingAction = 4;
			}
		}
		if (ui.b(new Rectangle(cursor.Page + buttonWidth + ui.A(8f), cursor.Total, buttonWidth, buttonHeight), dop("가족방 구입 (1천만)"), 11f) && !cursor.Loaded)
		{
			if (SecondaryHitBox == null)
			{
				ShowNotice(dop("결혼한 상태에서만 살 수 있어요."), null);
			}
			else if (SecondaryHitBox.IsOpen)
			{
				ShowNotice(dop("이미 가족방이 있어요."), null);
			}
			else
			{
				pendingAction = 3;
			}
		}
		int closeHeight = ui.A(32f);
		if (ui.b(new Rectangle(cursor.Page, window.Bottom - closeHeight - ui.A(12f), contentWidth, closeHeight), dop("닫기"), 15f) && !cursor.Loaded)
		{
			CloseFamilyMenu();
		}
		// Closes the main window's UI block before the dialog is drawn over it.
		ui.c();
		if (pendingAction != 0)
		{
			ui.A(viewport, 130);
			int dialogWidth = Math.Min(ui.A(272f), width - ui.A(16f));
			int dialogHeight = ui.A(150f);
			// The dialog is centred on the family window, not on the viewport.
			Rectangle dialog = new Rectangle(window.X + (width - dialogWidth) / 2, window.Y + (height - dialogHeight) / 2, dialogWidth, dialogHeight);
			ui.f(dialog);
			string message;
			string text;
			switch (pendingAction)
			{
			case 1:
				text = A("'{0}' 님에게 청혼할까요?\n혼인신고 비용 100,000 BN (신청자 부담)", nameInput.fig.Trim());
				break;
			case 2:
				text = dop("이혼하면 가족방과 자녀 등록이 사라져요.\n(가족방 안 아이템도 잃게 돼요) 진행할까요?");
				break;
			case 3:
				text = dop("가족방을 10,000,000 BN에 구입할까요?");
				break;
			default:
				text = dop("원가족에서 탈퇴할까요?");
				break;
			}
			message = text;
			ui.a(message, new Rectangle(dialog.X + ui.A(14f), dialog.Y + ui.A(16f), dialogWidth - ui.A(28f), dialogHeight - ui.A(70f)), 12f, Color.White);
			int dialogButtonHeight = ui.A(32f);
			int dialogButtonWidth = (dialogWidth - ui.A(28f) - ui.A(8f)) / 2;
			int dialogButtonY = dialog.Bottom - dialogButtonHeight - ui.A(12f);
			if (ui.b(new Rectangle(dialog.X + ui.A(14f), dialogButtonY, dialogButtonWidth, dialogButtonHeight), dop("취소"), 15f))
			{
				pendingAction = 0;
			}
			// Neither dialog button checks Loaded. Confirm sends pendingAction to the matching bqt
			// call, then resets it and calls bqt.P just as opening does; Cancel only clears it.
			if (ui.b(new Rectangle(dialog.X + ui.A(14f) + dialogButtonWidth + ui.A(8f), dialogButtonY, dialogButtonWidth, dialogButtonHeight), dop("확인"), 15f))
			{
				switch (pendingAction)
				{
				case 1:
					bqt?.f(nameInput.fig.Trim());
					break;
				case 2:
					bqt?.p();
					break;
				case 3:
					bqt?.R();
					break;
				case 4:
					bqt?.q();
					break;
				}
				pendingAction = 0;
				bqt?.P();
			}
		}
	}

	private bool IsTimingWindow()
	{
		// True for one exact value of boa.A() or for an inclusive range of six values.
		return boa.A() == 700 || (boa.A() >= 2168 && boa.A() <= 2173);
	}

	private void TryStartCooldown()
	{
		// Sets the cooldown end 0.8 s past elapsedSeconds only inside the timing window and while
		// the badge is not saturated; otherwise the existing end stays.
		if (IsTimingWindow() && !IsBadgeSaturated())
		{
			cooldownEndTime = elapsedSeconds + 0.8f;
		}
	}

	/// <summary>
	/// Sends command A when the meter was inactive or hits is at most 1. If hits rose, it sends DH
	/// when successes also rose and Dt otherwise; unchanged hits send nothing. Every call then
	/// overwrites all parameters and restarts the oscillation from its phase.
	/// </summary>
	private void StartMeter(int hits, int target, int successes, int speed, int phase, int scale)
	{
		if (!isMeterActive || hits <= 1)
		{
			InvokeCommandHandler(CommandCodes.A);
		}
		else if (hits > hitCount)
		{
			InvokeCommandHandler((successes > successCount) ? CommandCodes.DH : CommandCodes.Dt);
		}
		isMeterActive = true;
		hitCount = hits;
		targetCount = target;
		successCount = successes;
		oscillationSpeed = speed;
		phaseOffset = phase;
		oscillationScale = scale;
		meterStartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		if (isPendingClose)
		{
			ClearInput();
			MainGame.ActivePanel?.b();
		}
	}

	private void StopMeter(int? result = null)
	{
		// A result command goes out only when the meter was active and a result was given: 0 sends
		// Dx and any other value sends Du. Counts and the loading state are reset in every case.
		if (isMeterActive && result.HasValue)
		{
			InvokeCommandHandler((result.GetValueOrDefault() == 0) ? CommandCodes.Dx : CommandCodes.Du);
		}
		isMeterActive = false;
		hitCount = (targetCount = (successCount = 0));
		SetLoadingState(false);
	}

	private void SetLoadingState(bool loading)
	{
		// Acts only when the state changes, so SetInputBlocked is not called again for the same
		// state.
		if (isLoading != loading)
		{
			isLoading = loading;
			SetInputBlocked(loading);
		}
	}

	private void ResetMeter()
	{
		// Stops without sending a result command and also cancels a pending response wait and the
		// cooldown.
		StopMeter((int?)null);
		isWaitingResponse = false;
		cooldownEndTime = 0f;
	}

	private void HandleNetworkCode(int code)
	{
		// Code 132 arms a wait. The deadline is 90 ms per entry of bny's timing array, or 900 ms
		// when no array comes back, so 12 entries give 1080 ms; minimumWaitUntil is 1500 ms out.
		// Any other code cancels the wait, and 142 also clears loading unless the meter is active.
		if (code == 132)
		{
			brj.G();
			cooldownEndTime = 0f;
			hoverTime2 = 0f;
			nextAttempt = frameIndex + 1;
			uint[] timings = bny?.A((uint)boa.A(), 132, boa.a());
			long now = FrameTimer.ElapsedMilliseconds;
			responseDeadline = now + ((timings != null) ? ((long)timings.Length * 90L) : 900);
			minimumWaitUntil = now + 1500;
			isWaitingResponse = true;
			SetLoadingState(true);
		}
		else if (isWaitingResponse)
		{
			isWaitingResponse = false;
		}
		if (code == 142 && !isMeterActive)
		{
			SetLoadingState(false);
		}
	}

	private void UpdateResponseWait()
	{
		if (!isWaitingResponse || bqt == null)
		{
			return;
		}
		long now = FrameTimer.ElapsedMilliseconds;
		// The wait ends and bqt.W runs at the earlier of the two times: with 1080 and 1500 it
		// fires at 1080 ms. While bqt is null the wait stays armed.
		if (!(now < responseDeadline) || !(now < minimumWaitUntil))
		{
			isWaitingResponse = false;
			bqt.W();
		}
	}

	private void SendMeterUpdate()
	{
		if (!isMeterActive || bqt == null)
		{
			return;
		}
		long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		// Throttled to one send per 100 ms of wall-clock time; the value sent comes from the time
		// since meterStartTime.
		if (now - lastSendTime >= 100)
		{
			lastSendTime = now;
			InvokeCommandHandler(CommandCodes.b);
			bqt.j(ComputeOscillation(now - meterStartTime));
		}
	}

	private int ComputeOscillation(long elapsedMs)
	{
		// Seconds times speed times scale, plus phase, wrapped into [0, 240) even when negative.
		// It is then folded so the result rises 0 to 120 and falls back; 2 s at speed 40 and scale
		// 2 gives 160, folded to 80.
		double position = (((double)elapsedMs / 1000.0 * (double)oscillationSpeed * (double)oscillationScale + (double)phaseOffset) % 240.0 + 240.0) % 240.0;
		if (position >= 120.0)
		{
			return (int)(240.0 - position);
		}
		return (int)position;
	}

	private void DrawMeter(Viewport viewport, Matrix transform)
	{
		if (!isMeterActive || pixelTexture == null)
		{
			return;
		}
		float scale = scaler.c(viewport);
		System.Numerics.Vector2 target = brj.E();
		// The anchor is the target's world position shifted -16 in x and +22 in y, then mapped to
		// the screen by the given transform.
		Vector2 screen = Vector2.Transform(new Vector2(target.X - 16f, target.Y + 16f + 6f), transform);
		float barWidth = 120f * scale;
		float barHeight = 12f * scale;
		float barX = screen.X - barWidth / 2f;
		float barY = screen.Y;
		spriteBatch.Draw(pixelTexture, MakeRectangle(barX - 1f, barY - 1f, barWidth + 2f, barHeight + 2f), new Color(230, 230, 230) * 0.9f);
		spriteBatch.Draw(pixelTexture, MakeRectangle(barX, barY, barWidth, barHeight), new Color(51, 51, 51) * 0.85f);
		spriteBatch.Draw(pixelTexture, MakeRectangle(barX + barWidth / 2f - 11f * scale, barY, 22f * scale, barHeight), new Color(255, 217, 26) * 0.9f);
		long elapsed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - meterStartTime;
		// The oscillation value (0 to 120) times scale matches the 120*scale bar width, so the
		// marker moves one scaled pixel per unit.
		float markerX = barX + (float)ComputeOscillation(elapsed) * scale;
		spriteBatch.Draw(pixelTexture, MakeRectangle(markerX - 3f * scale, barY - scale, 7f * scale, barHeight + 2f * scale), new Color(102, 179, 255));
		if (fontSystem != null)
		{
			// Shows hits, target and successes to the right of the bar, with a one-pixel shadow
			// behind the text.
			string label = A("{0}/{1} (성공:{2})", hitCount, targetCount, successCount);
			SpriteFontBase font = fontSystem.GetFont((float)Math.Max(12, (int)(12f * scale)));
			Vector2 labelPosition = new Vector2(barX + barWidth + 6f * scale, barY - 3f * scale);
			spriteBatch.DrawString(font, label, labelPosition + new Vector2(1f, 1f), new Color(0, 0, 0, 160));
			spriteBatch.DrawString(font, label, labelPosition, Color.White);
		}
	}

	private bool HasCountdown()
	{
		return ageRatingFade > 0f;
	}

	private void ResetCountdown()
	{
		ageRatingFade = 3.8000002f;
	}

	private void UpdateCountdown(float deltaSeconds)
	{
		if (ageRatingFade > 0f)
		{
			// Decreases toward zero and clamps there.
			ageRatingFade = Math.Max(0f, ageRatingFade - deltaSeconds);
		}
		// Counts only while forwardInput is set and chat is closed. Every full 3600 s re-arms the
		// countdown, and subtracting instead of zeroing keeps the leftover time.
		if (forwardInput && !isChatOpen)
		{
			idleTimer += deltaSeconds;
			if (idleTimer >= 3600f)
			{
				idleTimer -= 3600f;
				ResetCountdown();
			}
		}
	}
}

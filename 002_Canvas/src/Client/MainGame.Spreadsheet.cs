using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using FontStashSharp;
using Microsoft.Xna.Framework.Graphics;
using b;

namespace Client;

public partial class MainGame : Microsoft.Xna.Framework.Game
{
	private void AdvanceFade(float elapsed)
	{
		// The fade stops at 0.14 seconds. Negative elapsed time is treated as zero, so the fade
		// never runs backwards.
		if (fadeProgress < 0.14f)
		{
			fadeProgress = Math.Min(0.14f, fadeProgress + System.MathF.Max(0f, elapsed));
		}
	}

	private float GetFadeAlpha(ScreenState state)
	{
		// Only the current menu fades in. Any other state is drawn fully opaque.
		if (state != CurrentMenu)
		{
			return 1f;
		}
		// Example: after 0.07 seconds the alpha is 0.5.
		return Math.Clamp(fadeProgress / 0.14f, 0f, 1f);
	}

	private void DrawViewWithFade(Viewport viewport, ScreenState state)
	{
		if (IsVisibleState(state))
		{
			if (IsHiddenState(state))
			{
				// The dim is scaled by 1.3 and capped at 150, so it reaches full strength at an
				// alpha of about 0.77, before the panel does. At an alpha of 0.5 it is 97.
				ui.A(viewport, (byte)Math.Clamp((float)(int)(150f * Math.Min(1f, this.GetFadeAlpha(state) * 1.3f)), 0f, 150f));
			}
			this.RenderView(viewport, state);
		}
		else if (!isDetached)
		{
			this.DrawNotificationList(viewport);
		}
	}

	private void RenderView(Viewport viewport, ScreenState state)
	{
		RenderContext context = new RenderContext();
		context.owner = this;
		context.viewport = viewport;
		context.screenMode = state;
		// GroupEPrimary skips the availability check and is always drawn.
		if (context.screenMode != ScreenState.GroupEPrimary)
		{
			bool unavailable = false;
			this.CheckTabAvailable(context.screenMode, ref unavailable);
			// An unavailable tab sends the screen back to GroupAPrimary and draws nothing this
			// frame.
			if (unavailable)
			{
				screen = ScreenState.GroupAPrimary;
				return;
			}
		}
		this.ShowPanel(context.viewport, context.screenMode, context.Draw2);
	}

	private void DispatchViewDraw(Viewport viewport, ScreenState state)
	{
		switch (state)
		{
		case ScreenState.GroupASecondary:
			this.DrawBusMenu(viewport);
			break;
		case ScreenState.GroupBSecondary:
			this.DrawInventory(viewport);
			break;
		case ScreenState.GroupCPrimary:
			this.DrawSettings(viewport);
			break;
		case ScreenState.GroupCSecondary:
			this.DrawFriendsPanel(viewport);
			break;
		case ScreenState.GroupDPrimary:
			this.WithScaledViewport(viewport, 244, 430, this.cameraFrozen, this.DrawTradePanel2);
			break;
		case ScreenState.GroupDSecondary:
			// The note window is 240 tall while composing and 180 otherwise.
			this.WithScaledViewport(viewport, 360, this.isComposing ? 240 : 180, this.isDialogOpen2 || this.hasUnread, this.DrawNoteWindow);
			break;
		case ScreenState.GroupEPrimary:
			this.DrawJobPanel(viewport);
			break;
		case ScreenState.GroupESecondary:
			this.DrawSkillPanel(viewport);
			break;
		case ScreenState.GroupFPrimary:
			this.DrawProfileMenu(viewport);
			break;
		case ScreenState.GroupFSecondary:
			this.DrawShopPanel(viewport);
			break;
		case ScreenState.GroupGPrimary:
			this.aV(viewport);
			break;
		case ScreenState.GroupGSecondary:
			this.DrawShopAdmin(viewport);
			break;
		}
	}

	private bool IsExcelOpen()
	{
		return this.isExcelOpen;
	}

	[DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
	private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);

	private void ActivateExternalApp()
	{
		if (this.IsDesktopPlatform() && global::Imaging.p.b())
		{
			global::Imaging.p.E();
		}
	}

	private void HideExternalApp()
	{
		if (this.IsDesktopPlatform() && global::Imaging.p.b())
		{
			global::Imaging.p.F();
		}
	}

	private void ToggleExcelDocument(string name)
	{
		if (IsMobilePlatform())
		{
			return;
		}
		if (this.isExcelOpen)
		{
			this.isExcelOpen = false;
			base.Window.Title = dop("조이톡");
			this.HideExternalApp();
			return;
		}
		// A blank name uses the default file name. A name with a dot is kept as it is after
		// trimming. Any other name gets ".xlsx" added, so "report" becomes "report.xlsx".
		this.documentName = ((string.IsNullOrWhiteSpace(name) ? "분기실적_정리_v3.xlsx" : (name.Contains('.') ? name.Trim() : (name.Trim() + ".xlsx"))));
		this.isExcelOpen = true;
		base.Window.Title = this.documentName + " - Excel";
		// GroupBPrimary is not kept behind the spreadsheet. It falls back to GroupAPrimary.
		if (screen == ScreenState.GroupBPrimary)
		{
			screen = ScreenState.GroupAPrimary;
		}
		this.ActivateExternalApp();
		if (!this.isPendingClose && !HasOpenOverlay())
		{
			this.SubmitInput();
		}
	}

	private bool HandleKeyboard(KeyboardState keyboard)
	{
		if (!this.isExcelOpen)
		{
			return false;
		}
		// Escape acts only on the frame it goes down, so holding it does not toggle the screen
		// every frame. Returning true consumes the key.
		if (keyboard.IsKeyDown(Keys.Escape) && !previousKeyboard.IsKeyDown(Keys.Escape))
		{
			ToggleExcelDocument(null);
			return true;
		}
		if (!isPendingClose && screen == ScreenState.GroupAPrimary && !HasOpenOverlay())
		{
			SubmitInput();
		}
		return false;
	}

	private void HandleCloseClick(Vector2 position)
	{
		// closeButtonBounds is set by DrawSpreadsheet, so this test uses the rectangle from the
		// last frame drawn.
		if (this.isExcelOpen && UiRenderer.A(closeButtonBounds, position))
		{
			this.ToggleExcelDocument((string)null);
		}
	}

	private void DrawSpreadsheet(Viewport viewport)
	{
		FadeTimer layout = default(FadeTimer);
		layout.Owner = this;
		if (!this.isExcelOpen || this.fontSystem == null)
		{
			return;
		}
		// Every length and font size below scales by this factor. Fonts never drop below 10
		// pixels.
		layout.Time = this.scaler.a(viewport) * this.uiScale;
		int width = viewport.Width;
		int height = viewport.Height;
		int titleHeight = this.ScaleLength(26f, ref layout);
		int ribbonHeight = this.ScaleLength(4f, ref layout);
		int formulaBarHeight = this.ScaleLength(24f, ref layout);
		int columnHeaderHeight = this.ScaleLength(22f, ref layout);
		int rowHeaderWidth = this.ScaleLength(36f, ref layout);
		int rowHeight = this.ScaleLength(21f, ref layout);
		int statusBarHeight = this.ScaleLength(26f, ref layout);
		SpriteFontBase titleFont = this.fontSystem.GetFont(Math.Max(10, (int)(12f * layout.Time)));
		SpriteFontBase labelFont = this.fontSystem.GetFont(Math.Max(10, (int)(11f * layout.Time)));
		SpriteFontBase formulaFont = this.fontSystem.GetFont(Math.Max(10, (int)(13f * layout.Time)));
		this.spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, null);
		this.DrawRect(0, 0, width, height, Color.White, ref layout);
		this.DrawRect(0, 0, width, titleHeight, headerColor, ref layout);
		// The title is centred vertically using the height of one sample glyph.
		this.spriteBatch.DrawString(titleFont, this.documentName + " - Excel", new Vector2((float)this.ScaleLength(10f, ref layout), (titleHeight - titleFont.MeasureString("가").Y) / 2f), Color.White);
		int buttonWidth = this.ScaleLength(34f, ref layout);
		Rectangle closeButton = new Rectangle(width - buttonWidth, 0, buttonWidth, titleHeight);
		Rectangle maximizeButton = new Rectangle(width - buttonWidth * 2, 0, buttonWidth, titleHeight);
		Rectangle minimizeButton = new Rectangle(width - buttonWidth * 3, 0, buttonWidth, titleHeight);
		this.closeButtonBounds = closeButton;
		if (UiRenderer.A(closeButton, this.pointerPosition))
		{
			this.DrawRect(closeButton.X, closeButton.Y, closeButton.Width, closeButton.Height, new Color(232, 17, 35), ref layout);
		}
		int iconSize = this.ScaleLength(10f, ref layout);
		this.DrawRect(minimizeButton.Center.X - iconSize / 2, minimizeButton.Center.Y, iconSize, 1, Color.White, ref layout);
		this.DrawRect(maximizeButton.Center.X - iconSize / 2, maximizeButton.Center.Y - iconSize / 2, iconSize, 1, Color.White, ref layout);
		this.DrawRect(maximizeButton.Center.X - iconSize / 2, maximizeButton.Center.Y + iconSize / 2, iconSize, 1, Color.White, ref layout);
		this.DrawRect(maximizeButton.Center.X - iconSize / 2, maximizeButton.Center.Y - iconSize / 2, 1, iconSize, Color.White, ref layout);
		// The right edge is one pixel taller so that it closes the bottom-right corner of the
		// square.
		this.DrawRect(maximizeButton.Center.X + iconSize / 2, maximizeButton.Center.Y - iconSize / 2, 1, iconSize + 1, Color.White, ref layout);
		// The close icon is two diagonals made of single pixels, each iconSize + 1 points long.
		for (int i = 0; i <= iconSize; i++)
		{
			this.DrawRect(closeButton.Center.X - iconSize / 2 + i, closeButton.Center.Y - iconSize / 2 + i, 1, 1, Color.White, ref layout);
			this.DrawRect(closeButton.Center.X + iconSize / 2 - i, closeButton.Center.Y - iconSize / 2 + i, 1, 1, Color.White, ref layout);
		}
		this.DrawRect(0, titleHeight, width, ribbonHeight, panelColor2, ref layout);
		int formulaTop = titleHeight + ribbonHeight;
		int boxTop = formulaTop + this.ScaleLength(3f, ref layout);
		int boxHeight = formulaBarHeight - this.ScaleLength(7f, ref layout);
		this.DrawRect(this.ScaleLength(4f, ref layout), boxTop, this.ScaleLength(40f, ref layout), 1, dividerColor, ref layout);
		this.DrawRect(this.ScaleLength(4f, ref layout), boxTop + boxHeight, this.ScaleLength(40f, ref layout), 1, dividerColor, ref layout);
		this.DrawRect(this.ScaleLength(4f, ref layout), boxTop, 1, boxHeight, dividerColor, ref layout);
		this.DrawRect(this.ScaleLength(44f, ref layout), boxTop, 1, boxHeight + 1, dividerColor, ref layout);
		this.DrawRect(this.ScaleLength(50f, ref layout), boxTop, this.ScaleLength(14f, ref layout), 1, dividerColor, ref layout);
		this.DrawRect(this.ScaleLength(50f, ref layout), boxTop + boxHeight, this.ScaleLength(14f, ref layout), 1, dividerColor, ref layout);
		this.DrawRect(this.ScaleLength(50f, ref layout), boxTop, 1, boxHeight, dividerColor, ref layout);
		this.DrawRect(this.ScaleLength(64f, ref layout), boxTop, 1, boxHeight + 1, dividerColor, ref layout);
		this.spriteBatch.DrawString(titleFont, "A1", new Vector2((float)this.ScaleLength(12f, ref layout), (float)(formulaTop + this.ScaleLength(5f, ref layout))), textColor2);
		this.spriteBatch.DrawString(titleFont, "fx", new Vector2((float)this.ScaleLength(52f, ref layout), (float)(formulaTop + this.ScaleLength(5f, ref layout))), textColor2);
		this.DrawHorizontalLine(0, width, formulaTop + formulaBarHeight, ref layout);
		// The input field is at least 50 scaled units wide, even on very narrow windows.
		this.DrawTextCaret(formulaFont, this.ScaleLength(70f, ref layout), formulaTop + this.ScaleLength(4f, ref layout), Math.Max(this.ScaleLength(50f, ref layout), width - this.ScaleLength(70f, ref layout) - this.ScaleLength(8f, ref layout)), formulaBarHeight - this.ScaleLength(8f, ref layout));
		int gridTop = formulaTop + formulaBarHeight;
		int statusTop = height - statusBarHeight;
		this.DrawRect(0, gridTop, width, columnHeaderHeight, panelColor2, ref layout);
		this.DrawRect(0, gridTop, rowHeaderWidth, height - gridTop, panelColor2, ref layout);
		int columnX = rowHeaderWidth;
		int column = 0;
		// Columns are added until the right edge is passed. Columns beyond columnWidths are 100
		// wide. Labels run A to Z and then repeat, because column % 26 is used.
		while (columnX < width)
		{
			int columnWidth = this.ScaleLength((float)((column < columnWidths.Length) ? columnWidths[column] : 100), ref layout);
			string columnLabel = ((char)(65 + column % 26)).ToString();
			Vector2 columnLabelSize = labelFont.MeasureString(columnLabel);
			this.spriteBatch.DrawString(labelFont, columnLabel, new Vector2((float)columnX + (float)columnWidth / 2f - columnLabelSize.X / 2f, (float)(gridTop + this.ScaleLength(4f, ref layout))), textColor2);
			this.DrawVerticalLine(columnX, gridTop, statusTop, ref layout);
			columnX += columnWidth;
			column++;
		}
		this.DrawHorizontalLine(0, width, gridTop + columnHeaderHeight, ref layout);
		int rowY = gridTop + columnHeaderHeight;
		int rowNumber = 1;
		// The last row can run past statusTop. The status bar is drawn afterwards and covers the
		// overflow.
		while (rowY < statusTop)
		{
			string rowLabel = rowNumber.ToString();
			Vector2 rowLabelSize = labelFont.MeasureString(rowLabel);
			this.spriteBatch.DrawString(labelFont, rowLabel, new Vector2((float)rowHeaderWidth / 2f - rowLabelSize.X / 2f, (float)(rowY + this.ScaleLength(3f, ref layout))), textColor2);
			this.DrawHorizontalLine(0, width, rowY, ref layout);
			rowY += rowHeight;
			rowNumber++;
		}
		this.DrawVerticalLine(rowHeaderWidth, gridTop, statusTop, ref layout);
		int logLeft = rowHeaderWidth + this.ScaleLength(60f, ref layout) + this.ScaleLength(2f, ref layout) + this.ScaleLength(4f, ref layout);
		this.DrawMessageLog(titleFont, new Rectangle(logLeft, gridTop + columnHeaderHeight + this.ScaleLength(2f, ref layout), Math.Max(this.ScaleLength(50f, ref layout), width - logLeft - this.ScaleLength(8f, ref layout)), Math.Max(this.ScaleLength(50f, ref layout), statusTop - (gridTop + columnHeaderHeight) - this.ScaleLength(6f, ref layout))));
		// This must come after the grid and the log so that it hides anything that spilled below
		// statusTop.
		this.DrawRect(0, statusTop, width, statusBarHeight, panelColor2, ref layout);
		this.DrawHorizontalLine(0, width, statusTop, ref layout);
		this.DrawRect(this.ScaleLength(6f, ref layout), statusTop + this.ScaleLength(3f, ref layout), this.ScaleLength(56f, ref layout), statusBarHeight - this.ScaleLength(3f, ref layout), Color.White, ref layout);
		this.spriteBatch.DrawString(labelFont, "Sheet1", new Vector2((float)this.ScaleLength(12f, ref layout), (float)(statusTop + this.ScaleLength(5f, ref layout))), headerColor);
		this.spriteBatch.DrawString(labelFont, "Sheet2", new Vector2((float)this.ScaleLength(72f, ref layout), (float)(statusTop + this.ScaleLength(5f, ref layout))), textColor2);
		this.spriteBatch.DrawString(labelFont, "Sheet3", new Vector2((float)this.ScaleLength(132f, ref layout), (float)(statusTop + this.ScaleLength(5f, ref layout))), textColor2);
		this.spriteBatch.DrawString(labelFont, dop("준비") + "   100%", new Vector2((float)(width - this.ScaleLength(90f, ref layout)), (float)(statusTop + this.ScaleLength(5f, ref layout))), textColor2);
		this.spriteBatch.End();
	}

	private void DrawTextCaret(SpriteFontBase font, int x, int y, int width, int height)
	{
		// Nothing is drawn unless isPendingClose is set.
		if (!this.isPendingClose)
		{
			return;
		}
		string composition = ClipManager.A();
		int caret = Math.Clamp(this.caretIndex, 0, this.inputText.Length);
		// The composition string is inserted at the caret, so the caret sits after any unfinished
		// composed text.
		string beforeCaret = this.inputText.Substring(0, caret) + composition;
		string text = beforeCaret + this.inputText.Substring(caret);
		float lineHeight = font.MeasureString("가").Y;
		float textY = (float)y + ((float)height - lineHeight) / 2f;
		float caretX = ((beforeCaret.Length > 0) ? font.MeasureString(beforeCaret).X : 0f);
		// The text shifts left just enough to keep the caret inside the box with a 2-pixel margin.
		// Example: caretX 300 and width 250 give a scrollX of 52.
		float scrollX = System.MathF.Max(0f, caretX + 2f - (float)width);
		Rectangle previousScissor = base.GraphicsDevice.ScissorRectangle;
		// The caller's batch is ended so that a batch with the scissor state can clip to the
		// field.
		this.spriteBatch.End();
		this.spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, this.scissorState, null, null);
		base.GraphicsDevice.ScissorRectangle = Rectangle.Intersect(new Rectangle(x, y, width, height), new Rectangle(0, 0, base.GraphicsDevice.Viewport.Width, base.GraphicsDevice.Viewport.Height));
		if (text.Length > 0)
		{
			this.spriteBatch.DrawString(font, text, new Vector2((float)x - scrollX, textY), Color.Black);
		}
		// The caret shows for half a second and hides for half a second.
		if (((int)(this.elapsedSeconds * 2f)) % 2 == 0)
		{
			this.spriteBatch.Draw(this.pixelTexture, new Rectangle((int)((float)x - scrollX + caretX), (int)textY, 1, (int)lineHeight), Color.Black);
		}
		this.spriteBatch.End();
		// The previous scissor is restored and a plain batch reopened, so the caller's later End
		// still has a batch to close.
		base.GraphicsDevice.ScissorRectangle = previousScissor;
		this.spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, null);
	}

	private void DrawMessageLog(SpriteFontBase font, Rectangle area)
	{
		float lineHeight = font.MeasureString("가").Y + 2f;
		// At least one line is always allowed, even when the area is shorter than a line.
		int maxLines = Math.Max(1, (int)((float)area.Height / lineHeight));
		this.dec.Clear();
		IReadOnlyList<ChatHistory.ChatLine> messages = this.messageLog.A();
		// The loop walks from the newest message to the oldest, adding wrapped lines last to
		// first, and stops at maxLines. The result is that the newest lines win.
		for (int i = messages.Count - 1; i >= 0 && this.dec.Count < maxLines; i--)
		{
			ChatHistory.ChatLine message = messages[i];
			// A message with an empty first field is shown without the "name: " prefix.
			string line = ((message.A.Length > 0) ? (message.A + ": " + message.a) : message.a);
			List<string> wrapped = this.WrapLine(font, line, area.Width);
			for (int j = wrapped.Count - 1; j >= 0 && this.dec.Count < maxLines; j--)
			{
				this.dec.Add(wrapped[j]);
			}
		}
		float y = area.Y;
		// dec holds the lines newest first. Drawing it in reverse puts the oldest line at the top
		// and the newest at the bottom.
		for (int k = this.dec.Count - 1; k >= 0; k--)
		{
			this.spriteBatch.DrawString(font, this.dec[k], new Vector2((float)area.X, y), chatTextColor);
			y += lineHeight;
		}
	}

	private void OpenNicknameDialog()
	{
		isBusy = true;
		isBusy2 = false;
		nicknameError = null;
		// If the name still equals the literal, the field starts empty instead of prefilled.
		captionField.A(playerName == "손님" ? "" : playerName, true);
	}

	private void OnNicknameChecked(bool accepted, string nickname, string error)
	{
		// The busy flag is cleared before the open check, so a reply that arrives after the dialog
		// closes still re-enables submitting.
		isBusy2 = false;
		if (!isBusy)
		{
			return;
		}
		if (!accepted)
		{
			// An empty error from the reply is replaced by a default message.
			nicknameError = ((error.Length > 0) ? error : dop("닉네임을 확인해주세요."));
			return;
		}
		playerName = nickname;
		isBusy = false;
		if (isCaptionMode)
		{
			isCaptionMode = false;
			ActivePanel?.b();
		}
		// If a purchase was waiting on the nickname, its confirmation opens now.
		if (isNicknamePending)
		{
			isNicknamePending = false;
			confirmOpen = true;
		}
	}

	private void HandleTextInput2(char character)
	{
		// Enter submits instead of being inserted into the field.
		if (character == '\r' || character == '\n')
		{
			this.SubmitNickname();
			return;
		}
		captionField.A(character);
		nicknameError = null;
	}

	private void SubmitNickname()
	{
		string nickname = captionField.fig.Trim();
		// While a check is in flight, further submits are ignored.
		if (isBusy2)
		{
			return;
		}
		// A name under 2 characters after trimming is rejected without sending a request.
		if (nickname.Length < 2)
		{
			nicknameError = dop("닉네임은 한글·영문·숫자 2~8자만 가능합니다.");
			return;
		}
		isBusy2 = true;
		nicknameError = null;
		bqt?.D(nickname);
	}

	private void DrawOverlay2(Viewport viewport)
	{
		this.DrawBackdrop(viewport, out var _, 0);
		DrawNicknameDialog(viewport);
		spriteBatch.End();
	}

	private void DrawNicknameDialog(Viewport viewport)
	{
		if (!isBusy)
		{
			return;
		}
		ui.A(viewport, (byte)100);
		// On narrow screens the width shrinks so that 12 units stay free on each side. The dialog
		// sits 30 units above the centre.
		int dialogWidth = Math.Min(ui.A(340f), viewport.Width - ui.A(24f));
		int dialogHeight = ui.A(238f);
		Rectangle dialog = new Rectangle((viewport.Width - dialogWidth) / 2, (viewport.Height - dialogHeight) / 2 - ui.A(30f), dialogWidth, dialogHeight);
		ui.f(dialog);
		int left = dialog.X + ui.A(16f);
		int contentWidth = dialogWidth - ui.A(32f);
		int y = dialog.Y + ui.A(14f);
		ui.A(dop("닉네임 정하기"), new Rectangle(left, y, contentWidth, ui.A(22f)), 17f, UiRenderer.TextLight);
		y += ui.A(28f);
		ui.a(dop("조이톡에서 사용할 닉네임을 정해주세요.\n한글·영문·숫자 2~8자, 나중에 바꿀 수 없어요."), new Rectangle(left, y, contentWidth, ui.A(40f)), 12.5f, new Color(205, 214, 226));
		y += ui.A(46f);
		Rectangle inputBox = new Rectangle(left, y, contentWidth, ui.A(38f));
		ui.A(inputBox, isCaptionMode ? UiRenderer.C(165) : UiRenderer.Steel(80), ui.A(6f));
		ui.A(new Rectangle(inputBox.X + ui.A(1f), inputBox.Y + ui.A(1f), inputBox.Width - ui.A(2f), inputBox.Height - ui.A(2f)), UiRenderer.A(20, 44, 48, 178), UiRenderer.A(8, 18, 25, 168), ui.A(5f), (byte)28);
		float textX = (float)inputBox.X + ui.A(10f);
		float textY = (float)inputBox.Y + ui.A(10f);
		this.DrawEditableText(captionField, isCaptionMode, textX, textY, 14f, dop("닉네임 입력"), new Color(140, 152, 168), inputBox);
		if (UiRenderer.A(inputBox, pointerPosition) && clickPending)
		{
			// The click is consumed here so that later controls in this frame do not also react to
			// it.
			clickPending = false;
			isCaptionMode = true;
			this.AppendToChatLog(PanelKind.A);
			this.SetCaretAtPoint(captionField, textX, pointerPosition.X, 14f);
		}
		y += inputBox.Height + ui.A(8f);
		if (nicknameError != null)
		{
			ui.A(nicknameError, new Rectangle(left, y, contentWidth, ui.A(16f)), 11.5f, new Color(235, 110, 90));
		}
		int buttonHeight = ui.A(38f);
		if (ui.b(new Rectangle(left, dialog.Bottom - buttonHeight - ui.A(12f), contentWidth, buttonHeight), isBusy2 ? dop("확인 중...") : dop("이 닉네임으로 시작"), 15f))
		{
			this.SubmitNickname();
		}
		if (clickPending && !ui.IsDragging && isCaptionMode && !UiRenderer.A(inputBox, pointerPosition))
		{
			isCaptionMode = false;
			ActivePanel?.b();
		}
	}

	private static void DefineStyleLabels()
	{
		dop("단색");
		dop("그라데이션");
		dop("움직임");
	}

	private void BeginLoad()
	{
		if (!this.bS())
		{
			this.ShowNotice(dop("연결을 확인한 뒤 다시 시도해 주세요"), (string)null);
			return;
		}
		this.ResetInteractionState();
		// Progress and status are reset only when no load is running, so a repeated call keeps the
		// progress so far.
		if (!this.isLoading2)
		{
			this.dev = 0f;
			this.statusMessage3 = "";
			this.isCatalogLoaded = false;
		}
		this.isLoading2 = true;
		this.bqt.o();
	}

	private void ResetLoad()
	{
		this.isLoading2 = false;
		this.statusMessage3 = "";
	}

	private string FormatTimeRemaining()
	{
		// equipExpiresAt uses the same millisecond clock as TickCount64. Example: 90,061 seconds
		// shows 1 day 1 hour.
		long totalSeconds = Math.Max(0L, (equipExpiresAt - Environment.TickCount64) / 1000);
		long days = totalSeconds / 86400;
		long hours = totalSeconds % 86400 / 3600;
		long minutes = totalSeconds % 3600 / 60;
		if (days > 0)
		{
			return A("{0}일 {1}시간 남음", new object[] { days, hours });
		}
		if (hours > 0)
		{
			return A("{0}시간 {1}분 남음", new object[] { hours, minutes });
		}
		// Under a minute, including an expired item, the text still reads 1 minute.
		return A("{0}분 남음", new object[] { Math.Max(1L, minutes) });
	}

	private void PurchaseItem(CosmeticItem item, int days, int price)
	{
		DelayedSaveAction purchase = new DelayedSaveAction();
		purchase.owner = this;
		purchase.edp = days;
		// A nonzero pendingRequestTicks blocks the purchase with no popup.
		if (this.pendingRequestTicks != 0L)
		{
			return;
		}
		if (this.hasPendingAction)
		{
			this.ShowPopup(dop("닉네임 꾸밈은 조이톡 계정 등록 후 살 수 있어요 (설정 → 계정 등록)"), (string)null, (System.Action)null);
			return;
		}
		if (this.isAdminLocked)
		{
			this.ShowPopup(dop("운영자가 지정한 꾸밈이 있어 구매할 수 없어요"), (string)null, (System.Action)null);
			return;
		}
		if (this.diamondBalance < price)
		{
			this.ShowPopup(A("다이아가 부족해요 (필요 {0:#,##0} 다이아)", new object[] { price }), (string)null, (System.Action)null);
			return;
		}
		// A decoration counts as active only while it is non-empty and has not yet expired.
		bool hasActiveDecor = this.equippedDecor.Length > 0 && this.equipExpiresAt > Environment.TickCount64;
		string message;
		// Buying the same item again adds its days to the time left. Any other item replaces the
		// current one and drops its remaining time.
		if (hasActiveDecor && this.equippedDecor == item.GetId())
		{
			message = A("{0} · {1}일 기간제\n다이아 {2:#,##0}개를 사용합니다.\n같은 꾸밈이라 남은 기간에 {1}일이 더해집니다.", new object[] { item.GetName(), days, price });
		}
		else if (hasActiveDecor)
		{
			string currentName = this.equippedDecor;
			foreach (CosmeticItem candidate in this.del)
			{
				// If the current decoration is not in the list, its id is shown in place of a
				// name.
				if (candidate.GetId() == this.equippedDecor)
				{
					currentName = candidate.GetName();
					break;
				}
			}
			message = A("{0} · {1}일 기간제\n다이아 {2:#,##0}개를 사용합니다.\n지금 쓰는 꾸밈({3})의 남은 기간은 사라집니다.", new object[] { item.GetName(), days, price, currentName });
		}
		else
		{
			message = A("{0} · {1}일 기간제\n다이아 {2:#,##0}개를 사용합니다.\n다른 꾸밈으로 바꾸면 남은 기간은 사라집니다.", new object[] { item.GetName(), days, price });
		}
		// The purchase runs only when the popup's buy button is pressed, using the days and key
		// captured here.
		purchase.key = item.GetId();
		this.ShowPopup(message, dop("구매"), purchase.Run);
	}
}

/*
 * Draws a spreadsheet-styled window with a title bar, window buttons, a formula bar with a text
 * caret, a lettered and numbered grid showing recent chat lines, and sheet tabs. It also runs the
 * nickname dialog, the decoration shop's open and close state, and the purchase confirmation.
 * DrawSpreadsheet begins one sprite batch. DrawInputCaret ends that batch, draws its text clipped
 * inside a second batch, then begins a plain batch again, so the closing End still has a batch to
 * close. For the nickname flow, isBusy3 controls whether the dialog is shown and isSubmitting
 * blocks a second check while one is pending. nicknameError holds the message shown inside the
 * dialog.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using FontStashSharp;
using App.Region;

namespace Canvas
{
    public partial class MainGame : Game
    {
        // ------------------------------- 창 조작 -------------------------------

        private void DrawSpreadsheet(Viewport viewport)
        {
            ProgressState layout = default;
            layout.Owner = this;
            // The layout state is created before this check, but nothing is drawn or begun when
            // the window is closed or no font system exists.
            if (!isExcelOpen || fontSystem == null) return;
            // Combines the viewport-dependent layout scale with the user's uiScale; every later
            // ScaleAtLeastOne call reads this Progress through the ref.
            layout.Progress = uiScaler.GetLayoutScale(viewport) * uiScale;
            int width = viewport.Width, height = viewport.Height;
            int titleHeight = ScaleAtLeastOne(26f, ref layout), ribbonHeight = ScaleAtLeastOne(4f, ref layout),
                formulaHeight = ScaleAtLeastOne(24f, ref layout), headerHeight = ScaleAtLeastOne(22f, ref layout),
                rowHeaderWidth = ScaleAtLeastOne(36f, ref layout), rowHeight = ScaleAtLeastOne(21f, ref layout),
                tabHeight = ScaleAtLeastOne(26f, ref layout);
            // Font sizes scale with Progress but never drop below 10, e.g. Progress 0.5 gives
            // 12*0.5=6, raised to 10.
            var labelFont = fontSystem.GetFont(System.Math.Max(10, (int)(12 * layout.Progress)));
            var smallFont = fontSystem.GetFont(System.Math.Max(10, (int)(11 * layout.Progress)));
            var inputFont = fontSystem.GetFont(System.Math.Max(10, (int)(13 * layout.Progress)));

            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null);
            DrawRect(0, 0, width, height, Color.White, ref layout);

            // 제목줄 + 창 버튼
            DrawRect(0, 0, width, titleHeight, SheetGreen, ref layout);
            // Vertically centers the title by using the measured height of a single Hangul glyph
            // as the line height.
            labelFont.DrawText(spriteBatch, excelFileName + " - Excel",
                new Vector2(ScaleAtLeastOne(10f, ref layout), (titleHeight - labelFont.MeasureString("가").Y) / 2),
                Color.White);
            // The three buttons sit right to left from the right edge; with width 800 and
            // buttonWidth 34, close starts at 766, maximize at 732 and minimize at 698.
            int buttonWidth = ScaleAtLeastOne(34f, ref layout);
            var closeButton = new Rectangle(width - buttonWidth, 0, buttonWidth, titleHeight);
            var maximizeButton = new Rectangle(width - buttonWidth * 2, 0, buttonWidth, titleHeight);
            var minimizeButton = new Rectangle(width - buttonWidth * 3, 0, buttonWidth, titleHeight);
            // Only the close button's rectangle is kept in a field; the other two buttons are
            // drawn but not stored.
            closeButtonBounds = closeButton;
            // The close button gets a red background only while the pointer is over it.
            if (UiRenderer.Contains(closeButton, pointerPosition))
                DrawRect(closeButton.X, closeButton.Y, closeButton.Width, closeButton.Height, new Color(232, 17, 35), ref layout);
            int glyphSize = ScaleAtLeastOne(10f, ref layout);
            DrawRect(minimizeButton.Center.X - glyphSize / 2, minimizeButton.Center.Y, glyphSize, 1, Color.White, ref layout);                    // 최소화(—)
            DrawRect(maximizeButton.Center.X - glyphSize / 2, maximizeButton.Center.Y - glyphSize / 2, glyphSize, 1, Color.White, ref layout);
            DrawRect(maximizeButton.Center.X - glyphSize / 2, maximizeButton.Center.Y + glyphSize / 2, glyphSize, 1, Color.White, ref layout);
            DrawRect(maximizeButton.Center.X - glyphSize / 2, maximizeButton.Center.Y - glyphSize / 2, 1, glyphSize, Color.White, ref layout);
            // The right edge is one pixel taller than the left so that the outline's bottom-right
            // corner pixel is filled and the square closes.
            DrawRect(maximizeButton.Center.X + glyphSize / 2, maximizeButton.Center.Y - glyphSize / 2, 1, glyphSize + 1, Color.White, ref layout);
            // Because step runs from 0 to glyphSize inclusive, each diagonal of the X has
            // glyphSize+1 single pixels, drawn from both top corners toward the opposite bottom
            // corners.
            for (int step = 0; step <= glyphSize; step++)                                              // 닫기(×)
            {
                DrawRect(closeButton.Center.X - glyphSize / 2 + step, closeButton.Center.Y - glyphSize / 2 + step, 1, 1, Color.White, ref layout);
                DrawRect(closeButton.Center.X + glyphSize / 2 - step, closeButton.Center.Y - glyphSize / 2 + step, 1, 1, Color.White, ref layout);
            }

            // 리본 + 수식 입력줄
            DrawRect(0, titleHeight, width, ribbonHeight, SheetLightGray, ref layout);
            // The boxes start 3 scaled units below the formula bar's top and are 7 units shorter
            // than the bar.
            int formulaTop = titleHeight + ribbonHeight, boxTop = formulaTop + ScaleAtLeastOne(3f, ref layout), boxHeight = formulaHeight - ScaleAtLeastOne(7f, ref layout);
            // Outlines the name box from x 4 to 44 with four 1-pixel lines; the right edge gets +1
            // height to close the corner.
            DrawRect(ScaleAtLeastOne(4f, ref layout), boxTop, ScaleAtLeastOne(40f, ref layout), 1, SheetGray, ref layout); DrawRect(ScaleAtLeastOne(4f, ref layout), boxTop + boxHeight, ScaleAtLeastOne(40f, ref layout), 1, SheetGray, ref layout); DrawRect(ScaleAtLeastOne(4f, ref layout), boxTop, 1, boxHeight, SheetGray, ref layout); DrawRect(ScaleAtLeastOne(44f, ref layout), boxTop, 1, boxHeight + 1, SheetGray, ref layout);
            // Same outline method for the small "fx" box spanning x 50 to 64.
            DrawRect(ScaleAtLeastOne(50f, ref layout), boxTop, ScaleAtLeastOne(14f, ref layout), 1, SheetGray, ref layout); DrawRect(ScaleAtLeastOne(50f, ref layout), boxTop + boxHeight, ScaleAtLeastOne(14f, ref layout), 1, SheetGray, ref layout); DrawRect(ScaleAtLeastOne(50f, ref layout), boxTop, 1, boxHeight, SheetGray, ref layout); DrawRect(ScaleAtLeastOne(64f, ref layout), boxTop, 1, boxHeight + 1, SheetGray, ref layout);
            labelFont.DrawText(spriteBatch, "A1", new Vector2(ScaleAtLeastOne(12f, ref layout), formulaTop + ScaleAtLeastOne(5f, ref layout)), SheetDarkGray);
            labelFont.DrawText(spriteBatch, "fx", new Vector2(ScaleAtLeastOne(52f, ref layout), formulaTop + ScaleAtLeastOne(5f, ref layout)), SheetDarkGray);
            DrawHorizontalLine(0, width, formulaTop + formulaHeight, ref layout);
            // The editable text area starts right of the fx box and is at least 50 scaled units
            // wide, even on very narrow windows.
            DrawInputCaret(inputFont, ScaleAtLeastOne(70f, ref layout), formulaTop + ScaleAtLeastOne(4f, ref layout),
                System.Math.Max(ScaleAtLeastOne(50f, ref layout), width - ScaleAtLeastOne(70f, ref layout) - ScaleAtLeastOne(8f, ref layout)),
                formulaHeight - ScaleAtLeastOne(8f, ref layout));

            // 표
            int gridTop = formulaTop + formulaHeight, gridBottom = height - tabHeight;
            DrawRect(0, gridTop, width, headerHeight, SheetLightGray, ref layout);
            DrawRect(0, gridTop, rowHeaderWidth, height - gridTop, SheetLightGray, ref layout);
            int columnX = rowHeaderWidth;
            // Adds columns until the next one would start past the window width. Widths come from
            // FrameDelays by index, and any column beyond that array is 100 units wide.
            for (int column = 0; columnX < width; column++)
            {
                int columnWidth = ScaleAtLeastOne(column < FrameDelays.Length ? FrameDelays[column] : 100, ref layout);
                // Column letters wrap after Z, so column index 26 is labeled A again and index 27
                // is labeled B.
                string columnName = ((char)('A' + (column % 26))).ToString();
                var columnSize = smallFont.MeasureString(columnName);
                smallFont.DrawText(spriteBatch, columnName, new Vector2(columnX + columnWidth / 2f - columnSize.X / 2f, gridTop + ScaleAtLeastOne(4f, ref layout)), SheetDarkGray);
                DrawVerticalLine(columnX, gridTop, gridBottom, ref layout);
                columnX += columnWidth;
            }
            DrawHorizontalLine(0, width, gridTop + headerHeight, ref layout);
            int rowY = gridTop + headerHeight, rowNumber = 1;
            // Numbers rows from 1 while their top edge is above the tab bar. The last row can
            // extend under the tab bar, which is drawn later and covers it.
            for (; rowY < gridBottom; rowNumber++)
            {
                string rowLabel = rowNumber.ToString();
                var rowLabelSize = smallFont.MeasureString(rowLabel);
                smallFont.DrawText(spriteBatch, rowLabel, new Vector2(rowHeaderWidth / 2f - rowLabelSize.X / 2f, rowY + ScaleAtLeastOne(3f, ref layout)), SheetDarkGray);
                DrawHorizontalLine(0, width, rowY, ref layout);
                rowY += rowHeight;
            }
            DrawVerticalLine(rowHeaderWidth, gridTop, gridBottom, ref layout);
            // Messages start to the right of the row header, offset by three extra scaled gaps.
            int messagesLeft = rowHeaderWidth + ScaleAtLeastOne(60f, ref layout) + ScaleAtLeastOne(2f, ref layout) + ScaleAtLeastOne(4f, ref layout);
            // The message area is at least 50 scaled units wide and tall, so it can extend past
            // the grid on very small windows.
            DrawWrappedMessages(labelFont, new Rectangle(messagesLeft, gridTop + headerHeight + ScaleAtLeastOne(2f, ref layout), System.Math.Max(ScaleAtLeastOne(50f, ref layout), width - messagesLeft - ScaleAtLeastOne(8f, ref layout)),
                System.Math.Max(ScaleAtLeastOne(50f, ref layout), gridBottom - (gridTop + headerHeight) - ScaleAtLeastOne(6f, ref layout))));

            // 시트 탭
            DrawRect(0, gridBottom, width, tabHeight, SheetLightGray, ref layout);
            DrawHorizontalLine(0, width, gridBottom, ref layout);
            // Only Sheet1 gets the white tab background and green text, marking it as the active
            // sheet.
            DrawRect(ScaleAtLeastOne(6f, ref layout), gridBottom + ScaleAtLeastOne(3f, ref layout), ScaleAtLeastOne(56f, ref layout), tabHeight - ScaleAtLeastOne(3f, ref layout), Color.White, ref layout);
            smallFont.DrawText(spriteBatch, "Sheet1", new Vector2(ScaleAtLeastOne(12f, ref layout), gridBottom + ScaleAtLeastOne(5f, ref layout)), SheetGreen);
            smallFont.DrawText(spriteBatch, "Sheet2", new Vector2(ScaleAtLeastOne(72f, ref layout), gridBottom + ScaleAtLeastOne(5f, ref layout)), SheetDarkGray);
            smallFont.DrawText(spriteBatch, "Sheet3", new Vector2(ScaleAtLeastOne(132f, ref layout), gridBottom + ScaleAtLeastOne(5f, ref layout)), SheetDarkGray);
            smallFont.DrawText(spriteBatch, Localize("준비") + "   100%", new Vector2(width - ScaleAtLeastOne(90f, ref layout), gridBottom + ScaleAtLeastOne(5f, ref layout)), SheetDarkGray);

            // Closes the plain batch that DrawInputCaret reopened, or the one begun at the top if
            // DrawInputCaret drew nothing.
            spriteBatch.End();
        }

        /// <summary>수식 입력줄의 글자·텍스트 커서를 입력줄 칸 안에서만 그립니다(왼쪽으로 밀어 커서 위치가 보이게).</summary>
        private void DrawInputCaret(SpriteFontBase font, int x, int y, int width, int height)
        {
            // The field and caret are drawn only while isPaused is set; otherwise the current
            // batch is left untouched.
            if (!isPaused) return;
            string composition = "";
            // Pending text from Clipboard.GetPendingText is spliced in at the caret, so the caret
            // appears after that text.
            composition = Clipboard.GetPendingText();
            // The caret index is clamped to the text, e.g. inputText "abc" with caretIndex 5 uses
            // 3.
            int index = Math.Clamp(caretIndex, 0, inputText.Length);
            string beforeCaret = inputText.Substring(0, index) + composition;
            string shown = beforeCaret + inputText.Substring(index);
            float lineH = font.MeasureString("가").Y;
            float ty = y + (height - lineH) / 2f;
            float caretW = beforeCaret.Length > 0 ? font.MeasureString(beforeCaret).X : 0f;
            // Scrolls the text left just enough to keep the caret 2 pixels inside the field. For
            // example, caretW 120 and width 100 give offset 22, which places the caret at x+98.
            float offset = MathF.Max(0f, caretW + 2f - width);
            // The caller's scissor rectangle is saved and restored below, so clipping only affects
            // this field.
            Rectangle prevScissor = GraphicsDevice.ScissorRectangle;
            spriteBatch.End();
            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, scissorState);
            // Limits the clip box to the viewport so the scissor never extends outside the
            // drawable area.
            GraphicsDevice.ScissorRectangle = Rectangle.Intersect(new Rectangle(x, y, width, height),
                new Rectangle(0, 0, GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height));
            if (shown.Length > 0) font.DrawText(spriteBatch, shown, new Vector2(x - offset, ty), Color.Black);
            // The caret shows while floor(elapsedTime*2) is even, e.g. elapsedTime 0.3 shows it
            // and 0.7 hides it.
            if (((int)(elapsedTime * 2f) & 1) == 0)
                spriteBatch.Draw(pixelTexture, new Rectangle((int)(x - offset + caretW), (int)ty, 1, (int)lineH), Color.Black);
            spriteBatch.End();
            GraphicsDevice.ScissorRectangle = prevScissor;
            // Reopens an unclipped batch so the caller can keep drawing and its own End call still
            // matches.
            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null);
        }

        /// <summary>채팅 표시 영역 안에 최근 줄을 그립니다. 긴 글은 폭에 맞춰 여러 줄로 나뉩니다.</summary>
        private void DrawWrappedMessages(SpriteFontBase font, Rectangle area)
        {
            // Each line is one glyph height plus 2 pixels of spacing.
            float lineH = font.MeasureString("가").Y + 2f;
            // At least one row is always allowed, even when the area is shorter than one line.
            int maxRows = System.Math.Max(1, (int)(area.Height / lineH));
            // The suggestions list is reused every frame as a scratch buffer for the wrapped lines
            // that are visible.
            suggestions.Clear();
            var history = messageLog.Entries();
            // Walks from the newest entry back and adds each entry's wrapped parts last-first.
            // Collection stops once maxRows lines are gathered, so an older message may keep only
            // its final lines.
            for (int i = history.Count - 1; i >= 0 && suggestions.Count < maxRows; i--)
            {
                var entry = history[i];
                // The title and a colon are prefixed only when the title is non-empty.
                string text = entry.Title.Length > 0 ? entry.Title + ": " + entry.Message : entry.Message;
                var parts = WrapTextByWidth(font, text, area.Width);
                for (int j = parts.Count - 1; j >= 0 && suggestions.Count < maxRows; j--) suggestions.Add(parts[j]);
            }
            float y = area.Y;
            // Draws the collected lines in reverse so the oldest is at the top and the newest at
            // the bottom. With maxRows 3 and two 2-line messages, collected [new2, new1, old2] are
            // drawn old2, new1, new2.
            for (int i = suggestions.Count - 1; i >= 0; i--)
            {
                font.DrawText(spriteBatch, suggestions[i], new Vector2(area.X, y), SheetCharcoal);
                y += lineH;
            }
        }

        // ------------------------------- 닉네임 입력 -------------------------------
        private void OpenNicknameDialog()
        {
            // Setting isBusy3 makes DrawNicknameDialog show the dialog; submission and error state
            // are reset for a fresh attempt.
            isBusy3 = true;
            isSubmitting = false;
            nicknameError = null;
            // The default guest name opens as an empty field; any other nickname is prefilled.
            cityInput.SetText(nickname == "손님" ? "" : nickname, true);
        }

        /// <summary>서버 닉네임 확인 결과. 통과하면 입력창을 닫고, 실패면 입력창 안에 이유를 보여 줍니다.</summary>
        private void OnNicknameChecked(bool accepted, string name, string message)
        {
            // isSubmitting is cleared before the isBusy3 check, so a result that arrives after the
            // dialog closed still unlocks submission.
            isSubmitting = false;
            if (!isBusy3) return;
            if (!accepted)
            {
                // An empty server message falls back to a generic localized prompt.
                nicknameError = message.Length > 0 ? message : Localize("닉네임을 확인해주세요.");
                return;
            }
            nickname = name;
            isBusy3 = false;
            // On success the field leaves edit mode and ActiveSession is closed, matching what an
            // outside click does in DrawNicknameDialog.
            if (isCityEdit)
            {
                isCityEdit = false;
                ActiveSession?.Close();
            }
            // A stored reconnect request is consumed once, setting isBusy after the nickname is
            // accepted.
            if (wantsReconnect)
            {
                wantsReconnect = false;
                isBusy = true;
            }
        }

        /// <summary>
        /// Carriage return or line feed submits instead of being inserted. Any other character is
        /// added to the field and clears the previous error.
        /// </summary>
        private void HandleNicknameKey(char key)
        {
            if (key == '\r' || key == '\n')
            {
                SubmitNickname();
                return;
            }
            cityInput.InsertChar(key);
            nicknameError = null;
        }

        private void SubmitNickname()
        {
            // The name is trimmed first, so surrounding spaces neither count toward length nor get
            // sent.
            string name = cityInput.Text.Trim();
            if (isSubmitting) return;
            // Only the 2-character minimum is checked here; the message's upper limit and
            // character rules are not enforced in this method.
            if (name.Length < 2)
            {
                nicknameError = Localize("닉네임은 한글·영문·숫자 2~8자만 가능합니다.");
                return;
            }
            // isSubmitting stays set until OnNicknameChecked or OpenNicknameDialog clears it,
            // which blocks repeated submissions in the meantime.
            isSubmitting = true;
            nicknameError = null;
            gameSession?.CheckNickname(name);
        }

        // ------------------------------- 그리기 (단일 창) -------------------------------
        private void RenderFrame(Viewport viewport)
        {
            // The splash is drawn first and the dialog on top. RenderFrame then ends the sprite
            // batch, so a batch must already be open for both draws.
            DrawSplash(viewport, out _, 0);
            DrawNicknameDialog(viewport);
            spriteBatch.End();
        }

        private void DrawNicknameDialog(Viewport viewport)
        {
            // The dialog is drawn only while isBusy3 is set.
            if (!isBusy3) return;
            ui.DimScreen(viewport, 100);
            // Panel width is 340 scaled units but no more than the viewport minus 24, e.g. a
            // 300-wide viewport at scale 1 gives 276.
            int panelWidth = System.Math.Min(ui.Sc(340f), viewport.Width - ui.Sc(24f)), panelHeight = ui.Sc(238f);
            // Centered horizontally and raised 30 scaled units above vertical center.
            var panel = new Rectangle((viewport.Width - panelWidth) / 2, (viewport.Height - panelHeight) / 2 - ui.Sc(30f), panelWidth, panelHeight);
            ui.DrawPanel(panel);
            int left = panel.X + ui.Sc(16f), contentWidth = panelWidth - ui.Sc(32f);
            int y = panel.Y + ui.Sc(14f);
            ui.DrawTextCentered(Localize("닉네임 정하기"), new Rectangle(left, y, contentWidth, ui.Sc(22f)),
                17f, UiRenderer.TitleColor);
            y += ui.Sc(28f);
            ui.DrawWrappedText(Localize("조이톡에서 사용할 닉네임을 정해주세요.\n한글·영문·숫자 2~8자, 나중에 바꿀 수 없어요."),
                new Rectangle(left, y, contentWidth, ui.Sc(40f)), 12.5f, new Color(205, 214, 226));
            y += ui.Sc(46f);
            var inputBox = new Rectangle(left, y, contentWidth, ui.Sc(38f));
            // A cyan border marks the field while it is being edited.
            ui.RoundRect(inputBox, isCityEdit ? UiRenderer.Cyan(165) : UiRenderer.Steel(80), ui.Sc(6f));
            ui.RoundGradient(new Rectangle(inputBox.X + ui.Sc(1f), inputBox.Y + ui.Sc(1f), inputBox.Width - ui.Sc(2f), inputBox.Height - ui.Sc(2f)),
                UiRenderer.Premul(20, 44, 48, 178), UiRenderer.Premul(8, 18, 25, 168), ui.Sc(5f), 28);
            float textX = inputBox.X + ui.Sc(10f), textY = inputBox.Y + ui.Sc(10f);
            DrawTextField(cityInput, isCityEdit, textX, textY, 14f,
                Localize("닉네임 입력"),
                new Color(140, 152, 168), inputBox);
            // A click inside the box is consumed here, enters edit mode and places the caret at
            // the pointer's x position.
            if (UiRenderer.Contains(inputBox, pointerPosition) && clickPending)
            {
                clickPending = false;
                isCityEdit = true;
                SendMessage(Placement.Default);
                SetCaretFromPoint(cityInput, textX, pointerPosition.X, 14f);
            }
            y += inputBox.Height + ui.Sc(8f);
            if (nicknameError != null) ui.DrawTextCentered(nicknameError, new Rectangle(left, y, contentWidth, ui.Sc(16f)), 11.5f,
                new Color(235, 110, 90));
            int buttonHeight = ui.Sc(38f);
            // The label switches while a check is pending; further clicks reach SubmitNickname but
            // its isSubmitting guard ignores them.
            if (ui.Button(new Rectangle(left, panel.Bottom - buttonHeight - ui.Sc(12f), contentWidth, buttonHeight),
                isSubmitting ? Localize("확인 중...") : Localize("이 닉네임으로 시작"), 15f)) SubmitNickname();
            // A click that the box has not already consumed and no UI element used leaves edit
            // mode and closes ActiveSession. Since the box check runs first and clears
            // clickPending, one click cannot both enter and leave edit mode.
            if (clickPending && !ui.IsPointerConsumed() && isCityEdit && !UiRenderer.Contains(inputBox, pointerPosition))
            {
                isCityEdit = false;
                ActiveSession?.Close();
            }
        }

        /// <summary>
        /// Calls Localize on the three theme option labels and discards the returned strings.
        /// </summary>
        private static void LoadThemeOptionLabels()
        {
            Localize("단색");
            Localize("그라데이션");
            Localize("움직임");
        }

        // ------------------------------- 꾸밈 상점 -------------------------------
        private void OpenShop()
        {
            // When offline, a notification is shown and the shop state is left unchanged.
            if (!IsOnline())
            {
                ShowNotification(Localize("연결을 확인한 뒤 다시 시도해 주세요"), null);
                return;
            }
            ResetInputFlags();
            // Error and pending-purchase state are reset only when the shop was hidden, so calling
            // this while it is open keeps them.
            if (!isShopVisible)
            {
                pulse = 0f;
                purchaseError = "";
                hasPendingPurchase = false;
            }
            isShopVisible = true;
            // The shop list is requested on every open, including when the shop is already
            // visible.
            gameSession.RequestNameShop();
        }

        private void CloseShop()
        {
            isShopVisible = false;
            purchaseError = "";
        }

        private string FormatTimeRemaining()
        {
            // Both values are on the Environment.TickCount64 millisecond clock. Time already past
            // clamps to 0 seconds.
            long totalSeconds = System.Math.Max(0L, (decorationExpiresAt - Environment.TickCount64) / 1000L);
            long days = totalSeconds / 86400L, hours = totalSeconds % 86400L / 3600L, minutes = totalSeconds % 3600L / 60L;
            // For example, 90061 seconds gives 1 day 1 hour, and 3700 seconds gives 1 hour 1
            // minute.
            if (days > 0L) return LocalizeFormat("{0}일 {1}시간 남음", new object[] { days, hours });
            if (hours > 0L) return LocalizeFormat("{0}시간 {1}분 남음", new object[] { hours, minutes });
            // Under one minute, including expired time, the text still shows 1 minute rather than
            // 0.
            return LocalizeFormat("{0}분 남음", new object[] { System.Math.Max(1L, minutes) });
        }

        private void TryPurchaseDecoration(NameShopRow item, int days, int price)
        {
            var purchase = new SessionStarter();
            purchase.Owner = this;
            purchase.Slot = days;
            // Returns silently while a purchase is already in progress. The later checks each show
            // a message and stop, in this order: account, admin lock, then diamond balance.
            if (activePurchaseId != 0L) return;
            if (isPurchasePending2)
            {
                ShowMessage(Localize("닉네임 꾸밈은 조이톡 계정 등록 후 살 수 있어요 (설정 → 계정 등록)"));
                return;
            }
            if (isLockedByAdmin)
            {
                ShowMessage(Localize("운영자가 지정한 꾸밈이 있어 구매할 수 없어요"));
                return;
            }
            if (diamondBalance < price)
            {
                ShowMessage(LocalizeFormat("다이아가 부족해요 (필요 {0:#,##0} 다이아)", new object[] { price }));
                return;
            }
            string message;
            // A decoration counts as active only if one is equipped and its expiry is still ahead
            // of the current tick count.
            bool hasActive = equippedDecoration.Length > 0 && decorationExpiresAt > Environment.TickCount64;
            // Buying the same active item adds days to its remaining period; buying a different
            // one discards that item's remaining time.
            if (hasActive && equippedDecoration == item.Id)
                message = LocalizeFormat("{0} · {1}일 기간제\n다이아 {2:#,##0}개를 사용합니다.\n같은 꾸밈이라 남은 기간에 {1}일이 더해집니다.",
                    new object[] { item.Name, purchase.Slot, price });
            else if (hasActive)
            {
                string currentName = equippedDecoration;
                // Looks up the equipped item's display name in shopItems and keeps its raw id if
                // no row matches.
                foreach (NameShopRow row in shopItems)
                    if (row.Id == equippedDecoration)
                    {
                        currentName = row.Name;
                        break;
                    }

                message = LocalizeFormat("{0} · {1}일 기간제\n다이아 {2:#,##0}개를 사용합니다.\n지금 쓰는 꾸밈({3})의 남은 기간은 사라집니다.",
                    new object[] { item.Name, purchase.Slot, price, currentName });
            }
            else
                message = LocalizeFormat("{0} · {1}일 기간제\n다이아 {2:#,##0}개를 사용합니다.\n다른 꾸밈으로 바꾸면 남은 기간은 사라집니다.",
                    new object[] { item.Name, purchase.Slot, price });
            purchase.Target = item.Id;
            // purchase.Start is passed to ShowMessage together with the "buy" label; this method
            // does not call it directly.
            ShowMessage(message, Localize("구매"), purchase.Start);
        }
    }
}

using System;
using System.IO;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FontStashSharp;
using App.Region;

namespace Canvas;

public partial class MainGame : Microsoft.Xna.Framework.Game
{
    private void DrawLanguageButton(Microsoft.Xna.Framework.Graphics.Viewport viewport)
    {
        (string Code, string Label)[] langs = new[] { ("ko", "한국어"), ("en", "English"), ("ja", "日本語"), ("zh", "繁體中文") };
        // The size is floored at 10. A factor of 0.5 would give 6, which is raised to 10.
        int fs = System.Math.Max(10, (int)(12 * ui.FontScale()));
        var ls = fontSystem.GetFont(fs).MeasureString("Language");
        int iconSize = ui.A(17);
        int padX = ui.A(10);
        int textGap = ui.A(7);
        // If padX, iconSize and textGap come out as 10, 17 and 7 and the label measures 60, bw is
        // 20 + 17 + 7 + 60 = 104.
        int bw = padX * 2 + iconSize + textGap + (int)ls.X;
        int bh = ui.A(30);
        int bx = viewport.Width - ui.A(12) - (int)WindowBounds.Bottom - bw;
        int by = ui.A(12) + (int)WindowBounds.Left;
        Rectangle selBtn = new Rectangle(bx, by, bw, bh);
        // The click is consumed here so the outside-click check below does not close the dropdown
        // on the same frame.
        if (ui.TextButton(selBtn, "", 15f)) { languageDropdownOpen = !languageDropdownOpen; clickPending = false; }
        Texture2D icon = altDialog?.GetTexture("language");
        if (icon != null)
        {
            spriteBatch.Draw(icon,
                new Rectangle(selBtn.X + padX, selBtn.Y + (bh - iconSize) / 2, iconSize, iconSize),
                Color.White);
        }
        ui.DrawText("Language", new Vector2(selBtn.X + padX + iconSize + textGap, selBtn.Y + (bh - ls.Y) / 2f), 12f, Color.White);

        if (!languageDropdownOpen) return;
        int rowH = ui.A(32);
        int dropW = ui.A(108);
        // The dropdown is right-aligned under the button. Four rows of 32 plus 8 padding make it
        // 136 tall.
        Rectangle drop = new Rectangle(selBtn.Right - dropW, selBtn.Bottom + ui.A(6), dropW, rowH * langs.Length + ui.A(8));
        ui.DrawDefaultPanel(drop);
        for (int i = 0; i < langs.Length; i++)
        {
            Rectangle row = new Rectangle(drop.X + ui.A(4), drop.Y + ui.A(4) + i * rowH, dropW - ui.A(8), rowH - ui.A(2));
            bool isCurrent = currentLanguage == langs[i].Code;
            if (isCurrent ? ui.WarmButton(row, langs[i].Label, 12f) : ui.TextButton(row, langs[i].Label, 12f))
            {
                // Picking the current language only closes the dropdown without calling M again.
                if (!isCurrent)
                {
                    SetLanguage(langs[i].Code);
                    deleteResultMessage = null;
                }
                languageDropdownOpen = false;
                clickPending = false;
            }
        }
        if (clickPending)
        {
            // A click that reached this point was not taken by the button or a row. It closes the
            // dropdown only when it lands outside both.
            if (!UiKit.Contains(drop, pointerPosition) && !UiKit.Contains(selBtn, pointerPosition)) { languageDropdownOpen = false; clickPending = false; }
        }
    }
    private void SetLanguage(string code) { currentLanguage = code; MapData.Localizer.CurrentLanguage = code; MarkSettingsDirty(); ShowLocalizedMessage(code); }
    // 6자리 코드는 가운데에 공백을 넣어 표시
    private static string FormatCode(string code)
    {
        // Only exactly six characters get the space, so "123456" shows as "123 456". A null code
        // throws.
        if (code.Length != 6) return code;
        return code.Substring(0, 3) + " " + code.Substring(3);
    }
    private int DrawTextInput(TextEditor editor, ref bool focused, Action onFocus, int left, int top, int width, string placeholder,
        bool password, Placement placement = Placement.Default)
    {
        Rectangle rect = new Rectangle(left, top, width, ui.A(40));
        hitRects.Add(rect);
        ui.RoundRect(rect, focused ? UiKit.Cyan(200) : UiKit.Steel(112), ui.A(7));
        ui.RoundGradient(new Rectangle(rect.X + ui.A(1), rect.Y + ui.A(1), rect.Width - ui.A(2), rect.Height - ui.A(2)),
            UiKit.Premul(6, 9, 18, 236), UiKit.Premul(13, 19, 34, 230), ui.A(6), (byte)0);

        int fs = System.Math.Max(10, (int)(13 * ui.FontScale()));
        float lh = fontSystem.GetFont(fs).MeasureString("가").Y;
        float fx = rect.X + ui.A(12);
        float fy = rect.Y + (rect.Height - lh) / 2;
        if (password)
        {
            // The caret blinks every 500 ms. It shows at 1200 ms (even 2) and hides at 1700 ms
            // (odd 3).
            bool caret = focused && System.Environment.TickCount64 / 500 % 2 == 0;
            // The placeholder shows only when the field is empty and unfocused. A focused empty
            // field shows just the caret.
            if (editor.Text.Length == 0 && !focused)
                ui.DrawText(placeholder, new Vector2(fx, fy), 13, new Color(140, 152, 168));
            else
                ui.DrawText(new string('●', editor.Text.Length) + (caret ? "|" : ""), new Vector2(fx, fy), 13, Color.White);
        }
        else
        {
            DrawTextField(editor, focused, fx, fy, 13, placeholder, new Color(140, 152, 168), rect);
        }

        if (UiKit.Contains(rect, pointerPosition) && clickPending)
        {
            clickPending = false;
            // onFocus runs before focused is set, so a callback that clears focus flags cannot
            // undo this one.
            onFocus.Invoke();
            focused = true;
            deleteResultMessage = null;
            SendMessage(placement);
            // Password text is drawn as one ● per character with the caret at the end, so it gets
            // no caret placement.
            if (!password) SetCaretFromPoint(editor, fx, pointerPosition.X, 13);
        }
        // Returns the next top so callers can stack fields with a fixed gap.
        return top + rect.Height + ui.A(8);
    }
    #region 입력 문자 처리

    private void AppendNameChar(char ch)
    {
        // Enter is never inserted. It clears isPanelOpen2 and sets isDragging4.
        if (ch == '\r' || ch == '\n') { isPanelOpen2 = false; isDragging4 = true; return; }
        titleInput.InsertChar(ch);
        deleteResultMessage = null;
    }

    private void SwapFocusFlags()
    {
        // Afterwards the two flags are always opposite.
        bool old = isPanelOpen2;
        isPanelOpen2 = !old;
        isDragging4 = old;
        deleteResultMessage = null;
    }

    private void AppendChatChar(char ch)
    {
        // Enter starts a login attempt instead of being inserted.
        if (ch == '\r' || ch == '\n') { TryStartLogin(); return; }
        subtitleInput.InsertChar(ch);
        deleteResultMessage = null;
    }
    #endregion

    #region 로그아웃
    public bool IsLogoutOpen() { return logoutRequested; }

    // 계정 등록이 안 된 게스트인지
    private bool IsGuestAccount() { return !isAccountLinked; }

    // 저장된 계정 식별자와 옛 device.txt를 지운다
    private static void ClearDeviceRecord()
    {
        // Each cleanup step has its own try, so a failure in one still lets the other run. Errors
        // are ignored.
        try { Identity2.Session?.DeletePassword("device"); } catch { }
        try
        {
            string oldPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Garvinex", "device.txt");
            if (File.Exists(oldPath)) File.Delete(oldPath);
        }
        catch { }
    }

    // 확인창 닫기 → 저장된 식별자 삭제 → 로그인 화면으로 돌아가 다시 접속
    private void ResetSession()
    {
        logoutRequested = false;
        currentMode = InputState.UpperA;
        isPaused2 = false;

        try { gameSession?.Logout(); } catch { }
        // The stored identifiers are cleared before BeginConnect is called.
        ClearDeviceRecord();
        ClearAccount();

        isReady = false;
        isBusy = false;
        isBusy3 = false;

        // A blank variable falls back to the default address. "off" in any case skips reconnecting
        // entirely.
        string? server = System.Environment.GetEnvironmentVariable("GARVINEX_SERVER");
        if (string.IsNullOrWhiteSpace(server)) server = "wss://server.example:5300/ws";
        if (!string.Equals(server, "off", System.StringComparison.OrdinalIgnoreCase))
        {
            // The old session is dropped before BeginConnect runs.
            gameSession = null;
            isLoggedIn = false;
            BeginConnect(server);
        }
    }

    private void DrawLogoutDialog(Microsoft.Xna.Framework.Graphics.Viewport viewport)
    {
        // 255 * 0.55 = 140.25, cast to 140.
        ui.DimScreen(viewport, (byte)(255 * 0.55f));

        int dw = System.Math.Min(ui.A(340), viewport.Width - ui.A(24));
        int dh = ui.A(184);
        Rectangle dialog = new Rectangle((viewport.Width - dw) / 2, (viewport.Height - dh) / 2, dw, dh);
        ui.DrawDefaultPanel(dialog);
        ui.DrawTextCentered(Localize("로그아웃"), new Rectangle(dialog.X, dialog.Y + ui.A(16), dw, ui.A(26)), 18f, UiKit.TextLight);

        bool warnGuest = IsGuestAccount();
        string msg = warnGuest
            ? Localize("계정 등록이 안 된 게스트예요.\n로그아웃하면 이 캐릭터를 다시 찾을 수 없어요.\n설정의 [조이톡 계정 등록]을 먼저 하면 안전해요.")
            : Localize("정말로 로그아웃 하시겠습니까?");
        ui.DrawWrappedTextCentered(msg,
            new Rectangle(dialog.X + ui.A(20), dialog.Y + ui.A(54), dw - ui.A(40), ui.A(72)),
            14f, warnGuest ? new Color(255, 208, 140) : Color.White);

        int bh2 = ui.A(42);
        // The two buttons share the width minus 16 + 16 outer margins and a 20 gap. A width of 340
        // gives 144 each.
        int bw2 = (dw - ui.A(52)) / 2;
        int by = dialog.Bottom - bh2 - ui.A(14);
        if (ui.TextButton(new Rectangle(dialog.X + ui.A(16), by, bw2, bh2), Localize("취소"), 15f)) logoutRequested = false;
        if (ui.TextButton(new Rectangle(dialog.X + dw - ui.A(16) - bw2, by, bw2, bh2), Localize("로그아웃"), 15f)) ResetSession();
    }
    #endregion
    #region 입력 훅·확인코드

    private void InitWindowsHooks()
    {
        if (IsMobilePlatform()) return;
        if (!OperatingSystem.IsWindows()) return;
        WindowTheme.ApplyDarkTitleBar();
    }

    private void StartInputHooks()
    {
        if (IsMobilePlatform()) return;
        if (!OperatingSystem.IsWindows()) return;
        config = new f();
        config.A(text => EnqueueMessage(text));
        keyHook = new F();
        keyHook.A((key, value) => EnqueueNotice(key, value));
        keyHook.B();
    }

    private void SetInputHooksActive(bool active)
    {
        if (!OperatingSystem.IsWindows()) return;
        if (active) config?.a(); else config?.B();
    }

    private void LoadCaptchaImage(string imageBase64, int seconds, int length)
    {
        isFetching = true;
        captchaInput = "";
        // A length outside 1..8 falls back to 4, so 0 or 9 becomes 4. The upper bound matches the
        // 8-digit input cap.
        captchaLength = length > 0 && length <= 8 ? length : 4;
        captchaSecondsLeft = seconds;
        captchaWrong = false;
        captchaTriesLeft = 0;
        // The previous code image is disposed before it is replaced, so each prompt frees the last
        // texture.
        captchaImage?.Dispose();
        captchaImage = null;
        // An empty string, bad base64 or an undecodable image all leave captchaImage null. The dialog then
        // shows its load-failure text instead of an image.
        if (imageBase64.Length > 0)
        {
            try
            {
                using var ms = new MemoryStream(System.Convert.FromBase64String(imageBase64));
                captchaImage = Texture2D.FromStream(base.GraphicsDevice, ms);
            }
            catch (System.Exception)
            {
            }
        }
    }

    private void UpdateCaptchaState(bool passed, int remaining)
    {
        // Results that arrive while no prompt is open are ignored.
        if (!isFetching) return;
        if (passed) { ClearCaptcha(); return; }
        // A failed attempt clears the entry and keeps the remaining count for the message.
        captchaWrong = true;
        captchaInput = "";
        captchaTriesLeft = remaining;
    }

    // The answer's time left runs down with the frames (drawn as input is, past the idle draw skip); at zero the dialog
    // shows the timeout and takes no answer.
    private void TickCaptcha(float dt)
    {
        if (!isFetching || captchaSecondsLeft <= 0f) return;
        captchaSecondsLeft = System.Math.Max(0f, captchaSecondsLeft - dt);
        lastInputTime = elapsedTime;
    }

    private void ClearCaptcha()
    {
        isFetching = false;
        captchaInput = "";
        captchaImage?.Dispose();
        captchaImage = null;
    }

    private void HandleCaptchaChar(char ch)
    {
        if (ch == '\b')
        {
            if (captchaInput.Length > 0) captchaInput = captchaInput[..^1];
            return;
        }
        if (ch == '\r' || ch == '\n')
        {
            SubmitCaptcha();
            return;
        }
        // char.IsDigit also accepts non-ASCII decimal digits. GetNumericValue maps each one to 0–9
        // and the entry keeps the ASCII form, so '٣' is stored as '3'. The entry holds at most 8
        // digits.
        if (char.IsDigit(ch) && captchaInput.Length < 8)
        {
            int n = (int)char.GetNumericValue(ch);
            if (n >= 0 && n <= 9) captchaInput += (char)('0' + n);
        }
    }

    private void SubmitCaptcha()
    {
        // Submitting needs at least captchaLength digits and time left. Entries longer than captchaLength, up to 8,
        // are sent as typed.
        if (captchaInput.Length < captchaLength || captchaSecondsLeft <= 0f) return;
        gameSession?.SendCaptcha(captchaInput);
    }

    private void DrawCaptchaDialog(Microsoft.Xna.Framework.Graphics.Viewport viewport)
    {
        if (!isFetching) return;

        ui.DimScreen(viewport, (byte)170);
        int dw = System.Math.Min(ui.A(340), viewport.Width - ui.A(24));
        int dh = ui.A(316);
        Rectangle dialog = new Rectangle((viewport.Width - dw) / 2, (viewport.Height - dh) / 2, dw, dh);
        ui.DrawDefaultPanel(dialog);

        int left = dialog.X + ui.A(16);
        int inner = dw - ui.A(32);
        int y = dialog.Y + ui.A(14);
        ui.DrawTextCentered(Localize("매크로 방지 확인"), new Rectangle(left, y, inner, ui.A(22)), 17f, UiKit.TextLight);
        y += ui.A(28);

        ui.DrawWrappedText(LocalizeFormat("비정상적인 입력이 감지되었습니다.\n아래 확인코드 {0}자리를 제한시간 내에 입력해 주세요.\n입력하지 않으면 접속이 종료됩니다.", new object[] { captchaLength }),
            new Rectangle(left, y, inner, ui.A(56)), 12.5f, new Color(205, 214, 226));
        y += ui.A(60);

        Rectangle imgRect = new Rectangle(left, y, inner, ui.A(72));
        ui.RoundRect(imgRect, new Color(22, 26, 34), ui.A(10));
        if (captchaImage != null)
        {
            float s = System.Math.Min((float)imgRect.Width / captchaImage.Width, (float)imgRect.Height / captchaImage.Height);
            int w = (int)(captchaImage.Width * s);
            int h = (int)(captchaImage.Height * s);
            spriteBatch.Draw(captchaImage, new Rectangle(imgRect.X + (imgRect.Width - w) / 2, imgRect.Y + (imgRect.Height - h) / 2, w, h), Color.White);
        }
        else
        {
            ui.DrawTextCentered(Localize("확인코드를 불러오지 못했습니다 — 클라이언트를 업데이트해 주세요"), imgRect, 12f, new Color(235, 110, 90));
        }
        y += imgRect.Height + ui.A(8);

        // Ceiling makes 0.2 s show as 1. At zero or below the timeout text shows.
        string remain = captchaSecondsLeft > 0f ? LocalizeFormat("남은 시간: {0}초", new object[] { (int)System.MathF.Ceiling(captchaSecondsLeft) }) : Localize("시간 초과 — 잠시 후 접속이 종료됩니다");
        ui.DrawTextCentered(remain, new Rectangle(left, y, inner, ui.A(18)), 13f,
            captchaSecondsLeft > 10f ? new Color(240, 200, 90) : new Color(235, 110, 90));
        y += ui.A(24);

        Rectangle entryRect = new Rectangle(left, y, inner, ui.A(34));
        ui.RoundRect(entryRect, new Color(30, 36, 48), ui.A(8));
        ui.DrawTextCentered(captchaInput + "|", entryRect, 17f, Color.White);
        y += entryRect.Height + ui.A(4);

        if (captchaWrong)
        {
            ui.DrawTextCentered(captchaTriesLeft > 0 ? LocalizeFormat("코드가 일치하지 않습니다. 다시 입력해 주세요. (남은 기회 {0}번)", new object[] { captchaTriesLeft }) : Localize("코드가 일치하지 않습니다. 다시 입력해 주세요."),
                new Rectangle(left, y, inner, ui.A(16)), 11.5f, new Color(235, 110, 90));
        }

        int bh = ui.A(38);
        Rectangle okRect = new Rectangle(left, dialog.Bottom - bh - ui.A(12), inner, bh);
        if (ui.TextButton(okRect, Localize("확인"), 15f)) SubmitCaptcha();
        if (IsMobilePlatform()) DrawNumberPad(viewport, dialog);
    }

    private void DrawNumberPad(Microsoft.Xna.Framework.Graphics.Viewport viewport, Microsoft.Xna.Framework.Rectangle dialog)
    {
        int gap = ui.A(6);
        int pad = ui.A(8);
        int bh = ui.A(38);
        int pw = ui.A(220);
        // Four rows, three gaps and two paddings: 38 * 4 + 6 * 3 + 8 * 2 = 186.
        int ph = bh * 4 + gap * 3 + pad * 2;
        bool portrait = viewport.Height > viewport.Width;
        int rw = (int)GetSafeRight(portrait);
        int rh = (int)GetSafeLeft(portrait);
        // The keypad goes right of the dialog when there is room past the right inset. Otherwise
        // it is centered near the bottom.
        Rectangle panel = viewport.Width - rw - dialog.Right >= pw + ui.A(16)
            ? new Rectangle(dialog.Right + ui.A(8), dialog.Y + (dialog.Height - ph) / 2, pw, ph)
            : new Rectangle((viewport.Width - pw) / 2, viewport.Height - rh - ph - ui.A(8), pw, ph);
        ui.DrawDefaultPanel(panel);

        // Three columns: (220 - 16 - 12) / 3 = 64.
        int bw = (panel.Width - pad * 2 - gap * 2) / 3;
        int bx = panel.X + pad;
        int y = panel.Y + pad;
        string[] rows = { "789", "456", "123" };
        for (int row = 0; row < 3; row++)
        {
            for (int col = 0; col < 3; col++)
            {
                Rectangle btn = new Rectangle(bx + col * (bw + gap), y + row * (bh + gap), bw, bh);
                if (ui.TextButton(btn, rows[row][col].ToString(), 18f)) AppendCaptchaDigit(rows[row][col]);
            }
        }
        int by = y + 3 * (bh + gap);
        if (ui.TextButton(new Rectangle(bx, by, bw, bh), "←", 18f))
        {
            if (captchaInput.Length > 0) captchaInput = captchaInput[..^1];
            // The click is consumed so nothing underneath handles it on this frame.
            clickPending = false;
        }
        if (ui.TextButton(new Rectangle(bx + (bw + gap), by, bw, bh), "0", 18f)) AppendCaptchaDigit('0');
        if (ui.TextButton(new Rectangle(bx + (bw + gap) * 2, by, bw, bh), Localize("확인"), 15f))
        {
            SubmitCaptcha();
            clickPending = false;
        }
    }

    private void AppendCaptchaDigit(char digit)
    {
        // Same 8-digit cap as keyboard entry.
        if (captchaInput.Length < 8) captchaInput += digit;
        clickPending = false;
    }
    #endregion
    #region 놓인 물건 메뉴

    internal static bool IsFurnitureItem(ItemRenderer.RenderedItem item)
    {
        return item.Kind == "j" && item.FrameSet == 21u;
    }

    private void SetItemState(ItemRenderer.RenderedItem item)
    {
        // Any nonzero variant goes to 0 and 0 goes to 1, so a variant of 2 becomes 0.
        activeScene.SetVariant(item, item.PreferredVariant == 0 ? 1 : 0);
        ApplyEffectTint(item);
    }

    internal static bool IsSwitchItem(ItemRenderer.RenderedItem item)
    {
        return item.Kind == "r" && item.FrameSet == 141u;
    }

    private void ToggleSwitchItem(ItemRenderer.RenderedItem item)
    {
        // on is true for every mode except 28.
        bool on = mode != 28;
        ItemRenderer.ItemActions rule = activeScene.GetItemActions(item);
        // The local variant changes only when the rule has a toggle, its On() matches the
        // requested state, and the variant differs. gameSession.B is still called whenever IsOnline() is
        // true.
        if (rule.Toggle() >= 0 && rule.On() == on && rule.Toggle() != item.PreferredVariant)
        {
            activeScene.SetVariant(item, rule.Toggle());
            ApplyEffectTint(item);
        }
        if (IsOnline())
        {
            gameSession.ToggleItem(item.Id, on);
        }
    }

    // 줍기, 돌리기, 켜기/끄기, 닫기
    private void DrawItemMenu(Microsoft.Xna.Framework.Graphics.Viewport viewport)
    {
        ClipState st = default;
        st.Owner = this;
        st.Session = mapMenuItem;
        bool isSwitch = IsSwitchItem(st.Session);
        bool isFurniture = IsFurnitureItem(st.Session);
        ItemRenderer.ItemActions actions = isFurniture ? default : activeScene.GetItemActions(ResolveInventoryItem(ref st));
        bool canRotate = !isFurniture && actions.Rotate() >= 0;
        // Switches and furniture always get the toggle row. Other items get it only when Toggle()
        // is 0 or more.
        int toggleIndex = isFurniture || isSwitch ? 0 : actions.Toggle();

        int w = ui.A(140), rh = ui.A(38), gap = ui.A(8), dh = ui.A(26);
        int rowCount = 2 + (canRotate ? 1 : 0) + (toggleIndex >= 0 ? 1 : 0);
        // With all four rows: 26 + 38 * 4 + 8 * 5 = 218.
        int h = dh + rh * rowCount + gap * (rowCount + 1);
        // Keeps the menu 8 inside the viewport edges.
        int x0 = (int)Microsoft.Xna.Framework.MathHelper.Clamp(mapMenuPosition.X, ui.A(8), viewport.Width - w - ui.A(8));
        int y0 = (int)Microsoft.Xna.Framework.MathHelper.Clamp(mapMenuPosition.Y, ui.A(8), viewport.Height - h - ui.A(8));
        Rectangle panel = new Rectangle(x0, y0, w, h);

        // 메뉴 밖을 누르면 닫는다
        if (clickPending && elapsedTime > mapMenuOpenTime && !UiKit.Contains(panel, pointerPosition))
        {
            mapMenuItem = null;
            clickPending = false;
            return;
        }

        ui.DrawDefaultPanel(panel);
        ui.DrawTextCentered(st.Session.Tooltip, new Rectangle(x0, y0 + gap, w, dh), 13f, UiKit.TextLight);
        int bx = x0 + gap, btnW = w - gap * 2;
        int by = y0 + gap + dh;
        if (ui.TextButton(new Rectangle(bx, by, btnW, rh), Localize("줍기"), 15f))
        {
            RemoveEffect(ResolveInventoryItem(ref st));
            mapMenuItem = null;
        }
        by += rh + gap;
        if (canRotate)
        {
            if (ui.TextButton(new Rectangle(bx, by, btnW, rh), Localize("돌리기"), 15f))
            {
                ItemRenderer.RenderedItem item = ResolveInventoryItem(ref st);
                // mapMenuItem is set again so the menu stays open on the resolved item.
                mapMenuItem = item;
                ItemRenderer.ItemActions current = activeScene.GetItemActions(item); int v = current.Rotate();
                if (v >= 0 && v != item.PreferredVariant) { activeScene.SetVariant(item, v); ApplyEffectTint(item);
                }
            }
            by += rh + gap;
        }
        if (toggleIndex >= 0)
        {
            // For furniture the label is "켜기" while the variant is 0. Switches use the same mode
            // test as ToggleSwitchItem.
            bool wantOn = isSwitch ? mode != 28 : isFurniture ? ResolveInventoryItem(ref st).PreferredVariant == 0 : actions.On();
            if (ui.TextButton(new Rectangle(bx, by, btnW, rh), Localize(wantOn ? "켜기" : "끄기"), 15f))
            {
                ItemRenderer.RenderedItem item = ResolveInventoryItem(ref st);
                mapMenuItem = item;
                if (isSwitch) { ToggleSwitchItem(item);
                }
                else if (isFurniture) { SetItemState(item);
                }
                else { ItemRenderer.ItemActions current = activeScene.GetItemActions(item); int v = current.Toggle(); if (v >= 0 && v != item.PreferredVariant) { activeScene.SetVariant(item, v); ApplyEffectTint(item);
                } }
            }
            by += rh + gap;
        }
        if (ui.TextButton(new Rectangle(bx, by, btnW, rh), Localize("닫기"), 15f)) mapMenuItem = null;
    }
    #endregion
    #region 맵 정보

    private static Dictionary<string, string[][]> MapTileGrids() => mapTileGrids ??= new();
    private static bool HasMapData(string mapKey) { return MapRegions.ContainsKey(mapKey) || MapTileGrids().ContainsKey(mapKey); }

    private static string[][] BuildMapTiles(string mapKey)
    {
        // The MapTileGrids() table wins over MapRegions for the same key. A key in neither table gives null.
        if (MapTileGrids().TryGetValue(mapKey, out string[][] c0)) return c0;
        if (!MapRegions.TryGetValue(mapKey, out (string Folder, int Start, int End, int Cols) m)) return null;
        int count = m.End - m.Start + 1;
        // Rows round up. With Start 1, End 10 and Cols 4, count is 10 and rows is 3. The last row
        // holds Map_9, Map_10, null, null.
        int rows = (count + m.Cols - 1) / m.Cols;
        string[][] names = new string[rows][];
        for (int i = 0; i < rows; i++)
        {
            names[i] = new string[m.Cols];
            for (int j = 0; j < m.Cols; j++)
            {
                int k = i * m.Cols + j;
                names[i][j] = k < count ? $"{m.Folder}/Map_{m.Start + k}" : null;
            }
        }
        return names;
    }
    #endregion
    #region 좌판 목록

    private Vector2Pair CurrentMapState() { return GetPanelLayout("map"); }

    private void DrawStallList(Rectangle bounds, float viewWidth, float viewHeight)
    {
        ui.DrawDefaultPanel(bounds);
        int pad = ui.A(8), rowH = ui.A(46);

        Rectangle countBar = new Rectangle(bounds.X, bounds.Y + ui.A(6), bounds.Width, ui.A(22));
        ui.DrawTextCentered(LocalizeFormat("이 맵 좌판 {0}", new object[] { badges.Count }), countBar, 14f, UiKit.TextLight);

        int bsrh = ui.A(32);
        Rectangle searchBtn = new Rectangle(bounds.X + pad, bounds.Bottom - bsrh - ui.A(8), bounds.Width - pad * 2, bsrh);
        if (ui.TextButton(searchBtn, Localize("물품 검색"), 13f))
        {
            // The search button only opens the search, never closes it. The early return skips the
            // list for this frame.
            if (!isSearchOpen) ToggleSearch();
            if (IsMobilePlatform()) currentMode = InputState.UpperA;
            ResetInputFlags();
            return;
        }

        Rectangle listRect = new Rectangle(bounds.X + pad, countBar.Bottom + ui.A(4), bounds.Width - pad * 2, searchBtn.Y - countBar.Bottom - ui.A(10));
        if (badges.Count == 0)
        {
            ui.DrawTextCentered(IsOnline() ? Localize("펼쳐진 좌판이 없어요") : Localize("연결 중…"),
                new Rectangle(listRect.X, listRect.Y + ui.A(10), listRect.Width, ui.A(20)), 12f, new Color(180, 190, 204));
            return;
        }
        ui.ScrollArea(80, listRect, badges.Count * rowH, ref stallListScroll);
        Rectangle scissor = ui.BeginClip(listRect);

        int gy = listRect.Y - (int)stallListScroll;
        foreach (MapStall stall in badges)
        {
            Rectangle row = new Rectangle(listRect.X, gy, listRect.Width, rowH - ui.A(4));
            // Rows outside the list are skipped, but gy still advances so later rows keep their
            // positions.
            if (row.Bottom > listRect.Y && row.Y < listRect.Bottom)
            {
                // Hover also needs the pointer inside the list. This stops a row that is partly
                // scrolled out from reacting outside the visible area.
                bool hover = UiKit.Contains(row, pointerPosition) && UiKit.Contains(listRect, pointerPosition);
                ui.RoundRect(row, hover ? UiKit.Premul(60, 80, 104, 210) : UiKit.Premul(24, 28, 36, 190), ui.A(6));
                ui.DrawText(stall.Name, new Vector2(row.X + ui.A(8), row.Y + ui.A(5)), 12.5f, Color.White);
                ui.DrawText(LocalizeFormat("{0}개 · 최저 {1:#,0}", new object[] { stall.Count, stall.MinPrice }), new Vector2(row.X + ui.A(8), row.Y + ui.A(21)), 11f, new Color(150, 200, 230));
                if (stall.Preview.Length > 0)
                {
                    ui.DrawText(stall.Preview.Length <= 22 ? stall.Preview : UiKit.SafePrefix(stall.Preview, 22) + "…",
                        new Vector2(row.X + ui.A(8), row.Y + ui.A(31)), 10.5f, new Color(168, 178, 192));
                }
                if (ui.MouseReleased && !ui.IsDragging && hover && UiKit.Contains(row, clickPosition))
                {
                    // Adding 0.5 before scaling by 32 targets the middle of the stall's cell. For
                    // example, cx 10 and cy 4 give (336, 144), which maps to about (33.34, 24.29).
                    Vector2 target = TileToWorld((stall.X3 + 0.5f) * 32, (stall.Y2 + 0.5f) * 32);
                    viewOffset = target - new Vector2(viewWidth / 2, viewHeight / 2);
                    dai = false;
                    gameSession?.RequestStallView(stall.SellerId);
                    clickPending = false;
                }
            }
            gy += rowH;
        }
        ui.EndClip(scissor);
    }
    #endregion
    #region 맵 조회

    private void LoadStalls(JsonElement payload)
    {
        badges.Clear();
        // The list is cleared first, so a payload without a "stalls" array leaves it empty.
        if (!payload.TryGetProperty("stalls", out JsonElement list) || list.ValueKind != JsonValueKind.Array) return;
        foreach (JsonElement e in list.EnumerateArray())
        {
            JsonPropState st = default;
            st.Element = e;
            badges.Add(new MapStall(ReadJsonInt("seller", ref st), ReadJsonString("name", ref st), ReadJsonInt("cx", ref st),
                ReadJsonInt("cy", ref st), ReadJsonInt("count", ref st), ReadJsonLong("minPrice", ref st), ReadJsonString("preview", ref st)));
        }
    }

    /// <summary>
    /// "Map12.rmm" gives "12". Any name without both the prefix and the suffix gives "".
    /// </summary>
    private string GetMapKey() { return currentMapName.StartsWith("Map") && currentMapName.EndsWith(".rmm") ? currentMapName[3..^4] : ""; }

    private bool HasCurrentMapData() { return HasMapData(GetMapKey()); }

    private void EnterMap()
    {
        scriptPath = GetMapKey();
        mapViewOn = HasMapData(scriptPath);
        mapUnavailable = false;
        pathCells.Clear(); buildingEntries.Clear();
        extraAreaActive = false;
        regionInput.Clear();
        listScroll = 0;
        if (isRegionEdit) CloseStallBrowser();
        dai = true;
        dragThreshold = 0;
        dad = false;
        dac = false;
        focusTimer = 0;
        pendingFocus = null;
        nextRefreshTick = 0;
        flashes.Clear();
        dbe = 0;
        daw = gameClock.ElapsedMilliseconds;
        gameSession?.RequestStalls();
        gameSession?.RequestFriends();
        currentMode = InputState.UpperG;
    }

    #endregion
    #region 입력창·맵 조회

    private void LeaveMap()
    {
        if (isRegionEdit) CloseStallBrowser();
        extraAreaActive = false;
        dad = false;
        czx = false;
        blc = 0;
        boundsRect = Microsoft.Xna.Framework.Rectangle.Empty;
        mapPicture?.Dispose(); mapPicture = null; mapPicturePath = "";
    }

    private void ApplyMapPayload(JsonElement payload)
    {
        mapUnavailable = true;
        // An empty "map" keeps the current scriptPath. mapViewOn also needs local data for that map.
        string m = JsonReader.GetString(payload, "map"); if (m.Length > 0) { scriptPath = m; SetCurrentMap(m); }
        mapViewOn = JsonReader.GetInt(payload, "on", 0) != 0 && HasMapData(scriptPath);
        pathCells.Clear(); buildingEntries.Clear();
        // A missing array leaves the list empty, and a missing x or y reads as 0.
        if (payload.TryGetProperty("stops", out JsonElement st) && st.ValueKind == JsonValueKind.Array)
            foreach (JsonElement e in st.EnumerateArray()) pathCells.Add((JsonReader.GetInt(e, "x", 0), JsonReader.GetInt(e, "y", 0)));
        if (payload.TryGetProperty("bldgs", out JsonElement lg) && lg.ValueKind == JsonValueKind.Array)
            foreach (JsonElement e in lg.EnumerateArray()) buildingEntries.Add((JsonReader.GetString(e, "n"), JsonReader.GetInt(e, "x", 0), JsonReader.GetInt(e, "y", 0)));
    }

    private void OpenStallBrowser()
    {
        isRegionEdit = true;
        regionInput.Clear();
        ActiveSession?.Minimize();
        SendMessage(Placement.Default);
    }

    private void CloseStallBrowser()
    {
        isRegionEdit = false;
        ActiveSession?.Close();
    }

    private void AppendSearchChar(char ch) { regionInput.InsertChar(ch); }

    private void ApplyFavoriteList(JsonElement payload)
    {
        flashes.Clear();
        if (payload.TryGetProperty("list", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in arr.EnumerateArray())
                flashes.Add((JsonReader.GetString(e, "name"), JsonReader.GetInt(e, "cx", 0), JsonReader.GetInt(e, "cy", 0), JsonReader.GetInt(e, "fav", 0) != 0));
        }
        nextRefreshTick = 0;
    }

    /// <summary>
    /// For example, (64, 32) gives (6.35, 13.175).
    /// </summary>
    private static Vector2 TileToWorld(float x, float y) { return new Vector2(x / 64 * 6.35f, y / 32 * 3.175f + 10); }

    /// <summary>
    /// Equals TileToWorld(32 * x, 32 * y). For example, (10, 4) gives (31.75, 22.7).
    /// </summary>
    private static Vector2 TileCoordToScreen(int x, int y) { return new Vector2(x / 2f * 6.35f, y * 3.175f + 10); }

    /// <summary>
    /// Casts truncate toward zero. For example, (13, 7) gives (2 + 3, 2 + 9) = (5, 11).
    /// </summary>
    private static (int X, int Y) ScreenToTile(int x, int y) { return ((int)(x / 6.35) + 3, (int)(y / 3.175) + 9); }

    #endregion
}

/*
 * Draws the pause-menu settings panel and several modal screens (bus destinations, character info,
 * a placeholder screen), and holds the helpers they rely on: safe-area insets, per-panel zoom with
 * drag-to-resize and its persistence, text-editor focus lookup, purchase, charge and mail requests
 * with timeouts, and chat bubbles. Every Draw method is immediate-mode: it runs each frame, lays
 * out rectangles with ui.Sc scaling, and acts on the clicks that ui calls report that frame.
 * Settings edits set a local flag, then ApplyUiSettings and MarkSettingsDirty run, and
 * FlushSettings writes them once the pointer is up. Network requests store a nonzero id or
 * timestamp that CheckPendingOperations clears after 15 seconds or on disconnect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using App.Region;

namespace Canvas;

public partial class MainGame : Game
{
    /// <summary>
    /// Lays out a scrollable, clipped list of sliders and toggles inside panel, with two fixed
    /// buttons under it. Each control moves the running y down by its own height plus gap, so the
    /// order of controls here sets the on-screen order.
    /// </summary>
    private void DrawSettingsPanel(Rectangle panel, int left, int width)
    {
        int bottomH = ui.Sc(42f);
        // The two bottom buttons sit outside the scroll area, 12 scaled pixels above the panel's
        // bottom edge; boundsRect stops 10 pixels above them.
        int bottomY = panel.Bottom - bottomH - ui.Sc(12f);
        Rectangle boundsRect = new Rectangle(left, panel.Y + ui.Sc(54f), width, bottomY - ui.Sc(10f) - (panel.Y + ui.Sc(54f)));
        int rowH = ui.Sc(64f);
        int toggleH = ui.Sc(52f);
        int gap = ui.Sc(8f);
        // The number of toggle-height items drawn below. On desktop: 6 shared toggles, 5 trailing
        // items, the follow-OS toggle and the classic-UI toggle give 13, plus 1 for the
        // Windows-only toggle. On mobile: the 6 shared and 5 trailing items plus 5 mobile-only
        // items give 16. This count must change whenever a toggle is added or removed, or the
        // scroll range will be wrong.
        int rows = 12
            + (IsMobilePlatform() ? 4 : 1)
            + (OperatingSystem.IsWindows() ? 1 : 0);
        // Slider rows: the four fixed sliders, plus the display-scale slider, which appears only
        // on desktop when a fixed scale is set.
        int maxRows = 4 + ((!IsMobilePlatform() && displayScale > 0f) ? 1 : 0);
        // Total height is all items plus one gap between each pair. With Sc at 1, desktop Windows
        // and a fixed scale: 64*5 + 52*14 + 8*(4+14) = 1192.
        int contentH = rowH * maxRows + toggleH * rows + gap * (maxRows - 1 + rows);
        ui.ScrollArea(32100, boundsRect, contentH, ref scrollVelocity);
        Rectangle scroll = ui.BeginClip(boundsRect);
        // scrollVelocity is updated by ScrollArea through ref and is subtracted here as the scroll
        // offset for every row.
        int y = boundsRect.Y - (int)scrollVelocity;
        bool settingsChanged = false;
        if (!IsMobilePlatform())
        {
            // A displayScale of 0 or less means the window follows the OS scale; a positive value
            // is a fixed scale.
            bool followOs = displayScale <= 0f;
            if (ui.Toggle(new Rectangle(boundsRect.X, y, boundsRect.Width, toggleH), Localize("화면 배율: 윈도우 배율 따르기"), followOs, 16f))
            {
                // Turning follow-OS off snaps the system scale to quarter steps. Example: 1.3 * 4
                // = 5.2, which rounds to 5, giving 1.25. Turning it back on stores 0.
                displayScale = followOs
                    ? MathF.Round(systemDisplayScale * 4f) / 4f
                    : 0f;
                // Keeps the stored fixed scale inside the same 0.75–2.5 range the slider allows.
                if (displayScale > 0f) displayScale = Math.Clamp(displayScale, 0.75f, 2.5f);
                settingsChanged = true;
            }
            y += toggleH + gap;
            if (displayScale > 0f)
            {
                // The slider edits a copy, so displayScale itself only ever holds values snapped
                // to quarter steps, and the label shows the snapped value while dragging.
                float zoomPercent = displayScale;
                if (ui.Slider(32105, new Rectangle(boundsRect.X, y, boundsRect.Width, rowH), Localize("화면 배율"),
                    ref zoomPercent, 0.75f, 2.5f, FormatPercent(MathF.Round(zoomPercent * 4f) / 4f), 14f))
                {
                    displayScale = MathF.Round(zoomPercent * 4f) / 4f;
                    settingsChanged = true;
                }
                y += rowH + gap;
            }
        }
        settingsChanged |= ui.Slider(32101, new Rectangle(boundsRect.X, y, boundsRect.Width, rowH), Localize("UI 크기"), ref uiScale, 0.8f, 1.3f, FormatPercent(uiScale), 14f);
        y += rowH + gap;
        settingsChanged |= ui.Slider(32102, new Rectangle(boundsRect.X, y, boundsRect.Width, rowH), Localize("배경음 볼륨"), ref bgmVolume, 0f, 1f, FormatPercent(bgmVolume), 14f);
        y += rowH + gap;
        settingsChanged |= ui.Slider(32103, new Rectangle(boundsRect.X, y, boundsRect.Width, rowH), Localize("효과음 볼륨"), ref sfxVolume, 0f, 1f, FormatPercent(sfxVolume), 14f);
        y += rowH + gap;
        settingsChanged |= ui.Slider(32104, new Rectangle(boundsRect.X, y, boundsRect.Width, rowH), Localize("채팅로그 투명도"), ref chatLogOpacity, 0.35f, 1f, FormatPercent(chatLogOpacity), 14f);
        y += rowH + gap;
        // SyncVoicePlayback runs right after the flag flips, so playback follows the new value in
        // the same frame.
        if (ui.Toggle(new Rectangle(boundsRect.X, y, boundsRect.Width, toggleH), Localize("방송국 음악 듣기"), broadcastMusicEnabled, 16f)) { broadcastMusicEnabled = !broadcastMusicEnabled; SyncVoicePlayback(); settingsChanged = true; }
        y += toggleH + gap;
        if (ui.Toggle(new Rectangle(boundsRect.X, y, boundsRect.Width, toggleH), Localize("다른 사람 마법요리 소리 듣기"), otherMagicSfxEnabled, 16f)) { otherMagicSfxEnabled = !otherMagicSfxEnabled; settingsChanged = true; }
        y += toggleH + gap;
        if (ui.Toggle(new Rectangle(boundsRect.X, y, boundsRect.Width, toggleH), Localize("마이크 송출 끄기"), micTransmitOff, 16f)) { micTransmitOff = !micTransmitOff; settingsChanged = true; }
        y += toggleH + gap;
        if (ui.Toggle(new Rectangle(boundsRect.X, y, boundsRect.Width, toggleH), Localize("보이스톡 버튼 숨기기"), voiceButtonHidden, 16f))
        {
            voiceButtonHidden = !voiceButtonHidden;
            // When the button becomes hidden while MuteSource reports it is enabled,
            // UpdateVoiceChat runs at once instead of waiting.
            if (voiceButtonHidden && (MuteSource?.IsEnabled() ?? false)) UpdateVoiceChat();
            settingsChanged = true;
        }
        y += toggleH + gap;
        if (ui.Toggle(new Rectangle(boundsRect.X, y, boundsRect.Width, toggleH), Localize("사진 버튼 가리기"), photoButtonHidden, 16f)) { photoButtonHidden = !photoButtonHidden; settingsChanged = true; }
        y += toggleH + gap;
        if (ui.Toggle(new Rectangle(boundsRect.X, y, boundsRect.Width, toggleH), Localize("조작 버튼 왼쪽 배치"), mirrored, 16f)) { mirrored = !mirrored; settingsChanged = true; }
        if (IsMobilePlatform())
        {
            y += toggleH + gap;
            if (ui.Toggle(new Rectangle(boundsRect.X, y, boundsRect.Width, toggleH), Localize("상단 상태 표시"), showMobileStatusHud, 16f)) { showMobileStatusHud = !showMobileStatusHud; settingsChanged = true; }
            y += toggleH + gap;
            // The new keepScreenOn value is passed straight to the onFocusChanged callback, if one
            // is set.
            if (ui.Toggle(new Rectangle(boundsRect.X, y, boundsRect.Width, toggleH), Localize("화면 항상 켜짐"), keepScreenOn, 16f)) { keepScreenOn = !keepScreenOn; onFocusChanged?.Invoke(keepScreenOn); settingsChanged = true; }
            y += toggleH + gap;
            if (ui.Toggle(new Rectangle(boundsRect.X, y, boundsRect.Width, toggleH), Localize("진동 효과"), vibrationEnabled, 16f))
            {
                vibrationEnabled = !vibrationEnabled;
                // Dispatches only when vibration is being switched on, not when it is switched
                // off.
                if (vibrationEnabled) DispatchCommand(Severity.Trace);
                settingsChanged = true;
            }
            y += toggleH + gap;
            if (ui.Toggle(new Rectangle(boundsRect.X, y, boundsRect.Width, toggleH), Localize("가상 조이스틱"), StickEnabled, 16f)) { StickEnabled = !StickEnabled; settingsChanged = true; }
            y += toggleH + gap;
            if (ui.Button(new Rectangle(boundsRect.X, y, boundsRect.Width, toggleH - ui.Sc(8f)), Localize("UI 편집"), 15f)) BeginLayoutEdit();
        }
        else
        {
            y += toggleH + gap;
            if (ui.Toggle(new Rectangle(boundsRect.X, y, boundsRect.Width, toggleH), Localize("클래식 UI (조이톡2 배치)"), classicUi, 16f))
            {
                classicUi = !classicUi;
                // Leaves InputState.UpperB for UpperA when the classic-UI layout is toggled.
                if (currentMode == InputState.UpperB) currentMode = InputState.UpperA;
                settingsChanged = true;
            }
            if (OperatingSystem.IsWindows())
            {
                y += toggleH + gap;
                if (ui.Toggle(new Rectangle(boundsRect.X, y, boundsRect.Width, toggleH), Localize("제목 막대 숨기기"), titleBarHidden, 16f))
                {
                    titleBarHidden = !titleBarHidden;
                    settingsChanged = true;
                }
            }
        }
        y += toggleH + gap;
        if (ui.Toggle(new Rectangle(boundsRect.X, y, boundsRect.Width, toggleH), Localize("사진 액자 모드"), photoFrameMode, 16f)) { photoFrameMode = !photoFrameMode; settingsChanged = true; }
        y += toggleH + gap;
        if (ui.Toggle(new Rectangle(boundsRect.X, y, boundsRect.Width, toggleH), Localize("채팅 자동 번역"), autoTranslate, 16f)) { autoTranslate = !autoTranslate; gameSession?.SetAutoTranslate(autoTranslate); settingsChanged = true; }
        y += toggleH + gap;
        if (ui.Toggle(new Rectangle(boundsRect.X, y, boundsRect.Width, toggleH), Localize("화면 효과 (틴트·블룸·조명)"), screenFxEnabled, 16f)) { screenFxEnabled = !screenFxEnabled; settingsChanged = true; }
        y += toggleH + gap;
        if (ui.Toggle(new Rectangle(boundsRect.X, y, boundsRect.Width, toggleH), Localize("창 위치 기억"), rememberPanelPositions, 16f))
            SetPanelMode(!rememberPanelPositions);
        y += toggleH + gap;
        if (ui.Button(new Rectangle(boundsRect.X, y, boundsRect.Width, toggleH - ui.Sc(8f)), Localize("창 위치 초기화"), 15f))
            ResetPanels();
        ui.EndClip(scroll);
        // Drawn after EndClip, so the hint is not cut off by the clip rectangle.
        ui.DrawScrollHint(boundsRect, contentH, scrollVelocity, elapsedTime);

        // ApplyUiSettings runs on the frame of the change, so a slider drag takes effect live.
        if (settingsChanged)
        {
            ApplyUiSettings();
            MarkSettingsDirty(0.35f);
        }
        // Saving waits until the pointer is up, so a slider drag does not call FlushSettings on
        // every frame.
        if (settingsDirty && !pointerDown)
        {
            FlushSettings(true);
        }
        // Splits the width into two equal buttons with a 10-pixel gap; any odd pixel left by the
        // integer division stays on the right.
        int half = (width - ui.Sc(10f)) / 2;
        if (ui.Button(new Rectangle(left, bottomY, half, bottomH), Localize("뒤로"), 15f))
        {
            // Both exit buttons flush first, so changes made in the last frame before leaving are
            // saved.
            FlushSettings(true);
            isPaused2 = false;
        }
        if (ui.Button(new Rectangle(left + half + ui.Sc(10f), bottomY, half, bottomH), Localize("닫기"), 15f))
        {
            FlushSettings(true);
            currentMode = InputState.UpperA;
        }
    }

    /// <summary>
    /// Draws a draggable panel with a three-column card grid. Picking a card travels to that entry
    /// and closes the panel.
    /// </summary>
    private void DrawBusMap(Viewport vp)
    {
        int btnW = ui.Sc(122f), btnH = ui.Sc(108f);
        int cols = 3;
        int btnsW = cols * btnW + ui.Sc(36f);
        // The panel height is capped at 470 scaled pixels and shrinks to leave 30 pixels on small
        // viewports.
        int panelH = Math.Min(ui.Sc(470f), vp.Height - ui.Sc(30f));
        // The panel is centred in the viewport and then moved by the drag offset stored under
        // "bus"; the header rectangle below is the drag handle.
        Vector2 shift = GetPanelOffset("bus", btnsW, panelH, vp, 12);
        Vector2 origin = new Vector2((vp.Width - btnsW) / 2f, (vp.Height - panelH) / 2f) + shift;
        var rect = new Rectangle((int)origin.X, (int)origin.Y, btnsW, panelH);
        ui.DrawPanel(rect, null);
        var header = new Rectangle(rect.X, rect.Y, rect.Width, ui.Sc(40f));
        TryDragPanel("bus", 10, header);
        ui.DrawTextCentered(Localize("버스 — 어디로 갈까요?"), header, 18f, new Color(180, 220, 255));
        RefreshServerThumbnails();
        // The grid height leaves 62 pixels at the bottom, which fits the 44-pixel close button
        // plus its 12-pixel margin.
        var listRect = new Rectangle(rect.X + ui.Sc(12f), rect.Y + ui.Sc(48f), rect.Width - ui.Sc(24f), panelH - ui.Sc(48f) - ui.Sc(62f));
        int id = ui.CardGrid(20, listRect, emoteIcons, ref busScroll, cols, btnW, btnH);
        // CardGrid returns a negative value when nothing was picked this frame.
        if (id >= 0)
        {
            gameSession?.TravelTo(GetMapEntry(id).Item1);
            PlayEffectForCode(GetMapEntry(id).Item1);
            currentMode = InputState.UpperA;
        }
        int closeH = ui.Sc(44f);
        if (ui.Button(new Rectangle(rect.X + ui.Sc(12f), rect.Bottom - closeH - ui.Sc(12f), rect.Width - ui.Sc(24f), closeH), Localize("닫기"), 15f))
            currentMode = InputState.UpperA;
    }

    /// <summary>
    /// Shows the character summary, with family details and action buttons, as a fixed-width panel
    /// centred in the viewport. The awards panel and the purchase overlay each take the place of
    /// the whole panel while open.
    /// </summary>
    private void DrawCharacterInfo(Viewport vp)
    {
        RectIntState drawing = default;
        drawing.Owner = this;
        if (awardsOpen)
        {
            DrawAwardsPanel(vp);
            return;
        }
        if (hasOverlay)
        {
            DrawPurchaseDialog2(vp);
            return;
        }
        // X11 holds the panel width and Y11 the height of each label/value row. The panel height
        // reserves room for six such rows.
        drawing.X11 = ui.Sc(300f);
        drawing.Y11 = ui.Sc(40f);
        bool hasFamilyRoom = (currentFamily?.isActive ?? false) || (originFamily?.isActive ?? false);
        // Adds a 40-pixel strip for the family-room buttons only when either family has an active
        // room.
        int familyH = ui.Sc(94f) + (hasFamilyRoom ? ui.Sc(40f) : 0);
        // Scaled total: a 58 header, 6 rows of 40 = 240, the family block (94 or 134), 70 for
        // other spacing and 52 for more spacing, which is 514 or 554 pixels.
        int panelH = ui.Sc(58f) + drawing.Y11 * 6 + familyH + ui.Sc(70f) + ui.Sc(52f);
        drawing.Bounds = new Rectangle((vp.Width - drawing.X11) / 2, (vp.Height - panelH) / 2, drawing.X11, panelH);

        ui.DrawDefaultPanel(drawing.Bounds);
        ui.DrawTextCentered(nickname, new Rectangle(drawing.Bounds.X, drawing.Bounds.Y + ui.Sc(14f), drawing.X11, ui.Sc(30f)), 20f, UiRenderer.TextLight);

        drawing.Width = drawing.Bounds.X + ui.Sc(22f);
        drawing.Height = drawing.Bounds.X + ui.Sc(112f);
        // Index is the running y cursor. It starts below the 58-pixel header and moves down
        // through the label rows and the family lines.
        drawing.Index = drawing.Bounds.Y + ui.Sc(58f);
        // Uses the localized grade name with a step of at least 1 when a grade name exists;
        // otherwise it falls back to "Lv.{gradeLevel}".
        string level = gradeName.Length > 0
            ? LocalizeFormat("{0} {1}단계", new object[] { Localize(gradeName), Math.Max(1, gradeStep) })
            : $"Lv.{gradeLevel}";
        // While avoidOverlap is false, these stats show "-" instead of their values. The house
        // label is always shown.
        DrawLabelValueRow(Localize("시민등급"), avoidOverlap ? level : "-", Color.White, ref drawing);
        DrawLabelValueRow(Localize("경험치"), avoidOverlap ? $"{expCurrent:#,##0} / {expMax:#,##0}" : "-", new Color(140, 205, 130), ref drawing);
        DrawLabelValueRow(Localize("체력"), avoidOverlap ? $"{hpCurrent:#,##0} / {hpMax:#,##0}" : "-", new Color(239, 120, 116), ref drawing);
        DrawLabelValueRow(Localize("집주소"), GetHouseLabel(), new Color(200, 220, 240), ref drawing);
        DrawLabelValueRow(Localize("머니"), avoidOverlap ? $"{Balance:#,##0} BN" : "-", new Color(255, 210, 120), ref drawing);
        // The y is taken before the next row is drawn, so the charge button lines up with that row
        // at its right edge.
        int chargeRowY = drawing.Index;
        DrawLabelValueRow(Localize("다이아"), avoidOverlap ? $"{diamondBalance:#,##0}" : "-", new Color(150, 220, 255), ref drawing);
        var chargeButton = new Rectangle(drawing.Bounds.X + drawing.X11 - ui.Sc(72f), chargeRowY + ui.Sc(4f), ui.Sc(54f), drawing.Y11 - ui.Sc(12f));
        if (ui.Button(chargeButton, Localize("충전"), 11f)) BeginPurchaseFlow();
        drawing.Index = drawing.Index + ui.Sc(6f);
        ui.DrawText(Localize("가족"), new Vector2(drawing.Width, drawing.Index), 13f, UiRenderer.Cyan(255));
        drawing.Index = drawing.Index + ui.Sc(22f);
        // When the current family's Name is this player's nickname, Description is shown as the
        // partner; otherwise Name is shown.
        string spouse = currentFamily == null
            ? Localize("미혼")
            : (currentFamily.Name == nickname
                ? currentFamily.Description
                : currentFamily.Name);
        ui.DrawText(string.Concat(LocalizeFormat("배우자 : {0}", new object[] { spouse }), (currentFamily?.isActive ?? false) ? Localize(" (가족방)") : ""), new Vector2(drawing.Width + ui.Sc(4f), drawing.Index), 12f, Color.White);
        drawing.Index = drawing.Index + ui.Sc(20f);
        // Tags are listed comma-separated; an empty or missing list shows the localized
        // placeholder.
        string children = (currentFamily?.Tags.Count ?? 0) > 0 ? string.Join(", ", currentFamily!.Tags) : Localize("없음");
        ui.DrawText(LocalizeFormat("자녀 : {0}", new object[] { children }), new Vector2(drawing.Width + ui.Sc(4f), drawing.Index), 12f, new Color(190, 200, 214));
        drawing.Index = drawing.Index + ui.Sc(20f);
        string parent = originFamily == null
            ? Localize("없음")
            : string.Concat(originFamily.Name, " ♥ ", originFamily.Description);
        ui.DrawText(string.Concat(LocalizeFormat("부모 : {0}", new object[] { parent }), (originFamily?.isActive ?? false) ? Localize(" (가족방)") : ""), new Vector2(drawing.Width + ui.Sc(4f), drawing.Index), 12f, new Color(190, 200, 214));
        drawing.Index = drawing.Index + ui.Sc(20f);

        int actionX = drawing.Bounds.X + ui.Sc(20f), actionW = drawing.X11 - ui.Sc(40f);
        // If both rooms are active, each button takes half the width; if only one is, its
        // rectangle spans the full width. The else-if handles at most one click per frame.
        if (hasFamilyRoom)
        {
            bool currentFamilyActive = currentFamily?.isActive ?? false;
            bool originFamilyActive = originFamily?.isActive ?? false;
            int fwChat = (actionW - ui.Sc(8f)) / 2;
            Rectangle currentFamilyRect = originFamilyActive
                ? new Rectangle(actionX, drawing.Index + ui.Sc(2f), fwChat, ui.Sc(34f))
                : new Rectangle(actionX, drawing.Index + ui.Sc(2f), actionW, ui.Sc(34f));
            Rectangle originFamilyRect = currentFamilyActive
                ? new Rectangle(actionX + fwChat + ui.Sc(8f), drawing.Index + ui.Sc(2f), actionW - fwChat - ui.Sc(8f), ui.Sc(34f))
                : new Rectangle(actionX, drawing.Index + ui.Sc(2f), actionW, ui.Sc(34f));
            if (currentFamilyActive && ui.Button(currentFamilyRect, Localize("현가족방 가기"), 15f))
            {
                gameSession?.OpenFamilyRoom(false);
                currentMode = InputState.UpperA;
            }
            else if (originFamilyActive && ui.Button(originFamilyRect, Localize("원가족방 가기"), 15f))
            {
                gameSession?.OpenFamilyRoom(true);
                currentMode = InputState.UpperA;
            }
        }
        int actionBtnH = ui.Sc(44f);
        int actionW2 = (actionW - ui.Sc(8f)) / 2;
        // Two rows of bottom buttons, measured up from the panel bottom. Awards and shop share the
        // upper row at Bottom−110 to Bottom−66, and close fills the lower row at Bottom−58 to
        // Bottom−14.
        if (ui.Button(new Rectangle(actionX, drawing.Bounds.Bottom - actionBtnH * 2 - ui.Sc(22f), actionW2, actionBtnH), Localize("어워드"), 15f))
        {
            OpenAwards();
        }
        else if (ui.Button(new Rectangle(actionX + actionW2 + ui.Sc(8f), drawing.Bounds.Bottom - actionBtnH * 2 - ui.Sc(22f), actionW - actionW2 - ui.Sc(8f), actionBtnH), Localize("닉네임 꾸밈"), 15f))
        {
            // The mode is reset to UpperA before OpenShop runs.
            currentMode = InputState.UpperA;
            OpenShop();
        }
        if (ui.Button(new Rectangle(actionX, drawing.Bounds.Bottom - actionBtnH - ui.Sc(14f), actionW, actionBtnH), Localize("닫기"), 15f))
            currentMode = InputState.UpperA;
    }

    /// <summary>
    /// Draws a fixed-size centred placeholder with the given title and a close button that returns
    /// to InputState.UpperA.
    /// </summary>
    private void DrawComingSoon(Viewport vp, string title)
    {
        int panelW = ui.Sc(280f), panelH = ui.Sc(180f);
        var rect = new Rectangle((vp.Width - panelW) / 2, (vp.Height - panelH) / 2, panelW, panelH);
        ui.DrawDefaultPanel(rect);
        ui.DrawTextCentered(title, new Rectangle(rect.X, rect.Y + ui.Sc(26f), panelW, ui.Sc(30f)), 20f, UiRenderer.TextLight);
        ui.DrawTextCentered(Localize("준비 중입니다"), new Rectangle(rect.X, rect.Y + ui.Sc(74f), panelW, ui.Sc(26f)), 15f, new Color(185, 198, 214));
        int buttonH = ui.Sc(44f);
        int pad = rect.X + ui.Sc(20f);
        int innerW = panelW - ui.Sc(40f);
        if (ui.Button(new Rectangle(pad, rect.Bottom - buttonH - ui.Sc(16f), innerW, buttonH), Localize("닫기"), 15f)) currentMode = InputState.UpperA;
    }

    /// <summary>
    /// Returns Opacity on desktop and 0 on mobile.
    /// </summary>
    private static float GetClassicOffset() => !IsMobilePlatform() ? Opacity : 0f;

    /// <summary>
    /// These four inset getters share one pattern: a positive WindowBounds component wins;
    /// otherwise they return a fixed default that depends on platform and on titleBar.
    /// </summary>
    private float GetSafeBottom(bool titleBar)
    {
        if (WindowBounds.Left > 0f) return WindowBounds.Left;
        if (!IsMobilePlatform()) return Opacity;
        if (!titleBar) return 0f;
        return 44f;
    }

    private float GetSafeLeft(bool titleBar)
    {
        if (WindowBounds.Top > 0f) return WindowBounds.Top;
        if (!IsMobilePlatform()) return 0f;
        if (!titleBar) return 0f;
        return 24f;
    }

    private float GetSafeTop(bool titleBar)
    {
        if (WindowBounds.Right > 0f) return WindowBounds.Right;
        // On mobile without a title bar this returns 44; everywhere else the default is 0.
        if (!IsMobilePlatform() || titleBar) return 0f;
        return 44f;
    }

    private float GetSafeRight(bool titleBar)
    {
        if (WindowBounds.Bottom > 0f) return WindowBounds.Bottom;
        if (!IsMobilePlatform() || titleBar) return 0f;
        return 44f;
    }

    /// <summary>
    /// These four helpers return at least minimum, or the matching inset plus an 8-pixel margin if
    /// that is larger. Example: mobile with no title bar and no WindowBounds gives GetSafeTop 44,
    /// so MaxWithTopMargin(false, 16) returns 52.
    /// </summary>
    private float MaxWithBottomMargin(bool titleBar, float minimum) => Math.Max(minimum, GetSafeBottom(titleBar) + 8f);

    private float MaxWithLeftMargin(bool titleBar, float minimum) => Math.Max(minimum, GetSafeLeft(titleBar) + 8f);

    private float MaxWithTopMargin(bool titleBar, float minimum) => Math.Max(minimum, GetSafeTop(titleBar) + 8f);

    private float MaxWithRightMargin(bool titleBar, float minimum) => Math.Max(minimum, GetSafeRight(titleBar) + 8f);

    /// <summary>
    /// Panels without a stored zoom draw at 1.
    /// </summary>
    private float GetZoomFor(string sceneId) => panelScales.TryGetValue(sceneId, out float zoom) ? zoom : 1f;

    /// <summary>
    /// Only InputState.UpperE has zoomable sub-panels. The flags are checked in order, so the first
    /// true one picks the key, and "job" is used when none are set.
    /// </summary>
    private string? GetPanelKey(InputState mode)
    {
        if (mode != InputState.UpperE) return null;
        return craftingOpen ? "craft" : isRunning ? "recolor" : refineMode ? "refine" : isManagingStall ? "stallmanage" : "job";
    }

    /// <summary>
    /// Runs body with zoom and resize support when the mode maps to a panel key; otherwise it calls
    /// body directly. matcher.IsCurrent is passed along so RunZoomedPanel can tell when the panel
    /// has closed during body.
    /// </summary>
    private void OpenPanel(Viewport vp, InputState mode, Action body)
    {
        StateMatcher matcher = new StateMatcher();
        matcher.Owner = this;
        matcher.Layout = mode;
        matcher.Key = GetPanelKey(matcher.Layout);
        if (matcher.Key == null)
        {
            body();
            return;
        }
        RunZoomedPanel(vp, matcher.Key, body, matcher.IsCurrent);
    }

    /// <summary>
    /// Draws body at the panel's stored zoom, captures the rectangle it drew into, and handles
    /// drag-to-resize through the grip rectangle saved on the previous frame. helpText holds the id
    /// of the panel being resized, so only one panel resizes at a time.
    /// </summary>
    private void RunZoomedPanel(Viewport vp, string sceneId, Action body, Func<bool>? stillOpen = null)
    {
        bool resizing = helpText == sceneId;
        // The grip rectangle from the last frame is hit-tested, because this frame's panel has not
        // been drawn yet.
        if (!resizing && labelBounds.TryGetValue(sceneId, out Rectangle previousRect) && ui.PressedIn(previousRect))
        {
            helpText = sceneId;
            resizing = true;
            resizeBaseZoom = GetZoomFor(sceneId);
            // The scale centre is the panel's last full rectangle, or the grip's own centre if
            // there is none. The start distance is at least 1, so the division below can never be
            // by zero.
            resizeCenter = buttonBounds.TryGetValue(sceneId, out Rectangle panelRect) ? panelRect.Center.ToVector2() : previousRect.Center.ToVector2();
            resizeStartDistance = MathF.Max(1f, Vector2.Distance(ui.PointerPosition(), resizeCenter));
        }
        bool handling = false;
        if (resizing)
        {
            float currentDistance = Vector2.Distance(ui.PointerPosition(), resizeCenter);
            // The zoom follows the ratio of pointer distances from the centre. Example: base 1.0,
            // start distance 100, now 150 gives 1.5. It is clamped to 0.6–2 and rounded to two
            // decimals.
            panelScales[sceneId] = MathF.Round(Math.Clamp(resizeBaseZoom * currentDistance / resizeStartDistance, 0.6f, 2f), 2);
            if (!ui.IsPointerDown())
            {
                helpText = null;
                resizing = false;
                // On release the release event is consumed, so it does not also count as a click
                // on whatever lies under the pointer, and the new zoom is marked for saving.
                ui.ConsumeRelease();
                MarkSettingsDirty(0.35f);
            }
            else
            {
                // While dragging, input under the whole viewport is blocked so body's controls
                // ignore the pointer. It is restored after body runs.
                ui.BlockInputUnder(new Rectangle(0, 0, vp.Width, vp.Height));
                handling = true;
            }
        }

        int margin = ui.Sc(IsMobilePlatform() ? 18 : 11);
        int titleH = ui.Sc(2f);
        // The zoom multiplies the current UI scale only while body runs, and the previous scale is
        // put back right after.
        float previousZoom = ui.MultiplyScale(GetZoomFor(sceneId));
        ui.BeginPanelCapture(margin, titleH, resizing);
        body();
        Rectangle? rect = ui.EndPanelCapture();
        ui.SetScale(previousZoom);
        if (handling) ui.RestoreInput();
        // Drops the saved grip rectangle when nothing was captured or the panel closed, so a stale
        // grip cannot start a resize on a later frame.
        if (!rect.HasValue || (stillOpen != null && !stillOpen())) { labelBounds.Remove(sceneId); return; }

        // fit is how much the panel must shrink to fit the viewport with 16 pixels to spare.
        // Example: zoom 1.5 with fit 0.8 becomes floor(120)/100 = 1.2, and it never goes below
        // 0.6. The new value applies from the next frame.
        float fit = MathF.Min((float)(vp.Width - ui.Sc(16f)) / rect.Value.Width, (float)(vp.Height - ui.Sc(16f)) / rect.Value.Height);
        if (fit < 1f && GetZoomFor(sceneId) > 0.6f)
            panelScales[sceneId] = MathF.Max(0.6f, MathF.Floor(GetZoomFor(sceneId) * fit * 100f) / 100f);
        labelBounds[sceneId] = ui.GetResizeGripRect(rect.Value);
        buttonBounds[sceneId] = rect.Value;
    }

    /// <summary>
    /// Accepts a value only if it parses with invariant culture, lies in 0.6–2 and is not about 1.
    /// A zoom of about 1 is the default and is left unstored.
    /// </summary>
    private void LoadZoomSetting(string key, string value)
    {
        if (key.Length == 0 || !float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)) return;
        if (parsed >= 0.6f && parsed <= 2f && Math.Abs(parsed - 1f) > 0.001f) panelScales[key] = parsed;
    }

    /// <summary>
    /// Writes one "panelzoom.&lt;key&gt;=&lt;zoom&gt;" line per non-default zoom, with at most two
    /// decimals in invariant culture. It returns an empty string when nothing is stored.
    /// </summary>
    private string SerializeZoomSettings()
    {
        if (panelScales.Count == 0) return "";
        var sb = new StringBuilder();
        foreach (var (key, zoom) in panelScales)
            if (Math.Abs(zoom - 1f) > 0.001f)
                sb.Append("panelzoom.").Append(key).Append('=').Append(zoom.ToString("0.##", CultureInfo.InvariantCulture)).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Returns the text editor whose editing flag is checked first in this order, or null when no
    /// flag is set. The order decides which editor wins when several flags are true.
    /// </summary>
    private TextEditor? GetActiveScene()
    {
        if (isMemoEditing)
            return memoInput;
        if (bodyFocused)
            return bodyInput;
        if (isCameraLocked)
            return emailInput;
        if (IsConfirmed)
            return Offer;
        if (isBroadcastEditing)
            return broadcastInput;
        if (isBannedWordEditing)
            return bannedWordInput;
        if (hasDraft)
            return dateInput;
        if (isConfirmOpen)
            return confirmButton;
        if (isRegionEdit)
            return regionInput;
        if (isLinkEdit)
            return inputBuffer;
        if (isFreeEdit)
            return freeInput;
        if (isPanelOpen)
            return mainPanel;
        if (isHexEditing)
            return hexInput;
        if (isPanelOpen2)
            return titleInput;
        if (isDragging4)
            return subtitleInput;
        if (isCityEdit)
            return cityInput;
        return null;
    }

    /// <summary>
    /// True while any modal, input or editing state listed here is active.
    /// </summary>
    private bool HasBlockingState()
        => isPaused
           || isQuantityOpen
           || isInputFocused
           || isConfirmOpen
           || hasDraft
           || isCameraLocked
           || bodyFocused
           || IsConfirmed
           || isBroadcastEditing
           || isMemoEditing
           || isBannedWordEditing
           || isRegionEdit
           || isLinkEdit
           || isFreeEdit
           || isPanelOpen
           || isHexEditing
        ;

    /// <summary>
    /// Clipboard paste is handled only while one of those blocking states is active.
    /// </summary>
    private void ProcessBlockingState()
    {
        if (!HasBlockingState()) return;
        PasteClipboardText();
    }

    /// <summary>
    /// Each of these three checks treats 0 as "nothing in flight". CheckPendingOperations clears
    /// the fields back to 0 on timeout or disconnect.
    /// </summary>
    private bool IsSendingMail() => pendingMailRequest != 0L;

    private bool IsPurchasing() => pendingPurchaseRequest != 0L;

    private bool IsCharging() => chargeStartedAt != 0L;

    /// <summary>
    /// Formats a non-negative amount in Korean myriad units: hundred-millions, ten-thousands and a
    /// remainder, skipping zero parts. Example: 123456789 gives 1, 2345 and 6789, which prints as
    /// "1억 2,345만 6,789". An amount of 0 prints "0" because the last branch also runs when the
    /// builder is empty.
    /// </summary>
    internal static string FormatMoney(long amount)
    {
        long hundredMillions = amount / 100000000L;
        long tenThousands = amount % 100000000L / 10000L;
        long rest = amount % 10000L;
        var sb = new StringBuilder();
        if (hundredMillions > 0L)
            sb.Append($"{hundredMillions:N0}억");
        if (tenThousands > 0L)
            sb.Append(sb.Length > 0 ? " " : "").Append($"{tenThousands:N0}만");
        if (rest > 0L || sb.Length == 0)
            sb.Append(sb.Length > 0 ? " " : "").Append($"{rest:N0}");
        return sb.ToString();
    }

    /// <summary>
    /// Starts a purchase unless one is already in flight or the session is offline. The item, count
    /// and flags are packed into a BoardRunner first, so the confirmation dialogs can hand its Show
    /// or Hide callback the same values.
    /// </summary>
    private void TryPurchase(ItemDetail item, int count = 1, bool confirmed = false, bool skipNotice = false)
    {
        BoardRunner purchase = new BoardRunner();
        purchase.Owner = this;
        purchase.Section = item;
        purchase.Index = count;
        purchase.Animate = confirmed;
        if (IsPurchasing() || !IsOnline()) return;
        // A special notice, naming the item and its day count, is shown first for one exact
        // combination of page and item fields, unless skipNotice is set.
        if (!skipNotice && pageIndex == 0 && purchase.Section.weightGrams > 0 && purchase.Section.modelName == "r" && purchase.Section.stackSize == 142)
        {
            ShowMessage(LocalizeFormat("{0} · {1}일 이용권\n지금 이 캐릭터에 등록되고, 다른 캐릭터로 옮길 수 없어요.\n즉시 정제로 만든 물건은 귀속이라 교환·좌판·다른 캐릭터에게 주기가 안 돼요.\n구입할까요?",
                new object[] { purchase.Section.iconName, purchase.Section.weightGrams }), Localize("구입"), purchase.Show);
            return;
        }
        // Count is treated as at least 1. Example: price 400,000 with count 3 gives 1,200,000,
        // which reaches the 1,000,000 threshold and asks for confirmation unless confirmed is
        // true.
        long total = purchase.Section.buyPrice * Math.Max(1, purchase.Index);
        if (!purchase.Animate && total >= 1000000L)
        {
            // Only the Korean UI adds the myriad-unit form in brackets after the numeric price.
            string price = currentLanguage == "ko" ? $"{total:N0} BN ({FormatMoney(total)})" : $"{total:N0} BN";
            string label = purchase.Index > 1 ? $"{purchase.Section.iconName} x{purchase.Index}" : purchase.Section.iconName;
            ShowMessage(LocalizeFormat("{0}\n{1}\n이 금액으로 구입할까요?", new object[] { label, price }), Localize("구입"), purchase.Hide);
            return;
        }
        // The start time is recorded so CheckPendingOperations can time out the request after 15
        // seconds.
        purchaseStartedAt = Environment.TickCount64;
        // Page purchases go through the page endpoint; otherwise the preorder data is sent only
        // when the item's tooltip is non-empty.
        pendingPurchaseRequest = pageIndex != 0
            ? gameSession.PurchaseFromPage(pageIndex, purchase.Section.itemId)
            : gameSession.Purchase(purchase.Section.itemId, purchase.Section.tooltip.Length > 0 ? SerializePreorder() : "", purchase.Index);
    }

    private void RequestCharge()
    {
        // Skips when there is no Session, Session.MyLock is set, a charge is already in flight, or
        // the client is offline.
        if (Session == null || Session.MyLock || IsCharging() || !IsOnline()) return;
        chargeStartedAt = Environment.TickCount64;
        gameSession.RequestChargeInfo();
    }

    /// <summary>
    /// Allows one mail request at a time. onDone is stored until CompleteSend or a timeout reports
    /// the result, and the fresh request id is handed to send.
    /// </summary>
    private void SendMail(Action<long> send, Action<bool> onDone)
    {
        if (IsSendingMail() || !IsOnline())
        {
            // Rejected sends still call onDone(false), so the caller always gets a result.
            ShowNotification(Localize(IsSendingMail() ? "쪽지를 전송하고 있어요" : "연결을 확인한 뒤 다시 보내주세요"), null);
            onDone(false);
            return;
        }
        pendingMailRequest = gameSession.NextRequestId();
        mailSentAt = Environment.TickCount64;
        onSessionChanged = onDone;
        send(pendingMailRequest);
    }

    private void CompleteSend(bool success)
    {
        // The callback is detached and the pending id is cleared before the call, so the callback
        // can start a new send without that send being rejected or its callback overwritten.
        Action<bool>? callback = onSessionChanged;
        onSessionChanged = null;
        pendingMailRequest = 0L;
        callback?.Invoke(success);
    }

    /// <summary>
    /// Run regularly to expire stuck requests. A purchase or charge stuck longer than 15 seconds,
    /// or caught offline, clears both at once and schedules a resync. The resync runs once the
    /// client is back online.
    /// </summary>
    private void CheckPendingOperations()
    {
        long now = Environment.TickCount64;
        if ((IsPurchasing() && (!IsOnline() || now - purchaseStartedAt > 15000L)) ||
            (IsCharging() && (!IsOnline() || now - chargeStartedAt > 15000L)))
        {
            pendingPurchaseRequest = 0L;
            chargeStartedAt = 0L;
            resyncPending = true;
            ShowNotification(Localize("처리 결과를 확인하지 못했어요. 연결되면 보유 아이템과 잔액을 다시 확인할게요."), null);
        }
        if (resyncPending && IsOnline())
        {
            resyncPending = false;
            gameSession.RefreshInventory();
            // In the LowerF mode, the page or category in view is also requested again so its
            // listing refreshes.
            if (currentMode == InputState.LowerF)
            {
                if (pageIndex != 0)
                    gameSession.RequestPage(pageIndex);
                else if (lobbyFooter.Length > 0)
                    gameSession.RequestCategory(lobbyFooter);
            }
        }
        // A timed-out mail reports failure through CompleteSend, then asks for the mailbox again
        // once the client is online.
        if (IsSendingMail() && (!IsOnline() || Environment.TickCount64 - mailSentAt > 15000L))
        {
            CompleteSend(false);
            mailResyncPending = true;
            ShowNotification(Localize("전송 결과를 확인하지 못했어요. 쪽지함을 확인한 뒤 다시 보내주세요. 작성한 내용은 보관했어요."), null);
        }
        if (mailResyncPending && IsOnline())
        {
            mailResyncPending = false;
            gameSession.RequestMailbox();
        }
    }

    /// <summary>
    /// Empty text removes the character's bubble. Otherwise the text is appended to the bubble and
    /// its timer is reset to a length-based duration. The message also goes to the log when the
    /// speaker is on screen or not found in the scene.
    /// </summary>
    private void UpdateChatBubble(long characterId, string name, string text)
    {
        if (text.Length == 0)
        {
            itemCards.Remove(characterId);
            return;
        }
        if (!itemCards.TryGetValue(characterId, out BoundsInfo? bubble))
            itemCards[characterId] = bubble = new BoundsInfo();
        // The remaining time in minimum is passed in before it is reset; maximum and minimum then
        // both get the new duration, which DecayChatBubbles counts down.
        bubble.label = AppendChatBubble(bubble.label, bubble.minimum, text);
        bubble.maximum = ScaleForLength(text.Length);
        bubble.minimum = bubble.maximum;
        ItemRenderer.RenderedItem? character = FindCharacter(characterId);
        // Grid positions are converted to world pixels at 32 pixels per cell before the on-screen
        // test.
        if (character == null || IsOnScreen(new System.Numerics.Vector2(character.GridX * 32, character.GridY * 32)))
            messageLog.Add(name, text, NeutralTextColor, 0);
    }

    // A world point (pixels) counts as on screen when the camera puts it inside the viewport.
    private bool IsOnScreen(System.Numerics.Vector2 point)
    {
        Viewport viewport = ActiveViewport();
        Vector2 screen = Vector2.Transform(new Vector2(point.X, point.Y), GetCameraMatrix());
        return screen.X >= 0f && screen.Y >= 0f && screen.X < viewport.Width && screen.Y < viewport.Height;
    }

    /// <summary>
    /// Counts each bubble's remaining time down by elapsed, and removes bubbles that run out or
    /// whose character has left the scene. Expired keys are gathered first, because removing from a
    /// dictionary while enumerating it throws; the list is only created when something expires.
    /// </summary>
    private void DecayChatBubbles(float elapsed)
    {
        if (itemCards.Count == 0) return;
        List<long>? expired = null;
        foreach (KeyValuePair<long, BoundsInfo> entry in itemCards)
        {
            entry.Value.minimum -= elapsed;
            if (entry.Value.minimum <= 0f || FindCharacter(entry.Key) == null)
                (expired ??= new List<long>()).Add(entry.Key);
        }
        if (expired != null)
            foreach (long id in expired)
                itemCards.Remove(id);
    }

    /// <summary>
    /// A linear scan over the active scene's items that returns the first with a matching Id, or
    /// null.
    /// </summary>
    private ItemRenderer.RenderedItem? FindCharacter(long id)
    {
        foreach (ItemRenderer.RenderedItem character in activeScene.Items())
            if (character.Id == id)
                return character;
        return null;
    }
}

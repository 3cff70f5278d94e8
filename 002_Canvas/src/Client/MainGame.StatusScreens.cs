/*
 * Draws the client's status and modal screens: a color picker with a hex code box and optional
 * saturation and brightness sliders, an animated loading backdrop with progress, update and
 * suspension notices, a wait overlay, and connection toasts. The picker keeps hue, saturation and
 * brightness as its working color, and the color field, hex box and sliders each write into them.
 * OnProgress reports live changes, and the confirm and cancel buttons close the picker before
 * invoking OnItemProgress or OnDone. The top-level draw methods open and close their own
 * SpriteBatch passes. DrawToast, DrawSpinner, DrawGlow, DrawShadowedText and DrawProgressBar
 * expect a batch to already be open.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FontStashSharp;

namespace Client;

public partial class MainGame : Microsoft.Xna.Framework.Game
{
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);

    /// <summary>
    /// Puts the code box into edit mode, seeded with the current picked color as six uppercase hex
    /// digits, and clears isPendingClose.
    /// </summary>
    private void BeginHexEdit()
    {
        isHexEditing = true;
        isPendingClose = false;
        hexInput.SetText(GetPickedColor().ToString("X6"), true);
        AppendToChatLog(PanelKind.Opened);
    }

    /// <summary>
    /// The isHexEditing guard means ActivePanel is closed at most once per edit session, even if
    /// several color-field drags follow.
    /// </summary>
    private void EndHexEdit()
    {
        if (isHexEditing)
        {
            isHexEditing = false;
            ActivePanel?.Close();
        }
    }

    /// <summary>
    /// Only backspace, '#' and hex digits reach the input, and anything else is dropped. '#' is
    /// allowed because ApplyHexInput strips leading '#' characters before parsing.
    /// </summary>
    private void FilterHexChar(char character)
    {
        if (character == '\b' || character == '#' || Uri.IsHexDigit(character))
        {
            hexInput.HandleChar(character);
        }
    }

    private void ApplyHexInput()
    {
        // Whitespace is trimmed first and then leading '#', so " #ff8800 " and "FF8800" both
        // become the six-digit text.
        string text = hexInput.Text.Trim().TrimStart('#');
        // Partial input of fewer or more than six digits is ignored and leaves the current color
        // unchanged. This runs every frame while editing, so the lastHex comparison keeps one code
        // from being re-applied and re-reported each frame. lastHex is set to null after a
        // color-field drag, which lets the same code apply again.
        if (text.Length == 6 && uint.TryParse(text, NumberStyles.HexNumber, null, out var value) && !(lastHex == value))
        {
            lastHex = value;
            // Splits the packed RGB with shifts and byte truncation. For example, 0xFF8800 gives
            // red 255 (0xFF), green 136 (0x88) and blue 0.
            var (h, s, v) = UiRenderer.RgbToHsv((byte)(value >> 16), (byte)(value >> 8), (byte)value);
            hue = h;
            saturation = s;
            brightness = v;
            OnProgress?.Invoke(value);
        }
    }

    private Rectangle GetPickerBounds(Viewport viewport)
    {
        // Width is 340 scaled units but shrinks to leave 24 scaled units of total margin on narrow
        // screens. Height adds the slider block when brightness bars are shown.
        int width = Math.Min(viewport.Width - ui.Scale(24f), ui.Scale(340f));
        int height = Math.Min(viewport.Height - ui.Scale(24f), ui.Scale(400f) + GetBrightnessBarHeight());
        // The panel is centered by default. In selector mode, GetPanelPosition adds an offset so
        // the draggable panel keeps its moved position.
        Vector2 position = new Vector2((float)(viewport.Width - width) / 2f, (float)(viewport.Height - height) / 2f) + (showSelector ? GetPanelPosition("colorPicker", width, height, viewport, 12) : Vector2.Zero);
        Rectangle result = new Rectangle((int)position.X, (int)position.Y, width, height);
        // While editing, the active panel may report an overlay covering the bottom of the screen.
        // The picker is pushed up so the code row's bottom ends 8 scaled units above that overlay.
        // For example, with a viewport height of 800 and an overlay of 300, the limit is 800 − 300
        // − 8 = 492, and a body bottom of 560 moves Y up by 68.
        float overlayHeight = (isHexEditing ? (ActivePanel?.GetOverlayHeight() ?? 0f) : 0f);
        if (overlayHeight > 0f)
        {
            int bodyBottom = result.Y + GetBodyTop(height);
            int limit = (int)((float)viewport.Height - overlayHeight) - ui.Scale(8f);
            if (bodyBottom > limit)
            {
                result.Y -= bodyBottom - limit;
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the offset from the panel top to the bottom of the code row. It uses the same
    /// arithmetic as DrawColorPicker: a 46 title band, a color field of at least 80 high, a 12 gap
    /// and a 34 row. If that layout changes, this must change with it, or the overlay shift will be
    /// miscalculated.
    /// </summary>
    private int GetBodyTop(int height)
    {
        return ui.Scale(46f) + Math.Max(ui.Scale(80f), height - ui.Scale(46f) - ui.Scale(112f) - GetBrightnessBarHeight()) + ui.Scale(12f) + ui.Scale(34f);
    }

    private int GetBrightnessBarHeight()
    {
        if (showBrightnessBars)
        {
            // 100 scaled units covers the 8 gap below the code box, two 44-high sliders and the 4
            // gap between them (8 + 44 + 4 + 44 = 100).
            return ui.Scale(100f);
        }
        return 0;
    }

    /// <summary>
    /// This is immediate-mode UI, so each widget call both draws and handles input in the same
    /// frame. The order matters: the color field runs before the hex code is applied, and the
    /// swatch reads the color only after both.
    /// </summary>
    private void DrawColorPicker(Viewport viewport)
    {
        if (!inputLocked)
        {
            return;
        }
        // Selector mode leaves the background undimmed and lets the title strip drag the panel
        // instead.
        if (!showSelector)
        {
            ui.DrawDim(viewport, 150);
        }
        Rectangle bounds = GetPickerBounds(viewport);
        int width = bounds.Width;
        int height = bounds.Height;
        ui.DrawPanel(bounds);
        int padding = ui.Scale(16f);
        int left = bounds.X + padding;
        int innerWidth = width - padding * 2;
        if (showSelector)
        {
            TryDragPanel("colorPicker", 71, new Rectangle(bounds.X, bounds.Y, width, ui.Scale(40f)));
        }
        ui.DrawCenteredText(DataPath, new Rectangle(bounds.X, bounds.Y + ui.Scale(12f), width, ui.Scale(26f)), 17f, UiRenderer.TitleColor);
        int fieldTop = bounds.Y + ui.Scale(46f);
        int fieldHeight = height - ui.Scale(46f) - ui.Scale(112f) - GetBrightnessBarHeight();
        Rectangle colorField = new Rectangle(left, fieldTop, innerWidth, Math.Max(ui.Scale(80f), fieldHeight));
        // ColorField returns true when the user changed the color. Clearing lastHex lets a later
        // typed code apply even if it equals the last one typed. Ending the edit stops stale hex
        // text from overriding the dragged color.
        if (ui.ColorField(7100, colorField, ref hue, ref saturation, ref brightness))
        {
            lastHex = null;
            EndHexEdit();
            OnProgress?.Invoke(GetPickedColor());
        }
        // Applying every frame updates the swatch as soon as six valid digits are present, without
        // waiting for confirm.
        if (isHexEditing)
        {
            ApplyHexInput();
        }
        uint color = GetPickedColor();
        byte red = (byte)(color >> 16);
        byte green = (byte)(color >> 8);
        byte blue = (byte)color;
        int rowTop = colorField.Bottom + ui.Scale(12f);
        int rowHeight = ui.Scale(34f);
        Rectangle swatch = new Rectangle(left, rowTop, ui.Scale(48f), rowHeight);
        ui.FillRounded(swatch, new Color(red, green, blue), ui.Scale(6f));
        Rectangle codeBox = new Rectangle(swatch.Right + ui.Scale(10f), rowTop, left + innerWidth - swatch.Right - ui.Scale(10f), rowHeight);
        bool hovered = UiRenderer.Contains(codeBox, pointerPosition);
        // The border color reflects the box state: accent 110 while editing, accent 72 on hover,
        // otherwise a neutral border. The inner fill is inset by one scaled unit on each side,
        // which leaves a one-unit ring of that border color visible.
        ui.FillRounded(codeBox, isHexEditing ? UiRenderer.AccentShade(110) : (hovered ? UiRenderer.AccentShade(72) : UiRenderer.BorderShade(70)), ui.Scale(7f));
        ui.FillRounded(new Rectangle(codeBox.X + ui.Scale(1f), codeBox.Y + ui.Scale(1f), codeBox.Width - ui.Scale(2f), codeBox.Height - ui.Scale(2f)), new Color(12, 16, 26, 235), ui.Scale(6f));
        float textX = codeBox.X + ui.Scale(10f);
        float textY = codeBox.Y + ui.Scale(8f);
        if (isHexEditing)
        {
            DrawEditableText(hexInput, true, textX, textY, 15f, Localize("색 코드 (예: FF8800)"), new Color(140, 150, 164), codeBox);
        }
        else
        {
            ui.DrawText($"#{color:X6}", new Vector2(textX, textY), 15f, Color.White);
            ui.DrawText(Localize("코드 입력"), new Vector2(codeBox.Right - ui.Scale(70f), textY + ui.Scale(2f)), 11f, new Color(140, 150, 164));
        }
        // The pending click is consumed only over the code box. The first click starts editing,
        // and later clicks move the caret to the pointer.
        if (clickPending && hovered)
        {
            clickPending = false;
            if (!isHexEditing)
            {
                BeginHexEdit();
            }
            else
            {
                SetCaretAtPoint(hexInput, textX, pointerPosition.X, 15f);
            }
        }
        if (showBrightnessBars)
        {
            int sliderTop = codeBox.Bottom + ui.Scale(8f);
            int sliderHeight = ui.Scale(44f);
            // The levels are captured before the sliders can change them. OnProgress then fires
            // only when BoostWidth or BoostHeight differs from the previous level rounded to a
            // whole number.
            float previousSaturation = saturationLevel;
            float previousBrightness = brightnessLevel;
            // Both sliders range from 0 to 200.
            ui.Slider(7101, new Rectangle(left, sliderTop, innerWidth, sliderHeight), Localize("채도"), ref saturationLevel, 0f, 200f, $"{BoostWidth()}%", 13f);
            ui.Slider(7102, new Rectangle(left, sliderTop + sliderHeight + ui.Scale(4f), innerWidth, sliderHeight), Localize("명도 (100 넘으면 형광)"), ref brightnessLevel, 0f, 200f, $"{BoostHeight()}%", 13f);
            if (BoostWidth() != (int)MathF.Round(previousSaturation) || BoostHeight() != (int)MathF.Round(previousBrightness))
            {
                OnProgress?.Invoke(GetPickedColor());
            }
        }
        int buttonHeight = ui.Scale(40f);
        // The two buttons split the inner width around a 10 gap, with confirm on the right and
        // cancel on the left. For example, an inner width of 308 gives buttons 149 wide.
        int buttonWidth = (innerWidth - ui.Scale(10f)) / 2;
        int y = bounds.Bottom - buttonHeight - ui.Scale(12f);
        if (ui.Button(new Rectangle(left + buttonWidth + ui.Scale(10f), y, buttonWidth, buttonHeight), "확인", 15f))
        {
            if (isHexEditing)
            {
                ApplyHexInput();
            }
            // The callback and color are read before CloseColorPicker runs, so they survive any
            // reset that closing performs. The callback is invoked only after the picker is
            // closed.
            Action<uint> confirm = OnItemProgress;
            uint picked = GetPickedColor();
            CloseColorPicker();
            confirm?.Invoke(picked);
        }
        if (ui.Button(new Rectangle(left, y, buttonWidth, buttonHeight), "취소", 15f))
        {
            // The cancel delegate is captured before closing for the same reason as the confirm
            // delegate.
            Action cancel = OnDone;
            CloseColorPicker();
            cancel?.Invoke();
        }
    }

    /// <summary>
    /// Draws in three passes: the opaque backdrop stretched to the viewport, then two additive
    /// drifting glows, then alpha-blended status content. A suspension notice takes precedence over
    /// an update notice. Either one replaces the spinner and title and returns before the consent
    /// dialog is drawn.
    /// </summary>
    private void DrawBackground(Viewport viewport)
    {
        EnsureTextures();
        float scale = scaler.GetScale(viewport);
        Vector2 center = new Vector2(viewport.Width / 2f, viewport.Height / 2f);
        // The viewport diagonal sizes the glows so they can cover the whole screen wherever they
        // drift. At 1920×1080 it is about 2203.
        float diagonal = MathF.Sqrt(viewport.Width * viewport.Width + viewport.Height * viewport.Height);
        spriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.LinearClamp, null, null);
        spriteBatch.Draw(backdropTexture, new Rectangle(0, 0, viewport.Width, viewport.Height), Color.White);
        spriteBatch.End();
        spriteBatch.Begin(SpriteSortMode.Deferred, additiveBlend, SamplerState.LinearClamp, null, null);
        // The first glow's alpha oscillates between 0.1 and 0.3, and the second's between 0.07 and
        // 0.25. Each glow's position uses different sine and cosine rates per axis, so the two
        // never move in lockstep.
        float firstAlpha = 0.2f + 0.1f * MathF.Sin(elapsedSeconds * 0.7f);
        Vector2 firstGlow = center + new Vector2(MathF.Sin(elapsedSeconds * 0.33f) * (float)viewport.Width * 0.12f, MathF.Cos(elapsedSeconds * 0.27f) * (float)viewport.Height * 0.1f - (float)viewport.Height * 0.06f);
        DrawGlow(firstGlow, diagonal * 0.95f, new Color(70, 130, 220) * firstAlpha);
        float secondAlpha = 0.16f + 0.09f * MathF.Sin(elapsedSeconds * 0.9f + 1.7f);
        Vector2 secondGlow = center + new Vector2(MathF.Cos(elapsedSeconds * 0.23f) * (float)viewport.Width * 0.14f, MathF.Sin(elapsedSeconds * 0.31f) * (float)viewport.Height * 0.12f + (float)viewport.Height * 0.05f);
        DrawGlow(secondGlow, diagonal * 0.78f, new Color(40, 150, 150) * secondAlpha);
        spriteBatch.End();
        spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null);
        if (Listener != null && Listener.IsSuspended())
        {
            DrawSuspensionNotice(center, scale);
            spriteBatch.End();
            return;
        }
        if (Listener != null && Listener.IsUpdateRequired())
        {
            DrawUpdateNotice(center, scale);
            spriteBatch.End();
            return;
        }
        DrawSpinner(center + new Vector2(0f, -30f * scale), 20f * scale, 3.5f * scale, AccentColor);
        // The fallback font system is preferred for the title, and the primary one is used if it
        // is absent.
        FontSystem titleFonts = fallbackFontSystem ?? fontSystem;
        if (titleFonts != null)
        {
            DrawShadowedText(titleFonts.GetFont((float)(int)(34f * scale)), Localize("조이톡"), center + new Vector2(0f, 24f * scale), Color.White);
            (string, string, float)? progress = GetLoadingProgress();
            if (progress.HasValue && fontSystem != null)
            {
                // A non-negative third value means determinate progress: a label, a bar and an
                // optional detail line. A negative value shows only the label and detail, placed
                // slightly lower because there is no bar.
                if (progress.Value.Item3 >= 0f)
                {
                    DrawShadowedText(fontSystem.GetFont((float)(int)(16f * scale)), progress.Value.Item1, center + new Vector2(0f, 54f * scale), new Color(210, 220, 232));
                    DrawProgressBar(center + new Vector2(0f, 78f * scale), 220f * scale, 8f * scale, progress.Value.Item3);
                    if (!string.IsNullOrEmpty(progress.Value.Item2))
                    {
                        DrawShadowedText(fontSystem.GetFont((float)(int)(13f * scale)), progress.Value.Item2, center + new Vector2(0f, 100f * scale), new Color(160, 172, 188));
                    }
                }
                else
                {
                    DrawShadowedText(fontSystem.GetFont((float)(int)(16f * scale)), progress.Value.Item1, center + new Vector2(0f, 58f * scale), new Color(190, 200, 215));
                    if (!string.IsNullOrEmpty(progress.Value.Item2))
                    {
                        DrawShadowedText(fontSystem.GetFont((float)(int)(13f * scale)), progress.Value.Item2, center + new Vector2(0f, 82f * scale), new Color(160, 172, 188));
                    }
                }
            }
            else if (fontSystem != null)
            {
                string text = GetLoadingStatusText();
                DrawShadowedText(fontSystem.GetFont((float)(int)(16f * scale)), text, center + new Vector2(0f, 58f * scale), new Color(190, 200, 215));
            }
        }
        spriteBatch.End();
        // The consent dialog is drawn after the batch ends, on top of the loading screen.
        DrawConsentDialog2(viewport);
    }

    private void DrawWaitScreen(Viewport viewport)
    {
        float scale = scaler.GetScale(viewport);
        // Once pulseTimer reaches 5, the compact toast is replaced by a full dimmed overlay with a
        // spinner, the message and a hint.
        bool showOverlay = pulseTimer >= 5f;
        string text = GetWaitMessage();
        spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null);
        if (showOverlay)
        {
            spriteBatch.Draw(pixelTexture, new Rectangle(0, 0, viewport.Width, viewport.Height), UiRenderer.Rgba(0, 0, 0, 118));
            Vector2 center = new Vector2((float)viewport.Width / 2f, (float)viewport.Height / 2f);
            DrawSpinner(center + new Vector2(0f, -22f * scale), 18f * scale, 3.2f * scale, AccentColor);
            FontSystem titleFonts = fallbackFontSystem ?? fontSystem;
            if (titleFonts != null)
            {
                DrawShadowedText(titleFonts.GetFont((float)(int)(20f * scale)), text, center + new Vector2(0f, 24f * scale), Color.White);
            }
            if (fontSystem != null)
            {
                DrawShadowedText(fontSystem.GetFont((float)(int)(14f * scale)), GetWaitHint(), center + new Vector2(0f, 52f * scale), new Color(178, 194, 212));
            }
        }
        else
        {
            // The sine is mapped into 0..1, so the pulse ranges from 0.42 to 1.0, with a period of
            // about 1.21 seconds (2π / 5.2).
            float pulse = 0.42f + 0.58f * (float)((Math.Sin(elapsedSeconds * 5.2) + 1.0) * 0.5);
            DrawToast(viewport, text, WaitColor, pulse, 1f);
        }
        spriteBatch.End();
    }

    private void DrawConnectionStatus(Viewport viewport)
    {
        // The completed toast takes precedence over the connecting toast. As connectTimer falls
        // from 1.8 to 1.65 the toast fades in. It stays fully visible until 0.3 remains and then
        // fades out, and the smaller of the two factors wins.
        if (connectTimer > 0f)
        {
            float fadeIn = Math.Clamp((1.8f - connectTimer) / 0.15f, 0f, 1f);
            float fadeOut = Math.Clamp(connectTimer / 0.3f, 0f, 1f);
            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null);
            DrawToast(viewport, Localize("연결이 완료되었습니다"), ConnectedColor, 1f, MathF.Min(fadeIn, fadeOut));
            spriteBatch.End();
        }
        else if (isConnecting)
        {
            float pulse = 0.42f + 0.58f * (float)((Math.Sin(elapsedSeconds * 5.2) + 1.0) * 0.5);
            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null);
            DrawToast(viewport, Localize("연결이 지연되고 있습니다…"), ConnectingColor, pulse, 1f);
            spriteBatch.End();
        }
    }

    /// <summary>
    /// Requires an open batch. The panel is a pill up to 320 scaled units wide, placed below the
    /// safe-area top plus FallbackZoom and never higher than 10 scaled units from the top.
    /// </summary>
    private void DrawToast(Viewport viewport, string message, Color dotColor, float pulse, float alpha)
    {
        float scale = scaler.GetScale(viewport);
        float height = 36f * scale;
        float width = MathF.Min((float)viewport.Width - 28f * scale, 320f * scale);
        float left = ((float)viewport.Width - width) / 2f;
        float top = MathF.Max((float)Layout2.SafeTop + FallbackZoom() + 8f * scale, 10f * scale);
        float radius = height * 0.5f;
        // Layers three rounded panels: an offset translucent shadow, the border shape, and a dark
        // fill inset by one scaled unit. The inset leaves a thin border ring visible.
        DrawFramedPanel(left + 1.5f * scale, top + 2.5f * scale, width, height, radius, UiRenderer.Rgba(0, 0, 0, 52) * alpha);
        DrawFramedPanel(left, top, width, height, radius, UiRenderer.BorderShade(58) * alpha);
        DrawFramedPanel(left + scale, top + scale, width - 2f * scale, height - 2f * scale, MathF.Max(1f, radius - scale), UiRenderer.Rgba(8, 13, 26, 178) * alpha);
        float dotSize = 8f * scale;
        // The dot's opacity multiplies pulse by alpha, so it both pulses and fades with the toast.
        DrawFramedPanel(left + 16f * scale, top + (height - dotSize) / 2f, dotSize, dotSize, dotSize * 0.5f, dotColor * (pulse * alpha));
        if (fontSystem != null)
        {
            SpriteFontBase font = fontSystem.GetFont((float)(int)(14f * scale));
            Vector2 size = font.MeasureString(message);
            // The text is centered and shifted 6 scaled units right, making room for the status
            // dot on the left.
            Vector2 position = new Vector2(left + width / 2f + 6f * scale - size.X / 2f, top + height / 2f - size.Y / 2f);
            spriteBatch.DrawString(font, message, position + new Vector2(1f, 1f), new Color((byte)0, (byte)0, (byte)0, (byte)180) * alpha);
            spriteBatch.DrawString(font, message, position, new Color(232, 244, 250) * alpha);
        }
    }

    private void DrawUpdateNotice(Vector2 center, float scale)
    {
        FontSystem titleFonts = fallbackFontSystem ?? fontSystem;
        // With no fonts loaded, the badge and text are skipped entirely.
        if (titleFonts == null)
        {
            return;
        }
        float radius = 26f * scale;
        DrawFramedPanel(center.X - radius, center.Y - 62f * scale - radius, radius * 2f, radius * 2f, radius, new Color(232, 138, 96));
        DrawShadowedText(titleFonts.GetFont((float)(int)(30f * scale)), "!", new Vector2(center.X, center.Y - 62f * scale), Color.White);
        DrawShadowedText(titleFonts.GetFont((float)(int)(26f * scale)), Localize("업데이트가 필요합니다"), center + new Vector2(0f, -6f * scale), Color.White);
        if (fontSystem != null)
        {
            DrawShadowedText(fontSystem.GetFont((float)(int)(15f * scale)), Localize("최신 버전으로 업데이트한 뒤 다시 실행해 주세요."), center + new Vector2(0f, 30f * scale), new Color(205, 214, 226));
            // The required-version line appears only when the listener reports a positive required
            // version.
            string text = ((Listener != null && Listener.RequiredVersion() > 0.0) ? FormatText("필요 버전 v{0:0.0#} · 내 버전 v{1:0.0#}", Listener.RequiredVersion(), 1.0) : FormatText("내 버전 v{0:0.0#}", 1.0));
            DrawShadowedText(fontSystem.GetFont((float)(int)(13f * scale)), text, center + new Vector2(0f, 56f * scale), new Color(150, 162, 178));
        }
        if (fontSystem != null)
        {
            DrawShadowedText(fontSystem.GetFont((float)(int)(13f * scale)), IsMobilePlatform() ? Localize("스토어에서 업데이트할 수 있어요.") : "", center + new Vector2(0f, 78f * scale), new Color(150, 162, 178));
        }
    }

    private void DrawSuspensionNotice(Vector2 center, float scale)
    {
        FontSystem titleFonts = fallbackFontSystem ?? fontSystem;
        if (titleFonts == null)
        {
            return;
        }
        float radius = 26f * scale;
        DrawFramedPanel(center.X - radius, center.Y - 62f * scale - radius, radius * 2f, radius * 2f, radius, new Color(214, 74, 74));
        DrawShadowedText(titleFonts.GetFont((float)(int)(30f * scale)), "!", new Vector2(center.X, center.Y - 62f * scale), Color.White);
        DrawShadowedText(titleFonts.GetFont((float)(int)(26f * scale)), Localize("접속이 정지되었습니다"), center + new Vector2(0f, -6f * scale), Color.White);
        if (fontSystem != null)
        {
            string until = Listener?.SuspendedUntil() ?? "";
            // An empty or missing end time selects the permanent-suspension message instead of the
            // dated one.
            string period = (string.IsNullOrEmpty(until) ? Localize("영구 정지되었습니다.") : FormatText("{0} 까지 접속이 제한됩니다.", until));
            DrawShadowedText(fontSystem.GetFont((float)(int)(15f * scale)), period, center + new Vector2(0f, 30f * scale), new Color(205, 214, 226));
            string reasonLine;
            string reason = Listener?.SuspensionReason();
            // A non-empty reason is localized and prefixed. Otherwise a default reason line is
            // shown.
            reasonLine = ((reason != null && reason.Length > 0) ? FormatText("사유: {0}", Localize(reason)) : Localize("부적절한 언행이 감지되어 정지되었습니다."));
            DrawShadowedText(fontSystem.GetFont((float)(int)(13f * scale)), reasonLine, center + new Vector2(0f, 56f * scale), new Color(150, 162, 178));
            DrawShadowedText(fontSystem.GetFont((float)(int)(13f * scale)), Localize("부당하다고 생각되면 운영팀에 문의해 주세요."), center + new Vector2(0f, 78f * scale), new Color(150, 162, 178));
            // A negative value, or a missing listener, hides the retry countdown.
            double secondsLeft = Listener?.SecondsUntilRetry() ?? (-1.0);
            if (secondsLeft >= 0.0)
            {
                // Formats seconds as hours and minutes from 3600 up, minutes and seconds from 60
                // up, otherwise seconds alone. For example, 3725 gives 1 hour 2 minutes, and 125
                // gives 2 minutes 5 seconds.
                string remaining = ((secondsLeft >= 3600.0) ? FormatText("{0}시간 {1}분", (int)(secondsLeft / 3600.0), (int)(secondsLeft % 3600.0 / 60.0)) : ((secondsLeft >= 60.0) ? FormatText("{0}분 {1}초", (int)(secondsLeft / 60.0), (int)(secondsLeft % 60.0)) : FormatText("{0}초", (int)secondsLeft)));
                DrawShadowedText(fontSystem.GetFont((float)(int)(13f * scale)), FormatText("{0} 후 자동으로 다시 접속합니다.", remaining), center + new Vector2(0f, 100f * scale), new Color(150, 162, 178));
            }
        }
    }

    /// <summary>
    /// Places 12 dots evenly on a circle. Each dot's phase is its fraction of the circle minus 0.9
    /// × elapsed seconds, wrapped into [0, 1). The dot whose phase is near 0 is brightest (alpha up
    /// to 1.0) and the others fade toward 0.15, so the bright spot advances 0.9 turns per second
    /// toward higher indices.
    /// </summary>
    private void DrawSpinner(Vector2 center, float radius, float dotRadius, Color color)
    {
        for (int i = 0; i < 12; i++)
        {
            float angle = MathF.PI * 2f * (float)i / 12f;
            Vector2 position = center + new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * radius;
            float phase = (float)((double)i / 12.0 - (double)elapsedSeconds * 0.9);
            phase -= (float)Math.Floor(phase);
            float alpha = 0.15f + 0.85f * (1f - phase);
            // The halo texture is scaled so its width equals the dot diameter. Without it, plain
            // square pixels are drawn instead.
            if (haloTexture != null)
            {
                Vector2 origin = new Vector2(haloTexture.Width / 2f, haloTexture.Height / 2f);
                spriteBatch.Draw(haloTexture, position, null, color * alpha, 0f, origin, dotRadius * 2f / (float)haloTexture.Width, SpriteEffects.None, 0f);
                continue;
            }
            int size = (int)(dotRadius * 2f);
            spriteBatch.Draw(pixelTexture, new Rectangle((int)(position.X - dotRadius), (int)(position.Y - dotRadius), size, size), color * alpha);
        }
    }

    /// <summary>
    /// Does nothing without the glow texture. Otherwise the texture is scaled so its width matches
    /// size and is centered on the point.
    /// </summary>
    private void DrawGlow(Vector2 center, float size, Color color)
    {
        if (glowTexture3 != null)
        {
            float scale = size / (float)glowTexture3.Width;
            Vector2 origin = new Vector2(glowTexture3.Width / 2f, glowTexture3.Height / 2f);
            spriteBatch.Draw(glowTexture3, center, null, color, 0f, origin, scale, SpriteEffects.None, 0f);
        }
    }

    /// <summary>
    /// Centers the text on the point and draws a black shadow (alpha 180) one pixel down-right
    /// before the colored text.
    /// </summary>
    private void DrawShadowedText(SpriteFontBase font, string text, Vector2 center, Color color)
    {
        Vector2 size = font.MeasureString(text);
        Vector2 position = new Vector2(center.X - size.X / 2f, center.Y - size.Y / 2f);
        spriteBatch.DrawString(font, text, position + new Vector2(1f, 1f), new Color((byte)0, (byte)0, (byte)0, (byte)180));
        spriteBatch.DrawString(font, text, position, color);
    }

    /// <summary>
    /// The fill is drawn as a full-width rounded bar clipped by a scissor to the filled width. This
    /// keeps the left end rounded and cuts the right edge cleanly.
    /// </summary>
    private void DrawProgressBar(Vector2 center, float width, float height, float progress)
    {
        progress = MathHelper.Clamp(progress, 0f, 1f);
        float left = center.X - width / 2f;
        float top = center.Y - height / 2f;
        float radius = height / 2f;
        Color trackColor = new Color((byte)40, (byte)50, (byte)66, (byte)235);
        Color fillColor = new Color(72, 152, 248);
        DrawRoundedRect(left, top, width, height, radius, trackColor);
        float fillWidth = width * progress;
        // Very small fills are skipped. For example, with height 8 the radius is 4, so the fill
        // needs more than 2 pixels to be drawn.
        if (fillWidth > radius * 0.5f)
        {
            // The caller's batch is ended so a scissor-enabled batch can start. The previous
            // scissor rectangle is saved and restored afterwards, and the clip is intersected with
            // the viewport so it stays within the screen.
            Rectangle previousScissor = base.GraphicsDevice.ScissorRectangle;
            spriteBatch.End();
            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, scissorState);
            base.GraphicsDevice.ScissorRectangle = Rectangle.Intersect(new Rectangle((int)left, (int)top, (int)MathF.Ceiling(fillWidth), (int)MathF.Ceiling(height)), new Rectangle(0, 0, base.GraphicsDevice.Viewport.Width, base.GraphicsDevice.Viewport.Height));
            DrawRoundedRect(left, top, width, height, radius, fillColor);
            if (glowTexture3 != null)
            {
                // sweep cycles from 0 to 1 about every 1.67 seconds. The shine travels from one
                // shine-width before the bar to one shine-width past the fill end. For example,
                // with width 220 and progress 0.5, the fill is 110 wide and the shine is max(32,
                // 30.8) = 32 wide at height 8.
                float sweep = elapsedSeconds * 0.6f % 1f;
                float shineWidth = MathF.Max(height * 4f, fillWidth * 0.28f);
                float shineX = left - shineWidth + sweep * (fillWidth + shineWidth * 2f);
                Vector2 origin = new Vector2(glowTexture3.Width / 2f, glowTexture3.Height / 2f);
                Vector2 scale = new Vector2(shineWidth / (float)glowTexture3.Width, height * 1.6f / (float)glowTexture3.Height);
                spriteBatch.End();
                spriteBatch.Begin(SpriteSortMode.Deferred, additiveBlend, SamplerState.LinearClamp, null, scissorState);
                spriteBatch.Draw(glowTexture3, new Vector2(shineX, top + height / 2f), null, new Color((byte)90, (byte)150, (byte)220, (byte)26), 0f, origin, scale, SpriteEffects.None, 0f);
            }
            spriteBatch.End();
            base.GraphicsDevice.ScissorRectangle = previousScissor;
            // A default-state batch is reopened so the caller's later End call still has a
            // matching Begin.
            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null);
        }
    }
}

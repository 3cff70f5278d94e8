/*
 * Draws the status screens and overlays: a color-picker dialog, the splash screen with loading,
 * ban and update notices, a "checking" status screen, and connection toasts. Each Draw method is
 * called with a viewport and sizes its layout from either ui.A values or uiScaler's layout scale.
 * The splash and status screens open and close their own spriteBatch passes. DrawToast, the
 * notices, DrawSpinner, DrawCenteredText and DrawProgressBar instead draw into a batch the caller
 * has already begun. DrawProgressBar ends that batch and reopens it with default settings.
 */
using System;
using App.Region;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Canvas
{
    public partial class MainGame : Game
    {
        /// <summary>
        /// Centers the dialog and adds the dragged panel offset while in color-picker mode. While
        /// the hex field is being edited, a nonzero value from ActiveSession.GetZoom() is treated
        /// as a bottom inset, and the dialog is pushed up until the bottom of its hex-code row sits
        /// ui.A(8) above that inset.
        /// </summary>
        private Rectangle GetDialogBounds(Viewport viewport)
        {
            // The width is capped at ui.A(340) and also leaves ui.A(24) of viewport width free.
            // The height adds the extended-controls height when those controls are shown.
            int width = Math.Min(viewport.Width - ui.A(24f), ui.A(340f));
            int height = Math.Min(viewport.Height - ui.A(24f), ui.A(400f) + GetExtraControlsHeight());
            Vector2 position = new Vector2((float)(viewport.Width - width) / 2f, (float)(viewport.Height - height) / 2f) + (isColorPickerMode ? GetPanelOffset("colorPicker", width, height, viewport, 12) : Vector2.Zero);
            Rectangle rectangle = new Rectangle((int)position.X, (int)position.Y, width, height);
            float inset = ((!isHexEditing) ? 0f : ((float)(ActiveSession?.GetZoom() ?? 0)));
            if (inset > 0f)
            {
                // CalculateDialogHeight ends at the bottom of the hex row, not at the bottom of
                // the dialog, so the buttons below it may still fall behind the inset.
                int contentBottom = rectangle.Y + CalculateDialogHeight(height);
                int limit = (int)((float)viewport.Height - inset) - ui.A(8f);
                if (contentBottom > limit)
                {
                    // Only moves the dialog up. For example, if the content bottom is 700 and the
                    // limit is 640, Y drops by 60.
                    rectangle.Y -= contentBottom - limit;
                }
            }
            return rectangle;
        }

        /// <summary>
        /// Mirrors the vertical layout in DrawColorDialog: title band, picker area (at least
        /// ui.A(80)), gap, then the hex row. The two must be changed together or the inset shift
        /// will miss.
        /// </summary>
        private int CalculateDialogHeight(int height)
        {
            return ui.A(46f) + Math.Max(ui.A(80f), height - ui.A(46f) - ui.A(112f) - GetExtraControlsHeight()) + ui.A(12f) + ui.A(34f);
        }

        /// <summary>
        /// The two sliders in DrawColorDialog take 44+4+44 plus an 8 gap, which gives the 100
        /// reserved here.
        /// </summary>
        private int GetExtraControlsHeight()
        {
            if (!showExtendedControls)
            {
                return 0;
            }
            return ui.A(100f);
        }

        /// <summary>
        /// Draws nothing unless isLocked is set. The screen is dimmed only when the dialog is not
        /// in color-picker mode, so in that mode the scene behind it stays visible.
        /// </summary>
        private void DrawColorDialog(Viewport viewport)
        {
            if (!isLocked)
            {
                return;
            }
            if (!isColorPickerMode)
            {
                ui.DimScreen(viewport, 150);
            }
            Rectangle rectangle = GetDialogBounds(viewport);
            int width = rectangle.Width;
            int height = rectangle.Height;
            ui.DrawPanel(rectangle, null);
            int padding = ui.A(16f);
            int left = rectangle.X + padding;
            int innerWidth = width - padding * 2;
            if (isColorPickerMode)
            {
                // In color-picker mode, the top ui.A(40) strip of the dialog acts as the drag
                // handle for the "colorPicker" panel.
                TryDragPanel("colorPicker", 71, new Rectangle(rectangle.X, rectangle.Y, width, ui.A(40f)));
            }
            ui.DrawTextCentered(dialogTitle, new Rectangle(rectangle.X, rectangle.Y + ui.A(12f), width, ui.A(26f)), 17f, UiRenderer.TextLight);
            int pickerTop = rectangle.Y + ui.A(46f);
            // This matches the picker term in CalculateDialogHeight, so GetDialogBounds and the
            // drawn layout agree.
            int pickerHeight = height - ui.A(46f) - ui.A(112f) - GetExtraControlsHeight();
            Rectangle pickerRect = new Rectangle(left, pickerTop, innerWidth, Math.Max(ui.A(80f), pickerHeight));
            // A picker change clears selectedColor, ends any color-pick edit and reports the new
            // value through onColorChanged in the same frame.
            if (ui.ColorPicker(7100, pickerRect, ref hue, ref saturation2, ref brightness))
            {
                selectedColor = null;
                EndColorPickEdit();
                onColorChanged?.Invoke(GetPickedColorValue());
            }
            if (isHexEditing)
            {
                // Applied before the color value is read below, so the swatch and the buttons use
                // the text typed so far.
                ApplyHexInput();
            }
            uint colorValue = GetPickedColorValue();
            // The value is unpacked as 0xRRGGBB. For example, 0xFF8800 gives red 255, green 136
            // and blue 0, and any bits above 23 are ignored.
            byte red = (byte)(colorValue >> 16);
            byte green = (byte)(colorValue >> 8);
            byte blue = (byte)colorValue;
            int rowTop = pickerRect.Bottom + ui.A(12f);
            int rowHeight = ui.A(34f);
            Rectangle swatchRect = new Rectangle(left, rowTop, ui.A(48f), rowHeight);
            ui.RoundRect(swatchRect, new Color((int)red, (int)green, (int)blue), ui.A(6f));
            Rectangle hexRect = new Rectangle(swatchRect.Right + ui.A(10f), rowTop, left + innerWidth - swatchRect.Right - ui.A(10f), rowHeight);
            bool hovered = UiRenderer.Contains(hexRect, pointerPosition);
            // The border is cyan while editing, a lighter cyan while hovered, and steel otherwise.
            // The inner rect, inset by ui.A(1), leaves that color showing only as a one-unit
            // outline.
            ui.RoundRect(hexRect, isHexEditing ? UiRenderer.Cyan(110) : ((!hovered) ? UiRenderer.Steel(70) : UiRenderer.Cyan(72)), ui.A(7f));
            ui.RoundRect(new Rectangle(hexRect.X + ui.A(1f), hexRect.Y + ui.A(1f), hexRect.Width - ui.A(2f), hexRect.Height - ui.A(2f)), new Color(12, 16, 26, 235), ui.A(6f));
            float textX = hexRect.X + ui.A(10f);
            float textY = hexRect.Y + ui.A(8f);
            if (isHexEditing)
            {
                DrawTextField(hexInput, true, textX, textY, 15f, Localize("색 코드 (예: FF8800)"), new Color(140, 150, 164), hexRect);
            }
            else
            {
                ui.DrawText($"#{colorValue:X6}", new Vector2(textX, textY), 15f, Color.White);
                ui.DrawText(Localize("코드 입력"), new Vector2(hexRect.Right - ui.A(70f), textY + ui.A(2f)), 11f, new Color(140, 150, 164));
            }
            // clickPending is cleared here so the same click is not taken again by later checks of
            // it. A click on the field outside edit mode calls ConfirmColorPick; in edit mode it
            // moves the caret to the pointer.
            if (clickPending && hovered)
            {
                clickPending = false;
                if (!isHexEditing)
                {
                    ConfirmColorPick();
                }
                else
                {
                    SetCaretFromPoint(hexInput, textX, pointerPosition.X, 15f);
                }
            }
            if (showExtendedControls)
            {
                int sliderTop = hexRect.Bottom + ui.A(8f);
                int sliderHeight = ui.A(44f);
                // The levels are remembered before the sliders run, so onColorChanged fires only
                // when the rounded percentage shown (BoostX or BoostY) actually changes, not on
                // every sub-percent drag.
                float previousSaturation = saturationLevel;
                float previousBrightness = brightnessLevel;
                // Both sliders range 0 to 200.
                ui.Slider(7101, new Rectangle(left, sliderTop, innerWidth, sliderHeight), Localize("채도"), ref saturationLevel, 0f, 200f, $"{BoostX}%", 13f);
                ui.Slider(7102, new Rectangle(left, sliderTop + sliderHeight + ui.A(4f), innerWidth, sliderHeight), Localize("명도 (100 넘으면 형광)"), ref brightnessLevel, 0f, 200f, $"{BoostY}%", 13f);
                if (BoostX != (int)MathF.Round(previousSaturation) || BoostY != (int)MathF.Round(previousBrightness))
                {
                    onColorChanged?.Invoke(GetPickedColorValue());
                }
            }
            int buttonHeight = ui.A(40f);
            // Two equal buttons with a ui.A(10) gap between them: confirm on the right, cancel on
            // the left, both ui.A(12) above the dialog bottom.
            int buttonWidth = (innerWidth - ui.A(10f)) / 2;
            int y = rectangle.Bottom - buttonHeight - ui.A(12f);
            if (ui.TextButton(new Rectangle(left + buttonWidth + ui.A(10f), y, buttonWidth, buttonHeight), "확인", 15f))
            {
                if (isHexEditing)
                {
                    ApplyHexInput();
                }
                // The callback and the color are both read before CloseColorPicker runs and
                // invoked after it, so the dialog is already closed when the callback executes.
                Action<uint> action = onConfirm;
                uint arg = GetPickedColorValue();
                CloseColorPicker();
                action?.Invoke(arg);
            }
            if (ui.TextButton(new Rectangle(left, y, buttonWidth, buttonHeight), "취소", 15f))
            {
                // Same order as confirm: the callback is captured, the dialog closes, then the
                // callback runs.
                Action obj = onCancel;
                CloseColorPicker();
                obj?.Invoke();
            }
        }

        /// <summary>
        /// Three sprite passes run in sequence: the full-screen background, two drifting glows
        /// drawn with overlayBlend, then the foreground in a default batch. The ban notice takes
        /// priority over the update notice, and either one replaces the spinner and loading text
        /// and skips DrawResourcePrompt.
        /// </summary>
        private void DrawSplashScreen(Viewport viewport)
        {
            BuildTextures();
            float scale = uiScaler.GetLayoutScale(viewport);
            Vector2 center = new Vector2((float)viewport.Width / 2f, (float)viewport.Height / 2f);
            float diagonal = MathF.Sqrt(viewport.Width * viewport.Width + viewport.Height * viewport.Height);
            spriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.LinearClamp);
            spriteBatch.Draw(backgroundTexture, new Rectangle(0, 0, viewport.Width, viewport.Height), Color.White);
            spriteBatch.End();
            spriteBatch.Begin(SpriteSortMode.Deferred, overlayBlend, SamplerState.LinearClamp);
            // The first glow's alpha oscillates between 0.1 and 0.3. Its position drifts around a
            // point slightly above center, with X and Y on different periods so the path does not
            // repeat simply.
            float glowAlpha = 0.2f + 0.1f * MathF.Sin(elapsedTime * 0.7f);
            Vector2 glowPosition = center + new Vector2(MathF.Sin(elapsedTime * 0.33f) * (float)viewport.Width * 0.12f, MathF.Cos(elapsedTime * 0.27f) * (float)viewport.Height * 0.1f - (float)viewport.Height * 0.06f);
            DrawGlowSprite(glowPosition, diagonal * 0.95f, new Color(70, 130, 220) * glowAlpha);
            // The second glow's alpha ranges from 0.07 to 0.25 and is phase-shifted by 1.7. It
            // drifts around a point slightly below center.
            float glowAlpha2 = 0.16f + 0.09f * MathF.Sin(elapsedTime * 0.9f + 1.7f);
            Vector2 glowPosition2 = center + new Vector2(MathF.Cos(elapsedTime * 0.23f) * (float)viewport.Width * 0.14f, MathF.Sin(elapsedTime * 0.31f) * (float)viewport.Height * 0.12f + (float)viewport.Height * 0.05f);
            DrawGlowSprite(glowPosition2, diagonal * 0.78f, new Color(40, 150, 150) * glowAlpha2);
            spriteBatch.End();
            spriteBatch.Begin();
            if (gameSession != null && gameSession.IsBanned())
            {
                DrawBanNotice(center, scale);
                spriteBatch.End();
                return;
            }
            if (gameSession != null && gameSession.IsUpdateRequired())
            {
                DrawUpdateNotice(center, scale);
                spriteBatch.End();
                return;
            }
            DrawSpinner(center + new Vector2(0f, -30f * scale), 20f * scale, 3.5f * scale, SkyBlue);
            // Titles prefer fallbackFontSystem and use fontSystem otherwise. Body lines need
            // fontSystem itself and are skipped when it is null.
            FontSystem titleFonts = fallbackFontSystem ?? fontSystem;
            if (titleFonts != null)
            {
                DrawCenteredText(titleFonts.GetFont((int)(34f * scale)), Localize("조이톡"), center + new Vector2(0f, 24f * scale), Color.White);
                var progress = GetLoadingProgress();
                if (progress.HasValue && fontSystem != null)
                {
                    // A non-negative third item means determinate progress: a status line, a bar
                    // and an optional size line. GetLoadingProgress uses -1 to request text lines
                    // only, which sit at slightly different offsets.
                    if (progress.Value.Item3 >= 0f)
                    {
                        DrawCenteredText(fontSystem.GetFont((int)(16f * scale)), progress.Value.Item1, center + new Vector2(0f, 54f * scale), new Color(210, 220, 232));
                        DrawProgressBar(center + new Vector2(0f, 78f * scale), 220f * scale, 8f * scale, progress.Value.Item3);
                        if (!string.IsNullOrEmpty(progress.Value.Item2))
                        {
                            DrawCenteredText(fontSystem.GetFont((int)(13f * scale)), progress.Value.Item2, center + new Vector2(0f, 100f * scale), new Color(160, 172, 188));
                        }
                    }
                    else
                    {
                        DrawCenteredText(fontSystem.GetFont((int)(16f * scale)), progress.Value.Item1, center + new Vector2(0f, 58f * scale), new Color(190, 200, 215));
                        if (!string.IsNullOrEmpty(progress.Value.Item2))
                        {
                            DrawCenteredText(fontSystem.GetFont((int)(13f * scale)), progress.Value.Item2, center + new Vector2(0f, 82f * scale), new Color(160, 172, 188));
                        }
                    }
                }
                else if (fontSystem != null)
                {
                    string text = LoadingText();
                    DrawCenteredText(fontSystem.GetFont((int)(16f * scale)), text, center + new Vector2(0f, 58f * scale), new Color(190, 200, 215));
                }
            }
            spriteBatch.End();
            // Called after the batch is ended, so DrawResourcePrompt runs with no batch open.
            DrawResourcePrompt(viewport);
        }

        /// <summary>
        /// For the first 5 seconds of stateTimer, only a pulsing toast is shown. After that, the
        /// screen is dimmed and a centered spinner with the checking text takes over.
        /// </summary>
        private void DrawStatusScreen(Viewport viewport)
        {
            float scale = uiScaler.GetLayoutScale(viewport);
            bool fullScreen = stateTimer >= 5f;
            string text = CheckingText();
            spriteBatch.Begin();
            if (fullScreen)
            {
                spriteBatch.Draw(pixelTexture, new Rectangle(0, 0, viewport.Width, viewport.Height), UiRenderer.Premul(0, 0, 0, 118));
                Vector2 center = new Vector2((float)viewport.Width / 2f, (float)viewport.Height / 2f);
                DrawSpinner(center + new Vector2(0f, -22f * scale), 18f * scale, 3.2f * scale, SkyBlue);
                FontSystem titleFonts = fallbackFontSystem ?? fontSystem;
                if (titleFonts != null)
                {
                    DrawCenteredText(titleFonts.GetFont((int)(20f * scale)), text, center + new Vector2(0f, 24f * scale), Color.White);
                }
                if (fontSystem != null)
                {
                    DrawCenteredText(fontSystem.GetFont((int)(14f * scale)), StatusDetailText(), center + new Vector2(0f, 52f * scale), new Color(178, 194, 212));
                }
            }
            else
            {
                // The sine is mapped from [-1,1] to [0,1], so the dot alpha pulses between 0.42
                // and 1.0.
                float pulse = 0.42f + 0.58f * (float)((Math.Sin(elapsedTime * 5.2) + 1.0) * 0.5);
                DrawToast(viewport, text, CyanBright, pulse, 1f);
            }
            spriteBatch.End();
        }

        /// <summary>
        /// Returns download progress when a downloader exists, IsStreetActive() is true and the
        /// total is known. For example, 3 MB of 12 MB gives 0.25 along with the formatted
        /// "downloaded / total" text. Otherwise it returns the language status text with -1 as a
        /// "no bar" marker, or null when there is no status text.
        /// </summary>
        private (string, string, float)? GetLoadingProgress()
        {
            var d = downloader;
            if (d != null && IsStreetActive() && d.BytesTotal > 0)
                return (Localize("불러오는 중…"), FormatSize(d.BytesDownloaded) + " / " + FormatSize(d.BytesTotal), Math.Clamp(d.BytesDownloaded / (float)d.BytesTotal, 0f, 1f));
            string text = GetLanguageStatusText();
            return text == null ? null : (text, null, -1f);
        }

        private string LoadingText() => Localize("불러오는 중…");

        private string CheckingText() => Localize("확인 중...");

        private string StatusDetailText() => "";

        /// <summary>
        /// The success toast takes precedence over the connecting toast.
        /// </summary>
        private void DrawConnectionOverlay(Viewport viewport)
        {
            if (successFadeTimer > 0f)
            {
                // As successFadeTimer falls from 1.8, the toast fades in over the first 0.15 s and
                // out over the last 0.3 s. At a timer of 0.15, fadeOut is 0.5 and the opacity is
                // 0.5.
                float fadeIn = Math.Clamp((1.8f - successFadeTimer) / 0.15f, 0f, 1f);
                float fadeOut = Math.Clamp(successFadeTimer / 0.3f, 0f, 1f);
                spriteBatch.Begin();
                DrawToast(viewport, Localize("연결이 완료되었습니다"), MintGreen, 1f, MathF.Min(fadeIn, fadeOut));
                spriteBatch.End();
            }
            else if (isConnecting)
            {
                float pulse = 0.42f + 0.58f * (float)((Math.Sin(elapsedTime * 5.2) + 1.0) * 0.5);
                spriteBatch.Begin();
                DrawToast(viewport, Localize("연결이 지연되고 있습니다…"), AmberSoft, pulse, 1f);
                spriteBatch.End();
            }
        }

        /// <summary>
        /// Must be called inside an open spriteBatch pass. The pill is built from layers: a soft
        /// offset shadow, a steel border, then an inner fill inset by one scale unit. The status
        /// dot sits near the left edge, and dotAlpha and opacity are multiplied together for it.
        /// </summary>
        private void DrawToast(Viewport viewport, string text, Color dotColor, float dotAlpha, float opacity)
        {
            float scale = uiScaler.GetLayoutScale(viewport);
            float height = 36f * scale;
            // The width is at most 320 scaled units and keeps 14 scaled units free on each side of
            // narrow viewports. The top is never less than 10 scaled units.
            float width = MathF.Min(viewport.Width - 28f * scale, 320f * scale);
            float left = (viewport.Width - width) / 2f;
            float top = MathF.Max((float)WindowBounds.Left + GetClassicOffset() + 8f * scale, 10f * scale);
            float radius = height * 0.5f;
            DrawNinePatchPanel(left + 1.5f * scale, top + 2.5f * scale, width, height, radius, UiRenderer.Premul(0, 0, 0, 52) * opacity);
            DrawNinePatchPanel(left, top, width, height, radius, UiRenderer.Steel(58) * opacity);
            DrawNinePatchPanel(left + scale, top + scale, width - 2f * scale, height - 2f * scale, MathF.Max(1f, radius - scale), UiRenderer.Premul(8, 13, 26, 178) * opacity);
            float dotSize = 8f * scale;
            DrawNinePatchPanel(left + 16f * scale, top + (height - dotSize) / 2f, dotSize, dotSize, dotSize * 0.5f, dotColor * (dotAlpha * opacity));
            if (fontSystem != null)
            {
                SpriteFontBase font = fontSystem.GetFont((int)(14f * scale));
                Vector2 size = font.MeasureString(text);
                // The text is centered but shifted 6 scaled units right to balance the dot on the
                // left.
                Vector2 position = new Vector2(left + width / 2f + 6f * scale - size.X / 2f, top + height / 2f - size.Y / 2f);
                spriteBatch.DrawString(font, text, position + new Vector2(1f, 1f), new Color(0, 0, 0, 180) * opacity);
                spriteBatch.DrawString(font, text, position, new Color(232, 244, 250) * opacity);
            }
        }

        /// <summary>
        /// Draws nothing if neither font system is loaded. The layout is a colored circle with "!",
        /// a title, then smaller lines below the center.
        /// </summary>
        private void DrawUpdateNotice(Vector2 center, float scale)
        {
            FontSystem titleFonts = fallbackFontSystem ?? fontSystem;
            if (titleFonts == null)
            {
                return;
            }
            float radius = 26f * scale;
            DrawNinePatchPanel(center.X - radius, center.Y - 62f * scale - radius, radius * 2f, radius * 2f, radius, new Color(232, 138, 96));
            DrawCenteredText(titleFonts.GetFont((int)(30f * scale)), "!", new Vector2(center.X, center.Y - 62f * scale), Color.White);
            DrawCenteredText(titleFonts.GetFont((int)(26f * scale)), Localize("업데이트가 필요합니다"), center + new Vector2(0f, -6f * scale), Color.White);
            if (fontSystem != null)
            {
                DrawCenteredText(fontSystem.GetFont((int)(15f * scale)), Localize("최신 버전으로 업데이트한 뒤 다시 실행해 주세요."), center + new Vector2(0f, 30f * scale), new Color(205, 214, 226));
                // The required-version line is shown only when the session reports a positive
                // required version. Otherwise only the local version is shown.
                string text = ((gameSession != null && gameSession.GetRequiredVersion() > 0.0) ? LocalizeFormat("필요 버전 v{0:0.0#} · 내 버전 v{1:0.0#}", gameSession.GetRequiredVersion(), 1.0) : LocalizeFormat("내 버전 v{0:0.0#}", 1.0));
                DrawCenteredText(fontSystem.GetFont((int)(13f * scale)), text, center + new Vector2(0f, 56f * scale), new Color(150, 162, 178));
            }
            if (fontSystem != null)
            {
                DrawCenteredText(fontSystem.GetFont((int)(13f * scale)), IsMobilePlatform() ? Localize("스토어에서 업데이트할 수 있어요.") : "", center + new Vector2(0f, 78f * scale), new Color(150, 162, 178));
            }
        }

        /// <summary>
        /// Uses the same layout as DrawUpdateNotice in red. With no end time, the permanent-ban
        /// text is shown instead of "restricted until".
        /// </summary>
        private void DrawBanNotice(Vector2 center, float scale)
        {
            FontSystem titleFonts = fallbackFontSystem ?? fontSystem;
            if (titleFonts == null)
            {
                return;
            }
            float radius = 26f * scale;
            DrawNinePatchPanel(center.X - radius, center.Y - 62f * scale - radius, radius * 2f, radius * 2f, radius, new Color(214, 74, 74));
            DrawCenteredText(titleFonts.GetFont((int)(30f * scale)), "!", new Vector2(center.X, center.Y - 62f * scale), Color.White);
            DrawCenteredText(titleFonts.GetFont((int)(26f * scale)), Localize("접속이 정지되었습니다"), center + new Vector2(0f, -6f * scale), Color.White);
            if (fontSystem != null)
            {
                string until = gameSession?.GetBanUntil() ?? "";
                string periodText = ((!string.IsNullOrEmpty(until)) ? LocalizeFormat("{0} 까지 접속이 제한됩니다.", until) : Localize("영구 정지되었습니다."));
                DrawCenteredText(fontSystem.GetFont((int)(15f * scale)), periodText, center + new Vector2(0f, 30f * scale), new Color(205, 214, 226));
                string reasonText;
                string reason = gameSession?.GetBanReason();
                if (reason != null && reason.Length > 0)
                {
                    // The server-supplied reason is passed through Localize before display.
                    reasonText = LocalizeFormat("사유: {0}", Localize(reason));
                }
                else
                {
                    reasonText = Localize("부적절한 언행이 감지되어 정지되었습니다.");
                }
                DrawCenteredText(fontSystem.GetFont((int)(13f * scale)), reasonText, center + new Vector2(0f, 56f * scale), new Color(150, 162, 178));
                DrawCenteredText(fontSystem.GetFont((int)(13f * scale)), Localize("부당하다고 생각되면 운영팀에 문의해 주세요."), center + new Vector2(0f, 78f * scale), new Color(150, 162, 178));
                // A missing session yields -1, which hides the reconnect countdown.
                double secondsLeft = gameSession?.GetBanSecondsLeft() ?? (-1.0);
                if (secondsLeft >= 0.0)
                {
                    // Picks the largest unit pair and truncates. 3725 s gives 1 h 2 min, 125 s
                    // gives 2 min 5 s, and 45 s gives 45 s.
                    string remaining = ((secondsLeft >= 3600.0) ? LocalizeFormat("{0}시간 {1}분", (int)(secondsLeft / 3600.0), (int)(secondsLeft % 3600.0 / 60.0)) : ((!(secondsLeft >= 60.0)) ? LocalizeFormat("{0}초", (int)secondsLeft) : LocalizeFormat("{0}분 {1}초", (int)(secondsLeft / 60.0), (int)(secondsLeft % 60.0))));
                    DrawCenteredText(fontSystem.GetFont((int)(13f * scale)), LocalizeFormat("{0} 후 자동으로 다시 접속합니다.", remaining), center + new Vector2(0f, 100f * scale), new Color(150, 162, 178));
                }
            }
        }

        /// <summary>
        /// Draws 12 dots at 30-degree steps. The fractional phase makes the brightest spot circle
        /// once about every 1.11 s (1/0.9). Dot alpha stays within (0.15, 1], so no dot fully
        /// disappears.
        /// </summary>
        private void DrawSpinner(Vector2 center, float radius, float dotRadius, Color color)
        {
            for (int i = 0; i < 12; i++)
            {
                float angle = (float)Math.PI * 2f * (float)i / 12f;
                Vector2 position = center + new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * radius;
                float phase = (float)((double)i / 12.0 - (double)elapsedTime * 0.9);
                phase -= (float)Math.Floor(phase);
                float alpha = 0.15f + 0.85f * (1f - phase);
                // Without a dot texture, square pixel blocks of the same size stand in for the
                // round dots.
                if (dotTexture != null)
                {
                    Vector2 origin = new Vector2(dotTexture.Width / 2f, dotTexture.Height / 2f);
                    spriteBatch.Draw(dotTexture, position, null, color * alpha, 0f, origin, dotRadius * 2f / (float)dotTexture.Width, SpriteEffects.None, 0f);
                }
                else
                {
                    int size = (int)(dotRadius * 2f);
                    spriteBatch.Draw(pixelTexture, new Rectangle((int)(position.X - dotRadius), (int)(position.Y - dotRadius), size, size), color * alpha);
                }
            }
        }

        /// <summary>
        /// The texture is scaled uniformly by its width to size and drawn centered on position.
        /// Nothing is drawn if the glow texture is not loaded.
        /// </summary>
        private void DrawGlowSprite(Vector2 position, float size, Color color)
        {
            if (glowTexture == null)
            {
                return;
            }
            float scale = size / (float)glowTexture.Width;
            Vector2 origin = new Vector2(glowTexture.Width / 2f, glowTexture.Height / 2f);
            spriteBatch.Draw(glowTexture, position, null, color, 0f, origin, scale, SpriteEffects.None, 0f);
        }

        /// <summary>
        /// Draws a 1-pixel black shadow first, then the colored text, both centered on the given
        /// point.
        /// </summary>
        private void DrawCenteredText(SpriteFontBase font, string text, Vector2 center, Color color)
        {
            Vector2 size = font.MeasureString(text);
            Vector2 position = new Vector2(center.X - size.X / 2f, center.Y - size.Y / 2f);
            spriteBatch.DrawString(font, text, position + new Vector2(1f, 1f), new Color(0, 0, 0, 180));
            spriteBatch.DrawString(font, text, position, color);
        }

        /// <summary>
        /// Expects an open default spriteBatch pass. To clip the fill, it ends that pass, draws the
        /// fill with scissorState and a scissor rect covering the filled width, then restores the
        /// previous scissor rect and reopens a default Begin(). Any custom settings of the caller's
        /// batch are not kept.
        /// </summary>
        private void DrawProgressBar(Vector2 center, float width, float height, float progress)
        {
            progress = MathHelper.Clamp(progress, 0f, 1f);
            float left = center.X - width / 2f;
            float top = center.Y - height / 2f;
            float radius = height / 2f;
            Color trackColor = new Color(40, 50, 66, 235);
            Color fillColor = new Color(72, 152, 248);
            DrawRoundedRect(left, top, width, height, radius, trackColor);
            float fillWidth = width * progress;
            // A fill no wider than half the corner radius is skipped, so at 0 progress only the
            // track shows.
            if (!(fillWidth <= radius * 0.5f))
            {
                Rectangle scissorRectangle = GraphicsDevice.ScissorRectangle;
                spriteBatch.End();
                spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, scissorState);
                // Intersecting with the viewport keeps the scissor rect inside the render target
                // even when the bar extends past the screen edge.
                GraphicsDevice.ScissorRectangle = Rectangle.Intersect(new Rectangle((int)left, (int)top, (int)MathF.Ceiling(fillWidth), (int)MathF.Ceiling(height)), new Rectangle(0, 0, GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height));
                // The full-width rounded bar is drawn and the scissor trims it, so the fill keeps
                // a rounded left cap and is cut flat at the progress point.
                DrawRoundedRect(left, top, width, height, radius, fillColor);
                if (glowTexture != null)
                {
                    // The shine sweeps from one shine-width before the left edge to one
                    // shine-width past the fill, repeating about every 1.67 s. The scissor hides
                    // the parts outside the fill.
                    float sweep = elapsedTime * 0.6f % 1f;
                    float shineWidth = Math.Max(height * 4f, fillWidth * 0.28f);
                    float x = left - shineWidth + sweep * (fillWidth + shineWidth * 2f);
                    Vector2 origin = new Vector2(glowTexture.Width / 2f, glowTexture.Height / 2f);
                    Vector2 scale = new Vector2(shineWidth / (float)glowTexture.Width, height * 1.6f / (float)glowTexture.Height);
                    spriteBatch.End();
                    spriteBatch.Begin(SpriteSortMode.Deferred, overlayBlend, SamplerState.LinearClamp, null, scissorState);
                    spriteBatch.Draw(glowTexture, new Vector2(x, top + height / 2f), null, new Color((byte)90, (byte)150, (byte)220, (byte)26), 0f, origin, scale, SpriteEffects.None, 0f);
                }
                spriteBatch.End();
                GraphicsDevice.ScissorRectangle = scissorRectangle;
                spriteBatch.Begin();
            }
        }

        /// <summary>
        /// Draws the straight middle as one rect, then each of the ceil(radius) edge columns as
        /// 1-pixel-wide strips shortened by a circle inset. With radius 4 and height 8, column 0
        /// has height 0 and is skipped, while column 1 has an inset of about 1.35 and a drawn
        /// height of 6.
        /// </summary>
        private void DrawRoundedRect(float x, float y, float width, float height, float radius, Color color)
        {
            spriteBatch.Draw(pixelTexture, new Rectangle((int)(x + radius), (int)y, (int)Math.Max(0f, width - radius * 2f), (int)height), color);
            int columns = (int)Math.Ceiling(radius);
            for (int i = 0; i < columns; i++)
            {
                float inset = radius - MathF.Sqrt(Math.Max(0f, radius * radius - (radius - (float)i) * (radius - (float)i)));
                float columnHeight = height - inset * 2f;
                if (!(columnHeight <= 0f))
                {
                    spriteBatch.Draw(pixelTexture, new Rectangle((int)(x + (float)i), (int)(y + inset), 1, (int)MathF.Ceiling(columnHeight)), color);
                    // Mirrors the column on the right edge, counting inward from x + width - 1.
                    spriteBatch.Draw(pixelTexture, new Rectangle((int)(x + width - 1f - (float)i), (int)(y + inset), 1, (int)MathF.Ceiling(columnHeight)), color);
                }
            }
        }
    }
}

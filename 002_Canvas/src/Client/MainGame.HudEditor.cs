/*
 * Positions, scales, edits and saves on-screen HUD elements, and also draws an age-rating overlay
 * and the chat input box. Offsets in PositionByName and scale factors in ScaleByName are keyed by
 * element name plus an orientation suffix, so portrait and landscape layouts are stored
 * separately. On mobile platforms, ApplyLayout reads these entries to shift, scale and clamp each
 * element's rectangle. The editor copies both dictionaries in TakeSnapshot, lets elements be
 * selected, dragged and resized in DrawEditor each frame, and then ExitEdit either restores the
 * copies or keeps the edits. SerializeLayout writes both dictionaries as text lines, and
 * ParseOffset and ParseScale read single values back with range checks.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using Garvinex.Core;
using System.Text;
using System.Text.Json;
using Microsoft.Xna.Framework.Media;
using System.Linq;
using FontStashSharp;

namespace Client;

public partial class MainGame : Microsoft.Xna.Framework.Game
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    /// <summary>청불 경고 오버레이 (등급 이미지 + 안내 문구, 앞뒤로 서서히 나타나고 사라짐)</summary>
    private void DrawAgeRating(Microsoft.Xna.Framework.Graphics.Viewport viewport)
    {
        // ageRatingFade counts down, so zero or below means the overlay has finished and no
        // textures are looked up.
        if (ageRatingFade <= 0f) return;
        Texture2D rating = assets?.A("grade_12");
        Texture2D content = assets?.A("grade_sexual");
        // Only the rating image is required; the content image is optional and is placed only when
        // it exists.
        if (rating == null) return;
        // Alpha ramps in over the first 0.2 of elapsed time and out over the last 0.4 of the
        // remaining fade, and is otherwise 1. For example, ageRatingFade 3.7 gives elapsed about
        // 0.1 and alpha 0.5, and ageRatingFade 0.2 gives alpha 0.5 on the way out.
        float elapsed = 3.8000002f - ageRatingFade;
        float alpha = elapsed < 0.2f ? elapsed / 0.2f : ageRatingFade < 0.4f ? ageRatingFade / 0.4f : 1f;
        int shortSide = Math.Min(viewport.Width, viewport.Height);
        // Image height is 16% of the shorter viewport side, with a minimum of 64. At 1280x720 this
        // gives height 115, gap 7 and margin 14.
        int height = Math.Max(64, (int)(shortSide * 0.16f));
        int gap = Math.Max(4, height / 16);
        int margin = Math.Max(8, height / 8);
        int right = viewport.Width - margin - (int)global::b.Layout2.b;
        int top = margin + (int)global::b.Layout2.fie + (int)FallbackZoom();
        // Width keeps the texture's aspect ratio at the chosen height; the integer multiply
        // happens before the divide, so precision is kept.
        int ratingWidth = rating.Width * height / rating.Height;
        Rectangle ratingRect = new(right - ratingWidth, top, ratingWidth, height);
        Rectangle contentRect = Rectangle.Empty;
        if (content != null)
        {
            int contentWidth = content.Width * height / content.Height;
            // The content image sits to the left of the rating image, one gap apart, sharing the
            // same top and height.
            contentRect = new(ratingRect.X - gap - contentWidth, top, contentWidth, height);
        }
        // LinearClamp sampling is used because both textures are scaled to the computed
        // rectangles.
        spriteBatch.Begin(samplerState: Microsoft.Xna.Framework.Graphics.SamplerState.LinearClamp);
        if (content != null) spriteBatch.Draw(content, contentRect, Color.White * alpha);
        spriteBatch.Draw(rating, ratingRect, Color.White * alpha);
        if (fontSystem != null)
        {
            // Font size is a seventh of the image height, with a minimum of 12.
            var font = fontSystem.GetFont(Math.Max(12, height / 7));
            int lineY = ratingRect.Bottom + gap * 2;
            foreach (string line in new[] { "이 게임물은 12세 이상 이용할 수 있습니다.", "내용정보: 선정성" })
            {
                var size = font.MeasureString(line);
                // Each line is right-aligned to the same right edge as the images.
                var position = new Vector2(right - size.X, lineY);
                // A black copy is drawn first, one pixel down and right at 75% of the current
                // alpha, to act as a shadow under the white text.
                spriteBatch.DrawString(font, line, position + new Vector2(1f, 1f), Color.Black * (0.75f * alpha));
                spriteBatch.DrawString(font, line, position, Color.White * alpha);
                // Lines advance by 1.25 times their measured height.
                lineY += (int)(size.Y * 1.25f);
            }
        }
        spriteBatch.End();
    }

    /// <summary>
    /// Passes each HUD editor label, button text and hint through Localize once and discards the
    /// results. Several of these strings are later passed to Localize again by DrawEditor.
    /// </summary>
    private static void RegisterLabels()
    {
        Localize("상태창");
        Localize("채팅창");
        Localize("조이스틱");
        Localize("사진");
        Localize("보이스톡");
        Localize("표정");
        Localize("우클릭");
        Localize("UI 편집");
        Localize("끌어서 옮기세요");
        Localize("저장");
        Localize("취소");
        Localize("초기화");
        Localize("상단 상태");
        Localize("크기");
        Localize("눌러서 고르면 크기를 바꿀 수 있어요");
    }

    /// <summary>UI 편집 모드 (임시 오프셋·크기 적용 중)</summary>
    bool HasSnapshot => offsetsSnapshot != null;

    /// <summary>현재 뷰포트(가로/세로)에서 쓰는 HUD 오프셋 키</summary>
    static string GetLayoutKey(Microsoft.Xna.Framework.Graphics.Viewport viewport, string key) => key + (viewport.Height > viewport.Width ? ".p" : ".l");

    /// <summary>현재 뷰포트의 가로/세로 레이아웃 오프셋을 따로 가진다</summary>
    bool HasCustomLayout(Microsoft.Xna.Framework.Graphics.Viewport viewport, string key) => IsMobilePlatform() && (PositionByName.ContainsKey(GetLayoutKey(viewport, key)) || ScaleByName.ContainsKey(GetLayoutKey(viewport, key)));

    /// <summary>요소 크기 배율 (기본 1.0) — 편집 중엔 임시값을 읽는다</summary>
    float GetScale(Microsoft.Xna.Framework.Graphics.Viewport viewport, string key) => IsMobilePlatform() && ScaleByName.TryGetValue(GetLayoutKey(viewport, key), out var scale) ? scale : 1f;

    /// <summary>
    /// Stores a scale for the current orientation and removes the entry when the value is the
    /// default, matching GetScale's fallback of 1 and ParseScale's rejection of 1.
    /// </summary>
    void SetScale(Microsoft.Xna.Framework.Graphics.Viewport viewport, string key, float value)
    {
        // Rounds to the nearest 0.05 step and then clamps to 0.6 to 1.6. For example, 1.234
        // becomes 24.68, which rounds to 25 and gives 1.25.
        value = System.Math.Clamp(MathF.Round(value * 20f) / 20f, 0.6f, 1.6f);
        if (MathF.Abs(value - 1f) < 0.001f)
        {
            ScaleByName.Remove(GetLayoutKey(viewport, key));
            return;
        }
        ScaleByName[GetLayoutKey(viewport, key)] = value;
    }

    /// <summary>오프셋·크기를 함께 적용한 실제 그리기 영역</summary>
    (float X, float Y, float W, float H) ApplyLayout(Microsoft.Xna.Framework.Graphics.Viewport viewport, string key, (float X, float Y, float W, float H) r, bool mirror = true, bool applyScale = true)
    {
        // A zero or negative width marks a hidden element, so it is returned unchanged; on
        // non-mobile platforms layout overrides are ignored entirely.
        if (r.W <= 0f || !IsMobilePlatform()) return r;
        string layoutKey = GetLayoutKey(viewport, key);
        bool hasOffset = PositionByName.TryGetValue(layoutKey, out var offset);
        // With applyScale false the stored scale is skipped, but the offset still applies.
        float scale = applyScale && ScaleByName.TryGetValue(layoutKey, out var stored) ? stored : 1f;
        if (!hasOffset && scale == 1f) return r;
        if (scale != 1f)
        {
            bool portrait = viewport.Height > viewport.Width;
            // The available area uses the same insets as ClampToScreen, so an enlarged element can
            // still fit inside the clamp bounds.
            float availableWidth = viewport.Width - ClampMinRowHeight(portrait, 4f) - ClampMinColumnWidth(portrait, 4f);
            float availableHeight = viewport.Height - ClampMinWidth(portrait, 4f) - ClampMinHeight(portrait, 4f);
            // Scales above 1 are capped so the scaled size fits the available area, but never
            // below 1; scales under 1 pass through unchanged. Example: r.W 200 with availableWidth
            // 300 caps a stored 1.6 down to 1.5.
            if (scale > 1f) scale = MathF.Max(1f, MathF.Min(scale, MathF.Min(availableWidth / r.W, availableHeight / r.H)));
            float scaledWidth = r.W * scale, scaledHeight = r.H * scale;
            // The rectangle grows around its center. For example, (100,100,200,100) at scale 1.5
            // becomes (50,75,300,150).
            r = (r.X - (scaledWidth - r.W) / 2f, r.Y - (scaledHeight - r.H) / 2f, scaledWidth, scaledHeight);
        }
        // In a mirrored layout with mirror true, the X offset is negated; Y is never flipped.
        if (hasOffset) r = (r.X + (mirror && isLayoutMirrored ? -offset.X : offset.X), r.Y + offset.Y, r.W, r.H);
        // suppressClamp is set only while GetUnshiftedBounds measures an element's base position,
        // so that measurement is not pushed back inside the screen.
        return suppressClamp ? r : ClampToScreen(viewport, r);
    }

    /// <summary>HUD 버튼들이 화면 안쪽 여백 밖으로 튀지 않게 한다</summary>
    (float X, float Y, float W, float H) ClampToScreen(Microsoft.Xna.Framework.Graphics.Viewport viewport, (float X, float Y, float W, float H) r)
    {
        bool portrait = viewport.Height > viewport.Width;
        // Each edge gets its own inset from the ClampMin helpers, chosen by orientation.
        float minX = ClampMinRowHeight(portrait, 4f);
        float maxX = viewport.Width - ClampMinColumnWidth(portrait, 4f) - r.W;
        float minY = ClampMinWidth(portrait, 4f);
        float maxY = viewport.Height - ClampMinHeight(portrait, 4f) - r.H;
        // The Max calls keep each Clamp range valid when the element is larger than the area:
        // Math.Clamp throws if min exceeds max, and this way the element is pinned to the left or
        // top inset instead.
        return (System.Math.Clamp(r.X, minX, System.Math.Max(minX, maxX)), System.Math.Clamp(r.Y, minY, System.Math.Max(minY, maxY)), r.W, r.H);
    }

    /// <summary>
    /// Copies both dictionaries into new instances so the edits made afterwards can be reverted. A
    /// non-null offsetsSnapshot is what HasSnapshot reports. The method also clears the selection,
    /// switches the screen and closes the emote wheel.
    /// </summary>
    private void TakeSnapshot()
    {
        offsetsSnapshot = new(PositionByName);
        scalesSnapshot = new(ScaleByName);
        selectedElement = null;
        screen = ScreenState.GroupAPrimary;
        isEmoteWheelOpen = false;
    }

    /// <summary>
    /// Ends editing. On cancel, the live dictionaries are cleared and refilled from the copies
    /// rather than replaced. Both paths drop the snapshots, so HasSnapshot becomes false.
    /// </summary>
    private void ExitEdit(bool save)
    {
        if (!save && offsetsSnapshot != null)
        {
            PositionByName.Clear();
            foreach (var (key, offset) in offsetsSnapshot) PositionByName[key] = offset;
            ScaleByName.Clear();
            // If no scale snapshot exists, ScaleByName is left empty after a cancel.
            if (scalesSnapshot != null) foreach (var (key, scale) in scalesSnapshot) ScaleByName[key] = scale;
        }
        offsetsSnapshot = null;
        scalesSnapshot = null;
        selectedElement = null;
        // Only a save marks settings dirty; a cancel restores the values without doing so.
        if (save) MarkSettingsDirty(0.35f);
        screen = ScreenState.GroupCPrimary;
    }
    /// <summary>편집 대상 UI의 현재 그리기 영역 (없으면 빈 영역)</summary>
    private Rectangle GetElementBounds(Microsoft.Xna.Framework.Graphics.Viewport viewport, string key)
    {
        // Maps each editor key to its current drawn rectangle. The stick counts only when
        // stickEnabled and the stats only when hasStats, while status always comes from
        // statusBounds; unknown keys get a zero width.
        var bounds = key switch
        {
            "chat" => GetChatBounds(viewport),
            "photo" => GetPhotoButtonBounds(viewport),
            "voice" => GetVoiceButtonBounds(viewport),
            "emote" => GetMainSlotRect(viewport),
            "rclick" => GetRightClickSlot(viewport),
            "stick" => stickEnabled ? GetStickBounds(viewport) : (0f, 0f, 0f, 0f),
            "stats" => hasStats ? (statsBounds.X, (float)statsBounds.Y, (float)statsBounds.Width, (float)statsBounds.Height) : ((float X, float Y, float W, float H))(0, 0, 0, 0),
            "status" => (statusBounds.X, (float)statusBounds.Y, (float)statusBounds.Width, (float)statusBounds.Height),
            _ => (0f, 0f, 0f, 0f),
        };
        // A zero width becomes Rectangle.Empty so callers can test IsEmpty. Coordinates are
        // truncated to int.
        return bounds.W <= 0f ? Rectangle.Empty : new((int)bounds.X, (int)bounds.Y, (int)bounds.W, (int)bounds.H);
    }

    /// <summary>조이스틱 그리기 영역 (표시 전제: stickEnabled)</summary>
    private (float X, float Y, float W, float H) GetStickBounds(Microsoft.Xna.Framework.Graphics.Viewport viewport)
    {
        // Returns the square around the joystick circle: center (200,500) with radius 80 gives
        // (120,420,160,160).
        var (centerX, centerY, radius) = GetJoystickLayout(viewport);
        return (centerX - radius, centerY - radius, radius * 2f, radius * 2f);
    }

    /// <summary>UI 편집 모드의 취소/초기화/저장 버튼 영역</summary>
    private Rectangle GetButtonRowBounds(Microsoft.Xna.Framework.Graphics.Viewport viewport, out int left, out int top, out int buttonWidth, out int buttonHeight, out int gap)
    {
        buttonWidth = ui.A(96f);  // 버튼 폭
        buttonHeight = ui.A(44f);   // 버튼 높이
        gap = ui.A(10f);  // 버튼 틈
        // The row holds three buttons separated by two gaps.
        int rowWidth = buttonWidth * 3 + gap * 2;
        int sliderHeight = ui.A(56f); // 플로팅 조절바 높이
        left = (viewport.Width - rowWidth) / 2;
        // The button row and the slider below it are centered vertically together in the viewport.
        top = viewport.Height / 2 - (buttonHeight + sliderHeight) / 2;
        // The panel extends past the row on each side and above it, for the hint text, and covers
        // the slider area below.
        return new(left - ui.A(12f), top - ui.A(34f), rowWidth + ui.A(24f), buttonHeight + ui.A(46f) + sliderHeight);
    }

    /// <summary>UI 편집 모드의 끌어놓기 + 크기 조절 그림 (툴바 없이 화면 안에서만)</summary>
    private void DrawEditor(Microsoft.Xna.Framework.Graphics.Viewport viewport)
    {
        ui.A(viewport, 70);
        // The panel is computed before the element loop so that the check on it can block
        // selecting and dragging elements for the whole frame.
        var panel = GetButtonRowBounds(viewport, out var left, out var top, out var buttonWidth, out var buttonHeight, out var gap);
        bool pointerOnPanel = ui.c(panel);

        for (int i = 0; i < featureLabels.Length; i++)
        {
            var (key, label) = featureLabels[i];
            Rectangle bounds = GetElementBounds(viewport, key);
            // Hidden elements get neither a frame nor drag handling.
            if (bounds.IsEmpty) continue;
            // The frame is three units larger than the element on every side.
            Rectangle frame = new(bounds.X - ui.A(3f), bounds.Y - ui.A(3f), bounds.Width + ui.A(6f), bounds.Height + ui.A(6f));
            bool round = key == "photo" || key == "voice" || key == "emote" || key == "rclick" || key == "stick";
            bool selected = selectedElement == key;
            Color borderColor = selected ? new(255, 196, 96) : new(110, 190, 255);
            ui.A(frame, selected ? new(255, 170, 60, 70) : new(60, 140, 255, 60), round ? (frame.Width / 2) : ui.A(10f));
            DrawBorder(frame, borderColor, Math.Max(1, ui.A(selected ? 3f : 2f)));
            ui.A(Localize(label), new(frame.X - ui.A(20f), frame.Y - ui.A(22f), frame.Width + ui.A(40f), ui.A(20f)), 13f, Color.White);
            // When the panel check is true, frames and labels are still drawn, but selection and
            // dragging are skipped.
            if (pointerOnPanel) continue;
            if (ui.c(frame)) selectedElement = key;
            string layoutKey = GetLayoutKey(viewport, key);
            // Stored offsets are kept in unmirrored space. Mirrored elements negate X for editing
            // and negate it back on store: stored X 30 is edited as -30, and a drag to -50 is
            // saved as 50.
            bool flipped = IsFlippedX(key);
            Vector2 stored = PositionByName.TryGetValue(layoutKey, out var found) ? found : Vector2.Zero;
            Vector2 offset = new(flipped ? -stored.X : stored.X, stored.Y);
            Vector2 before = offset;
            // Each element uses its own id, 34000 plus its index, and the offset is passed by
            // reference so the call can change it.
            bool dropped = ui.A(34000 + i, frame, ref offset);
            // Writing only on change avoids adding zero entries for elements that were never
            // touched.
            if (offset != before)
            {
                PositionByName[layoutKey] = new(flipped ? -offset.X : offset.X, offset.Y);
            }
            // On a drop, SaveElementOffset recomputes the offset from the clamped bounds actually
            // drawn, so the stored value matches where the element ended up.
            if (dropped) SaveElementOffset(viewport, key);
        }

        ui.A(panel);
        ui.A(Localize("끌어서 옮기세요"), new(panel.X, panel.Y + ui.A(6f), panel.Width, ui.A(22f)), 14f, new(200, 214, 230));
        // 취소 / 초기화 / 저장 버튼
        if (ui.b(new(left, top, buttonWidth, buttonHeight), Localize("취소")))
        {
            ExitEdit(false);
            // Returns immediately because the edit session has ended and the rest of the editor
            // drawing no longer applies.
            return;
        }
        if (ui.b(new(left + buttonWidth + gap, top, buttonWidth, buttonHeight), Localize("초기화")))
        {
            // Reset clears only the current orientation's entries. Keys are collected first
            // because removing from a Dictionary while enumerating it throws.
            string suffix = viewport.Height > viewport.Width ? ".p" : ".l";
            List<string> keys = new();
            foreach (string name in PositionByName.Keys) if (name.EndsWith(suffix, StringComparison.Ordinal)) keys.Add(name);
            foreach (string name in keys) PositionByName.Remove(name);
            keys.Clear();
            foreach (string name in ScaleByName.Keys) if (name.EndsWith(suffix, StringComparison.Ordinal)) keys.Add(name);
            foreach (string name in keys) ScaleByName.Remove(name);
        }
        else if (ui.b(new(left + (buttonWidth + gap) * 2, top, buttonWidth, buttonHeight), Localize("저장")))
        {
            ExitEdit(true);
            return;
        }

        // 선택된 요소의 크기 조절바
        Rectangle sliderArea = new(panel.X, top + buttonHeight + ui.A(6f), panel.Width, ui.A(56f));
        // A label is found only if the selected element is still visible; otherwise the hint is
        // shown instead of a slider.
        string? selectedLabel = null;
        foreach (var (key, label) in featureLabels)
        {
            if (key != selectedElement) continue;
            Rectangle bounds = GetElementBounds(viewport, key);
            if (!bounds.IsEmpty) selectedLabel = label;
        }
        if (selectedLabel == null || selectedElement == null)
        {
            ui.A(Localize("눌러서 고르면 크기를 바꿀 수 있어요"), sliderArea, 13f, new(170, 186, 204));
            return;
        }

        float currentScale = GetScale(viewport, selectedElement);
        float newScale = currentScale;
        ui.A(34100, sliderArea, string.Concat(Localize(selectedLabel), " ", Localize("크기")), ref newScale, 0.6f, 1.6f, $"{(int)MathF.Round(currentScale * 100f)}%");
        // Changes under 0.025, which is half of SetScale's 0.05 step, are ignored because they
        // would mostly round back to the same step.
        if (MathF.Abs(newScale - currentScale) >= 0.025f)
        {
            SetScale(viewport, selectedElement, newScale);
            // For elements other than stats and status, the offset is re-derived after resizing,
            // since clamping in ApplyLayout may have moved the scaled rectangle.
            if (selectedElement is not ("stats" or "status")) SaveElementOffset(viewport, selectedElement);
        }
    }

    /// <summary>
    /// Stats and status are never mirrored; every other key follows isLayoutMirrored.
    /// </summary>
    private bool IsFlippedX(string key) => key is not ("stats" or "status") && isLayoutMirrored;

    /// <summary>
    /// The offset becomes the difference between the drawn bounds and the bounds with the offset
    /// removed and clamping off. A zero difference deletes the key. For example, current X 140 and
    /// base X 100 give dx 40, which is stored as -40 when mirrored.
    /// </summary>
    private void SaveElementOffset(Microsoft.Xna.Framework.Graphics.Viewport viewport, string key)
    {
        string layoutKey = GetLayoutKey(viewport, key);
        Rectangle current = GetElementBounds(viewport, key);
        Rectangle unshifted = GetUnshiftedBounds(viewport, key, false);
        if (current.IsEmpty || unshifted.IsEmpty) return;
        float dx = current.X - unshifted.X, dy = current.Y - unshifted.Y;
        if (dx == 0 && dy == 0) PositionByName.Remove(layoutKey);
        else PositionByName[layoutKey] = new(IsFlippedX(key) ? -dx : dx, dy);
    }

    /// <summary>오프셋을 뺀 기본 영역 (current가 true면 지금 그리는 영역)</summary>
    private Rectangle GetUnshiftedBounds(Microsoft.Xna.Framework.Graphics.Viewport viewport, string key, bool current)
    {
        if (current) return GetElementBounds(viewport, key);
        // Stats and status keep their own drag offsets, which are subtracted directly instead of
        // going through PositionByName.
        if (key == "stats")
        {
            return hasStats ? new(statsBounds.X - (int)statsDragOffset.X, statsBounds.Y - (int)statsDragOffset.Y, statsBounds.Width, statsBounds.Height) : Rectangle.Empty;
        }
        if (key == "status")
        {
            return statusBounds.IsEmpty ? Rectangle.Empty : new(statusBounds.X - (int)statusDragOffset.X, statusBounds.Y - (int)statusDragOffset.Y, statusBounds.Width, statusBounds.Height);
        }
        // 그 밖의 요소는 오프셋을 잠시 빼고 기본 위치 계산
        string layoutKey = GetLayoutKey(viewport, key);
        // The offset is removed temporarily and restored in finally, so the dictionary is left
        // intact even if measuring throws. Any stored scale still applies during measurement.
        bool removed = PositionByName.Remove(layoutKey, out var saved);
        suppressClamp = true;
        try
        {
            return GetElementBounds(viewport, key);
        }
        finally
        {
            suppressClamp = false;
            if (removed) PositionByName[layoutKey] = saved;
        }
    }

    /// <summary>
    /// Draws four strips of the given thickness along the edges; the corners are covered twice.
    /// </summary>
    private void DrawBorder(Rectangle rect, Color color, int thickness)
    {
        ui.A(new(rect.X, rect.Y, rect.Width, thickness), color);
        ui.A(new(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
        ui.A(new(rect.X, rect.Y, thickness, rect.Height), color);
        ui.A(new(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
    }

    /// <summary>"dx,dy" 형식의 UI 오프셋 값 적용</summary>
    private void ParseOffset(string key, string value)
    {
        // Parses "dx,dy" with invariant culture, so "12, -40" gives (12,-40). Extra parts are
        // ignored, and an empty key or a parse failure leaves the dictionary unchanged.
        string[] parts = value.Split(',', StringSplitOptions.TrimEntries);
        if (key.Length == 0 || parts.Length < 2
            || !float.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float dx)
            || !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float dy)) return;
        if (MathF.Abs(dx) > 16000f || MathF.Abs(dy) > 16000f) return; // 실기기 HUD 크기보다 큰 값은 버림
        PositionByName[key] = new(dx, dy);
    }

    /// <summary>"hudsz." 항목 값을 읽어 범위 안이고 기본값이 아닐 때만 저장</summary>
    private void ParseScale(string key, string value)
    {
        if (key.Length == 0 || !float.TryParse(value.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float scale)) return;
        // The negated comparisons also reject NaN, because every comparison with NaN is false.
        if (!(scale >= 0.6f) || !(scale <= 1.6f) || MathF.Abs(scale - 1f) < 0.001f) return;
        ScaleByName[key] = scale;
    }

    private string SerializeLayout()
    {
        // An empty string is returned when nothing differs from the defaults.
        if (PositionByName.Count == 0 && ScaleByName.Count == 0) return "";
        var builder = new StringBuilder();
        foreach (var (key, offset) in PositionByName)
        {
            // Offsets are rounded to whole numbers; key "chat.p" with offset (12.6,-3.2) is
            // written as "hud.chat.p=13,-3".
            builder.Append("hud.").Append(key).Append('=').Append((int)MathF.Round(offset.X)).Append(',').Append((int)MathF.Round(offset.Y)).Append('\n');
        }
        foreach (var (key, scale) in ScaleByName)
        {
            // The "0.##" format drops trailing zeros: 1.25 is written as "1.25" and 0.6 as "0.6".
            builder.Append("hudsz.").Append(key).Append('=').Append(scale.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
        }
        return builder.ToString();
    }

    /// <summary>
    /// Draws the stats panel, status bar, chat box, icons, emote wheel and joystick in one sprite
    /// batch, in this order, so later items overlap earlier ones; the log is drawn after the batch
    /// ends.
    /// </summary>
    private void DrawChat(Microsoft.Xna.Framework.Graphics.Viewport viewport)
    {
        if (fontSystem == null) return;
        spriteBatch.Begin();
        float scale = scaler.a(viewport) * uiScale;
        DrawStatsPanel(scale);
        DrawStatusBar(viewport, scale);
        var (x, y, width, height) = GetChatBounds(viewport);
        DrawPreviewOverlay(viewport);
        // A corner radius of half the height gives the chat box fully rounded ends.
        float radius = height * 0.5f;
        int left = (int)x, top = (int)y, boxWidth = (int)width, boxHeight = (int)height;
        int border = (int)MathF.Max(1f, scale);
        // When isPendingClose is set, the box uses accentColor2 and full opacity; otherwise it
        // uses the default color at 0.82.
        DrawButton(left, top, boxWidth, boxHeight, radius, border, isPendingClose ? accentColor2 : null, isPendingClose ? 1f : 0.82f);
        DrawChatInput(viewport, x, y, width, height, scale);
        DrawChatToggle(viewport);
        DrawStatusIcon(viewport, scale);
        DrawInfoIcon(viewport, scale);
        DrawEmoteWheel(viewport);
        DrawJoystick(viewport);
        spriteBatch.End();
        DrawLog(viewport);
    }

    private void DrawChatInput(Microsoft.Xna.Framework.Graphics.Viewport viewport, float x, float y, float width, float height, float scale)
    {
        if (fontSystem == null) return;
        // Font size is 60% of the scaled chat row height, with a minimum of 14.
        var font = fontSystem.GetFont(MathF.Max(14, (int)(GetScaledChatRowHeight(viewport) * 0.6f)));
        float textX = x + height * 0.55f;
        // Without isPendingClose, only the placeholder is drawn, vertically centered.
        if (!isPendingClose)
        {
            var placeholderSize = font.MeasureString("메시지 입력...");
            spriteBatch.DrawString(font, Localize("메시지 입력..."), new Vector2(textX, y + (height - placeholderSize.Y) / 2f), new Color(255, 255, 255, 150));
            return;
        }
        if (IsEnabled() && !forceChatRedraw) return;
        string composition = global::b.ClipManager.A();
        // Both branches clamp the caret to the text length so the Substring calls below cannot go
        // out of range. On mobile, a negative or missing platform caret falls back to the end of
        // the text.
        int caret = IsMobilePlatform()
            ? (ActivePanel?.A() is int platformCaret && platformCaret >= 0 ? Math.Clamp(platformCaret, 0, inputText.Length) : inputText.Length)
            : Math.Clamp(caretIndex, 0, inputText.Length);
        string beforeCaret = inputText.Substring(0, caret), afterCaret = inputText.Substring(caret);
        // Text still being composed is shown inline at the caret position.
        string display = beforeCaret + composition + afterCaret;
        // A single space is measured for empty text so the caret still gets a height.
        var textSize = font.MeasureString(display.Length > 0 ? display : " ");
        float textY = y + (height - textSize.Y) / 2f;
        float caretX = beforeCaret.Length + composition.Length > 0 ? font.MeasureString(beforeCaret + composition).X : 0f;
        float visibleWidth = MathF.Max(1f, width - height * 1.1f);
        // The text scrolls left just enough to keep the caret visible. For example, visibleWidth
        // 300, caretX 350 and scale 1 give a scroll of 52.
        float scroll = MathF.Max(0f, caretX + scale * 2f - visibleWidth);
        caretOffset = scroll;
        float drawX = textX - scroll;
        // Intersecting with the viewport keeps the scissor rectangle inside the screen.
        var clip = Rectangle.Intersect(new Rectangle((int)textX, (int)y, (int)visibleWidth, (int)MathF.Ceiling(height)), new Rectangle(0, 0, viewport.Width, viewport.Height));
        // The batch has to restart with scissorState for the scissor to take effect; the previous
        // scissor is saved and restored afterwards.
        spriteBatch.End();
        var previousScissor = GraphicsDevice.ScissorRectangle;
        spriteBatch.Begin(rasterizerState: scissorState);
        GraphicsDevice.ScissorRectangle = clip;
        // The selection highlight is desktop-only and spans from the measured width of the text
        // before the selection start to that before its end.
        if (!IsMobilePlatform() && HasSelection2())
        {
            var (selectionStart, selectionEnd) = SelectionRange;
            float startX = drawX + (selectionStart > 0 ? font.MeasureString(inputText.Substring(0, selectionStart)).X : 0f);
            float endX = drawX + (selectionEnd > 0 ? font.MeasureString(inputText.Substring(0, selectionEnd)).X : 0f);
            DrawDot(startX, textY, MathF.Max(2f, endX - startX), textSize.Y, new Color(70, 120, 200, 120));
        }
        spriteBatch.DrawString(font, display, new Vector2(drawX, textY), Color.White);
        // The caret blinks by the parity of elapsedSeconds × 2.5, toggling every 0.4 seconds. For
        // example, 0.5 seconds gives 1.25, whose integer part 1 is odd, so the caret is hidden.
        if (!HasSelection2() && (int)(elapsedSeconds * 2.5f) % 2 == 0)
        {
            DrawDot(drawX + caretX, textY, MathF.Max(1f, textSize.Y * 0.06f), textSize.Y, Color.White);
        }
        if (composition.Length > 0)
        {
            float compositionX = beforeCaret.Length > 0 ? font.MeasureString(beforeCaret).X : 0f;
            float compositionWidth = font.MeasureString(composition).X;
            // Composed text is underlined with a two-pixel bar one pixel below the text line.
            DrawDot(drawX + compositionX, textY + textSize.Y + 1f, compositionWidth, 2f, Color.White);
        }
        spriteBatch.End();
        GraphicsDevice.ScissorRectangle = previousScissor;
        spriteBatch.Begin();
        // When the text is scrolled, an ellipsis on a dark backing is drawn over the left edge
        // after the scissor is released.
        if (scroll > 0.5f)
        {
            float ellipsisWidth = font.MeasureString("…").X + scale * 6f;
            DrawDot(textX - scale * 2f, y + height * 0.18f, ellipsisWidth, height * 0.64f, new Color(0, 0, 0, 150));
            spriteBatch.DrawString(font, "…", new Vector2(textX + scale, textY), new Color(255, 255, 255, 200));
        }
    }
}

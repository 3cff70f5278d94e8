/*
 * Draws and drives a hold-to-open emote panel and its companion right-click mode slot on the
 * game's main screens. It also draws a repair dialog for choosing clothing, a coordinate status
 * label, rounded rectangles and generated textures. Slot rectangles start in ComputeMainSlot and
 * ComputeRightClickSlot, pass through MirrorLayout and ApplyLayout (or a computed PanelLayout),
 * and are shared by hit-testing, panel layout and drawing. HandlePointerInput keeps hold timers
 * and open flags that DrawEmoteWheel later reads to show hold progress and the picker.
 * BuildPickerRects and BuildEmoteRects refill reused lists on every call, so a returned list is
 * only valid until the next call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using b;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client;

public partial class MainGame : Game
{
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(IntPtr windowHandle, out uint processId);

    /// <summary>
    /// Fills a rounded rectangle using the one-pixel texture. A middle block spans the width minus
    /// both radii, and one-pixel columns on each side follow a circle. For radius 4, column 0 has
    /// inset 4 - sqrt(16 - 16) = 4, and column 1 has inset 4 - sqrt(16 - 9) ≈ 1.35, so its height
    /// is height - 2.7.
    /// </summary>
    private void DrawRoundedRect(float x, float y, float width, float height, float radius, Color color)
    {
        spriteBatch.Draw(pixelTexture, new Rectangle((int)(x + radius), (int)y, (int)MathF.Max(0f, width - radius * 2f), (int)height), color);
        // Rounding up means a fractional radius still gets its last partial column.
        int steps = (int)MathF.Ceiling(radius);
        for (int column = 0; column < steps; column++)
        {
            // The circle's centre sits at column = radius, so the inset shrinks from radius at the
            // outer edge to near zero at the inner edge. The inner Max guards against a tiny
            // negative value before the square root.
            float inset = radius - MathF.Sqrt(MathF.Max(0f, radius * radius - (radius - column) * (radius - column)));
            float columnHeight = height - inset * 2f;
            // Skips columns where the curve swallows the whole height, which would otherwise give
            // zero or negative heights. For example, with height 8 and radius 4, column 0 is
            // skipped.
            if (!(columnHeight <= 0f))
            {
                spriteBatch.Draw(pixelTexture, new Rectangle((int)(x + column), (int)(y + inset), 1, (int)MathF.Ceiling(columnHeight)), color);
                spriteBatch.Draw(pixelTexture, new Rectangle((int)(x + width - 1f - column), (int)(y + inset), 1, (int)MathF.Ceiling(columnHeight)), color);
            }
        }
    }

    /// <summary>
    /// Each texture is built once, guarded by its null check, and reused on later calls. The
    /// GraphicsDevice must already exist.
    /// </summary>
    private void EnsureTextures()
    {
        if (backdropTexture == null)
        {
            Color topColor = new Color(16, 20, 32);
            Color bottomColor = new Color(30, 40, 64);
            // Builds a 1×256 vertical gradient: row 0 is topColor, row 255 is bottomColor, and
            // rows in between blend by row/255.
            Color[] gradient = new Color[256];
            for (int row = 0; row < 256; row++)
            {
                gradient[row] = Color.Lerp(topColor, bottomColor, (float)row / 255f);
            }
            backdropTexture = new Texture2D(base.GraphicsDevice, 1, 256);
            backdropTexture.SetData(gradient);
        }
        if (glowTexture3 == null)
        {
            // Builds a 256×256 radial glow measured from pixel centres (the +0.5). Distance is
            // normalised by 128 and clamped, so the corners are fully transparent.
            float glowRadius = 128f;
            Color[] glowPixels = new Color[65536];
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float dx = (float)x - glowRadius + 0.5f;
                    float dy = (float)y - glowRadius + 0.5f;
                    float falloff = 1f - Math.Clamp(MathF.Sqrt(dx * dx + dy * dy) / glowRadius, 0f, 1f);
                    // Smoothstep falloff t²(3 - 2t). At distance 64, t = 0.5 gives 0.25 × 2 = 0.5,
                    // so alpha is about 127. RGB equals alpha, which makes the colour
                    // premultiplied.
                    byte alpha = (byte)(falloff * falloff * (3f - 2f * falloff) * 255f);
                    glowPixels[y * 256 + x] = new Color(alpha, alpha, alpha, alpha);
                }
            }
            glowTexture3 = new Texture2D(base.GraphicsDevice, 256, 256);
            glowTexture3.SetData(glowPixels);
        }
        if (haloTexture == null)
        {
            // Builds a 64×64 disc of radius 32 with a one-pixel soft edge. A pixel centre at
            // distance 31.5 gets alpha 0.5 × 255 ≈ 127, and anything at distance 31 or less is
            // opaque.
            float haloRadius = 32f;
            Color[] haloPixels = new Color[4096];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = (float)x - haloRadius + 0.5f;
                    float dy = (float)y - haloRadius + 0.5f;
                    byte alpha = (byte)(Math.Clamp(haloRadius - MathF.Sqrt(dx * dx + dy * dy), 0f, 1f) * 255f);
                    haloPixels[y * 64 + x] = new Color(alpha, alpha, alpha, alpha);
                }
            }
            haloTexture = new Texture2D(base.GraphicsDevice, 64, 64);
            haloTexture.SetData(haloPixels);
        }
    }

    private void DrawStatusLabel(Viewport viewport)
    {
        // The label is drawn only when bnv and brj exist and forwardInput is set.
        if (bnv == null || !forwardInput || brj == null)
        {
            return;
        }
        bool portrait = viewport.Height > viewport.Width;
        // The left edge is the larger of a 12-unit margin and the row height plus 4, pulled back
        // by 6 units.
        int x = Math.Max(ui.A(12f), (int)GetRowHeight(portrait) + ui.A(4f)) - ui.A(6f);
        // A positive fallbackTopY is used as the top reference. Otherwise the top comes from the
        // panel width, with the same 12-unit minimum.
        int y = ((fallbackTopY > 0) ? fallbackTopY : Math.Max(ui.A(12f), (int)GetPanelWidth(portrait) + ui.A(4f))) + ui.A(6f);
        // The X value is brj.A() divided by 2, while Y is brj.a() as it is. headerText is prefixed
        // with a three-space separator only when it is non-empty.
        string text = ((headerText.Length > 0) ? (headerText + "   ") : "") + $"X {brj.A() / 2} · Y {brj.a()}";
        if (attemptCount > 0)
        {
            // When attemptCount is positive, it is appended through the A format helper, and the
            // text colour changes to yellow further down.
            text = text + "   " + A("열라달려 {0}", attemptCount);
        }
        int padding = ui.A(7f);
        // The box width is the measured 12-point text width plus padding on both sides.
        int width = (int)ui.A(text, 12f) + padding * 2;
        int height = ui.A(20f);
        ui.A(new Rectangle(x, y, width, height), new Color(0, 0, 0, 100), ui.A(7f));
        ui.A(text, new Rectangle(x, y, width, height), 12f, (attemptCount > 0) ? new Color(255, 225, 120) : new Color(220, 230, 240));
        // Writes this label's bottom edge back so that later layout can stack below it.
        fallbackTopY = y + height;
    }

    /// <summary>
    /// Rebuilds CharacterRecords from a server JSON object. itemId becomes 0 when it is missing or
    /// not a number. Array items with a missing, non-numeric or zero id are dropped. Each kept
    /// entry reads q, qmax, nq and nqmax through ReadJsonNumber.
    /// </summary>
    private void LoadClothingData(JsonElement data)
    {
        CharacterRecords.Clear();
        targetItemId = ((data.TryGetProperty("itemId", out var itemIdValue) && itemIdValue.ValueKind == JsonValueKind.Number) ? itemIdValue.GetInt64() : 0);
        if (data.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in items.EnumerateArray())
            {
                ItemJson json = new ItemJson { Element = item };
                long id = ((item.TryGetProperty("id", out var idValue) && idValue.ValueKind == JsonValueKind.Number) ? idValue.GetInt64() : 0);
                if (id != 0)
                {
                    CharacterRecords.Add(new ClothingEntry(id, ReadJsonNumber("q", ref json), ReadJsonNumber("qmax", ref json), ReadJsonNumber("nq", ref json), ReadJsonNumber("nqmax", ref json)));
                }
            }
        }
        // The dialog opens only with a target and at least one candidate. The first entry is
        // preselected and the list scrolls to the top. clickPending is cleared so a click that is
        // already pending is not applied to a row.
        if (targetItemId != 0L && CharacterRecords.Count != 0)
        {
            selectedClothingId = CharacterRecords[0].Id();
            scrollOffset5 = 0f;
            isRepairOpen = true;
            clickPending = false;
        }
    }

    /// <summary>
    /// Linear search of the inventory by item.A. The first match is returned, or null when nothing
    /// matches.
    /// </summary>
    private Item FindItem2(long id)
    {
        foreach (Item item in inventory.a())
        {
            if (item.A == id)
            {
                return item;
            }
        }
        return null;
    }

    private void ConfirmRepair()
    {
        // The request bqt.a(target, chosen clothing) is sent only when an entry is selected and
        // bS() returns true. The dialog closes in every case.
        if (selectedClothingId != 0L && bS())
        {
            bqt.a(targetItemId, selectedClothingId);
        }
        isRepairOpen = false;
    }

    private void DrawRepairPanel(Viewport viewport)
    {
        if (!isRepairOpen)
        {
            return;
        }
        // The target item is re-checked every frame, and the dialog closes itself once that item
        // leaves the inventory.
        if (FindItem2(targetItemId) == null)
        {
            isRepairOpen = false;
            return;
        }
        ui.A(viewport, 140);
        // The panel is at most 380×430 scaled units, is shrunk to leave an 18-unit margin inside
        // the viewport, and is centred.
        int panelWidth = Math.Min(ui.A(380f), viewport.Width - ui.A(18f));
        int panelHeight = Math.Min(ui.A(430f), viewport.Height - ui.A(18f));
        Rectangle panel = new Rectangle((viewport.Width - panelWidth) / 2, (viewport.Height - panelHeight) / 2, panelWidth, panelHeight);
        ui.f(panel);
        ui.A(dop("번쩍번쩍 세제"), new Rectangle(panel.X, panel.Y + ui.A(14f), panelWidth, ui.A(28f)), 19f, UiRenderer.TextLight);
        int contentX = panel.X + ui.A(16f);
        int contentWidth = panelWidth - ui.A(32f);
        ui.B(dop("옷 한 벌의 내구도를 최대치의 1/3 만큼 회복하고 수선 횟수가 1회 늘어요.\n쓸 때마다 그 옷의 최대 내구도는 1/3 씩 줄어들어요."), new Rectangle(contentX, panel.Y + ui.A(46f), contentWidth, ui.A(40f)), 12f, new Color(190, 202, 218));
        int buttonHeight = ui.A(42f);
        int buttonY = panel.Bottom - buttonHeight - ui.A(14f);
        // The list fills the space between the description (94 units below the panel top) and a
        // 10-unit gap above the buttons.
        Rectangle listArea = new Rectangle(contentX, panel.Y + ui.A(94f), contentWidth, buttonY - ui.A(10f) - (panel.Y + ui.A(94f)));
        int rowHeight = ui.A(54f);
        int rowGap = ui.A(6f);
        // Scroll content height is count × (rowHeight + rowGap). For example, 5 entries give 5 ×
        // 60 scaled units, which the scroll helper (id 61000) uses to bound scrollOffset5.
        float contentHeight = (float)CharacterRecords.Count * (float)(rowHeight + rowGap);
        ui.A(61000, listArea, contentHeight, ref scrollOffset5);
        // The rectangle returned by ui.d is handed back to ui.E after the rows are drawn.
        Rectangle clip = ui.d(listArea);
        bool listHovered = UiRenderer.A(listArea, pointerPosition);
        for (int index = 0; index < CharacterRecords.Count; index++)
        {
            ClothingEntry entry = CharacterRecords[index];
            // Rows move up by the scroll offset. A row lying entirely above or below the list is
            // skipped, while a partly visible row is still drawn.
            Rectangle row = new Rectangle(listArea.X, listArea.Y + index * (rowHeight + rowGap) - (int)scrollOffset5, listArea.Width, rowHeight);
            if (row.Bottom < listArea.Y || row.Y > listArea.Bottom)
            {
                continue;
            }
            Item item = FindItem2(entry.Id());
            bool selected = entry.Id() == selectedClothingId;
            bool hovered = listHovered && UiRenderer.A(row, pointerPosition);
            // The border tint gives priority to selected, then hovered, then the default steel. A
            // second shape inset by one unit fills the row interior.
            ui.A(row, selected ? UiRenderer.C(170) : (hovered ? UiRenderer.C(110) : UiRenderer.Steel(70)), ui.A(8f));
            ui.A(new Rectangle(row.X + ui.A(1f), row.Y + ui.A(1f), row.Width - ui.A(2f), row.Height - ui.A(2f)), selected ? UiRenderer.A(10, 54, 112, 150) : UiRenderer.A(9, 14, 26, 130), ui.A(7f));
            Rectangle icon = new Rectangle(row.X + ui.A(6f), row.Y + ui.A(6f), rowHeight - ui.A(12f), rowHeight - ui.A(12f));
            if (item != null)
            {
                DrawItemIcon(icon, item.b, item.C, item.exq, false);
            }
            int textX = icon.Right + ui.A(10f);
            // The name falls back to "?" when the item is no longer in the inventory, and an item
            // with state "worn" gets a suffix.
            string text = item?.exn ?? "?";
            if (item?.exm == "worn")
            {
                text = text + "  " + dop("(착용 중)");
            }
            ui.A(text, new Vector2(textX, row.Y + ui.A(7f)), 13.5f, Color.White);
            // Shows the entry's current quality and maximum beside the values it would have after
            // repair.
            ui.A(A("내구도 {0:N0}/{1:N0} → {2:N0}/{3:N0}", entry.Q2(), entry.QMax(), entry.NewQ(), entry.NewQMax()), new Vector2(textX, row.Y + ui.A(29f)), 12f, new Color(150, 220, 255));
            // A pending click on a hovered row selects it, but not while the UI is dragging. The
            // click is consumed so no later row can take it.
            if (hovered && clickPending && !ui.IsDragging)
            {
                selectedClothingId = entry.Id();
                clickPending = false;
            }
        }
        ui.E(clip);
        // The two buttons split contentWidth minus a 10-unit gap equally. The left one closes the
        // dialog and the right one calls ConfirmRepair.
        int buttonWidth = (contentWidth - ui.A(10f)) / 2;
        if (ui.b(new Rectangle(contentX, buttonY, buttonWidth, buttonHeight), dop("취소"), 15f))
        {
            isRepairOpen = false;
        }
        if (ui.b(new Rectangle(contentX + buttonWidth + ui.A(10f), buttonY, buttonWidth, buttonHeight), dop("사용"), 15f))
        {
            ConfirmRepair();
        }
    }

    private int MapKeyCode(int keyCode)
    {
        // When bny is null, the key code is returned unchanged through the null-conditional and
        // ??.
        return bny?.A((uint)boa.A(), boa.a(), keyCode) ?? keyCode;
    }

    private static bool IsSpecialKey(int keyCode)
    {
        // Returns true only for codes 62 and 42. Code 62 is also what HandlePointerInput passes to
        // z on a short tap of the main slot.
        if (keyCode != 62)
        {
            return keyCode == 42;
        }
        return true;
    }

    private bool HasKeyMapping(int keyCode)
    {
        // The arguments go to bny in a different order from MapKeyCode, with keyCode second. The
        // result is true only when bny exists and returns more than one element.
        uint[] mapping = bny?.A((uint)boa.A(), keyCode, boa.a());
        if (mapping != null)
        {
            return mapping.Length > 1;
        }
        return false;
    }

    private (float, float, float, float) GetMainSlotRect(Viewport viewport)
    {
        // A computed PanelLayout supplies the emote rectangle directly. Without one, the default
        // slot is mirrored and then adjusted by ApplyLayout under the "emote" key.
        PanelLayout? layout = ComputeLayout(viewport);
        if (!layout.HasValue)
        {
            return ApplyLayout(viewport, "emote", MirrorLayout(viewport, ComputeMainSlot(viewport)), true, true);
        }
        return ToFloatRect(layout.Value.Emote());
    }

    private (float, float, float, float) ComputeMainSlot(Viewport viewport)
    {
        float size = GetIconSize(viewport);
        // The gap is 0.34 of the icon size, so a 60-pixel icon gets a 20.4-pixel gap.
        float gap = size * 0.34f;
        // In landscape, the slot sits in the bottom-right corner, inset by the clamped column and
        // height margins of 24 and 16.
        if (viewport.Width > viewport.Height)
        {
            return (viewport.Width - ClampMinColumnWidth(false, 24f) - size, viewport.Height - ClampMinHeight(false, 16f) - size, size, size);
        }
        var (voiceX, voiceY, voiceWidth, _) = GetVoiceSlotBounds(viewport);
        // In portrait, the slot stacks above the voice slot when that slot has width. With voice
        // at y 500 and size 60, the main slot's y is 500 - 60 - 20.4 = 419.6.
        if (voiceWidth > 0f)
        {
            return (voiceX, voiceY - size - gap, size, size);
        }
        var (baseX, baseY, baseWidth, baseHeight) = GetBaseLayout(viewport, true);
        float photoWidth = GetPhotoSlotBounds(viewport).Item3;
        // Otherwise the slot goes to the right of the base layout and is centred vertically. It is
        // pushed one further size + gap when the photo slot is present.
        return (baseX + baseWidth + gap + ((photoWidth > 0f) ? (size + gap) : 0f), baseY + (baseHeight - size) / 2f, size, size);
    }

    private bool IsPointInMainSlot(float x, float y)
    {
        var (slotX, slotY, slotWidth, slotHeight) = GetMainSlotRect(base.GraphicsDevice.Viewport);
        float centerX = slotX + slotWidth / 2f;
        float centerY = slotY + slotHeight / 2f;
        // The hit area is a circle whose diameter is the slot width. Height only sets the centre,
        // and a point exactly on the rim counts as inside.
        float radius = slotWidth / 2f;
        return (x - centerX) * (x - centerX) + (y - centerY) * (y - centerY) <= radius * radius;
    }

    private (float, float, float, float) GetRightClickSlot(Viewport viewport)
    {
        // Follows the same mirror and ApplyLayout pipeline under the "rclick" key, but has no
        // PanelLayout branch.
        return ApplyLayout(viewport, "rclick", MirrorLayout(viewport, ComputeRightClickSlot(viewport)), true, true);
    }

    private (float, float, float, float) ComputeRightClickSlot(Viewport viewport)
    {
        float size = GetIconSize(viewport);
        float gap = size * 0.34f;
        // Built from the unmirrored default main slot rather than GetMainSlotRect, so customising
        // the main slot does not move this one. In portrait it goes above the main slot, and in
        // landscape to its left.
        var (mainX, mainY, _, _) = ComputeMainSlot(viewport);
        if (viewport.Width <= viewport.Height)
        {
            return (mainX, mainY - (size + gap), size, size);
        }
        return (mainX - size - gap, mainY, size, size);
    }

    private static void PreloadLabels()
    {
        // The returned strings are discarded, so only what dop does internally has any effect
        // here.
        dop("웃기");
        dop("울기");
        dop("놀람");
        dop("안녕");
        dop("네");
        dop("아니요");
        dop("몰라요");
        dop("우클릭");
        dop("방향전환");
    }

    private List<Rectangle> BuildPickerRects(Viewport viewport)
    {
        // Reuses pickerRects and clears it on every call.
        List<Rectangle> list = pickerRects;
        list.Clear();
        var (slotX, slotY, slotWidth, slotHeight) = ComputeRightClickSlot(viewport);
        // There is one option per mouseHints entry. Each is 1.8× the slot width and 0.66× its
        // height, right-aligned with the slot and stacked upward. For a 60-pixel slot at y 400,
        // the sizes are 108×39 with a gap of 8, giving option tops at 353 and 306.
        int width = (int)(slotWidth * 1.8f);
        int height = (int)(slotHeight * 0.66f);
        int gap = (int)(slotHeight * 0.14f);
        int x = (int)(slotX + slotWidth - (float)width);
        int y = (int)slotY - gap;
        for (int i = 0; i < mouseHints.Length; i++)
        {
            y -= height;
            list.Add(new Rectangle(x, y, width, height));
            y -= gap;
        }
        // Reflects each option across the viewport's vertical centre line, as the slots are when
        // the layout is mirrored.
        if (isLayoutMirrored)
        {
            for (int j = 0; j < list.Count; j++)
            {
                list[j] = new Rectangle(viewport.Width - list[j].X - list[j].Width, list[j].Y, list[j].Width, list[j].Height);
            }
        }
        if (HasCustomLayout(viewport, "rclick"))
        {
            var (defaultX, defaultY, defaultWidth, _) = MirrorLayout(viewport, ComputeRightClickSlot(viewport));
            var (customX, customY, customWidth, _) = GetRightClickSlot(viewport);
            // Shifts the options by how far the customised slot moved from its mirrored default.
            // The anchor is the right edge normally and the left edge when mirrored, which matches
            // the side the options are aligned to.
            int offsetX = (int)(isLayoutMirrored ? (customX - defaultX) : (customX + customWidth - (defaultX + defaultWidth)));
            int offsetY = (int)(customY - defaultY);
            for (int k = 0; k < list.Count; k++)
            {
                list[k] = new Rectangle(list[k].X + offsetX, list[k].Y + offsetY, list[k].Width, list[k].Height);
            }
        }
        return list;
    }

    private List<Rectangle> BuildEmoteRects(Viewport viewport)
    {
        // Reuses emoteRects, and DP() runs before emoteIndices is read. With no emotes, the bounds
        // are emptied and an empty list is returned.
        List<Rectangle> list = emoteRects;
        list.Clear();
        DP();
        int count = emoteIndices.Count;
        if (count == 0)
        {
            emoteWheelBounds = Rectangle.Empty;
            return list;
        }
        var (slotX, slotY, slotWidth, slotHeight) = GetMainSlotRect(viewport);
        bool portrait = viewport.Height > viewport.Width;
        // The grid is 2 columns in portrait and 4 in landscape, and rows round up. For example, 6
        // emotes in landscape give (6 + 3) / 4 = 2 rows.
        int columns = (portrait ? 2 : 4);
        int rows = (count + columns - 1) / columns;
        // Sizes scale with the slot height and have floors. For a 60-pixel slot on desktop in
        // landscape: gap 8, padding 10, header 35, cell 54×115, panel width 20 + 460 + 24 = 504,
        // and with 2 rows the panel height is 179.
        int gap = Math.Max(5, (int)MathF.Round(slotHeight * 0.13f));
        int padding = Math.Max(7, (int)MathF.Round(slotHeight * 0.16f));
        int headerHeight = Math.Max(24, (int)MathF.Round(slotHeight * 0.58f));
        int cellHeight = Math.Max(34, (int)MathF.Round(slotHeight * (IsMobilePlatform() ? 0.98f : 0.9f)));
        int cellWidth = Math.Max(cellHeight + 1, (int)MathF.Round(slotHeight * (portrait ? 2.18f : 1.92f)));
        int minX = (int)MathF.Ceiling(ClampMinRowHeight(portrait, 10f));
        int maxX = (int)MathF.Floor((float)viewport.Width - ClampMinColumnWidth(portrait, 10f));
        int availableWidth = Math.Max(1, maxX - minX);
        int panelWidth = padding * 2 + cellWidth * columns + gap * (columns - 1);
        // Cells narrow when the panel would exceed the horizontal space between the clamped
        // margins, but never below 1.
        if (panelWidth > availableWidth)
        {
            cellWidth = Math.Max(1, (availableWidth - padding * 2 - gap * (columns - 1)) / columns);
            panelWidth = padding * 2 + cellWidth * columns + gap * (columns - 1);
        }
        int panelHeight = padding * 2 + headerHeight + gap + cellHeight * rows + gap * (rows - 1);
        int bottomGap = gap + Math.Max(2, (int)MathF.Round(slotHeight * 0.04f));
        int minY = (int)MathF.Ceiling(ClampMinWidth(portrait, 10f));
        int availableHeight = Math.Max(1, (int)slotY - bottomGap - minY);
        if (panelHeight > availableHeight)
        {
            // fixedHeight is everything in panelHeight except the cells. Cell height then shrinks
            // to fit the space above the slot, down to a floor of 30, so the panel can still
            // overflow on very short screens.
            int fixedHeight = padding * 2 + headerHeight + gap * rows;
            cellHeight = Math.Max(30, (availableHeight - fixedHeight) / rows);
            panelHeight = padding * 2 + headerHeight + gap + cellHeight * rows + gap * (rows - 1);
        }
        // The panel's right edge is aligned with the slot's right edge, capped at maxX, and
        // clamped so the left edge stays at or after minX. Vertically it sits bottomGap above the
        // slot but no higher than minY.
        int panelX = Math.Clamp(Math.Min(maxX, (int)MathF.Round(slotX + slotWidth)) - panelWidth, minX, Math.Max(minX, maxX - panelWidth));
        int panelY = Math.Max(minY, (int)MathF.Round(slotY) - bottomGap - panelHeight);
        emoteWheelBounds = new Rectangle(panelX, panelY, panelWidth, panelHeight);
        // Padding is stored in emoteCellSize and header height in emoteLabelSize for the drawing
        // code.
        emoteCellSize = padding;
        emoteLabelSize = headerHeight;
        int top = panelY + padding + headerHeight + gap;
        for (int i = 0; i < count; i++)
        {
            int row = i / columns;
            int column = i % columns;
            // A short last row is centred. With 6 emotes in 4 columns, the second row's two cells
            // are offset by half of the two missing cells plus their gaps.
            int rowCount = Math.Min(columns, count - row * columns);
            int rowWidth = rowCount * cellWidth + (rowCount - 1) * gap;
            int rowX = panelX + (panelWidth - rowWidth) / 2;
            list.Add(new Rectangle(rowX + column * (cellWidth + gap), top + row * (cellHeight + gap), cellWidth, cellHeight));
        }
        return list;
    }

    private void HandlePointerInput(bool pressed, bool held, bool released, float deltaTime)
    {
        // Cleared on every call and set whenever these controls capture or sit under the pointer.
        isInputHandled = false;
        // Only screen 0 and the two GroupB screens are handled. Anywhere else, the wheel closes
        // and any main-slot hold is cancelled.
        if (screen != 0 && screen != ScreenState.GroupBPrimary && screen != ScreenState.GroupBSecondary)
        {
            isEmoteWheelOpen = false;
            isRightHeld = false;
            return;
        }
        Vector2 pointer = pointerPosition;
        // On mobile with the wheel closed, the right-click slot is handled first. A hold of 0.5 s
        // opens the mode picker.
        if (IsMobilePlatform() && !isEmoteWheelOpen)
        {
            var (clickX, clickY, clickWidth, clickHeight) = GetRightClickSlot(base.GraphicsDevice.Viewport);
            bool overRightClick = pointer.X >= clickX && pointer.X <= clickX + clickWidth && pointer.Y >= clickY && pointer.Y <= clickY + clickHeight;
            if (isMainHeld)
            {
                isInputHandled = true;
                if (held)
                {
                    mainHoldTime += deltaTime;
                    if (!mainHoldFired && mainHoldTime >= 0.5f)
                    {
                        isPickerOpen = true;
                        mainHoldFired = true;
                        ResetInteractionState();
                    }
                }
                if (released)
                {
                    if (!mainHoldFired && overRightClick)
                    {
                        // A quick tap released over the slot toggles the mode: 0 becomes 1, 1
                        // becomes 0, and 2 becomes 1.
                        inputMode = ((inputMode != 1) ? 1 : 0);
                    }
                    isMainHeld = false;
                    clickPending = false;
                }
                return;
            }
            if (isPickerOpen)
            {
                isInputHandled = true;
                if (released)
                {
                    // Uses the first two picker options, so mouseHints must have at least two
                    // entries. A release on option 0 sets mode 1, on option 1 sets mode 2, and
                    // elsewhere off the slot closes the picker. A release over the slot leaves it
                    // open.
                    List<Rectangle> pickers = BuildPickerRects(base.GraphicsDevice.Viewport);
                    if (UiRenderer.A(pickers[0], pointer))
                    {
                        inputMode = 1;
                        isPickerOpen = false;
                    }
                    else if (UiRenderer.A(pickers[1], pointer))
                    {
                        inputMode = 2;
                        isPickerOpen = false;
                    }
                    else if (!overRightClick)
                    {
                        isPickerOpen = false;
                    }
                    clickPending = false;
                }
                return;
            }
            // A press on the slot starts a fresh hold timer. Merely hovering also consumes input
            // so the world underneath gets nothing.
            if (pressed && overRightClick)
            {
                isMainHeld = true;
                mainHoldFired = false;
                mainHoldTime = 0f;
                isInputHandled = true;
                return;
            }
            if (overRightClick)
            {
                isInputHandled = true;
                return;
            }
        }
        // While the wheel is open, all input is consumed. A release on a cell sends that emote's
        // Id through z and leaves the wheel open. A release outside both the slot and the panel
        // closes it.
        if (isEmoteWheelOpen)
        {
            isInputHandled = true;
            if (released)
            {
                List<Rectangle> emotes = BuildEmoteRects(base.GraphicsDevice.Viewport);
                isRightHeld = false;
                for (int i = 0; i < emotes.Count; i++)
                {
                    if (UiRenderer.A(emotes[i], pointer))
                    {
                        z(emoteBindings[emoteIndices[i]].Id);
                        clickPending = false;
                        return;
                    }
                }
                if (!IsPointInMainSlot(pointer.X, pointer.Y) && !UiRenderer.A(emoteWheelBounds, pointer))
                {
                    isEmoteWheelOpen = false;
                }
                clickPending = false;
            }
            return;
        }
        bool overMainSlot = IsPointInMainSlot(pointer.X, pointer.Y);
        // Pressing the main slot starts a hold. After 0.5 s the wheel opens and interaction state
        // is reset.
        if (pressed && overMainSlot)
        {
            isRightHeld = true;
            rightHoldFired = false;
            rightHoldTime = 0f;
        }
        if (isRightHeld)
        {
            isInputHandled = true;
            if (held)
            {
                rightHoldTime += deltaTime;
                if (!rightHoldFired && rightHoldTime >= 0.5f)
                {
                    isEmoteWheelOpen = true;
                    rightHoldFired = true;
                    ResetInteractionState();
                }
            }
            if (released)
            {
                // A release before the hold fires, while still over the slot, sends code 62
                // through z. A release off the slot cancels without any action.
                if (!rightHoldFired && overMainSlot)
                {
                    z(62);
                    clickPending = false;
                }
                isRightHeld = false;
            }
        }
        else if (overMainSlot)
        {
            isInputHandled = true;
        }
    }

    private void DrawSprayIcon(float centerX, float centerY, float size, Color color)
    {
        Color bodyColor = new Color(238, 242, 250);
        float width = size * 0.56f;
        float height = size * 0.86f;
        float left = centerX - width / 2f;
        float top = centerY - height / 2f;
        float radius = width * 0.5f;
        float capHeight = height * 0.42f;
        float stroke = MathF.Max(1.5f, width * 0.11f);
        DrawFramedPanel(centerX, top, width * 0.5f, capHeight, radius, bodyColor);
        DrawRoundedRectangle(left, top, width, height, radius, stroke, bodyColor);
        DrawLine(new Vector2(centerX, top), new Vector2(centerX, top + capHeight), stroke, bodyColor);
        DrawLine(new Vector2(left + width * 0.06f, top + capHeight), new Vector2(left + width * 0.94f, top + capHeight), stroke, bodyColor);
    }

    private void DrawEmoteWheel(Viewport viewport)
    {
        var (slotX, slotY, slotSize, _) = GetMainSlotRect(viewport);
        // The frame is filled with slot x in X4, slot y in Width and slot size in Y4. These are
        // the values that the Layout helpers below read.
        Frame frame = default;
        frame.X4 = slotX;
        frame.Width = slotY;
        frame.Y4 = slotSize;
        float radius = frame.Y4 * 0.5f;
        float centerX = frame.X4 + radius;
        float centerY = frame.Width + radius;
        bool hovered = IsPointInMainSlot(pointerPosition.X, pointerPosition.Y);
        DrawSquareButton(frame.X4, frame.Width, frame.Y4, hovered ? accentColor2 : null);
        Color iconColor = new Color(238, 242, 250);
        // Strokes scale with slot size over 72, so a 72-pixel slot gets a 2.4 stroke, with a floor
        // of 1.5.
        float strokeWidth = MathF.Max(1.5f, frame.Y4 / 72f * 2.4f);
        DrawCircle(LayoutX(36f, ref frame), LayoutY(36f, ref frame), LayoutSize(17.5f, ref frame), strokeWidth, iconColor, 30);
        float eyeRadius = LayoutSize(2.6f, ref frame);
        DrawFramedPanel(LayoutX(30f, ref frame) - eyeRadius, LayoutY(32.5f, ref frame) - eyeRadius, eyeRadius * 2f, eyeRadius * 2f, eyeRadius, iconColor);
        DrawFramedPanel(LayoutX(42f, ref frame) - eyeRadius, LayoutY(32.5f, ref frame) - eyeRadius, eyeRadius * 2f, eyeRadius * 2f, eyeRadius, iconColor);
        DrawArc(LayoutX(36f, ref frame), LayoutY(40.5f, ref frame), LayoutSize(7f, ref frame), LayoutSize(6f, ref frame), 180f, 0f, MathF.Max(1.5f, frame.Y4 / 72f * 2.6f), iconColor, 12);
        // A progress ring is shown only while the hold has not yet fired. It starts at the top
        // (-90°) and sweeps by held time over 0.5 s. At 0.25 s it runs from -90° to 90° with 14
        // segments, and never uses fewer than 4.
        if (isRightHeld && !rightHoldFired && rightHoldTime > 0f)
        {
            float progress = Math.Clamp(rightHoldTime / 0.5f, 0f, 1f);
            DrawArc(centerX, centerY, radius * 0.91f, radius * 0.91f, -90f, -90f + 360f * progress, MathF.Max(1.5f, frame.Y4 * 0.045f), UiRenderer.C(205), Math.Max(4, (int)(28f * progress)));
        }
        // The right-click slot is drawn only on mobile once a font system exists. Its fill is
        // empty at mode 0, accentColor2 at mode 2 and accentColor3 otherwise, with a blue spray
        // icon for mode 2 and orange otherwise.
        if (IsMobilePlatform() && fontSystem != null)
        {
            var (clickX, clickY, clickWidth, clickHeight) = GetRightClickSlot(viewport);
            DrawSquareButton(clickX, clickY, clickWidth, (inputMode == 0) ? null : ((inputMode == 2) ? accentColor2 : accentColor3));
            Color sprayColor = ((inputMode == 2) ? new Color(120, 200, 255) : new Color(255, 160, 90));
            DrawSprayIcon(clickX + clickWidth / 2f, clickY + clickHeight / 2f, clickWidth * 0.6f, sprayColor);
            if (isPickerOpen)
            {
                List<Rectangle> list = BuildPickerRects(viewport);
                FontStashSharp.SpriteFontBase font = fontSystem.GetFont(14f);
                for (int i = 0; i < list.Count; i++)
                {
                    bool optionHovered = UiRenderer.A(list[i], pointerPosition);
                    DrawButton(list[i].X, list[i].Y, list[i].Width, list[i].Height, list[i].Height * 0.3f, 1, optionHovered ? accentColor2 : null, 1f);
                    string text = dop(mouseHints[i]);
                    Vector2 textSize = font.MeasureString(text);
                    Vector2 position = new Vector2(list[i].X + (list[i].Width - textSize.X) / 2f, list[i].Y + (list[i].Height - textSize.Y) / 2f);
                    // A one-pixel offset shadow is drawn before the white label and centred in the
                    // option using the measured text size.
                    spriteBatch.DrawString(font, text, new Vector2(position.X + 1f, position.Y + 1f), new Color(0, 0, 0, 180));
                    spriteBatch.DrawString(font, text, position, Color.White);
                }
            }
        }
        DrawExpressionMenu(viewport);
    }
}

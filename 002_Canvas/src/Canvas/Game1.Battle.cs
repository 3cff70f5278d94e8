/*
 * Draws the pet windows (info panel, pet bag, adoption picker and an import prompt) in immediate
 * mode: each call lays out rectangles from the viewport, paints them through `ui`, and reacts to
 * buttons or to `clickPending` in the same pass. Clicks on cells are taken by clearing
 * `clickPending`, so one press acts on at most one cell per frame. Window positions live in offset
 * fields that are clamped to the viewport on every draw. The second half keeps feature options in
 * `countByKey`; every typed setter goes through `StoreFeatureValue`, and remote sync works only
 * after `ApplyRemoteSettings` has set `settingsLoaded`, with `FlushRemoteSettings` sending the
 * string once the scheduled time has passed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using App.Region;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Canvas;

public partial class MainGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Fills a polygon with scanlines and even-odd pairing, one pixel row at a time. Each row is
    /// sampled at its center, and crossings are paired left to right. For the triangle
    /// (0,0),(10,0),(0,10) at row 4, scanY is 4.5 and the crossings are 0 and 5.5. They round to 0
    /// and 6, so a 6-pixel span is filled.
    /// </summary>
    private void FillPolygon(Vector2[] points, Color color)
    {
        var minY = float.MaxValue;
        var maxY = float.MinValue;
        foreach (var point in points) { minY = Math.Min(minY, point.Y); maxY = Math.Max(maxY, point.Y); }
        var crossings = new List<float>(8);
        // Rows run from the first whole row at or below the top vertex through the row that holds
        // the bottom vertex.
        for (var row = (int)MathF.Ceiling(minY); row <= (int)maxY; row++)
        {
            crossings.Clear();
            var scanY = row + .5f;
            for (var i = 0; i < points.Length; i++)
            {
                var start = points[i]; var end = points[(i + 1) % points.Length];
                // The test is half-open: an edge counts only when its ends lie on opposite sides
                // of scanY. A vertex shared by two edges is therefore counted once, and horizontal
                // edges never add a crossing, so the interpolation never divides by zero.
                if (start.Y <= scanY != (end.Y <= scanY)) crossings.Add(start.X + ((scanY - start.Y) / (end.Y - start.Y) * (end.X - start.X)));
            }
            crossings.Sort();
            // Crossings are taken in pairs as inside spans. An odd leftover crossing is ignored,
            // and a span that rounds to zero width draws nothing.
            for (var k = 0; k + 1 < crossings.Count; k += 2)
            {
                var left = (int)MathF.Round(crossings[k]); var right = (int)MathF.Round(crossings[k + 1]);
                if (right > left) ui.Fill(new Rectangle(left, row, right - left, 1), color);
            }
        }
    }

    private void DrawConditionBar(Rectangle bounds, string label, int percent, Color fill)
    {
        var labelWidth = ui.A(34f);
        ui.DrawText(label, new Vector2(bounds.X, bounds.Y), 11f, new Color(220, 220, 220));
        var bar = new Rectangle(bounds.X + labelWidth, bounds.Y + ui.A(3f), bounds.Width - labelWidth, bounds.Height - ui.A(6f));
        ui.Fill(bar, new Color(40, 40, 40)); ui.DrawOutline(bar, new Color(100, 100, 100), ui.A(1f));
        // The percent is clamped to 0..100 before scaling. For example, a 120-pixel bar at 45 gets
        // 54 filled pixels, and values below 0 or above 100 give an empty or a full bar.
        var filled = (int)(bar.Width * Math.Clamp(percent, 0, 100) / 100f);
        if (filled > 0) ui.Fill(new Rectangle(bar.X, bar.Y, filled, bar.Height), fill);
    }

    private void DrawPetInfoWindow(Viewport viewport)
    {
        var cell = default(IntRectState);
        var width = Math.Min(ui.A(344f), viewport.Width - ui.A(16f));
        // The body height comes from `contentHeight`, which this method sets at its end. Each
        // frame is sized from the previous frame's layout, with a fixed fallback before the first
        // measurement.
        var bodyHeight = contentHeight > 0 ? contentHeight : ui.A(300f);
        var messageHeight = ui.A(30f);
        var footerHeight = ui.A(50f);
        var height = Math.Min(bodyHeight + messageHeight + footerHeight, viewport.Height - ui.A(24f));
        // The offset is clamped before the rectangle is built, so a drag cannot leave the window
        // outside the viewport. The window is centered and then shifted by the clamped offset.
        windowOffset = ClampToViewport(windowOffset, width, height, viewport, 12); var bounds = new Rectangle((viewport.Width - width) / 2 + (int)windowOffset.X, (viewport.Height - height) / 2 + (int)windowOffset.Y, width, height);
        mainBounds = bounds; ui.DrawDefaultPanel(bounds); ui.DragHandle(71, new Rectangle(bounds.X, bounds.Y, width, ui.A(34f)), ref windowOffset); cell.X10 = bounds.X + ui.A(14f);
        var contentWidth = width - ui.A(28f); ui.DrawTextCentered(Localize("조이몬 정보"), new Rectangle(bounds.X, bounds.Y + ui.A(9f), width, ui.A(26f)), 17f, UiRenderer.TextLight);
        // `cell` holds the layout cursor for this window. X10 is the left edge and Height is the
        // running y position; Height is moved down after each section.
        cell.Height = bounds.Y + ui.A(40f); var portrait = ui.A(52f); DrawItemPreview(new Rectangle(cell.X10, cell.Height, portrait, portrait), petSpriteId, 0);
        var textX = cell.X10 + portrait + ui.A(10f);
        ui.DrawText(nickname2.Length > 0 ? nickname2 : Localize("조이몬"), new Vector2(textX, cell.Height), 17f, Color.White);
        ui.DrawText($"Lv.{petLevel}", new Vector2(textX, cell.Height + ui.A(28f)), 12f, new Color(150, 220, 150));
        // The status text has three cases. `!isEgg` gives the first localized state, `isAdult`
        // gives the second, and otherwise the `password` string is shown; the text color follows
        // the same branches.
        var status = !isEgg ? Localize("알 상태") : isAdult ? Localize("고치 상태") : password;
        ui.DrawText(status, new Vector2(textX + ui.A(54f), cell.Height + ui.A(28f)), 12f, !isEgg ? new Color(255, 200, 100) : isAdult ? new Color(200, 150, 255) : new Color(150, 220, 170));
        var owner = isOwned ? Localize("내 조이몬") : ownerName2.Length > 0 ? LocalizeFormat("주인: {0}", ownerName2) : "";
        // The owner label is right-aligned by subtracting its measured width from the content's
        // right edge. It is skipped when the label is empty, which happens for an unowned pet with
        // no owner name.
        if (owner.Length > 0) ui.DrawText(owner, new Vector2(cell.X10 + contentWidth - ui.MeasureTextWidth(owner, 11f), cell.Height + ui.A(4f)), 11f, new Color(185, 198, 214));
        cell.Height += portrait + ui.A(4f);

        var radarWidth = ui.A(190f); var radarHeight = ui.A(160f);
        DrawStatRadar(new Rectangle(cell.X10, cell.Height, radarWidth, radarHeight));
        if (isOwned)
        {
            var barX = cell.X10 + radarWidth + ui.A(8f); var barWidth = contentWidth - radarWidth - ui.A(8f); var barHeight = ui.A(16f);
            var barY = cell.Height + ui.A(36f);
            ui.DrawText(Localize("컨디션"), new Vector2(barX, barY), 12f, new Color(200, 200, 200)); barY += ui.A(22f);
            DrawConditionBar(new Rectangle(barX, barY, barWidth, barHeight), Localize("포만"), fullness, new Color(200, 160, 80)); barY += barHeight + ui.A(4f);
            // Fatigue is inverted, so a fuller bar means less fatigue.
            DrawConditionBar(new Rectangle(barX, barY, barWidth, barHeight), Localize("피로"), 100 - fatigue, new Color(100, 200, 100)); barY += barHeight + ui.A(4f);
            DrawConditionBar(new Rectangle(barX, barY, barWidth, barHeight), Localize("건강"), health, new Color(200, 80, 80)); barY += barHeight + ui.A(4f);
            DrawConditionBar(new Rectangle(barX, barY, barWidth, barHeight), Localize("행복"), happiness, new Color(200, 200, 80));
        }
        cell.Height += radarHeight + ui.A(2f);

        var hpRow = new Rectangle(cell.X10, cell.Height, radarWidth, ui.A(18f));
        ui.DrawText("HP", new Vector2(hpRow.X, hpRow.Y + ui.A(1f)), 12f, new Color(220, 220, 220));
        var hpBar = new Rectangle(hpRow.X + ui.A(30f), hpRow.Y + ui.A(2f), hpRow.Width - ui.A(30f), hpRow.Height - ui.A(4f));
        ui.Fill(hpBar, new Color(40, 40, 40));
        // `hpMax2` is raised to at least 1 so a zero maximum cannot divide by zero. The ratio is
        // clamped to 0..1, so an HP above the maximum still fills the bar exactly.
        var hpFilled = (int)(hpBar.Width * Math.Clamp(hpCurrent2 / (float)Math.Max(1, hpMax2), 0f, 1f));
        if (hpFilled > 0) ui.Fill(new Rectangle(hpBar.X, hpBar.Y, hpFilled, hpBar.Height), new Color(200, 80, 80));
        ui.DrawOutline(hpBar, new Color(100, 100, 100), ui.A(1f));

        cell.Height += hpRow.Height + ui.A(8f);
        cell.Step = ui.A(34f); cell.Width = ui.A(6f);
        // Y10 becomes the width of one of three columns separated by the `cell.Width` gap. For
        // example, a content width of 316 with a gap of 6 gives (316 - 12) / 3 = 101.
        var columns = 3; cell.Y10 = (contentWidth - (cell.Width * (columns - 1))) / columns;
        if (isOwned && !isBusy2)
        {
            // In the egg-state or adult-state branch, only a grey placeholder is drawn in column
            // 1. Otherwise columns 0 and 1 offer the two follow modes.
            if (!isEgg || isAdult)
            {
                var placeholder = GetGridCell(1, ref cell);
                ui.RoundRect(placeholder, new Color(60, 60, 60, 200), ui.A(6f));
                ui.DrawTextCentered(!isEgg ? Localize("알 상태") : Localize("고치 상태"), placeholder, 12f, new Color(170, 170, 170));
            }
            else
            {
                // A mode request is sent only when the current mode differs, so clicking the
                // active mode sends nothing.
                if (ui.TextButton(GetGridCell(0, ref cell), Localize("집에 있기"), 12f) && isFollowing) gameSession?.SetPetFollow(false);
                if (ui.TextButton(GetGridCell(1, ref cell), Localize("따라다니기"), 12f) && !isFollowing) gameSession?.SetPetFollow(true);
                // An outline marks the active follow mode by redrawing over its grid cell.
                ui.DrawOutline(GetGridCell(isFollowing ? 1 : 0, ref cell), UiRenderer.Cyan(230), ui.A(2f));
            }
            if (ui.TextButton(GetGridCell(2, ref cell), Localize("가방"), 12f)) { isBagOpen = true; clickPending = false; gameSession?.RequestPetBag(); } // the click opens the bag, and lands in none of its cells
            // The cursor moves past the single button row, adding the row height (Step) and the
            // gap (Width).
            cell.Height += cell.Step + cell.Width;
        }
        else if (isOwned && isBusy2)
        {
            if (ui.TextButton(GetGridCell(2, ref cell), Localize("가방"), 12f)) { isBagOpen = true; clickPending = false; gameSession?.RequestPetBag(); } // the click opens the bag, and lands in none of its cells
            cell.Height += cell.Step + cell.Width;
        }

        // This records the measured body height for the next frame's window size.
        contentHeight = cell.Height - bounds.Y;
        var messageY = bounds.Bottom - footerHeight - messageHeight;
        // The last message stays in the window for 12 seconds after `toastStart`.
        if (lastMessage.Length > 0 && elapsedTime - toastStart < 12f) ui.DrawWrappedText(lastMessage, new Rectangle(cell.X10, messageY, contentWidth, messageHeight), 11.5f, new Color(230, 226, 200));
        var buttonHeight = ui.A(36f); var buttonWidth = (contentWidth - cell.Width) / 2; var buttonY = bounds.Bottom - buttonHeight - ui.A(12f);
        if (ui.TextButton(new Rectangle(cell.X10, buttonY, buttonWidth, buttonHeight), Localize("닫기"), 15f)) ResetSelection3();
        if (ui.TextButton(new Rectangle(cell.X10 + buttonWidth + cell.Width, buttonY, buttonWidth, buttonHeight), Localize("새로고침"), 15f)) { lastRefreshTime = elapsedTime; gameSession?.RequestPetInfo(0L); }
        // The bag is drawn after the info window, so it is painted over it.
        if (isBagOpen) DrawPetBag(viewport);
    }

    private void DrawPetBag(Viewport viewport)
    {
        // Bag rows are the capacity divided by three, rounded up. A capacity of 7 gives (7 + 2) /
        // 3 = 3 rows.
        var bagRows = (bagCapacity + 3 - 1) / 3; var invRows = 5; var invColumns = 6;
        var gap = ui.A(4f); var cellSize = ui.A(38f); var headerHeight = ui.A(44f); var sectionGap = ui.A(10f); var footerHeight = ui.A(54f);
        // The width fits the wider of the two grids, the 3-column bag or the 6-column inventory,
        // plus side padding, and is capped to the viewport.
        var width = Math.Min(Math.Max(3 * cellSize + (2 * gap), invColumns * cellSize + ((invColumns - 1) * gap)) + ui.A(28f), viewport.Width - ui.A(16f));
        var height = Math.Min(headerHeight + (bagRows * (cellSize + gap)) + sectionGap + (invRows * (cellSize + gap)) + footerHeight, viewport.Height - ui.A(24f));

        bagOffset = ClampToViewport(bagOffset, width, height, viewport, 12); var bounds = new Rectangle((viewport.Width - width) / 2 + (int)bagOffset.X, (viewport.Height - height) / 2 + (int)bagOffset.Y, width, height);
        bagBounds = bounds; ui.DrawDefaultPanel(bounds);
        ui.DragHandle(72, new Rectangle(bounds.X, bounds.Y, width, ui.A(32f)), ref bagOffset);
        var left = bounds.X + ui.A(14f); var innerWidth = width - ui.A(28f);
        ui.DrawTextCentered(LocalizeFormat("{0}의 가방", nickname2), new Rectangle(bounds.X, bounds.Y + ui.A(8f), width, ui.A(24f)), 15f, UiRenderer.TextLight);
        var sectionY = bounds.Y + headerHeight;
        var bagX = left + ((innerWidth - ((3 * cellSize) + (2 * gap))) / 2);
        for (var slot = 0; slot < bagCapacity; slot++)
        {
            var slotRect = new Rectangle(bagX + (slot % 3 * (cellSize + gap)), sectionY + (slot / 3 * (cellSize + gap)), cellSize, cellSize);
            ui.Fill(slotRect, new Color(0, 0, 0, 200));
            // A bag slot is highlighted when its item is the current `selectedId2` (when that is
            // nonzero) or is listed in `equippedIds`. The cyan selection outline takes precedence
            // over this highlight.
            var isMarked = bagItems.TryGetValue(slot, out var item) && item != null && (item.Id == selectedId2 && selectedId2 != 0 || equippedIds.Contains(item.Id));
            ui.DrawOutline(slotRect, slot == selectedSlot ? UiRenderer.Cyan(255) : isMarked ? new Color(255, 214, 130) : UiRenderer.Steel(110), ui.A(1f));
            if (item != null)
            {
                DrawSlot(slotRect, item);
                if (item.Quantity > 1) ui.DrawText($"{item.Quantity}", new Vector2(slotRect.Right - ui.A(13f), slotRect.Bottom - ui.A(14f)), 9f, Color.White);
            }
            // Bag clicks work as a small state machine. Clicking the selected slot deselects it,
            // and clicking an occupied slot selects it. Clicking an empty slot while another is
            // selected asks the session to swap the two and clears the selection. Any click here
            // takes `clickPending`, even one that changes nothing.
            if (clickPending && !ui.IsDragging && UiRenderer.Contains(slotRect, pointerPosition))
            {
                clickPending = false;
                if (selectedSlot == slot) selectedSlot = -1;
                else if (item != null) selectedSlot = slot;
                else if (selectedSlot >= 0) { gameSession?.SwapInPetBag(selectedSlot, slot); selectedSlot = -1; }
            }
        }

        sectionY += (bagRows * (cellSize + gap)) + sectionGap;
        // The slot index is rebuilt before `slots` is read, and the loop is bounded by both the
        // visible rows and `ResolveSlotCount()`.
        RebuildSlotIndex();
        var gridX = left + ((innerWidth - ((invColumns * cellSize) + ((invColumns - 1) * gap))) / 2);
        var firstRow = DrawScrollbar(new Rectangle(gridX, sectionY, (invColumns * cellSize) + ((invColumns - 1) * gap), invRows * (cellSize + gap)), invColumns, cellSize + gap, invRows);
        // Only the rows in view are walked. With `firstRow` 2 and 6 columns, the indices run from
        // 12 to 41, and each is drawn at row `index / 6 - 2`.
        for (var index = firstRow * invColumns; index < (firstRow + invRows) * invColumns && index < ResolveSlotCount(); index++)
        {
            var slotRect = new Rectangle(gridX + (index % invColumns * (cellSize + gap)), sectionY + ((index / invColumns - firstRow) * (cellSize + gap)), cellSize, cellSize);
            ui.RoundRect(slotRect, UiRenderer.Ink(150), ui.A(6f));
            var item = slots[index];
            if (item == null)
            {
                // Clicking an empty inventory cell while a bag slot is selected moves that bag
                // item into this inventory index.
                if (selectedSlot >= 0 && clickPending && !ui.IsDragging && UiRenderer.Contains(slotRect, pointerPosition)) { clickPending = false; gameSession?.TakeFromPetBag(selectedSlot, index); selectedSlot = -1; }
                continue;
            }
            // Items that are worn, or matched by `ContainsItem` or `IsMaterialTracked`, are drawn
            // dimmed and ignore clicks.
            var unavailable = item.Location == "worn" || ContainsItem(item.Id) || IsMaterialTracked(item.Id);
            DrawSlot(slotRect, item);
            if (unavailable) ui.Fill(slotRect, new Color(0, 0, 0, 150));
            if (item.Quantity > 1) ui.DrawText($"{item.Quantity}", new Vector2(slotRect.Right - ui.A(13f), slotRect.Bottom - ui.A(14f)), 9f, Color.White);
            if (!unavailable && clickPending && !ui.IsDragging && UiRenderer.Contains(slotRect, pointerPosition))
            {
                clickPending = false;
                var freeSlot = FindFreeBagSlot();
                // An available item goes into the lowest free bag slot. When no slot is free, a
                // notification is shown instead of a request.
                if (freeSlot >= 0) gameSession?.PutInPetBag(item.Id, freeSlot); else ShowNotification(Localize("조이몬 가방이 가득 찼어요."), null);
            }
        }

        sectionY += invRows * (cellSize + gap);
        var buttonHeight = ui.A(34f); var buttonGap = ui.A(6f); var buttonWidth = (innerWidth - (buttonGap * 2)) / 3; var buttonY = bounds.Bottom - buttonHeight - ui.A(12f);
        if (ui.TextButton(new Rectangle(left, buttonY, buttonWidth, buttonHeight), Localize("닫기"), 12f)) { isBagOpen = false; selectedSlot = -1; }
        // A selection counts as equipment only when its FileName is "j" and its DefId appears in
        // `RestrictedItemIds` or `ExtraItemIds`. It counts as worn when its Id is also in
        // `equippedIds`.
        var isEquipment = selectedSlot >= 0 && bagItems.TryGetValue(selectedSlot, out var chosen) && chosen != null && chosen.FileName == "j" && (Array.IndexOf(RestrictedItemIds, chosen.DefId) >= 0 || Array.IndexOf(ExtraItemIds, chosen.DefId) >= 0);
        var isWorn = isEquipment && bagItems.TryGetValue(selectedSlot, out var worn) && worn != null && equippedIds.Contains(worn.Id);

        // The middle button's label and action follow the same three cases: unequip, equip, or
        // feed. It acts only when a slot is selected and clears the selection afterwards.
        if (ui.TextButton(new Rectangle(left + buttonWidth + buttonGap, buttonY, buttonWidth, buttonHeight), isWorn ? Localize("해제") : isEquipment ? Localize("착용") : Localize("먹이기"), 12f) && selectedSlot >= 0)
        {
            if (isWorn) gameSession?.UnequipPetItem(selectedSlot);
            else if (isEquipment) gameSession?.EquipPetItem(selectedSlot);
            else gameSession?.FeedPet(selectedSlot);
            selectedSlot = -1;
        }

        // The take-out button passes -1 as the target, with no inventory index chosen.
        if (ui.TextButton(new Rectangle(left + ((buttonWidth + buttonGap) * 2), buttonY, buttonWidth, buttonHeight), Localize("꺼내기"), 12f) && selectedSlot >= 0) { gameSession?.TakeFromPetBag(selectedSlot, -1); selectedSlot = -1; }
    }

    /// <summary>
    /// Returns the lowest slot index below `bagCapacity` that has no entry in `bagItems`. It
    /// returns -1 when every slot is used or the capacity is zero or less.
    /// </summary>
    private int FindFreeBagSlot()
    {
        for (var slot = 0; slot < bagCapacity; slot++)
            if (!bagItems.ContainsKey(slot)) return slot;
        return -1;
    }

    private void DrawHatchWindow(Viewport viewport)
    {
        var width = Math.Min(ui.A(320f), viewport.Width - ui.A(16f)); var height = Math.Min(ui.A(340f), viewport.Height - ui.A(24f));
        hatchWindowOffset = ClampToViewport(hatchWindowOffset, width, height, viewport, 12); var bounds = new Rectangle((viewport.Width - width) / 2 + (int)hatchWindowOffset.X, (viewport.Height - height) / 2 + (int)hatchWindowOffset.Y, width, height);
        hatchBounds = bounds; ui.DimScreen(viewport, (byte)130); ui.DrawDefaultPanel(bounds); ui.DragHandle(73, new Rectangle(bounds.X, bounds.Y, width, ui.A(32f)), ref hatchWindowOffset);
        var left = bounds.X + ui.A(14f); var innerWidth = width - ui.A(28f);
        ui.DrawTextCentered(Localize("조이몬 분양"), new Rectangle(bounds.X, bounds.Y + ui.A(8f), width, ui.A(26f)), 17f, UiRenderer.TextLight);
        var y = bounds.Y + ui.A(42f); ui.DrawTextCentered(Localize("어느 별에서 온 알을 받을까요?"), new Rectangle(bounds.X, y, width, ui.A(18f)), 12f, new Color(185, 198, 214));
        y += ui.A(24f);
        (int Species, int SpriteId, string Name, string Description)[] choices = [(1, 111, Localize("키유"), Localize("침착하고 착함")), (2, 121, Localize("피유"), Localize("쾌활하고 밝음")), (3, 131, Localize("치유"), Localize("불같고 의리"))];
        var cardGap = ui.A(8f); var cardWidth = (innerWidth - (cardGap * 2)) / 3; var cardHeight = ui.A(110f);
        for (var i = 0; i < 3; i++)
        {
            var card = new Rectangle(left + (i * (cardWidth + cardGap)), y, cardWidth, cardHeight); var selected = chosenSpecies == choices[i].Species;
            ui.RoundRect(card, selected ? UiRenderer.Cyan(60) : UiRenderer.Ink(150), ui.A(6f));
            ui.DrawOutline(card, selected ? UiRenderer.Cyan(255) : UiRenderer.Steel(110), ui.A(1f));
            DrawItemPreview(new Rectangle(card.X + ui.A(4f), card.Y + ui.A(4f), card.Width - ui.A(8f), ui.A(62f)), choices[i].SpriteId, 0);
            ui.DrawTextCentered(choices[i].Name, new Rectangle(card.X, card.Y + ui.A(70f), card.Width, ui.A(18f)), 13f, UiRenderer.TextLight);
            ui.DrawTextCentered(choices[i].Description, new Rectangle(card.X, card.Y + ui.A(88f), card.Width, ui.A(16f)), 9.5f, new Color(175, 188, 204));
            // Clicking a card only records the species. Nothing is sent until the adopt button is
            // pressed.
            if (clickPending && !ui.IsDragging && UiRenderer.Contains(card, pointerPosition)) { clickPending = false; chosenSpecies = choices[i].Species; }
        }
        y += cardHeight + ui.A(10f);
        DrawTitledBox(new Rectangle(left, y, innerWidth, ui.A(32f)), Localize("조이몬 이름(2~10자)")); y += ui.A(38f);
        ui.DrawTextCentered(LocalizeFormat("가격 {0:N0} BN · 24시간 뒤 부화", hatchPrice), new Rectangle(bounds.X, y, width, ui.A(18f)), 11.5f, new Color(255, 214, 130));
        var buttonHeight = ui.A(38f); var buttonWidth = (innerWidth - ui.A(10f)) / 2; var buttonY = bounds.Bottom - buttonHeight - ui.A(12f);
        if (ui.TextButton(new Rectangle(left, buttonY, buttonWidth, buttonHeight), Localize("닫기"), 15f)) ClearHover();
        if (ui.TextButton(new Rectangle(left + buttonWidth + ui.A(10f), buttonY, buttonWidth, buttonHeight), Localize("분양받기"), 15f))
        {
            // The name is read from `confirmButton.Text` and trimmed. A result shorter than two
            // characters brings up a notification, and any other name is passed with the chosen
            // species to `AdoptPet`.
            var name = confirmButton.Text.Trim();
            if (name.Length < 2) ShowNotification(Localize("조이몬 이름은 2~10자로 입력해주세요."), null);
            else gameSession?.AdoptPet(chosenSpecies, name);
        }
    }

    public bool IsImportDialogOpen() => isDialogOpen2;

    /// <summary>
    /// This stores the texts shown by `DrawImportDialog` and opens it. The dialog stays open until
    /// `AnswerImport` runs.
    /// </summary>
    private void ShowImportDialog(string title, string name) { importTitle = title; importName = name; isDialogOpen2 = true; }

    private void AnswerImport(bool accept)
    {
        // The flag is cleared before the answer is forwarded, so the dialog closes even when there
        // is no session to receive the answer.
        isDialogOpen2 = false;
        gameSession?.AnswerImport(accept);
    }

    private void DrawImportDialog(Viewport viewport)
    {
        if (!isDialogOpen2) return;
        ui.DimScreen(viewport, (byte)140);
        var width = Math.Min(ui.A(360f), viewport.Width - ui.A(24f));
        var height = ui.A(226f);
        // Unlike the other windows, this dialog has no drag offset and is always centered over a
        // dimmed screen.
        var bounds = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
        ui.DrawDefaultPanel(bounds);
        ui.DrawTextCentered(Localize("조이톡2 기록을 찾았어요"), new Rectangle(bounds.X, bounds.Y + ui.A(16f), width, ui.A(26f)), 18f, UiRenderer.TextLight);
        ui.DrawTextCentered(importTitle, new Rectangle(bounds.X, bounds.Y + ui.A(52f), width, ui.A(24f)), 16f, new Color(255, 224, 150));
        ui.DrawTextCentered(importName, new Rectangle(bounds.X, bounds.Y + ui.A(78f), width, ui.A(24f)), 15f, Color.White);
        ui.DrawWrappedTextCentered(Localize("이 칭호를 조이톡3로 가져올까요?\n한 번 정하면 등급은 그때 그대로 남아요."),
            new Rectangle(bounds.X + ui.A(20f), bounds.Y + ui.A(110f), width - ui.A(40f), ui.A(56f)), 13f, new Color(200, 212, 226));
        var buttonHeight = ui.A(42f); var buttonWidth = (width - ui.A(52f)) / 2; var buttonY = bounds.Bottom - buttonHeight - ui.A(14f);
        if (ui.TextButton(new Rectangle(bounds.X + ui.A(16f), buttonY, buttonWidth, buttonHeight), Localize("안 가져올래요"), 15f)) AnswerImport(false);
        if (ui.TextButton(new Rectangle(bounds.X + width - ui.A(16f) - buttonWidth, buttonY, buttonWidth, buttonHeight), Localize("가져오기"), 15f)) AnswerImport(true);
    }

    /// <summary>
    /// Builds an ordinal-key lookup over `FeatureOptions`. If a key appears twice, the later option
    /// replaces the earlier one.
    /// </summary>
    private static Dictionary<string, LabItem> BuildFeatureOptionIndex()
    {
        var index = new Dictionary<string, LabItem>(FeatureOptions.Length, StringComparer.Ordinal);
        foreach (var option in FeatureOptions) index[option.Key] = option;
        return index;
    }

    private static LabItem? FindFeatureOption(string key) => FeatureOptionsByKey.TryGetValue(key, out var option) ? option : null;

    /// <summary>
    /// Unknown keys and sliders read as false. A desktop-only option on a mobile platform reads as
    /// false whatever is stored. Otherwise a stored nonzero value means enabled, and a missing
    /// value falls back to the option default.
    /// </summary>
    private bool IsFeatureEnabled(string key)
    {
        var option = FindFeatureOption(key);
        if (option == null || option.IsSlider) return false;
        if (option.DesktopOnly && IsMobilePlatform()) return false;
        return countByKey.TryGetValue(key, out var stored) ? stored != 0 : option.Default;
    }

    private int GetFeatureValue(string key)
    {
        var option = FindFeatureOption(key);
        if (option == null || !option.IsSlider) return 0;
        if (option.DesktopOnly && IsMobilePlatform()) return option.DefaultValue;
        // Stored values are clamped to the option range on every read, so out-of-range values from
        // remote or raw input are never returned. For example, with Min 8, Max 20 and a stored 30,
        // the result is 20.
        return Math.Clamp(countByKey.TryGetValue(key, out var stored) ? stored : option.DefaultValue, option.Min, option.Max);
    }

    /// <summary>
    /// A slider counts as changed when it differs from its default, while a toggle counts as
    /// changed whenever it is enabled.
    /// </summary>
    private bool IsFeatureChanged(LabItem option)
        => option.IsSlider ? GetFeatureValue(option.Key) != option.DefaultValue : IsFeatureEnabled(option.Key);

    private void SetFeatureEnabled(string key, bool enabled)
    {
        var option = FindFeatureOption(key);
        if (option == null || option.IsSlider) return;
        if (option.DesktopOnly && IsMobilePlatform()) return;
        // Toggles are stored as 1 or 0. Writes to unknown keys, to sliders, and to desktop-only
        // options on mobile are dropped.
        StoreFeatureValue(key, enabled ? 1 : 0);
    }

    private void SetFeatureValue(string key, int value)
    {
        var option = FindFeatureOption(key);
        if (option == null || !option.IsSlider) return;
        if (option.DesktopOnly && IsMobilePlatform()) return;
        StoreFeatureValue(key, Math.Clamp(value, option.Min, option.Max));
    }

    private void StoreFeatureValue(string key, int value)
    {
        // An unchanged value returns early, so no reapply, dirty mark or remote save follows a
        // write that changes nothing.
        if (countByKey.TryGetValue(key, out var stored) && stored == value) return;
        countByKey[key] = value;
        ApplyUiSettings();
        MarkSettingsDirty(0.35f);

        if (!settingsLoaded) return;
        var option = FindFeatureOption(key);
        // The remote save is delayed one second and pushed back by each later change. It is
        // scheduled only after remote settings have loaded, and only for synced keys.
        if (option is not null && IsSyncedFeature(option)) settingsSaveAt = elapsedTime + 1f;
    }

    /// <summary>
    /// `fpsCap` and `idleDrawSkip` are never sent or accepted remotely, so they stay per-device.
    /// </summary>
    private static bool IsSyncedFeature(LabItem option) => option.Key != "fpsCap" && option.Key != "idleDrawSkip";

    private void ApplyRemoteSettings(string? settings)
    {
        // A null string marks settings as not loaded, which blocks saves. An empty string marks
        // them as loaded and schedules an upload of the local values.
        settingsLoaded = settings != null;
        settingsSaveAt = -1f;
        if (settings == null) return;
        if (settings.Length == 0) { settingsSaveAt = elapsedTime + 1f; return; }
        // Entries have the form key=value and are separated by ';'. Entries with no key, a
        // non-integer value, an unknown key or an unsynced key are skipped. For
        // "chatFontSize=12;fpsCap=60", only chatFontSize is stored. Values are not clamped here,
        // because the getters clamp them.
        foreach (var entry in settings.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = entry.IndexOf('=');
            if (separator <= 0 || !int.TryParse(entry.AsSpan(separator + 1), out var value)) continue;
            var option = FindFeatureOption(entry[..separator]);
            if (option != null && IsSyncedFeature(option)) countByKey[option.Key] = value;
        }
        ApplyUiSettings(); MarkSettingsDirty(0.35f);
    }

    private void FlushRemoteSettings()
    {
        if (settingsSaveAt < 0 || elapsedTime < settingsSaveAt) return;
        if (gameSession == null || !settingsLoaded) return;
        // The deadline is cleared before building, so each scheduled save is sent once. The string
        // lists every synced option with its stored value, or its default, with toggles written as
        // 1 or 0.
        settingsSaveAt = -1f;
        var builder = new StringBuilder();
        foreach (var option in FeatureOptions)
            if (IsSyncedFeature(option))
                builder.Append(option.Key).Append('=').Append(countByKey.TryGetValue(option.Key, out var stored) ? stored : (option.IsSlider ? option.DefaultValue : (option.Default ? 1 : 0))).Append(';');
        gameSession.SaveSettings(builder.ToString());
    }

    /// <summary>
    /// The slider value is read in tenths, so 12 gives a scale of 1.2.
    /// </summary>
    private float GetChatFontScale() => GetFeatureValue("chatFontSize") / 10f;

    /// <summary>
    /// Accepts keys of 1 to 64 characters, including unknown ones, and stores 0 for unparsable
    /// text. No clamping, reapply or save happens here.
    /// </summary>
    private void SetRawFeatureValue(string key, string value) { if (key.Length is > 0 and <= 64) countByKey[key] = int.TryParse(value.Trim(), out var parsed) ? parsed : 0; }

    private string SerializeFeatures()
    {
        var builder = new StringBuilder();
        // Known options are written first, each with its stored value or default. Unknown keys
        // held in `countByKey` follow, so raw entries round-trip through serialization.
        foreach (var option in FeatureOptions) builder.Append("lab.").Append(option.Key).Append('=').Append(countByKey.TryGetValue(option.Key, out var stored) ? stored : (option.IsSlider ? option.DefaultValue : (option.Default ? 1 : 0))).Append('\n');
        foreach (var (key, value) in countByKey) if (!FeatureOptionsByKey.ContainsKey(key)) builder.Append("lab.").Append(key).Append('=').Append(value).Append('\n');
        return builder.ToString();
    }

    private bool IsNameTagHidden() => IsFeatureEnabled("hideNameTag");

    private float GetNameTagOffset() => IsNameTagHidden() ? 30 : 0f;

    private bool IsAiHidden(AtlasEntryInfo entity) => entity.IsLoaded && IsFeatureEnabled("hideAI");

    private string AppendChatBubble(string prev, float remaining, string text)
    {
        // When the feature is off, the previous bubble has expired or is empty, the new text
        // replaces it. Otherwise the bubble keeps only the last three lines: "a\nb" followed by
        // "c\nd" yields "b\nc\nd".
        if (!IsFeatureEnabled("chatBubbleAppend") || remaining <= 0 || string.IsNullOrEmpty(prev)) return text;
        var lines = (prev + "\n" + text).Split('\n');
        return lines.Length <= 3 ? string.Join("\n", lines) : string.Join("\n", lines, lines.Length - 3, 3);
    }

    private void StartTextInput()
    {
        // Any open link edit is closed first, and then the buffer and timer are reset so tracking
        // starts from empty input.
        EndLinkEdit();
        inputBuffer.Clear();
        isTyping = false;
        trackTimer = 0f;
        isTracking = true;
    }

    private void StopTextInput()
    {
        EndLinkEdit();
        isTracking = false;
    }

    private void BeginLinkEdit()
    {
        isLinkEdit = true;
        isPaused = false;
        // The link-edit flag is set before `SendMessage` runs.
        SendMessage(Placement.Default);
    }

    private void EndLinkEdit()
    {
        // This is safe to call repeatedly: `ActiveSession` is closed only on the first call after
        // `BeginLinkEdit`.
        if (!isLinkEdit) return;
        isLinkEdit = false;
        ActiveSession?.Close();
    }

    private void InsertInputChar(char character) => inputBuffer.InsertChar(character);

    /// <summary>
    /// An empty filter matches everything. Otherwise the filter is matched as a case-insensitive
    /// substring of the name or the description.
    /// </summary>
    private static bool MatchesFilter(string name, string description, string filter)
        => filter.Length == 0 || name.Contains(filter, StringComparison.OrdinalIgnoreCase) || description.Contains(filter, StringComparison.OrdinalIgnoreCase);
}

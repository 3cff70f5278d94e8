/*
 * Draws the pet screens as immediate-mode UI (the pet info panel, the pet bag panel and the
 * adoption dialog) and a modal title-import prompt, and keeps a key-to-integer settings store. The
 * draw methods rebuild their layout every frame from the pet fields and send user choices out
 * through Listener. The bag grid and the footer buttons share hoverIndex as the selected bag slot,
 * and a click is consumed by clearing clickPending so only one cell acts on it. Settings are found
 * by key through optionsByKey. StoreSettingValue sets a save deadline that SaveSettings2 waits for
 * before sending the serialized string, and saving happens only after LoadSettings has received a
 * non-null string.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using b;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client;

public partial class MainGame : Game
{
    /// <summary>
    /// Win32 import that returns the id of the thread that created the window and writes the owning
    /// process id to the out parameter.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint dwProcessId);

    /// <summary>
    /// Scanline fill that draws each pixel row as 1-pixel-high rectangles. Each integer row from
    /// ceil(minY) to the truncated maxY is sampled at y + 0.5, edge crossings are collected, and
    /// the sorted crossings are paired into spans (even-odd rule). Example: square
    /// (0,0),(10,0),(10,10),(0,10) at row 3 samples 3.5, gets crossings 10 and 0, sorts them to
    /// [0,10], and draws one span 10 wide.
    /// </summary>
    private void FillPolygon(Vector2[] points, Color color)
    {
        float min = float.MaxValue, max = float.MinValue;
        foreach (Vector2 point in points) { min = Math.Min(min, point.Y); max = Math.Max(max, point.Y); }
        var found = new List<float>(8);
        for (int y = (int)MathF.Ceiling(min); y <= (int)max; y++)
        {
            found.Clear();
            float sample = y + 0.5f;
            for (int i = 0; i < points.Length; i++)
            {
                var (x1, y1) = points[i];
                // The modulo wraps the last vertex back to the first, so the closing edge is
                // tested too.
                var (x2, y2) = points[(i + 1) % points.Length];
                // The half-open test counts a vertex shared by two edges once and skips horizontal
                // edges. An edge only passes when exactly one end is at or below the sample, so y2
                // - y1 is never zero in the division.
                if ((y1 <= sample) != (y2 <= sample)) found.Add(x1 + (sample - y1) / (y2 - y1) * (x2 - x1));
            }
            found.Sort();
            // Crossings are taken two at a time; a leftover odd crossing draws nothing.
            for (int i = 0; i + 1 < found.Count; i += 2)
            {
                int left = (int)MathF.Round(found[i]), right = (int)MathF.Round(found[i + 1]);
                // Rounding can collapse a thin span to zero width; those spans are skipped.
                if (right > left) ui.rect(new Rectangle(left, y, right - left, 1), color);
            }
        }
    }

    /// <summary>
    /// The label takes a fixed 34 scaled pixels on the left, and the bar fills the rest, inset 3
    /// scaled pixels top and bottom. value is clamped to 0..100 and used as a percentage. Example:
    /// bar width 120 and value 75 fill 90 pixels, value 130 fills all 120, and value -5 fills
    /// nothing.
    /// </summary>
    private void DrawStatBar(Rectangle rect, string label, int value, Color fill)
    {
        int labelWidth = ui.scale(34f);
        ui.text(label, new Vector2(rect.X, rect.Y), 11f, new Color(220, 220, 220));
        var barRect = new Rectangle(rect.X + labelWidth, rect.Y + ui.scale(3f), rect.Width - labelWidth, rect.Height - ui.scale(6f));
        ui.rect(barRect, new Color(40, 40, 40));
        ui.border(barRect, new Color(100, 100, 100), ui.scale(1f));
        int filled = (int)(barRect.Width * Math.Clamp(value, 0, 100) / 100f);
        if (filled > 0) ui.rect(new Rectangle(barRect.X, barRect.Y, filled, barRect.Height), fill);
    }

    /// <summary>
    /// Height feeds back across frames: panelHeight2 is set at the end of this method to the
    /// content height measured this frame and read at the start of the next. The first frame falls
    /// back to 300 scaled pixels. grid.Start holds the left x and grid.Column is the running y
    /// cursor.
    /// </summary>
    private void DrawPetPanel(Viewport vp)
    {
        GridContext grid = default;
        int width = Math.Min(ui.scale(344f), vp.Width - ui.scale(16f));
        int contentHeight = panelHeight2 > 0 ? panelHeight2 : ui.scale(300f);
        int menuPadding = ui.scale(30f), buttonHeight = ui.scale(50f);
        // Total height is the content plus the status line and the close/refresh button area,
        // capped to the viewport less a margin.
        int height = Math.Min(contentHeight + menuPadding + buttonHeight, vp.Height - ui.scale(24f));
        // The stored offset goes through ClampDialogPosition with this frame's size before the
        // panel is placed.
        petPanelOffset = ClampDialogPosition(petPanelOffset, width, height, vp, 12);
        // The panel is centered in the viewport and then shifted by the drag offset.
        var rect = new Rectangle((vp.Width - width) / 2 + (int)petPanelOffset.X, (vp.Height - height) / 2 + (int)petPanelOffset.Y, width, height);
        petPanelBounds = rect;
        ui.panel(rect);
        // Drag id 71 covers the top 34 scaled pixels; the bag and adoption panels use 72 and 73.
        ui.dragArea(71, new Rectangle(rect.X, rect.Y, width, ui.scale(34f)), ref petPanelOffset);
        grid.Start = rect.X + ui.scale(14f);
        int innerWidth = width - ui.scale(28f);
        ui.text(Localize("조이몬 정보"), new Rectangle(rect.X, rect.Y + ui.scale(9f), width, ui.scale(26f)), 17f, UiRenderer.TitleColor);
        grid.Column = rect.Y + ui.scale(40f);
        int avatarSize = ui.scale(52f);
        DrawAtlasPreview(new Rectangle(grid.Start, grid.Column, avatarSize, avatarSize), petSpriteId, 0);
        int infoX = grid.Start + avatarSize + ui.scale(10f);
        ui.text(petName.Length > 0 ? petName : Localize("조이몬"), new Vector2(infoX, grid.Column), 17f, Color.White);
        ui.text($"Lv.{petLevel}", new Vector2(infoX, grid.Column + ui.scale(28f)), 12f, new Color(150, 220, 150));
        // Unhatched takes priority over sick, so an egg shows the egg label even when isSick is
        // set.
        string status = !isHatched ? Localize("알 상태") : isSick ? Localize("고치 상태") : stateLabel;
        ui.text(status, new Vector2(infoX + ui.scale(54f), grid.Column + ui.scale(28f)), 12f,
            !isHatched ? new Color(255, 200, 100) :
            isSick ? new Color(200, 150, 255) : new Color(150, 220, 170));
        // When the pet is neither owned nor has a named owner the label is empty and is not drawn.
        string owner = isOwned ? Localize("내 조이몬") :
            ownerName2.Length > 0 ? LocalizeFormat("주인: {0}", new object[] { ownerName2 }) : "";
        if (owner.Length > 0) ui.text(owner,
            new Vector2(grid.Start + innerWidth - ui.monospace(owner, 11f), grid.Column + ui.scale(4f)),
            11f, new Color(185, 198, 214));
        grid.Column += avatarSize + ui.scale(4f);
        int leftColumnWidth = ui.scale(190f), meterHeight = ui.scale(160f);
        DrawStatRadar(new Rectangle(grid.Start, grid.Column, leftColumnWidth, meterHeight));
        // The condition bars appear only for the user's own pet.
        if (isOwned)
        {
            int columnX = grid.Start + leftColumnWidth + ui.scale(8f);
            int columnWidth = innerWidth - leftColumnWidth - ui.scale(8f);
            int rowHeight = ui.scale(16f), meterY = grid.Column + ui.scale(36f);
            ui.text(Localize("컨디션"), new Vector2(columnX, meterY), 12f, new Color(200, 200, 200));
            meterY += ui.scale(22f);
            DrawStatBar(new Rectangle(columnX, meterY, columnWidth, rowHeight), Localize("포만"), fullness, new Color(200, 160, 80)); meterY += rowHeight + ui.scale(4f);
            // Fatigue is drawn inverted: fatigue 30 shows a bar filled to 70.
            DrawStatBar(new Rectangle(columnX, meterY, columnWidth, rowHeight), Localize("피로"), 100 - fatigue, new Color(100, 200, 100)); meterY += rowHeight + ui.scale(4f);
            DrawStatBar(new Rectangle(columnX, meterY, columnWidth, rowHeight), Localize("건강"), wellness, new Color(200, 80, 80)); meterY += rowHeight + ui.scale(4f);
            DrawStatBar(new Rectangle(columnX, meterY, columnWidth, rowHeight), Localize("행복"), happiness, new Color(200, 200, 80));
        }
        grid.Column += meterHeight + ui.scale(2f);
        var hpBarRow = new Rectangle(grid.Start, grid.Column, leftColumnWidth, ui.scale(18f));
        ui.text("HP", new Vector2(hpBarRow.X, hpBarRow.Y + ui.scale(1f)), 12f, new Color(220, 220, 220));
        var hpBarTrack = new Rectangle(hpBarRow.X + ui.scale(30f), hpBarRow.Y + ui.scale(2f), hpBarRow.Width - ui.scale(30f), hpBarRow.Height - ui.scale(4f));
        ui.rect(hpBarTrack, new Color(40, 40, 40));
        // Math.Max(1, maxHealth) keeps a zero maximum from dividing by zero. Example: 45 of 60
        // gives 0.75, so a 160-pixel track fills 120. The border is drawn after the fill here, so
        // it sits on top of it.
        int hpFill = (int)(hpBarTrack.Width * Math.Clamp((float)currentHealth / Math.Max(1, maxHealth), 0f, 1f));
        if (hpFill > 0) ui.rect(new Rectangle(hpBarTrack.X, hpBarTrack.Y, hpFill, hpBarTrack.Height), new Color(200, 80, 80));
        ui.border(hpBarTrack, new Color(100, 100, 100), ui.scale(1f));
        grid.Column += hpBarRow.Height + ui.scale(8f);
        grid.Extra = ui.scale(34f); grid.Row = ui.scale(6f);
        int columns = 3;
        // Three equal columns with grid.Row between them: inner width 316 and gap 6 give (316 -
        // 12) / 3 = 101.
        grid.End = (innerWidth - grid.Row * (columns - 1)) / columns;
        // The action row is drawn only for owned pets. An owned pet that is away gets only the bag
        // button in the third cell.
        if (isOwned && !isAway)
        {
            // An egg or sick pet cannot switch modes, so the middle cell shows a plain label
            // instead of buttons.
            if (!isHatched || isSick)
            {
                var statusButton = GridCellRect(1, ref grid);
                ui.rect(statusButton, new Color(60, 60, 60, 200), ui.scale(6f));
                ui.text(!isHatched ? Localize("알 상태") : Localize("고치 상태"), statusButton, 12f, new Color(170, 170, 170));
            }
            else
            {
                // ui.button is the first operand so the button is drawn every frame. The request
                // is sent only when it would change the current following state.
                if (ui.button(GridCellRect(0, ref grid), Localize("집에 있기"), 12f) && isFollowing) Listener?.SetPetFollowing(false);
                if (ui.button(GridCellRect(1, ref grid), Localize("따라다니기"), 12f) && !isFollowing) Listener?.SetPetFollowing(true);
                // The border marks the cell of the current mode.
                ui.border(GridCellRect(isFollowing ? 1 : 0, ref grid), UiRenderer.accent(230), ui.scale(2f));
            }
            // Setting hasHover makes the bag panel draw at the end of this method, this frame and
            // later ones, until its close button clears it.
            if (ui.button(GridCellRect(2, ref grid), Localize("가방"), 12f)) { hasHover = true; Listener?.OpenPetBag(); }
            // Advances the cursor past the button row so the measured height includes it.
            grid.Column += grid.Extra + grid.Row;
        }
        else if (isOwned && isAway)
        {
            if (ui.button(GridCellRect(2, ref grid), Localize("가방"), 12f)) { hasHover = true; Listener?.OpenPetBag(); }
            grid.Column += grid.Extra + grid.Row;
        }
        // Measured content height, used to size the panel next frame.
        panelHeight2 = grid.Column - rect.Y;
        int bottomY = rect.Bottom - buttonHeight - menuPadding;
        // The status message shows for 12 seconds after statusMessageTime.
        if (statusMessage2.Length > 0 && elapsedSeconds - statusMessageTime < 12f)
            ui.textLeft(statusMessage2, new Rectangle(grid.Start, bottomY, innerWidth, menuPadding), 11.5f, new Color(230, 226, 200));
        int buttonHeight2 = ui.scale(36f);
        int halfWidth = (innerWidth - grid.Row) / 2;
        int buttonY = rect.Bottom - buttonHeight2 - ui.scale(12f);
        if (ui.button(new Rectangle(grid.Start, buttonY, halfWidth, buttonHeight2), Localize("닫기"), 15f))
            ResetSelection();
        if (ui.button(new Rectangle(grid.Start + halfWidth + grid.Row, buttonY, halfWidth, buttonHeight2), Localize("새로고침"), 15f)) { lastRefreshTime = elapsedSeconds; Listener?.RequestPetInfo(0L); }
        // The bag panel is drawn after the pet panel has finished.
        if (hasHover) DrawBagPanel(vp);
    }
    /// <summary>
    /// Draws the bag as a 3-column grid of bagCapacity slots above a 6x5 scrollable view of the
    /// inventory. hoverIndex holds the selected bag slot (-1 for none). The bag cells, the
    /// inventory cells and the footer buttons all read or clear it.
    /// </summary>
    private void DrawBagPanel(Viewport vp)
    {
        // Ceiling division by 3: a capacity of 7 gives 3 rows and a capacity of 0 gives none.
        int bagRows = (bagCapacity + 3 - 1) / 3;
        int inventoryRows = 5, inventoryColumns = 6, gap = ui.scale(4f), cellSize = ui.scale(38f);
        int headerHeight = ui.scale(44f), sectionGap = ui.scale(10f);
        int footerHeight = ui.scale(54f);
        // Width is the wider of the two grids plus 28 padding. In scaled units the inventory's
        // 6*38 + 5*4 = 248 always beats the bag's 3*38 + 2*4 = 122.
        int width = Math.Min(Math.Max(3 * cellSize + 2 * gap, inventoryColumns * cellSize + (inventoryColumns - 1) * gap) + ui.scale(28f), vp.Width - ui.scale(16f));
        int height = Math.Min(headerHeight + bagRows * (cellSize + gap) + sectionGap + inventoryRows * (cellSize + gap) + footerHeight, vp.Height - ui.scale(24f));
        bagPanelOffset = ClampDialogPosition(bagPanelOffset, width, height, vp, 12);
        var rect = new Rectangle((vp.Width - width) / 2 + (int)bagPanelOffset.X, (vp.Height - height) / 2 + (int)bagPanelOffset.Y, width, height);
        bagPanelBounds = rect;
        ui.panel(rect);
        ui.dragArea(72, new Rectangle(rect.X, rect.Y, width, ui.scale(32f)), ref bagPanelOffset);
        int x = rect.X + ui.scale(14f), innerWidth = width - ui.scale(28f);
        ui.text(LocalizeFormat("{0}의 가방", new object[] { petName }), new Rectangle(rect.X, rect.Y + ui.scale(8f), width, ui.scale(24f)), 15f, UiRenderer.TitleColor);
        int y = rect.Y + headerHeight;
        // Centers the 3-column bag grid inside the inner width.
        int leftX = x + (innerWidth - (3 * cellSize + 2 * gap)) / 2;
        for (int slot = 0; slot < bagCapacity; slot++)
        {
            // Slot to cell: slot 4 is column 1, row 1.
            var cellRect = new Rectangle(leftX + slot % 3 * (cellSize + gap), y + slot / 3 * (cellSize + gap), cellSize, cellSize);
            ui.rect(cellRect, new Color(0, 0, 0, 200));
            // A slot is highlighted when its item is the selected id (a zero id never counts) or
            // is equipped.
            bool isFocused = ItemsByIndex.TryGetValue(slot, out var bagItem)
                && bagItem != null
                && ((bagItem.Id == selectedItemId2 && selectedItemId2 != 0L) || equippedIds.Contains(bagItem.Id));
            // Border priority: the selected slot, then a focused item, then the neutral border.
            ui.border(cellRect, slot == hoverIndex ? UiRenderer.accent(255) : isFocused ? new Color(255, 214, 130) : UiRenderer.strong(110), ui.scale(1f));
            if (bagItem != null)
            {
                DrawStackItem(cellRect, bagItem);
                if (bagItem.Count > 1) ui.text($"{bagItem.Count}",
                    new Vector2(cellRect.Right - ui.scale(13f), cellRect.Bottom - ui.scale(14f)),
                    9f, Color.White);
            }
            // Clearing clickPending stops any later cell from also reacting to the click. Clicking
            // the selected slot deselects it, an occupied slot becomes selected, and an empty slot
            // asks to move the selected item there. An empty slot with nothing selected only
            // consumes the click.
            if (clickPending && !ui.button() && UiRenderer.contains(cellRect, pointerPosition))
            {
                clickPending = false;
                if (hoverIndex == slot) hoverIndex = -1;
                else if (bagItem != null) hoverIndex = slot;
                else if (hoverIndex >= 0) { Listener?.MovePetBagItem(hoverIndex, slot); hoverIndex = -1; }
            }
        }
        y += bagRows * (cellSize + gap) + sectionGap;
        // Refreshes the cache that the loop below reads through inventorySlots and
        // VisibleSlotCount.
        RefreshSlotCache();
        int inventoryLeftX = x + (innerWidth - (inventoryColumns * cellSize + (inventoryColumns - 1) * gap)) / 2;
        // The scrollbar returns the first visible row.
        int scrollRow = DrawItemScrollbar(new Rectangle(inventoryLeftX, y, inventoryColumns * cellSize + (inventoryColumns - 1) * gap, inventoryRows * (cellSize + gap)),
            inventoryColumns, cellSize + gap, inventoryRows);
        // Scroll row 2 covers indices 12 to 41, further capped by the visible slot count.
        for (int index = scrollRow * inventoryColumns; index < (scrollRow + inventoryRows) * inventoryColumns && index < VisibleSlotCount(); index++)
        {
            // Rows are placed relative to the scroll row: index 14 at scroll row 2 lands in column
            // 2, row 0.
            var cellRect = new Rectangle(inventoryLeftX + index % inventoryColumns * (cellSize + gap), y + (index / inventoryColumns - scrollRow) * (cellSize + gap), cellSize, cellSize);
            ui.rect(cellRect, UiRenderer.card(150), ui.scale(6f));
            Item item = inventorySlots[index];
            if (item == null)
            {
                // Clicking an empty inventory cell while a bag slot is selected takes that item
                // out into this inventory index.
                if (hoverIndex >= 0 && clickPending && !ui.button() && UiRenderer.contains(cellRect, pointerPosition)) { clickPending = false; Listener?.TakeOutPetItem(hoverIndex, index); hoverIndex = -1; }
                continue;
            }
            // Worn, listed or queued items are dimmed and ignore clicks.
            bool locked = item.Status == "worn" || IsItemListed(item.Id) || IsMaterialQueued(item.Id);
            DrawStackItem(cellRect, item);
            if (locked) ui.rect(cellRect, new Color(0, 0, 0, 150));
            if (item.Count > 1) ui.text($"{item.Count}", new Vector2(cellRect.Right - ui.scale(13f), cellRect.Bottom - ui.scale(14f)), 9f, Color.White);
            // Clicking an unlocked item puts it into the lowest free bag slot, or shows a notice
            // when the bag is full.
            if (!locked && clickPending && !ui.button() && UiRenderer.contains(cellRect, pointerPosition))
            {
                clickPending = false;
                int slotIndex = FindFreeBagSlot();
                if (slotIndex >= 0) Listener?.PutInPetBag(item.Id, slotIndex);
                else ShowNotice(Localize("조이몬 가방이 가득 찼어요."), null);
            }
        }
        y += inventoryRows * (cellSize + gap);
        int footerButtonHeight = ui.scale(34f), footerGap = ui.scale(6f);
        int buttonWidth = (innerWidth - footerGap * 2) / 3;
        int footerY = rect.Bottom - footerButtonHeight - ui.scale(12f);
        if (ui.button(new Rectangle(x, footerY, buttonWidth, footerButtonHeight), Localize("닫기"), 12f)) { hasHover = false; hoverIndex = -1; } // "Close"
        // Equipping applies only to a selected bag item of category "j" whose kind appears in
        // either id list.
        bool canEquip = hoverIndex >= 0 && ItemsByIndex.TryGetValue(hoverIndex, out var targetItem)
            && targetItem != null && targetItem.Category == "j"
            && (Array.IndexOf(specialItemIds, targetItem.Kind) >= 0 || Array.IndexOf(rareItemIds, targetItem.Kind) >= 0);
        // The middle button swaps to unequip when the selected equippable item is already in
        // equippedIds.
        bool isEquipped = canEquip && ItemsByIndex.TryGetValue(hoverIndex, out var equippedItem) && equippedItem != null && equippedIds.Contains(equippedItem.Id);
        // The label is worked out every frame. The action runs only while a slot is selected, and
        // the selection is cleared afterwards.
        if (ui.button(new Rectangle(x + buttonWidth + footerGap, footerY, buttonWidth, footerButtonHeight),
            isEquipped ? Localize("해제") : canEquip ? Localize("착용") : Localize("먹이기"), 12f) && hoverIndex >= 0) // "Unequip" / "Equip" / "Feed"
        {
            if (isEquipped) Listener?.UnequipPetItem(hoverIndex);
            else if (canEquip) Listener?.EquipPetItem(hoverIndex);
            else Listener?.FeedPet(hoverIndex);
            hoverIndex = -1;
        }
        // Taking out with inventory index -1, unlike the targeted take-out from an empty inventory
        // cell.
        if (ui.button(new Rectangle(x + (buttonWidth + footerGap) * 2, footerY, buttonWidth, footerButtonHeight), Localize("꺼내기"), 12f) && hoverIndex >= 0) { Listener?.TakeOutPetItem(hoverIndex, -1); hoverIndex = -1; } // "Take out"
    }

    // Find first empty bag slot, -1 if full
    private int FindFreeBagSlot()
    {
        // Occupancy is key presence, so a key mapped to null still counts as taken.
        for (int i = 0; i < bagCapacity; i++) if (!ItemsByIndex.ContainsKey(i)) return i;
        return -1;
    }

    /// <summary>
    /// Modal adoption dialog drawn over a veil. Clicking one of three cards stores its code in
    /// resultStage, and the adopt button sends that code with the trimmed name. Its bounds are
    /// recorded in dragBounds.
    /// </summary>
    private void DrawHatchPanel(Viewport vp)
    {
        int width = Math.Min(ui.scale(320f), vp.Width - ui.scale(16f));
        int height = Math.Min(ui.scale(340f), vp.Height - ui.scale(24f));
        hatchPanelOffset = ClampDialogPosition(hatchPanelOffset, width, height, vp, 12);
        var rect = new Rectangle((vp.Width - width) / 2 + (int)hatchPanelOffset.X, (vp.Height - height) / 2 + (int)hatchPanelOffset.Y, width, height);
        dragBounds = rect;
        ui.veil(vp, 130);
        ui.panel(rect);
        ui.dragArea(73, new Rectangle(rect.X, rect.Y, width, ui.scale(32f)), ref hatchPanelOffset);
        int x = rect.X + ui.scale(14f), innerWidth = width - ui.scale(28f);
        ui.text(Localize("조이몬 분양"), new Rectangle(rect.X, rect.Y + ui.scale(8f), width, ui.scale(26f)), 17f, UiRenderer.TitleColor);
        int y = rect.Y + ui.scale(42f);
        ui.text(Localize("어느 별에서 온 알을 받을까요?"), new Rectangle(rect.X, y, width, ui.scale(18f)), 12f, new Color(185, 198, 214));
        y += ui.scale(24f);
        // Each choice pairs a code 1 to 3 with a preview sprite id, a label and a short
        // description.
        var subs = new (int code, int sprite, string label, string intro)[] { (1, 111, Localize("키유"), Localize("침착하고 착함")), (2, 121, Localize("피유"), Localize("쾌활하고 밝음")), (3, 131, Localize("치유"), Localize("불같고 의리")) }; // "Kiyu" / "Calm, kind" etc.
        int cardGap = ui.scale(8f), cardWidth = (innerWidth - cardGap * 2) / 3, cardHeight = ui.scale(110f);
        for (int i = 0; i < 3; i++)
        {
            var card = new Rectangle(x + i * (cardWidth + cardGap), y, cardWidth, cardHeight);
            // If resultStage holds a value other than 1 to 3, no card is highlighted and that
            // value is still what adoption sends.
            bool selected = resultStage == subs[i].code;
            ui.rect(card, selected ? UiRenderer.accent(60) : UiRenderer.card(150), ui.scale(6f));
            ui.border(card, selected ? UiRenderer.accent(255) : UiRenderer.strong(110), ui.scale(1f));
            DrawAtlasPreview(new Rectangle(card.X + ui.scale(4f), card.Y + ui.scale(4f), card.Width - ui.scale(8f), ui.scale(62f)), subs[i].sprite, 0);
            ui.text(subs[i].label, new Rectangle(card.X, card.Y + ui.scale(70f), card.Width, ui.scale(18f)), 13f, UiRenderer.TitleColor);
            ui.text(subs[i].intro, new Rectangle(card.X, card.Y + ui.scale(88f), card.Width, ui.scale(16f)), 9.5f, new Color(175, 188, 204));
            // Clicking a card consumes the click and selects that card's code.
            if (clickPending && !ui.button() && UiRenderer.contains(card, pointerPosition)) { clickPending = false; resultStage = subs[i].code; }
        }
        y += cardHeight + ui.scale(10f);
        DrawColorPickerPanel(new Rectangle(x, y, innerWidth, ui.scale(32f)), Localize("조이몬 이름(2~10자)")); // "Joymon name (2-10 chars)"
        y += ui.scale(38f);
        ui.text(LocalizeFormat("가격 {0:N0} BN · 24시간 뒤 부화", new object[] { price }), new Rectangle(rect.X, y, width, ui.scale(18f)), 11.5f, new Color(255, 214, 130));
        int footerButtonHeight = ui.scale(38f), footerHalfWidth = (innerWidth - ui.scale(10f)) / 2;
        int footerY = rect.Bottom - footerButtonHeight - ui.scale(12f);
        if (ui.button(new Rectangle(x, footerY, footerHalfWidth, footerButtonHeight), Localize("닫기"), 15f)) ClearHover();
        if (ui.button(new Rectangle(x + footerHalfWidth + ui.scale(10f), footerY, footerHalfWidth, footerButtonHeight), Localize("분양받기"), 15f))
        {
            string adopterName = nameInput.Text.Trim();
            // Only the minimum length is checked here, after trimming; a 1-character name shows a
            // notice and nothing is sent.
            if (adopterName.Length < 2) { ShowNotice(Localize("조이몬 이름은 2~10자로 입력해주세요."), null); return; } // "Joymon name must be 2-10 chars"
            Listener?.AdoptPet(resultStage, adopterName);
        }
    }

    public bool IsTransferPromptOpen => isTransferPromptOpen;

    /// <summary>
    /// Opens the prompt that DrawTransferPrompt shows on later frames until ResolveTransfer closes
    /// it.
    /// </summary>
    private void ShowTransferPrompt(string title, string detail)
    {
        transferTitle = title;
        transferDetail = detail;
        isTransferPromptOpen = true;
    }

    /// <summary>
    /// The prompt closes before the answer goes out, and it closes even when Listener is null.
    /// </summary>
    private void ResolveTransfer(bool accept)
    {
        isTransferPromptOpen = false;
        Listener?.AnswerLegacyImport(accept);
    }

    /// <summary>
    /// Fixed-position modal, centered and not draggable. It draws nothing while the prompt is
    /// closed.
    /// </summary>
    private void DrawTransferPrompt(Viewport vp)
    {
        if (!isTransferPromptOpen) return;
        ui.veil(vp, 140);
        // padding holds the popup width: 360 scaled pixels, narrowed to fit the viewport.
        int padding = Math.Min(ui.scale(360f), vp.Width - ui.scale(24f));
        int popupHeight = ui.scale(226f);
        var rect = new Rectangle((vp.Width - padding) / 2, (vp.Height - popupHeight) / 2, padding, popupHeight);
        ui.panel(rect);
        ui.text(Localize("조이톡2 기록을 찾았어요"), // "Found a Joytalk 2 record"
            new Rectangle(rect.X, rect.Y + ui.scale(16f), padding, ui.scale(26f)), 18f, UiRenderer.TitleColor);
        ui.text(transferTitle, new Rectangle(rect.X, rect.Y + ui.scale(52f), padding, ui.scale(24f)), 16f, new Color(255, 224, 150));
        ui.text(transferDetail, new Rectangle(rect.X, rect.Y + ui.scale(78f), padding, ui.scale(24f)), 15f, Color.White);
        ui.block(Localize("이 칭호를 조이톡3로 가져올까요?\n한 번 정하면 등급은 그때 그대로 남아요."), // "Import this title into Joytalk 3?\nOnce set, the grade stays as it was."
            new Rectangle(rect.X + ui.scale(20f), rect.Y + ui.scale(110f), padding - ui.scale(40f), ui.scale(56f)), 13f, new Color(200, 212, 226));
        // Two buttons with 16-pixel outer margins and a 20-pixel gap, hence the 52 subtracted
        // before halving.
        int buttonHeight = ui.scale(42f), halfWidth = (padding - ui.scale(52f)) / 2;
        int buttonY = rect.Bottom - buttonHeight - ui.scale(14f);
        if (ui.button(new Rectangle(rect.X + ui.scale(16f), buttonY, halfWidth, buttonHeight), Localize("안 가져올래요"), 15f)) ResolveTransfer(false); // "Don't import"
        if (ui.button(new Rectangle(rect.X + padding - ui.scale(16f) - halfWidth, buttonY, halfWidth, buttonHeight), Localize("가져오기"), 15f)) ResolveTransfer(true); // "Import"
    }

    /// <summary>
    /// Index by key with ordinal comparison; if two definitions share a key, the later one wins.
    /// </summary>
    private static Dictionary<string, FriendEntry> BuildSettingsIndex()
    {
        var dict = new Dictionary<string, FriendEntry>(optionDefinitions.Length, StringComparer.Ordinal);
        foreach (var item in optionDefinitions) dict[item.Key()] = item;
        return dict;
    }

    private static FriendEntry FindSetting(string key) => optionsByKey.TryGetValue(key, out var item) ? item : null;
    /// <summary>
    /// Unknown or numeric keys read false, and desktop-only toggles read false on mobile whatever
    /// is stored. An unset toggle uses DefaultOn; a stored value is on when it is nonzero.
    /// </summary>
    private bool IsSettingEnabled(string key)
    {
        var item = FindSetting(key);
        if (item == null || item.IsNumeric()) return false;
        if (item.DesktopOnly() && IsMobilePlatform()) return false;
        return !settingValues.TryGetValue(key, out var value) ? item.DefaultOn() : value != 0;
    }
    /// <summary>
    /// Stored values are clamped on read, so min 8, max 20 and a stored 30 read as 20. Desktop-only
    /// entries on mobile always read their default.
    /// </summary>
    private int GetSettingValue(string key)
    {
        var item = FindSetting(key);
        if (item == null || !item.IsNumeric()) return 0;
        if (item.DesktopOnly() && IsMobilePlatform()) return item.DefaultValue();
        return Math.Clamp(settingValues.TryGetValue(key, out var value) ? value : item.DefaultValue(), item.MinValue(), item.MaxValue());
    }
    /// <summary>
    /// A numeric setting counts as active when it differs from its default.
    /// </summary>
    private bool IsSettingActive(FriendEntry item) => item.IsNumeric() ? GetSettingValue(item.Key()) != item.DefaultValue() : IsSettingEnabled(item.Key());
    /// <summary>
    /// Writes are ignored for unknown keys, keys of the wrong type, and desktop-only keys on
    /// mobile.
    /// </summary>
    private void SetSettingEnabled(string key, bool enabled)
    {
        var item = FindSetting(key);
        if (item == null || item.IsNumeric()) return;
        if (item.DesktopOnly() && IsMobilePlatform()) return;
        StoreSettingValue(key, enabled ? 1 : 0);
    }
    private void SetSettingValue(string key, int value)
    {
        var item = FindSetting(key);
        if (item == null || !item.IsNumeric()) return;
        if (item.DesktopOnly() && IsMobilePlatform()) return;
        // Numeric writes are clamped before they are stored.
        StoreSettingValue(key, Math.Clamp(value, item.MinValue(), item.MaxValue()));
    }
    /// <summary>
    /// An unchanged value returns early, so the UI is not reapplied and no save is scheduled.
    /// Otherwise the UI settings are applied at once. A save is set for one second later only after
    /// settings have loaded and only for configurable keys, so a burst of changes keeps pushing the
    /// deadline back.
    /// </summary>
    private void StoreSettingValue(string key, int value)
    {
        if (settingValues.TryGetValue(key, out int current) && current == value) return;
        settingValues[key] = value;
        ApplyUiSettings(); MarkSettingsDirty(0.35f);
        if (hasSavedSettings && FindSetting(key) is FriendEntry item && IsUserConfigurable(item)) settingsSaveDue = elapsedSeconds + 1f;
    }
    /// <summary>
    /// These two keys are never loaded from or written to the saved string.
    /// </summary>
    private static bool IsUserConfigurable(FriendEntry item) => item.Key() is not "fpsCap" and not "idleDrawSkip";
    /// <summary>
    /// A null string disables saving entirely. An empty string schedules a save that writes the
    /// defaults. Otherwise "key=value;" pairs are parsed, and pairs with no key, a bad number, an
    /// unknown key or an excluded key are skipped. Example: "chatFontSize=12;fpsCap=60;" stores
    /// only chatFontSize. Values are not clamped here; reads clamp them.
    /// </summary>
    private void LoadSettings(string saved)
    {
        hasSavedSettings = saved is not null;
        settingsSaveDue = -1f;
        if (saved is null) return;
        if (saved.Length == 0) { settingsSaveDue = elapsedSeconds + 1f; return; }
        foreach (string pair in saved.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int idx = pair.IndexOf('=');
            if (idx > 0 && int.TryParse(pair.AsSpan(idx + 1), out int val)
                && FindSetting(pair[..idx]) is FriendEntry item && IsUserConfigurable(item)) settingValues[item.Key()] = val;
        }
        ApplyUiSettings(); MarkSettingsDirty(0.35f);
    }
    private void SaveSettings2()
    {
        // Called repeatedly; does nothing until the deadline set by StoreSettingValue or
        // LoadSettings has passed.
        if (settingsSaveDue < 0f || elapsedSeconds < settingsSaveDue) return;
        // Without a Listener the deadline stays pending, so the save is tried again on a later
        // call.
        if (Listener == null || !hasSavedSettings) return;
        settingsSaveDue = -1f;
        var sb = new StringBuilder();
        foreach (FriendEntry item in optionDefinitions)
            if (IsUserConfigurable(item))
            {
                // Every configurable definition is written in definition order, with unset ones
                // filled from their defaults.
                int fallback = item.IsNumeric() ? item.DefaultValue() : item.DefaultOn() ? 1 : 0;
                sb.Append(item.Key()).Append('=').Append(settingValues.TryGetValue(item.Key(), out int saved) ? saved : fallback).Append(';');
            }
        Listener.SaveLabSettings(sb.ToString());
    }
    private static IEnumerable<FriendEntry> EnumerateSettings() => optionDefinitions;
    /// <summary>
    /// The setting is stored in tenths: 12 gives a scale of 1.2.
    /// </summary>
    private float ChatFontScale => GetSettingValue("chatFontSize") / 10f;
    /// <summary>
    /// Raw write: the key is not checked against the definitions, the value is not clamped, nothing
    /// is applied and no save is scheduled. Keys must be 1 to 64 characters, and an unparsable
    /// value is stored as 0.
    /// </summary>
    private void SetSettingFromText(string key, string value)
    {
        if (key.Length == 0 || key.Length > 64) return;
        settingValues[key] = int.TryParse(value.Trim(), out int val) ? val : 0;
    }
    /// <summary>
    /// One "lab.key=value" line per definition, defaults filled in, followed by stored keys that
    /// match no definition.
    /// </summary>
    private string BuildSettingsText()
    {
        var sb = new StringBuilder();
        foreach (FriendEntry item in optionDefinitions)
        {
            int fallback = item.IsNumeric() ? item.DefaultValue() : item.DefaultOn() ? 1 : 0;
            int value = settingValues.TryGetValue(item.Key(), out int saved) ? saved : fallback;
            sb.Append("lab.").Append(item.Key()).Append('=').Append(value).Append('\n');
        }
        foreach (var (key, value) in settingValues)
            if (FindSetting(key) is null) sb.Append("lab.").Append(key).Append('=').Append(value).Append('\n');
        return sb.ToString();
    }
    private bool ShouldHideNameTag => IsSettingEnabled("hideNameTag");
    /// <summary>
    /// 30 when name tags are hidden, 0 otherwise.
    /// </summary>
    private float NameTagHeight => ShouldHideNameTag ? 30f : 0f;
    private bool ShouldHideEntity(ActorView actor) => actor.IsAi && IsSettingEnabled("hideAI");
    /// <summary>
    /// While appending is on and the previous bubble is still alive (age above zero), the texts are
    /// joined and the last three lines kept. Example: previous "a\nb" and new "c\nd" give
    /// "b\nc\nd".
    /// </summary>
    private string AppendChatBubble(string previous, float age, string text)
    {
        if (!IsSettingEnabled("chatBubbleAppend") || age <= 0f || string.IsNullOrEmpty(previous)) return text;
        string[] lines = $"{previous}\n{text}".Split('\n');
        return string.Join("\n", lines.Length <= 3 ? lines : lines[^3..]);
    }
    /// <summary>
    /// Closes any open confirm panel, clears SoundPlayer, resets the commit flag and timer, and
    /// enters lab mode.
    /// </summary>
    private void BeginTextEntry()
    {
        StopMusic();
        SoundPlayer.Clear();
        isTextEntryCommitted = false;
        textEntryTimer = 0f;
        isLabMode = true;
    }
    private void EndTextEntry()
    {
        StopMusic();
        isLabMode = false;
    }
    /// <summary>
    /// Marks the confirm dialog open, clears the pending close and logs the Opened entry.
    /// </summary>
    private void StartMusic() { isConfirmDialogOpen = true; isPendingClose = false; AppendToChatLog(PanelKind.Opened); }

    private void StopMusic()
    {
        // The guard keeps ActivePanel.Stop to one call per open.
        if (!isConfirmDialogOpen) return;
        isConfirmDialogOpen = false;
        ActivePanel?.Stop();
    }
    private void AcceptTextInput(char c) => SoundPlayer.Insert(c);

    /// <summary>
    /// An empty query matches everything; otherwise a case-insensitive substring of either text
    /// matches.
    /// </summary>
    private static bool MatchesSearch(string label, string secondary, string query)
        => query.Length == 0 ||
           label.Contains(query, StringComparison.OrdinalIgnoreCase) ||
           secondary.Contains(query, StringComparison.OrdinalIgnoreCase);

}

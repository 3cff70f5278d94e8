/*
 * Draws three immediate-mode screens and handles their input in the same pass: a report dialog
 * with a reason list and a free-text box, followed by a receipt step; the trade screen with offer
 * rows, a BN amount field, lock status, action buttons, a scrollable inventory grid and an item
 * popup; and a numeric keypad for entering amounts. Each element that acts on a click clears the
 * shared clickPending flag, so elements handled later in the same frame do not react to that click
 * again. Amount entry starts in BeginTrade. Edits go through SetAmountText, ApplyDigits and
 * ApplyAmount, and ConfirmTrade commits the result. Whenever the offer changes, SyncOffer sends
 * the OfferedIds list together with OfferAmount.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using App.Region;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Canvas;

public partial class MainGame : Game
{
    /// <summary>
    /// Draws nothing unless ReportOpen is set. When ReceiptOpen is also set, the receipt dialog is
    /// drawn in its place, so the two dialogs never appear in the same frame. The detail box is
    /// sized to fill the space left between the reason rows and the bottom buttons.
    /// </summary>
    private void DrawReportDialog(Viewport viewport)
    {
        if (!ReportOpen)
        {
            return;
        }
        if (ReceiptOpen)
        {
            DrawReceiptDialog(viewport);
            return;
        }
        ui.DimScreen(viewport, (byte)150);
        // Math.Min keeps the panel inside the viewport, leaving a margin on narrow screens.
        // Otherwise the preferred size is used.
        int width = Math.Min(ui.A(390f), viewport.Width - ui.A(18f));
        int height = Math.Min(ui.A(494f), viewport.Height - ui.A(18f));
        Rectangle panel = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
        ui.DrawDefaultPanel(panel);
        ui.DrawTextCentered(Localize("신고하기"), new Rectangle(panel.X, panel.Y + ui.A(16f), width, ui.A(28f)), 19f, UiRenderer.TextLight);
        ui.DrawTextCentered(TargetName, new Rectangle(panel.X + ui.A(18f), panel.Y + ui.A(44f), width - ui.A(36f), ui.A(24f)), 13f, new Color(184, 202, 214));
        int left = panel.X + ui.A(18f);
        int contentWidth = width - ui.A(36f);
        int y = panel.Y + ui.A(82f);
        ui.DrawText(Localize("사유 선택"), new Vector2(left, y), 12f, new Color(158, 178, 194));
        y += ui.A(22f);
        int rowHeight = ui.A(32f);
        int rowGap = ui.A(6f);
        for (int i = 0; i < ReportReasons.Length; i++)
        {
            Rectangle row = new Rectangle(left, y, contentWidth, rowHeight);
            // DrawOfferRow only draws the row. The selection itself is handled in the block below.
            DrawOfferRow(row, Localize(ReportReasons[i]), i == SelectedReason);
            // A click is ignored while the UI reports a drag in progress. When a click selects a
            // row, it is consumed, so the detail box and buttons further down do not also react to
            // it.
            if (clickPending && UiRenderer.Contains(row, pointerPosition) && !ui.IsDragging)
            {
                SelectedReason = i;
                ReceiptOpen = false;
                clickPending = false;
            }
            y += rowHeight + rowGap;
        }
        y += ui.A(4f);
        // The 120 is a literal inside the label and is not checked anywhere in this method.
        ui.DrawText(LocalizeFormat("추가 내용  {0}/{1}", new object[] { Offer.Text.Length, 120 }), new Vector2(left, y), 12f, new Color(158, 178, 194));
        y += ui.A(22f);
        int buttonHeight = ui.A(42f);
        int buttonY = panel.Bottom - buttonHeight - ui.A(14f);
        // The box takes the height from y down to 12 above the buttons, but never less than the
        // fixed minimum.
        Rectangle detailBox = new Rectangle(left, y, contentWidth, Math.Max(ui.A(74f), buttonY - ui.A(12f) - y));
        bool detailHovered = UiRenderer.Contains(detailBox, pointerPosition);
        DrawSlotFrame(detailBox, detailHovered);
        Rectangle textArea = new Rectangle(detailBox.X + ui.A(10f), detailBox.Y + ui.A(8f), detailBox.Width - ui.A(20f), detailBox.Height - ui.A(16f));
        DrawTextBox(Offer, IsConfirmed, textArea, 13.5f, Localize("상황을 짧게 적어주세요"), new Color(118, 134, 150));
        // OpenReportScreen runs only while IsConfirmed is false. The caret is then placed from the
        // pointer position, after the click has been consumed.
        if (clickPending && detailHovered)
        {
            if (!IsConfirmed)
            {
                OpenReportScreen();
            }
            clickPending = false;
            SetCaretFromRect(Offer, textArea, pointerPosition.X, pointerPosition.Y, 13.5f);
        }
        int buttonWidth = (contentWidth - ui.A(10f)) / 2;
        if (ui.TextButton(new Rectangle(left, buttonY, buttonWidth, buttonHeight), Localize("취소"), 15f))
        {
            CloseReport();
        }
        if (ui.TextButton(new Rectangle(left + buttonWidth + ui.A(10f), buttonY, buttonWidth, buttonHeight), Localize("다음"), 15f))
        {
            SubmitReport();
        }
    }

    /// <summary>
    /// Shown instead of the report form while ReceiptOpen is set. The reason comes from
    /// SelectedReason, which the report form last set.
    /// </summary>
    private void DrawReceiptDialog(Viewport viewport)
    {
        ui.DimScreen(viewport, (byte)156);
        int width = Math.Min(ui.A(350f), viewport.Width - ui.A(18f));
        int height = Math.Min(ui.A(250f), viewport.Height - ui.A(18f));
        Rectangle panel = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
        ui.DrawDefaultPanel(panel);
        ui.DrawTextCentered(Localize("신고 접수 확인"), new Rectangle(panel.X, panel.Y + ui.A(18f), width, ui.A(28f)), 19f, UiRenderer.TextLight);
        int left = panel.X + ui.A(18f);
        int contentWidth = width - ui.A(36f);
        int y = panel.Y + ui.A(62f);
        ui.DrawTextCentered(TargetName, new Rectangle(left, y, contentWidth, ui.A(24f)), 14f, Color.White);
        y += ui.A(34f);
        // The clamp keeps an out-of-range SelectedReason usable, so -1 reads entry 0.
        // ReportReasons must be non-empty, because Math.Clamp throws when its maximum (-1) is
        // below its minimum (0).
        string reason = ReportReasons[Math.Clamp(SelectedReason, 0, ReportReasons.Length - 1)];
        ui.DrawWrappedText(LocalizeFormat("사유: {0}", new object[] { reason }), new Rectangle(left, y, contentWidth, ui.A(44f)), 13f, new Color(204, 224, 234));
        y += ui.A(48f);
        ui.DrawWrappedText(Localize("접수 후 운영자가 기록을 확인합니다."), new Rectangle(left, y, contentWidth, ui.A(40f)), 12.5f, new Color(154, 174, 190));
        int buttonHeight = ui.A(42f);
        int buttonY = panel.Bottom - buttonHeight - ui.A(14f);
        int buttonWidth = (contentWidth - ui.A(10f)) / 2;
        if (ui.TextButton(new Rectangle(left, buttonY, buttonWidth, buttonHeight), Localize("돌아가기"), 15f))
        {
            // Clears only ReceiptOpen. ReportOpen, the selected reason and the text stay as they
            // were, so the next frame draws the report form again.
            ReceiptOpen = false;
        }
        if (ui.TextButton(new Rectangle(left + buttonWidth + ui.A(10f), buttonY, buttonWidth, buttonHeight), Localize("접수"), 15f))
        {
            SendReport();
        }
    }

    /// <summary>
    /// Draws one selectable row in three visual states, with selected taking priority over hovered
    /// and hovered over idle. The round mark gets an inner dot when the row is selected. Hovering
    /// sets the hand-cursor flag, but clicks are left to the caller.
    /// </summary>
    private void DrawOfferRow(Rectangle bounds, string label, bool selected)
    {
        bool hovered = UiRenderer.Contains(bounds, pointerPosition);
        if (hovered)
        {
            ui.HandCursorActive = true;
        }
        int radius = ui.A(8f);
        ui.RoundRect(bounds, selected ? UiRenderer.Cyan(124) : (hovered ? UiRenderer.Cyan(78) : UiRenderer.Steel(48)), radius);
        // The gradient is inset by 1 on every side of the border rectangle. Its radius is one less
        // than the border's, but never below 1.
        ui.RoundGradient(new Rectangle(bounds.X + ui.A(1f), bounds.Y + ui.A(1f), bounds.Width - ui.A(2f), bounds.Height - ui.A(2f)), selected ? UiRenderer.Premul(7, 44, 66, 178) : (hovered ? UiRenderer.Premul(8, 28, 44, 146) : UiRenderer.Premul(7, 12, 22, 112)), selected ? UiRenderer.Premul(6, 76, 96, 178) : (hovered ? UiRenderer.Premul(5, 42, 62, 142) : UiRenderer.Premul(5, 9, 18, 102)), Math.Max(1, radius - ui.A(1f)), (byte)(selected ? 10 : (hovered ? 7 : 3)));
        int markSize = ui.A(14f);
        Rectangle mark = new Rectangle(bounds.X + ui.A(10f), bounds.Y + (bounds.Height - markSize) / 2, markSize, markSize);
        ui.RoundRect(mark, selected ? UiRenderer.Cyan(176) : UiRenderer.Steel(80), markSize / 2);
        if (selected)
        {
            ui.RoundRect(new Rectangle(mark.X + ui.A(4f), mark.Y + ui.A(4f), mark.Width - ui.A(8f), mark.Height - ui.A(8f)), new Color(228, 250, 255), Math.Max(1, markSize / 2 - ui.A(4f)));
        }
        ui.DrawText(label, new Vector2(mark.Right + ui.A(8f), bounds.Y + ui.A(7f)), 13f, selected ? Color.White : new Color(196, 208, 220));
    }

    /// <summary>
    /// Same border-and-gradient layering as DrawOfferRow, but the strongest state comes from
    /// IsConfirmed rather than a selection flag.
    /// </summary>
    private void DrawSlotFrame(Rectangle bounds, bool hovered)
    {
        int radius = ui.A(8f);
        ui.RoundRect(bounds, IsConfirmed ? UiRenderer.Cyan(126) : (hovered ? UiRenderer.Cyan(78) : UiRenderer.Steel(54)), radius);
        ui.RoundGradient(new Rectangle(bounds.X + ui.A(1f), bounds.Y + ui.A(1f), bounds.Width - ui.A(2f), bounds.Height - ui.A(2f)), IsConfirmed ? UiRenderer.Premul(10, 36, 56, 168) : (hovered ? UiRenderer.Premul(9, 28, 46, 148) : UiRenderer.Premul(7, 14, 26, 126)), IsConfirmed ? UiRenderer.Premul(5, 22, 36, 164) : (hovered ? UiRenderer.Premul(5, 18, 32, 140) : UiRenderer.Premul(4, 9, 18, 118)), Math.Max(1, radius - ui.A(1f)), (byte)(IsConfirmed ? 9 : (hovered ? 7 : 3)));
    }

    /// <summary>
    /// Lays out the trade panel from the top down in a single pass. The rows, the amount box, the
    /// status tabs, the buttons and the grid each take their y from the element drawn above them.
    /// The popup is drawn last so that it covers everything else.
    /// </summary>
    private void DrawTradeScreen(Viewport viewport)
    {
        // layout carries shared metrics by reference into DrawItemRow, DrawListTab and
        // DrawListBadge. Its fields must be filled in before the first of those calls.
        ListLayout layout = default;
        layout.Owner = this;
        if (Session == null)
        {
            // With no trade session, the mode is switched away and nothing is drawn.
            currentMode = InputState.UpperA;
            return;
        }
        bool portrait = viewport.Height >= viewport.Width;
        int insetTop = (int)GetSafeBottom(portrait);
        int insetBottom = (int)GetSafeLeft(portrait);
        int insetLeft = (int)GetSafeTop(portrait);
        int insetRight = (int)GetSafeRight(portrait);
        int margin = ui.A(IsMobilePlatform() ? 8f : 12f);
        // Clamping to at least 1 keeps the panel sizes and centring maths positive even when
        // insets and margins use up the whole viewport.
        int availableWidth = Math.Max(1, viewport.Width - insetLeft - insetRight - margin * 2);
        int availableHeight = Math.Max(1, viewport.Height - insetTop - insetBottom - margin * 2);
        int panelWidth = Math.Min(ui.A(244f), availableWidth);
        int panelHeight = Math.Min(ui.A(portrait ? 430f : 420f), availableHeight);
        layout.IsActive = portrait || panelWidth < ui.A(340f) || panelHeight < ui.A(510f);
        float baseX = (float)insetLeft + (float)margin + (float)(availableWidth - panelWidth) / 2f;
        float baseY = (float)insetTop + (float)margin + (float)(availableHeight - panelHeight) / 2f;
        float minOffsetX = (float)insetLeft + (float)margin - baseX;
        float maxOffsetX = (float)viewport.Width - (float)insetRight - (float)margin - (float)panelWidth - baseX;
        float minOffsetY = (float)insetTop + (float)margin - baseY;
        float maxOffsetY = (float)viewport.Height - (float)insetBottom - (float)margin - (float)panelHeight - baseY;
        // A ref local, so clamping writes straight back into the stored "trade" panel offset and
        // the corrected position persists across frames.
        ref Vector2 offset = ref GetPanelLayout("trade").first;
        // Min and Max keep the clamp bounds ordered. If the insets and margins exceed the width by
        // 10, availableWidth becomes 1, minOffsetX works out to 0 and maxOffsetX to -11. Without
        // the swap, Math.Clamp would throw.
        offset.X = Math.Clamp(offset.X, Math.Min(minOffsetX, maxOffsetX), Math.Max(minOffsetX, maxOffsetX));
        offset.Y = Math.Clamp(offset.Y, Math.Min(minOffsetY, maxOffsetY), Math.Max(minOffsetY, maxOffsetY));
        Vector2 position = new Vector2(baseX, baseY) + offset;
        Rectangle panel = new Rectangle((int)position.X, (int)position.Y, panelWidth, panelHeight);
        ui.DrawDefaultPanel(panel);
        int titleHeight = (layout.IsActive ? ui.A(38f) : ui.A(44f));
        Rectangle titleBar = new Rectangle(panel.X, panel.Y, panelWidth, titleHeight);
        TryDragPanel("trade", 42, titleBar);
        ui.DrawTextCentered(LocalizeFormat("교환  ·  {0}", new object[] { Session.PartnerName }), new Rectangle(panel.X, panel.Y + ui.A(layout.IsActive ? 8f : 11f), panelWidth, ui.A(26f)), layout.IsActive ? 16f : 18f, UiRenderer.TextLight);
        bool detailOpen = SelectedItem != null;
        // Flag is true while the item popup is open or the amount is being edited. It blocks grid
        // hover and the cancel and confirm buttons for the rest of this frame.
        layout.Flag = detailOpen || isInputFocused;
        int padding = (layout.IsActive ? ui.A(10f) : ui.A(12f));
        int innerWidth = Math.Max(1, panelWidth - padding * 2);
        int columnWidth = Math.Max(1, Math.Min(innerWidth, ui.A(layout.IsActive ? 220f : 236f)));
        int columnX = panel.X + (panelWidth - columnWidth) / 2;
        layout.Mode = (layout.IsActive ? ui.A(4f) : ui.A(5f));
        layout.Y5 = (layout.IsActive ? ui.A(22f) : ui.A(26f));
        layout.X5 = (layout.IsActive ? ui.A(18f) : ui.A(22f));
        int sectionGap = (layout.IsActive ? ui.A(5f) : ui.A(8f));
        int groupGap = (layout.IsActive ? ui.A(7f) : ui.A(10f));
        int amountHeight = (layout.IsActive ? ui.A(26f) : ui.A(30f));
        int statusHeight = (layout.IsActive ? ui.A(26f) : ui.A(30f));
        int actionHeight = (layout.IsActive ? ui.A(34f) : ui.A(40f));
        int bottomPadding = (layout.IsActive ? ui.A(10f) : ui.A(18f));
        int gridGap = (layout.IsActive ? ui.A(7f) : ui.A(10f));
        int reservedHeight = (layout.IsActive ? ui.A(42f) : ui.A(48f));
        int contentTop = panel.Y + titleHeight + (layout.IsActive ? ui.A(2f) : ui.A(4f));
        // The largest slot size at which five slots and four gaps still fit the column.
        int maxSlot = Math.Max(1, (columnWidth - layout.Mode * 4) / 5);
        int fixedHeight = layout.Y5 * 2 + sectionGap + amountHeight + groupGap + sectionGap + (layout.IsActive ? ui.A(20f) : ui.A(24f)) + statusHeight + sectionGap + actionHeight + gridGap;
        // Half of the vertical space left after the fixed parts, because two item rows share it.
        int spareHeight = (panel.Bottom - bottomPadding - reservedHeight - contentTop - fixedHeight) / 2;
        int minSlotSize = ui.A(layout.IsActive ? 30f : 36f);
        int maxSlotSize = ui.A(layout.IsActive ? 40f : 44f);
        int slotLimit = Math.Min(maxSlot, maxSlotSize);
        // If spareHeight is at least the minimum, the size is clamped between the minimum and
        // slotLimit. Otherwise the slots shrink below the minimum but stay at least 1. With
        // minimum 30 and limit 40: spare 50 gives 40, spare 35 gives 35, spare 20 gives 20, and
        // spare -5 gives 1.
        layout.Height = ((spareHeight >= minSlotSize) ? Math.Min(slotLimit, Math.Max(minSlotSize, spareHeight)) : Math.Max(1, Math.Min(slotLimit, spareHeight)));
        int rowWidth = layout.Height * 5 + layout.Mode * 4;
        // Width holds the x where the centred five-slot row starts. Count is the content width: at
        // least the row width or the preset minimum, but no more than the column. Index is the x
        // that centres that content.
        layout.Width = columnX + Math.Max(0, (columnWidth - rowWidth) / 2);
        layout.Count = Math.Min(columnWidth, Math.Max(rowWidth, ui.A(layout.IsActive ? 210f : 230f)));
        layout.Index = columnX + Math.Max(0, (columnWidth - layout.Count) / 2);
        int contentX = layout.Index;
        int contentWidth = layout.Count;
        // DrawItemRow returns the y just below the row it drew.
        int myAmountY = DrawItemRow(contentTop, Localize("내 교환"), Session.MyItems, true, ref layout) + sectionGap;
        Rectangle amountBox = new Rectangle(contentX, myAmountY, contentWidth, amountHeight);
        bool amountHovered = !detailOpen && UiRenderer.Contains(amountBox, pointerPosition);
        ui.RoundRect(amountBox, isInputFocused ? UiRenderer.Cyan(165) : UiRenderer.Steel(amountHovered ? 96 : 70), ui.A(6f));
        ui.RoundGradient(new Rectangle(amountBox.X + ui.A(1f), amountBox.Y + ui.A(1f), amountBox.Width - ui.A(2f), amountBox.Height - ui.A(2f)), UiRenderer.Premul(20, 44, 48, 178), UiRenderer.Premul(8, 18, 25, 168), ui.A(5f), (byte)28);
        ui.DrawText(Localize("내 BN"), new Vector2(amountBox.X + ui.A(10f), amountBox.Y + ui.A(layout.IsActive ? 5f : 7f)), layout.IsActive ? 12f : 13f, new Color(185, 198, 214));
        bool parsed = TryParseAmount(out var enteredAmount);
        // Only warns while editing. A failed parse sets enteredAmount to 0.
        bool overBalance = isInputFocused && parsed && enteredAmount > Balance;
        int amountX = amountBox.X + ui.A(56f);
        if (isInputFocused && IsUiEnabled())
        {
            // While editing with the UI enabled, the amount is not drawn here. Instead, its
            // rectangle and scaled font size go to SetPendingRequest.
            SetPendingRequest(amountX, amountBox.Y, amountBox.Right - ui.A(10f) - amountX, amountBox.Height, (layout.IsActive ? 13f : 14f) * ui.FontScale(), false);
        }
        else
        {
            // While editing, the typed digits are shown in N0 format followed by a "|" caret, so
            // "1234567" shows as "1,234,567|" under an en-US culture and empty text shows just
            // "|". When not editing, the committed OfferAmount is shown.
            string amountText = (isInputFocused ? (((!(AmountText.Length > 0)) ? "" : enteredAmount.ToString("N0")) + "|") : OfferAmount.ToString("N0"));
            ui.DrawText(amountText, new Vector2(amountX, amountBox.Y + ui.A(layout.IsActive ? 5f : 7f)), layout.IsActive ? 13f : 14f, overBalance ? new Color(235, 112, 120) : new Color(255, 214, 90));
        }
        // A click on the box starts editing, and a click anywhere else while editing commits
        // through ConfirmTrade. Both consume the click, and Flag was computed earlier, so the grid
        // cannot pick up the same click this frame.
        if (amountHovered && clickPending && !isInputFocused)
        {
            BeginTrade();
            clickPending = false;
        }
        else if (isInputFocused && clickPending && !amountHovered)
        {
            ConfirmTrade();
            clickPending = false;
        }
        int partnerAmountY = DrawItemRow(myAmountY + amountHeight + groupGap, Localize("상대 교환"), Session.PartnerItems, false, ref layout) + sectionGap;
        UiRenderer renderer = ui;
        object[] formatArgs = new object[1] { Session.PartnerBn };
        string partnerAmount = LocalizeFormat("상대 BN {0:N0}", formatArgs);
        string partnerAmountWords = FormatMoney(Session.PartnerBn);
        // FormatMoney's text is appended after a space only when it is non-empty.
        renderer.DrawText(partnerAmount + ((partnerAmountWords != null && partnerAmountWords.Length > 0) ? (" " + partnerAmountWords) : ""), new Vector2(contentX, partnerAmountY + ui.A(2f)), layout.IsActive ? 12f : 13f, new Color(255, 214, 90));
        int statusY = partnerAmountY + (layout.IsActive ? ui.A(20f) : ui.A(24f));
        int statusGap = (layout.IsActive ? ui.A(6f) : ui.A(8f));
        int statusWidth = (contentWidth - statusGap) / 2;
        DrawListTab(new Rectangle(contentX, statusY, statusWidth, statusHeight), Session.MyLock ? Localize("내 확인 완료") : Localize("내 확인 대기"), Session.MyLock, ref layout);
        DrawListTab(new Rectangle(contentX + statusWidth + statusGap, statusY, statusWidth, statusHeight), Session.PartnerLock ? Localize("상대 확인 완료") : Localize("상대 확인 대기"), Session.PartnerLock, ref layout);
        int actionY = statusY + statusHeight + sectionGap;
        int actionGap = (layout.IsActive ? ui.A(8f) : ui.A(10f));
        int actionWidth = (contentWidth - actionGap) / 2;
        // The button is drawn first and its result ignored while Flag is set. The cancel request
        // is sent only if gameSession exists.
        if (ui.TextButton(new Rectangle(contentX, actionY, actionWidth, actionHeight), Localize("취소"), layout.IsActive ? 13f : 14f) && !layout.Flag)
        {
            gameSession?.CancelTradeOffer();
        }
        // The label shows the current lock or charge state. The click calls RequestCharge whatever
        // that state is.
        if (ui.TextButton(new Rectangle(contentX + actionWidth + actionGap, actionY, actionWidth, actionHeight), Session.MyLock ? Localize("확인 완료") : Localize(IsCharging() ? "확인 중" : "최종 확인"), layout.IsActive ? 13f : 14f) && !layout.Flag)
        {
            RequestCharge();
        }
        int gridY = actionY + actionHeight + gridGap;
        // Uses 6 columns below a content width of 230, 7 below 270, and 8 otherwise.
        int columns = ((contentWidth < ui.A(230f)) ? 6 : ((contentWidth < ui.A(270f)) ? 7 : 8));
        int cellGap = (layout.IsActive ? ui.A(2f) : ui.A(3f));
        // For example, contentWidth 220 with 6 columns and a gap of 2 gives (220 - 10) / 6 = 35.
        int cellSize = Math.Max(1, (contentWidth - (columns - 1) * cellGap) / columns);
        List<Item> tradableItems = new List<Item>();
        foreach (Item item in inventory.Items)
        {
            // Only items located in "inventory" or with an empty location are listed.
            if (item.Location == "inventory" || item.Location.Length == 0)
            {
                tradableItems.Add(item);
            }
        }
        int gridHeight = Math.Max(1, panel.Bottom - bottomPadding - gridY);
        Rectangle grid = new Rectangle(contentX, gridY, contentWidth, gridHeight);
        // Ceiling division, so 13 items in 6 columns give 3 rows. With a cell of 35 and a gap of
        // 2, scrollHeight is 3 * 37 - 2 = 109, since the last row has no trailing gap.
        int rowCount = (tradableItems.Count + columns - 1) / columns;
        float scrollHeight = ((rowCount > 0) ? (rowCount * (cellSize + cellGap) - cellGap) : 0);
        // ScrollArea updates ScrollOffset by reference before the cells are positioned with it.
        ui.ScrollArea(42100, grid, scrollHeight, ref ScrollOffset);
        ui.RoundRect(grid, UiRenderer.Steel(38), ui.A(6f));
        ui.RoundRect(new Rectangle(grid.X + ui.A(1f), grid.Y + ui.A(1f), grid.Width - ui.A(2f), grid.Height - ui.A(2f)), UiRenderer.Premul(5, 9, 18, 84), ui.A(5f));
        // Cells are clipped to the grid, and the previous clip is restored afterwards.
        Rectangle previousClip = ui.BeginClip(grid);
        for (int i = 0; i < tradableItems.Count; i++)
        {
            Item item = tradableItems[i];
            int column = i % columns;
            int row = i / columns;
            Rectangle cell = new Rectangle(contentX + column * (cellSize + cellGap), grid.Y + row * (cellSize + cellGap) - (int)ScrollOffset, cellSize, cellSize);
            // Cells lying completely above or below the grid are skipped, both for drawing and for
            // clicks.
            if (cell.Bottom < grid.Y || cell.Y > grid.Bottom)
            {
                continue;
            }
            bool offered = OfferedIds.Contains(item.Id);
            // The pointer must be inside the grid as well as the cell, so the clipped-off part of
            // an edge cell does not respond.
            bool hovered = !layout.Flag && !ui.IsDragging && UiRenderer.Contains(grid, pointerPosition) && UiRenderer.Contains(cell, pointerPosition);
            ui.RoundRect(cell, offered ? UiRenderer.Cyan(118) : (hovered ? UiRenderer.Cyan(88) : UiRenderer.Steel(52)), ui.A(4f));
            ui.RoundRect(new Rectangle(cell.X + ui.A(1f), cell.Y + ui.A(1f), cell.Width - ui.A(2f), cell.Height - ui.A(2f)), offered ? UiRenderer.Premul(10, 36, 58, 154) : (hovered ? UiRenderer.Premul(10, 28, 44, 138) : UiRenderer.Premul(7, 12, 22, 116)), ui.A(3f));
            DrawSlot(cell, item);
            DrawListBadge(cell, item.Quantity, ref layout);
            if (hovered && clickPending)
            {
                SelectedItem = item;
                // A grid pick allows adding the item to the offer from the popup.
                CanRaise = true;
                clickPending = false;
            }
        }
        ui.EndClip(previousClip);
        Item selectedItem = SelectedItem;
        // The popup dims everything drawn before it, which is why it comes after the grid.
        if (selectedItem != null)
        {
            ui.DimScreen(viewport, (byte)130);
            string tooltip = BuildItemTooltip(selectedItem);
            int lineCount = Math.Max(1, CountLines(tooltip));
            int popupWidth = Math.Max(1, Math.Min(ui.A(260f), panel.Width - ui.A(22f)));
            // The popup height grows with the tooltip lines, with a floor of 214. For 3 lines, 112
            // + 48 + 58 = 218, which beats the floor. The height is then capped to the panel minus
            // 22.
            int desiredHeight = Math.Max(ui.A(214f), ui.A(112f) + lineCount * ui.A(16f) + ui.A(58f));
            int popupHeight = Math.Max(1, Math.Min(desiredHeight, panel.Height - ui.A(22f)));
            Rectangle popup = new Rectangle(panel.X + (panelWidth - popupWidth) / 2, panel.Y + (panelHeight - popupHeight) / 2, popupWidth, popupHeight);
            ui.DrawDefaultPanel(popup);
            Rectangle icon = new Rectangle(popup.X + (popupWidth - ui.A(64f)) / 2, popup.Y + ui.A(14f), ui.A(64f), ui.A(64f));
            ui.RoundRect(icon, UiRenderer.Ink(150), ui.A(6f));
            DrawSlot(icon, selectedItem);
            ui.DrawTextCentered(selectedItem.Name + ((selectedItem.Quantity > 1) ? $"  ×{selectedItem.Quantity}" : ""), new Rectangle(popup.X, popup.Y + ui.A(84f), popupWidth, ui.A(22f)), 16f, Color.White);
            ui.DrawText((tooltip.Length > 0) ? tooltip : Localize("표시할 상세 정보가 없습니다."), new Vector2(popup.X + ui.A(18f), popup.Y + ui.A(112f)), 13f, new Color(185, 198, 214));
            int buttonHeight = ui.A(34f);
            int buttonY = popup.Bottom - buttonHeight - ui.A(12f);
            bool raise = false;
            bool close;
            // The add button is shown only when CanRaise is set. Its label shows whether the item
            // is already offered or whether all 5 offer slots are taken.
            if (CanRaise)
            {
                bool alreadyOffered = OfferedIds.Contains(selectedItem.Id);
                int buttonWidth = (popupWidth - ui.A(28f) - ui.A(8f)) / 2;
                string raiseLabel = (alreadyOffered ? Localize("올림됨") : ((OfferedIds.Count >= 5) ? Localize("칸참") : Localize("올리기")));
                // The button returns true only when clicked, the item is not yet offered and fewer
                // than 5 items are offered.
                raise = ui.TextButton(new Rectangle(popup.X + ui.A(14f), buttonY, buttonWidth, buttonHeight), raiseLabel, 15f) && !alreadyOffered && OfferedIds.Count < 5;
                close = ui.TextButton(new Rectangle(popup.X + ui.A(14f) + buttonWidth + ui.A(8f), buttonY, buttonWidth, buttonHeight), Localize("닫기"), 15f);
            }
            else
            {
                close = ui.TextButton(new Rectangle(popup.X + ui.A(14f), buttonY, popupWidth - ui.A(28f), buttonHeight), Localize("닫기"), 15f);
            }
            if (raise)
            {
                // The whole offer, meaning every id plus the amount, is resent after adding, and
                // then the popup closes.
                OfferedIds.Add(selectedItem.Id);
                SyncOffer();
                SelectedItem = null;
                clickPending = false;
            }
            else if (close || (clickPending && !UiRenderer.Contains(popup, pointerPosition)))
            {
                SelectedItem = null;
                clickPending = false;
            }
        }
    }

    /// <summary>
    /// Computes the keypad panel: 4 rows of keys with 3 gaps and padding, centred between left and
    /// right and anchored above bottom. Keys shrink to fit the available height, but not below the
    /// 24 floor.
    /// </summary>
    private Rectangle ComputeTradePanel(Viewport viewport, int left, int right, int bottom, bool compact)
    {
        int margin = ui.A(10f);
        int gap = ui.A(6f);
        int padding = ui.A(10f);
        int availableWidth = Math.Max(1, viewport.Width - left - right - margin * 2);
        int width = Math.Min(ui.A(300f), availableWidth);
        int keyHeight = ui.A(compact ? 40f : 46f);
        int top = (int)GetSafeBottom(viewport.Height >= viewport.Width) + margin;
        int availableHeight = viewport.Height - bottom - margin - top;
        // With a gap of 6, padding of 10 and availableHeight 150, keyHeight becomes (150 - 18 -
        // 20) / 4 = 28, making the height exactly 150.
        if (keyHeight * 4 + gap * 3 + padding * 2 > availableHeight)
        {
            keyHeight = Math.Max(ui.A(24f), (availableHeight - gap * 3 - padding * 2) / 4);
        }
        int height = keyHeight * 4 + gap * 3 + padding * 2;
        int x = left + (viewport.Width - left - right - width) / 2;
        // Math.Max keeps the panel's top edge no higher than top.
        int y = Math.Max(top, viewport.Height - bottom - margin - height);
        return new Rectangle(x, y, width, height);
    }

    /// <summary>
    /// Key sizes are derived from the bounds with the same padding and gap that ComputeTradePanel
    /// used, so a rectangle from that method fills exactly 4 rows by 3 columns.
    /// </summary>
    private void DrawKeypad(Rectangle bounds, bool compact)
    {
        ui.DrawDefaultPanel(bounds);
        int gap = ui.A(6f);
        int padding = ui.A(10f);
        int keyHeight = (bounds.Height - padding * 2 - gap * 3) / 4;
        int keyWidth = (bounds.Width - padding * 2 - gap * 2) / 3;
        int startX = bounds.X + padding;
        int startY = bounds.Y + padding;
        float fontSize = compact ? 18f : 20f;
        // Each string is one keypad row, and the character at each column index is that key's
        // digit.
        string[] digitRows = new string[3] { "789", "456", "123" };
        for (int row = 0; row < 3; row++)
        {
            for (int column = 0; column < 3; column++)
            {
                Rectangle key = new Rectangle(startX + column * (keyWidth + gap), startY + row * (keyHeight + gap), keyWidth, keyHeight);
                string digit = digitRows[row][column].ToString();
                if (ui.TextButton(key, digit, fontSize))
                {
                    // Appended digits pass through SetAmountText, which filters and limits them
                    // before anything is stored.
                    SetAmountText(AmountText + digit);
                }
            }
        }
        int lastRowY = startY + 3 * (keyHeight + gap);
        // Backspace drops the last character only when there is one to drop.
        if (ui.TextButton(new Rectangle(startX, lastRowY, keyWidth, keyHeight), "←", fontSize) && AmountText.Length > 0)
        {
            string current = AmountText;
            SetAmountText(current.Substring(0, current.Length - 1));
        }
        if (ui.TextButton(new Rectangle(startX + (keyWidth + gap), lastRowY, keyWidth, keyHeight), "0", fontSize))
        {
            SetAmountText(AmountText + "0");
        }
        if (ui.WarmButton(new Rectangle(startX + (keyWidth + gap) * 2, lastRowY, keyWidth, keyHeight), Localize("완료"), compact ? 15f : 16f))
        {
            // The done key goes through ConfirmTrade, which may commit a different pending input
            // rather than the trade amount.
            ConfirmTrade();
        }
    }

    /// <summary>
    /// Clears clickPending so that the key press is not treated as a click by elements handled
    /// later in the frame.
    /// </summary>
    private void SetAmountText(string text)
    {
        ApplyDigits(text);
        clickPending = false;
    }

    /// <summary>
    /// Seeds the field from the committed amount, leaving it empty when that amount is 0 so typing
    /// starts from a blank field. SendMessage and SetTitle run after AmountText is set, so they see
    /// the seeded value.
    /// </summary>
    private void BeginTrade()
    {
        if (isPaused)
        {
            ClearInput();
        }
        isInputFocused = true;
        AmountText = (OfferAmount > 0) ? OfferAmount.ToString() : "";
        SendMessage(Placement.Custom);
        ActiveSession?.SetTitle(AmountText);
    }

    /// <summary>
    /// Keeps only characters for which char.IsDigit is true, up to 12 of them, so "1,234abc5"
    /// becomes "12345". Twelve digits stay far below the long range.
    /// </summary>
    private static string ExtractDigits(string text)
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        string source = text;
        foreach (char c in source)
        {
            if (char.IsDigit(c) && stringBuilder.Length < 12)
            {
                stringBuilder.Append(c);
            }
        }
        return stringBuilder.ToString();
    }

    private void ApplyDigits(string text)
    {
        AmountText = ExtractDigits(text);
        ApplyAmount();
    }

    /// <summary>
    /// Empty text counts as a successful 0, so a cleared field parses rather than failing.
    /// </summary>
    private bool TryParseAmount(out long amount)
    {
        if (AmountText.Length == 0)
        {
            amount = 0L;
            return true;
        }
        return long.TryParse(AmountText, out amount);
    }

    /// <summary>
    /// Updates the offer while typing. Text that fails to parse, or an amount below 0 or above
    /// Balance, leaves the previous OfferAmount in place. The offer is sent only when the amount
    /// differs from the last one sent.
    /// </summary>
    private void ApplyAmount()
    {
        if (!isInputFocused || Session == null)
        {
            return;
        }
        if (!TryParseAmount(out var amount))
        {
            return;
        }
        if (amount < 0 || amount > Balance)
        {
            return;
        }
        OfferAmount = amount;
        if (LastSentAmount == OfferAmount)
        {
            return;
        }
        SyncOffer();
    }

    private void SyncOffer()
    {
        // Sends the ids joined with commas together with the amount. LastSentAmount is updated
        // even when gameSession is null.
        gameSession?.SendTradeOffer(string.Join(",", OfferedIds), OfferAmount);
        LastSentAmount = OfferAmount;
    }

    /// <summary>
    /// Shared commit routine. A pending listing price, a room-number entry or a pending action
    /// takes priority over the trade amount, in that order, and those branches return without
    /// touching isInputFocused here.
    /// </summary>
    private void ConfirmTrade()
    {
        if (!isInputFocused)
        {
            return;
        }
        if (pendingListingItemId != 0)
        {
            ConfirmListingPrice();
            return;
        }
        if (IsQueued3)
        {
            EndRoomNumberInput();
            return;
        }
        if (PendingAction != 0)
        {
            SubmitPendingAction();
            return;
        }
        isInputFocused = false;
        // If parsing fails, result is 0, so empty text commits an amount of 0.
        long.TryParse(AmountText, out var result);
        if (result < 0 || result > Balance)
        {
            // An amount over Balance is rejected: the text reverts to the committed OfferAmount
            // and a notification is shown.
            AmountText = ((OfferAmount > 0) ? OfferAmount.ToString() : "");
            ShowNotification(Localize("보유 BN을 초과한 금액은 교환에 반영되지 않습니다"), null);
        }
        else
        {
            OfferAmount = result;
            if (LastSentAmount != OfferAmount)
            {
                SyncOffer();
            }
        }
        ActiveSession?.Close();
    }

    /// <summary>
    /// Draws nothing for a count of 1 or less. Counts above 9999 are shown as "9999+". The width
    /// fits the text plus padding and is never narrower than the height, so short numbers draw as
    /// circles. The badge is capped to the bounds and drawn as shadow, rim and fill.
    /// </summary>
    private void DrawBadge(Rectangle bounds, int count, bool compact = false)
    {
        if (count <= 1)
        {
            return;
        }
        string text = ((count > 9999) ? "9999+" : count.ToString());
        float fontSize = ((bounds.Width < ui.A(42f)) ? 10 : 11);
        int badgeHeight = Math.Max(1, Math.Min(bounds.Height - ui.A(4f), ui.A(compact ? 16f : 18f)));
        int badgeWidth = Math.Min(Math.Max(1, bounds.Width - ui.A(4f)), Math.Max(badgeHeight, (int)MathF.Ceiling(ui.MeasureTextWidth(text, fontSize)) + ui.A(8f)));
        Rectangle badge = new Rectangle(bounds.Right - badgeWidth - ui.A(2f), bounds.Bottom - badgeHeight - ui.A(2f), badgeWidth, badgeHeight);
        int radius = Math.Max(1, badgeHeight / 2);
        ui.RoundRect(new Rectangle(badge.X + ui.A(1f), badge.Y + ui.A(1f), badge.Width, badge.Height), UiRenderer.Premul(0, 0, 0, 118), radius);
        ui.RoundRect(badge, UiRenderer.Premul(255, 255, 255, 44), radius);
        ui.RoundRect(new Rectangle(badge.X + ui.A(1f), badge.Y + ui.A(1f), badge.Width - ui.A(2f), badge.Height - ui.A(2f)), UiRenderer.Premul(4, 13, 24, 214), Math.Max(1, radius - ui.A(1f)));
        ui.DrawTextCentered(text, badge, fontSize, Color.White);
    }

    /// <summary>
    /// Calls Localize once for each title and discards the results, so only Localize's own side
    /// effects matter.
    /// </summary>
    private static void WarmTitleStrings()
    {
        Localize("불량시민");
        Localize("새내기시민");
        Localize("일반시민");
        Localize("열정시민");
        Localize("모범시민");
        Localize("우수시민");
        Localize("으뜸시민");
        Localize("운사선인");
        Localize("우사선인");
        Localize("풍백선인");
        Localize("누리신");
    }

    private static string GetRankTitle(int rank)
    {
        // Index 0 and any rank at or beyond CitizenRanks.Length fall back to the "Lv.N" form, so
        // rank 0 gives "Lv.0".
        if (rank < 1 || rank >= CitizenRanks.Length)
        {
            return $"Lv.{rank}";
        }
        return Localize(CitizenRanks[rank]);
    }
}

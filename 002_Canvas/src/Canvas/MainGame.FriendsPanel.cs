/*
 * Draws several overlay screens of the game and keeps per-panel layout state for them. The
 * overlays are a tutorial spotlight with a hint box, the outskirts house-visit list, a timed
 * request dialog, a player card with a long-press name-copy dialog, and the friends panel. Each
 * draw method runs once per frame and handles its own clicks in the same pass. Row clicks clear
 * the shared clickPending flag so no later widget in that frame also reacts. ParseVisitList fills
 * bubbles before DrawOutskirtsPanel reads them. TickRequest counts down activePanel, which
 * DrawRequestDialog shows, and panelLayouts holds offsets and sizes by key that ParsePanelLayout
 * and SerializePanelLayout turn to and from "panel.key=x,y[,w,h]" lines.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using App.Region;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Canvas;

public partial class MainGame : Game
{
    /// <summary>
    /// Dims the screen around the current tutorial target, places a hint box next to it and draws
    /// the skip and next buttons; when there is no target, the whole screen is dimmed and the box
    /// sits centred low on the screen.
    /// </summary>
    private void DrawTutorialHint(Viewport viewport)
    {
        // A negative tutorialStep means the tutorial is not running, so nothing is drawn.
        if (tutorialStep < 0) { return; }
        bool hasTarget = TryGetTutorialBounds(viewport, out Rectangle target);
        Color color = new(0, 0, 0, 150);
        if (!hasTarget) { ui.Fill(new Rectangle(0, 0, viewport.Width, viewport.Height), color); }
        else
        {
            // The spotlight is the target grown by a scaled 6 units on every side, so the
            // highlight does not sit flush against the control.
            int spotlightPad = ui.Sc(6f);
            Rectangle expanded = new(target.X - spotlightPad, target.Y - spotlightPad, target.Width + spotlightPad * 2, target.Height + spotlightPad * 2);
            // Four strips (above, below, left and right of the spotlight) dim everything except
            // the spotlight itself, leaving a clear hole instead of drawing over the target.
            ui.Fill(new Rectangle(0, 0, viewport.Width, expanded.Y), color);
            ui.Fill(new Rectangle(0, expanded.Bottom, viewport.Width, viewport.Height - expanded.Bottom), color);
            ui.Fill(new Rectangle(0, expanded.Y, expanded.X, expanded.Height), color);
            ui.Fill(new Rectangle(expanded.Right, expanded.Y, viewport.Width - expanded.Right, expanded.Height), color);
            // Sin lies in -1..1, so pulse swings between 0 and 1 and the border alpha between 140
            // and 230.
            float pulse = 0.5f + 0.5f * MathF.Sin(elapsedTime4 * 3.4f);
            Color border = new(255, 190, 90, (int)(140f + 90f * pulse));
            // The border is at least 2 pixels thick so it stays visible at small UI scales, and it
            // is drawn just outside the spotlight so it never covers the target.
            int borderThickness = Math.Max(2, ui.Sc(3f));
            ui.Fill(new Rectangle(expanded.X - borderThickness, expanded.Y - borderThickness, expanded.Width + borderThickness * 2, borderThickness), border);
            ui.Fill(new Rectangle(expanded.X - borderThickness, expanded.Bottom, expanded.Width + borderThickness * 2, borderThickness), border);
            ui.Fill(new Rectangle(expanded.X - borderThickness, expanded.Y, borderThickness, expanded.Height), border);
            ui.Fill(new Rectangle(expanded.Right, expanded.Y, borderThickness, expanded.Height), border);
        }
        (string stepTitle, string stepDesc) = GetTutorialText();
        // The box is at most a scaled 268 wide and keeps a scaled 16-unit margin on each side on
        // narrow screens.
        int boxWidth = Math.Min(ui.Sc(268f), viewport.Width - ui.Sc(32f));
        int boxHeight = ui.Sc(74f);
        int boxY;
        int boxX;
        if (hasTarget)
        {
            // The upper bound is passed through Math.Max because Math.Clamp throws when min
            // exceeds max, which would happen when the viewport is barely wider than the box.
            int clampedX = Math.Clamp(target.Center.X - boxWidth / 2, ui.Sc(12f), Math.Max(ui.Sc(12f), viewport.Width - boxWidth - ui.Sc(12f)));
            boxY = target.Bottom + ui.Sc(20f);
            // The box goes a scaled 20 below the target, but if that would run into the bottom 80
            // of the screen it flips above the target, never higher than a scaled 12 from the top.
            if (boxY + boxHeight > viewport.Height - ui.Sc(80f)) { boxY = Math.Max(ui.Sc(12f), target.Y - boxHeight - ui.Sc(20f)); }
            boxX = clampedX;
        }
        else
        {
            boxX = (viewport.Width - boxWidth) / 2;
            boxY = (int)(viewport.Height * 0.58f);
        }
        Rectangle box = new(boxX, boxY, boxWidth, boxHeight);
        if (hasTarget)
        {
            // The arrow points at the target: an up arrow over the box when the box ended up below
            // the target, a down arrow under it otherwise, with its x clamped to stay within the
            // box corners.
            bool below = boxY > target.Y;
            int arrowX = Math.Clamp(target.Center.X, box.X + ui.Sc(14f), box.Right - ui.Sc(14f));
            ui.DrawTextCentered(below ? "▲" : "▼", new Rectangle(arrowX - ui.Sc(10f), below ? box.Y - ui.Sc(15f) : box.Bottom + ui.Sc(1f), ui.Sc(20f), ui.Sc(16f)), 13f, new Color(255, 190, 90));
        }
        ui.RoundRect(box, UiRenderer.Premul(18, 24, 38, 244), ui.Sc(10f));
        ui.DrawTextCentered(stepTitle, new Rectangle(box.X + ui.Sc(10f), box.Y + ui.Sc(12f), boxWidth - ui.Sc(20f), ui.Sc(22f)), 14.5f, new Color(255, 214, 130));
        ui.DrawTextCentered(stepDesc, new Rectangle(box.X + ui.Sc(10f), box.Y + ui.Sc(36f), boxWidth - ui.Sc(20f), ui.Sc(18f)), 11.5f, new Color(196, 206, 220));
        // The counter is one-based against five steps, so tutorialStep 0 shows "1 / 5".
        ui.DrawTextCentered(LocalizeFormat("{0} / {1}", tutorialStep + 1, 5), new Rectangle(box.X, box.Bottom - ui.Sc(20f), boxWidth, ui.Sc(16f)), 10f, new Color(140, 152, 170));
        // The skip and next buttons are drawn only when a target layout for them exists.
        if (!TryGetTutorialTarget(viewport, out Rectangle skipButton, out Rectangle nextButton)) { return; }
        if (ui.TextButton(skipButton, Localize("건너뛰기"), 12f)) { FinishTutorial(); }
        // An empty next rectangle means the step offers no manual advance; advancing resets
        // stepElapsed and finishes the tutorial once the step reaches 5.
        if (nextButton != Rectangle.Empty && ui.TextButton(nextButton, Localize("이 단계 넘기기"), 11f)) { tutorialStep++; stepElapsed = 0f; if (tutorialStep >= 5) { FinishTutorial(); } }
    }
    /// <summary>
    /// Rebuilds bubbles from the payload's "list" array, reading "no", "name" and "owner" from each
    /// element, and opens the visit panel.
    /// </summary>
    private void ParseVisitList(JsonElement payload)
    {
        bubbles.Clear();
        // A missing or non-array "list" still leaves bubbles cleared, so the panel opens showing
        // its empty message.
        if (payload.TryGetProperty("list", out JsonElement list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in list.EnumerateArray())
            {
                JsonState entry;
                entry.Element = item;
                bubbles.Add(new OutskirtsRow(ReadJsonLong("no", ref entry), ReadJsonString("name", ref entry), ReadJsonString("owner", ref entry)));
            }
        }
        // Opening always starts with no selection and the list scrolled to the top; layoutVersion
        // is bumped so layout that depends on it is redone.
        selectedVisitId = 0L; visitScrollOffset = 0f; isVisitActive = true; layoutVersion++;
    }
    private void ClearVisitSelection() { isVisitActive = false; selectedVisitId = 0L; }
    /// <summary>
    /// A selected id of 0 stands for no selection, so the panel stays open with a prompt; otherwise
    /// the visit is sent and the panel closes.
    /// </summary>
    private void ConfirmVisit()
    {
        if (selectedVisitId == 0L) { ShowNotification(Localize("방문할 집을 선택해 주세요."), null); return; }
        gameSession?.VisitHouse(selectedVisitId);
        ClearVisitSelection();
    }
    /// <summary>
    /// Appends the suffix in parentheses only when it is non-empty, e.g. ("Cabin", "Mina") gives
    /// "Cabin (Mina)" and ("Cabin", "") gives "Cabin".
    /// </summary>
    private static string FormatWithNote(string bound, string suffix)
    {
        return (suffix.Length > 0) ? (bound + " (" + suffix + ")") : bound;
    }
    /// <summary>
    /// Draws the draggable outskirts panel with a scrollable, clipped list of houses, where tapping
    /// a row selects it, plus close and visit buttons.
    /// </summary>
    private void DrawOutskirtsPanel(Viewport virtualViewport)
    {
        int panelWidth = Math.Min(ui.Sc(320f), virtualViewport.Width - ui.Sc(16f));
        int panelHeight = Math.Min(ui.Sc(420f), virtualViewport.Height - ui.Sc(24f));
        // The stored offset is clamped before use so a saved drag cannot place the panel outside
        // the current viewport.
        panelOffset = ClampToViewport(panelOffset, panelWidth, panelHeight, virtualViewport);
        Rectangle destination = new((virtualViewport.Width - panelWidth) / 2 + (int)panelOffset.X, (virtualViewport.Height - panelHeight) / 2 + (int)panelOffset.Y, panelWidth, panelHeight);
        ui.DimScreen(virtualViewport, 110);
        ui.DrawPanel(destination);
        ui.DragHandle(68, new Rectangle(destination.X, destination.Y, panelWidth, ui.Sc(34f)), ref panelOffset);
        ui.DrawTextCentered(Localize("외곽지대"), new Rectangle(destination.X, destination.Y + ui.Sc(10f), panelWidth, ui.Sc(26f)), 17f, UiRenderer.TitleColor);
        int contentX = destination.X + ui.Sc(16f);
        int contentWidth = panelWidth - ui.Sc(32f);
        int cursorY = destination.Y + ui.Sc(42f);
        ui.DrawWrappedText(Localize("외곽지대에 있는 집이에요. 방문할 집을 고르세요."), new Rectangle(contentX, cursorY, contentWidth, ui.Sc(22f)), 11.5f, new Color(170, 182, 198));
        cursorY += ui.Sc(28f);
        int buttonHeight = ui.Sc(38f);
        int buttonY = destination.Bottom - buttonHeight - ui.Sc(12f);
        // The list fills the space between the intro text and the buttons, keeping a scaled
        // 10-unit gap above the buttons.
        int listHeight = buttonY - ui.Sc(10f) - cursorY;
        Rectangle listRect = new(contentX, cursorY, contentWidth, listHeight);
        ui.RoundRect(listRect, UiRenderer.Ink(150), ui.Sc(6f));
        int rowHeight = ui.Sc(34f);
        int rowGap = ui.Sc(3f);
        int contentHeight = bubbles.Count * (rowHeight + rowGap);
        // Rows take rowHeight plus rowGap each and the first row also starts one gap down, hence
        // the extra rowGap; e.g. with rowHeight 34, gap 3, 10 rows and a 300-high list, maxScroll
        // is 370 - 300 + 3 = 73.
        float maxScroll = Math.Max(0, contentHeight - listRect.Height + rowGap);
        // borderWidth is used here as a scroll delta in which 120 moves one row height, and it is
        // applied only while the pointer is over the list; e.g. 120 with rowHeight 34 moves the
        // list 34 up.
        if (borderWidth != 0 && UiRenderer.Contains(listRect, pointerPosition))
        {
            visitScrollOffset -= (float)borderWidth * (float)rowHeight / 120f;
        }
        visitScrollOffset = MathHelper.Clamp(visitScrollOffset, 0f, maxScroll);
        if (bubbles.Count == 0)
        {
            ui.DrawTextCentered(Localize("외곽지대에 집이 없어요"), listRect, 12f, new Color(150, 162, 178));
        }
        else
        {
            Rectangle savedClip = ui.BeginClip(listRect);
            // Rows start one gap below the list top, shifted up by the scroll offset.
            int rowY = listRect.Y + rowGap - (int)visitScrollOffset;
            foreach (OutskirtsRow item in bubbles)
            {
                Rectangle rowRect = new(listRect.X + rowGap, rowY, listRect.Width - rowGap * 2, rowHeight);
                // Rows entirely outside the list are neither drawn nor clickable, but rowY still
                // advances so the rows after them stay in place.
                if (rowRect.Bottom >= listRect.Y && rowRect.Y <= listRect.Bottom)
                {
                    bool selected = item.No == selectedVisitId;
                    ui.RoundRect(rowRect, selected ? UiRenderer.Cyan(140) : UiRenderer.Ink(90), ui.Sc(5f));
                    ui.DrawText(FormatWithNote(item.Name, item.Owner), new Vector2(rowRect.X + ui.Sc(10f), rowRect.Y + (rowHeight - ui.Sc(15f)) / 2), 13f, Color.White);
                    // The pointer must be inside the list as well as the row, so the clipped-away
                    // part of a partly hidden row cannot be tapped.
                    if (clickPending && !ui.IsPointerCaptured() && UiRenderer.Contains(rowRect, pointerPosition) && UiRenderer.Contains(listRect, pointerPosition))
                    {
                        clickPending = false;
                        selectedVisitId = item.No;
                    }
                }
                rowY += rowHeight + rowGap;
            }
            ui.EndClip(savedClip);
        }
        // The two buttons split the content width evenly around a scaled 10-unit gap.
        int buttonWidth = (contentWidth - ui.Sc(10f)) / 2;
        if (ui.Button(new Rectangle(contentX, buttonY, buttonWidth, buttonHeight), Localize("닫기"), 15f)) { ClearVisitSelection(); }
        if (ui.Button(new Rectangle(contentX + buttonWidth + ui.Sc(10f), buttonY, buttonWidth, buttonHeight), Localize("방문"), 15f)) { ConfirmVisit(); }
    }
    /// <summary>
    /// Returns the layout stored for a key, first inserting a default Vector2Pair when the key is
    /// new.
    /// </summary>
    private Vector2Pair GetPanelLayout(string key)
    {
        return (!panelLayouts.TryGetValue(key, out var value)) ? (panelLayouts[key] = new Vector2Pair()) : value;
    }
    /// <summary>
    /// Clamps the key's offset against the viewport, writes it back into the layout it got and
    /// returns it.
    /// </summary>
    private Vector2 GetPanelOffset(string key, int width, int height, Viewport viewport, int margin = 12)
    {
        Vector2Pair layout = GetPanelLayout(key);
        layout.first = ClampToViewport(layout.first, width, height, viewport, margin);
        return layout.first;
    }
    /// <summary>
    /// Moves the key's offset while the handle is being dragged and returns true only on frames
    /// where the drag changed it.
    /// </summary>
    private bool TryDragPanel(string key, int touchId, Rectangle handle)
    {
        Vector2Pair layout = GetPanelLayout(key);
        if (!ui.DragHandle(touchId, handle, ref layout.first))
        {
            return false;
        }
        NotifyPanelChanged();
        return true;
    }
    /// <summary>
    /// Settings are marked dirty only when positions are remembered, since otherwise the layouts
    /// are not serialized.
    /// </summary>
    private void NotifyPanelChanged()
    {
        if (rememberPanelPositions)
        {
            MarkSettingsDirty(0.35f);
        }
    }
    /// <summary>
    /// Forgets all offsets and scales and marks settings dirty whatever the remember mode.
    /// </summary>
    private void ResetPanels()
    {
        panelLayouts.Clear();
        panelScales.Clear();
        MarkSettingsDirty(0.35f);
    }
    /// <summary>
    /// Does nothing if the mode is unchanged; turning remembering off also discards the stored
    /// offsets.
    /// </summary>
    private void SetPanelMode(bool value)
    {
        if (rememberPanelPositions != value)
        {
            rememberPanelPositions = value;
            if (!value)
            {
                panelLayouts.Clear();
            }
            MarkSettingsDirty(0.35f);
        }
    }
    /// <summary>
    /// Reads one saved layout value, "x,y" or "x,y,w,h", into the key's layout; an empty key, fewer
    /// than two fields or an unparseable number leaves the stored layout untouched.
    /// </summary>
    private void ParsePanelLayout(string key, string text)
    {
        if (key.Length == 0)
        {
            return;
        }
        // TrimEntries lets "-40, 25" parse like "-40,25".
        string[] parts = text.Split(',', StringSplitOptions.TrimEntries);
        if (parts.Length < 2) { return; }
        // The invariant culture makes the decimal separator a period regardless of the device
        // locale.
        if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float offsetX) || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float offsetY)) { return; }
        // Reject absurd magnitude so a single bad value can't strand the panel far off-screen
        if (Math.Abs(offsetX) > 16000f || Math.Abs(offsetY) > 16000f) { return; }
        Vector2Pair layout = GetPanelLayout(key);
        layout.first = new Vector2(offsetX, offsetY);
        // Optional 3rd/4th fields: a displayed (scaled) size, restored per panel.
        if (parts.Length >= 4 && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float sw) && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float sh) && sw > 0f && sh > 0f && sw <= 16000f && sh <= 16000f) { layout.second = new Vector2(sw, sh); }
    }
    /// <summary>
    /// Writes one "panel.key=x,y" line per layout, adding ",w,h" only when both size parts are
    /// positive; e.g. offset (-40.6, 25.2) with no size gives "panel.friends=-41,25".
    /// </summary>
    private string SerializePanelLayout()
    {
        if (!rememberPanelPositions || panelLayouts.Count == 0)
        {
            return "";
        }
        StringBuilder stringBuilder = new();
        // Values are rounded to whole numbers, so fractional drag offsets are lost across a save
        // and load.
        foreach ((string key, Vector2Pair layout) in panelLayouts)
        {
            stringBuilder.Append("panel.").Append(key).Append('=')
                .Append((int)MathF.Round(layout.first.X))
                .Append(',')
                .Append((int)MathF.Round(layout.first.Y));
            if (layout.second.X > 0f && layout.second.Y > 0f)
            {
                stringBuilder.Append(',').Append((int)MathF.Round(layout.second.X)).Append(',').Append((int)MathF.Round(layout.second.Y));
            }
            stringBuilder.Append('\n');
        }
        return stringBuilder.ToString();
    }
    // The request's seconds run down with the frames; at zero it is refused ("자동 거절") and the dialog closes.
    private void TickRequest(float dt)
    {
        // The decrement is part of the test, so Weight falls by dt every frame and the refusal
        // fires on the first frame it reaches zero or below.
        if (activePanel == null || (activePanel.Weight -= dt) > 0f) return;
        gameSession?.RespondToRequest(activePanel.Id, false);
        activePanel = null;
        lastInputTime = elapsedTime; // the closed dialog is drawn away (the idle draw skip)
    }
    /// <summary>
    /// Draws the modal for activePanel with its title, caption, countdown and refuse and accept
    /// buttons; either button answers the request and closes the dialog.
    /// </summary>
    private void DrawRequestDialog(Viewport vp)
    {
        // A local copy is used so that the second button can still read the request after the
        // first clears activePanel in the same frame.
        StatRecord request = activePanel;
        if (request == null)
        {
            return;
        }
        ui.DimScreen(vp, 150);
        int dialogWidth = ui.Sc(340f);
        int dialogHeight = ui.Sc(196f);
        Rectangle dialog = new((vp.Width - dialogWidth) / 2, (vp.Height - dialogHeight) / 2, dialogWidth, dialogHeight);
        ui.DrawPanel(dialog);
        ui.DrawTextCentered((request.Summary.Length > 0) ? request.Summary : Localize("신청"), new Rectangle(dialog.X, dialog.Y + ui.Sc(16f), dialogWidth, ui.Sc(28f)), 19f, UiRenderer.TitleColor);
        ui.DrawWrappedText(request.Caption, new Rectangle(dialog.X + ui.Sc(16f), dialog.Y + ui.Sc(52f), dialogWidth - ui.Sc(32f), ui.Sc(40f)), 13f, Color.White);
        // Seconds are rounded up and floored at zero, e.g. 2.3 left shows 3 and -0.1 shows 0.
        ui.DrawTextCentered(LocalizeFormat("{0}초 후 자동 거절", Math.Max(0, (int)Math.Ceiling(request.Weight))), new Rectangle(dialog.X, dialog.Y + ui.Sc(92f), dialogWidth, ui.Sc(22f)), 12f, new Color(190, 200, 214));
        int buttonX = dialog.X + ui.Sc(16f);
        int buttonsWidth = dialogWidth - ui.Sc(32f);
        int buttonHeight = ui.Sc(46f);
        int buttonWidth = (buttonsWidth - ui.Sc(10f)) / 2;
        int buttonY = dialog.Bottom - buttonHeight - ui.Sc(14f);
        // Both answers clear activePanel, which also stops TickRequest from refusing the request
        // later.
        if (ui.Button(new Rectangle(buttonX, buttonY, buttonWidth, buttonHeight), Localize("거절"), 15f)) { gameSession?.RespondToRequest(request.Id, false); activePanel = null; }
        if (ui.Button(new Rectangle(buttonX + buttonWidth + ui.Sc(10f), buttonY, buttonWidth, buttonHeight), Localize("수락"), 15f)) { gameSession?.RespondToRequest(request.Id, true); activePanel = null; }
    }
    /// <summary>
    /// Asks whether to copy playerName2; both buttons close the dialog and clear clickPending so
    /// the tap does not fall through to what lies underneath.
    /// </summary>
    private void DrawCopyNameDialog(Viewport virtualViewport)
    {
        int dialogWidth = Math.Min(ui.Sc(280f), virtualViewport.Width - ui.Sc(16f));
        int dialogHeight = ui.Sc(150f);
        Rectangle dialog = new((virtualViewport.Width - dialogWidth) / 2, (virtualViewport.Height - dialogHeight) / 2, dialogWidth, dialogHeight);
        ui.DimScreen(virtualViewport, 150);
        ui.DrawPanel(dialog);
        ui.DrawTextCentered(Localize("이름 복사"), new Rectangle(dialog.X, dialog.Y + ui.Sc(12f), dialogWidth, ui.Sc(22f)), 15f, UiRenderer.TitleColor);
        ui.DrawTextCentered(playerName2, new Rectangle(dialog.X, dialog.Y + ui.Sc(40f), dialogWidth, ui.Sc(26f)), 18f, new Color(255, 214, 130));
        ui.DrawTextCentered(Localize("이 이름을 복사할까요?"), new Rectangle(dialog.X, dialog.Y + ui.Sc(68f), dialogWidth, ui.Sc(18f)), 12f, new Color(178, 190, 206));
        int buttonHeight = ui.Sc(36f);
        int buttonWidth = (dialogWidth - ui.Sc(28f) - ui.Sc(8f)) / 2;
        int buttonY = dialog.Bottom - buttonHeight - ui.Sc(12f);
        if (ui.Button(new Rectangle(dialog.X + ui.Sc(14f), buttonY, buttonWidth, buttonHeight), Localize("취소"), 13f))
        {
            isCopyDialogOpen = false;
            clickPending = false;
        }
        if (ui.Button(new Rectangle(dialog.X + ui.Sc(14f) + buttonWidth + ui.Sc(8f), buttonY, buttonWidth, buttonHeight), Localize("복사"), 13f))
        {
            // The notification depends on SubmitText2 reporting whether the copy worked.
            ShowNotification(SubmitText2(playerName2) ? Localize("이름을 복사했어요") : Localize("이 기기에서는 복사를 지원하지 않아요"), null);
            isCopyDialogOpen = false;
            clickPending = false;
        }
    }
    /// <summary>
    /// Draws the centred player card for selectedId with optional job, spouse and title lines and
    /// its action buttons, or the copy-name dialog instead while that is open.
    /// </summary>
    private void DrawPlayerCard(Viewport viewport)
    {
        if (isCopyDialogOpen)
        {
            DrawCopyNameDialog(viewport);
            return;
        }
        int padding = ui.Sc(20f);
        int nameHeight = ui.Sc(32f);
        int levelHeight = ui.Sc(24f);
        int buttonHeight = ui.Sc(42f);
        int buttonGap = ui.Sc(9f);
        // The extra stall button appears only for an avatar that is known and has IsPinned set.
        bool hasStall = avatarById.TryGetValue(selectedId, out AtlasEntryInfo entry) && entry.IsPinned;
        int titlesHeight = ((detailLines.Count > 0) ? ui.Sc(38f) : 0);
        int spouseHeight = ((detailSubtitle.Length > 0) ? ui.Sc(20f) : 0);
        string jobText = ((detailNote.Length > 0) ? LocalizeFormat("직업: {0}", detailNote) : "");
        int textWidth = Math.Min(ui.Sc(280f), viewport.Width - ui.Sc(16f)) - ui.Sc(24f);
        int jobHeight = ((jobText.Length > 0) ? Math.Max(ui.Sc(20f), (int)ui.MeasureWrappedHeight(jobText, textWidth, 12f) + ui.Sc(4f)) : 0);
        // There are five button rows, six with the stall button; e.g. without a stall the card
        // reserves 5 button heights and 4 gaps.
        int buttonRows = 5 + (hasStall ? 1 : 0);
        // The height is summed from every optional section first, so the card grows to fit exactly
        // what is drawn below.
        int cardHeight = padding + nameHeight + levelHeight + jobHeight + spouseHeight + titlesHeight + ui.Sc(16f) + buttonHeight * buttonRows + buttonGap * (buttonRows - 1) + padding;
        int cardWidth = Math.Min(ui.Sc(280f), viewport.Width - ui.Sc(16f));
        int cardX = (viewport.Width - cardWidth) / 2;
        // The card is centred vertically, but Math.Max keeps the clamp valid when the card is
        // taller than the screen, in which case it sits a scaled 8 from the top.
        int cardY = Math.Clamp((viewport.Height - cardHeight) / 2, ui.Sc(8f), Math.Max(ui.Sc(8f), viewport.Height - cardHeight - ui.Sc(8f)));
        Rectangle card = new(cardX, cardY, cardWidth, cardHeight);
        ui.DimScreen(viewport, 130);
        ui.DrawPanel(card);
        int cursorY = card.Y + padding;
        Rectangle nameRect = new(card.X, cursorY, cardWidth, nameHeight);
        ui.DrawTextCentered(playerName2, nameRect, 20f, UiRenderer.TitleColor);
        // A long press on the name opens the copy dialog: the press must have started on the name
        // and still be on it, and 500 ms after the first such frame the dialog opens.
        if (pointerDown && !ui.IsPointerCaptured() && UiRenderer.Contains(nameRect, clickPosition) && UiRenderer.Contains(nameRect, pointerPosition))
        {
            // A holdStartTick of 0 means no press is being timed.
            if (holdStartTick == 0L)
            {
                holdStartTick = Environment.TickCount64;
            }
            else if (Environment.TickCount64 - holdStartTick >= 500)
            {
                isCopyDialogOpen = true;
                holdStartTick = 0L;
                clickPending = false;
            }
        }
        else if (!pointerDown)
        {
            holdStartTick = 0L;
        }
        cursorY += nameHeight;
        // With a job title the line reads as the localized title plus a stage of at least 1,
        // otherwise it falls back to the player level.
        string levelText = ((jobTitle.Length > 0) ? LocalizeFormat("{0} {1}단계", Localize(jobTitle), Math.Max(1, jobStage)) : $"Lv.{playerLevel}");
        ui.DrawTextCentered(levelText, new Rectangle(card.X, cursorY, cardWidth, levelHeight), 14f, new Color(185, 198, 214));
        cursorY += levelHeight;
        if (jobHeight > 0)
        {
            ui.DrawWrappedTextCentered(jobText, new Rectangle(card.X + (cardWidth - textWidth) / 2, cursorY + ui.Sc(2f), textWidth, jobHeight), 12f, new Color(150, 220, 160));
            cursorY += jobHeight;
        }
        if (spouseHeight > 0)
        {
            ui.DrawTextCentered(LocalizeFormat("배우자: {0}", detailSubtitle), new Rectangle(card.X, cursorY, cardWidth, spouseHeight), 12f, new Color(255, 170, 190));
            cursorY += spouseHeight;
        }
        if (titlesHeight > 0)
        {
            ui.DrawWrappedTextCentered(Localize("칭호: ") + string.Join(" · ", detailLines), new Rectangle(card.X + ui.Sc(14f), cursorY + ui.Sc(2f), cardWidth - ui.Sc(28f), titlesHeight - ui.Sc(2f)), 12f, new Color(255, 214, 130));
            cursorY += titlesHeight;
        }
        cursorY += ui.Sc(16f);
        int buttonX = card.X + padding;
        int fullWidth = cardWidth - padding * 2;
        int halfWidth = (fullWidth - ui.Sc(8f)) / 2;
        int rightX = buttonX + halfWidth + ui.Sc(8f);
        // Actions that leave the card set detailOpen to false; memo, block, awards and report keep
        // the card open.
        if (ui.Button(new Rectangle(buttonX, cursorY, halfWidth, buttonHeight), Localize("친구 신청"), 15f)) { gameSession?.SendFriendRequest(selectedId); detailOpen = false; }
        if (ui.Button(new Rectangle(rightX, cursorY, halfWidth, buttonHeight), Localize("쪽지"), 15f)) { SelectSession(selectedId, playerName2, true); detailOpen = false; }
        cursorY += buttonHeight + buttonGap;
        if (ui.Button(new Rectangle(buttonX, cursorY, halfWidth, buttonHeight), Localize("교환 신청"), 15f)) { gameSession?.SendTradeRequest(selectedId); detailOpen = false; }
        if (ui.Button(new Rectangle(rightX, cursorY, halfWidth, buttonHeight), Localize("칭찬"), 15f)) { gameSession?.SendPraise(selectedId); detailOpen = false; }
        cursorY += buttonHeight + buttonGap;
        if (ui.Button(new Rectangle(buttonX, cursorY, halfWidth, buttonHeight), Localize("메모"), 15f)) { OpenMemo(selectedId, playerName2); }
        // Blocking is sent to the session and the local flag is toggled at once, so the label
        // switches in the same frame.
        if (ui.Button(new Rectangle(rightX, cursorY, halfWidth, buttonHeight), detailHidden ? Localize("차단해제") : Localize("차단"), 15f)) { gameSession?.SetBlocked(selectedId, !detailHidden); detailHidden = !detailHidden; SetAwardHidden(selectedId, detailHidden); }
        cursorY += buttonHeight + buttonGap;
        if (ui.Button(new Rectangle(buttonX, cursorY, fullWidth, buttonHeight), Localize("어워드 보기"), 15f)) { ResetSelection(selectedId); }
        cursorY += buttonHeight + buttonGap;
        if (hasStall) { if (ui.Button(new Rectangle(buttonX, cursorY, fullWidth, buttonHeight), Localize("좌판 보기"), 15f)) { gameSession?.ViewStall(selectedId); detailOpen = false; } cursorY += buttonHeight + buttonGap; }
        if (ui.Button(new Rectangle(buttonX, cursorY, halfWidth, buttonHeight), Localize("신고하기"), 15f)) { OpenReport(selectedId, playerName2); }
        if (ui.Button(new Rectangle(rightX, cursorY, halfWidth, buttonHeight), Localize("닫기"), 15f)) { detailOpen = false; }
    }
    /// <summary>
    /// Draws the draggable friends panel with a scrollable list of friends followed by a nearby
    /// section, or hands off to DrawFriendMenu when a friend is selected.
    /// </summary>
    private void DrawFriendsPanel(Viewport viewport)
    {
        // row carries the left x in Tick, the row width and the row height, and is passed by
        // reference to the row drawing methods.
        LoopState row = default(LoopState);
        row.Owner = this;
        int panelWidth = ui.Sc(340f);
        int panelHeight = ui.Sc(440f);
        // The offset is read before the header drag below, so a drag made this frame moves the
        // panel on the next frame.
        Vector2 offset = GetPanelOffset("friends", panelWidth, panelHeight, viewport);
        Vector2 position = new Vector2((viewport.Width - panelWidth) / 2f, (viewport.Height - panelHeight) / 2f) + offset;
        Rectangle panel = new((int)position.X, (int)position.Y, panelWidth, panelHeight);
        ui.DrawPanel(panel);
        Rectangle header = new(panel.X, panel.Y, panelWidth, ui.Sc(46f));
        TryDragPanel("friends", 41, header);
        ui.DrawTextCentered(LocalizeFormat("친구  {0}", renderer.Friends.Count), new Rectangle(panel.X, panel.Y + ui.Sc(12f), panelWidth, ui.Sc(28f)), 19f, UiRenderer.TitleColor);
        row.Tick = panel.X + ui.Sc(14f);
        row.Width = panelWidth - ui.Sc(28f);
        row.Height = ui.Sc(38f);
        int rowGap = ui.Sc(4f);
        int listTop = panel.Y + ui.Sc(52f);
        int footerTop = panel.Bottom - ui.Sc(50f);
        int nearbyCount = 0;
        // Nearby avatars are those with SourceIndex above 0; the same filter is used when drawing,
        // so the reserved height matches the rows drawn.
        foreach (AtlasEntryInfo entry in avatarById.Values)
        {
            if (entry.SourceIndex > 0)
            {
                nearbyCount++;
            }
        }
        int listBottom = footerTop - ui.Sc(10f);
        bool hasSelection = selectedFriend != null;
        int rowStep = row.Height + rowGap;
        int listHeight = listBottom - listTop;
        int emptyHeight = ui.Sc(42f);
        // With no friends a single placeholder height is reserved; otherwise rows minus the
        // trailing gap, e.g. 3 friends with row 38 and gap 4 give 3 * 42 - 4 = 122.
        int friendsHeight = ((renderer.Friends.Count <= 0) ? emptyHeight : (renderer.Friends.Count * rowStep - rowGap));
        // The nearby section adds a 10 gap and a 24 header before its rows, e.g. 2 people give 10
        // + 24 + 84 - 4 = 114, for a 236 total with the friends above.
        int nearbyHeight = ((nearbyCount > 0) ? (ui.Sc(10f) + ui.Sc(24f) + nearbyCount * rowStep - rowGap) : 0);
        int contentHeight = friendsHeight + nearbyHeight;
        if (!hasSelection)
        {
            // The list is skipped when the panel leaves no more than a scaled 42 for it.
            if (listHeight > ui.Sc(42f))
            {
                RectState list;
                list.Bounds = new Rectangle(row.Tick, listTop, row.Width, listHeight);
                ui.RoundRect(list.Bounds, UiRenderer.Steel(34), ui.Sc(6f));
                ui.RoundRect(new Rectangle(list.Bounds.X + ui.Sc(1f), list.Bounds.Y + ui.Sc(1f), list.Bounds.Width - ui.Sc(2f), list.Bounds.Height - ui.Sc(2f)), UiRenderer.Premul(5, 9, 18, 64), ui.Sc(5f));
                // The scroll area updates listScrollOffset before any row is placed, so rows
                // follow this frame's scrolling.
                ui.ScrollArea(41000, list.Bounds, contentHeight, ref listScrollOffset);
                Rectangle scissorBackup = ui.BeginClip(list.Bounds);
                int rowY = list.Bounds.Y - (int)listScrollOffset;
                if (renderer.Friends.Count != 0)
                {
                    foreach (FriendEntry item in renderer.Friends)
                    {
                        Rectangle other = new(row.Tick, rowY, row.Width, row.Height);
                        if (IsVerticallyOverlapping(list.Bounds, other))
                        {
                            DrawPlayerRow(item, rowY, ref row, ref list);
                        }
                        rowY += rowStep;
                    }
                    // The trailing gap is removed so the nearby header starts where friendsHeight
                    // ended.
                    rowY -= rowGap;
                }
                else if (nearbyCount == 0)
                {
                    ui.DrawTextCentered(Localize("친구가 없습니다"), list.Bounds, 13f, new Color(145, 158, 174));
                }
                else
                {
                    // With nearby people but no friends, the placeholder takes one row slot at the
                    // top of the scrolling content instead of filling the whole list.
                    Rectangle other2 = new(row.Tick, rowY, row.Width, emptyHeight);
                    if (IsVerticallyOverlapping(list.Bounds, other2))
                    {
                        ui.DrawTextCentered(Localize("친구가 없습니다"), other2, 13f, new Color(145, 158, 174));
                    }
                    rowY += emptyHeight;
                }
                if (nearbyCount > 0)
                {
                    rowY += ui.Sc(10f);
                    Rectangle other3 = new(row.Tick, rowY, row.Width, ui.Sc(20f));
                    if (IsVerticallyOverlapping(list.Bounds, other3))
                    {
                        ui.DrawText(Localize("근처 사람"), new Vector2(row.Tick, rowY), 13f, new Color(185, 198, 214));
                    }
                    rowY += ui.Sc(24f);
                    foreach (AtlasEntryInfo nearby in avatarById.Values)
                    {
                        if (nearby.SourceIndex > 0)
                        {
                            Rectangle other4 = new(row.Tick, rowY, row.Width, row.Height);
                            if (IsVerticallyOverlapping(list.Bounds, other4))
                            {
                                DrawTradeRow(nearby, rowY, ref row, ref list);
                            }
                            rowY += rowStep;
                        }
                    }
                }
                ui.EndClip(scissorBackup);
                // The scrollbar appears only when the content is more than half a pixel taller
                // than the list.
                float maxScroll = MathF.Max(0f, (float)contentHeight - (float)list.Bounds.Height);
                if (maxScroll > 0.5f)
                {
                    int trackWidth = ui.Sc(3f);
                    Rectangle track = new(list.Bounds.Right - ui.Sc(6f), list.Bounds.Y + ui.Sc(8f), trackWidth, list.Bounds.Height - ui.Sc(16f));
                    ui.RoundRect(track, UiRenderer.Premul(255, 255, 255, 26), trackWidth);
                    // The thumb shows the visible fraction of the content, at least a scaled 22
                    // high, and its top moves along the free track in proportion to
                    // listScrollOffset / maxScroll, e.g. halfway scrolled puts it halfway down.
                    int thumbHeight = Math.Max(ui.Sc(22f), (int)((float)track.Height * ((float)list.Bounds.Height / MathF.Max(contentHeight, list.Bounds.Height))));
                    int top = track.Y + (int)((float)(track.Height - thumbHeight) * (listScrollOffset / maxScroll));
                    ui.RoundRect(new Rectangle(track.X, top, track.Width, thumbHeight), UiRenderer.Cyan(118), trackWidth);
                }
            }
            int buttonHeight = ui.Sc(40f);
            int buttonWidth = (row.Width - ui.Sc(10f)) / 2;
            int buttonY = panel.Bottom - ui.Sc(50f);
            // Closing the panel switches currentMode to InputState.UpperA; the mail button shows
            // the count of waiting items when there are any.
            if (ui.Button(new Rectangle(row.Tick, buttonY, buttonWidth, buttonHeight), Localize("닫기"), 15f)) { currentMode = InputState.UpperA; }
            if (ui.Button(new Rectangle(row.Tick + buttonWidth + ui.Sc(10f), buttonY, buttonWidth, buttonHeight), mailCount > 0 ? LocalizeFormat("쪽지함 ({0})", mailCount) : Localize("쪽지함"), 15f)) { ResetToDefaultView(); }
        }
        else
        {
            DrawFriendMenu(viewport);
        }
    }
}

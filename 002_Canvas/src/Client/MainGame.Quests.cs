/*
 * Draws and drives several overlays of the main game: a nickname-decoration shop with two duration
 * and price options per item, a newbie task list read from JSON with its hint chip, panel and
 * photo preview, a top-left notice banner, and a five-step tutorial. All of it runs each frame
 * against shared fields such as pointerPosition, clickPending, screen and elapsedSeconds, and
 * click handlers clear clickPending or call ResetInteractionState so one click is not acted on
 * twice. ReadTaskList fills DebugEntries and may set isAutoOpenReady, which AdvanceTutorial and
 * AutoOpenTaskPanel later consume. DrawNoticeBanner writes noticeBottom, and TryGetTaskHint reads
 * whatever value the latest banner draw left there to place the hint below it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using b;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client;

public partial class MainGame : Game
{
    private void DrawNicknameShop(Viewport viewport)
    {
        // Gives up on a purchase request after 15000 ms of TickCount64: it clears the pending
        // marker and shows a failure status, which also re-enables the price buttons, since canBuy
        // needs pendingRequestTicks to be 0.
        if (pendingRequestTicks != 0 && Environment.TickCount64 - pendingRequestTicks > 15000)
        {
            pendingRequestTicks = 0L;
            statusMessage3 = dop("처리 결과를 확인하지 못했어요. 창을 다시 열어 꾸밈과 다이아를 확인해 주세요");
            isStatusSuccess = false;
        }
        int panelWidth = Math.Min(ui.A(400f), viewport.Width - ui.A(16f));
        int panelHeight = Math.Min(ui.A(560f), viewport.Height - ui.A(24f));
        // The panel is centred, then shifted by the drag offset stored under "nameshop";
        // TryDragPanel below uses the top 34-unit strip of the panel as the drag handle.
        Vector2 offset = GetPanelPosition("nameshop", panelWidth, panelHeight, viewport, 12);
        Rectangle panel = new Rectangle((viewport.Width - panelWidth) / 2 + (int)offset.X, (viewport.Height - panelHeight) / 2 + (int)offset.Y, panelWidth, panelHeight);
        shopBounds = panel;
        // While another dialog or popup is open the shop still draws, but price-button hover and
        // the two bottom-button actions are suppressed through isBlocked.
        bool isBlocked = activeDialog2 != null || isPopupOpen;
        if (isBlocked)
        {
            ui.a(panel);
        }
        ui.f(panel);
        TryDragPanel("nameshop", 96, new Rectangle(panel.X, panel.Y, panelWidth, ui.A(34f)));
        int left = panel.X + ui.A(12f);
        int contentWidth = panelWidth - ui.A(24f);
        ui.A(dop("닉네임 꾸밈"), new Rectangle(panel.X, panel.Y + ui.A(8f), panelWidth, ui.A(24f)), 16f, UiRenderer.TextLight);
        int y = panel.Y + ui.A(38f);
        // An equipped decoration counts only while its expiry tick is still in the future, so an
        // expired one reads as none and no row is highlighted.
        bool hasEquipped = equippedDecor.Length > 0 && equipExpiresAt > Environment.TickCount64;
        string currentText;
        Color currentColor = new Color(170, 182, 198);
        if (isAdminLocked)
        {
            currentText = dop("운영자가 지정한 꾸밈을 쓰고 있어요 (구매할 수 없어요)");
            currentColor = new Color(255, 214, 90);
        }
        else if (hasEquipped)
        {
            // Starts from the raw id and swaps in the catalog name if a matching id is found, so
            // an id missing from the catalog still shows something.
            string equippedName = equippedDecor;
            foreach (CosmeticItem item in del)
            {
                if (item.GetId() == equippedDecor)
                {
                    equippedName = item.GetName();
                    break;
                }
            }
            currentText = A("지금 꾸밈: {0} · {1}", equippedName, FormatTimeRemaining());
            currentColor = new Color(255, 214, 90);
        }
        else
        {
            currentText = dop("지금 꾸밈: 없음");
        }
        ui.A(currentText, new Vector2(left, y), 12f, currentColor);
        y += ui.A(19f);
        ui.A(A("보유 {0:#,##0} 다이아", diamondBalance), new Vector2(left, y), 12f, new Color(150, 220, 255));
        y += ui.A(22f);
        int buttonHeight = ui.A(36f);
        // The status strip takes height only when there is a message, a request in flight or a
        // pending action; otherwise the list gets that space.
        int statusHeight = statusMessage3.Length > 0 || pendingRequestTicks != 0L || hasPendingAction ? ui.A(34f) : 0;
        // The list fills whatever remains between the header text and the status strip plus the
        // bottom buttons.
        Rectangle listArea = new Rectangle(left, y, contentWidth, panel.Bottom - ui.A(10f) - buttonHeight - ui.A(8f) - statusHeight - y);
        int rowHeight = ui.A(64f);
        if (del.Count == 0)
        {
            // Picks among three empty states: bS() false, catalog not loaded yet, or loaded with
            // no items for sale.
            string emptyText = !bS() ? dop("연결 중…") : (!isCatalogLoaded ? dop("불러오는 중…") : dop("지금은 살 수 있는 꾸밈이 없어요"));
            ui.A(emptyText, new Rectangle(listArea.X, listArea.Y + ui.A(16f), listArea.Width, ui.A(20f)), 12f, new Color(180, 190, 204));
        }
        else
        {
            // Total scroll height is item count times row height, e.g. 5 items at 64 units give
            // 320; dev carries the scroll offset by reference across frames.
            float contentHeight = (float)(del.Count * rowHeight);
            ui.A(97, listArea, contentHeight, ref dev);
            Rectangle previousClip = ui.d(listArea);
            // nameFont is null only if both font systems are null, and then the nickname preview
            // line is skipped for every row.
            SpriteFontBase nameFont = (fallbackFontSystem ?? fontSystem)?.GetFont(Math.Max(14, ui.A(15f)));
            string nickname = ((playerName.Length > 0) ? playerName : dop("닉네임"));
            float outline = Math.Max(1f, ui.A(1f));
            int buttonGap = ui.A(6f);
            // Half the space left after 140 units, clamped to 58..84; e.g. a content width of 376
            // gives (376-140)/2 = 118, which is clamped to 84.
            int priceButtonWidth = Math.Clamp((contentWidth - ui.A(140f)) / 2, ui.A(58f), ui.A(84f));
            int priceButtonHeight = rowHeight - ui.A(4f) - ui.A(14f);
            // Hover also requires the pointer inside the list area, so a button scrolled partly
            // under the clip edge does not react there.
            bool pointerInList = UiRenderer.A(listArea, pointerPosition);
            // Rows start above the list by the scroll offset; rowY advances for every item, but
            // only rows overlapping the list area are drawn.
            int rowY = listArea.Y - (int)dev;
            foreach (CosmeticItem item in del)
            {
                Rectangle row = new Rectangle(listArea.X, rowY, listArea.Width, rowHeight - ui.A(4f));
                rowY += rowHeight;
                if (row.Bottom > listArea.Y && row.Y < listArea.Bottom)
                {
                    bool isEquipped = hasEquipped && item.GetId() == equippedDecor;
                    if (isEquipped)
                    {
                        ui.A(row, UiRenderer.C(150), ui.A(7f));
                    }
                    // An equipped row draws its full rectangle first, then a fill inset by 1 unit
                    // on each side, leaving a thin border.
                    Rectangle rowFill = (isEquipped ? new Rectangle(row.X + ui.A(1f), row.Y + ui.A(1f), row.Width - ui.A(2f), row.Height - ui.A(2f)) : row);
                    ui.A(rowFill, UiRenderer.A(24, 28, 36, (byte)(isEquipped ? 235 : 190)), ui.A(6f));
                    int textX = row.X + ui.A(10f);
                    Vector2 namePosition = new Vector2(textX, row.Y + ui.A(9f));
                    if (nameFont != null)
                    {
                        // Items with a style (item.a) preview the player's own nickname in that
                        // style; the call is bracketed by ui.I() and ui.B(true).
                        if (item.a != null)
                        {
                            Vector2 nameSize = nameFont.MeasureString(nickname);
                            ui.I();
                            DrawStyledText(nameFont, nickname, namePosition, nameSize, outline, item.a, true);
                            ui.B(true);
                        }
                        else
                        {
                            ui.A(nickname, namePosition, 15f, Color.White);
                        }
                    }
                    // Tier is 1-based into ColorModes; a tier of 0 or beyond the array yields no
                    // tier label, and the caption is then just the name.
                    string tierName = ((item.GetTier() >= 1 && item.GetTier() <= ColorModes.Length) ? dop(ColorModes[item.GetTier() - 1]) : "");
                    string caption = ((tierName.Length > 0) ? (item.GetName() + " · " + tierName) : item.GetName());
                    if (isEquipped)
                    {
                        caption = caption + " · " + dop("사용 중");
                    }
                    ui.A(caption, new Vector2(textX, row.Bottom - ui.A(21f)), 11f, isEquipped ? new Color(255, 214, 90) : new Color(170, 182, 198));
                    // Option 0 pairs firstDurationDays with GetPrice1 and option 1 pairs
                    // secondDurationDays with GetPrice2; a price of 0 or less hides that option
                    // and leaves its slot empty.
                    for (int option = 0; option < 2; option++)
                    {
                        int days = (option == 0) ? firstDurationDays : secondDurationDays;
                        int price = ((option == 0) ? item.GetPrice1() : item.GetPrice2());
                        if (price <= 0)
                        {
                            continue;
                        }
                        // Buttons are right-aligned: option 0 sits two widths and a gap left of
                        // the inset edge. With right 400, inset 8, width 84 and gap 6, option 0
                        // starts at 218 and option 1 at 308.
                        Rectangle priceButton = new Rectangle(row.Right - ui.A(8f) - priceButtonWidth * (2 - option) - buttonGap * (1 - option), row.Y + (row.Height - priceButtonHeight) / 2, priceButtonWidth, priceButtonHeight);
                        // Buying is disabled while admin-locked or while any request is pending;
                        // affordability is not checked here, it only turns the price red.
                        bool canBuy = !isAdminLocked && !hasPendingAction && pendingRequestTicks == 0;
                        bool isHovered = !isBlocked && pointerInList && UiRenderer.A(priceButton, pointerPosition);
                        ui.A(priceButton, !canBuy ? UiRenderer.Steel(60) : (isHovered ? UiRenderer.C(200) : UiRenderer.C(120)), ui.A(7f));
                        ui.A(A("{0}일", days), new Rectangle(priceButton.X, priceButton.Y + ui.A(3f), priceButton.Width, priceButton.Height / 2 - ui.A(2f)), 12f, Color.White);
                        bool cannotAfford = diamondBalance < price;
                        ui.A(A("{0:#,##0} 다이아", price), new Rectangle(priceButton.X, priceButton.Y + priceButton.Height / 2 - ui.A(1f), priceButton.Width, priceButton.Height / 2 - ui.A(2f)), 11f, cannotAfford ? new Color(255, 110, 100) : new Color(150, 220, 255));
                        if (isHovered && clickPending)
                        {
                            // Both the current pointer and the original click position must lie on
                            // this button with no drag in progress, and the interaction state is
                            // reset before the purchase.
                            if (!ui.IsDragging && UiRenderer.A(priceButton, clickPosition))
                            {
                                ResetInteractionState();
                                PurchaseItem(item, days, price);
                            }
                        }
                    }
                }
            }
            ui.E(previousClip);
            ui.A(listArea, contentHeight, dev, elapsedSeconds);
        }
        if (statusHeight > 0)
        {
            // Text priority is the pending notice, then the stored message, then a default hint;
            // the colour follows the same order, green only for a successful message.
            string statusText = ((pendingRequestTicks != 0) ? dop("처리하고 있어요…") : ((statusMessage3.Length <= 0) ? dop("닉네임 꾸밈은 조이톡 계정 등록 후 살 수 있어요 (설정 → 계정 등록)") : statusMessage3));
            Color statusColor = ((pendingRequestTicks != 0) ? new Color(180, 190, 204) : ((statusMessage3.Length > 0 && isStatusSuccess) ? new Color(140, 205, 130) : ((statusMessage3.Length > 0) ? new Color(255, 150, 140) : new Color(180, 190, 204))));
            ui.a(statusText, new Rectangle(left, listArea.Bottom + ui.A(4f), contentWidth, statusHeight - ui.A(4f)), 11f, statusColor);
        }
        // The right-hand button takes the remainder of the width, so an odd width loses no pixel
        // between the two.
        int halfWidth = (contentWidth - ui.A(8f)) / 2;
        int buttonY = panel.Bottom - buttonHeight - ui.A(10f);
        if (ui.b(new Rectangle(left, buttonY, halfWidth, buttonHeight), dop("닫기"), 15f) && !isBlocked)
        {
            ResetLoad();
        }
        if (ui.b(new Rectangle(left + halfWidth + ui.A(8f), buttonY, contentWidth - halfWidth - ui.A(8f), buttonHeight), dop("다이아 충전"), 15f) && !isBlocked)
        {
            OpenPurchaseDialog();
        }
        ui.c();
    }

    /// <summary>
    /// Windows-only import: returns the id of the thread that created the window and writes its
    /// process id to the out parameter.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);

    /// <summary>
    /// Input is ready only when bnv is set, forwarding is on, no street sync is running, chat is
    /// closed, nothing is busy and no login is needed.
    /// </summary>
    private bool IsInputReady()
    {
        if (bnv != null && forwardInput && !IsStreetSyncActive() && !isChatOpen && !isBusy)
        {
            return !NeedsLogin;
        }
        return false;
    }

    /// <summary>
    /// A choice is enabled unless it is GroupCPrimary; when requireSlot is true, CanUseSlot must
    /// also accept it.
    /// </summary>
    private bool IsTabEnabled(in ChoiceEntry item, bool requireSlot)
    {
        if (item.Choice != ScreenState.GroupCPrimary && (!requireSlot || CanUseSlot(in item)))
        {
            return true;
        }
        return false;
    }

    private void SwitchMenuTab()
    {
        int index = menuSelector?.A() ?? (-1);
        // The unsigned compare rejects both -1, used when there is no selector, and indices past
        // layoutItems in a single test.
        if ((uint)index >= (uint)layoutItems.Length || !IsInputReady() || IsUiBusy())
        {
            return;
        }
        switch (index)
        {
            default:
                // Swaps 7 and 8 and passes other indices through: 7 uses slot 8, 8 uses slot 7, 3
                // stays 3.
                index = ((index != 7) ? ((index != 8) ? index : 7) : 8);
                break;
            case 0:
                break;
        }
        UseHotbarSlot(index);
    }

    /// <summary>
    /// Rebuilds DebugEntries from scratch. Keys map as "code" to Title, later used as the preview
    /// photo name, "title" to Label, "desc" to Description, "cur" and "max" to Count and Capacity,
    /// and "done" to IsEnabled.
    /// </summary>
    private void ReadTaskList(JsonElement data)
    {
        DebugEntries.Clear();
        isTasksLoaded = true;
        // Only a JSON literal true in "all" or "skip" marks the list skipped; values such as 1 or
        // "true" do not.
        isSkipped = (data.TryGetProperty("all", out var allValue) && allValue.ValueKind == JsonValueKind.True) || (data.TryGetProperty("skip", out var skipValue) && skipValue.ValueKind == JsonValueKind.True);
        if (data.TryGetProperty("tasks", out var tasksValue) && tasksValue.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in tasksValue.EnumerateArray())
            {
                JsonTaskSource source = new JsonTaskSource { Element = item };
                List<NewbieTask> list = DebugEntries;
                NewbieTask task = new NewbieTask();
                task.Title = ReadJsonString("code", ref source);
                task.Label = ReadJsonString("title", ref source);
                task.Description = ReadJsonString("desc", ref source);
                task.Count = ReadJsonInt("cur", ref source);
                task.Capacity = ReadJsonInt("max", ref source);
                task.IsEnabled = item.TryGetProperty("done", out var doneValue) && doneValue.ValueKind == JsonValueKind.True;
                list.Add(task);
            }
        }
        if (isSkipped)
        {
            isTaskPanelHidden = false;
            return;
        }
        // Once the panel or tutorial has opened, isAutoOpening stays set, so later refreshes of
        // the list do not arm auto-open again.
        if (isAutoOpening)
        {
            return;
        }
        // Auto-open is armed only when there is at least one task and every task's Count is 0.
        bool noProgress = true;
        foreach (NewbieTask task in DebugEntries)
        {
            if (task.Count > 0)
            {
                noProgress = false;
                break;
            }
        }
        if (noProgress && DebugEntries.Count > 0)
        {
            isAutoOpenReady = true;
        }
    }

    private int CountCompletedTasks()
    {
        int count = 0;
        foreach (NewbieTask task in DebugEntries)
        {
            if (task.IsEnabled)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// The hint appears only on GroupAPrimary with no confirm or busy state, and only while tasks
    /// are loaded, not skipped, non-empty and the flag set by OpenTaskPanel is clear.
    /// </summary>
    private bool TryGetTaskHint(Viewport viewport, out Rectangle bounds, out string hint)
    {
        bounds = Rectangle.Empty;
        hint = "";
        if (!isTasksLoaded || isSkipped || isTaskPanelHidden || DebugEntries.Count == 0)
        {
            return false;
        }
        if (screen != ScreenState.GroupAPrimary || confirmOpen || isBusy)
        {
            return false;
        }
        bool isPortrait = viewport.Height > viewport.Width;
        int x = Math.Max(ui.A(12f), (int)GetRowHeight(isPortrait) + ui.A(4f)) - ui.A(6f);
        // Sits below the notice banner if one was drawn; otherwise it uses fallbackTopY when
        // positive, else a value derived from GetPanelWidth.
        int top = ((noticeBottom > 0) ? noticeBottom : ((fallbackTopY <= 0) ? Math.Max(ui.A(12f), (int)GetPanelWidth(isPortrait) + ui.A(4f)) : fallbackTopY));
        hint = A("새내기 과제 {0}/{1}", CountCompletedTasks(), DebugEntries.Count);
        // Width fits the measured hint text plus 22 units of padding.
        bounds = new Rectangle(x, top + ui.A(8f), (int)ui.A(hint, 12f) + ui.A(22f), ui.A(24f));
        return true;
    }

    private void DrawTaskHint(Viewport viewport)
    {
        if (TryGetTaskHint(viewport, out var bounds, out var hint) && ui.A(bounds, hint, 12f))
        {
            OpenTaskPanel();
        }
    }

    /// <summary>
    /// Sets the open flag, resets scroll and skip confirmation, and swaps the auto-open arm for
    /// isAutoOpening; bqt?.N() is called only if no list has arrived yet.
    /// </summary>
    private void OpenTaskPanel()
    {
        isTaskPanelHidden = true;
        taskScrollOffset = 0f;
        isConfirmingSkip = false;
        isAutoOpenReady = false;
        isAutoOpening = true;
        if (!isTasksLoaded)
        {
            bqt?.N();
        }
    }

    private void AutoOpenTaskPanel()
    {
        // Opens on its own only once armed and only when the task view is closed, the screen is
        // GroupAPrimary and no confirm, busy state or dialog is active.
        if (isAutoOpenReady && !isTaskPanelHidden && (screen == ScreenState.GroupAPrimary) && !confirmOpen && !isBusy && activeDialog2 == null)
        {
            OpenTaskPanel();
        }
    }

    private void DrawTaskPanel(Viewport viewport)
    {
        // Leaving GroupAPrimary clears the open flag, so the panel does not reappear on return.
        if (screen != ScreenState.GroupAPrimary)
        {
            isTaskPanelHidden = false;
            return;
        }
        int panelWidth = Math.Min(ui.A(340f), viewport.Width - ui.A(16f));
        int panelHeight = Math.Min(ui.A(430f), viewport.Height - ui.A(24f));
        Rectangle panel = new Rectangle((viewport.Width - panelWidth) / 2, (viewport.Height - panelHeight) / 2, panelWidth, panelHeight);
        ui.f(panel);
        ui.A(dop("새내기 과제"), new Rectangle(panel.X, panel.Y + ui.A(12f), panelWidth, ui.A(28f)), 19f, UiRenderer.TextLight);
        ui.A(dop("순서대로 안 해도 괜찮아요 — 과제를 누르면 그림으로 알려줄게요"), new Rectangle(panel.X, panel.Y + ui.A(40f), panelWidth, ui.A(18f)), 11f, new Color(170, 182, 198));
        int left = panel.X + ui.A(14f);
        int contentWidth = panelWidth - ui.A(28f);
        int buttonHeight = ui.A(40f);
        Rectangle listArea = new Rectangle(left, panel.Y + ui.A(62f), contentWidth, panelHeight - ui.A(62f) - buttonHeight - ui.A(22f));
        int rowHeight = ui.A(74f);
        if (DebugEntries.Count == 0)
        {
            ui.A(bS() ? dop("불러오는 중…") : dop("연결 중…"), new Rectangle(listArea.X, listArea.Y + ui.A(20f), listArea.Width, ui.A(20f)), 12f, new Color(180, 190, 204));
        }
        else
        {
            int nextIndex;
            // nextIndex is the first task not done in list order, e.g. done flags [true, true,
            // false, true] give 2; if all are done it equals Count and no row is highlighted.
            for (nextIndex = 0; nextIndex < DebugEntries.Count && DebugEntries[nextIndex].IsEnabled; nextIndex++)
            {
            }
            ui.A(87, listArea, DebugEntries.Count * rowHeight, ref taskScrollOffset);
            Rectangle previousClip = ui.d(listArea);
            int rowY = listArea.Y - (int)taskScrollOffset;
            for (int j = 0; j < DebugEntries.Count; j++)
            {
                NewbieTask task = DebugEntries[j];
                Rectangle row = new Rectangle(listArea.X, rowY, listArea.Width, rowHeight - ui.A(6f));
                // Rows outside the list area are skipped but still advance rowY so later rows keep
                // their positions.
                if (row.Bottom <= listArea.Y || row.Y >= listArea.Bottom)
                {
                    rowY += rowHeight;
                    continue;
                }
                ui.A(row, task.IsEnabled ? UiRenderer.A(28, 42, 56, 200) : ((j == nextIndex) ? UiRenderer.A(38, 52, 74, 225) : UiRenderer.A(20, 22, 28, 185)), ui.A(6f));
                int markerSize = ui.A(20f);
                Rectangle marker = new Rectangle(row.X + ui.A(9f), row.Y + ui.A(10f), markerSize, markerSize);
                if (task.IsEnabled)
                {
                    ui.A(marker, UiRenderer.C(230), markerSize / 2);
                    ui.A(marker, new Color(12, 22, 30), Math.Max(2f, (float)markerSize * 0.16f));
                }
                else
                {
                    ui.A(marker, UiRenderer.B(170), markerSize / 2);
                    ui.A((j + 1).ToString(), marker, 11f, (j == nextIndex) ? new Color(255, 214, 130) : new Color(140, 150, 165));
                }
                Rectangle visibleRow = Rectangle.Intersect(row, listArea);
                // Clicking the visible part of a row opens the photo named by task.Title, only if
                // no preview is already open, and consumes the click.
                if (previewPhotoName.Length == 0 && UiRenderer.A(visibleRow, pointerPosition) && clickPending && !ui.IsDragging)
                {
                    previewPhotoName = task.Title;
                    previewStartTime = elapsedSeconds;
                    clickPending = false;
                }
                int textX = marker.Right + ui.A(9f);
                int textWidth = row.Right - textX - ui.A(10f);
                ui.A(task.Label, new Vector2(textX, row.Y + ui.A(7f)), 13.5f, task.IsEnabled ? new Color(130, 190, 205) : ((j == nextIndex) ? new Color(255, 214, 130) : new Color(200, 208, 220)));
                DrawWrappedText(task.Description, textX, row.Y + ui.A(25f), textWidth, 10.5f, task.IsEnabled ? new Color(120, 132, 148) : new Color(178, 188, 202), 2);
                // A bar shows only when Capacity is above 1; the fraction is clamped to 0..1, so 3
                // of 4 on a 200-wide bar fills 150 and 5 of 4 fills all 200; fills of 2 pixels or
                // less are not drawn.
                if (task.Capacity > 1)
                {
                    Rectangle bar = new Rectangle(textX, row.Bottom - ui.A(13f), textWidth - ui.A(40f), ui.A(6f));
                    ui.A(bar, UiRenderer.B(200), bar.Height / 2);
                    int fillWidth = (int)((float)bar.Width * Math.Clamp((float)task.Count / (float)task.Capacity, 0f, 1f));
                    if (fillWidth > 2)
                    {
                        ui.A(new Rectangle(bar.X, bar.Y, fillWidth, bar.Height), task.IsEnabled ? UiRenderer.C(200) : new Color(120, 150, 180, 220), bar.Height / 2);
                    }
                    ui.A($"{task.Count}/{task.Capacity}", new Vector2(bar.Right + ui.A(6f), bar.Y - ui.A(4f)), 10f, new Color(190, 200, 214));
                }
                rowY += rowHeight;
            }
            ui.E(previousClip);
        }
        int buttonY = panel.Bottom - buttonHeight - ui.A(12f);
        int buttonWidth = (contentWidth - ui.A(10f)) / 2;
        if (ui.b(new Rectangle(left, buttonY, buttonWidth, buttonHeight), dop("닫기"), 15f))
        {
            isTaskPanelHidden = false;
            isConfirmingSkip = false;
        }
        Rectangle skipButton = new Rectangle(left + buttonWidth + ui.A(10f), buttonY, buttonWidth, buttonHeight);
        // A two-click confirm: the first click only arms it, the second calls bqt?.n(), closes the
        // panel and marks the list skipped locally.
        if (ui.b(skipButton, isConfirmingSkip ? dop("정말 그만 볼까요?") : dop("그만 보기"), 15f))
        {
            if (!isConfirmingSkip)
            {
                isConfirmingSkip = true;
            }
            else
            {
                bqt?.n();
                isConfirmingSkip = false;
                isTaskPanelHidden = false;
                isSkipped = true;
                ShowNotice(dop("새내기 과제를 더 이상 보지 않을게요"), null);
            }
        }
        // Drawn last so the preview covers the panel.
        DrawPhotoPreview(viewport);
    }

    private void DrawPhotoPreview(Viewport viewport)
    {
        if (previewPhotoName.Length == 0)
        {
            return;
        }
        photoCache?.A();
        // The photo is looked up as previewPhotoName plus ".jpg"; while it is unavailable the
        // request is kept for up to 4 seconds of elapsedSeconds and then dropped.
        Texture2D texture = photoCache?.A(previewPhotoName + ".jpg");
        if (texture == null)
        {
            if (elapsedSeconds - previewStartTime > 4f)
            {
                previewPhotoName = "";
            }
            return;
        }
        ui.A(viewport, 210);
        int margin = ui.A(14f);
        int captionHeight = ui.A(34f);
        float availableWidth = viewport.Width - margin * 2;
        float availableHeight = viewport.Height - margin * 2 - captionHeight;
        // Taking the smaller ratio keeps the aspect: a 1000x1000 image in an 800x400 area scales
        // by 0.4 to 400x400. Small images are also enlarged, since the scale has no cap of 1.
        float scale = Math.Min(availableWidth / (float)texture.Width, availableHeight / (float)texture.Height);
        int imageWidth = (int)((float)texture.Width * scale);
        int imageHeight = (int)((float)texture.Height * scale);
        Rectangle image = new Rectangle((viewport.Width - imageWidth) / 2, (viewport.Height - captionHeight - imageHeight) / 2, imageWidth, imageHeight);
        ui.A(new Rectangle(image.X - ui.A(3f), image.Y - ui.A(3f), image.Width + ui.A(6f), image.Height + ui.A(6f)), UiRenderer.A(0, 0, 0, 160), ui.A(8f));
        spriteBatch.Draw(texture, image, Color.White);
        ui.A(dop("아무 곳이나 누르면 닫혀요"), new Rectangle(0, image.Bottom + ui.A(8f), viewport.Width, ui.A(20f)), 12f, new Color(190, 200, 214));
        // Any click that is not a drag closes the preview and consumes the click.
        if (clickPending && !ui.IsDragging)
        {
            previewPhotoName = "";
            clickPending = false;
        }
        ui.fjy = true;
    }

    /// <summary>
    /// Wraps greedily one character at a time: each line grows while its substring still measures
    /// within maxWidth. Every line takes at least one character so an overly wide glyph still
    /// advances, and the last allowed line ends with an ellipsis if text remains. Line spacing is
    /// fixed at ui.A(13f) whatever the font size.
    /// </summary>
    private void DrawWrappedText(string text, int x, int y, int maxWidth, float fontSize, Color color, int maxLines)
    {
        int line = 0;
        int start = 0;
        int lineHeight = ui.A(13f);
        while (start < text.Length && line < maxLines)
        {
            int length = 0;
            while (start + length < text.Length && ui.A(text.Substring(start, length + 1), fontSize) <= (float)maxWidth)
            {
                length++;
            }
            if (length == 0)
            {
                length = 1;
            }
            bool truncate = line == maxLines - 1 && start + length < text.Length;
            string part = text.Substring(start, length);
            if (truncate)
            {
                while (part.Length > 1 && ui.A(part + "…", fontSize) > (float)maxWidth)
                {
                    // When the trimmed end is a low surrogate, both halves of the pair are removed
                    // together.
                    part = part.Substring(0, part.Length - (char.IsLowSurrogate(part[part.Length - 1]) ? 2 : 1));
                }
                part += "…";
            }
            ui.A(part, new Vector2(x, y + line * lineHeight), fontSize, color);
            start += length;
            line++;
        }
    }

    private void DrawNoticeBanner(Viewport viewport)
    {
        // Reset every call, so with no notice the task hint falls back to its other top positions.
        noticeBottom = 0;
        if (noticeText.Length != 0)
        {
            bool isPortrait = viewport.Height > viewport.Width;
            int x = Math.Max(ui.A(12f), (int)GetRowHeight(isPortrait) + ui.A(4f)) - ui.A(6f);
            int top = ((fallbackTopY <= 0) ? Math.Max(ui.A(12f), (int)GetPanelWidth(isPortrait) + ui.A(4f)) : fallbackTopY) + ui.A(8f);
            float fontSize = 13f;
            int maxWidth = viewport.Width - x - ui.A(96f);
            string text = noticeText;
            // Drops to 11.5 first, then trims characters but keeps at least 4; the ellipsis is
            // added only if something was actually cut.
            if (ui.A(text, fontSize) > (float)maxWidth)
            {
                fontSize = 11.5f;
            }
            while (text.Length > 4 && ui.A(text + "…", fontSize) > (float)maxWidth)
            {
                text = text.Substring(0, text.Length - (char.IsLowSurrogate(text[text.Length - 1]) ? 2 : 1));
            }
            if (text.Length != noticeText.Length)
            {
                text += "…";
            }
            int padding = ui.A(8f);
            int width = (int)ui.A(text, fontSize) + padding * 2;
            int height = ui.A(24f);
            ui.A(new Rectangle(x, top, width, height), new Color(0, 0, 0, 110), ui.A(8f));
            ui.A(text, new Rectangle(x, top, width, height), fontSize, Color.White);
            noticeBottom = top + height;
        }
    }

    /// <summary>
    /// Anchors step 1 and step 3 on the menu button, step 2 on the menu slots and step 4 on the
    /// task hint; step 0 and other values have no anchor.
    /// </summary>
    private bool TryGetTaskAnchor(Viewport viewport, out Rectangle bounds)
    {
        bounds = Rectangle.Empty;
        int step = tutorialStep;
        switch (step)
        {
            case 1:
            case 3:
                bounds = ComputeMenuButtonBounds(viewport);
                return true;
            case 2:
                return TryGetMenuAnchor(viewport, out bounds);
            case 4:
                return TryGetTaskHint(viewport, out bounds, out _);
            default:
                return false;
        }
    }

    private bool TryGetMenuAnchor(Viewport viewport, out Rectangle bounds)
    {
        bounds = ComputeMenuButtonBounds(viewport);
        // Only on GroupBPrimary with at least one slot does the anchor grow to the union of all
        // item slots; otherwise it stays the menu button, and the method always returns true.
        if (screen != ScreenState.GroupBPrimary)
        {
            return true;
        }
        List<(ChoiceEntry, Rectangle)> slots = BuildItemSlots(viewport, true);
        if (slots.Count == 0)
        {
            return true;
        }
        Rectangle union = slots[0].Item2;
        for (int i = 1; i < slots.Count; i++)
        {
            union = Rectangle.Union(union, slots[i].Item2);
        }
        bounds = union;
        return true;
    }

    private (string, string) GetTutorialHint()
    {
        switch (tutorialStep)
        {
            case 0:
                return (dop("바닥을 눌러서 걸어보세요"), dop("가고 싶은 곳을 누르면 그리로 걸어가요."));
            case 1:
                return (dop("오른쪽 위 ≡ 를 눌러보세요"), dop("아이템·직업·버스 창이 전부 여기 있어요."));
            case 2:
                return (dop("아이콘을 꾸욱 눌러보세요"), dop("자주 쓰는 것은 ≡ 아래에 남아 바로 열 수 있어요."));
            case 3:
                return (dop("≡ 를 한 번 더 누르면 닫혀요"), dop("창을 닫으면 다시 게임으로 돌아와요."));
            default:
                return (dop("왼쪽 위 [새내기 과제] 를 눌러보세요"), dop("무엇부터 하면 되는지 여기에 적혀 있어요."));
        }
    }

    private bool IsTutorialStepDone()
    {
        bool result;
        // Step 0 waits for isFirstStepDone, 1 for GroupBPrimary, 2 for a non-empty activeTags, 3
        // for a return to GroupAPrimary, and 4 for the task panel's open flag.
        switch (tutorialStep)
        {
            case 0:
                result = isFirstStepDone;
                break;
            case 1:
                result = screen == ScreenState.GroupBPrimary;
                break;
            case 2:
                result = activeTags.Count > 0;
                break;
            case 3:
                result = screen == ScreenState.GroupAPrimary;
                break;
            default:
                result = isTaskPanelHidden;
                break;
        }
        return result;
    }

    private void AdvanceTutorial(float deltaSeconds)
    {
        animationTime += deltaSeconds;
        // While detached, a running tutorial is cancelled and auto-open is re-armed, so the task
        // panel can open instead.
        if (isDetached)
        {
            if (tutorialStep >= 0)
            {
                tutorialStep = -1;
                isAutoOpenReady = true;
                isAutoOpening = false;
            }
            return;
        }
        if (tutorialStep < 0)
        {
            // Starting consumes the same isAutoOpenReady flag that AutoOpenTaskPanel checks, so
            // whichever runs first in a frame takes it.
            if (!isTutorialCompleted && isAutoOpenReady && !isTaskPanelHidden && !confirmOpen && !isBusy && activeDialog2 == null && screen == ScreenState.GroupAPrimary)
            {
                tutorialStep = 0;
                stepElapsed = 0f;
                isFirstStepDone = false;
                isAutoOpenReady = false;
                isAutoOpening = true;
            }
            return;
        }
        stepElapsed += deltaSeconds;
        // Advances at most one step per call; finishing step 4 makes the step 5, which completes
        // the tutorial.
        if (IsTutorialStepDone())
        {
            tutorialStep++;
            stepElapsed = 0f;
            if (tutorialStep >= 5)
            {
                CompleteTutorial();
            }
        }
    }

    private void CompleteTutorial()
    {
        tutorialStep = -1;
        // Completion is idempotent: the flag is set and settings marked dirty with 0.35f only the
        // first time.
        if (!isTutorialCompleted)
        {
            isTutorialCompleted = true;
            MarkSettingsDirty(0.35f);
        }
    }

    private bool TryGetTutorialBubble(Viewport viewport, out Rectangle bubble, out Rectangle skipButton)
    {
        bubble = (skipButton = Rectangle.Empty);
        if (tutorialStep < 0)
        {
            return false;
        }
        int width = ui.A(96f);
        int height = ui.A(30f);
        bool isPortrait = viewport.Height > viewport.Width;
        int right = viewport.Width - (int)ClampMinColumnWidth(isPortrait, 24f) - ui.A(4f);
        // The bubble hugs the bottom-right, above the chat area or the bottom margin, whichever is
        // higher; a skip button appears to its left after 10 seconds on one step.
        int bottom = Math.Min((int)GetChatBounds(viewport).Item2 - ui.A(10f), viewport.Height - (int)ClampMinHeight(isPortrait, 24f) - ui.A(4f));
        bubble = new Rectangle(right - width, bottom - height, width, height);
        if (stepElapsed >= 10f)
        {
            skipButton = new Rectangle(bubble.X - width - ui.A(8f), bubble.Y, width, height);
        }
        return true;
    }
}

/*
 * Draws the in-game message screens: an inbox with one card per peer, a per-peer thread view with
 * a one-line reply field, a new-message form, a delete confirmation dialog, a toast banner for
 * incoming mail, and the state changes of a report flow. Every Draw method runs once per frame and
 * reads shared pointer state (pointerPosition, clickPosition, pointerDown, clickPending). A widget
 * that handles a tap sets clickPending to false so no later widget acts on the same tap. A long
 * press on an inbox card sets deleteId, which shows DrawDeleteDialog until it is cancelled or
 * confirmed. Reading or deleting a thread also lowers mailCount by the unread messages it removes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using App.Region;

namespace Canvas;

public partial class MainGame
{
    /// <summary>
    /// Lays out a title, a scrolling list of conversation cards and two buttons along the bottom.
    /// The list sits between a fixed top margin and the button row. Each card has the height cardH
    /// and is followed by cardGap.
    /// </summary>
    private void DrawInbox(Rectangle bounds)
    {
        int width = bounds.Width;
        ui.DrawTextCentered(Localize("쪽지"), new Rectangle(bounds.X, bounds.Y + ui.A(12), width, ui.A(28)),
                   19f, UiRenderer.TextLight);

        // GetOnePerPeer gives one ChatMessage per peer, and each card shows that message's
        // PeerName, Created time and Body. The unread count for the badge is looked up separately
        // for each card.
        var threads = conversations.GetOnePerPeer();
        int contentX = bounds.X + ui.A(14);
        int contentW = width - ui.A(28);
        int listTop = bounds.Y + ui.A(52);
        int listBottom = bounds.Bottom - ui.A(62);
        var listRect = new Rectangle(contentX, listTop, contentW, listBottom - listTop);

        // The empty-list text is only drawn over the list. Layout carries on so the close and
        // new-message buttons still appear.
        if (threads.Count == 0)
        {
            ui.DrawTextCentered(Localize("대화가 없습니다"), new Rectangle(bounds.X, bounds.Y + ui.A(132), width, ui.A(24)),
                       14f, new Color(150, 160, 172));
        }

        int cardH = ui.A(54);
        int cardGap = ui.A(5);
        // The last card has no gap after it, so three cards give 3 * cardH + 2 * cardGap. An empty
        // list gives 0.
        float maxScroll = threads.Count > 0
            ? threads.Count * (cardH + cardGap) - cardGap
            : 0f;
        // ScrollArea receives scrollOffset3 by ref and may change it. Each card's Y position
        // subtracts that offset below.
        ui.ScrollArea(52100, listRect, maxScroll, ref scrollOffset3);
        // Clipping cuts off cards that are partly scrolled out of listRect. The previous clip is
        // restored by EndClip after the loop.
        Rectangle previousClip = ui.BeginClip(listRect);

        for (int index = 0; index < threads.Count; index++)
        {
            ChatMessage conversation = threads[index];
            int unread = conversations.CountUnreadFrom(conversation.PeerNumber);
            int cardY = listRect.Y + index * (cardH + cardGap) - (int)scrollOffset3;
            var card = new Rectangle(contentX, cardY, contentW, cardH);
            // Cards lying wholly above or below the list are skipped, which also skips their input
            // handling for this frame.
            if (card.Bottom < listRect.Y || card.Y > listRect.Bottom) continue;
            // Hover also needs the pointer inside listRect, so the clipped-off part of a card does
            // not react. Hover is off while the list is being dragged.
            bool hover = UiRenderer.Contains(listRect, pointerPosition) && UiRenderer.Contains(card, pointerPosition) && !ui.IsDragging;
            if (hover) ui.HandCursorActive = true;

            // Border and fill colours have three states: hover, unread, and a dimmer idle look.
            // Unread cards stay brighter even when hovered.
            ui.RoundRect(card, hover ? UiRenderer.Cyan(unread > 0 ? 132 : 108)
                : unread > 0 ? UiRenderer.Premul(24, 52, 74, 92) : UiRenderer.Steel(44), ui.A(6f));
            var inner = new Rectangle(card.X + ui.A(1), card.Y + ui.A(1),
                card.Width - ui.A(2), card.Height - ui.A(2));
            ui.RoundGradient(inner, hover ? UiRenderer.Premul(12, 48, 78, unread > 0 ? 184 : 158)
                : unread > 0 ? UiRenderer.Premul(12, 22, 38, 168) : UiRenderer.Premul(8, 12, 22, 132),
                hover ? UiRenderer.Premul(5, 22, 42, unread > 0 ? 178 : 148)
                : unread > 0 ? UiRenderer.Premul(7, 14, 28, 158) : UiRenderer.Premul(5, 8, 16, 124),
                ui.A(5f), (byte)(hover ? 10 : 3));

            ui.DrawText(conversation.PeerName, new Vector2(card.X + ui.A(12), card.Y + ui.A(8)), 15f,
                hover || unread > 0 ? Color.White : new Color(198, 208, 220));
            int badgeSize = ui.A(20);
            int badgeGap = ui.A(10);
            // With an unread badge on the right, the time text moves left by the badge size and
            // gap so it does not overlap the badge.
            int timeRight = unread > 0 ? card.Right - badgeSize - badgeGap - ui.A(10) : card.Right - ui.A(12);
            ui.DrawText(conversation.Created, new Vector2(timeRight - ui.A(86), card.Y + ui.A(10)), 11f,
                new Color(140, 150, 164));
            // Own messages get a localized prefix. Truncate turns line breaks into spaces and cuts
            // the body to 28 characters.
            string preview = (conversation.IsMine ? Localize("나: ") : "") + Truncate(conversation.Body, 28);
            ui.DrawText(preview, new Vector2(card.X + ui.A(12), card.Y + ui.A(30)), 13f,
                new Color(180, 190, 204));

            if (unread > 0)
            {
                var badge = new Rectangle(card.Right - badgeSize - ui.A(10),
                    card.Y + (card.Height - badgeSize) / 2, badgeSize, badgeSize);
                ui.RoundRect(badge, new Color(229, 92, 92), ui.A(10f));
                // Counts above nine show as "9+" so the text fits in the small round badge.
                ui.DrawTextCentered(unread > 9 ? "9+" : unread.ToString(), badge, 11f, Color.White);
            }

            // While this card is held down but the long press has not fired yet, a bar along its
            // bottom edge fills over 0.5 s. For example, 0.25 s after pressTime it spans half the
            // card width.
            if (pendingPeerId == conversation.PeerNumber && !isPeerPending && pointerDown && hover)
            {
                float progress = Math.Clamp((elapsedTime - pressTime) / 0.5f, 0f, 1f);
                ui.RoundRect(new Rectangle(card.X + ui.A(1), card.Bottom - ui.A(4),
                    (int)((card.Width - ui.A(2)) * progress), ui.A(3)), UiRenderer.Cyan(210), ui.A(2f));
            }

            // Cards take no input while a delete dialog is open, that is, while deleteId is not 0.
            if (deleteId == 0)
            {
                bool pressedInside = UiRenderer.Contains(card, clickPosition) && UiRenderer.Contains(listRect, clickPosition);
                // A tap released over the card uses up clickPending. If the same press had already
                // become a long press, only the pending state is cleared and the thread is not
                // opened.
                if (clickPending && hover)
                {
                    clickPending = false;
                    bool longPress = pendingPeerId == conversation.PeerNumber && isPeerPending;
                    pendingPeerId = 0;
                    isPeerPending = false;
                    if (!longPress) SelectPeer(conversation.PeerNumber, conversation.PeerName, false);
                }
                else if (pointerDown && pressedInside && hover)
                {
                    // The first held frame on a new card records the card and pressTime. Once the
                    // same card has been held for 0.5 s, isPeerPending is set and deleteId and
                    // partnerName are filled in, which opens the delete dialog.
                    if (pendingPeerId != conversation.PeerNumber)
                    {
                        pendingPeerId = conversation.PeerNumber;
                        pressTime = elapsedTime;
                        isPeerPending = false;
                    }
                    else if (!isPeerPending && elapsedTime - pressTime >= 0.5f)
                    {
                        isPeerPending = true;
                        deleteId = conversation.PeerNumber;
                        partnerName = conversation.PeerName;
                    }
                }
                else if (pendingPeerId == conversation.PeerNumber && (!pointerDown || !hover))
                {
                    // Releasing without a tap, or sliding off the card, drops the pending press so
                    // a later press starts timing again from zero.
                    pendingPeerId = 0;
                    isPeerPending = false;
                }
            }
        }

        ui.EndClip(previousClip);

        int buttonH = ui.A(42);
        int buttonGap = ui.A(10);
        // Two equal buttons share the content width, with buttonGap between them.
        int buttonW = (contentW - buttonGap) / 2;
        int buttonY = bounds.Bottom - buttonH - ui.A(12);
        var closeButton = new Rectangle(contentX, buttonY, buttonW, buttonH);
        // Closing switches currentMode to InputState.UpperA, and DrawInbox is then not called
        // again.
        if (ui.TextButton(closeButton, Localize("닫기"), 15f)) currentMode = InputState.UpperA;
        if (ui.TextButton(new Rectangle(contentX + buttonW + ui.A(10), buttonY, buttonW, buttonH),
            Localize("새 쪽지"), 15f)) SelectByNameDraft();
    }

    /// <summary>
    /// Shown only while deleteId is not 0. The dialog dims the screen and centres itself in the
    /// viewport. Both buttons reset deleteId and clickPending, so the tap that closes the dialog
    /// does not reach the inbox behind it.
    /// </summary>
    private void DrawDeleteDialog(Viewport viewport)
    {
        if (deleteId == 0) return;

        ui.DimScreen(viewport, 120);
        int dw = ui.A(320), dh = ui.A(188);
        var dlg = new Rectangle((viewport.Width - dw) / 2, (viewport.Height - dh) / 2, dw, dh);
        ui.DrawDefaultPanel(dlg);
        ui.DrawTextCentered(Localize("대화 삭제"), new Rectangle(dlg.X, dlg.Y + ui.A(16), dlg.Width, ui.A(28)),
                   18f, UiRenderer.TextLight);
        ui.DrawTextCentered(LocalizeFormat("'{0}' 님과의", partnerName),
                   new Rectangle(dlg.X, dlg.Y + ui.A(58), dlg.Width, ui.A(24)),
                   15f, Color.White);
        ui.DrawTextCentered(Localize("대화를 삭제할까요?"),
                   new Rectangle(dlg.X, dlg.Y + ui.A(82), dlg.Width, ui.A(24)),
                   15f, Color.White);

        int contentX = dlg.X + ui.A(16), contentW = dlg.Width - ui.A(32);
        int btnH = ui.A(46), gap = ui.A(10), btnW = (contentW - gap) / 2;
        int y = dlg.Bottom - btnH - ui.A(14);
        if (ui.TextButton(new Rectangle(contentX, y, btnW, btnH), Localize("취소"), 15f)) { deleteId = 0; clickPending = false; }
        if (ui.TextButton(new Rectangle(contentX + btnW + ui.A(10), y, btnW, btnH), Localize("삭제"), 15f))
        {
            DeleteConversation(deleteId);
            deleteId = 0;
            clickPending = false;
        }
    }

    /// <summary>
    /// The unread count is read before RemovePeer, because after removal the messages it counts are
    /// gone. mailCount is clamped at 0, so removing 3 unread messages while mailCount is 2 leaves
    /// 0. gameSession is only told when it is present, but the local store is always updated.
    /// </summary>
    private void DeleteConversation(long conversationId)
    {
        if (conversationId == 0) return;
        int removedUnread = conversations.CountUnreadFrom(conversationId);
        if (removedUnread > 0) mailCount = Math.Max(0, mailCount - removedUnread);
        gameSession?.DeleteConversation(conversationId);
        conversations.RemovePeer(conversationId);
    }

    /// <summary>
    /// Draws the backing shared by buttons and text fields. The pressed flag is also used as
    /// "focused" for input boxes, and each look has its own border, gradient and last RoundGradient
    /// argument.
    /// </summary>
    private void DrawButton(Rectangle bounds, bool pressed, bool hover)
    {
        ui.RoundRect(bounds, pressed ? UiRenderer.Cyan(132) : hover ? UiRenderer.Cyan(92) : UiRenderer.Steel(66), ui.A(6f));
        ui.RoundGradient(new Rectangle(bounds.X + ui.A(1), bounds.Y + ui.A(1), bounds.Width - ui.A(2), bounds.Height - ui.A(2)),
                   pressed ? UiRenderer.Premul(12, 40, 60, 178) : hover ? UiRenderer.Premul(14, 34, 52, 164) : UiRenderer.Premul(10, 18, 30, 144),
                   pressed ? UiRenderer.Premul(5, 20, 34, 168) : hover ? UiRenderer.Premul(7, 19, 32, 154) : UiRenderer.Premul(5, 10, 20, 134),
                   ui.A(5f), (byte)(pressed ? 8 : hover ? 8 : 3));
    }

    /// <summary>
    /// Draws a chat bubble background. When sender is true (used for the user's own messages) it
    /// draws a cyan border and gradient. Otherwise it draws a flat dark rounded rectangle.
    /// </summary>
    private void DrawToggle(Rectangle bounds, bool sender)
    {
        if (!sender)
        {
            ui.RoundRect(bounds, UiRenderer.Ink(205), ui.A(9f));
            return;
        }
        ui.RoundRect(bounds, UiRenderer.Cyan(72), ui.A(9f));
        ui.RoundGradient(new Rectangle(bounds.X + ui.A(1), bounds.Y + ui.A(1), bounds.Width - ui.A(2), bounds.Height - ui.A(2)),
            UiRenderer.Premul(12, 46, 70, 184), UiRenderer.Premul(5, 22, 38, 176), ui.A(8f), 4);
    }

    /// <summary>
    /// Each frame, every unread incoming message in the open thread is marked read, which lowers
    /// mailCount without going below 0 and notifies gameSession. After that the method measures the
    /// bubbles, keeps the view stuck to the bottom when it was already there, and counts messages
    /// that arrive while the user is scrolled up.
    /// </summary>
    private void DrawThread(Rectangle bounds)
    {
        int width = bounds.Width;
        foreach (ChatMessage unreadMessage in conversations.Messages)
        {
            if (unreadMessage.PeerNumber == currentThreadId && !unreadMessage.IsRead && !unreadMessage.IsMine)
            {
                unreadMessage.IsRead = true;
                if (mailCount > 0) mailCount--;
                gameSession?.MarkMessageRead(unreadMessage.Id);
            }
        }
        int backW = ui.A(62);
        // The back button closes the view when it came from an automatic target and otherwise goes
        // back to the default view. The early return stops drawing the thread in the same frame
        // that the view changes.
        if (ui.TextButton(new Rectangle(bounds.X + ui.A(10), bounds.Y + ui.A(10), backW, ui.A(30)),
                   isAutoTarget ? Localize("닫기") : Localize("뒤로"), 13f))
        {
            if (isAutoTarget) ClearTarget();
            else ResetToDefaultView();
            return;
        }
        ui.DrawTextCentered(selectedPeerName, new Rectangle(bounds.X + ui.A(64), bounds.Y + ui.A(12), width - ui.A(128), ui.A(26)),
                   18f, UiRenderer.TextLight);

        int contentX = bounds.X + ui.A(14), contentW = width - ui.A(28);
        int listTop = bounds.Y + ui.A(48), buttonH = ui.A(44);
        int buttonY = bounds.Bottom - buttonH - ui.A(12);
        int composeTop = buttonY - ui.A(8);
        var listRect = new Rectangle(contentX, listTop, contentW, composeTop - listTop);
        var messages = conversations.GetByPeer(currentThreadId);
        // A bubble is at most 74% of the content width, so 400 units of content allow bubbles up
        // to 296.
        int bubbleMaxW = (int)(contentW * 0.74f);
        int bubblePad = ui.A(8), bubbleGap = ui.A(6);

        var measured = new List<(ChatMessage Message, int TextMaxW, int TextH, int H)>(messages.Count);
        int totalH = 0;
        foreach (ChatMessage message in messages)
        {
            // Text width is the measured single-line width plus a little slack, capped at the
            // bubble maximum minus the side padding and raised to a minimum. Wrapped height is
            // then measured at that width.
            int textMaxW = Math.Min(bubbleMaxW - ui.A(20), (int)ui.MeasureTextWidth(message.Body, 13f) + ui.A(2));
            if (textMaxW < ui.A(20)) textMaxW = ui.A(20);
            int textH = (int)ui.MeasureWrappedHeight(message.Body, textMaxW, 13f);
            int messageH = textH + bubblePad * 2;
            measured.Add((message, textMaxW, textH, messageH));
            totalH += messageH + bubbleGap;
        }
        // Takes off the gap after the last bubble, as in the inbox total.
        if (totalH > 0) totalH -= bubbleGap;

        // When the open thread changes, closestDistance is set to float.MaxValue. That is always
        // at least elapsedTime2, so the new thread counts as at the bottom and opens scrolled to
        // its end.
        if (lastPeerId != currentThreadId)
        {
            lastPeerId = currentThreadId;
            closestDistance = float.MaxValue;
        }
        float maxScroll = MathF.Max(0f, totalH - listRect.Height);
        // elapsedTime2 holds the previous frame's maxScroll. A view within a small margin of it
        // counts as at the bottom and stays pinned to the new end. Otherwise the messages added
        // since the previous frame are added to attemptCount, so going from 10 to 12 messages
        // while scrolled up adds 2.
        bool wasAtBottom = closestDistance >= elapsedTime2 - ui.A(4);
        int newMessages = Math.Max(0, messages.Count - lastCount);
        if (wasAtBottom) { closestDistance = maxScroll; attemptCount = 0; }
        else attemptCount += newMessages;
        lastCount = messages.Count;
        elapsedTime2 = maxScroll;

        // Here the scroll area receives the full content height, and closestDistance is the offset
        // it updates by ref.
        ui.ScrollArea(52200, listRect, totalH, ref closestDistance);
        // Scrolling back near the bottom by hand clears the count of unseen messages.
        if (closestDistance >= maxScroll - ui.A(4)) attemptCount = 0;

        // The "↓ n" button appears only while unseen messages exist, and pressing it jumps to the
        // bottom.
        if (attemptCount > 0 && ui.TextButton(new Rectangle(bounds.Right - ui.A(62), bounds.Y + ui.A(10), ui.A(52), ui.A(30)),
            "↓ " + attemptCount, 12f)) { closestDistance = maxScroll; attemptCount = 0; }

        // When everything fits, bubbles are stacked upward from composeTop so a short thread sits
        // just above the input row. Otherwise they start at the list top minus the scroll offset.
        int messageY = maxScroll <= 0f ? composeTop - totalH : listRect.Y - (int)closestDistance;
        var previousClip = ui.BeginClip(listRect);
        foreach (var item in measured)
        {
            ChatMessage message = item.Message;
            int textMaxW = item.TextMaxW, textH = item.TextH, messageH = item.H;
            int bubbleW = textMaxW + ui.A(20);
            // Own messages are right-aligned and the peer's messages are left-aligned.
            int bubbleX = message.IsMine ? contentX + contentW - bubbleW : contentX;
            var bubble = new Rectangle(bubbleX, messageY, bubbleW, messageH);

            if (bubble.Bottom >= listRect.Y && bubble.Y <= listRect.Bottom)
            {
                DrawToggle(bubble, message.IsMine);
                ui.DrawWrappedText(message.Body, new Rectangle(bubble.X + ui.A(10), bubble.Y + bubblePad,
                    textMaxW, textH), 13f, Color.White);

                // autoEquip is used up by the first visible bubble under the pointer, and that
                // bubble's text is copied.
                if (autoEquip && UiRenderer.Contains(bubble, pointerPosition) && UiRenderer.Contains(listRect, pointerPosition))
                {
                    autoEquip = false;
                    CopyMessage(message.Body);
                }
            }
            // The Y position moves on for culled bubbles too, so visible ones keep their correct
            // positions.
            messageY += messageH + bubbleGap;
        }
        ui.EndClip(previousClip);

        if (messages.Count == 0)
        {
            ui.DrawTextCentered(Localize("첫 쪽지를 보내보세요"), new Rectangle(bounds.X, (listTop + composeTop) / 2, width, ui.A(22)),
                       13f, new Color(150, 160, 172));
        }

        int sendW = ui.A(64);
        var inputRect = new Rectangle(contentX, buttonY, contentW - sendW - ui.A(8), buttonH);
        bool inputHover = UiRenderer.Contains(inputRect, pointerPosition);
        DrawButton(inputRect, bodyFocused, inputHover);
        float textX = inputRect.X + ui.A(10), textY = inputRect.Y + ui.A(13);
        DrawTextField(bodyInput, bodyFocused, textX, textY, 14f, Localize("메시지 입력"),
            new Color(120, 130, 145), inputRect);

        // A tap on the reply field calls ShowProfileActions only when the field is not already
        // focused. It then places the caret at the tapped X position.
        if (clickPending && inputHover)
        {
            if (!bodyFocused) ShowProfileActions();
            clickPending = false;
            SetCaretFromPoint(bodyInput, textX, pointerPosition.X, 14f);
        }

        // The label shows the sending state, and a click is ignored while IsSendingMail is true,
        // so a message cannot be sent twice at once.
        if (ui.TextButton(new Rectangle(inputRect.Right + ui.A(8), buttonY, sendW, buttonH),
            Localize(IsSendingMail() ? "전송 중" : "전송"), 13f) && !IsSendingMail()) SendPeerRequest();
    }

    /// <summary>
    /// Empty text is ignored. The notification depends on whether SubmitText2 reports success.
    /// </summary>
    internal void CopyMessage(string message)
    {
        if (message.Length == 0) return;
        ShowNotification(SubmitText2(message) ? Localize("쪽지를 복사했어요") : Localize("이 기기에서는 복사를 지원하지 않아요"), null);
    }

    /// <summary>
    /// When isNamedTarget is set, the recipient is an editable nickname field that uses emailInput,
    /// with isCameraLocked as its focus flag. Otherwise emailInput.Text is shown as a fixed label.
    /// The message box then stretches down to just above the button row.
    /// </summary>
    private void DrawCompose(Rectangle bounds)
    {
        int width = bounds.Width;
        ui.DrawTextCentered(Localize("새 쪽지"), new Rectangle(bounds.X, bounds.Y + ui.A(12), width, ui.A(28)),
                   19f, UiRenderer.TextLight);

        int contentX = bounds.X + ui.A(18), contentW = width - ui.A(36);
        int y = bounds.Y + ui.A(50);
        if (isNamedTarget)
        {
            ui.DrawText(Localize("받는 사람 (닉네임)"),
                       new Vector2(contentX, y), 12f, new Color(160, 172, 188));
            y += ui.A(19);
            var targetRect = new Rectangle(contentX, y, contentW, ui.A(38));
            bool targetHover = UiRenderer.Contains(targetRect, pointerPosition);
            DrawButton(targetRect, isCameraLocked, targetHover);
            float targetTextX = targetRect.X + ui.A(10), targetTextY = targetRect.Y + ui.A(9);
            DrawTextField(emailInput, isCameraLocked, targetTextX, targetTextY, 14f,
                Localize("닉네임 입력"), new Color(120, 130, 145), targetRect);

            if (clickPending && targetHover)
            {
                if (!isCameraLocked) ShowSecondaryActions();
                clickPending = false;
                SetCaretFromPoint(emailInput, targetTextX, pointerPosition.X, 14f);
            }
            y += ui.A(46);
        }
        else
        {
            ui.DrawText(LocalizeFormat("받는 사람 :  {0}", emailInput.Text),
                       new Vector2(contentX, y), 14f, new Color(200, 210, 224));
            y += ui.A(28);
        }

        int buttonH = ui.A(44);
        int buttonY = bounds.Bottom - buttonH - ui.A(12);
        // Height runs from the current Y down to a margin above the buttons, so the box grows by
        // the space the recipient area does not use.
        var messageRect = new Rectangle(contentX, y, contentW, buttonY - ui.A(10) - y);
        bool messageHover = UiRenderer.Contains(messageRect, pointerPosition);
        DrawButton(messageRect, bodyFocused, messageHover);
        var messageText = new Rectangle(messageRect.X + ui.A(10), messageRect.Y + ui.A(8),
            messageRect.Width - ui.A(20), messageRect.Height - ui.A(16));
        DrawTextBox(bodyInput, bodyFocused, messageText, 14f, Localize("내용을 입력하세요"), new Color(120, 130, 145));

        if (clickPending && messageHover)
        {
            if (!bodyFocused) ShowProfileActions();
            clickPending = false;
            SetCaretFromRect(bodyInput, messageText, pointerPosition.X, pointerPosition.Y, 14f);
        }

        int btnW = (contentW - ui.A(10)) / 2;
        // The left button closes when the form came from an automatic target and cancels
        // otherwise. The right button calls SendNameRequest unless a send is already in progress.
        if (ui.TextButton(new Rectangle(contentX, buttonY, btnW, buttonH),
            isAutoTarget ? Localize("닫기") : Localize("취소"), 15f)) { if (isAutoTarget) ClearTarget(); else ResetToDefaultView(); }
        if (ui.TextButton(new Rectangle(contentX + btnW + ui.A(10), buttonY, btnW, buttonH),
            Localize(IsSendingMail() ? "전송 중" : "보내기"), 15f) && !IsSendingMail()) SendNameRequest();
    }

    /// <summary>
    /// Newlines become spaces and carriage returns are removed before the length is checked in
    /// UTF-16 characters. A 30-character body with chars = 28 becomes the SafePrefix of 28
    /// characters plus "…", while a body of 28 or fewer characters is returned unchanged.
    /// </summary>
    private static string Truncate(string text, int chars)
    {
        text = text.Replace('\n', ' ').Replace("\r", "");
        return text.Length <= chars ? text : UiRenderer.SafePrefix(text, chars) + "…";
    }

    /// <summary>
    /// Does nothing when notifications are off, or when the matching thread is already open in
    /// InputState.LowerD and forceOpen is false. An id of 0 produces an inbox toast. Each call
    /// replaces any toast already showing and restarts the 5.2 s timer.
    /// </summary>
    private void ShowToast(long conversationId, string name, string body)
    {
        if (!notificationsEnabled) return;
        if (conversationId != 0 && currentMode == InputState.LowerD && !forceOpen && currentThreadId == conversationId) return;
        toastId = conversationId;
        toastTitle = string.IsNullOrWhiteSpace(name) ? Localize("쪽지") : name.Trim();
        toastBody = Truncate((body ?? "").Trim(), 46);
        toastIsInbox = conversationId == 0;
        toastDuration = 5.2f;
        toastTimer = 5.2f;
    }

    /// <summary>
    /// A count of zero or less shows nothing. One message uses a singular sentence, and larger
    /// counts are formatted into the text.
    /// </summary>
    private void ShowUnreadSummary(int count)
    {
        if (!notificationsEnabled) return;
        if (count <= 0) return;
        toastId = 0;
        toastTitle = Localize("쪽지함");
        toastBody = count == 1 ? Localize("읽지 않은 쪽지가 있어요") : LocalizeFormat("읽지 않은 쪽지 {0}개", count);
        toastIsInbox = true;
        toastDuration = 5.2f;
        toastTimer = 5.2f;
    }

    /// <summary>
    /// Counts down and stops at 0. When the toast expires, toastBounds is cleared so
    /// TryDismissToast cannot hit an area that is no longer drawn.
    /// </summary>
    private void TickToast(float deltaSeconds)
    {
        if (toastTimer <= 0f) return;
        toastTimer = MathF.Max(0f, toastTimer - deltaSeconds);
        if (toastTimer <= 0f) toastBounds = Rectangle.Empty;
    }

    /// <summary>
    /// Returns true only for a tap released inside the toast while more than 0.12 s remain. The
    /// pointer must also not have moved more than 8 px times the font scale (at least 0.5) from the
    /// press point, so a scale of 2 allows 16 px. Inbox toasts go back to the default view, and
    /// others open the sender's thread.
    /// </summary>
    private bool TryDismissToast(bool pointerReleased)
    {
        if (toastTimer <= 0.12f || toastBounds.IsEmpty) return false;
        if (!UiRenderer.Contains(toastBounds, pointerPosition)) return false;
        if (!pointerReleased) return false;
        if (Vector2.Distance(pointerPosition, clickPosition) > 8f * MathF.Max(0.5f, ui.FontScale())) return false;

        if (toastIsInbox || toastId == 0) ResetToDefaultView();
        else SelectPeer(toastId, toastTitle, false);
        toastTimer = 0f;
        toastBounds = Rectangle.Empty;
        return true;
    }

    /// <summary>
    /// Opacity is the lower of an eased fade-in over the first 0.18 s and a linear fade-out over
    /// the last 0.2 s. After 0.09 s, appear = EaseOutCubic2(0.5) = 0.875 and fadeOut is 1, so
    /// opacity is 0.875. The banner also slides down a short distance as it fades in.
    /// </summary>
    private void DrawToast(Viewport viewport)
    {
        if (toastTimer <= 0f) return;
        const float appearSeconds = 0.18f;

        OpacityState fade = default;
        float appear = EaseOutCubic2(Math.Clamp(MathF.Max(0f, toastDuration - toastTimer) / appearSeconds, 0f, 1f));
        float fadeOut = Math.Clamp(toastTimer / 0.2f, 0f, 1f);
        fade.Opacity = MathF.Min(appear, fadeOut);
        if (fade.Opacity <= 0.01f) return;
        // Width is capped at 328 but never set below 220, and it otherwise follows the viewport
        // width minus margins.
        int w = Math.Min(ui.A(328), Math.Max(ui.A(220), viewport.Width - ui.A(28)));
        int h = ui.A(68);
        int phoneMargin = ui.A(14);
        bool portrait = viewport.Height >= viewport.Width;
        // On mobile in landscape, WindowBounds.Right is added to the left margin and
        // WindowBounds.Bottom is taken from the right limit. The Math.Max in the clamp keeps its
        // upper bound no lower than safeLeft when the two limits cross.
        int safeLeft = phoneMargin + (int)(IsMobilePlatform() && !portrait ? WindowBounds.Right : 0f);
        int safeRightLimit = viewport.Width - phoneMargin -
                             (int)(IsMobilePlatform() && !portrait ? WindowBounds.Bottom : 0f) - w;
        int left = Math.Clamp((viewport.Width - w) / 2, safeLeft, Math.Max(safeLeft, safeRightLimit));
        int topFlush = (int)(IsMobilePlatform() ? WindowBounds.Left : GetClassicOffset());
        int baseY = Math.Max(phoneMargin + topFlush, ui.A(16)) - (int)((1f - fade.Opacity) * ui.A(8));
        var toast = new Rectangle(left, baseY, w, h);
        // The drawn rectangle is stored so TryDismissToast can hit-test the same area on a later
        // input.
        toastBounds = toast;
        bool hover = UiRenderer.Contains(toast, pointerPosition);
        if (hover) ui.HandCursorActive = true;

        int radius = ui.A(11);
        ui.RoundRect(new Rectangle(toast.X + ui.A(2), toast.Y + ui.A(4), toast.Width, toast.Height),
            UiRenderer.Premul(0, 0, 0, ScaleAlpha(58, ref fade)), radius);
        ui.RoundRect(toast, hover ? UiRenderer.Cyan(ScaleAlpha(132, ref fade)) : UiRenderer.Steel(ScaleAlpha(74, ref fade)), radius);
        var inner = new Rectangle(toast.X + ui.A(1), toast.Y + ui.A(1), toast.Width - ui.A(2), toast.Height - ui.A(2));
        ui.RoundGradient(inner, hover ? UiRenderer.Premul(9, 34, 54, ScaleAlpha(214, ref fade)) : UiRenderer.Premul(8, 18, 32, ScaleAlpha(198, ref fade)),
                   hover ? UiRenderer.Premul(6, 78, 104, ScaleAlpha(214, ref fade)) : UiRenderer.Premul(5, 34, 56, ScaleAlpha(190, ref fade)),
                   Math.Max(1, radius - ui.A(1)), (byte)ScaleAlpha(hover ? 16 : 8, ref fade));

        int iconSize = ui.A(32);
        var iconRect = new Rectangle(inner.X + ui.A(11), inner.Y + (inner.Height - iconSize) / 2,
                                     iconSize, iconSize);
        // Every alpha goes through ScaleAlpha with the shared fade state, so the icon, the text
        // and the "view" pill fade together.
        DrawFadedPanel(iconRect, hover, ScaleAlpha(255, ref fade));
        int textX = iconRect.Right + ui.A(10), closeW = ui.A(52);
        float textW = inner.Right - closeW - textX;
        string title = toastIsInbox ? toastTitle : LocalizeFormat("쪽지 · {0}", toastTitle);
        ui.DrawText(ui.Ellipsize(title, textW, 12.5f), new Vector2(textX, inner.Y + ui.A(10)), 12.5f,
            new Color(194, 242, 255), ScaleAlpha(255, ref fade));
        ui.DrawText(ui.Ellipsize(toastBody.Length > 0 ? toastBody : Localize("새 쪽지가 도착했어요"), textW, 13.5f),
            new Vector2(textX, inner.Y + ui.A(34)), 13.5f,
            new Color(232, 242, 248), ScaleAlpha(255, ref fade));
        var closeRect = new Rectangle(inner.Right - closeW + ui.A(4), inner.Y + ui.A(20),
                                      closeW - ui.A(12), ui.A(28));
        ui.RoundRect(closeRect, hover ? UiRenderer.Cyan(ScaleAlpha(104, ref fade)) : UiRenderer.Steel(ScaleAlpha(52, ref fade)), ui.A(14));
        ui.DrawTextCentered(Localize("보기"), closeRect, 12f,
                   new Color(232, 250, 255), ScaleAlpha(255, ref fade));
    }

    /// <summary>
    /// Draws a small rounded panel whose alpha values are all scaled by baseAlpha, clamped to
    /// 0–255. For example, 76 * 128 / 255 gives 38. On the panel it draws a line icon: a rectangle,
    /// a V from the top corners down to a point at 58% of the height, and lines from the bottom
    /// corners up to a point at 46%.
    /// </summary>
    private void DrawFadedPanel(Rectangle bounds, bool active, int baseAlpha)
    {
        ShadowStyle style = default;
        style.Owner = this;
        int opacity = Math.Clamp(baseAlpha, 0, 255);
        int radius = ui.A(8);
        ui.RoundRect(bounds, active ? UiRenderer.Cyan(76 * opacity / 255) : UiRenderer.Steel(52 * opacity / 255), radius);
        ui.RoundGradient(new Rectangle(bounds.X + ui.A(1), bounds.Y + ui.A(1), bounds.Width - ui.A(2),
                                   bounds.Height - ui.A(2)),
                   active ? UiRenderer.Premul(10, 64, 90, 156 * opacity / 255) : UiRenderer.Premul(7, 28, 48, 132 * opacity / 255),
                   active ? UiRenderer.Premul(7, 102, 126, 178 * opacity / 255) : UiRenderer.Premul(5, 52, 76, 146 * opacity / 255),
                   Math.Max(1, radius - ui.A(1)), (byte)(active ? 10 * opacity / 255 : 5 * opacity / 255));

        var icon = new Rectangle(bounds.X + ui.A(7), bounds.Y + ui.A(9), bounds.Width - ui.A(14),
                                         bounds.Height - ui.A(16));
        // style.Speed is at least 1, and the same style is passed by ref to every DrawStyledLine
        // call.
        style.Speed = MathF.Max(1f, ui.A(1.25f));
        Color fillTop = UiRenderer.Premul(212, 248, 255, active ? 238 * opacity / 255 : 210 * opacity / 255);
        Color fillBottom = UiRenderer.Premul(0, 18, 28, 120 * opacity / 255);
        var topLeft = new Vector2(icon.X, icon.Y);
        var topRight = new Vector2(icon.Right, icon.Y);
        var bottomLeft = new Vector2(icon.X, icon.Bottom);
        var bottomRight = new Vector2(icon.Right, icon.Bottom);
        var mid = new Vector2(icon.X + icon.Width * 0.5f, icon.Y + icon.Height * 0.58f);
        var fold = new Vector2(icon.X + icon.Width * 0.5f, icon.Y + icon.Height * 0.46f);

        // The two darker lines offset by one unit are drawn first, so they lie under the top and
        // bottom edges drawn after them.
        DrawStyledLine(topLeft + new Vector2(0, ui.A(1)), topRight + new Vector2(0, ui.A(1)),
                   fillBottom, ref style);
        DrawStyledLine(bottomLeft + new Vector2(0, ui.A(1)), bottomRight + new Vector2(0, ui.A(1)),
                   fillBottom, ref style);
        DrawStyledLine(topLeft, topRight, fillTop, ref style);
        DrawStyledLine(topRight, bottomRight, fillTop, ref style);
        DrawStyledLine(bottomRight, bottomLeft, fillTop, ref style);
        DrawStyledLine(bottomLeft, topLeft, fillTop, ref style);
        DrawStyledLine(topLeft, mid, fillTop, ref style);
        DrawStyledLine(topRight, mid, fillTop, ref style);
        DrawStyledLine(bottomLeft, fold, UiRenderer.Premul(150, 232, 250, 164 * opacity / 255), ref style);
        DrawStyledLine(bottomRight, fold, UiRenderer.Premul(150, 232, 250, 164 * opacity / 255), ref style);
    }

    /// <summary>
    /// Cubic ease-out, 1 - (1 - t)^3, with t clamped to 0–1. An input of 0.5 gives 0.875, so the
    /// motion starts fast and slows toward the end.
    /// </summary>
    private static float EaseOutCubic2(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        t = 1f - t;
        return 1f - t * t * t;
    }

    private static void ListReportReasons()
    {
        Localize("불쾌한 말");
        Localize("스팸/광고");
        Localize("사칭/사기 의심");
        Localize("부적절한 이름");
        Localize("매크로 사용");
        Localize("기타");
    }

    /// <summary>
    /// Closes any open report screen first, then stores the target and a fallback name for blank
    /// names. It resets the reason choice and detail text and opens the report panel with the
    /// receipt hidden. It also minimizes ActiveSession when there is one.
    /// </summary>
    private void OpenReport(int targetId, string name)
    {
        CloseReportScreen();
        reportedId = targetId;
        TargetName = string.IsNullOrWhiteSpace(name) ? Localize("사용자") : name.Trim();
        SelectedReason = 0;
        Offer.Clear(); ReceiptOpen = false;
        ReportOpen = true;
        detailOpen = false;
        clickPending = false;
        ActiveSession?.Minimize();
    }

    /// <summary>
    /// Resets the report panel and receipt and clears the detail text. The screen opened by
    /// OpenReportScreen is closed first.
    /// </summary>
    private void CloseReport()
    {
        CloseReportScreen();
        ReportOpen = false;
        ReceiptOpen = false;
        Offer.Clear();
    }

    /// <summary>
    /// Sets IsConfirmed, which CloseReportScreen checks later. It clears the other focus and draft
    /// flags before calling SendMessage with Placement.Default.
    /// </summary>
    private void OpenReportScreen()
    {
        IsConfirmed = true;
        isPaused = false;
        bodyFocused = false;
        isCameraLocked = false;
        isInputFocused = false;
        hasDraft = false;
        SendMessage(Placement.Default);
    }

    /// <summary>
    /// The IsConfirmed guard means ActiveSession.Close runs only once for each OpenReportScreen,
    /// however often this method is called.
    /// </summary>
    private void CloseReportScreen()
    {
        if (!IsConfirmed) return;
        IsConfirmed = false;
        ActiveSession?.Close();
    }

    internal void TypeReportDetail(char character)
    {
        Offer.InsertChar(character);
    }

    /// <summary>
    /// The last entry of ReportReasons needs detail text, so submitting it with blank text shows a
    /// hint and opens the report screen again. Otherwise only the receipt step is opened, and the
    /// report is sent later by SendReport.
    /// </summary>
    private void SubmitReport()
    {
        if (SelectedReason == ReportReasons.Length - 1 && Offer.Text.Trim().Length == 0)
        {
            ShowNotification(Localize("기타 신고는 내용을 간단히 입력해주세요"), null);
            OpenReportScreen();
            return;
        }
        CloseReportScreen();
        ReceiptOpen = true;
    }

    /// <summary>
    /// gameSession receives the reported id and the built reason text only when it is present. The
    /// confirmation and CloseReport run either way.
    /// </summary>
    private void SendReport()
    {
        string reason = BuildReportReason();
        gameSession?.Report(reportedId, reason);
        ShowNotification(LocalizeFormat("{0} 님 신고가 접수되었습니다", TargetName), null);
        CloseReport();
    }

    /// <summary>
    /// The reason index is clamped into ReportReasons. Line breaks in the details become spaces,
    /// and runs of spaces are repeatedly halved until one is left: "x   y" becomes "x  y" and then
    /// "x y". Blank details give the reason alone, otherwise the result is "reason: details".
    /// </summary>
    private string BuildReportReason()
    {
        string basis = ReportReasons[Math.Clamp(SelectedReason, 0, ReportReasons.Length - 1)];
        string details = Offer.Text.Trim().Replace('\r', ' ').Replace('\n', ' ');
        while (details.Contains("  ", StringComparison.Ordinal))
            details = details.Replace("  ", " ");
        return details.Length == 0 ? basis : basis + ": " + details;
    }
}

/*
 * Runs the in-game messaging dialog: an inbox of conversations, a per-peer chat thread, a compose
 * form, a delete confirmation and a pop-up toast for incoming notes. Which view DrawNoteWindow
 * draws depends on the shared fields screen, isComposing and currentThreadId, while
 * hasRecipientName and sessionId choose how a new note is addressed. filterField holds the message
 * body in every view, and recipientInput holds the nickname. Each method that switches views calls
 * SaveAndReset before it changes those fields and calls RestoreDraft after, so unsent text is
 * stored in ConfigMap under the old conversation's key and reloaded under the new one. The toast
 * counts down in cameraZoom through TickToast, and DrawToast stores toastBounds each frame for
 * TryOpenToast to hit-test.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NLayer;
using StbImageSharp;
using StbImageWriteSharp;
using b;
namespace Client
{
    public partial class MainGame : Game
    {
        /// <summary>
        /// Win32 user32 import that returns the id of the thread that created a window and writes
        /// the owning process id to the out parameter.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);

        // Helper for string-based conversation key
        string GetThreadKey() => isComposing ? (hasRecipientName ? "name:" + recipientInput.Text.Trim() : "session:" + sessionId) : "peer:" + currentThreadId;
        /// <summary>
        /// Loads the draft saved under the current conversation key into the body field, or empties
        /// the field if no draft exists. GetThreadKey builds that key from fields the caller must
        /// set first. For example, composing to nickname "Ann" gives "name:Ann", composing to
        /// session 7 gives "session:7", and an open thread with peer 42 gives "peer:42".
        /// </summary>
        void RestoreDraft() => filterField.SetText(ConfigMap.TryGetValue(GetThreadKey(), out string draft) ? draft : "", true);

        /// <summary>
        /// Switches the top-level screen, but some states go through their own setup path instead
        /// of a plain assignment.
        /// </summary>
        private void SetViewState(ScreenState state, bool resetTab = true)
        {
            bool handled = false;
            // ResetTabData can claim the switch by setting handled, and then nothing else here
            // runs.
            ResetTabData(state, ref handled, resetTab);
            if (handled)
            {
                return;
            }
            // The messages state goes through ShowInbox, so the draft is saved and the inbox is
            // requested again, rather than only setting screen.
            if (state == ScreenState.GroupDSecondary)
            {
                ShowInbox();
                return;
            }
            // This state is handed entirely to ResetMapState, which is why screen is not assigned
            // here.
            if (state == ScreenState.GroupGPrimary)
            {
                ResetMapState();
                return;
            }
            // Requests fresh data from the server before showing this screen. With no connection
            // the screen still switches.
            if (state == ScreenState.GroupFPrimary)
            {
                connection?.RequestScreenData();
            }
            screen = state;
        }

        /// <summary>
        /// Shows the conversation list. It saves any draft first and clears the open thread, the
        /// pending delete and the long-press state, so that no half-finished press carries into the
        /// list.
        /// </summary>
        private void ShowInbox()
        {
            SaveAndReset(true);
            isComposing = false;
            backAsClose = false;
            currentThreadId = 0L;
            pendingDeleteId = 0L;
            pressedMessageId = 0L;
            isLongPressed = false;
            screen = ScreenState.GroupDSecondary;
            // notesRequested is set even when connection is null and no request was sent.
            connection?.RequestInbox();
            notesRequested = true;
        }

        // 대화창 열기. 'closeOnBack'이면 뒤로 대신 닫기로 창을 닫는다
        private void OpenPeerThread(long peerId, string peerName, bool closeOnBack = false)
        {
            bool handled = false;
            // SendNote gets first chance at the open request. If it sets handled, none of the
            // local thread state below changes.
            SendNote(peerId, peerName, 0, ref handled);
            if (handled)
            {
                return;
            }
            // Must run before currentThreadId changes, so the draft is saved under the previous
            // conversation's key.
            SaveAndReset(true);
            isComposing = false;
            filterField.Multiline = false;
            backAsClose = closeOnBack;
            currentThreadId = peerId;
            threadTitle = peerName;
            lastThreadId = peerId;
            // These values make DrawThreadView treat the first frame as already at the bottom.
            // With scrollOffset4 at float.MaxValue, the offset is always at least lastScrollMax
            // minus 4, so the view jumps to the newest message. A lastMessageCount of 0 does not
            // inflate the new-below badge, because that count is only added when the view is not
            // at the bottom.
            lastScrollMax = 0f;
            lastMessageCount = 0;
            newBelowCount = 0;
            scrollOffset4 = float.MaxValue;
            screen = ScreenState.GroupDSecondary;
            // Runs after currentThreadId is set, so the draft comes from the "peer:" key of this
            // thread.
            RestoreDraft();
        }

        /// <summary>
        /// Opens the compose form addressed by nickname. It pre-fills the last nickname used, and
        /// the recipient field gets focus.
        /// </summary>
        private void StartNewMessage()
        {
            bool handled = false;
            SendNote(0L, "", 0, ref handled);
            if (handled)
            {
                return;
            }
            SaveAndReset(true);
            isComposing = true;
            hasRecipientName = true;
            sessionId = 0;
            filterField.Multiline = true;
            backAsClose = false;
            currentThreadId = 0L;
            // The recipient text must be set before RestoreDraft, because the "name:" key is built
            // from it. A draft left for that nickname therefore returns.
            recipientInput.SetText(lastRecipient, true);
            filterField.Clear();
            screen = ScreenState.GroupDSecondary;
            ActivePanel?.ResetInput();
            FocusRecipientInput();
            RestoreDraft();
        }
        /// <summary>
        /// Opens the compose form addressed by session number. The name is only shown, not edited,
        /// because hasRecipientName is false, and focus goes straight to the body.
        /// </summary>
        private void OpenSessionThread(int session, string recipientName, bool closeOnBack = false)
        {
            bool handled = false;
            SendNote(0L, recipientName, session, ref handled);
            if (handled) {
                return;
            }
            SaveAndReset(true);
            isComposing = true;
            hasRecipientName = false;
            sessionId = session;
            filterField.Multiline = true;
            backAsClose = closeOnBack;
            currentThreadId = 0L;
            recipientInput.SetText(recipientName, true);
            filterField.Clear();
            screen = ScreenState.GroupDSecondary;
            ActivePanel?.ResetInput();
            FocusMessageInput();
            RestoreDraft();
        }
        /// <summary>
        /// Gives the body field focus. isDialogOpen2 marks body focus and hasUnread marks recipient
        /// focus, and this method and FocusRecipientInput keep exactly one of them set.
        /// </summary>
        private void FocusMessageInput()
        {
            if (isPendingClose)
            {
                ClearInput();
            }
            cameraFrozen = false;
            hasUnread = false;
            isDialogOpen2 = true;
            AppendToChatLog(PanelKind.Opened);
        }
        /// <summary>
        /// Gives the recipient field focus by setting hasUnread and clearing isDialogOpen2, the
        /// reverse of FocusMessageInput.
        /// </summary>
        private void FocusRecipientInput()
        {
            if (isPendingClose)
            {
                ClearInput();
            }
            cameraFrozen = false;
            isDialogOpen2 = false;
            hasUnread = true;
            AppendToChatLog(PanelKind.Opened);
        }
        /// <summary>
        /// Drops focus from both fields and dismisses the active input panel. When saveDraft is
        /// true, it also stores a non-empty body under the current key before clearing the field.
        /// </summary>
        private void SaveAndReset(bool saveDraft)
        {
            if (isDialogOpen2 || hasUnread) {
                isDialogOpen2 = false;
                hasUnread = false;
                ActivePanel?.Dismiss();
            }
            if (saveDraft) {
                // An empty body writes nothing, so a draft already stored under this key stays in
                // ConfigMap.
                if (filterField.Text.Length > 0) {
                    if (isComposing && hasRecipientName) {
                        // Remembers the typed nickname so that StartNewMessage can pre-fill it
                        // next time.
                        lastRecipient = recipientInput.Text;
                    }
                    ConfigMap[GetThreadKey()] = filterField.Text;
                }

                filterField.Clear();
                ActivePanel?.ResetInput();
            }
        }
        internal void TypeMessageChar(char character) => filterField.Insert(character);
        internal void TypeRecipientChar(char character) => recipientInput.Insert(character);

        /// <summary>
        /// Sends from whichever view is open. In the inbox, where there is no thread and no compose
        /// form, nothing happens.
        /// </summary>
        private void SubmitCurrent()
        {
            if (isComposing) {
                SendNewMessage();
                return;
            }
            if (currentThreadId != 0L) {
                SendPeerMessage();
            }
        }
        private void SendPeerMessage()
        {
            // Captures the trimmed text, the thread id and the draft key in a context object
            // before the send begins. The callbacks then use these values instead of reading the
            // live fields later.
            PeerSendContext context = new PeerSendContext();
            context.game = this;
            context.itemName = filterField.Text.Trim();
            // Text made only of whitespace trims to an empty string and is not sent.
            if (currentThreadId == 0L || context.itemName.Length == 0)
            {
                return;
            }
            context.itemId = currentThreadId;
            context.key = GetThreadKey();
            BeginMailSend(new Action<long>(context.OnSent), new Action<bool>(context.OnFinished));
        }
        private void SendNewMessage()
        {
            // A nickname is required only when the note is addressed by nickname. In session mode,
            // fallbackId carries sessionId, and useAlternate tells the handler which address to
            // use.
            CompletionHandler handler = new CompletionHandler();
            handler.game = this;
            handler.name = filterField.Text.Trim();
            handler.alternateName = recipientInput.Text.Trim();
            if (handler.name.Length == 0 || hasRecipientName && handler.alternateName.Length == 0) {
                return;
            }
            handler.key = GetThreadKey();
            handler.useAlternate = hasRecipientName;
            handler.fallbackId = sessionId;
            BeginMailSend(new Action<long>(handler.OnSent), new Action<bool>(handler.OnFinished));
        }
        /// <summary>
        /// Closes the messaging dialog entirely by moving to GroupAPrimary. This is the path taken
        /// when backAsClose is set, and it sends no inbox request.
        /// </summary>
        private void ReturnToInbox()
        {
            SaveAndReset(true);
            isComposing = false;
            currentThreadId = 0L;
            backAsClose = false;
            screen = ScreenState.GroupAPrimary;
        }
        /// <summary>
        /// Centers the window with a height that depends on the view, clamps it to the viewport and
        /// adds the user's drag offset. At scale 1 on a 1280x720 viewport, a thread window is
        /// 360x452, top is max(8, 134) = 134 and x is 460, before the offset is added. The compose
        /// check comes first, so it wins over an open thread.
        /// </summary>
        private void DrawNoteWindow(Viewport viewport)
        {
            int width = Math.Min(ui.Scale(360f), viewport.Width - ui.Scale(16f));
            int screenHeight = viewport.Height;
            int height = Math.Min(ui.Scale((float)(isComposing ? 300 : 452)), screenHeight - ui.Scale(16f));
            Vector2 offset = GetPanelPosition("note", width, height, viewport, 12);
            int top = Math.Max(ui.Scale(8f), (screenHeight - height) / 2);
            Vector2 position = new Vector2((float)(viewport.Width - width) / 2f, (float)top) + offset;
            Rectangle bounds = new Rectangle((int)position.X, (int)position.Y, width, height);
            ui.DrawWindowFrame(bounds);
            // Only the top 46 scaled pixels of the window act as the drag handle.
            TryDragPanel("note", 52, new Rectangle(bounds.X, bounds.Y, width, ui.Scale(46f)));
            if (isComposing) {
                DrawComposeView(bounds);
                return;
            }
            if (currentThreadId != 0L) {
                DrawThreadView(bounds);
                return;
            }
            DrawInbox(bounds);
        }

        // 대화 상대별 스레드 목록을 그린다. 길게 누르면 삭제 확인을 띄운다
        private void DrawInbox(Rectangle bounds)
        {
            // Draws the conversation list as fixed-height rows that can be scrolled. It also
            // handles tap-to-open and press-and-hold-to-delete for each row.
            int width = bounds.Width;
            ui.DrawCenteredText(Localize("쪽지"), new Rectangle(bounds.X, bounds.Y + ui.Scale(12f), width, ui.Scale(28f)), 19f, UiRenderer.TitleColor);
            int listX = bounds.X + ui.Scale(14f);
            int listWidth = width - ui.Scale(28f);
            int listTop = bounds.Y + ui.Scale(52f);
            int listBottom = bounds.Bottom - ui.Scale(62f);
            Rectangle listArea = new Rectangle(listX, listTop, listWidth, listBottom - listTop);
            List<MessageItem> threads = conversations.GetThreads();
            if (threads.Count == 0)
            {
                ui.DrawCenteredText(Localize("대화가 없습니다"), new Rectangle(bounds.X, bounds.Y + ui.Scale(132f), width, ui.Scale(24f)), 14f, new Color(150, 160, 172));
            }
            int rowHeight = ui.Scale(54f);
            int rowGap = ui.Scale(5f);
            // Total height is the rows plus the gaps between them, with no trailing gap. For
            // example, 3 threads give 3*(54+5)-5 = 172 at scale 1.
            float contentHeight = ((threads.Count <= 0) ? 0f : ((float)(threads.Count * (rowHeight + rowGap) - rowGap)));
            ui.HandleScroll(52100, listArea, contentHeight, ref listScrollOffset);
            Rectangle previousClip = ui.PushClip(listArea);
            for (int index = 0; index < threads.Count; index++)
            {
                MessageItem thread = threads[index];
                int unread = conversations.CountUnread(thread.PeerId);
                int rowY = listArea.Y + index * (rowHeight + rowGap) - (int)listScrollOffset;
                Rectangle row = new Rectangle(listX, rowY, listWidth, rowHeight);
                // Rows entirely outside the list area are skipped, both for drawing and for input.
                if (row.Bottom >= listArea.Y && row.Y <= listArea.Bottom)
                {
                    // The pointer must be inside the list area too, so the clipped-off part of a
                    // partly visible row does not react. Rows also ignore the pointer while a
                    // popup is open.
                    bool hovered = UiRenderer.Contains(listArea, pointerPosition) && UiRenderer.Contains(row, pointerPosition) && !ui.IsPopupOpen();
                    if (hovered)
                    {
                        ui.HandCursor = true;
                    }
                    ui.FillRounded(row, (hovered ? UiRenderer.Accent((unread > 0) ? 132 : 108) : ((unread > 0) ? UiRenderer.Rgba(24, 52, 74, 92) : UiRenderer.Border(44))), ui.Scale(6f));
                    Rectangle inner = new Rectangle(row.X + ui.Scale(1f), row.Y + ui.Scale(1f), row.Width - ui.Scale(2f), row.Height - ui.Scale(2f));
                    ui.FillGradient(inner,
                        (hovered ? UiRenderer.Rgba(12, 48, 78, (unread > 0) ? 184 : 158) : ((unread > 0) ? UiRenderer.Rgba(12, 22, 38, 168) : UiRenderer.Rgba(8, 12, 22, 132))),
                        (hovered ? UiRenderer.Rgba(5, 22, 42, (unread > 0) ? 178 : 148) : ((unread > 0) ? UiRenderer.Rgba(7, 14, 28, 158) : UiRenderer.Rgba(5, 8, 16, 124))),
                        ui.Scale(5f), (byte)(hovered ? 10 : 3));
                    ui.DrawText(thread.PeerName, new Vector2((float)(row.X + ui.Scale(12f)), (float)(row.Y + ui.Scale(8f))), 15f, ((hovered || unread > 0) ? Color.White : new Color(198, 208, 220)));
                    int badgeSize = ui.Scale(20f);
                    int badgeMargin = ui.Scale(10f);
                    // An unread badge pushes the timestamp left by the badge width plus margins.
                    // The time text starts 86 scaled pixels left of that edge.
                    int timeRight = ((unread > 0) ? (row.Right - badgeSize - badgeMargin - ui.Scale(10f)) : (row.Right - ui.Scale(12f)));
                    ui.DrawText(thread.TimeText, new Vector2((float)(timeRight - ui.Scale(86f)), (float)(row.Y + ui.Scale(10f))), 11f, new Color(140, 150, 164));
                    string preview = (thread.IsMine ? Localize("나: ") : "") + TrimPreview(thread.Text, 28);
                    ui.DrawText(preview, new Vector2((float)(row.X + ui.Scale(12f)), (float)(row.Y + ui.Scale(30f))), 13f, new Color(180, 190, 204));
                    if (unread > 0)
                    {
                        Rectangle badge = new Rectangle(row.Right - badgeSize - ui.Scale(10f), row.Y + (row.Height - badgeSize) / 2, badgeSize, badgeSize);
                        ui.FillRounded(badge, new Color(229, 92, 92), ui.Scale(10f));
                        // Counts above 9 show as "9+" so the text fits inside the round badge.
                        ui.DrawCenteredText((unread > 9) ? "9+" : unread.ToString(), badge, 11f, Color.White);
                    }
                    if (pressedMessageId == thread.PeerId && !isLongPressed && pointerDown && hovered)
                    {
                        // Fills a bar under the pressed row over 0.5 seconds. After holding for
                        // 0.25 seconds, the bar spans half the row.
                        float progress = Math.Clamp((elapsedSeconds - pressStartTime) / 0.5f, 0f, 1f);
                        ui.FillRounded(new Rectangle(row.X + ui.Scale(1f), row.Bottom - ui.Scale(4f), (int)((float)(row.Width - ui.Scale(2f)) * progress), ui.Scale(3f)), UiRenderer.Accent(210), ui.Scale(2f));
                    }
                    // Row input is frozen while the delete confirmation is showing.
                    if (pendingDeleteId == 0L)
                    {
                        bool pressedInside = UiRenderer.Contains(row, clickPosition) && UiRenderer.Contains(listArea, clickPosition);
                        // A release over the row opens the thread, unless this same press already
                        // turned into a long press. In both cases the press state is cleared.
                        if (clickPending && hovered)
                        {
                            clickPending = false;
                            bool wasLongPress = pressedMessageId == thread.PeerId && isLongPressed;
                            pressedMessageId = 0L;
                            isLongPressed = false;
                            if (!wasLongPress)
                            {
                                OpenPeerThread(thread.PeerId, thread.PeerName, false);
                            }
                        }
                        else if (pointerDown && pressedInside && hovered)
                        {
                            // The first frame of a press on a row starts the timer. After 0.5
                            // seconds held, the row queues the delete dialog, and only once per
                            // press, because isLongPressed is checked.
                            if (pressedMessageId != thread.PeerId)
                            {
                                pressedMessageId = thread.PeerId;
                                pressStartTime = elapsedSeconds;
                                isLongPressed = false;
                            }
                            else if (!isLongPressed && elapsedSeconds - pressStartTime >= 0.5f)
                            {
                                isLongPressed = true;
                                pendingDeleteId = thread.PeerId;
                                pendingDeleteName = thread.PeerName;
                            }
                        }
                        else if (pressedMessageId == thread.PeerId && (!pointerDown || !hovered))
                        {
                            pressedMessageId = 0L;
                            isLongPressed = false;
                        }
                    }
                }
            }
            ui.PopClip(previousClip);
            int buttonHeight = ui.Scale(42f);
            int buttonWidth = (listWidth - ui.Scale(10f)) / 2;
            int buttonY = bounds.Bottom - buttonHeight - ui.Scale(12f);
            if (ui.Button(new Rectangle(listX, buttonY, buttonWidth, buttonHeight), Localize("닫기"), 15f))
            {
                screen = ScreenState.GroupAPrimary;
            }
            if (ui.Button(new Rectangle(listX + buttonWidth + ui.Scale(10f), buttonY, buttonWidth, buttonHeight), Localize("새 쪽지"), 15f))
            {
                StartNewMessage();
            }
        }
        /// <summary>
        /// Modal confirmation, drawn only while a thread is queued for deletion.
        /// </summary>
        private void DrawDeleteDialog(Viewport viewport)
        {
            if (pendingDeleteId == 0L)
            {
                return;
            }
            ui.DimScreen(viewport, (byte)120);
            int width = ui.Scale(320f);
            int height = ui.Scale(188f);
            Rectangle dialog = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
            ui.DrawWindowFrame(dialog);
            ui.DrawCenteredText(Localize("대화 삭제"), new Rectangle(dialog.X, dialog.Y + ui.Scale(16f), dialog.Width, ui.Scale(28f)), 18f, UiRenderer.TitleColor);
            ui.DrawCenteredText(LocalizeFormat("'{0}' 님과의", new object[] { pendingDeleteName }), new Rectangle(dialog.X, dialog.Y + ui.Scale(58f), dialog.Width, ui.Scale(24f)), 15f, Color.White);
            ui.DrawCenteredText(Localize("대화를 삭제할까요?"), new Rectangle(dialog.X, dialog.Y + ui.Scale(82f), dialog.Width, ui.Scale(24f)), 15f, Color.White);
            int left = dialog.X + ui.Scale(16f);
            int innerWidth = dialog.Width - ui.Scale(32f);
            int buttonHeight = ui.Scale(46f);
            int buttonWidth = (innerWidth - ui.Scale(10f)) / 2;
            int buttonY = dialog.Bottom - buttonHeight - ui.Scale(14f);
            // Both buttons clear clickPending, so this click is consumed by the dialog.
            if (ui.Button(new Rectangle(left, buttonY, buttonWidth, buttonHeight), Localize("취소"), 15f))
            {
                pendingDeleteId = 0L;
                clickPending = false;
            }
            if (ui.Button(new Rectangle(left + buttonWidth + ui.Scale(10f), buttonY, buttonWidth, buttonHeight), Localize("삭제"), 15f))
            {
                DeleteThread(pendingDeleteId);
                pendingDeleteId = 0L;
                clickPending = false;
            }
        }
        /// <summary>
        /// Removes a conversation on the server and locally. A zero id means nothing is queued, so
        /// the method returns early.
        /// </summary>
        private void DeleteThread(long threadId)
        {
            if (threadId == 0L) {
                return;
            }
            // The unread count must be read before RemoveThread, while the messages still exist.
            // The global counter is lowered by that amount, and never below 0.
            int unread = conversations.CountUnread(threadId);
            if (unread > 0) {
                unreadCount = Math.Max(0, unreadCount - unread);
            }

            connection?.DeleteThread(threadId);
            conversations.RemoveThread(threadId);
        }
        /// <summary>
        /// Colors an input frame by state, where focus takes precedence over hover and hover over
        /// idle.
        /// </summary>
        private void DrawStateFrame(Rectangle bounds, bool focused, bool hovered)
        {
            ui.FillRounded(bounds, (focused ? UiRenderer.Accent(132) : (hovered ? UiRenderer.Accent(92) : UiRenderer.Border(66))), ui.Scale(6f));
            ui.FillGradient(new Rectangle(bounds.X + ui.Scale(1f), bounds.Y + ui.Scale(1f), bounds.Width - ui.Scale(2f), bounds.Height - ui.Scale(2f)), (focused ? UiRenderer.Rgba(12, 40, 60, 178) : (hovered ? UiRenderer.Rgba(14, 34, 52, 164) : UiRenderer.Rgba(10, 18, 30, 144))), (focused ? UiRenderer.Rgba(5, 20, 34, 168) : (hovered ? UiRenderer.Rgba(7, 19, 32, 154) : UiRenderer.Rgba(5, 10, 20, 134))), ui.Scale(5f), (byte)((!focused) ? (hovered ? 8 : 3) : 8));
        }
        /// <summary>
        /// Incoming bubbles get a flat shaded fill. Your own bubbles get an accent border with a
        /// gradient inside.
        /// </summary>
        private void DrawPanelFrame(Rectangle bounds, bool isMine)
        {
            if (!isMine)
            {
                ui.FillRounded(bounds, UiRenderer.Shade(205), ui.Scale(9f));
                return;
            }
            ui.FillRounded(bounds, UiRenderer.Accent(72), ui.Scale(9f));
            Rectangle inner = new Rectangle(bounds.X + ui.Scale(1f), bounds.Y + ui.Scale(1f), bounds.Width - ui.Scale(2f), bounds.Height - ui.Scale(2f));
            ui.FillGradient(inner, UiRenderer.Rgba(12, 46, 70, 184), UiRenderer.Rgba(5, 22, 38, 176), ui.Scale(8f), (byte)4);
        }
        /// <summary>
        /// Draws the open conversation as chat bubbles, with your own messages aligned right. The
        /// list follows new messages while it is scrolled to the bottom, and otherwise shows a
        /// counter of new messages below.
        /// </summary>
        private void DrawThreadView(Rectangle bounds)
        {
            // Viewing the thread marks its incoming unread messages as read. Because IsRead is set
            // at once, each message lowers unreadCount and sends MarkRead only one time, even
            // though this runs every frame.
            foreach (MessageItem message in conversations.Messages)
            {
                if (message.PeerId == currentThreadId && !message.IsRead && !message.IsMine)
                {
                    message.IsRead = true;
                    if (unreadCount > 0) {
                        unreadCount--;
                    }
                    connection?.MarkRead(message.Id);
                }
            }
            int width = bounds.Width;
            int backWidth = ui.Scale(62f);
            // When backAsClose is set, the button closes the whole dialog. Otherwise it returns to
            // the inbox.
            if (ui.Button(new Rectangle(bounds.X + ui.Scale(10f), bounds.Y + ui.Scale(10f), backWidth, ui.Scale(30f)), (backAsClose ? Localize("닫기") : Localize("뒤로")), 13f))
            {
                if (backAsClose)
                {
                    ReturnToInbox();
                    return;
                }
                ShowInbox();
                return;
            }
            ui.DrawCenteredText(threadTitle, new Rectangle(bounds.X + ui.Scale(64f), bounds.Y + ui.Scale(12f), width - ui.Scale(128f), ui.Scale(26f)), 18f, UiRenderer.TitleColor);
            int left = bounds.X + ui.Scale(14f);
            int innerWidth = width - ui.Scale(28f);
            int top = bounds.Y + ui.Scale(48f);
            int inputHeight = ui.Scale(44f);
            int inputY = bounds.Bottom - inputHeight - ui.Scale(12f);
            int listBottom = inputY - ui.Scale(8f);
            Rectangle listArea = new Rectangle(left, top, innerWidth, listBottom - top);
            List<MessageItem> messages = conversations.GetMessages(currentThreadId);
            // Bubbles are at most 74% of the inner width. Text width is the measured width plus 2,
            // capped at that maximum minus 20 and never below 20. With an inner width of 332, the
            // maximum is 245, so a message measuring 60 gets a text width of 62 and a bubble 82
            // wide.
            int maxBubbleWidth = (int)((float)innerWidth * 0.74f);
            int bubblePadding = ui.Scale(8f);
            int bubbleGap = ui.Scale(6f);
            List<(MessageItem, int, int, int)> layouts = new List<(MessageItem, int, int, int)>(messages.Count);
            int contentHeight = 0;
            foreach (MessageItem message in messages)
            {
                int textWidth = Math.Min(maxBubbleWidth - ui.Scale(20f), (int)ui.MeasureWidth(message.Text, 13f) + ui.Scale(2f));
                if (textWidth < ui.Scale(20f))
                {
                    textWidth = ui.Scale(20f);
                }
                int textHeight = (int)ui.MeasureWrappedHeight(message.Text, textWidth, 13f);
                int bubbleHeight = textHeight + bubblePadding * 2;
                layouts.Add((message, textWidth, textHeight, bubbleHeight));
                contentHeight += bubbleHeight + bubbleGap;
            }
            // Removes the gap after the last bubble, which counted one gap too many in the loop.
            if (contentHeight > 0)
            {
                contentHeight -= bubbleGap;
            }
            // Opening a different thread forces a jump to the newest message.
            if (lastThreadId != currentThreadId)
            {
                lastThreadId = currentThreadId;
                scrollOffset4 = float.MaxValue;
            }
            float maxScroll = Math.Max(0f, (float)(contentHeight - listArea.Height));
            // Uses the previous frame's maximum scroll with a 4-pixel tolerance. If lastScrollMax
            // was 300 and the offset is 298, the view counts as at the bottom, so when a new
            // message raises the maximum to 360, the offset follows to 360. Otherwise the new
            // messages add to the badge.
            bool atBottom = scrollOffset4 >= lastScrollMax - ui.Scale(4f);
            int added = Math.Max(0, messages.Count - lastMessageCount);
            if (atBottom)
            {
                scrollOffset4 = maxScroll;
                newBelowCount = 0;
            }
            else
            {
                newBelowCount += added;
            }
            lastMessageCount = messages.Count;
            lastScrollMax = maxScroll;
            ui.HandleScroll(52200, listArea, (float)contentHeight, ref scrollOffset4);
            // Scrolling down to the bottom by hand also clears the badge.
            if (scrollOffset4 >= maxScroll - ui.Scale(4f))
            {
                newBelowCount = 0;
            }
            if (newBelowCount > 0 && ui.Button(new Rectangle(bounds.Right - ui.Scale(62f), bounds.Y + ui.Scale(10f), ui.Scale(52f), ui.Scale(30f)), "↓ " + newBelowCount, 12f))
            {
                scrollOffset4 = maxScroll;
                newBelowCount = 0;
            }
            // Content shorter than the list area is anchored to its bottom edge, like a chat.
            // Longer content starts at the top minus the scroll offset.
            int bubbleY = ((maxScroll <= 0f) ? (listBottom - contentHeight) : listArea.Y - (int)scrollOffset4);
            Rectangle previousClip = ui.PushClip(listArea);
            foreach (var layout in layouts)
            {
                MessageItem message = layout.Item1;
                int textWidth = layout.Item2;
                int textHeight = layout.Item3;
                int bubbleHeight = layout.Item4;
                int bubbleWidth = textWidth + ui.Scale(20f);
                int bubbleX = (message.IsMine ? (left + innerWidth - bubbleWidth) : left);
                Rectangle bubble = new Rectangle(bubbleX, bubbleY, bubbleWidth, bubbleHeight);
                if (bubble.Bottom >= listArea.Y && bubble.Y <= listArea.Bottom)
                {
                    DrawPanelFrame(bubble, message.IsMine);
                    ui.DrawTextInRect(message.Text, new Rectangle(bubble.X + ui.Scale(10f), bubble.Y + bubblePadding, textWidth, textHeight), 13f, Color.White);
                    // allowAutoEquip works as a one-shot tap flag here. A tap on a visible bubble
                    // copies its text and clears the flag, so one tap copies only one message.
                    if (allowAutoEquip && UiRenderer.Contains(bubble, pointerPosition) && UiRenderer.Contains(listArea, pointerPosition))
                    {
                        allowAutoEquip = false;
                        CopyMessageText(message.Text);
                    }
                }
                bubbleY += bubbleHeight + bubbleGap;
            }
            ui.PopClip(previousClip);
            if (messages.Count == 0)
            {
                ui.DrawCenteredText(Localize("첫 쪽지를 보내보세요"), new Rectangle(bounds.X, (top + listBottom) / 2, width, ui.Scale(22f)), 13f, new Color(150, 160, 172));
            }
            int sendWidth = ui.Scale(64f);
            Rectangle inputBox = new Rectangle(left, inputY, innerWidth - sendWidth - ui.Scale(8f), inputHeight);
            bool inputHovered = UiRenderer.Contains(inputBox, pointerPosition);
            DrawStateFrame(inputBox, isDialogOpen2, inputHovered);
            float textX = inputBox.X + ui.Scale(10f);
            float textY = inputBox.Y + ui.Scale(13f);
            DrawEditableText(filterField, isDialogOpen2, textX, textY, 14f, Localize("메시지 입력"), new Color(120, 130, 145), inputBox);
            // A click in the input box gives the body focus and moves the caret to the clicked x
            // position.
            if (clickPending & inputHovered)
            {
                if (!isDialogOpen2)
                {
                    FocusMessageInput();
                }
                clickPending = false;
                SetCaretAtPoint(filterField, textX, pointerPosition.X, 14f);
            }
            // While a send is in progress, the label changes and further presses are ignored.
            if (ui.Button(new Rectangle(inputBox.Right + ui.Scale(8f), inputY, sendWidth, inputHeight), ((!IsMailPending()) ? Localize("전송") : Localize("전송 중")), 13f) && !IsMailPending())
            {
                SendPeerMessage();
            }
        }
        /// <summary>
        /// Copies text to the clipboard and shows a notice saying whether the copy worked. Empty
        /// text is ignored.
        /// </summary>
        internal void CopyMessageText(string text)
        {
            if (text.Length == 0)
            {
                return;
            }
            ShowNotice((TrySetClipboard(text) ? Localize("쪽지를 복사했어요") : Localize("이 기기에서는 복사를 지원하지 않아요")), null);
        }
        /// <summary>
        /// Lays out the compose form from top to bottom. An editable nickname box appears only in
        /// nickname mode, and session mode shows the recipient as fixed text.
        /// </summary>
        private void DrawComposeView(Rectangle bounds)
        {
            int width = bounds.Width;
            ui.DrawCenteredText(Localize("새 쪽지"), new Rectangle(bounds.X, bounds.Y + ui.Scale(12f), width, ui.Scale(28f)), 19f, UiRenderer.TitleColor);
            int left = bounds.X + ui.Scale(18f);
            int innerWidth = width - ui.Scale(36f);
            int y = bounds.Y + ui.Scale(50f);
            if (hasRecipientName)
            {
                ui.DrawText(Localize("받는 사람 (닉네임)"), new Vector2((float)left, (float)y), 12f, new Color(160, 172, 188));
                y += ui.Scale(19f);
                Rectangle recipientBox = new Rectangle(left, y, innerWidth, ui.Scale(38f));
                bool recipientHovered = UiRenderer.Contains(recipientBox, pointerPosition);
                DrawStateFrame(recipientBox, hasUnread, recipientHovered);
                float recipientX = recipientBox.X + ui.Scale(10f);
                float recipientY = recipientBox.Y + ui.Scale(9f);
                DrawEditableText(recipientInput, hasUnread, recipientX, recipientY, 14f, Localize("닉네임 입력"), new Color(120, 130, 145), recipientBox);
                if (clickPending & recipientHovered)
                {
                    if (!hasUnread)
                    {
                        FocusRecipientInput();
                    }
                    clickPending = false;
                    SetCaretAtPoint(recipientInput, recipientX, pointerPosition.X, 14f);
                }
                y += ui.Scale(46f);
            }
            else
            {
                ui.DrawText(LocalizeFormat("받는 사람 :  {0}", new object[] { recipientInput.Text }), new Vector2((float)left, (float)y), 14f, new Color(200, 210, 224));
                y += ui.Scale(28f);
            }
            int buttonHeight = ui.Scale(44f);
            int buttonY = bounds.Bottom - buttonHeight - ui.Scale(12f);
            // The body box takes all remaining height, from the current y down to 10 pixels above
            // the buttons.
            Rectangle bodyBox = new Rectangle(left, y, innerWidth, buttonY - ui.Scale(10f) - y);
            bool bodyHovered = UiRenderer.Contains(bodyBox, pointerPosition);
            DrawStateFrame(bodyBox, isDialogOpen2, bodyHovered);
            Rectangle textArea = new Rectangle(bodyBox.X + ui.Scale(10f), bodyBox.Y + ui.Scale(8f), bodyBox.Width - ui.Scale(20f), bodyBox.Height - ui.Scale(16f));
            DrawFieldContents(filterField, isDialogOpen2, textArea, 14f, Localize("내용을 입력하세요"), new Color(120, 130, 145));
            if (clickPending & bodyHovered)
            {
                if (!isDialogOpen2)
                {
                    FocusMessageInput();
                }
                clickPending = false;
                // The body can span several lines, so the caret is placed from both x and y.
                SetCaretAtRect(filterField, textArea, pointerPosition.X, pointerPosition.Y, 14f);
            }
            int buttonWidth = (innerWidth - ui.Scale(10f)) / 2;
            if (ui.Button(new Rectangle(left, buttonY, buttonWidth, buttonHeight), (backAsClose ? Localize("닫기") : Localize("취소")), 15f))
            {
                if (backAsClose)
                {
                    ReturnToInbox();
                }
                else
                {
                    ShowInbox();
                }
            }
            if (ui.Button(new Rectangle(left + buttonWidth + ui.Scale(10f), buttonY, buttonWidth, buttonHeight), ((!IsMailPending()) ? Localize("보내기") : Localize("전송 중")), 15f) && !IsMailPending())
            {
                SendNewMessage();
            }
        }
        /// <summary>
        /// Makes a single-line preview: each newline becomes a space and each carriage return is
        /// removed. For example, "hi\r\nthere" becomes "hi there". Longer text is cut to maxLength
        /// by UiRenderer.Truncate and gets an ellipsis.
        /// </summary>
        private static string TrimPreview(string text, int maxLength)
        {
            text = text.Replace('\n', ' ').Replace("\r", "");
            if (text.Length <= maxLength)
            {
                return text;
            }
            return UiRenderer.Truncate(text, maxLength) + "…";
        }

        // 받은 쪽지 — 상단 토스트로 표시한다. 약 5초가 지나면 사라진다
        private void ShowNotification(long threadId, string title, string body)
        {
            // No toast appears when notifications are off, or when the sender's thread is already
            // open on screen. A threadId of 0 means a general toast, which is always allowed when
            // notifications are on.
            if (!notificationsEnabled || threadId != 0L && screen == ScreenState.GroupDSecondary && !isComposing && currentThreadId == threadId)
            {
                return;
            }
            toastThreadId = threadId;
            toastTitle = ((string.IsNullOrWhiteSpace(title)) ? Localize("쪽지") : title.Trim());
            toastBody = TrimPreview((body ?? "").Trim(), 46);
            toastIsGeneral = threadId == 0L;
            // toastDuration keeps the total time and cameraZoom the time remaining. Starting both
            // at 5.2 makes the elapsed time zero, so the fade-in starts from the beginning.
            toastDuration = 5.2f;
            cameraZoom = 5.2f;
        }

        // 받은 쪽지함 응답 — 읽지 않은 쪽지가 있으면 메시지함을 안내하는 토스트 표시
        private void ShowUnreadSummary(int count)
        {
            // Shows a general toast about unread notes. Tapping it opens the inbox, because
            // toastThreadId is 0.
            if (!notificationsEnabled || count <= 0)
            {
                return;
            }
            toastThreadId = 0L;
            toastTitle = Localize("쪽지함");
            toastBody = ((count == 1) ? Localize("읽지 않은 쪽지가 있어요") : LocalizeFormat("읽지 않은 쪽지 {0}개", new object[] { count }));
            toastIsGeneral = true;
            toastDuration = 5.2f;
            cameraZoom = 5.2f;
        }
        /// <summary>
        /// Counts the toast's remaining time down to zero. At zero it clears toastBounds, so
        /// TryOpenToast stops hit-testing a toast that is gone.
        /// </summary>
        private void TickToast(float deltaSeconds)
        {
            if (cameraZoom <= 0f)
            {
                return;
            }
            cameraZoom = Math.Max(0f, cameraZoom - deltaSeconds);
            if (cameraZoom <= 0f)
            {
                toastBounds = Rectangle.Empty;
            }
        }

        // 쪽지 토스트 — 누르면 대화창을 연다
        private bool TryOpenToast(bool released)
        {
            // Taps are ignored in the last 0.12 seconds, while the toast is nearly faded out.
            if (cameraZoom <= 0.12f || toastBounds.IsEmpty)
            {
                return false;
            }
            if (!UiRenderer.Contains(toastBounds, pointerPosition))
            {
                return false;
            }
            if (!released)
            {
                return false;
            }
            // Counts as a tap only if the pointer moved at most 8 scaled pixels between press and
            // release, with the scale floored at 0.5. At scale 2 the limit is 16 pixels.
            if (Vector2.Distance(pointerPosition, clickPosition) > 8f * Math.Max(0.5f, ui.GetScale()))
            {
                return false;
            }
            // General toasts open the inbox, and thread toasts open that peer's conversation.
            // Returning true lets the caller treat the input as used.
            if (toastIsGeneral || toastThreadId == 0L)
            {
                ShowInbox();
            }
            else
            {
                OpenPeerThread(toastThreadId, toastTitle, false);
            }
            cameraZoom = 0f;
            toastBounds = Rectangle.Empty;
            return true;
        }
        private void DrawToast(Viewport viewport)
        {
            if (cameraZoom <= 0f)
            {
                return;
            }
            OpacityHolder fade;
            // Fades in over the first 0.18 seconds with easing and fades out linearly over the
            // last 0.2 seconds, and the smaller value wins. With 0.1 seconds left, fadeOut is 0.5.
            float fadeIn = EaseOutCubic2(Math.Clamp(Math.Max(0f, toastDuration - cameraZoom) / 0.18f, 0f, 1f));
            float fadeOut = Math.Clamp(cameraZoom / 0.2f, 0f, 1f);
            fade.Opacity = Math.Min(fadeIn, fadeOut);
            if (fade.Opacity <= 0.01f)
            {
                return;
            }
            // Width is clamped between 220 and 328 scaled pixels, following the viewport minus
            // margins. A 300-pixel-wide viewport gives max(220, 272) = 272.
            int toastWidth = Math.Min(ui.Scale(328f), Math.Max(ui.Scale(220f), viewport.Width - ui.Scale(28f)));
            int toastHeight = ui.Scale(68f);
            int margin = ui.Scale(14f);
            bool portrait = viewport.Height >= viewport.Width;
            // On mobile in landscape, the safe-area insets keep the toast clear of screen cutouts
            // at the sides.
            int minX = margin + (int)(IsMobilePlatform() && !portrait ? Layout2.SafeAreaLeft : 0f);
            int maxX = viewport.Width - margin - (int)(IsMobilePlatform() && !portrait ? Layout2.SafeAreaRight : 0f) - toastWidth;
            // The Math.Max keeps the clamp valid when the viewport is narrower than the toast plus
            // its margins.
            int x = Math.Clamp((viewport.Width - toastWidth) / 2, minX, Math.Max(minX, maxX));
            int topInset = (int)(IsMobilePlatform() ? Layout2.SafeAreaTop : FallbackZoom());
            // The toast slides down by up to 8 pixels as its opacity rises.
            int y = Math.Max(margin + topInset, ui.Scale(16f)) - (int)((1f - fade.Opacity) * ui.Scale(8f));
            Rectangle toast = new Rectangle(x, y, toastWidth, toastHeight);
            // Stored on every drawn frame so that TryOpenToast hit-tests the toast where it
            // actually appears.
            toastBounds = toast;
            bool hovered = UiRenderer.Contains(toast, pointerPosition);
            if (hovered)
            {
                ui.HandCursor = true;
            }
            int radius = ui.Scale(11f);
            ui.FillRounded(new Rectangle(toast.X + ui.Scale(2f), toast.Y + ui.Scale(4f), toast.Width, toast.Height), UiRenderer.Rgba(0, 0, 0, ScaleToPixels(58, ref fade)), radius);
            ui.FillRounded(toast, (hovered ? UiRenderer.Accent(ScaleToPixels(132, ref fade)) : UiRenderer.Border(ScaleToPixels(74, ref fade))), radius);
            Rectangle inner = new Rectangle(toast.X + ui.Scale(1f), toast.Y + ui.Scale(1f), toast.Width - ui.Scale(2f), toast.Height - ui.Scale(2f));
            ui.FillGradient(inner, (hovered ? UiRenderer.Rgba(9, 34, 54, ScaleToPixels(214, ref fade)) : UiRenderer.Rgba(8, 18, 32, ScaleToPixels(198, ref fade))), (hovered ? UiRenderer.Rgba(6, 78, 104, ScaleToPixels(214, ref fade)) : UiRenderer.Rgba(5, 34, 56, ScaleToPixels(190, ref fade))), Math.Max(1, radius - ui.Scale(1f)), (byte)ScaleToPixels((hovered ? 16 : 8), ref fade));
            int iconSize = ui.Scale(32f);
            Rectangle iconRect = new Rectangle(inner.X + ui.Scale(11f), inner.Y + (inner.Height - iconSize) / 2, iconSize, iconSize);
            DrawBubble(iconRect, hovered, ScaleToPixels(255, ref fade));
            int textX = iconRect.Right + ui.Scale(10f);
            int buttonWidth = ui.Scale(52f);
            float textWidth = (float)(inner.Right - buttonWidth - textX);
            // Thread toasts format the sender name into a note title, while general toasts show
            // their title as is.
            string title = (toastIsGeneral ? toastTitle : LocalizeFormat("쪽지 · {0}", new object[] { toastTitle }));
            ui.DrawText(ui.Ellipsize(title, textWidth, 12.5f), new Vector2((float)textX, (float)(inner.Y + ui.Scale(10f))), 12.5f, new Color(194, 242, 255), ScaleToPixels(255, ref fade));
            ui.DrawText(ui.Ellipsize((toastBody.Length > 0) ? toastBody : Localize("새 쪽지가 도착했어요"), textWidth, 13.5f), new Vector2((float)textX, (float)(inner.Y + ui.Scale(34f))), 13.5f, new Color(232, 242, 248), ScaleToPixels(255, ref fade));
            Rectangle buttonRect = new Rectangle(inner.Right - buttonWidth + ui.Scale(4f), inner.Y + ui.Scale(20f), buttonWidth - ui.Scale(12f), ui.Scale(28f));
            ui.FillRounded(buttonRect, (hovered ? UiRenderer.Accent(ScaleToPixels(104, ref fade)) : UiRenderer.Border(ScaleToPixels(52, ref fade))), ui.Scale(14f));
            ui.DrawTextInRect(Localize("보기"), buttonRect, 12f, new Color(232, 250, 255), ScaleToPixels(255, ref fade));
        }
    }
}

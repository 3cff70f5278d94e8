/*
 * Messaging window. The left list shows one row per peer, built from a flat list of QuestEntry
 * notes, and the nested NoteListPanel on the right shows the open peer's notes as chat bubbles.
 * LoadNotes replaces the notes and rebuilds the peer list. Choosing a peer by list, recipient box
 * or SelectNote sets selectedPeerNo and redraws the conversation, while ClearSelection or an
 * unmatched typed name stages an id or a name instead. Sending, deleting, copying and the unread
 * check all reach the game through ClassicWindowHost.EnqueueUiAction, using values captured before
 * queuing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Launcher;
using Canvas;
using App;
using Controls;
using App.Scrolling;
using App.Panels;
#pragma warning disable CA1416

namespace Views
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal sealed partial class NoteMessage : FormBase
    {
        private static readonly Color PanelBackColor = Color.FromArgb(37, 37, 37);
        /// <summary>
        /// Every note across all peers, in the order LoadNotes received them. The peer rows and
        /// each conversation are derived from this list.
        /// </summary>
        private List<QuestEntry> notes;
        /// <summary>
        /// L, LoadNotes and M treat 0 as the value for no open peer.
        /// </summary>
        private long selectedPeerNo;
        private string selectedPeerName;
        /// <summary>
        /// Staged recipients that apply only while no peer is open. ClearSelection sets targetId,
        /// and ApplyRecipient sets targetName when the typed name matches no note.
        /// </summary>
        private int targetId;
        private string targetName;
        private readonly ItemListBox peerList;
        private readonly global::App.Scrolling.Label headerLabel;
        private readonly global::App.Scrolling.Label peerLabel;
        private readonly global::App.Scrolling.Label infoLabel;
        private readonly CharacterTextField recipientBox;
        private readonly CharacterTextField composeBox;
        private readonly ImageButton primaryButton;
        private readonly ImageButton secondaryButton;
        private readonly NoteListPanel noteList;
        private bool initialized;
        /// <summary>
        /// Peer-list menu with a single delete item that removes the conversation of the peer
        /// selected at the time of the click.
        /// </summary>
        private readonly MenuHost contextMenu;
        private readonly FontSpec regularFont;
        private readonly FontSpec boldFont;

        /// <summary>
        /// Peer list on the left; on the right the recipient box, the bubble view and the compose
        /// box with its send button. Right-clicking a peer offers to delete that conversation.
        /// </summary>
        public NoteMessage()
        {
            this.Text = "쪽지";
            this.notes = new List<QuestEntry>();
            this.selectedPeerName = "";
            this.targetName = "";
            // Both fonts are also handed to NoteListPanel, which draws sender names with boldFont
            // and bodies with regularFont.
            this.regularFont = new FontSpec("맑은 고딕", 9f, global::App.GraphicsUnit.a, global::App.FontStyle.b, (byte) 129);
            this.boldFont = new FontSpec("맑은 고딕", 9f, global::App.GraphicsUnit.A, global::App.FontStyle.b, (byte) 129);
            this.headerLabel = new global::App.Scrolling.Label { Text = "대화 상대" };
            this.peerList = new ItemListBox();
            this.peerLabel = new global::App.Scrolling.Label();
            this.infoLabel = new global::App.Scrolling.Label { Text = "받는 사람" };
            this.recipientBox = new CharacterTextField();
            // The panel receives the form's ScaleFactor so its own paddings, radius and scroll
            // step scale the same way as the form.
            this.noteList = new NoteListPanel(this.ScaleFactor, this.regularFont, this.boldFont);
            this.composeBox = new CharacterTextField();
            // This places the send button at (488, 402) with size 72 by 26, just right of the
            // compose box, which ends at x 480.
            this.primaryButton = this.CreateButton("보내기", 488, 402, 72, 26, Color.FromArgb(76, 175, 80), () => this.OnSendClick(this, EventArgs.Empty));
            this.secondaryButton = this.CreateButton("새 쪽지", 8, 402, 140, 26, Color.FromArgb(70, 70, 70), this.ResetSearch);
            // All numbers are unscaled units inside the 568 by 436 client area set at the end of
            // the constructor.
            Place(this.headerLabel, 8, 8, 140, 20);
            Place(this.peerList, 8, 30, 140, 364);
            Place(this.infoLabel, 156, 8, 70, 20);
            Place(this.recipientBox, 228, 6, 200, 24);
            Place(this.peerLabel, 436, 8, 124, 20);
            Place(this.noteList, 156, 36, 404, 358);
            Place(this.composeBox, 156, 402, 324, 26);
            ((Control2) this).Controls.Add(this.primaryButton);
            ((Control2) this).Controls.Add(this.secondaryButton);
            foreach (var label in new[] { this.headerLabel, this.peerLabel, this.infoLabel })
            {
                ((Control2) label).SetPadding(Color.White);
                ((Control2) label).Font = this.boldFont;
            }
            // OnPeerSelected and OnPeerClicked both read the list's current item and call
            // SelectNote, so either event opens the peer the same way.
            this.peerList.SetMargin(new EventHandler(this.OnPeerSelected));
            ((Control2) this.peerList).SetMargin(new EventHandler(this.OnPeerClicked));
            // Rows are notes; each shows its peer's name.
            this.peerList.SetMargin(ListBoxStyle.OwnerDraw);
            // Index -1 and items that are not notes get only the background. Text uses the row's
            // own font, fore colour and bounds.
            this.peerList.SetMargin(new ItemPaintHandler((sender, e) =>
            {
                e.DrawBackground();
                if (e.Index() >= 0 && this.peerList.get_Items().GetItemAt(e.Index()) is QuestEntry entry)
                    global::App.TextPainter.DrawText(e.Graphics(), entry.PeerName, e.Font(), e.Bounds(), e.ForeColor(), Capabilities.Append | Capabilities.Import);
            }));
            this.peerList.AddMouseUp(this.OnPeerMouseUp);
            this.recipientBox.AddKeyDown(this.OnRecipientKeyDown);
            this.composeBox.AddKeyDown(this.OnComposeKeyDown);
            this.contextMenu = new MenuHost();
            var delete = new MenuButton("대화 삭제");
            // The peer number is read when the item is clicked, not when the menu is built, so
            // deletion follows whichever peer is selected by then.
            delete.Click += (sender, e) => { long peer = this.selectedPeerNo; ClassicWindowHost.EnqueueUiAction(new Action<MainGame>(game => game.RemoveById(peer))); };
            this.contextMenu.Items.Add(delete);
            ((Control2) this).SetMargin(PanelBackColor);
            this.initialized = true;
            // Sets the empty peer label and leaves the send button disabled, since no peer, id or
            // name is staged yet.
            this.L();
            this.SetClientSize(this.ScaleValue(568), this.ScaleValue(436));

            // Scales both position and size by the form's factor before adding the control, so
            // every child keeps the same proportions at any scale.
            void Place(Control2 control, int x, int y, int width, int height)
            {
                control.SetPadding(this.ScalePoint(x, y));
                control.SetMargin(this.ScaleSize(width, height));
                ((Control2) this).Controls.Add(control);
            }
        }

        /// <summary>
        /// The width and height arguments go to ScalePoint and so give the location; x and y go to
        /// ScaleSize and give the size. The result is a flat, non-selectable button whose click
        /// runs onClick.
        /// </summary>
        private ImageButton CreateButton(string text, int width, int height, int x, int y, Color backColor, Action onClick)
        {
            ImageButton button = new ImageButton();
            ((Control2) button).Text = text;
            ((Control2) button).SetPadding(this.ScalePoint(width, height));
            ((Control2) button).SetMargin(this.ScaleSize(x, y));
            button.SetFlatStyle(Phase.Init);
            ((Control2) button).SetPadding(Color.White);
            ((Control2) button).SetMargin(backColor);
            button.B(false);
            ((Control2) button).SetMargin(Cursors.PointingHand());
            ((Control2) button).SetCanSelect(false);
            ((Control2) button).Font = new FontSpec("맑은 고딕", 9f, global::App.GraphicsUnit.a, global::App.FontStyle.b, (byte) 129);
            button.Accent().SetBorderSize(0);
            ((Control2) button).SetMargin(new EventHandler((sender, e) => onClick.Invoke()));
            return button;
        }

        /// <summary>
        /// Keeps one row per peer, namely the first note seen for that peer in list order, and
        /// reselects the open peer's row. For example, peers 5, 7, 5, 9 with peer 7 open give rows
        /// 5, 7, 9 and index 1. If the open peer is gone, the index stays -1 and nothing is
        /// selected.
        /// </summary>
        public void LoadNotes(List<QuestEntry> notes)
        {
            this.notes = notes;
            HashSet<long> seenPeers = new HashSet<long>();
            // GetTabIndex and GetCursor bracket the rebuild. OnPeerSelected is handed to
            // SetPadding before and to SetMargin after, the same pairing used wherever this class
            // changes the index itself.
            this.peerList.GetTabIndex();
            this.peerList.SetPadding(new EventHandler(this.OnPeerSelected));
            this.peerList.get_Items().Clear();
            int selectedIndex = -1;
            foreach (QuestEntry note in notes)
            {
                if (seenPeers.Add(note.PeerNo))
                {
                    if (note.PeerNo == this.selectedPeerNo)
                        selectedIndex = this.peerList.get_Items().Count;
                    this.peerList.get_Items().Add((object) note);
                }
            }
            this.peerList.SetPadding(selectedIndex);
            this.peerList.SetMargin(new EventHandler(this.OnPeerSelected));
            this.peerList.GetCursor();
            // The conversation is rebuilt even when the open peer has no notes left, which empties
            // the bubble view.
            if (this.selectedPeerNo != 0L)
                this.ShowConversation();
        }

        private void OnPeerSelected(object sender, EventArgs e)
        {
            QuestEntry selected = this.peerList.DefaultFont as QuestEntry;
            if ((object) selected != null)
                this.SelectNote(selected.PeerNo, selected.PeerName);
        }

        /// <summary>
        /// Opening a peer drops any staged id or name, so the next send goes by peer number.
        /// </summary>
        public void SelectNote(long peerNo, string peerName)
        {
            this.targetId = 0;
            this.targetName = "";
            // Only switching to a different peer pins the bubble view to the bottom. Reopening the
            // same peer keeps its scroll position, because layout moves the scroll only while
            // pinned.
            if (this.selectedPeerNo != peerNo)
                this.noteList.PinToBottom();
            this.selectedPeerNo = peerNo;
            this.selectedPeerName = peerName;
            // Selects the peer's row only if it is not already selected. A peer with no row leaves
            // the list selection unchanged.
            for (int i = 0; i < this.peerList.get_Items().Count; ++i)
            {
                QuestEntry entry = this.peerList.get_Items().GetItemAt(i) as QuestEntry;
                if ((object) entry != null && entry.PeerNo == peerNo && this.peerList.get_SelectedIndex() != i)
                {
                    this.peerList.SetPadding(new EventHandler(this.OnPeerSelected));
                    this.peerList.SetPadding(i);
                    this.peerList.SetMargin(new EventHandler(this.OnPeerSelected));
                    break;
                }
            }
            this.L();
            this.ShowConversation();
            // Clearing on each peer change keeps unsent text from carrying over to another
            // recipient.
            this.composeBox.ClearText();
        }

        /// <summary>
        /// Stages an id-based recipient. The name only appears in the peer label, targetId drives
        /// the send, and targetName is emptied so M takes the id branch. With id 0, all three
        /// checks in L fail and sending stays disabled.
        /// </summary>
        public void ClearSelection(int id, string name)
        {
            this.selectedPeerNo = 0L;
            this.selectedPeerName = name;
            this.targetId = id;
            this.targetName = "";
            this.peerList.SetPadding(new EventHandler(this.OnPeerSelected));
            this.peerList.SetPadding(-1);
            this.peerList.SetMargin(new EventHandler(this.OnPeerSelected));
            this.noteList.SetMargin(new List<QuestEntry>());
            this.L();
            this.composeBox.ClearText();
        }

        /// <summary>
        /// Used by the new-note button: empties the recipient box and puts the caret there for a
        /// fresh name.
        /// </summary>
        public void ResetSearch()
        {
            this.recipientBox.ClearText();
            this.recipientBox.Focus();
        }

        /// <summary>
        /// An exact, case-sensitive match against any note's PeerName opens that peer, and the
        /// first matching note decides the peer number. Otherwise the typed name is staged.
        /// </summary>
        private void ApplyRecipient()
        {
            string name = ((Control2) this.recipientBox).Text.Trim();
            // Blank or whitespace-only input just empties the box and leaves the selection and
            // staging untouched.
            if (name.Length == 0)
            {
                this.recipientBox.ClearText();
            }
            else
            {
                foreach (QuestEntry note in this.notes)
                {
                    if (string.Equals(note.PeerName, name, StringComparison.Ordinal))
                    {
                        this.SelectNote(note.PeerNo, note.PeerName);
                        this.recipientBox.ClearText();
                        return;
                    }
                }
                // No known peer has this name, so it is staged for a send by name with an empty
                // conversation. In this branch the recipient box keeps the typed text.
                this.selectedPeerNo = 0L;
                this.targetId = 0;
                this.targetName = name;
                this.selectedPeerName = name;
                this.peerList.SetPadding(new EventHandler(this.OnPeerSelected));
                this.peerList.SetPadding(-1);
                this.peerList.SetMargin(new EventHandler(this.OnPeerSelected));
                this.noteList.SetMargin(new List<QuestEntry>());
                this.L();
                this.composeBox.ClearText();
            }
        }

        /// <summary>
        /// Walks the notes from last to first, so bubbles appear in reverse of the stored order.
        /// Notes a, b, c, with a and c from the open peer, show c above a.
        /// </summary>
        private void ShowConversation()
        {
            List<QuestEntry> conversation = new List<QuestEntry>();
            for (int i = this.notes.Count - 1; i >= 0; --i)
            {
                if (this.notes[i].PeerNo == this.selectedPeerNo)
                    conversation.Add(this.notes[i]);
            }
            this.noteList.SetMargin(conversation);
            // Only a note that is both unread and from the peer triggers the game call. The local
            // user's own notes never do, and a single call covers the whole conversation.
            bool hasUnread = false;
            foreach (QuestEntry note in conversation)
            {
                if (!note.Read && !note.Mine)
                {
                    hasUnread = true;
                    break;
                }
            }
            if (hasUnread)
            {
                // Copies the field so the queued action targets the peer open now, even if the
                // selection changes before the action runs.
                long peerNo = this.selectedPeerNo;
                ClassicWindowHost.EnqueueUiAction(new Action<MainGame>(game => game.CompleteQuestById(peerNo)));
            }
        }

        /// <summary>
        /// Static so the nested panel's copy item can call it. The text reaches the game through
        /// the queue.
        /// </summary>
        private static void CopyText(string text)
        {
            ClassicWindowHost.EnqueueUiAction(new Action<MainGame>(game => game.CopyMessage(text)));
        }

        /// <summary>Shows who the next memo goes to; sending needs a peer, a target id or a typed name.</summary>
        private void L()
        {
            ((Control2) this.peerLabel).Text = this.selectedPeerName ?? "";
            // selectedPeerName only feeds the label and never enables sending on its own.
            this.primaryButton.SetEnabled(this.selectedPeerNo != 0L || this.targetId != 0 || this.targetName.Length > 0);
        }

        /// <summary>Sends the composed text to the open peer, else the staged id, else the typed name; the box clears once the game reports success.</summary>
        private void M()
        {
            // Returns without queuing when the trimmed text is empty or the button is disabled, so
            // the keyboard path follows the same rule as the button.
            string text = ((Control2) this.composeBox).Text.Trim();
            if (text.Length == 0 || !this.primaryButton.IsEnabledInHierarchy())
                return;
            // Recipient values are copied before queuing because the action runs later on the game
            // side, and the fields may change in between.
            long peer = this.selectedPeerNo;
            int id = this.targetId;
            string name = this.targetName, label = this.selectedPeerName;
            // The game's result is routed through this form's SetPadding before it touches the
            // compose box. On failure the text stays for another try.
            Action<bool> done = ok => this.SetPadding(() => { if (ok) this.composeBox.ClearText(); });
            ClassicWindowHost.EnqueueUiAction(new Action<MainGame>(game =>
            {
                if (peer != 0L) game.StartLongStringRequest(peer, label, text, done);
                else if (id != 0) game.StartIntStringRequest(id, text, done);
                else game.ShowMessage(name, text, done);
            }));
        }

        /// <summary>
        /// For the key matched by RootControl.b, the event is marked handled and the typed name is
        /// applied.
        /// </summary>
        private void OnRecipientKeyDown(object sender, MouseArgs2 e)
        {
            if (e.a() == RootControl.b)
            {
                e.Handled = true;
                this.ApplyRecipient();
            }
        }

        private void OnPeerClicked(object sender, EventArgs e)
        {
            QuestEntry selected = this.peerList.DefaultFont as QuestEntry;
            if ((object) selected != null)
                this.SelectNote(selected.PeerNo, selected.PeerName);
        }

        private void OnSendClick(object sender, EventArgs e)
        {
            this.M();
        }

        /// <summary>
        /// Acts only for the button matched by RenderOptions.Shadow. The row under the pointer is
        /// selected before the menu opens, and a point outside every row (index below 0) shows no
        /// menu.
        /// </summary>
        private void OnPeerMouseUp(object sender, MouseArgs e)
        {
            if (e.Button == RenderOptions.Shadow)
            {
                int index = this.peerList.SetPadding(e.c());
                if (index >= 0)
                {
                    this.peerList.SetPadding(index);
                    this.contextMenu.A((Control2) this.peerList, e.c());
                }
            }
        }

        /// <summary>
        /// The same key with Shift held is left to the compose box; without Shift it sends.
        /// </summary>
        private void OnComposeKeyDown(object sender, MouseArgs2 e)
        {
            if (e.a() == RootControl.b && !e.HasShift)
            {
                e.Handled = true;
                this.M();
            }
        }

        /// <summary>
        /// Custom-drawn, scrollable bubble view. LayoutBubbles computes every rectangle in content
        /// coordinates, and painting and right-click hit tests shift them up by the scroll value,
        /// but only while the scroll bar is visible.
        /// </summary>
        private sealed class NoteListPanel : Control2
        {
            private readonly float scale;
            private List<QuestEntry> notes;
            private readonly VerticalSlider scrollBar;
            /// <summary>
            /// One tuple per note, holding the note, its bubble, then the name, body and time
            /// rectangles. The name rectangle is empty for the user's own notes.
            /// </summary>
            private readonly List<ValueTuple<QuestEntry, Rectangle, Rectangle, Rectangle, Rectangle>> layout;
            private int contentHeight;
            /// <summary>
            /// Set by PinToBottom and by scrolling to the end, and cleared only by scrolling away.
            /// While it is true, every layout moves the scroll to the last bubble.
            /// </summary>
            private bool stickToBottom;
            private readonly FontSpec nameFont;
            private readonly FontSpec bodyFont;
            private readonly FontSpec timeFont;
            private readonly MenuHost contextMenu;
            /// <summary>
            /// The note under the last right-click. The copy item reads its Body and does nothing
            /// while it is null.
            /// </summary>
            private QuestEntry menuNote;

            public NoteListPanel(float scale, FontSpec regular, FontSpec bold)
            {
                this.scale = scale;
                this.notes = new List<QuestEntry>();
                this.layout = new List<ValueTuple<QuestEntry, Rectangle, Rectangle, Rectangle, Rectangle>>();
                this.nameFont = bold;
                this.bodyFont = regular;
                // Smaller font for the time line under each body.
                this.timeFont = new FontSpec("맑은 고딕", 7.5f, global::App.GraphicsUnit.a, global::App.FontStyle.b, (byte) 129);
                this.scrollBar = new VerticalSlider();
                this.scrollBar.SetMargin(new EventHandler((sender, e) => this.Invalidate()));
                this.scrollBar.SetMargin(LayoutFlags.Top | LayoutFlags.Bottom | LayoutFlags.Right);
                this.Controls.Add(this.scrollBar);
                this.contextMenu = new MenuHost();
                var copy = new MenuButton("복사");
                copy.Click += (sender, e) => { if (this.menuNote != null) CopyText(this.menuNote.Body); };
                this.contextMenu.Items.Add(copy);
                this.SetMargin(Color.FromArgb(30, 30, 30));
                // On resize, the scroll bar is moved to the right edge at full height before
                // relayout, since bubble widths depend on the space left of it.
                this.AddSizeChanged((sender, e) => { ((Control2) this.scrollBar).SetPadding(new Point(this.GetWidth() - this.scrollBar.GetWidth(), 0)); ((Control2) this.scrollBar).SetMargin(new Size(this.scrollBar.GetWidth(), this.GetHeight())); this.LayoutBubbles(); });
            }

            /// <summary>
            /// Rounds to the nearest pixel: at scale 1.25, 12 becomes 15 and 40 becomes 50.
            /// </summary>
            private int ScaleValue(float value)
            {
                return (int) Math.Round((double) (value * this.scale));
            }

            public void PinToBottom()
            {
                this.stickToBottom = true;
            }

            public void SetMargin(List<QuestEntry> notes)
            {
                this.notes = notes;
                this.LayoutBubbles();
            }

            protected override void OnEnter(EventArgs e)
            {
                base.OnEnter(e);
                this.LayoutBubbles();
            }

            /// <summary>
            /// Bubbles are stacked without overlap, so the first bubble containing the shifted
            /// point is the only one. A click between bubbles keeps the old menuNote and shows no
            /// menu.
            /// </summary>
            protected override void SetPadding(MouseArgs e)
            {
                base.SetPadding(e);
                if (e.Button != RenderOptions.Shadow)
                    return;
                // The scroll value counts only while the bar is visible, matching the offset used
                // when painting.
                int scroll = this.scrollBar.GetVisibleFlag() ? this.scrollBar.GetDefaultBackColor() : 0;
                foreach (ValueTuple<QuestEntry, Rectangle, Rectangle, Rectangle, Rectangle> entry in this.layout)
                {
                    QuestEntry note = entry.Item1;
                    Rectangle bubble = entry.Item2;
                    bubble.Offset(0, -scroll);
                    if (bubble.Contains(e.c()))
                    {
                        this.menuNote = note;
                        this.contextMenu.A((Control2) this, e.c());
                        break;
                    }
                }
            }

            protected override void OnPreviewKeyDown(MouseArgs e)
            {
                base.OnPreviewKeyDown(e);
                if (!this.scrollBar.GetVisibleFlag())
                    return;
                // Moves 40 scaled units against the sign of e.C() and clamps to the reachable
                // range. With Minimum 0, Maximum 999 and LargeChange 358, the value stays within 0
                // to 642.
                int value = Math.Clamp(this.scrollBar.GetDefaultBackColor() - Math.Sign(e.C()) * this.ScaleValue(40f), this.scrollBar.get_Minimum(), Math.Max(this.scrollBar.get_Minimum(), this.scrollBar.get_Maximum() - this.scrollBar.get_LargeChange() + 1));
                this.scrollBar.SetHeight(value);
                // In that example the pin comes back on from 641 upward, so reaching the end keeps
                // new bubbles in view.
                this.stickToBottom = value >= this.scrollBar.get_Maximum() - this.scrollBar.get_LargeChange();
                this.Invalidate();
            }

            /// <summary>
            /// Stacks bubbles from the top with 8 units above the first and 6 between each pair,
            /// then sizes the scroll bar to the stack.
            /// </summary>
            private void LayoutBubbles()
            {
                this.layout.Clear();
                int width = this.GetWidth() - this.scrollBar.GetWidth();
                int top = this.ScaleValue(8f);
                // Bubbles may use at most 70 percent of the width left of the scroll bar. At scale
                // 1 with 380 units free, that is 266, so body text wraps at 242.
                int maxBubbleWidth = (int) ((float) width * 0.7f);
                int padX = this.ScaleValue(12f);
                int padY = this.ScaleValue(8f);
                int spacing = this.ScaleValue(6f);
                int margin = this.ScaleValue(12f);
                foreach (QuestEntry note in this.notes)
                {
                    // Text width never falls below 60 scaled units, even in a very narrow panel.
                    int textWidth = Math.Max(this.ScaleValue(60f), maxBubbleWidth - padX * 2);
                    // The user's own notes measure no name, so their width comes from the body and
                    // the time only.
                    Size nameSize = note.Mine ? Size.Empty : global::App.TextPainter.MeasureText(note.PeerName, this.nameFont);
                    Size bodySize = global::App.TextPainter.MeasureTextWithin(note.Body, this.bodyFont, new Size(textWidth, int.MaxValue), Capabilities.Rename | Capabilities.Move);
                    Size timeSize = global::App.TextPainter.MeasureText(FormatTime(note.Created), this.timeFont);
                    int contentWidth = Math.Max(Math.Max(bodySize.Width, timeSize.Width), nameSize.Width);
                    int bubbleWidth = Math.Max(this.ScaleValue(80f), contentWidth + padX * 2);
                    int offset = padY;
                    Rectangle nameBounds = Rectangle.Empty;
                    // Own notes hug the right edge and the peer's notes the left, each 12 scaled
                    // units in from its side.
                    int left = note.Mine ? width - margin - bubbleWidth : margin;
                    if (!note.Mine)
                    {
                        nameBounds = new Rectangle(left + padX, top + offset, nameSize.Width, nameSize.Height);
                        offset += nameSize.Height + this.ScaleValue(2f);
                    }
                    Rectangle bodyBounds = new Rectangle(left + padX, top + offset, bodySize.Width, bodySize.Height);
                    offset += bodySize.Height + this.ScaleValue(4f);
                    Rectangle timeBounds = new Rectangle(left + padX, top + offset, timeSize.Width, timeSize.Height);
                    offset += timeSize.Height + padY;
                    // Height is 8 + name + 2 + body + 4 + time + 8 units, but never below 35. Own
                    // notes skip the name and the 2-unit gap.
                    Rectangle bubble = new Rectangle(left, top, bubbleWidth, Math.Max(this.ScaleValue(35f), offset));
                    this.layout.Add(new ValueTuple<QuestEntry, Rectangle, Rectangle, Rectangle, Rectangle>(note, bubble, nameBounds, bodyBounds, timeBounds));
                    // top ends one spacing past the last bubble, so contentHeight adds 8 to that.
                    top += bubble.Height + spacing;
                }
                this.contentHeight = top + this.ScaleValue(8f);
                int viewHeight = Math.Max(1, this.GetHeight());
                this.scrollBar.SetMargin(0);
                // SetPadding receives contentHeight - 1 and SetTop the view height, giving the
                // ranges that the scroll clamp in OnPreviewKeyDown reads back.
                this.scrollBar.SetPadding(Math.Max(0, this.contentHeight - 1));
                this.scrollBar.SetTop(viewHeight);
                this.scrollBar.SetWidth(this.ScaleValue(24f));
                // The bar shows only when the stack is taller than the panel.
                this.scrollBar.SetVisible(this.contentHeight > viewHeight);
                // When the bar is hidden this resets the scroll to 0, because contentHeight -
                // viewHeight is then zero or below. When pinned, it jumps to the last bubble.
                if (this.stickToBottom || !this.scrollBar.GetVisibleFlag())
                    this.scrollBar.SetHeight(Math.Max(0, this.contentHeight - viewHeight));
                this.Invalidate();
            }

            /// <summary>
            /// Parses with the current culture. A time from today shows only hour and minute, any
            /// other day adds month and day, and unparsable text is returned unchanged.
            /// </summary>
            private static string FormatTime(string value)
            {
                DateTime parsed;
                return DateTime.TryParse(value, out parsed) ? (!(parsed.Date == DateTime.Today) ? parsed.ToString("MM-dd HH:mm") : parsed.ToString("HH:mm")) : value;
            }

            protected override void SetMargin(PaintArgs e)
            {
                base.SetMargin(e);
                Graphics2 graphics = e.A();
                graphics.Antialias = GraphicsState2.C;
                // Same offset rule as the hit test, so the drawn and clicked positions agree.
                int scroll = this.scrollBar.GetVisibleFlag() ? this.scrollBar.GetDefaultBackColor() : 0;
                int radius = this.ScaleValue(15f);
                foreach (ValueTuple<QuestEntry, Rectangle, Rectangle, Rectangle, Rectangle> entry in this.layout)
                {
                    QuestEntry note = entry.Item1;
                    Rectangle bubble = entry.Item2;
                    Rectangle nameBounds = entry.Item3;
                    Rectangle bodyBounds = entry.Item4;
                    Rectangle timeBounds = entry.Item5;
                    Rectangle bounds = bubble;
                    bounds.Offset(0, -scroll);
                    // Skips bubbles entirely above or below the visible area. A bubble touching
                    // either edge is still drawn and clipped by the control.
                    if (bounds.Bottom >= 0 && bounds.Top <= this.GetHeight())
                    {
                        using (PathContext path = CreateRoundedPath(bounds, radius))
                        {
                            // Own notes are filled green, matching the send button, and the peer's
                            // notes grey.
                            using (global::Controls.SolidBrush brush = new global::Controls.SolidBrush(!note.Mine ? Color.FromArgb(65, 65, 65) : Color.FromArgb(76, 175, 80)))
                                graphics.FillPath((BrushBase) brush, path);
                        }
                        if (!note.Mine)
                        {
                            Rectangle nameRect = nameBounds;
                            nameRect.Offset(0, -scroll);
                            global::App.TextPainter.DrawText(graphics, note.PeerName, this.nameFont, nameRect, Color.FromArgb(129, 199, 132), Capabilities.Move | Capabilities.Import);
                        }
                        Rectangle bodyRect = bodyBounds;
                        bodyRect.Offset(0, -scroll);
                        global::App.TextPainter.DrawText(graphics, note.Body, this.bodyFont, bodyRect, Color.White, Capabilities.Rename | Capabilities.Move | Capabilities.Import);
                        Rectangle timeRect = timeBounds;
                        timeRect.Offset(0, -scroll);
                        global::App.TextPainter.DrawText(graphics, FormatTime(note.Created), this.timeFont, timeRect, !note.Mine ? Color.FromArgb(150, 150, 150) : Color.FromArgb(200, 230, 200), Capabilities.Move | Capabilities.Import);
                    }
                }
            }

            private static PathContext CreateRoundedPath(Rectangle bounds, int radius)
            {
                PathContext path = new PathContext();
                // Limits the radius to half the shorter side, so a bubble 20 units high with
                // radius 15 uses 10 and gets fully round ends. The arcs then run clockwise from
                // the top-left corner.
                radius = Math.Min(radius, Math.Min(bounds.Width, bounds.Height) / 2);
                path.AddArc(bounds.X, bounds.Y, radius * 2, radius * 2, 180f, 90f);
                path.AddArc(bounds.Right - radius * 2, bounds.Y, radius * 2, radius * 2, 270f, 90f);
                path.AddArc(bounds.Right - radius * 2, bounds.Bottom - radius * 2, radius * 2, radius * 2, 0f, 90f);
                path.AddArc(bounds.X, bounds.Bottom - radius * 2, radius * 2, radius * 2, 90f, 90f);
                path.CloseFigure();
                return path;
            }
        }
    }
}

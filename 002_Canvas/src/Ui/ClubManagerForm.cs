/*
 * Drives the member list of a club management window. Rows are owner-drawn as headers, member rows
 * or greyed rows; members can be dragged within their own group, and double-click or Enter removes
 * one. A drag runs through three shared fields: mouse-down records a candidate row, mouse-move
 * moves it once the pointer has travelled a few pixels, and FinishDrag clears the state and sends
 * the new order if a drag really happened. FinishDrag runs on mouse-down, on mouse-up and on lost
 * capture. Every change to game state is passed to RoomCommands.Post as a delegate taking
 * MainGame.
 */
using App.Layout;
using Client;
using Codes;
using Imaging;
using Input;
using Models;
using Widgets;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Versioning;
using System.Text;
using Font = App.Layout.Font;
using Pen = App.Layout.Pen;

#nullable enable annotations
#nullable disable warnings

namespace Ui
{
    [SupportedOSPlatform("windows")]
    internal sealed partial class ClubManagerForm : ResizableWindow
    {
        private readonly ClientTextInput labelInput;
        private readonly ClientTextInput keyInput;
        private readonly ItemListBox memberList;

        /// <summary>
        /// dragIndex is the list index of the dragged row, with -1 meaning no drag is pending.
        /// dragStartY is the pointer Y at mouse-down. isDragging becomes true only after the
        /// pointer has moved far enough.
        /// </summary>
        private int dragIndex;
        private int dragStartY;
        private bool isDragging;

        /// <summary>
        /// Gives an input the dark theme and a single border, and caps typed text at 20 characters.
        /// </summary>
        private static void StyleInput(ClientTextInput input, Font font)
        {
            input.SetBackColor(Color.FromArgb(60, 60, 60));
            input.SetForeColor(Color.White);
            ((IFocusable)input).SetBorderKind(BorderKind.FixedSingle);
            input.Font = font;
            ((IFocusable)input).SetMaxLength(20);
        }
        /// <summary>
        /// Builds a flat, frameless button from unscaled coordinates passed through ScalePoint and
        /// ScaleSize. It is kept out of the tab order, and its click simply calls onClick.
        /// </summary>
        private ActionButton CreateButton(string text, int x, int y, int width, int height, Color backColor, Font font, Action onClick)
        {
            ActionButton button = new ActionButton();
            button.Text = text;
            button.SetLocation(ScalePoint(x, y));
            button.SetSize(ScaleSize(width, height));
            button.Font = font;
            button.SetStyle(ImageSet.Flat);
            button.SetForeColor(Color.White);
            button.SetBackColor(backColor);
            button.SetShowFrame(false);
            button.SetCursor(Theme.HandCursor());
            button.SetTabStop(false);
            button.GetBorderSettings().SetBorderSize(0);
            button.AddClick
            (
                delegate
                {
                    onClick();
                }
            );
            return button;
        }

        private void OnDrawMemberItem(object sender, TextPaintEventArgs e)
        {
            // e.Indent is used as the item index. A negative value means there is nothing to draw,
            // and items that are not ListRow are skipped.
            if (e.Indent < 0) { return; }
            ListRow? row = memberList.GetItems().ItemAt(e.Indent) as ListRow;
            if (row is null) { return; }

            // Only member rows show selection: headers and rows with id 0 keep their normal colour
            // even when selected.
            bool isSelected = (e.State & ItemState.Selected) == ItemState.Selected && !row.GetIsHeader() && row.GetRowId() != 0;

            // 배경
            using (ColorBrush background = new ColorBrush(row.GetIsHeader() ? Color.FromArgb(45, 45, 45) : isSelected ? Color.FromArgb(70, 70, 70) : Color.FromArgb(55, 55, 55)))
            {
                e.Renderer.FillRectangle(background, e.Bounds);
            }

            // 텍스트
            Font? font;
            Color textColor;
            int padding;
            // Headers get a bold font created here and disposed after drawing. Other rows borrow
            // the list's font, which must not be disposed, hence the later header check.
            if (row.GetIsHeader())
            {
                font = new Font("맑은 고딕", 9f, FontWeight.Bold, ImageAttributes.Point, 129);
            }
            else
            {
                font = memberList.Font;
            }
            // Headers use their own colour, rows with id 0 a muted grey-blue, and all other rows
            // white.
            textColor = row.GetIsHeader() ? row.GetHeaderColor() : row.GetRowId() == 0 ? Color.FromArgb(150, 162, 178) : Color.White;
            padding = ScaleValue(8);
            // The left text is inset by padding on both sides and leaves 50 scaled units for the
            // right text. At scale 1, a 300-wide row gives a box starting at x+8 that is 300 - 16
            // - 50 = 234 wide, with an ellipsis if the text is too long.
            TextDrawer.DrawText
            (
                e.Renderer, row.GetRowText(), font,
                new Rectangle(e.Bounds.X + padding, e.Bounds.Y, e.Bounds.Width - padding * 2 - ScaleValue(50), e.Bounds.Height),
                textColor, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
            );
            // The right text is drawn right-aligned in a 50-unit box that ends padding before the
            // row edge. It is gold for owner rows and green for the rest.
            if (row.GetRightText().Length > 0)
            {
                TextDrawer.DrawText
                (
                    e.Renderer, row.GetRightText(), font,
                    new Rectangle(e.Bounds.Right - padding - ScaleValue(50), e.Bounds.Y, ScaleValue(50), e.Bounds.Height),
                    row.GetIsOwner() ? Color.FromArgb(255, 200, 60) : Color.FromArgb(150, 230, 130),
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                );
            }
            if (row.GetIsHeader())
            {
                font.Dispose();
            }

            // 아랫줄
            using (Pen line = new Pen(Color.FromArgb(45, 45, 45), 1.0f))
            {
                // Draws a one-pixel separator on the row's last pixel line.
                e.Renderer.DrawLine(line, e.Bounds.X, e.Bounds.Bottom - 1, e.Bounds.Right, e.Bounds.Bottom - 1);
            }
        }
        /// <summary>
        /// A row can be dragged only if it is a non-header ListRow with a non-zero id and non-empty
        /// right text. Anything else, null included, returns false.
        /// </summary>
        private static bool IsReorderable(object item)
        {
            ListRow? row = item as ListRow;
            if (row is not null && !row.GetIsHeader() && row.GetRowId() != 0)
            {
                return row.GetRightText() is not null && row.GetRightText().Length > 0;
            }
            return false;
        }
        private void OnListMouseDown(object sender, PointerEventArgs e)
        {
            // Ending any earlier drag first means a lost mouse-up cannot leave stale state. It
            // also resets dragIndex to -1, so an ignored click starts no drag.
            FinishDrag();
            if (e.Button != MouseButtons.Left) { return; }

            int index = memberList.GetItemAt(e.Location);
            if (index < 0 || index >= memberList.GetItems().Count || !IsReorderable(memberList.GetItems().ItemAt(index))) { return; }

            // Only a candidate is recorded here. Nothing moves until the pointer passes the
            // threshold in OnListMouseMove.
            dragIndex = index;
            dragStartY = e.Y;
            isDragging = false;
        }
        private void OnListMouseMove(object sender, PointerEventArgs e)
        {
            if (dragIndex < 0 || (e.Button & MouseButtons.Left) == 0) { return; }
            // Moves under 5 scaled pixels are ignored until a drag starts. Once isDragging is set,
            // the threshold no longer applies.
            if (!isDragging && Math.Abs(e.Y - dragStartY) < ScaleValue(5)) { return; }

            isDragging = true;

            // 스크롤
            int y;
            // With the pointer above or below the list, the view scrolls one row per move event,
            // stopping at the first and last item.
            if (e.Y < 0 && memberList.GetTopIndex() > 0)
            {
                memberList.SetTopIndex(memberList.GetTopIndex() - 1);
            }
            else if (e.Y >= memberList.GetClientSize().Height && memberList.GetTopIndex() < memberList.GetItems().Count - 1)
            {
                memberList.SetTopIndex(memberList.GetTopIndex() + 1);
            }

            // 이동
            y = Math.Clamp(e.Y, 0, memberList.GetClientSize().Height - 1);

            // The pointer Y is clamped into the client area, so dragging past an edge still hits
            // the edge row. The hit test uses the list's horizontal centre, so the pointer's X
            // does not matter.
            int target = memberList.GetItemAt(memberList.GetClientSize().Width / 2, y);
            if (target < 0 || target >= memberList.GetItems().Count || target == dragIndex) { return; }

            ListRow? dragged = memberList.GetItems().ItemAt(dragIndex) as ListRow;
            if (dragged is not null)
            {
                ListRow? over = memberList.GetItems().ItemAt(target) as ListRow;
                // A row only swaps with rows showing the same right text, which keeps members
                // inside their own group.
                if (over is not null && IsReorderable(over) && over.GetRightText() == dragged.GetRightText())
                {
                    // Remove-then-insert puts the row at the hovered position. In [a,b,c,d],
                    // dragging c (2) over d (3) gives [a,b,d] and then [a,b,d,c]; dragging c over
                    // b (1) gives [a,c,b,d]. The selection and dragIndex follow the row to its new
                    // place.
                    memberList.GetItems().RemoveAt(dragIndex);
                    memberList.GetItems().Insert(target, dragged);
                    memberList.SetSelectedIndex(target);
                    dragIndex = target;
                }
            }
        }

        private void FinishDrag()
        {
            // This is read before the reset, so the state is always cleared, even after a plain
            // click, while the order is sent only after a real drag.
            bool wasDragging = dragIndex >= 0 && isDragging;

            dragIndex = -1;
            isDragging = false;
            if (!wasDragging) { return; }

            // Collects the ids of every draggable row in all groups, in on-screen order, into a
            // fresh list that the posted delegate keeps.
            List<long> ids = new List<long>();
            foreach (object item in memberList.GetItems())
            {
                if (IsReorderable(item)) { ids.Add(((ListRow)item).GetRowId()); }
            }
            RoomCommands.Post
            (
                delegate (MainGame game)
                {
                    game.ReorderMembers(ids);
                }
            );
        }

        private void ShowMessage(string message)
        {
            // Shows a dialog that uses the window's own title as its caption.
            WindowHelper.ShowDialog(this, message, Text, MeasureItemEventHandler.Ok, Stride.Seventh, MessageOptions.None);
        }

        private void RemoveSelectedMember()
        {
            ListRow? row = memberList.SelectedItem as ListRow;
            // Headers and rows with id 0 cannot be removed. The id is copied to a local, so the
            // delegate carries the value and not the row.
            if (row is null || row.GetIsHeader() || row.GetRowId() == 0) { return; }
            long id = row.GetRowId();
            RoomCommands.Post
            (
                delegate (MainGame game)
                {
                    game.RemoveMember(id);
                }
            );
        }

        /// <summary>
        /// Double-click and Enter on the list both call RemoveSelectedMember, so they behave the
        /// same.
        /// </summary>
        private void OnListDoubleClick(object sender, EventArgs e)
        {
            RemoveSelectedMember();
        }
        private void OnListMouseUp(object sender, PointerEventArgs e)
        {
            FinishDrag();
        }
        private void OnListCaptureLost(object sender, EventArgs e)
        {
            FinishDrag();
        }
        private void OnListKeyDown(object sender, KeyStateEventArgs e)
        {
            if (e.KeyCode == KeyCategory.Enter)
            {
                RemoveSelectedMember();
                e.Handled = true;
            }
        }
        private void OnInputKeyDown(object sender, KeyStateEventArgs e)
        {
            // Enter submits the entry. The key is marked handled and its key press suppressed, so
            // nothing else processes it.
            if (e.KeyCode == KeyCategory.Enter)
            {
                SubmitEntry();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Display row model. Headers carry a colour, member rows carry an id and optional right
        /// text, and an id of 0 marks a row that is greyed, never highlighted, and cannot be
        /// removed or dragged. Equality and hashing cover all six fields.
        /// </summary>
        private sealed class ListRow : IEquatable<ListRow>
        {
            private long rowId;
            private string rowText;
            private string rightText;
            private bool isHeader;
            private bool isOwner;
            private Color headerColor;

            public ListRow(
                long rowId,
                string rowText,
                string rightText,
                bool isHeader,
                bool isOwner,
                Color headerColor
            )
            {
                this.rowId = rowId;
                this.rowText = rowText;
                this.rightText = rightText;
                this.isHeader = isHeader;
                this.isOwner = isOwner;
                this.headerColor = headerColor;
            }

            private ListRow(ListRow other)
            {
                rowId = other.rowId;
                rowText = other.rowText;
                rightText = other.rightText;
                isHeader = other.isHeader;
                isOwner = other.isOwner;
                headerColor = other.headerColor;
            }

            public long GetRowId() { return rowId; }
            public void SetRowId(long value) { rowId = value; }
            public string GetRowText() { return rowText; }
            public void SetRowText(string value) { rowText = value; }
            public string GetRightText() { return rightText; }
            public void SetRightText(string value) { rightText = value; }
            public bool GetIsHeader() { return isHeader; }
            public void SetIsHeader(bool value) { isHeader = value; }
            public bool GetIsOwner() { return isOwner; }
            public void SetIsOwner(bool value) { isOwner = value; }
            public Color GetHeaderColor() { return headerColor; }
            public void SetHeaderColor(Color value) { headerColor = value; }

            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();
                builder.Append("ListRow");
                builder.Append(" { ");
                builder.Append("No = ");
                builder.Append(GetRowId().ToString());
                builder.Append(", Text = ");
                builder.Append(GetRowText());
                builder.Append(", Right = ");
                builder.Append(GetRightText());
                builder.Append(", Header = ");
                builder.Append(GetIsHeader().ToString());
                builder.Append(", Owner = ");
                builder.Append(GetIsOwner().ToString());
                builder.Append(", HeaderColor = ");
                builder.Append(GetHeaderColor().ToString());
                builder.Append(' ');
                builder.Append('}');
                return builder.ToString();
            }

            public static bool operator !=(ListRow left, ListRow right)
            {
                return !(left == right);
            }
            public static bool operator ==(ListRow left, ListRow right)
            {
                return ReferenceEquals(left, right) || left is not null && left.Equals(right);
            }

            public override int GetHashCode()
            {
                int hash = EqualityComparer<Type>.Default.GetHashCode(typeof(ListRow));
                hash = hash * -1521134295 + EqualityComparer<long>.Default.GetHashCode(rowId);
                hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(rowText);
                hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(rightText);
                hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(isHeader);
                hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(isOwner);
                hash = hash * -1521134295 + EqualityComparer<Color>.Default.GetHashCode(headerColor);
                return hash;
            }
            public override bool Equals(object obj)
            {
                return Equals(obj as ListRow);
            }
            public bool Equals(ListRow other)
            {
                return ReferenceEquals(this, other)
                    || other is not null
                    && EqualityComparer<long>.Default.Equals(rowId, other.rowId)
                    && EqualityComparer<string>.Default.Equals(rowText, other.rowText)
                    && EqualityComparer<string>.Default.Equals(rightText, other.rightText)
                    && EqualityComparer<bool>.Default.Equals(isHeader, other.isHeader)
                    && EqualityComparer<bool>.Default.Equals(isOwner, other.isOwner)
                    && EqualityComparer<Color>.Default.Equals(headerColor, other.headerColor);
            }

            /// <summary>
            /// A field-by-field copy. All fields are values or immutable strings, so the copy is
            /// independent of the original.
            /// </summary>
            public ListRow Clone()
            {
                return new ListRow(this);
            }

            public void Deconstruct(out long rowId, out string rowText, out string rightText, out bool isHeader, out bool isOwner, out Color headerColor)
            {
                rowId = GetRowId();
                rowText = GetRowText();
                rightText = GetRightText();
                isHeader = GetIsHeader();
                isOwner = GetIsOwner();
                headerColor = GetHeaderColor();
            }
        }
    }
}

/*
 * A small destination picker. ApplySnapshot fills an owner-drawn list with number and label rows,
 * and choosing a row by the Go button or by double-click queues game.SetBoardTarget with that
 * row's number. Hiding the window, by the close button or any other way, queues game.RefreshBoard,
 * unless a pick has happened since the last hide. The suppressRefresh flag carries that one-shot
 * exception from SelectRow to the next hide.
 */
using System;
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
    internal sealed class OutskirtsEvent : FormBase
    {
        private readonly global::App.Scrolling.Label titleLabel;
        private readonly ItemListBox rowList;
        private readonly ImageButton primaryButton;
        private readonly ImageButton secondaryButton;
        /// <summary>
        /// Set by a pick and consumed by the next hide, so exactly one refresh is skipped however
        /// many picks came before.
        /// </summary>
        private bool suppressRefresh;

        /// <summary>Destinations list (double-click or Go moves there); any hide ends the visit choice, except right after a pick.</summary>
        public OutskirtsEvent()
        {
            this.Text = "외곽지대";
            this.titleLabel = new global::App.Scrolling.Label { Text = "어디로 갈까요?" };
            ((Control2) this.titleLabel).SetPadding(this.ScalePoint(12, 8));
            ((Control2) this.titleLabel).SetMargin(this.ScaleSize(276, 20));
            ((Control2) this.titleLabel).SetPadding(Color.White);
            // The first two numbers are the location and the third the width; height is fixed at
            // 32. This gives two 134-wide buttons side by side at y 32.
            this.primaryButton = this.CreateButton("이동", 12, 32, 134, Color.FromArgb(76, 175, 80), this.SelectRow);
            this.secondaryButton = this.CreateButton("닫기", 154, 32, 134, Color.FromArgb(70, 70, 70), this.Hide);
            // The list starts at y 72, which is 8 units below the buttons' bottom edge at 64.
            this.rowList = new ItemListBox();
            ((Control2) this.rowList).SetPadding(this.ScalePoint(12, 72));
            ((Control2) this.rowList).SetMargin(this.ScaleSize(276, 240));
            this.rowList.SetMargin(ListBoxStyle.OwnerDraw);
            this.rowList.SetMargin(this.ScaleValue(30));
            this.rowList.SetMargin(new ItemPaintHandler(this.OnDrawItem));
            this.rowList.AddDoubleClick(this.OnRowActivated);
            foreach (Control2 c in new Control2[] { this.titleLabel, this.primaryButton, this.secondaryButton, this.rowList })
                ((Control2) this).Controls.Add(c);
            ((Control2) this).SetMargin(Color.FromArgb(37, 37, 37));
            this.SetClientSize(this.ScaleValue(300), this.ScaleValue(324));
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Acts only on becoming hidden, so showing the window never queues a refresh.
            if (!this.GetVisibleFlag()) this.RequestRefresh();
        }

        /// <summary>
        /// The width and height arguments go to ScalePoint and so give the location; x goes to
        /// ScaleSize as the width.
        /// </summary>
        private ImageButton CreateButton(string text, int width, int height, int x, Color backColor, Action onClick)
        {
            ImageButton button = new ImageButton();
            ((Control2) button).Text = text;
            ((Control2) button).SetPadding(this.ScalePoint(width, height));
            ((Control2) button).SetMargin(this.ScaleSize(x, 32));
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
        /// Replaces every row, keeping the order given. Any previous selection is not carried over.
        /// </summary>
        public void ApplySnapshot(List<global::Controls.TextPainter> rows)
        {
            this.rowList.GetTabIndex();
            this.rowList.get_Items().Clear();
            foreach (global::Controls.TextPainter row in rows)
                this.rowList.get_Items().Add(row);
            this.rowList.GetCursor();
        }

        /// <summary>
        /// With nothing selected it returns before setting the flag, so a later hide still
        /// refreshes. This method does not hide the form itself.
        /// </summary>
        private void SelectRow()
        {
            object selected = this.rowList.DefaultFont;
            global::Controls.TextPainter row = selected as global::Controls.TextPainter;
            if (row == null)
                return;
            this.suppressRefresh = true;
            // The lambda captures the row, so the queued action uses the number picked now.
            ClassicWindowHost.EnqueueUiAction(new Action<MainGame>(game => game.SetBoardTarget(row.Number)));
        }

        private void OnDrawItem(object sender, ItemPaintEventArgs e)
        {
            global::Controls.TextPainter row;
            // Index -1 and non-row items get nothing drawn, not even the background.
            if (e.Index() < 0)
            {
                return;
            }
            else
            {
                row = this.rowList.get_Items().GetItemAt(e.Index()) as global::Controls.TextPainter;
                if (row == null)
                    return;
            }
            e.DrawBackground();
            // Rows whose state includes ContentFlags.Text get the blue fill; all others get dark
            // grey.
            using (global::Controls.SolidBrush brush = new global::Controls.SolidBrush((e.State() & ContentFlags.Text) == ContentFlags.Text ? Color.FromArgb(20, 90, 120) : Color.FromArgb(45, 45, 45)))
                e.Graphics().FillRectangle((BrushBase) brush, e.Bounds());
            // Text is inset 10 scaled units on each side and falls back to the list's font when
            // the event supplies none.
            Rectangle textBounds = new Rectangle(e.Bounds().X + this.Scale(10), e.Bounds().Y, e.Bounds().Width - this.Scale(20), e.Bounds().Height);
            global::App.TextPainter.DrawText(e.Graphics(), row.Label, e.Font() ?? ((Control2) this.rowList).Font, textBounds, Color.White, Capabilities.Append | Capabilities.Compress | Capabilities.Import);
            global::App.Pen pen = new global::App.Pen(Color.FromArgb(60, 60, 60), 1f);
            try
            {
                // A 1-pixel line along each row's bottom edge separates the rows. The pen is
                // disposed in the finally block.
                e.Graphics().DrawLine(pen, e.Bounds().X, e.Bounds().Bottom - 1, e.Bounds().Right, e.Bounds().Bottom - 1);
            }
            finally
            {
                ((IDisposable) pen)?.Dispose();
            }
        }

        private void OnRowActivated(object sender, EventArgs e)
        {
            this.SelectRow();
        }

        /// <summary>
        /// Consumes the flag on the first hide after a pick, so only that hide skips the refresh.
        /// </summary>
        private void RequestRefresh()
        {
            if (this.suppressRefresh)
            {
                this.suppressRefresh = false;
                return;
            }
            ClassicWindowHost.EnqueueUiAction(new Action<MainGame>(game => game.RefreshBoard()));
        }
    }
}

/*
 * Window showing profile labels and an owner-drawn list of award items, with handlers to reorder
 * items or flip their hidden flag. Every edit changes the awards list first. SaveOrder then
 * rebuilds the list box from it and posts the new (code, hidden) sequence to the game through
 * GameBridge. OnDrawAward paints each row's background and passes the item, icon cache and fonts
 * to CheckMarkPainter.PaintItem. AddInfoRow stacks caption/value label pairs down the window by
 * advancing a LayoutState passed by ref.
 */
using Codes;
using Imaging;
using Input;
using Widgets;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Linq;

namespace Ui
{
    [SupportedOSPlatform("windows")]
    internal sealed class AwardListPanel : ResizableWindow
    {
        private readonly TextLabel nameLabel;
        private readonly TextLabel gradeLabel;
        private readonly TextLabel expLabel;
        private readonly TextLabel hpLabel;
        private readonly TextLabel homeLabel;
        private readonly TextLabel bankLabel;
        private readonly TextLabel cashLabel;
        private readonly TextLabel spouseLabel;
        private readonly TextLabel kidsLabel;
        private readonly ActionButton moveUpButton;
        private readonly ActionButton moveDownButton;
        private readonly ActionButton toggleHiddenButton;
        private readonly ItemListBox awardList;
        private readonly TextLabel parentsLabel;
        private readonly global::App.Layout.PopupMenu awardMenu;
        /// <summary>
        /// Source of truth for row order. RebuildList copies it into the list box item by item, so
        /// an index means the same entry in both.
        /// </summary>
        private List<AwardItem> awards;
        private readonly AwardIconCache iconCache;
        private bool loaded;
        private bool updating;
        private readonly global::App.Layout.Font titleFont;
        private readonly global::App.Layout.Font bodyFont;

        /// <summary>
        /// Builds a flat, frameless button at a scaled position with a scaled 76×26 size, kept out
        /// of the tab order. The click handler ignores sender and args and just runs onClick.
        /// </summary>
        private ActionButton CreateButton(string text, int x, int y, Color backColor, Action onClick)
        {
            ActionButton button = new ActionButton
            {
                Text = text
            };
            button.SetLocation(this.ScalePoint(x, y));
            button.SetSize(this.ScaleSize(76, 26));
            button.SetStyle(ImageSet.Flat);
            button.SetForeColor(Color.White);
            button.SetBackColor(backColor);
            button.SetShowFrame(false);
            button.SetTheme(Theme.Default());
            button.SetTabStop(false);
            button.Font = new global::App.Layout.Font(
                "맑은 고딕",
                9f,
                global::App.Layout.FontStyle.Regular,
                global::App.Layout.GraphicsUnit.Point,
                129);
            button.GetBorderSettings().SetBorderSize(0);

            button.AddClick((sender, args) => onClick());

            return button;
        }

        private void SendBridgeEnabled(bool enabled)
        {
            // The game object is not touched here; the lambda capturing enabled is handed to
            // GameBridge.Post, which supplies the game instance it runs against.
            GameBridge.Post(game => game.SetBridgeEnabled(enabled));
        }

        private void OnToggleHiddenClick(object s, EventArgs args)
        {
            this.ToggleHidden();
        }

        /// <summary>
        /// Swaps the selected entry with its neighbour at offset. With 3 entries and index 2
        /// selected, +1 gives to = 3, which is out of range, so nothing happens. The same guard
        /// covers no selection (-1) and moving the first entry up.
        /// </summary>
        private void MoveSelected(int offset)
        {
            int from = this.awardList.GetSelectedIndex();
            int to = from + offset;

            if (from < 0 ||
                to < 0 ||
                to >= this.awards.Count)
            {
                return;
            }

            (this.awards[from], this.awards[to]) =
                (this.awards[to], this.awards[from]);

            // Selection moves before SaveOrder, because RebuildList reselects whatever index is
            // selected when it starts. The moved entry therefore stays highlighted.
            this.awardList.SetSelectedIndex(to);
            this.SaveOrder();
        }

        private void ToggleHidden()
        {
            int index = this.awardList.GetSelectedIndex();

            if (index < 0)
            {
                return;
            }

            // The selected entry is replaced with a flipped copy rather than modified in place.
            // Anything else still referencing the old instance keeps its original flag.
            AwardItem copy = this.awards[index].Clone();
            copy.SetHidden(!this.awards[index].GetHidden());
            this.awards[index] = copy;

            this.SaveOrder();
        }

        private void SaveOrder()
        {
            // Copying codes and flags into a new list fixes the order sent to the game. Later
            // edits to awards cannot change what the posted callback applies.
            List<(string Code, bool Hidden)> order = this.awards
                .Select(award => (award.GetCode(), award.GetHidden()))
                .ToList();

            this.RebuildList();

            GameBridge.Post(game =>
            {
                game.ApplyAwardOrder(order);
            });
        }

        private void RebuildList()
        {
            // The selection is read before the items are cleared so it can be restored afterwards.
            // It is skipped if the list has become shorter than the saved index.
            int selected = this.awardList.GetSelectedIndex();

            // BeginUpdate and EndUpdate bracket the clear-and-refill so the list box is not
            // redrawn for each added item.
            this.awardList.BeginUpdate();
            this.awardList.GetItems().Clear();

            foreach (AwardItem award in this.awards)
            {
                this.awardList.GetItems().Add(award);
            }

            this.awardList.EndUpdate();

            if (selected >= 0 &&
                selected < this.awardList.GetItems().Count)
            {
                this.awardList.SetSelectedIndex(selected);
            }
        }

        private void EnableBridge()
        {
            this.SendBridgeEnabled(true);
        }

        private void OnMoveUpClick(object s, EventArgs args)
        {
            this.MoveSelected(-1);
        }

        private void OnMoveDownClick(object s, EventArgs args)
        {
            this.MoveSelected(1);
        }

        private void DisableBridge()
        {
            this.SendBridgeEnabled(false);
        }

        private void OnAwardMouseDown(object sender, PointerEventArgs args)
        {
            // Only right-clicks are handled. The row under the pointer is selected first so that
            // menu actions apply to it, and clicks on empty space open no menu.
            if (args.Button() != MouseButtons.Right)
            {
                return;
            }

            int index = this.awardList.GetItemAt(args.Location());

            if (index >= 0)
            {
                this.awardList.SetSelectedIndex(index);

                this.awardMenu.ShowRelativeTo(
                    this.awardList,
                    args.Location());
            }
        }

        private void OnDrawAward(object sender, TextPaintEventArgs args)
        {
            // Indent() is used as the row index here. A negative value, or an item that is not an
            // AwardItem, leaves the row unpainted.
            if (args.Indent() < 0)
            {
                return;
            }

            if (this.awardList.GetItems().GetItem(args.Indent()) is not AwardItem award)
            {
                return;
            }

            // Selected rows get a lighter grey background (60) than unselected rows (45) before
            // the item itself is painted on top.
            using (ColorBrush brush = new ColorBrush(
                (args.State() & ItemState.Selected) == ItemState.Selected
                    ? Color.FromArgb(60, 60, 60)
                    : Color.FromArgb(45, 45, 45)))
            {
                args.Renderer().FillRectangle(brush, args.Bounds());
            }

            CheckMarkPainter.PaintItem(
                args.Renderer(),
                args.Bounds(),
                award,
                this.iconCache,
                this.ScaleValue,
                this.titleFont,
                this.bodyFont,
                true);
        }

        /// <summary>
        /// Places a caption at x 27 and the value at x 107, both 12 units below layout.offsetY,
        /// then advances offsetY by 28. Starting from 0, the first row sits at 12 and the next at
        /// 40. The caption takes layout.Font, while the value takes font and color. Width defaults
        /// to 205 when omitted.
        /// </summary>
        private void AddInfoRow(
            string caption,
            TextLabel valueLabel,
            global::App.Layout.Font font,
            Color color,
            [Optional]
            [DefaultParameterValue(205)] int width,
            ref LayoutState layout)
        {
            TextLabel captionLabel = new TextLabel
            {
                Text = caption,
                Font = layout.Font
            };
            captionLabel.SetForeColor(Color.FromArgb(200, 200, 200));
            captionLabel.SetLocation(this.ScalePoint(27, layout.offsetY + 12));
            captionLabel.SetSize(this.ScaleSize(70, 20));
            captionLabel.SetTextAlignment(global::App.Layout.TextAlign.MiddleLeft);
            this.Controls.Add(captionLabel);

            valueLabel.Font = font;
            valueLabel.SetForeColor(color);
            valueLabel.SetLocation(this.ScalePoint(107, layout.offsetY + 12));
            valueLabel.SetSize(this.ScaleSize(width, 20));
            valueLabel.SetTextAlignment(global::App.Layout.TextAlign.MiddleLeft);

            this.Controls.Add(valueLabel);
            layout.offsetY += 28;
        }

        /// <summary>
        /// Passed by ref so each AddInfoRow call continues from the offset the previous call left.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct LayoutState
        {
            public global::App.Layout.Font Font;
            public int offsetY;
        }
    }
}

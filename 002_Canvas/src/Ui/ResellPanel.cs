/*
 * Window for choosing inventory items to resell. One grid shows the whole inventory, a second
 * shows the chosen items in order, and a money label, a hint and two buttons sit below both. Bind
 * loads a ResellSnapshot into both grids, highlighting selected ids and marking locked ones in the
 * inventory grid, and recomputes the layout only when capacity changes. Activating an item in
 * either grid calls ToggleItem.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Versioning;
using App.Layout;
using Codes;
using Imaging;
using Input;
using Models;
using Widgets;

namespace Ui {
    [SupportedOSPlatform("windows")]
    internal sealed partial class ResellPanel : ResizableWindow {
        private readonly InventoryGrid selectedGrid;
        private readonly InventoryGrid inventoryGrid;
        private readonly TextLabel moneyLabel;
        private readonly TextLabel hintLabel;
        private readonly ActionButton clearButton;
        private readonly ActionButton submitButton;
        /// <summary>
        /// After Bind these are the snapshot's own set and list, not copies.
        /// </summary>
        private HashSet<long> lockedIds;
        private List<long> selectedIds;
        /// <summary>
        /// Starts at 0, so the first Bind with a non-zero capacity runs UpdateLayout.
        /// </summary>
        private int capacity;
        private const int SelectedColumns = 6;
        private const int MaxSelected = 30;
        private long money;
        private ActionButton CreateButton(string text, Color color, Action onClick) {
            byte charset = 129;
            ActionButton button = new ActionButton();
            button.Text = text;
            button.SetSize(ScaleSize(76, 26));
            button.SetStyle(ImageSet.Flat);
            button.SetBackColor(Color.White);
            button.SetForeColor(color);
            button.SetShowFrame(false);
            button.SetCursor(Theme.GetHandCursor());
            button.SetTabStop(false);
            button.Font = new App.Layout.Font("맑은 고딕", 9f, App.Layout.FontStyle.Regular, ImageAttributes.Point, charset);
            ((InteractiveBase)button).GetBorderSettings().SetBorderSize(0);
            button.AddClick(delegate {
                onClick();
            });
            return button;
        }
        /// <summary>
        /// Places the inventory grid 12 to the right of the chosen grid and stacks the label, hint
        /// and buttons under the taller grid. Where ScaleValue returns its input, a chosen-grid
        /// right edge of 200 puts the inventory at x 212; an inventory right edge of 500 gives
        /// width 508; a bottom of 300 puts money at y 306 and the hint at 328, the buttons at 350
        /// with submit at x 424 for a 76-wide button, and content 508 by 386.
        /// </summary>
        private void UpdateLayout() {
            inventoryGrid.SetSlotCount(capacity);
            inventoryGrid.SetLocation(new Point(selectedGrid.GetRight() + ScaleValue(12), ScaleValue(10)));
            int width = inventoryGrid.GetRight() + ScaleValue(8);
            int bottom = Math.Max(selectedGrid.GetBottom(), inventoryGrid.GetBottom());
            moneyLabel.SetLocation(new Point(ScaleValue(8), bottom + ScaleValue(6)));
            moneyLabel.SetSize(new Size(width - ScaleValue(16), ScaleValue(20)));
            hintLabel.SetLocation(new Point(ScaleValue(12), moneyLabel.GetBottom() + ScaleValue(2)));
            hintLabel.SetSize(new Size(width - ScaleValue(24), ScaleValue(16)));
            int buttonY = hintLabel.GetBottom() + ScaleValue(6);
            clearButton.SetLocation(new Point(ScaleValue(8), buttonY));
            submitButton.SetLocation(new Point(width - ScaleValue(8) - submitButton.GetWidth(), buttonY));
            SetContentSize(width, buttonY + ScaleValue(26) + ScaleValue(10));
        }
        public void Bind(ResellSnapshot snapshot) {
            foreach (KeyValuePair<string, IconPixels> item in snapshot.Inventory.NewIcons) {
                selectedGrid.CacheIcon(item.Key, item.Value);
                inventoryGrid.CacheIcon(item.Key, item.Value);
            }
            lockedIds = snapshot.Locked;
            selectedIds = snapshot.Selected;
            money = snapshot.Money;
            // Compared before capacity is overwritten; the flag decides whether UpdateLayout runs
            // below.
            bool flag = capacity != snapshot.Inventory.GetCapacity();
            capacity = snapshot.Inventory.GetCapacity();
            inventoryGrid.LoadItems(snapshot.Inventory.GetItems(), snapshot.Inventory.GetCapacity());
            inventoryGrid.HighlightIds.Clear();
            foreach (long selectedId in snapshot.Selected) {
                inventoryGrid.HighlightIds.Add(selectedId);
            }
            inventoryGrid.MarkedIds.Clear();
            foreach (long lockedId in snapshot.Locked) {
                inventoryGrid.MarkedIds.Add(lockedId);
            }
            List<InvItem> list = new List<InvItem>(snapshot.Selected.Count);
            // For each selected id, up to 30 like MaxSelected, the inventory is scanned and a
            // clone of the match gets slot i. An id with no match is skipped and leaves a gap:
            // selected [5, 9, 7] with 9 absent fills slots 0 and 2.
            for (int i = 0; i < snapshot.Selected.Count && i < 30; i++) {
                foreach (InvItem inventoryItem in snapshot.Inventory.GetItems()) {
                    if (inventoryItem.GetId() == snapshot.Selected[i]) {
                        InvItem copy = inventoryItem.Clone();
                        copy.SetSlot(i);
                        list.Add(copy);
                        break;
                    }
                }
            }
            // The layout runs before the chosen grid is loaded, and only when capacity changed.
            if (flag) {
                UpdateLayout();
            }
            selectedGrid.LoadItems(list, 30);
            selectedGrid.ClearSelection();
            RefreshButtons();
        }
        /// <summary>
        /// A null activation in either grid is ignored.
        /// </summary>
        private void OnSelectedItemActivated(InvItem item) {
            if (item != null) {
                ToggleItem(item);
            }
        }
        private void OnInventoryItemActivated(InvItem item) {
            if (item != null) {
                ToggleItem(item);
            }
        }
        private void OnCloseClicked() {
            CloseWindow();
        }
    }
}

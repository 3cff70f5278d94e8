/*
 * Shows a resale panel: a left grid of picked items, a right grid of the whole bag, a title, an
 * info line and two buttons. The panel never edits its own selection. Clicks and button presses
 * only queue actions onto the game through ClassicWindowHost.EnqueueUiAction, and what is shown
 * changes only when ShowSnapshot is later given a ResellSnapshot. ShowSnapshot takes the
 * snapshot's locked IDs, selected IDs and money, then refills both grids. It redoes the layout
 * only when the bag's slot count changed, and finally updates the buttons and the info text.
 */
using System;

using App;
using App.Panels;
using App.Scrolling;
using Apartments.Models;
using Canvas;
using Controls;
using Launcher;

namespace Views {
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal sealed partial class InventoryPanel : PanelBase {
        private readonly ItemGridControl _selectedGrid;
        private readonly ItemGridControl _inventoryGrid;
        private readonly TextLabel _titleLabel;
        private readonly TextLabel _infoLabel;
        private readonly ImageButton _leftButton;
        private readonly ImageButton _rightButton;
        /// <summary>
        /// Taken by reference from the last snapshot in ShowSnapshot; empty until the first one
        /// arrives.
        /// </summary>
        private System.Collections.Generic.HashSet<long> _lockedIds;
        private System.Collections.Generic.List<long> _selectedIds;
        /// <summary>
        /// Bag slot count currently laid out; it starts at 30 and is compared with each snapshot's
        /// count to decide whether UpdateLayout must run.
        /// </summary>
        private int _slotCount;
        private const int DefaultColumns = 6;
        /// <summary>
        /// Capacity of the picked grid; ShowSnapshot caps the picked items at the literal 30, which
        /// has to match this value.
        /// </summary>
        private const int MaxSelected = 30;
        private long _money;
        /// <summary>Picked items (left grid) next to the bag (right grid); a click on either toggles an item; register or clear the list.</summary>
        public InventoryPanel() {
            Text = "재판매";
            _lockedIds = new System.Collections.Generic.HashSet<long>();
            _selectedIds = new System.Collections.Generic.List<long>();
            _slotCount = 30;
            // The picked grid is built first because UpdateLayout places the bag grid to the right
            // of it.
            _selectedGrid = new ItemGridControl(this.GetForwardButton(), 5);
            ((Control2)_selectedGrid).SetPadding(this.ScalePoint(8, 10));
            _selectedGrid.SetSlotCount(MaxSelected);
            _selectedGrid.ItemPressed += this.OnSelectedItemClicked;
            _inventoryGrid = new ItemGridControl(this.GetForwardButton(), DefaultColumns);
            _inventoryGrid.ItemPressed += this.OnItemClicked;
            _titleLabel = new TextLabel { Text = "" };
            ((Control2)_titleLabel).SetPadding(System.Drawing.Color.White);
            _infoLabel = new TextLabel();
            ((Control2)_infoLabel).SetPadding(System.Drawing.Color.FromArgb(160, 168, 180));
            // The left button queues SendWatchList and the right, textless button queues
            // ClearWatchList, both through PublishActions.
            _leftButton = this.CreateButton("등록", System.Drawing.Color.FromArgb(76, 175, 80), PublishActions.Instance.PublishRequests);
            _rightButton = this.CreateButton("", System.Drawing.Color.FromArgb(70, 70, 70), PublishActions.Instance.PublishOnly);
            foreach (Control2 c in new Control2[] { _selectedGrid, _inventoryGrid, _titleLabel, _infoLabel, _leftButton, _rightButton })
                ((Control2)this).Controls.Add(c);
            ((Control2)this).SetMargin(System.Drawing.Color.FromArgb(37, 37, 37));
            // Layout runs once with the initial 30 slots; the buttons then start disabled because
            // the selection is still empty.
            this.UpdateLayout();
            this.RefreshButtons();
        }
        /// <summary>
        /// Every button gets the same scaled 76 by 26 size, white text, the given background colour
        /// and no border; its click runs onClick through a ButtonClickHandler.
        /// </summary>
        private ImageButton CreateButton(string text, System.Drawing.Color backColor, System.Action onClick) {
            InventoryPanel.ButtonClickHandler handler = new InventoryPanel.ButtonClickHandler();
            handler.callback = onClick;
            ImageButton button = new ImageButton();
            ((Control2)button).Text = text;
            ((Control2)button).SetMargin(this.ScaleSize(76, 26));
            ((ScrollElement)button).SetPhase(Phase.Init);
            ((Control2)button).SetPadding(System.Drawing.Color.White);
            ((Control2)button).SetMargin(backColor);
            button.SetUseSystemStyle(false);
            ((Control2)button).SetMargin(Cursors.PointingHand());
            ((Control2)button).SetCanSelect(false);
            ((Control2)button).Font = new FontSpec("맑은 고딕", 9f, GraphicsUnit.Point, FontStyle.Regular, (byte)129);
            ((ScrollElement)button).Accent().SetBorderSize(0);
            ((Control2)button).SetMargin(new System.EventHandler(handler.OnClick));
            return button;
        }
        /// <summary>
        /// 레이아웃 갱신
        /// </summary>
        private void UpdateLayout() {
            // The slot count is applied first so the grid's size reflects it before anything to
            // its right or below it is positioned.
            _inventoryGrid.SetSlotCount(_slotCount);
            ((Control2)_inventoryGrid).SetPadding(new System.Drawing.Point(_selectedGrid.GetRight() + this.Scale(12), this.Scale(10)));
            // Example, at a scale where Scale(n) returns n: a picked grid ending at x=200 puts the
            // bag grid at x=212. If the bag grid ends at 500, the width is 508, the title is 492
            // wide, the info line is 484 wide, and the right button sits at 508 - 8 - 76 = 424.
            int width = _inventoryGrid.GetRight() + this.Scale(8);
            int gridBottom = System.Math.Max(_selectedGrid.GetBottom(), _inventoryGrid.GetBottom());
            ((Control2)_titleLabel).SetPadding(new System.Drawing.Point(this.Scale(8), gridBottom + this.Scale(6)));
            ((Control2)_titleLabel).SetMargin(new System.Drawing.Size(width - this.Scale(16), this.Scale(20)));
            ((Control2)_infoLabel).SetPadding(new System.Drawing.Point(this.Scale(12), _titleLabel.GetBottom() + this.Scale(2)));
            ((Control2)_infoLabel).SetMargin(new System.Drawing.Size(width - this.Scale(24), this.Scale(16)));
            int buttonTop = _infoLabel.GetBottom() + this.Scale(6);
            ((Control2)_leftButton).SetPadding(new System.Drawing.Point(this.Scale(8), buttonTop));
            ((Control2)_rightButton).SetPadding(new System.Drawing.Point(width - this.Scale(8) - _rightButton.GetWidth(), buttonTop));
            // The height adds the 26-pixel button height from CreateButton and a 10-pixel bottom
            // margin.
            this.SetClientSize(width, buttonTop + this.Scale(26) + this.Scale(10));
        }
        /// <summary>
        /// 스냅샷으로 패널을 갱신한다.
        /// </summary>
        public void ShowSnapshot(ResellSnapshot snapshot) {
            bool slotsChanged;
            System.Collections.Generic.List<InventoryItem> selectedItems;
            // Icons go into both grids because the picked grid shows copies of bag items.
            foreach (System.Collections.Generic.KeyValuePair<string, ImageSource> icon in snapshot.GetInventory().NewIcons) {
                _selectedGrid.CacheIcon(icon.Key, icon.Value);
                _inventoryGrid.CacheIcon(icon.Key, icon.Value);
            }
            // From here on the panel shares these collections with the snapshot instead of holding
            // copies.
            _lockedIds = snapshot.GetLockedIds();
            _selectedIds = snapshot.GetSelectedIds();
            _money = snapshot.GetMoney();
            // Computed before _slotCount is overwritten; only a change of slot count triggers
            // UpdateLayout below.
            slotsChanged = !(_slotCount == snapshot.GetInventory().GetSlotCount());
            _slotCount = snapshot.GetInventory().GetSlotCount();
            _inventoryGrid.LoadItems((System.Collections.Generic.IEnumerable<InventoryItem>)snapshot.GetInventory().GetItems(), snapshot.GetInventory().GetSlotCount());
            // Highlights and marks are cleared before refilling, so IDs from the previous snapshot
            // do not linger.
            _inventoryGrid.HighlightIds.Clear();
            foreach (long selectedId in snapshot.GetSelectedIds()) {
                _inventoryGrid.HighlightIds.Add(selectedId);
            }
            _inventoryGrid.MarkedIds.Clear();
            foreach (long lockedId in snapshot.GetLockedIds()) {
                _inventoryGrid.MarkedIds.Add(lockedId);
            }
            selectedItems = new System.Collections.Generic.List<InventoryItem>(snapshot.GetSelectedIds().Count);
            // Only the first 30 selected IDs are placed. Each is found by a linear search of the
            // bag, and its copy takes the list position as its slot. An ID with no bag item is
            // skipped but keeps its position: selected [5, 9, 12] with 9 missing fills slots 0 and
            // 2 and leaves slot 1 empty.
            for (int i = 0; i < snapshot.GetSelectedIds().Count && i < 30; i++) {
                foreach (InventoryItem item in snapshot.GetInventory().GetItems()) {
                    if (item.GetId() == snapshot.GetSelectedIds()[i]) {
                        // Slot is set on the value returned by Clone, so the item the bag grid
                        // shows keeps its own slot.
                        InventoryItem copy = item.Clone();
                        copy.Slot = i;
                        selectedItems.Add(copy);
                        break;
                    }
                }
            }
            // Layout reruns only on a slot-count change, which also reapplies that count to the
            // bag grid.
            if (slotsChanged) {
                this.UpdateLayout();
            }
            _selectedGrid.LoadItems((System.Collections.Generic.IEnumerable<InventoryItem>)selectedItems, 30);
            _selectedGrid.ClearSelection();
            this.RefreshButtons();
        }
        private void RefreshButtons() {
            // Nothing to sell or clear while the list is empty (as the HUD's sell button); the money is the game's quote, -1 while it is computed.
            bool ready = _selectedIds.Count > 0;
            // Example: with 3 selected and money 12500, the line reads "3/30 · 12,500 BN" in a
            // culture that groups digits with commas; a negative money value shows only "3/30".
            _leftButton.SetEnabled(ready);
            _rightButton.SetEnabled(ready);
            ((Control2)_infoLabel).Text = _money >= 0 && ready ? $"{_selectedIds.Count}/{MaxSelected} · {_money:N0} BN" : $"{_selectedIds.Count}/{MaxSelected}";
        }
        private void OnItemClicked(InventoryItem item) {
            // A null item is ignored; presses on either grid toggle in the same way.
            if (item != null) {
                this.ToggleItem(item);
            }
        }
        private void OnSelectedItemClicked(InventoryItem item) {
            if (item != null) {
                this.ToggleItem(item);
            }
        }
        private void ToggleItem(InventoryItem item) {
            // The id is captured in a RemoveState, so the queued action toggles the item that was
            // clicked even if another snapshot arrives before the queue runs.
            InventoryPanel.RemoveState state = new InventoryPanel.RemoveState();
            state.id = item.GetId();
            ClassicWindowHost.EnqueueUiAction(new System.Action<MainGame>(state.Apply));
        }
        private void HidePanel() {
            Hide();
        }

        /// <summary>
        /// Holds one instance and lazily cached delegates, so every click of a button queues the
        /// same Action&lt;MainGame&gt; object rather than a new one.
        /// </summary>
        [Serializable]
        private sealed class PublishActions {
            public static System.Action<MainGame> publishRequest;
            public static System.Action publishSelected;
            public static System.Action<MainGame> publishOnly;
            public static System.Action publishAll;
            public static readonly InventoryPanel.PublishActions Instance = new InventoryPanel.PublishActions();
            public PublishActions() { }
            internal void PublishRequests() {
                // The delegate is created on the first click and reused afterwards; when the queue
                // runs it calls SendWatchList on the game.
                ClassicWindowHost.EnqueueUiAction(publishRequest ?? (publishRequest = new System.Action<MainGame>(Instance.PublishSelected)));
            }
            internal void PublishSelected(MainGame host) {
                host.SendWatchList();
            }
            internal void PublishOnly() {
                // Same caching for the right button, whose queued action calls ClearWatchList.
                ClassicWindowHost.EnqueueUiAction(publishOnly ?? (publishOnly = new System.Action<MainGame>(Instance.PublishAll)));
            }
            internal void PublishAll(MainGame host) {
                host.ClearWatchList();
            }
        }

        private sealed class ButtonClickHandler {
            public System.Action callback;
            public ButtonClickHandler() { }
            /// <summary>
            /// Adapts an EventHandler to a parameterless action; the sender and event arguments are
            /// ignored, and a null callback throws NullReferenceException.
            /// </summary>
            internal void OnClick(object sender, System.EventArgs e) {
                callback();
            }
        }

        private sealed class RemoveState {
            public long id;
            public RemoveState() { }
            internal void Apply(MainGame host) {
                host.ToggleWatch(id);
            }
        }
    }
}

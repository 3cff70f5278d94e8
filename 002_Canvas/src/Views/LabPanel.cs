/*
 * Dialog panel that shows one creature: its picture, four text lines, an HP bar and follow
 * buttons, plus an inventory grid and a pet bag grid when the creature is the player's own.
 * ApplySnapshot stores the snapshot, feeds new icons and items to both grids and reruns
 * LayoutControls, which hides parts and stacks the lower controls top to bottom before sizing the
 * panel. Buttons, double-clicks and drops never edit the grids directly; each queues a closure
 * through ClassicWindowHost.EnqueueUiAction that later runs against the game session. Drags are
 * tracked in dragItem and dragSource by the grids' drag-start events and resolved by CompleteDrag
 * from the cursor position.
 */
#nullable enable

using System;
using System.Drawing;
using System.Runtime.InteropServices;
using App;
using App.Panels;
using App.Scrolling;
using Apartments.Models;
using Canvas;
using Controls;
using Launcher;
using FontStyle = App.FontStyle;
using GraphicsUnit = App.GraphicsUnit;
using Pen = App.Pen;
using SolidBrush = Controls.SolidBrush;

namespace Views
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    sealed partial class LabPanel: DialogPanel
    {
        readonly PictureBox creatureImage;
        readonly Label headerLabel;
        readonly Label subLabel;
        readonly Label detailLabel;
        readonly Label extraLabel;
        readonly Label captionLabel;
        readonly Label mineInfoLabel;
        readonly Label inventoryTitleLabel;
        readonly Label bagTitleLabel;
        readonly BorderedPanel statsPanel;
        readonly BorderedPanel minePanel;
        readonly BorderedPanel hpBarPanel;
        readonly ItemGridControl inventoryGrid;
        readonly ItemGridControl bagGrid;
        readonly ImageButton careButton;
        readonly ImageButton trainButton;
        readonly ImageButton refreshButton;
        readonly ImageButton closeButton;
        readonly ImageButton useButton;
        readonly ImageButton equipButton;
        readonly ImageButton storeButton;
        /// <summary>
        /// Owned by the panel: SetImage disposes the previous bitmap after handing the new one to
        /// creatureImage.
        /// </summary>
        PixelBitmap? creatureBitmap;
        /// <summary>
        /// Slot counts start at 30 and 10 and are replaced by each snapshot's capacities.
        /// </summary>
        int inventorySlots;
        int bagSlots;
        long equippedItemId;
        /// <summary>
        /// Starts empty rather than null so IsWorn's Array.IndexOf always has an array to search.
        /// </summary>
        long[] wornItemIds;
        /// <summary>
        /// Null until the first ApplySnapshot; LayoutControls then treats the creature as the
        /// player's own and alive.
        /// </summary>
        CreatureSnapshot? creature;
        /// <summary>
        /// Set by either grid's drag-start handler and cleared at the start of CompleteDrag.
        /// </summary>
        InventoryItem? dragItem;
        ItemGridControl? dragSource;
        /// <summary>
        /// Logical width; LayoutControls scales it and right-aligns closeButton at 352, leaving an
        /// 8-pixel margin.
        /// </summary>
        const int PanelWidth = 360;
        const int DefaultHeight = 500;

        /// <summary>
        /// Pet picture and labels, HP bar, stay/follow, then (own pet) the inventory grid, the pet bag, the caption and the
        /// item buttons; LayoutControls places the lower part from the snapshot.
        /// </summary>
        public LabPanel() {
            Text = "조이몬";
            wornItemIds = Array.Empty<long>();
            inventorySlots = 30;
            bagSlots = 10;
            creatureImage = new PictureBox();
            creatureImage.SetPadding(ScalePoint(8, 8));
            creatureImage.SetMargin(ScaleSize(100, 100));
            creatureImage.SetMargin(SizeMode.Zoom);
            headerLabel = new Label();
            subLabel = new Label();
            detailLabel = new Label();
            extraLabel = new Label();
            // Four labels 20 high stepped by 24, so they sit at y 8, 32, 56 and 80, right of the
            // picture that ends at x 108.
            int y = 8;
            foreach (Label label in new[] { headerLabel, subLabel, detailLabel, extraLabel })
            {
                StyleLabel(label, 9f, Color.White, label == headerLabel, 116, y, 236, 20);
                y += 24;
            }
            statsPanel = new BorderedPanel();
            ((Control2)statsPanel).SetMargin(Size.Empty);
            hpBarPanel = new BorderedPanel();
            ((Control2)hpBarPanel).SetPadding(ScalePoint(8, 114));
            ((Control2)hpBarPanel).SetMargin(ScaleSize(344, 20));
            hpBarPanel.AddPaint(OnHpBarPaint);
            // careButton asks the session to follow (true) and trainButton to stay (false);
            // neither changes the panel until a new snapshot arrives.
            careButton = CreateButton("따라다니기", Color.FromArgb(70, 70, 70), 170, () => ClassicWindowHost.EnqueueUiAction((MainGame g) => g.WithSession(s => s.SetPetFollow(true))));
            careButton.SetPadding(ScalePoint(8, 140));
            trainButton = CreateButton("집에 있기", Color.FromArgb(70, 70, 70), 170, () => ClassicWindowHost.EnqueueUiAction((MainGame g) => g.WithSession(s => s.SetPetFollow(false))));
            trainButton.SetPadding(ScalePoint(182, 140));
            // Auto-sized, so its bottom follows the inventory grid inside it, which LayoutControls
            // uses to place the bag.
            minePanel = new LockedPanel();
            ((Control2)minePanel).SetPadding(ScalePoint(0, 168));
            minePanel.SetAutoSize(true);
            mineInfoLabel = new Label();
            StyleLabel(mineInfoLabel, 8.5f, Color.FromArgb(160, 168, 180), false, 12, 0, 336, 18);
            inventoryTitleLabel = new Label { Text = "" };
            StyleLabel(inventoryTitleLabel, 9f, Color.White, true, 12, 20, 336, 20);
            inventoryGrid = new ItemGridControl(GetForwardButton(), 8);
            inventoryGrid.SetPadding(ScalePoint(8, 42));
            inventoryGrid.ItemPressed += OnInventoryItemClicked;
            inventoryGrid.ItemDragging += OnInventoryDragStart;
            // Both grids report a finished drag through DragCanceled, so every drop is resolved by
            // CompleteDrag.
            inventoryGrid.DragCanceled += CompleteDrag;
            foreach (Control2 c in new Control2[] { mineInfoLabel, inventoryTitleLabel, inventoryGrid })
                ((Control2)minePanel).Controls.Add(c);
            // The bag grid sits directly on the panel, not in minePanel; LayoutControls places it
            // under minePanel.
            bagTitleLabel = new Label { Text = "조이몬 가방" };
            StyleLabel(bagTitleLabel, 9f, Color.White, true, 12, 0, 336, 20);
            bagGrid = new ItemGridControl(GetForwardButton(), 8);
            bagGrid.ItemPressed += OnBagItemClicked;
            bagGrid.ItemDoubleClicked += OnBagItemDoubleClicked;
            bagGrid.ItemDragging += OnBagDragStart;
            bagGrid.DragCanceled += CompleteDrag;
            captionLabel = new Label();
            StyleLabel(captionLabel, 8.5f, Color.FromArgb(255, 200, 60), false, 8, 0, 344, 18);
            refreshButton = CreateButton("새로고침", Color.FromArgb(70, 70, 70), 70, () => ClassicWindowHost.EnqueueUiAction((MainGame g) => g.RequestLiveSnapshot()));
            useButton = CreateButton("사용", Color.FromArgb(70, 70, 70), 56, UseSelected);
            equipButton = CreateButton("착용", Color.FromArgb(70, 70, 70), 56, ToggleEquipSelected);
            storeButton = CreateButton("", Color.FromArgb(70, 70, 70), 56, StoreSelected);
            // Queues a neighborhood refresh, then hides the panel at once without waiting for it.
            closeButton = CreateButton("닫기", Color.FromArgb(70, 70, 70), 70, () => { ClassicWindowHost.EnqueueUiAction((MainGame g) => g.RefreshNeighborhood()); Hide(); });
            foreach (Control2 c in new Control2[] { creatureImage, headerLabel, subLabel, detailLabel, extraLabel, hpBarPanel, careButton, trainButton, minePanel, bagTitleLabel, bagGrid, captionLabel, refreshButton, useButton, equipButton, storeButton, closeButton })
                Controls.Add(c);
            SetMargin(Color.FromArgb(37, 37, 37));
            LayoutControls();
            // No item can be selected yet, so this leaves use, equip and store disabled.
            RefreshSelection();
        }

        /// <summary>
        /// Id 0 is never worn; otherwise an id counts as worn if it equals equippedItemId or
        /// appears anywhere in wornItemIds.
        /// </summary>
        bool IsWorn(long id) {
            return id != 0 && (id == equippedItemId || !(Array.IndexOf(wornItemIds, id) < 0));
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        class LockedPanel: BorderedPanel
        {
            public LockedPanel() {
                SetStyle(ControlStyles.h, true);
            }
        }

        /// <summary>
        /// Takes unscaled coordinates and sizes from the 100% layout and scales them here;
        /// auto-size is turned off so the given size holds.
        /// </summary>
        void StyleLabel(Label label, float size, Color color, bool bold, int x, int y, int width, int height) {
            label.SetAutoSize(false);
            label.SetPadding(color);
            label.SetPadding(ScalePoint(x, y));
            label.SetMargin(ScaleSize(width, height));
            label.SetCanSelect(true);
            label.Font = new FontSpec("맑은 고딕", size, bold ? GraphicsUnit.Bold : GraphicsUnit.Regular, FontStyle.Point, (byte)129);
        }

        /// <summary>
        /// Every button is 24 logical pixels high and flat with no border; the Action is wrapped in
        /// a local handler that ignores sender and arguments.
        /// </summary>
        ImageButton CreateButton(string text, Color backColor, int width, Action onClick) {
            ImageButton button = new();
            button.Text = text;
            button.SetMargin(ScaleSize(width, 24));
            button.SetFlatStyle(Phase.Init);
            button.SetPadding(Color.White);
            button.SetMargin(backColor);
            button.SetUseVisualStyleBackColor(false);
            button.SetMargin(Cursors.PointingHand());
            button.SetCanSelect(false);
            button.Font = new FontSpec("맑은 고딕", 8.5f, GraphicsUnit.Regular, FontStyle.Point, (byte)129);
            button.GetFlatAppearance().SetBorderSize(0);
            button.SetMargin(OnClick);

            void OnClick(object? sender, EventArgs e) {
                onClick();
            }

            return button;
        }

        /// <summary>
        /// Icons are cached before LoadItems so new items can find them, and slot counts are stored
        /// before LayoutControls because it pushes them to the grids; the HP bar is invalidated
        /// because its paint reads creature.
        /// </summary>
        public void ApplySnapshot(CreatureSnapshot snapshot) {
            creature = snapshot;
            foreach (var icon in snapshot.Inv.NewIcons) {
                inventoryGrid.CacheIcon(icon.Key, icon.Value);
                bagGrid.CacheIcon(icon.Key, icon.Value);
            }
            inventorySlots = snapshot.Inv.Capacity;
            bagSlots = snapshot.BagCapacity;
            inventoryGrid.LoadItems(snapshot.Inv.Items, inventorySlots);
            bagGrid.LoadItems(snapshot.Bag, bagSlots);
            LayoutControls();
            hpBarPanel.Invalidate();
        }

        /// <summary>
        /// Rebuilds visibility and vertical positions from the current snapshot; called after every
        /// snapshot since visibility and grid heights can change.
        /// </summary>
        void LayoutControls() {
            var mine = creature?.Mine ?? true;
            var dead = creature?.Dead ?? false;
            minePanel.SetVisible(mine);
            inventoryTitleLabel.SetVisible(mine);
            inventoryGrid.SetVisible(mine);
            mineInfoLabel.SetVisible(mine);
            // A dead own creature keeps its grids and item buttons but loses the follow buttons.
            var canAct = mine && !dead;
            trainButton.SetVisible(canAct);
            careButton.SetVisible(canAct);
            storeButton.SetVisible(mine);
            equipButton.SetVisible(mine);
            useButton.SetVisible(mine);
            bagGrid.SetVisible(mine);
            bagTitleLabel.SetVisible(mine);
            inventoryGrid.SetSlotCount(inventorySlots);
            bagGrid.SetSlotCount(bagSlots);
            // Example at 100% scale for someone else's creature: follow buttons hidden, so top is
            // the HP bar bottom 134, plus 6 gives 140; caption ends at 158, buttons start at 162,
            // and the panel height becomes 162 + 24 + 8 = 194.
            var top = careButton.IsEffectivelyVisible() ? careButton.GetBottom() : hpBarPanel.GetBottom();
            // Inside the else branch 0 never wins the Max, so a hidden minePanel does not push
            // content down.
            top = Math.Max(top, mine ? minePanel.GetBottom() : 0) + Scale(6);
            if (mine)
            {
                bagTitleLabel.SetPadding(new Point(Scale(12), top));
                bagGrid.SetPadding(new Point(Scale(8), bagTitleLabel.GetBottom()));
                top = bagGrid.GetBottom() + Scale(4);
            }
            captionLabel.SetPadding(new Point(Scale(8), top));
            top = captionLabel.GetBottom() + Scale(4);
            refreshButton.SetPadding(new Point(Scale(8), top));
            // use, equip and store are chained left to right with 4-pixel gaps after
            // refreshButton.
            useButton.SetPadding(new Point(refreshButton.GetRight() + Scale(4), top));
            equipButton.SetPadding(new Point(useButton.GetRight() + Scale(4), top));
            storeButton.SetPadding(new Point(equipButton.GetRight() + Scale(4), top));
            closeButton.SetPadding(new Point(Scale(352) - closeButton.GetWidth(), top));
            // Height follows the button row, so the panel grows or shrinks with the grids above
            // it.
            SetClientSize(Scale(PanelWidth), refreshButton.GetBottom() + Scale(8));
        }

        /// <summary>
        /// The new bitmap is assigned before the old one is disposed, so the picture box never
        /// holds a disposed image; a null image clears it.
        /// </summary>
        public void SetImage(ImageSource image) {
            var previous = creatureBitmap;
            creatureBitmap = image == null ? null : ToBitmap(image);
            creatureImage.SetMargin(creatureBitmap);
            previous?.Dispose();
        }

        /// <summary>
        /// Copies row by row because the bitmap stride can exceed Width*4. The source is read as
        /// tightly packed 4-byte pixels, so image.GetPixels() must hold at least Width*Height*4 bytes.
        /// </summary>
        static PixelBitmap ToBitmap(ImageSource image) {
            PixelBitmap bitmap = new(image.GetWidth(), image.GetHeight(), Palette.Secondary);
            BitmapLockData data = bitmap.LockPixels(new Rectangle(0, 0, image.GetWidth(), image.GetHeight()), Quality.Medium, Palette.Secondary);
            try
            {
                // Example for a 10-pixel-wide image: row 2 reads from source offset 80 and writes
                // 40 bytes at Scan0 plus twice the stride.
                for (int row = 0; row < image.GetHeight(); row++)
                    Marshal.Copy(image.GetPixels(), row * image.GetWidth() * 4, data.Scan0() + row * data.Stride(), image.GetWidth() * 4);
            }
            finally
            {
                // Unlocking in finally keeps the bitmap usable even if a copy throws.
                bitmap.Unlock(data);
            }
            return bitmap;
        }

        public void SetCaption(string caption) {
            captionLabel.Text = caption;
        }

        /// <summary>
        /// Draws the label, a dark track, a red fill proportional to HP and a grey border, all from
        /// the last snapshot.
        /// </summary>
        void OnHpBarPaint(object? sender, PaintArgs e) {
            Graphics2 graphics = e.Graphics();
            var snapshot = creature;
            using (FontSpec font = new("맑은 고딕", 9f, GraphicsUnit.Regular, FontStyle.Point, (byte)0))
            using (SolidBrush textBrush = new(Color.FromArgb(220, 220, 220)))
            {
                // The label is centred vertically from the font's line height.
                graphics.DrawString("HP", font, textBrush, 0f, (hpBarPanel.GetHeight() - font.LineHeightPixels()) / 2f, null);
                var bar = new Rectangle(Scale(34), Scale(2), hpBarPanel.GetWidth() - Scale(36), hpBarPanel.GetHeight() - Scale(4));
                using (SolidBrush backBrush = new(Color.FromArgb(40, 40, 40)))
                    graphics.FillRectangle(backBrush, bar);
                // With no snapshot the bar is empty; max is at least 1 so the division never hits
                // zero.
                int max = snapshot == null ? 1 : Math.Max(1, snapshot.HpMax);
                int hp = snapshot == null ? 0 : Math.Clamp(snapshot.Hp, 0, max);
                // Example: a 308-pixel bar with 30 of 120 HP gives 308 * 0.25 = 77 filled pixels;
                // HP above max is clamped so the fill never overruns.
                int filled = (int)(bar.Width * (hp / (float)max));
                if (filled > 0)
                    using (SolidBrush fillBrush = new(Color.FromArgb(200, 80, 80)))
                        graphics.FillRectangle(fillBrush, new Rectangle(bar.X, bar.Y, filled, bar.Height));
                using (Pen border = new(Color.FromArgb(100, 100, 100), 1f))
                    graphics.DrawRectangle(border, bar);
            }
        }

        /// <summary>
        /// Clears drag state before anything else, so a repeated call or a call with no drag in
        /// progress does nothing.
        /// </summary>
        void CompleteDrag() {
            var item = dragItem;
            var source = dragSource;
            dragItem = null;
            dragSource = null;
            if (item == null || source == null)
                return;

            Point cursor = CursorInfo.Position;
            // A bag item dropped on the inventory goes to that slot if empty; on an occupied slot
            // -1 lets the session choose; a drop outside the grid is ignored.
            if (source == bagGrid)
            {
                int slot = SlotAt(inventoryGrid, cursor);
                if (slot < 0)
                    return;
                TakeFromBag(item, inventoryGrid.GetItem(slot) == null ? slot : -1);
                return;
            }

            // An inventory item dropped on the bag follows the same rule, with empty slot kept and
            // occupied slot turned into -1.
            int target = SlotAt(bagGrid, cursor);
            if (target < 0)
                return;
            var toSlot = bagGrid.GetItem(target) == null ? target : -1;
            // The index is copied now because the queued closure runs later, after the drag state
            // is gone.
            var index = item.Index;
            ClassicWindowHost.EnqueueUiAction((MainGame g) => g.WithSession(Run));

            void Run(GameSession session)
            {
                session.MoveToBag(index, toSlot);
            }
        }

        /// <summary>
        /// Hit-tests with the grid's own geometry: 36-pixel cells on a 42-pixel pitch from a
        /// 3-pixel margin, scaled by grid.Scale; gaps between cells return -1.
        /// </summary>
        static int SlotAt(ItemGridControl grid, Point screenPoint) {
            Point local = grid.PointToClient(screenPoint);
            if (!grid.GetClientRectangle().Contains(local))
                return -1;
            for (int i = 0; i < grid.SlotCount; i++)
            {
                // Example with 8 columns: slot 10 is column 2, row 1, so its cell starts at x 87,
                // y 45 before scaling.
                Rectangle cell = new(Scale(3 + i % grid.Columns * 42), Scale(3 + i / grid.Columns * 42), Scale(36), Scale(36));
                if (cell.Contains(local))
                    return i;
            }
            return -1;

            int Scale(int value) {
                return (int)Math.Round(value * grid.Scale);
            }
        }

        /// <summary>
        /// Only the inventory grid's selection enables the buttons, since all three act on an
        /// inventory item; bag clicks call this too.
        /// </summary>
        void RefreshSelection() {
            bool picked = inventoryGrid.SelectedItem != null;
            useButton.SetEnabled(picked);
            equipButton.SetEnabled(picked);
            storeButton.SetEnabled(picked);
        }

        void OnInventoryItemClicked(InventoryItem item) {
            RefreshSelection();
        }

        void OnInventoryDragStart(InventoryItem item, Point location, bool isRight) {
            dragItem = item;
            dragSource = inventoryGrid;
        }

        void OnBagItemClicked(InventoryItem item) {
            RefreshSelection();
        }

        /// <summary>
        /// A double-clicked bag item returns to the inventory in a slot the session chooses.
        /// </summary>
        void OnBagItemDoubleClicked(InventoryItem item) {
            TakeFromBag(item, -1);
        }

        /// <summary>
        /// Takes a bag item back into the inventory; slot -1 lets the session choose where it lands.
        /// </summary>
        void TakeFromBag(InventoryItem item, int slot) {
            var index = item.Index;
            ClassicWindowHost.EnqueueUiAction((MainGame g) => g.WithSession(Run));

            void Run(GameSession session)
            {
                session.TakeFromPetBag(index, slot);
            }
        }

        void OnBagDragStart(InventoryItem item, Point location, bool isRight) {
            dragItem = item;
            dragSource = bagGrid;
        }

        /// <summary>
        /// Does nothing when no inventory item is selected; the use itself happens later in the
        /// session.
        /// </summary>
        void UseSelected() {
            InventoryItem? item = inventoryGrid.SelectedItem;
            if (item != null)
            {
                var index = item.Index;
                ClassicWindowHost.EnqueueUiAction((MainGame g) => g.WithSession(Run));

                void Run(GameSession session)
                {
                    session.UseItem(index);
                }
            }
        }

        void ToggleEquipSelected() {
            InventoryItem? item = inventoryGrid.SelectedItem;
            if (item != null)
            {
                // Worn state is read at click time, so the queued action equips or unequips based
                // on that moment, even if a later snapshot changes it.
                bool worn = IsWorn(item.Id);
                var index = item.Index;
                ClassicWindowHost.EnqueueUiAction((MainGame g) => g.WithSession(Run));

                void Run(GameSession session)
                {
                    if (worn)
                        session.UnequipItem(index);
                    else
                        session.EquipItem(index);
                }
            }
        }

        /// <summary>
        /// Sends the selected inventory item to the pet bag with -1, letting the session choose the
        /// bag slot.
        /// </summary>
        void StoreSelected() {
            InventoryItem? item = inventoryGrid.SelectedItem;
            if (item != null)
            {
                var index = item.Index;
                ClassicWindowHost.EnqueueUiAction((MainGame g) => g.WithSession(Run));

                void Run(GameSession session)
                {
                    session.MoveToBag(index, -1);
                }
            }
        }
    }
}

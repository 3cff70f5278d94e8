/*
 * Runs a shop-style tool window: an info area on top with item details and colour, use and close
 * buttons, pages of item grids below it, and a preview column that widens the window while a
 * tintable item is selected. ApplySnapshot caches icons, stores the snapshot and its selection,
 * and rebuilds the grids; picking a grid item updates selectedNo, queues a listing request and
 * calls RefreshDetails, which sets button states and opens or closes the preview. Colour editing
 * records the starting values in a PickSession and opens the picker dialog. Changes are sent at
 * most once per 50 ms timer tick, and repeats are skipped. Accepting keeps the last sent colour,
 * while closing, cancelling or hiding the panel sends the recorded starting values back. Every
 * game-side effect is queued through ClassicWindowHost.EnqueueUiAction instead of being called
 * directly.
 */
using Launcher;
using Apartments.Models;
using App.Scrolling;
using Controls;
using Canvas;
using App;
using App.Panels;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace Views
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal sealed partial class PickerPanel : ToolWindow
    {
        /// <summary>
        /// When true, RefreshDetails keeps the use button disabled and GetUsableItem returns null,
        /// which blocks both the click and the count prompt.
        /// </summary>
        private bool isReadOnly;
        /// <summary>
        /// Layout values are in unscaled pixels and go through ScaleSize, ScalePoint or ScaleValue
        /// before use.
        /// </summary>
        private const int GridColumns = 6;
        private const int GridSpacing = 10;
        private const int PageSize = 60;
        /// <summary>
        /// Y offset where the item pages begin; infoPanel is exactly this tall, so its bottom edge
        /// meets the top of gridHost.
        /// </summary>
        private const int ListTop = 252;
        private const int CollapsedWidth = 294;
        private const int PanelHeight = 398;
        private const int PreviewLeft = 297;
        private const int LeftMargin = 8;
        /// <summary>
        /// Width used while the preview column is shown; PreviewLeft 297 plus PreviewWidth 203 ends
        /// at 500, leaving 21 pixels on the right.
        /// </summary>
        private const int ExpandedWidth = 521;
        private const int PreviewWidth = 203;
        private const int PreviewHeight = 246;
        private readonly BorderedPanel gridHost;
        private readonly List<ItemGridControl> grids;
        private readonly Dictionary<string, ImageSource> iconCache;
        private readonly BorderedPanel infoPanel;
        private readonly TextLabel titleLabel;
        private readonly TextLabel countLabel;
        private readonly TextLabel detailLabel;
        private readonly TextLabel statusLabel;
        private readonly TextLabel previewLabel;
        private readonly TextLabel layerLabel;
        private readonly TextLabel hintLabel;
        private readonly ImageButton colorButton;
        private readonly ImageButton useButton;
        private readonly PictureBox previewImage;
        private readonly BorderedPanel previewPanel;
        private readonly ImageButton prevLayerButton;
        private readonly ImageButton nextLayerButton;
        private readonly ImageButton clearButton;
        private readonly ImageButton closeButton;
        /// <summary>
        /// Tracks whether the preview column is shown, so SetPreviewOpen resizes, disposes and
        /// cancels only once per open or close transition.
        /// </summary>
        private bool previewOpen;
        /// <summary>
        /// Index into the selected item's layer id list; it can be out of range, so GetCurrentLayer
        /// and RefreshDetails clamp it on read, and StepLayer wraps it.
        /// </summary>
        private int layerIndex;
        private ShopSnapshot snapshot;
        private string title;
        /// <summary>
        /// Item number of the current selection; 0 means none, and FindSelectedItem then returns
        /// null.
        /// </summary>
        private long selectedNo;
        private ColorPickerDialog colorDialog;
        /// <summary>
        /// Starting state captured when the colour picker opened; non-null means an edit is in
        /// progress whose starting values can still be restored.
        /// </summary>
        private PickSession pickSession;
        /// <summary>
        /// Latest colour from the dialog that has not been sent yet; cleared by every flush, cancel
        /// and close.
        /// </summary>
        private Color? pendingColor;
        /// <summary>
        /// Last colour and blend pair actually sent; FlushPendingColor compares against both and
        /// skips a send when neither changed.
        /// </summary>
        private Color? lastSentColor;
        private (int, int) lastSentBlend;
        private readonly PollTimer colorTimer;
        private readonly PollTimer holdTimer;
        /// <summary>
        /// Set when the hold timer opened the count prompt, so the click that arrives on release is
        /// swallowed instead of also buying one item.
        /// </summary>
        private bool holdFired;
        private readonly ItemStyle itemStyle;
        private static readonly Color PanelBackColor = Color.FromArgb(37, 37, 37);
        private static readonly Color ButtonBackColor = Color.FromArgb(45, 45, 45);
        private static readonly Color MutedTextColor = Color.FromArgb(160, 168, 180);
        /// <summary>
        /// Details of the picked item with colour / use / close on top, the item pages below (ListTop); the preview column
        /// (image and layer buttons) widens the window while a tintable item is picked.
        /// </summary>
        public PickerPanel()
        {
            this.Text = "상점";
            this.grids = new List<ItemGridControl>();
            this.iconCache = new Dictionary<string, ImageSource>();
            this.itemStyle = new ItemStyle();
            FontSpec bold = new FontSpec("맑은 고딕", 10f, global::App.GraphicsUnit.Point, global::App.FontStyle.Bold, 129);
            FontSpec regular = new FontSpec("맑은 고딕", 9f, global::App.GraphicsUnit.Point, global::App.FontStyle.Regular, 129);
            // infoPanel is CollapsedWidth by ListTop (294 by 252), covering the top of the window
            // down to where gridHost starts.
            this.infoPanel = new BorderedPanel();
            ((Control2)this.infoPanel).SetMargin(this.ScaleSize(CollapsedWidth, ListTop));
            ((Control2)this.infoPanel).SetMargin(PanelBackColor);
            this.titleLabel = new TextLabel();
            this.countLabel = new TextLabel();
            this.detailLabel = new TextLabel();
            this.statusLabel = new TextLabel();
            this.hintLabel = new TextLabel { Text = "" };
            this.SetupLabel(this.titleLabel, LeftMargin, 8, bold, Color.White);
            this.SetupLabel(this.countLabel, LeftMargin, 32, regular, MutedTextColor);
            this.SetupLabel(this.detailLabel, LeftMargin, 56, regular, Color.White);
            ((Control2)this.detailLabel).SetMargin(this.ScaleSize(254, 110));
            this.SetupLabel(this.statusLabel, LeftMargin, 170, regular, Color.FromArgb(255, 200, 60));
            this.SetupLabel(this.hintLabel, LeftMargin, 192, regular, MutedTextColor);
            // The three buttons share the row at y 216: colour 8 to 96, use 100 to 188, close 192
            // to 286, leaving an 8-pixel margin inside the 294 width.
            this.colorButton = this.CreateButton("색상", LeftMargin, 216, 88, 28, ButtonBackColor, this.OpenColorPicker);
            this.useButton = this.CreateButton("사용", 100, 216, 88, 28, ButtonBackColor, this.UseSelectedItem);
            // The use button also gets raw mouse handlers for the long-press and count prompt, in
            // addition to the click action from CreateButton.
            this.useButton.AddMouseDown(new EventHandler<MouseArgs>(this.OnUseMouseDown));
            this.useButton.AddMouseUp(new EventHandler<MouseArgs>(this.OnUseMouseUp));
            this.closeButton = this.CreateButton("닫기", 192, 216, 94, 28, ButtonBackColor, this.ClosePanel);
            foreach (Control2 c in new Control2[] { this.titleLabel, this.countLabel, this.detailLabel, this.statusLabel, this.hintLabel, this.colorButton, this.useButton, this.closeButton })
                ((Control2)this.infoPanel).Controls.Add(c);
            // gridHost sits at (8, 252) and is 278 by 138, which is (294 − 2·8) by (398 − 252 −
            // 8), filling the space under infoPanel.
            this.gridHost = new BorderedPanel();
            ((ScrollViewport)this.gridHost).SetCanSelect(true);
            ((Control2)this.gridHost).SetPadding(this.ScalePoint(LeftMargin, ListTop));
            ((Control2)this.gridHost).SetMargin(this.ScaleSize(CollapsedWidth - LeftMargin * 2, PanelHeight - ListTop - LeftMargin));
            // The preview starts at x 297, just past the collapsed width of 294, so it lies
            // outside the client area until SetPreviewOpen widens the window to 521.
            this.previewImage = new PictureBox();
            ((Control2)this.previewImage).SetPadding(this.ScalePoint(PreviewLeft, LeftMargin));
            ((Control2)this.previewImage).SetMargin(this.ScaleSize(PreviewWidth, PreviewHeight));
            // Zoom scaling letterboxes the image, and SampleColorAt undoes exactly this fit when
            // it maps a click back to image pixels.
            this.previewImage.SetMargin(SizeMode.Zoom);
            this.previewImage.AddMouseDown(new EventHandler<MouseArgs>(this.OnPreviewMouseDown));
            this.previewImage.SetVisible(false);
            this.previewPanel = new BorderedPanel();
            this.previewPanel.SetVisible(false);
            this.previewLabel = new TextLabel { Text = "" };
            this.SetupLabel(this.previewLabel, PreviewLeft, 260, regular, MutedTextColor);
            ((Control2)this.previewLabel).SetMargin(this.ScaleSize(PreviewWidth, 36));
            this.layerLabel = new TextLabel();
            // layerLabel fills the gap between the two 40-wide arrow buttons: it runs from 341
            // (297 + 44) and is 115 wide (203 − 88), ending at 456, before the next button at 460.
            this.SetupLabel(this.layerLabel, PreviewLeft + 44, 304, regular, Color.White);
            ((Control2)this.layerLabel).SetMargin(this.ScaleSize(PreviewWidth - 88, 24));
            this.prevLayerButton = this.CreateButton("◀", PreviewLeft, 302, 40, 28, ButtonBackColor, this.PreviousLayer);
            this.nextLayerButton = this.CreateButton("▶", PreviewLeft + PreviewWidth - 40, 302, 40, 28, ButtonBackColor, this.NextLayer);
            // The full-width button under the layer controls runs ResetColor.
            this.clearButton = this.CreateButton("", PreviewLeft, 338, PreviewWidth, 28, ButtonBackColor, this.ResetColor);
            // The preview-column controls other than previewImage and previewPanel are not hidden,
            // but they sit beyond x 294 and so are outside the collapsed client area.
            foreach (Control2 c in new Control2[] { this.infoPanel, this.gridHost, this.previewImage, this.previewPanel, this.previewLabel, this.layerLabel, this.prevLayerButton, this.nextLayerButton, this.clearButton })
                ((Control2)this).Controls.Add(c);
            // colorTimer throttles colour sends to one per 50 ms tick; holdTimer is a one-shot 500
            // ms long-press detector for the use button.
            this.colorTimer = new PollTimer { Interval = 50 };
            this.colorTimer.Tick += this.OnColorTimerTick;
            this.holdTimer = new PollTimer { Interval = 500 };
            this.holdTimer.Tick += this.OnHoldTimerTick;
            ((Control2)this).SetMargin(PanelBackColor);
            // No snapshot exists yet, so FindSelectedItem returns null and the && chains in
            // RefreshDetails stop before touching snapshot, leaving labels empty and buttons
            // disabled.
            this.RefreshDetails();
            this.SetClientSize(this.ScaleValue(CollapsedWidth), this.ScaleValue(PanelHeight));
        }

        /// <summary>
        /// Forwards to OnPanelVisibleChanged, which cancels any colour session when the panel stops
        /// being visible.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            this.OnPanelVisibleChanged(this, e);
        }

        /// <summary>
        /// Gives every label a default size of 254 by 20 at the scaled position; callers that need
        /// a different size set it afterwards.
        /// </summary>
        private void SetupLabel(TextLabel label, int x, int y, FontSpec font, Color color)
        {
            label.SetAutoSize(false);
            ((Control2)label).SetPadding(this.ScalePoint(x, y));
            ((Control2)label).SetMargin(this.ScaleSize(254, 20));
            ((Control2)label).Font = font;
            ((Control2)label).SetPadding(color);
        }
        /// <summary>
        /// onClick is wrapped in an EventHandler that ignores sender and args, so plain Action
        /// methods such as ResetColor can serve as click handlers.
        /// </summary>
        private ImageButton CreateButton(string text, int x, int y, int width, int height, Color backColor, Action onClick)
        {
            ImageButton button = new ImageButton();
            ((Control2)button).Text = text;
            ((Control2)button).SetPadding(this.ScalePoint(x, y));
            ((Control2)button).SetMargin(this.ScaleSize(width, height));
            ((ButtonBase)button).SetFlatStyle(Phase.Init);
            ((Control2)button).SetPadding(Color.White);
            ((Control2)button).SetMargin(backColor);
            button.SetUseVisualStyle(false);
            ((Control2)button).SetMargin(Cursors.PointingHand());
            ((Control2)button).SetCanSelect(false);
            ((Control2)button).Font = new FontSpec("맑은 고딕", 9f, global::App.GraphicsUnit.Point, global::App.FontStyle.Bold, 129);
            ((ButtonBase)button).GetFlatAppearance().SetBorderSize(0);
            ((Control2)button).SetMargin(new EventHandler((_, _) => onClick()));
            return button;
        }
        /// <summary>
        /// Replaces every grid: old grids are removed and disposed, then the items are split into
        /// pages of 60, each in its own 6-column grid stacked vertically. For 130 items pageCount
        /// is (130 + 59) / 60 = 3, giving pages of 60, 60 and 10; an empty list still yields one
        /// empty grid.
        /// </summary>
        private void BuildGrids(List<ShopItem> items)
        {
            this.gridHost.SuspendLayout();
            foreach (ItemGridControl oldGrid in this.grids)
            {
                ((Control2)this.gridHost).Controls.Remove((Control2)oldGrid);
                oldGrid.Dispose();
            }
            this.grids.Clear();
            int pageCount = Math.Max(1, (items.Count + 60 - 1) / 60);
            int top = 0;
            for (int page = 0; page < pageCount; page++)
            {
                int start = page * 60;
                int count = Math.Min(60, items.Count - start);
                List<InventoryItem> gridItems = new List<InventoryItem>(Math.Max(0, count));
                for (int i = 0; i < count; i++)
                {
                    ShopItem item = items[start + i];
                    // In stall mode the item's count is shown, clamped to 1..int.MaxValue so it
                    // fits an int and is never zero; outside stall mode (or with no snapshot)
                    // every slot shows 1.
                    int quantity = this.snapshot?.GetStall() ?? false ? (int)Math.Clamp(item.GetCount(), 1L, 2147483647L) : 1;
                    // The slot index i is the position within this page, not within the whole
                    // list, and the item number is kept so a press can be mapped back to the shop
                    // item.
                    gridItems.Add(new InventoryItem(item.GetNo(), i, quantity, item.GetName(), "", item.GetIconKey(), new uint?(), false, 0, 1, false));
                }
                ItemGridControl grid = new ItemGridControl(this.GetForwardButton(), 6)
                {
                    AcceptsDrops = false,
                    HighlightEnabled = false
                };
                ((Control2)grid).SetPadding(new Point(0, top));
                // Rounds the page's item count up to a multiple of 6, with a floor of 30 for the
                // first page and 6 for later ones; 10 items give 12, so page 0 gets 30 and a later
                // page gets 12. The result is capped at 64 when passed to LoadItems.
                int rows = page == 0 ? Math.Max(30, (count + 6 - 1) / 6 * 6) : Math.Max(6, (count + 6 - 1) / 6 * 6);
                // Each new grid is seeded with every cached icon, which is why ApplySnapshot fills
                // iconCache before calling this.
                foreach (KeyValuePair<string, ImageSource> icon in this.iconCache)
                {
                    grid.CacheIcon(icon.Key, icon.Value);
                }
                grid.LoadItems(gridItems, Math.Min(64, rows));
                // The lambda captures this page's grid so OnItemPicked knows which grid to leave
                // selected.
                grid.ItemPressed += (new Action<InventoryItem>(picked =>
                {
                    if (picked != null)
                    {
                        this.OnItemPicked(grid, picked.GetId());
                    }
                }));
                ((Control2)this.gridHost).Controls.Add((Control2)grid);
                this.grids.Add(grid);
                // Each grid is placed directly below the previous one, using the height it took
                // after LoadItems.
                top += grid.GetHeight();
            }
            this.gridHost.ResumeLayout();
        }
        /// <summary>
        /// Clears the selection in every other grid so only one page shows a selected slot, then
        /// records the number locally before the game side is asked to open the listing.
        /// </summary>
        private void OnItemPicked(ItemGridControl picked, long no)
        {
            foreach (ItemGridControl grid in this.grids)
            {
                if (grid != picked)
                {
                    grid.ClearSelection();
                }
            }
            this.selectedNo = no;
            ClassicWindowHost.EnqueueUiAction(sink => sink.OpenListing(no));
            // Details refresh immediately from the current snapshot, without waiting for a new
            // snapshot that reflects the listing request.
            this.RefreshDetails();
        }
        public void ApplySnapshot(ShopSnapshot snapshot)
        {
            // New icons are cached first, since BuildGrids seeds every new grid from the cache.
            foreach (KeyValuePair<string, ImageSource> icon in snapshot.NewIcons)
            {
                // TryAdd keeps the first image stored for a key, so a later image under the same
                // key does not replace it.
                this.iconCache.TryAdd(icon.Key, icon.Value);
            }
            this.snapshot = snapshot;
            // The snapshot's selection overrides any selection picked locally since the last
            // snapshot.
            this.selectedNo = snapshot.GetSelection();
            ((Control2)this.titleLabel).Text = snapshot.GetTitle();
            this.BuildGrids(snapshot.GetItems());
            this.SyncGridSelection();
        }
        /// <summary>
        /// Acts only when a snapshot exists, no grid currently shows a selection and selectedNo is
        /// non-zero; in that case it calls ClearSelection on each grid.
        /// </summary>
        private void SyncGridSelection()
        {
            if (this.snapshot == null)
            {
                return;
            }
            if (this.grids.Any(grid => grid.SelectedItem != null))
            {
                return;
            }
            if (this.selectedNo == 0L)
            {
                return;
            }
            foreach (ItemGridControl grid in this.grids)
            {
                grid.ClearSelection();
            }
        }
        /// <summary>
        /// Linear search of the snapshot's items by number; returns null if the number is not in
        /// the current item list.
        /// </summary>
        private ShopItem FindSelectedItem()
        {
            if (this.snapshot == null || this.selectedNo == 0L)
            {
                return null;
            }
            return this.snapshot.GetItems().FirstOrDefault(item => item.GetNo() == this.selectedNo);
        }
        /// <summary>
        /// On close, it hides the preview panel, disposes the shown image and cancels any colour
        /// session, which sends the starting tint back. In both directions it resizes the width to
        /// 521 or 294 and keeps the current height.
        /// </summary>
        private void SetPreviewOpen(bool open)
        {
            if (this.previewOpen == open)
            {
                return;
            }
            this.previewOpen = open;
            previewImage.SetVisible(open);
            if (!open)
            {
                this.previewPanel.SetVisible(false);
                FontSource oldImage = previewImage.Image();
                // The image is detached from the PictureBox before it is disposed, so the control
                // never holds a disposed image.
                previewImage.SetMargin((FontSource)null);
                oldImage?.Dispose();
                this.CancelColorSession();
            }
            this.ResizeClient(this.ScaleValue(open ? 521 : 294), this.GetClientSize().Height);
        }
        /// <summary>
        /// Swaps in the new bitmap first and only then disposes the old one, so the control always
        /// has a valid image assigned.
        /// </summary>
        public void ShowImage(ImageSource image)
        {
            FontSource oldImage = this.previewImage.Image();
            this.previewImage.SetMargin((FontSource)ConvertToBitmap(image));
            oldImage?.Dispose();
        }
        /// <summary>
        /// Copies the source pixels into a new bitmap one row at a time, at 4 bytes per pixel. The
        /// source is read as tightly packed rows, but the locked destination may have a wider
        /// stride. For width 10 each row is 40 bytes, read at row·40 and written at Scan0 +
        /// row·stride.
        /// </summary>
        internal static PixelBitmap ConvertToBitmap(ImageSource image)
        {
            PixelBitmap bitmap = new PixelBitmap(image.GetWidth(), image.GetHeight(), Palette.Secondary);
            BitmapLockData lockData = bitmap.LockPixels(new Rectangle(0, 0, image.GetWidth(), image.GetHeight()), Quality.Medium, Palette.Secondary);
            try
            {
                int rowBytes = image.GetWidth() * 4;
                for (int row = 0; row < image.GetHeight(); row++)
                {
                    Marshal.Copy(image.GetPixels(), row * rowBytes, lockData.GetScan0() + row * lockData.GetStride(), rowBytes);
                }
            }
            finally
            {
                // Unlock runs in finally, so a failed copy does not leave the bitmap locked.
                bitmap.Unlock(lockData);
            }
            return bitmap;
        }
        /// <summary>
        /// Reverses the Zoom fit to find the image pixel under a click. For a 203 by 246 box and a
        /// 100 by 100 image, scale is min(2.03, 2.46) = 2.03, offsetX is 0 and offsetY is (246 −
        /// 203) / 2 = 21. A click at (101, 122) then maps to (49, 49).
        /// </summary>
        private void SampleColorAt(Point location)
        {
            ShopItem item = this.FindSelectedItem();
            if (item == null || this.previewImage.Image() == null)
            {
                return;
            }
            long no = item.GetNo();
            FontSource image = this.previewImage.Image();
            float scale = Math.Min((float)this.previewImage.GetWidth() / (float)image.Width(), (float)this.previewImage.GetHeight() / (float)image.Height());
            int offsetX = (int)((this.previewImage.GetWidth() - image.Width() * scale) / 2f);
            int offsetY = (int)((this.previewImage.GetHeight() - image.Height() * scale) / 2f);
            int x = (int)((location.X - offsetX) / scale);
            int y = (int)((location.Y - offsetY) / scale);
            // Clicks in the letterbox bands, or past the image edges, fall outside the image and
            // are dropped without queuing anything.
            if (x < 0 || y < 0 || x >= image.Width() || y >= image.Height())
            {
                return;
            }
            ClassicWindowHost.EnqueueUiAction(sink => sink.HandleShopTap(no, x, y));
        }
        /// <summary>
        /// Applies only to layered items; the direction comes from OnPreviewMouseDown and is −1 for
        /// the left half of the preview and +1 for the right half.
        /// </summary>
        private void CyclePreview(int direction)
        {
            ShopItem item = this.FindSelectedItem();
            if (item == null || !item.IsLayered())
            {
                return;
            }
            long no = item.GetNo();
            ClassicWindowHost.EnqueueUiAction(sink => sink.ApplyCellTool(no, direction));
        }
        /// <summary>
        /// Called from outside with a layer index; it ignores non-layered items and stall mode, and
        /// otherwise selects the layer, refreshes the label and opens the picker on it.
        /// </summary>
        public void SetSelectedIndex(int index)
        {
            ShopItem item = this.FindSelectedItem();
            if (item == null || !item.IsLayered() || snapshot == null || snapshot.GetStall())
            {
                return;
            }
            layerIndex = index;
            this.RefreshDetails();
            this.OpenColorPicker();
        }
        /// <summary>
        /// The counterpart to SetSelectedIndex for non-layered items: it returns early for layered
        /// items or stall mode, and otherwise opens the picker on the item's single tint.
        /// </summary>
        public void RefreshSelection()
        {
            ShopItem item = FindSelectedItem();
            if (item == null || item.IsLayered() || snapshot == null || snapshot.GetStall())
            {
                return;
            }
            this.OpenColorPicker();
        }
        private void StepLayer(int delta)
        {
            ShopItem item = FindSelectedItem();
            if (item == null || !item.IsLayered() || item.GetLayerIds().Count == 0)
            {
                return;
            }
            int count = item.GetLayerIds().Count;
            // C# % can return a negative value, so count is added before taking % again; with 3
            // layers, index 0 and delta −1, (−1 % 3 + 3) % 3 = 2.
            this.layerIndex = ((layerIndex + delta) % count + count) % count;
            long no = item.GetNo();
            // The number and index are copied into locals so the queued action uses the values
            // from this step, not whatever the field holds when the action runs.
            int index = layerIndex;
            ClassicWindowHost.EnqueueUiAction(sink => sink.HoverShopSlot(no, index));
            this.RefreshDetails();
        }
        private LayerState GetCurrentLayer()
        {
            ShopItem item = FindSelectedItem();
            if (item == null || snapshot == null || !item.IsLayered())
            {
                return null;
            }
            // Clamps the stored index to the list. With zero or one layer it uses 0, so an empty
            // list gives index 0, which then fails the next check and returns null.
            int index = item.GetLayerIds().Count <= 1 ? 0 : Math.Clamp(layerIndex, 0, item.GetLayerIds().Count - 1);
            if (index >= item.GetLayerIds().Count)
            {
                return null;
            }
            int layerId = item.GetLayerIds()[index];
            // When the snapshot has no state for this layer id, a default is returned: on, no
            // tint, and both blend values at 100.
            return snapshot.GetLayers().FirstOrDefault(layer => layer.GetLayer() == layerId) ?? new LayerState(layerId, true, new uint?(), 100, 100);
        }
        /// <summary>
        /// Reads bits 16–23 as red, 8–15 as green and 0–7 as blue, ignoring the top byte;
        /// 0x00FF8000 becomes (255, 128, 0), and null becomes white.
        /// </summary>
        private static Color ToColor(uint? tint) => !tint.HasValue ? Color.White : Color.FromArgb((int)(byte)(tint.Value >> 16), (int)(byte)(tint.Value >> 8), (int)(byte)tint.Value);
        internal void OpenColorPicker()
        {
            ShopItem item = FindSelectedItem();
            // The picker opens only when the snapshot's own selection equals the locally selected
            // item, so after a pick in OnItemPicked it stays closed until a snapshot with that
            // selection arrives.
            if (item == null || snapshot == null || snapshot.GetStall() || this.snapshot.GetSelection() != item.GetNo())
            {
                return;
            }
            Color color;
            if (!item.IsLayered())
            {
                // A non-layered session is marked as not equipped and uses layer −1; its tint and
                // blend values come from the snapshot's item-wide fields.
                pickSession = new PickSession(item.GetNo(), false, -1, true, snapshot.GetFurnTint(), snapshot.GetFurnBlockSize(), snapshot.GetFurnBlockValue());
                color = ToColor(snapshot.GetFurnTint());
            }
            else
            {
                LayerState layer = GetCurrentLayer();
                if (layer == null)
                {
                    return;
                }
                this.pickSession = new PickSession(item.GetNo(), true, layer.GetLayer(), layer.GetOn(), layer.GetTint(), layer.GetBlockSize(), layer.GetBlockValue());
                color = ToColor(layer.GetTint());
            }
            // Clearing lastSentColor makes sure the first change in a new session is sent even if
            // it equals a colour sent in an earlier session.
            pendingColor = null;
            lastSentColor = null;
            GetColorDialog().ShowFor(this, color, new System.ValueTuple<int, int>?(new ValueTuple<int, int>(pickSession.GetBlendStart(), pickSession.GetBlendValue())));
        }
        /// <summary>
        /// A new dialog is created when none exists or when the existing one reports
        /// GetResizeEnabled. Handlers are attached only at creation, so each dialog gets exactly
        /// one set.
        /// </summary>
        private ColorPickerDialog GetColorDialog()
        {
            if (colorDialog == null || ((Control2)colorDialog).GetResizeEnabled())
            {
                colorDialog = new ColorPickerDialog();
                colorDialog.AddColorChanging(new Action<Color>(OnColorChanging));
                colorDialog.AddColorAccepted(new Action<Color>(OnColorAccepted));
                colorDialog.AddClosed(new Action(OnColorDialogClosed));
            }
            return colorDialog;
        }
        /// <summary>
        /// Sends the pending colour with the dialog's current blend pair, or 100 and 100 when there
        /// is no dialog. With no session, or nothing pending, it just clears pendingColor.
        /// </summary>
        private void FlushPendingColor()
        {
            PickSession session = pickSession;
            Color? pending = pendingColor;
            if (session == null || pending == null)
            {
                pendingColor = null;
                return;
            }
            Color color = pending.Value;
            pendingColor = null;
            ValueTuple<int, int> blend = new ValueTuple<int, int>(colorDialog?.GetBlendStart() ?? 100, colorDialog?.GetBlendValue() ?? 100);
            Color? lastColor = lastSentColor;
            Color current = color;
            // Skips the send when both the colour and the blend pair match the last send, so a
            // timer tick or an accept that repeats the same values queues nothing.
            if (lastColor.HasValue && lastColor.GetValueOrDefault() == current && lastSentBlend == blend)
            {
                return;
            }
            lastSentColor = color;
            lastSentBlend = blend;
            bool equipped = session.GetEquipped();
            long no = session.GetNo();
            int layer = session.GetLayer();
            byte red = color.R, green = color.G, blue = color.B;
            int blendStart = blend.Item1, blendValue = blend.Item2;
            // An equipped (layered) session paints its layer with PaintCell; otherwise only the
            // preview colour is set.
            if (equipped)
            {
                ClassicWindowHost.EnqueueUiAction(sink => sink.PaintCell(no, layer, red, green, blue, blendStart, blendValue));
            }
            else
            {
                ClassicWindowHost.EnqueueUiAction(sink => sink.SetPreviewColor(no, red, green, blue, blendStart, blendValue));
            }
        }
        /// <summary>
        /// Sends a session's starting state back unchanged. hasTint carries whether the start had
        /// any tint at all, because ToColor turns a missing tint into white.
        /// </summary>
        private static void CommitSession(PickSession session)
        {
            bool equipped = session.GetEquipped();
            long no = session.GetNo();
            int layer = session.GetLayer();
            bool on = session.GetOn();
            bool hasTint = session.GetTint().HasValue;
            Color color = ToColor(session.GetTint());
            byte red = color.R, green = color.G, blue = color.B;
            int blendStart = session.GetBlendStart(), blendValue = session.GetBlendValue();
            if (equipped)
            {
                ClassicWindowHost.EnqueueUiAction(sink => sink.SetCellColor(no, layer, on, hasTint, red, green, blue, blendStart, blendValue));
                return;
            }
            ClassicWindowHost.EnqueueUiAction(sink => sink.SetPreviewState(no, hasTint, red, green, blue, blendStart, blendValue));
        }
        /// <summary>
        /// The dialog is hidden only if it exists, does not report GetResizeEnabled and is visible.
        /// Its Closed handler then finds no session, so the starting tint is restored here instead.
        /// </summary>
        private void CancelColorSession()
        {
            PickSession session = pickSession;
            pickSession = null;
            pendingColor = null;
            // Stopping the timer here means no throttled change can be sent after the starting
            // values have been restored.
            this.colorTimer.Stop();
            if (this.colorDialog != null && !((Control2)this.colorDialog).GetResizeEnabled() && this.colorDialog.IsEffectivelyVisible())
            {
                this.colorDialog.Hide();
            }
            if (session != null)
            {
                CommitSession(session);
            }
        }
        /// <summary>
        /// Cancels any open edit first, so the starting state is committed and the dialog is
        /// hidden; then it queues the reset after that commit. A non-layered item has its preview
        /// cleared.
        /// </summary>
        private void ResetColor()
        {
            ShopItem item = FindSelectedItem();
            if (item == null || snapshot == null || snapshot.GetStall())
            {
                return;
            }
            long no = item.GetNo();
            CancelColorSession();
            if (!item.IsLayered())
            {
                ClassicWindowHost.EnqueueUiAction(sink => sink.ClearPreview(no));
                return;
            }
            LayerState layer = GetCurrentLayer();
            if (layer == null)
            {
                return;
            }
            int layerId = layer.GetLayer();
            // A layer that is on is cleared, while a layer that is off is repainted with its
            // stored tint and block values.
            if (layer.GetOn())
            {
                ClassicWindowHost.EnqueueUiAction(sink => sink.ClearCell(no, layerId));
                return;
            }
            Color color = ToColor(layer.GetTint());
            byte red = color.R, green = color.G, blue = color.B;
            int blockSize = layer.GetBlockSize(), blockValue = layer.GetBlockValue();
            ClassicWindowHost.EnqueueUiAction(sink => sink.PaintCell(no, layerId, red, green, blue, blockSize, blockValue));
        }
        /// <summary>
        /// Runs on each click of the use button and buys one item, but only if the selected item
        /// has a count above zero.
        /// </summary>
        private void UseSelectedItem()
        {
            // A click that follows a long press that already opened the prompt is consumed here,
            // and the flag is reset for the next press.
            if (holdFired)
            {
                this.holdFired = false;
                return;
            }
            ShopItem item = FindSelectedItem();
            if (item == null || item.GetCount() <= 0L)
            {
                return;
            }
            long no = item.GetNo();
            ClassicWindowHost.EnqueueUiAction(sink => sink.BuyItem(no, 1));
        }
        /// <summary>
        /// Returns null in read-only mode, when the use button is disabled, or when either count is
        /// zero or below.
        /// </summary>
        /// <summary>Asks how many to use (1 to the usable count) and uses that many.</summary>
        private void PromptUseCount()
        {
            ShopItem item = this.GetUsableItem();
            if (item == null)
            {
                return;
            }
            // Asks for a number from 1 to the item's usable count, with a default of 1; a
            // cancelled prompt returns null and nothing is bought.
            int? count = NumericInputDialog.Prompt(this, item.GetName(), 1, item.GetUsableCount(), 1);
            if (!count.HasValue)
            {
                return;
            }
            long no = item.GetNo();
            int n = count.Value;
            ClassicWindowHost.EnqueueUiAction(sink => sink.BuyItem(no, n));
        }
        /// <summary>Shows the selected item's count, stats and layer, and opens the preview for tintable items outside stall mode.</summary>
        private void RefreshDetails()
        {
            ShopItem item = this.FindSelectedItem();
            LayerState layer = this.GetCurrentLayer();
            ((Control2)this.countLabel).Text = item == null ? "" : item.GetCount().ToString("#,##0");
            ((Control2)this.detailLabel).Text = item?.Stats ?? "";
            ((Control2)this.layerLabel).Text = layer == null ? "" : $"{Math.Clamp(layerIndex, 0, item.GetLayerIds().Count - 1) + 1}/{item.GetLayerIds().Count}";
            this.useButton.SetEnabled(!this.isReadOnly && item != null && item.GetCount() > 0L);
            // snapshot is dereferenced only when item is non-null, which FindSelectedItem returns
            // only while a snapshot exists.
            this.colorButton.SetEnabled(item != null && item.Tintable && !this.snapshot.GetStall());
            // The preview column follows the same condition as the colour button, so both appear
            // and disappear together.
            this.SetPreviewOpen(item != null && item.Tintable && !this.snapshot.GetStall());
        }
        /// <summary>
        /// Shared by PromptUseCount and OnUseMouseDown; IsEnabledInHierarchy means a disabled
        /// parent also blocks use, not just the button's own state.
        /// </summary>
        private ShopItem GetUsableItem()
        {
            ShopItem item = this.FindSelectedItem();
            if (this.isReadOnly || !this.useButton.IsEnabledInHierarchy() || item == null || item.GetCount() <= 0L || item.GetUsableCount() <= 0)
            {
                return null;
            }
            return item;
        }
        private void ClosePanel()
        {
            // The reset is queued before hiding; hiding then fires OnVisibleChanged, which cancels
            // any colour session.
            ClassicWindowHost.EnqueueUiAction((MainGame game) => game.ResetShop());
            this.Hide();
        }
        /// <summary>
        /// Each press starts a fresh hold; the 500 ms timer runs only for the
        /// RenderOptions.Antialias button and only when an item can be used.
        /// </summary>
        private void OnUseMouseDown(object sender, MouseArgs e)
        {
            this.holdFired = false;
            if (e.GetButton() == RenderOptions.Antialias && this.GetUsableItem() != null)
            {
                this.holdTimer.Start();
            }
        }
        private void OnUseMouseUp(object sender, MouseArgs e)
        {
            this.holdTimer.Stop();
            // Releasing the RenderOptions.Shadow button inside the use button opens the count
            // prompt; a release outside it does nothing.
            if (e.GetButton() == RenderOptions.Shadow)
            {
                if (this.useButton.GetClientRectangle().Contains(e.GetLocation()))
                {
                    this.PromptUseCount();
                }
            }
        }
        private void OnUseMouseLeave(object sender, EventArgs e)
        {
            this.holdTimer.Stop();
        }
        /// <summary>
        /// The timer is one-shot. It checks again that the RenderOptions.Antialias button is still
        /// down and the cursor is still over the use button, so releasing or moving away within 500
        /// ms cancels the prompt.
        /// </summary>
        private void OnHoldTimerTick(object sender, EventArgs e)
        {
            this.holdTimer.Stop();
            if ((global::Apartments.Models.NativeWindowHost.CurrentMouseButtons & RenderOptions.Antialias) == 0 || !this.useButton.GetClientRectangle().Contains(((Control2)this.useButton).PointToClient(CursorInfo.GetPosition())))
            {
                return;
            }
            // holdFired is set before the prompt opens, so the click that arrives on release is
            // ignored by UseSelectedItem.
            this.holdFired = true;
            this.PromptUseCount();
        }
        private void OnPreviewMouseDown(object sender, MouseArgs e)
        {
            if (e.GetButton() == RenderOptions.Antialias)
            {
                this.SampleColorAt(e.GetLocation());
                return;
            }
            if (e.GetButton() == RenderOptions.Shadow)
            {
                // Uses the horizontal position within the preview: a click left of the middle
                // steps back, and any other click steps forward.
                this.CyclePreview(e.GetX() < this.previewImage.GetWidth() / 2 ? -1 : 1);
            }
        }
        private void PreviousLayer()
        {
            this.StepLayer(-1);
        }
        private void NextLayer()
        {
            this.StepLayer(1);
        }
        /// <summary>
        /// Sends at most one pending colour per 50 ms tick and stops on the first tick that finds
        /// nothing pending. During a drag that reports every 10 ms, the first change goes out at
        /// once and the rest at most once per tick.
        /// </summary>
        private void OnColorTimerTick(object sender, EventArgs e)
        {
            if (this.pendingColor.HasValue)
            {
                this.FlushPendingColor();
                return;
            }
            this.colorTimer.Stop();
        }
        private void OnPanelVisibleChanged(object sender, EventArgs e)
        {
            if (!this.IsEffectivelyVisible())
            {
                this.CancelColorSession();
            }
        }
        /// <summary>
        /// Changes arriving without a session are ignored. When the timer is idle the change is
        /// sent at once and the timer starts, and later changes wait for the next tick.
        /// </summary>
        private void OnColorChanging(Color color)
        {
            if (this.pickSession == null)
            {
                return;
            }
            this.pendingColor = color;
            if (!this.colorTimer.Running)
            {
                this.FlushPendingColor();
                this.colorTimer.Start();
            }
        }
        /// <summary>
        /// Sends the accepted colour right away, then drops the session; if Closed fires
        /// afterwards, it finds no session and does not restore the starting values.
        /// </summary>
        private void OnColorAccepted(Color color)
        {
            if (this.pickSession == null)
            {
                return;
            }
            this.pendingColor = color;
            this.FlushPendingColor();
            this.colorTimer.Stop();
            this.pickSession = null;
        }
        /// <summary>
        /// Closing without accepting leaves the session in place, so it is committed here, which
        /// puts the starting tint and blend values back.
        /// </summary>
        private void OnColorDialogClosed()
        {
            PickSession session = this.pickSession;
            this.pickSession = null;
            this.pendingColor = null;
            this.colorTimer.Stop();
            if (session != null)
            {
                CommitSession(session);
            }
        }
        /// <summary>
        /// Holds the starting state of one colour edit: item number, whether it is a layered
        /// (equipped) edit, the layer id, whether the layer was on, the tint and the two blend
        /// values. Equality and hashing compare all seven fields.
        /// </summary>
        private sealed class PickSession : IEquatable<PickSession>
        {
            private long no;
            private bool equipped;
            private int layer;
            private bool on;
            private uint? tint;
            private int blendStart;
            private int blendValue;
            public PickSession(long no, bool equipped, int layer, bool on, uint? tint, int blendStart, int blendValue)
            {
                this.no = no;
                this.equipped = equipped;
                this.layer = layer;
                this.on = on;
                this.tint = tint;
                this.blendStart = blendStart;
                this.blendValue = blendValue;
            }
            /// <summary>
            /// Equals also requires the same EqualityContract type, which for this sealed class is
            /// always PickSession.
            /// </summary>
            private Type EqualityContract => typeof(PickSession);
            public long GetNo()
            {
                return this.no;
            }
            public void SetNo(long value)
            {
                this.no = value;
            }
            public bool GetEquipped()
            {
                return this.equipped;
            }
            public void SetEquipped(bool value)
            {
                this.equipped = value;
            }
            public int GetLayer()
            {
                return this.layer;
            }
            public void SetLayer(int value)
            {
                this.layer = value;
            }
            public bool GetOn()
            {
                return this.on;
            }
            public void SetOn(bool value)
            {
                this.on = value;
            }
            public uint? GetTint()
            {
                return this.tint;
            }
            public void SetTint(uint? value)
            {
                this.tint = value;
            }
            public int GetBlendStart()
            {
                return this.blendStart;
            }
            public void SetBlendStart(int value)
            {
                this.blendStart = value;
            }
            public int GetBlendValue()
            {
                return this.blendValue;
            }
            public void SetBlendValue(int value)
            {
                this.blendValue = value;
            }
            /// <summary>
            /// Produces text such as "PickSession { No = 5, Eq = False, Layer = -1, On = True, Tint
            /// = , BS = 100, BV = 100 }"; a missing tint prints as empty.
            /// </summary>
            public override string ToString()
            {
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                builder.Append("PickSession");
                builder.Append(" { ");
                if (this.PrintMembers(builder))
                {
                    builder.Append(' ');
                }
                builder.Append('}');
                return builder.ToString();
            }
            private bool PrintMembers(System.Text.StringBuilder builder)
            {
                // Throws InsufficientExecutionStackException when the stack is nearly exhausted,
                // instead of overflowing while formatting.
                System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
                builder.Append("No = ");
                builder.Append(((System.ValueType)this.GetNo()).ToString());
                builder.Append(", Eq = ");
                builder.Append(((System.ValueType)this.GetEquipped()).ToString());
                builder.Append(", Layer = ");
                builder.Append(((System.ValueType)this.GetLayer()).ToString());
                builder.Append(", On = ");
                builder.Append(((System.ValueType)this.GetOn()).ToString());
                builder.Append(", Tint = ");
                builder.Append(this.GetTint().ToString());
                builder.Append(", BS = ");
                builder.Append(((System.ValueType)this.GetBlendStart()).ToString());
                builder.Append(", BV = ");
                builder.Append(((System.ValueType)this.GetBlendValue()).ToString());
                return true;
            }
            public static bool operator !=(PickSession left, PickSession right)
            {
                return !(left == right);
            }
            /// <summary>
            /// Two references to the same session, or two nulls, are equal; a null left side paired
            /// with a non-null right side is not equal.
            /// </summary>
            public static bool operator ==(PickSession left, PickSession right)
            {
                return ReferenceEquals(left, right) || (object)left != null && left.Equals(right);
            }
            /// <summary>
            /// Mixes in the type and then each field in the same order Equals compares them, so
            /// equal sessions always produce equal hashes.
            /// </summary>
            public override int GetHashCode()
            {
                int seed = global::System.Collections.Generic.EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract);
                seed = seed * -1521134295 + global::System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode(this.no);
                seed = seed * -1521134295 + global::System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(this.equipped);
                seed = seed * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.layer);
                seed = seed * -1521134295 + global::System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(this.on);
                seed = seed * -1521134295 + global::System.Collections.Generic.EqualityComparer<uint?>.Default.GetHashCode(this.tint);
                seed = seed * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.blendStart);
                seed = seed * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.blendValue);
                return seed;
            }
            public override bool Equals(object obj)
            {
                return this.Equals(obj as PickSession);
            }
            public bool Equals(PickSession other)
            {
                return ReferenceEquals(this, other) || (object)other != null && this.EqualityContract == other.EqualityContract && EqualityComparer<long>.Default.Equals(this.no, other.no) && EqualityComparer<bool>.Default.Equals(this.equipped, other.equipped) && EqualityComparer<int>.Default.Equals(this.layer, other.layer) && EqualityComparer<bool>.Default.Equals(this.on, other.on) && EqualityComparer<uint?>.Default.Equals(this.tint, other.tint) && EqualityComparer<int>.Default.Equals(this.blendStart, other.blendStart) && EqualityComparer<int>.Default.Equals(this.blendValue, other.blendValue);
            }
            /// <summary>
            /// Every field is a value type or a nullable value, so the copy shares nothing with the
            /// original.
            /// </summary>
            public PickSession Clone()
            {
                return new PickSession(this);
            }
            private PickSession(PickSession original)
            {
                this.no = original.no;
                this.equipped = original.equipped;
                this.layer = original.layer;
                this.on = original.on;
                this.tint = original.tint;
                this.blendStart = original.blendStart;
                this.blendValue = original.blendValue;
            }
            /// <summary>
            /// Allows positional unpacking such as var (no, equipped, layer, on, tint, blendStart,
            /// blendValue) = session.
            /// </summary>
            public void Deconstruct(out long no, out bool equipped, out int layer, out bool on, out uint? tint, out int blendStart, out int blendValue)
            {
                no = this.GetNo();
                equipped = this.GetEquipped();
                layer = this.GetLayer();
                on = this.GetOn();
                tint = this.GetTint();
                blendStart = this.GetBlendStart();
                blendValue = this.GetBlendValue();
            }
        }
    }
}

/*
 * Runs a popup for recoloring a costume item. It shows a preview image and an item grid, both fed
 * by host snapshots, and turns clicks into actions queued to the game through
 * ClassicWindowHost.EnqueueUiAction. SetSnapshot stores the snapshot and redraws the labels and
 * button states, and ShowImage swaps the preview bitmap. Most actions find the current item from
 * the snapshot's selected id, copy the values they need into locals and queue a delegate, so the
 * shown data changes only when a later snapshot arrives. Layer colors are edited in a
 * ColorPickerPopup: live changes are throttled by a timer, a commit sends the final color, and a
 * cancel restores the values recorded when the picker opened.
 */
namespace Views
{
    using System;
    using System.Drawing;
    using System.Runtime.CompilerServices;
    using System.Runtime.Versioning;

    using Apartments.Models;
    using App.Panels;
    using App.Scrolling;
    using Canvas;
    using Controls;
    using Launcher;

    [SupportedOSPlatform("windows")]
    internal sealed partial class RecolorPopup : PopupForm
    {
        private const int EdgeMargin = 6;

        private const int ItemGap = 5;

        private const int PreviewSize = 203;

        private const int GridWidth = 246;

        private const int GridHeight = 212;

        private const int PanelWidth = 396;

        /// <summary>
        /// Full layout width before scaling: 6 * 3 + 203 + 252 = 473.
        /// </summary>
        private readonly int contentWidth;

        private readonly int contentHeight;

        private readonly BorderedPanel previewFrame;

        private readonly ItemGridControl itemGrid;

        private readonly TextLabel titleLabel;

        private readonly TextLabel layerLabel;

        private readonly TextLabel statusLabel;

        private readonly PictureBox previewBox;

        private readonly BorderedPanel buttonBar;

        private readonly ImageButton previousButton;

        private readonly ImageButton editButton;

        private readonly ImageButton nextButton;

        private readonly ImageButton resetLayerButton;

        private readonly ImageButton resetItemButton;

        private readonly ImageButton closeButton;

        /// <summary>
        /// Latest data from the host; it is replaced only in SetSnapshot, and every lookup of the
        /// current item or layer reads it.
        /// </summary>
        private RecolorSnapshot snapshot;

        private ColorPickerPopup colorPicker;

        /// <summary>
        /// Non-null only while a picker edit is open; it holds the layer's values from the moment
        /// the picker opened, so a cancel can put them back.
        /// </summary>
        private PickSession session;

        /// <summary>
        /// Newest picker color not yet sent to the game; throttle ticks and commits consume it.
        /// </summary>
        private System.Nullable<System.Drawing.Color> pendingColor;

        /// <summary>
        /// Last color and shade queued to the game; FlushPendingColor skips a send that would
        /// repeat both exactly.
        /// </summary>
        private System.Nullable<System.Drawing.Color> lastSentColor;

        private System.ValueTuple<int, int> lastSentShade;

        /// <summary>
        /// Paces live picker updates; after the first color goes out, at most one queued send
        /// happens per tick (Interval 50).
        /// </summary>
        private readonly App.PollTimer throttleTimer;

        protected override bool ShowWithoutActivation
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Preview (left click picks a part, right click turns it) with the layer buttons under it, the costume grid on
        /// the right; close ends the game's repair session.
        /// </summary>
        public RecolorPopup()
        {
            Text = "수선";
            // Height works out to 12 + 203 + 150 = 365.
            contentWidth = EdgeMargin * 3 + PreviewSize + 252;
            contentHeight = EdgeMargin * 2 + PreviewSize + 150;
            previewFrame = new BorderedPanel();
            ((Control2)previewFrame).SetPadding(MakePoint(EdgeMargin, EdgeMargin));
            ((Control2)previewFrame).SetMargin(MakeSize(PreviewSize, PreviewSize));
            ((Control2)previewFrame).SetMargin(System.Drawing.Color.FromArgb(30, 30, 30));
            previewBox = new PictureBox();
            previewBox.SetMargin(MakeSize(PreviewSize, PreviewSize));
            previewBox.SetMargin(SizeMode.Zoom);
            previewBox.AddMouseDown(new System.EventHandler<MouseArgs>(OnPreviewMouseDown));
            ((Control2)previewFrame).Controls.Add(previewBox);
            // The grid sits right of the preview at x = 6 * 2 + 203 = 215.
            itemGrid = new ItemGridControl(GetForwardButton(), 6);
            ((Control2)itemGrid).SetPadding(MakePoint(EdgeMargin * 2 + PreviewSize, EdgeMargin));
            titleLabel = new TextLabel();
            layerLabel = new TextLabel();
            statusLabel = new TextLabel();
            // Labels stack under the preview starting at 6 + 203 + 5 = 214, each 22 below the
            // last, so y ends at 280, where the button bar goes.
            int y = EdgeMargin + PreviewSize + ItemGap;
            foreach (TextLabel label in new[] { titleLabel, layerLabel, statusLabel })
            {
                label.SetPadding(MakePoint(EdgeMargin, y));
                label.SetMargin(MakeSize(PreviewSize, 20));
                label.SetPadding(System.Drawing.Color.White);
                y += 22;
            }
            buttonBar = new BorderedPanel();
            ((Control2)buttonBar).SetPadding(MakePoint(EdgeMargin, y));
            ((Control2)buttonBar).SetMargin(MakeSize(contentWidth - EdgeMargin * 2, 64));
            System.Drawing.Color grey = System.Drawing.Color.FromArgb(70, 70, 70);
            previousButton = CreateButton("◀", 0, 0, 60, 28, grey, OnPreviousClicked);
            editButton = CreateButton("색상", 64, 0, 75, 28, grey, OnEditClicked);
            nextButton = CreateButton("▶", 143, 0, 60, 28, grey, OnNextClicked);
            resetLayerButton = CreateButton("", 0, 34, 100, 28, grey, ResetCurrentLayer);
            resetItemButton = CreateButton("수선하기", 104, 34, 99, 28, System.Drawing.Color.FromArgb(76, 175, 80), ResetItem);
            // Besides hiding, closing queues ResetSelection2 to the game; hiding also ends any
            // picker session through HandleVisibleChanged.
            closeButton = CreateButton("닫기", 207, 0, 240, 62, grey, () => { OnCloseClicked(); ClassicWindowHost.EnqueueUiAction(delegate (MainGame bridge) { bridge.ResetSelection2(); }); });
            foreach (Control2 c in new Control2[] { previousButton, editButton, nextButton, resetLayerButton, resetItemButton, closeButton })
                ((Control2)buttonBar).Controls.Add(c);
            // Interval 50 bounds how often live color changes reach the game while the picker is
            // dragged.
            throttleTimer = new App.PollTimer { Interval = 50 };
            throttleTimer.Tick += OnThrottleTick;
            foreach (Control2 c in new Control2[] { previewFrame, itemGrid, titleLabel, layerLabel, statusLabel, buttonBar })
                Controls.Add(c);
            SetMargin(System.Drawing.Color.FromArgb(37, 37, 37));
            // Height is the button bar's top (280) plus 70, so the form is scaled from 473 by 350.
            ResizeTo(ScaleValue(contentWidth), ScaleValue(y + 70));
        }

        protected override void OnVisibleChanged(System.EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Routes every visibility change to HandleVisibleChanged, which tears down the picker
            // once the popup is no longer shown.
            HandleVisibleChanged(this, e);
        }

        /// <summary>
        /// Builds one flat button at (x, y) inside the button bar; the Action is wrapped in an
        /// EventHandler so callers pass parameterless methods or lambdas.
        /// </summary>
        private ImageButton CreateButton(string text, int x, int y, int width, int height, System.Drawing.Color backColor, System.Action onClick)
        {
            ImageButton button = new ImageButton();
            button.Text = text;
            button.SetPadding(this.MakePoint(x, y));
            button.SetMargin(this.MakeSize(width, height));
            button.SetFlatStyle(Phase.Init);
            button.SetPadding(System.Drawing.Color.White);
            button.SetMargin(backColor);
            button.SetUseVisualStyleBackColor(false);
            button.SetMargin(Cursors.PointingHand());
            // The button takes no selection, so clicking it does not move keyboard focus.
            button.SetCanSelect(false);
            button.Font = new App.FontSpec("맑은 고딕", 9f, App.GraphicsUnit.Point, App.FontStyle.Bold, (byte)129);
            button.FlatAppearance().SetBorderSize(0);
            button.SetMargin(new System.EventHandler(
                delegate (object sender, System.EventArgs e)
                {
                    onClick.Invoke();
                }));
            return button;
        }

        public void SetSnapshot(RecolorSnapshot snapshot)
        {
            // New icons are cached in the grid before the items reload, so the grid has them when
            // it draws.
            foreach (System.Collections.Generic.KeyValuePair<string, ImageSource> icon in snapshot.NewIcons)
            {
                itemGrid.CacheIcon(icon.Key, icon.Value);
            }

            this.snapshot = snapshot;
            // This is the only place RefreshView is called, so the view reflects host state as of
            // the latest snapshot.
            this.RefreshView();
        }

        /// <summary>Reloads the item grid and shows the selected item and layer; layer buttons need the host's preview of that item.</summary>
        private void RefreshView()
        {
            var items = new System.Collections.Generic.List<InventoryItem>();
            foreach (RecolorItem item in snapshot.GetItems())
            {
                items.Add(item.GetItem());
            }
            // The second argument is at least 30: 12 items pass 30, and 45 items pass 45.
            itemGrid.LoadItems(items, System.Math.Max(30, items.Count));
            RecolorItem current = CurrentItem;
            RecolorLayer layer = CurrentLayer();
            titleLabel.Text = current?.GetItem().GetName() ?? "";
            // The counter is one-based and reads the raw index: index 0 of 3 layers shows "1/3".
            layerLabel.Text = layer == null ? "" : $"{snapshot.GetLayerIndex() + 1}/{snapshot.GetLayers().Count}";
            // Layer buttons need a non-null CurrentLayer, which already requires the item to be
            // previewed. Reset-item only needs the preview.
            bool previewed = IsSelectedItemPreviewed;
            foreach (ImageButton button in new[] { previousButton, nextButton, editButton, resetLayerButton })
            {
                button.SetEnabled(layer != null);
            }
            resetItemButton.SetEnabled(previewed);
        }

        /// <summary>
        /// The new bitmap is set before the old one is disposed, so the box never holds a disposed
        /// image. The first call has nothing to dispose.
        /// </summary>
        public void ShowImage(ImageSource image)
        {
            FontSource previous = previewBox.Image();
            previewBox.SetMargin((FontSource)PickerPanel.ConvertToBitmap(image));
            if (previous == null)
            {
                return;
            }

            previous.Dispose();
        }

        /// <summary>
        /// A selected id of 0 means nothing is chosen. Otherwise this is a linear search by item
        /// id, giving null when the id is not among the snapshot's items.
        /// </summary>
        private RecolorItem CurrentItem
        {
            get
            {
                if (snapshot == null || snapshot.GetSelected() == 0L)
                {
                    return null;
                }

                foreach (RecolorItem item in snapshot.GetItems())
                {
                    if (item.GetItem().Id == snapshot.GetSelected())
                    {
                        return item;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// True only when the snapshot's GetPreviousFor id equals the selected item's id; the
        /// layer, rotate, color and reset actions all depend on this.
        /// </summary>
        private bool IsSelectedItemPreviewed
        {
            get
            {
                RecolorItem item = CurrentItem;
                return item != null && snapshot.GetPreviousFor() == item.GetItem().Id;
            }
        }

        /// <summary>
        /// An out-of-range stored index is clamped to a valid entry: index 5 with 3 layers gives
        /// the last layer, and -1 gives the first.
        /// </summary>
        private RecolorLayer CurrentLayer()
        {
            if (!this.IsSelectedItemPreviewed || snapshot.GetLayers().Count == 0)
            {
                return null;
            }

            return snapshot.GetLayers()[System.Math.Clamp(snapshot.GetLayerIndex(), 0, snapshot.GetLayers().Count - 1)];
        }

        /// <summary>
        /// Maps a click in the zoomed preview back to image pixels and queues a canvas tap for the
        /// selected item.
        /// </summary>
        private void PickAt(System.Drawing.Point location)
        {
            RecolorItem item = CurrentItem;
            FontSource image = previewBox.Image();
            if (item == null || image == null)
            {
                return;
            }

            long itemId = item.GetItem().Id;
            // Zoom keeps the aspect ratio, so the smaller fit ratio wins. A 100x50 image in a
            // 203x203 box gives scale 2.03 and a vertical offset of (203 - 101.5) / 2 = 50.
            float scale = System.Math.Min((float)previewBox.GetWidth() / (float)image.Width(), (float)previewBox.GetHeight() / (float)image.Height());
            int offsetX = (int)((previewBox.GetWidth() - image.Width() * scale) / 2f);
            int offsetY = (int)((previewBox.GetHeight() - image.Height() * scale) / 2f);
            // Continuing that example, a click at (101, 101) becomes pixel (49, 25) after
            // subtracting the offset and dividing by the scale.
            int pixelX = (int)((location.X - offsetX) / scale);
            int pixelY = (int)((location.Y - offsetY) / scale);
            // Clicks in the letterbox bands fall outside the image and are dropped without queuing
            // anything.
            if (pixelX < 0 || pixelY < 0 || pixelX >= image.Width() || pixelY >= image.Height())
            {
                return;
            }

            ClassicWindowHost.EnqueueUiAction(delegate (MainGame bridge)
            {
                bridge.HandleCanvasTap(itemId, pixelX, pixelY);
            });
        }

        /// <summary>
        /// Sends a rotate step of -1 or 1 for the previewed item; nothing happens if the selected
        /// item is not the one previewed.
        /// </summary>
        private void RotatePreview(int direction)
        {
            RecolorItem item = CurrentItem;
            if (item == null || !this.IsSelectedItemPreviewed)
            {
                return;
            }

            long itemId = item.GetItem().Id;
            ClassicWindowHost.EnqueueUiAction(delegate (MainGame bridge)
            {
                bridge.SetRecolorIndex(itemId, direction);
            });
        }

        /// <summary>
        /// The argument is a layer number matched against RecolorLayer.Layer, not a position in the
        /// layer list.
        /// </summary>
        public void EditLayer(int layer)
        {
            this.OpenColorPicker(layer);
        }

        private void StepLayer(int delta)
        {
            if (snapshot == null)
            {
                return;
            }

            int count = snapshot.GetLayers().Count;
            if (count == 0)
            {
                return;
            }

            // Steps with wraparound after treating a negative index as 0. With 4 layers, index 0
            // and delta -1 give ((-1 % 4) + 4) % 4 = 3; index 3 and delta 1 give 0.
            this.SelectLayer(((System.Math.Max(0, snapshot.GetLayerIndex()) + delta) % count + count) % count);
        }

        /// <summary>
        /// Only asks the game to hold the given layer; the local index and labels stay as they are
        /// until the next snapshot.
        /// </summary>
        private void SelectLayer(int index)
        {
            RecolorItem item = CurrentItem;
            if (item == null)
            {
                return;
            }

            long itemId = item.GetItem().Id;
            ClassicWindowHost.EnqueueUiAction(delegate (MainGame bridge)
            {
                bridge.SetRecolorHold(itemId, index);
            });
        }

        private void OpenColorPicker(int layer)
        {
            RecolorItem item = CurrentItem;
            if (item == null || snapshot == null || snapshot.GetPreviousFor() != item.GetItem().Id)
            {
                return;
            }

            RecolorLayer target = null;
            foreach (RecolorLayer candidate in snapshot.GetLayers())
            {
                if (candidate.Layer == layer)
                {
                    target = candidate;
                    break;
                }
            }

            // Layers with Status 0 are skipped, the same check ResetCurrentLayer makes.
            if (target == null || target.Status == 0)
            {
                return;
            }

            // Records the layer's current values so OnPickerCancelled can send them back
            // unchanged.
            session = new PickSession(item.GetItem().Id, layer, target.Order, target.HasTint, target.R, target.G, target.B, target.BS, target.BV);
            // Clearing both values makes the first change in this session always get sent, even if
            // it equals the color sent in an earlier session.
            pendingColor = default(System.Nullable<System.Drawing.Color>);
            lastSentColor = default(System.Nullable<System.Drawing.Color>);
            // The picker starts on the layer's tint, or on white when it has none, with the stored
            // BS/BV shade.
            this.EnsureColorPicker().ShowFor(this, target.HasTint ? System.Drawing.Color.FromArgb((int)target.R, (int)target.G, (int)target.B) : System.Drawing.Color.White, new System.Nullable<System.ValueTuple<int, int>>(new System.ValueTuple<int, int>(target.BS, target.BV)));
        }

        private ColorPickerPopup EnsureColorPicker()
        {
            // A new picker is made when none exists or when GetResizeEnabled reports true; the
            // three handlers are attached once per instance.
            if (colorPicker == null || ((Control2)colorPicker).GetResizeEnabled())
            {
                colorPicker = new ColorPickerPopup();
                colorPicker.AddColorChanged(this.OnPickerColorChanged);
                colorPicker.AddColorCommitted(this.OnPickerColorCommitted);
                colorPicker.AddCancelled(OnPickerCancelled);
            }

            return colorPicker;
        }

        /// <summary>
        /// Sends the pending color once and clears it, skipping the send when color and shade both
        /// equal the last ones queued. Without a session it only drops the pending value.
        /// </summary>
        private void FlushPendingColor()
        {
            if (session == null || !pendingColor.HasValue)
            {
                pendingColor = default(System.Nullable<System.Drawing.Color>);
                return;
            }

            System.Drawing.Color color = pendingColor.Value;
            pendingColor = default(System.Nullable<System.Drawing.Color>);
            // The shade falls back to (100, 100) when no picker exists.
            System.ValueTuple<int, int> shade = new System.ValueTuple<int, int>(colorPicker?.BS ?? 100, colorPicker?.BV ?? 100);
            if (lastSentColor == color && lastSentShade == shade)
            {
                return;
            }

            lastSentColor = color;
            lastSentShade = shade;
            // Session values and color channels are copied into locals because the queued delegate
            // runs later, after session may already be null.
            long itemId = session.Id;
            int layer = session.Layer;
            byte red = color.R;
            byte green = color.G;
            byte blue = color.B;
            ClassicWindowHost.EnqueueUiAction(delegate (MainGame bridge)
            {
                bridge.SetRecolorRgb(itemId, layer, red, green, blue, shade.Item1, shade.Item2);
            });
        }

        /// <summary>
        /// Ends the session and stops the throttle before hiding, so no pending color can be sent
        /// after the picker closes.
        /// </summary>
        private void CloseColorPicker()
        {
            session = null;
            pendingColor = default(System.Nullable<System.Drawing.Color>);
            throttleTimer.Stop();
            if (colorPicker != null && !((Control2)colorPicker).GetResizeEnabled() && colorPicker.IsEffectivelyVisible())
            {
                colorPicker.Hide();
            }
        }

        /// <summary>
        /// Resets the shown layer: layers with Order 0 get their stored tint (or white 255/255/255)
        /// resent with their shade, and other layers are cleared.
        /// </summary>
        private void ResetCurrentLayer()
        {
            RecolorItem item = CurrentItem;
            RecolorLayer layer = this.CurrentLayer();
            if (item == null || layer == null || layer.Status == 0)
            {
                return;
            }

            long itemId = item.GetItem().Id;
            int layerIndex = layer.Layer;
            // The picker is closed first, so a throttled color cannot arrive after the reset and
            // overwrite it.
            this.CloseColorPicker();
            if (layer.Order == 0)
            {
                byte red = layer.HasTint ? layer.R : (byte)255;
                byte green = layer.HasTint ? layer.G : (byte)255;
                byte blue = layer.HasTint ? layer.B : (byte)255;
                int bs = layer.BS;
                int bv = layer.BV;
                ClassicWindowHost.EnqueueUiAction(delegate (MainGame bridge)
                {
                    bridge.SetRecolorRgb(itemId, layerIndex, red, green, blue, bs, bv);
                });
                return;
            }

            ClassicWindowHost.EnqueueUiAction(delegate (MainGame bridge)
            {
                bridge.ClearRecolor(itemId, layerIndex);
            });
        }

        /// <summary>
        /// Queues the stall repair for the selected item, only when it is the previewed one; this
        /// matches the resetItemButton enable rule.
        /// </summary>
        private void ResetItem()
        {
            RecolorItem item = CurrentItem;
            if (item == null || snapshot == null || snapshot.GetPreviousFor() != item.GetItem().Id)
            {
                return;
            }

            long itemId = item.GetItem().Id;
            ClassicWindowHost.EnqueueUiAction(delegate (MainGame bridge)
            {
                bridge.RepairStallItem(itemId);
            });
        }

        /// <summary>
        /// One button value picks a pixel. The other rotates: a click in the left half steps -1 and
        /// the right half +1, so X = 100 in a 203-wide box gives -1.
        /// </summary>
        private void OnPreviewMouseDown(object sender, MouseArgs e)
        {
            if (e.Button == RenderOptions.Antialias)
            {
                this.PickAt(e.Location);
                return;
            }

            if (e.Button == RenderOptions.Shadow)
            {
                this.RotatePreview(e.X < previewBox.GetWidth() / 2 ? -1 : 1);
            }
        }

        private void OnPreviousClicked()
        {
            this.StepLayer(-1);
        }

        private void OnEditClicked()
        {
            RecolorLayer layer = this.CurrentLayer();
            if (layer != null)
            {
                this.OpenColorPicker(layer.Layer);
            }
        }

        private void OnNextClicked()
        {
            this.StepLayer(1);
        }

        private void OnCloseClicked()
        {
            Hide();
        }

        /// <summary>
        /// A tick with a color waiting sends it and keeps the timer going; the first idle tick
        /// stops it, so the next change is sent immediately again.
        /// </summary>
        private void OnThrottleTick(object sender, System.EventArgs e)
        {
            if (pendingColor.HasValue)
            {
                this.FlushPendingColor();
                return;
            }

            throttleTimer.Stop();
        }

        /// <summary>
        /// When the popup stops being visible, the picker session ends and the picker is hidden
        /// with it.
        /// </summary>
        private void HandleVisibleChanged(object sender, System.EventArgs e)
        {
            if (!IsEffectivelyVisible())
            {
                this.CloseColorPicker();
            }
        }

        /// <summary>
        /// Only the newest color is kept while the timer runs. If the timer is idle, the color goes
        /// out at once and the timer starts, so a drag sends its first color with no delay.
        /// </summary>
        private void OnPickerColorChanged(System.Drawing.Color color)
        {
            if (session == null)
            {
                return;
            }

            pendingColor = new System.Nullable<System.Drawing.Color>(color);
            if (!throttleTimer.Running)
            {
                this.FlushPendingColor();
                throttleTimer.Start();
            }
        }

        /// <summary>
        /// A commit overrides the throttle: the final color is flushed now, then the timer stops
        /// and the session ends, so later ticks send nothing.
        /// </summary>
        private void OnPickerColorCommitted(System.Drawing.Color color)
        {
            if (session == null)
            {
                return;
            }

            pendingColor = new System.Nullable<System.Drawing.Color>(color);
            this.FlushPendingColor();
            throttleTimer.Stop();
            session = null;
        }

        /// <summary>
        /// The session is read into a local and cleared first, so a cancel without an open session
        /// does nothing. Otherwise it sends back every value recorded when the picker opened.
        /// </summary>
        private void OnPickerCancelled()
        {
            PickSession cancelled = session;
            session = null;
            pendingColor = default(System.Nullable<System.Drawing.Color>);
            throttleTimer.Stop();
            if (cancelled == null)
            {
                return;
            }

            long itemId = cancelled.Id;
            int layer = cancelled.Layer;
            int order = cancelled.Order;
            bool hasTint = cancelled.HasTint;
            byte red = cancelled.R;
            byte green = cancelled.G;
            byte blue = cancelled.B;
            int bs = cancelled.BS;
            int bv = cancelled.BV;
            ClassicWindowHost.EnqueueUiAction(delegate (MainGame bridge)
            {
                bridge.SetRecolorSlot(itemId, layer, order, hasTint, red, green, blue, bs, bv);
            });
        }

        /// <summary>
        /// Holds the layer state captured when the picker opened: item id, layer number, order,
        /// tint flag, RGB and BS/BV shade.
        /// </summary>
        private sealed record PickSession(long Id, int Layer, int Order, bool HasTint, byte R, byte G, byte B, int BS, int BV);
    }
}

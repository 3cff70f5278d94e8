/*
 * Shows an inventory grid with a panel for the selected item's name, description and icon, and
 * turns grid gestures into actions for the UI host. Pressing an item shows it, and double-clicking
 * uses or forwards it. Moving an item may ask how many to split off. Dropping an item outside the
 * window, or pressing the button, asks for confirmation before its id is sent. ApplySnapshot
 * refills the grid and redoes the layout, and ApplyIcon supplies the icon for the item ShowItem
 * last selected; host calls are queued through ClassicWindowHost.EnqueueUiAction.
 */
namespace Views;

using global::Launcher;
using global::Canvas;
using global::Controls;
using global::App.Scrolling;
using global::App;
using global::App.Panels;
using global::Apartments.Models;
using global::System.Drawing;
using System.Runtime.Versioning;
using System;

[SupportedOSPlatform("windows")]
internal sealed partial class ItemDropView : ViewPanel
{
    private const float IconDimFactor = 0.5f;

    private readonly ItemGridControl itemGrid;
    private readonly BorderedPanel iconPanel;
    private readonly TextLabel nameLabel;
    private readonly TextLabel descriptionLabel;
    /// <summary>
    /// Passed as the mode of every confirmation dialog this view opens.
    /// </summary>
    private int confirmMode;
    /// <summary>
    /// Item id waiting for confirmation; ConfirmPending ignores values of 0 or below.
    /// </summary>
    private long pendingItemId;
    private readonly ImageButton actionButton;
    private Control2 overlay;
    private readonly ItemStyle itemStyle;
    /// <summary>
    /// Static timeout shared by every instance and given to each confirmation dialog.
    /// </summary>
    public static long GlobalTimeout;
    private int displayMode;
    /// <summary>
    /// Flips the meaning of Shift in IsModifierActive.
    /// </summary>
    private bool inverted;
    private PixelBitmap iconBitmap;
    /// <summary>
    /// Id that the current iconBitmap belongs to, or 0 when there is none.
    /// </summary>
    private long iconItemId;
    /// <summary>
    /// Id shown in the labels, or 0 for no selection; ApplyIcon ignores icons for any other id.
    /// </summary>
    private long currentItemId;

    public ItemDropView()
    {
        this.Text = "아이템";
        this.itemStyle = new ItemStyle();
        this.itemGrid = new ItemGridControl(this.GetForwardButton(), 6);
        ((Control2)this.itemGrid).SetPadding(base.ScalePoint(8, 8));
        this.itemGrid.ItemPressed += this.OnItemSelected;
        this.itemGrid.ItemDoubleClicked += item => this.HandleItemRelease(item);
        this.itemGrid.ItemMoved += this.DropOnSlot;
        // Dropping an item outside the window asks to throw it away.
        this.itemGrid.ItemDroppedOutside += (item, point) => { this.pendingItemId = item.GetId(); this.ConfirmPending(); };
        this.itemGrid.AddMouseMove(this.OnMouseChanged);
        this.iconPanel = new BorderedPanel();
        ((Control2)this.iconPanel).SetMargin(new Size(this.itemGrid.GetWidth(), base.ScaleValue(72)));
        ((Control2)this.iconPanel).SetMargin(Color.FromArgb(45, 45, 45));
        this.iconPanel.AddPaint((sender, e) => this.DrawIcon(e.A()));
        this.nameLabel = new TextLabel();
        ((Control2)this.nameLabel).SetPadding(base.ScalePoint(6, 4));
        ((Control2)this.nameLabel).SetMargin(base.ScaleSize(180, 20));
        ((Control2)this.nameLabel).SetPadding(Color.White);
        this.descriptionLabel = new TextLabel();
        ((Control2)this.descriptionLabel).SetPadding(base.ScalePoint(6, 24));
        ((Control2)this.descriptionLabel).SetMargin(base.ScaleSize(180, 46));
        ((Control2)this.descriptionLabel).SetPadding(Color.FromArgb(180, 180, 180));
        ((Control2)this.iconPanel).Controls.Add(this.nameLabel);
        ((Control2)this.iconPanel).Controls.Add(this.descriptionLabel);
        this.actionButton = new ImageButton();
        ((Control2)this.actionButton).Text = "";
        ((Control2)this.actionButton).SetMargin(new Size(this.itemGrid.GetWidth(), base.ScaleValue(26)));
        ((Control2)this.actionButton).SetMargin(new EventHandler(this.OnConfirmClicked));
        ((Control2)this).Controls.Add(this.itemGrid);
        ((Control2)this).Controls.Add(this.iconPanel);
        ((Control2)this).Controls.Add(this.actionButton);
        ((Control2)this).SetMargin(Color.FromArgb(37, 37, 37));
        // Runs once for the initial placement and again after each snapshot, since the grid height
        // can change.
        this.LayoutBody();
    }

    /// <summary>Info panel and button sit under the grid, whose height follows the slot count.</summary>
    private void LayoutBody()
    {
        ((Control2)this.iconPanel).SetPadding(new Point(base.ScaleValue(8), this.itemGrid.GetBottom() + base.ScaleValue(6)));
        ((Control2)this.actionButton).SetPadding(new Point(base.ScaleValue(8), this.iconPanel.GetBottom() + base.ScaleValue(6)));
        this.SetClientSize(this.itemGrid.GetRight() + base.ScaleValue(8), this.actionButton.GetBottom() + base.ScaleValue(8));
    }

    /// <summary>The bag: icons first, then the items (Client twin ItemPanel.A(InvSnapshot)).</summary>
    public void ApplySnapshot(InventorySnapshot snapshot)
    {
        // Icons are cached before the items load so the grid can find them.
        foreach (var icon in snapshot.NewIcons)
        {
            this.itemGrid.CacheIcon(icon.Key, icon.Value);
        }
        this.itemGrid.LoadItems(snapshot.GetItems(), snapshot.GetSlotCount());
        this.LayoutBody();
        this.ShowItem(this.itemGrid.SelectedItem);
    }

    public void SetDisplayMode(int mode)
    {
        this.displayMode = mode;
    }

    public void SetInverted(bool value)
    {
        this.inverted = value;
    }

    private void ConfirmPending()
    {
        long itemId = this.pendingItemId;
        // Nothing is sent when no item is pending or the dialog is not confirmed.
        if (itemId <= 0L || !ConfirmDialog.Show(this, this.confirmMode, itemId, ItemDropView.GlobalTimeout))
        {
            return;
        }
        ClassicWindowHost.EnqueueUiAction(listener => listener.NotifyHostOfId(itemId));
    }

    /// <summary>
    /// True when Shift is held and inverted is off, or when Shift is not held and inverted is on.
    /// </summary>
    private bool IsModifierActive() => (NativeWindowHost.CurrentModifierKeys & RootControl.Shift) == RootControl.Shift != this.inverted;

    private void ShowItem(InventoryItem item)
    {
        ((Control2)this.nameLabel).Text = item?.GetName() ?? "";
        ((Control2)this.descriptionLabel).Text = item?.GetDescription() ?? "";
        // A null item maps to id 0, which clears the icon and is still reported to the host.
        long val = item?.GetId() ?? 0L;
        // The labels are refreshed every time, but the rest runs only when the selected id
        // changes.
        if (val == this.currentItemId)
        {
            return;
        }
        this.currentItemId = val;
        // The old bitmap belongs to another item, so it is dropped and the panel repaints empty
        // until ApplyIcon delivers the new one.
        if (this.iconItemId != val)
        {
            this.iconBitmap?.Dispose();
            this.iconBitmap = null;
            this.iconItemId = 0L;
            this.iconPanel.Invalidate(true);
        }
        ClassicWindowHost.EnqueueUiAction(listener => listener.SetSelectedPlayer(val));
    }

    public void ApplyIcon(long itemId, ImageSource image)
    {
        // Icons that arrive late for an item no longer selected are discarded.
        if (itemId != this.currentItemId)
        {
            return;
        }
        this.iconBitmap?.Dispose();
        this.iconBitmap = null;
        this.iconItemId = itemId;
        // A null image leaves the panel without an icon but still records the id as handled.
        if (image != null)
        {
            global::System.Drawing.Color background = this.iconPanel.GetBackColor();
            byte[] source = image.GetPixels();
            byte[] dimmed = new byte[source.Length];
            for (int i = 0; i < source.Length; i += 4)
            {
                // Pixels are in B, G, R, A order, and the icon is halved and blended over the
                // panel background. An opaque pixel gives half icon plus half background. A fully
                // transparent pixel gives half icon plus the full background.
                float weight = 1f - (float)(int)source[i + 3] / 255f * 0.5f;
                dimmed[i] = (byte)((float)(int)source[i] * 0.5f + (float)(int)background.B * weight);
                dimmed[i + 1] = (byte)((float)(int)source[i + 1] * 0.5f + (float)(int)background.G * weight);
                dimmed[i + 2] = (byte)((float)(int)source[i + 2] * 0.5f + (float)(int)background.R * weight);
                // Output is opaque because the background is already mixed in.
                dimmed[i + 3] = byte.MaxValue;
            }
            this.iconBitmap = PickerPanel.ConvertToBitmap(new ImageSource(image.GetWidth(), image.GetHeight(), dimmed));
        }
        this.iconPanel.Invalidate(true);
    }

    private void DrawIcon(Graphics2 graphics)
    {
        if (this.iconBitmap == null)
        {
            return;
        }
        Size size = this.iconPanel.GetClientSize();
        // The icon fills the panel height minus a margin and keeps its aspect ratio, with Max(1)
        // avoiding division by zero. For example, a 200x72 panel and a 32x32 bitmap at scale 1
        // give a 66x66 icon at x 131, y 3.
        int height = size.Height - base.ScaleValue(6);
        int width = height * this.iconBitmap.Width() / global::System.Math.Max(1, this.iconBitmap.Height());
        if (height > 0 && width > 0)
        {
            graphics.DrawImage(this.iconBitmap, new Rectangle(size.Width - width - base.ScaleValue(3), base.ScaleValue(3), width, height));
        }
    }

    private void DropOnSlot(InventoryItem item, int slot, InventoryItem target)
    {
        int amount = 0;
        // A split is offered only for a stack of more than one going to an empty slot or onto a
        // matching stack that is not full.
        if (item.GetCount() > 1 && (target == null || (item.Def == target.Def && target.Max > 1 && target.GetCount() < target.Max)))
        {
            // For example, 10 items onto a stack of 15 with max 20 gives limit min(10, 5) = 5, and
            // an empty slot gives 10.
            int limit = ((target == null) ? item.GetCount() : global::System.Math.Min(item.GetCount(), target.Max - target.GetCount()));
            int value;
            // The modifier moves the full limit without asking; otherwise the prompt starts at
            // limit and allows 1 to limit.
            if (this.IsModifierActive())
            {
                value = limit;
            }
            else
            {
                int? chosen = NumericInputDialog.Prompt(this, item.GetName(), limit, limit, 1);
                if (!chosen.HasValue)
                {
                    // The prompt was cancelled, so nothing is sent.
                    return;
                }
                value = chosen.Value;
            }
            // Amount 0 means the whole stack, so choosing 10 of 10 sends 0 while choosing 5 of 10
            // sends 5.
            amount = ((value >= item.GetCount()) ? 0 : value);
        }
        // Copied to locals so the queued lambda captures fixed values.
        long itemId = item.GetId();
        int targetSlot = slot;
        ClassicWindowHost.EnqueueUiAction(listener => listener.SendInventoryMove(itemId, targetSlot, amount));
    }

    private bool HandleItemRelease(InventoryItem item)
    {
        long itemId = item.GetId();
        // Mode 0 uses the item through the game session, and any other mode hands the id to the
        // host's view action; both paths return true.
        if (this.displayMode == 0)
        {
            this.ActivateItem(item);
            return true;
        }
        ClassicWindowHost.EnqueueUiAction(listener => listener.HandleViewAction(itemId));
        return true;
    }

    private void OnItemSelected(InventoryItem item) => this.ShowItem(item);

    private void ActivateItem(InventoryItem item)
    {
        long itemId = item.GetId();
        ClassicWindowHost.EnqueueUiAction((MainGame listener) => listener.WithSession(session => session.UseItem(itemId)));
    }

    private void OnScrolled(object sender, ScrolledEventArgs e) => this.iconPanel.Invalidate(true);

    private void OnMouseChanged(object sender, MouseArgs e) => this.iconPanel.Invalidate(true);

    /// <summary>
    /// Confirms whichever item id was last dropped outside the window.
    /// </summary>
    private void OnConfirmClicked(object sender, EventArgs e) => this.ConfirmPending();

    /// <summary>
    /// Color overrides for the hover, pressed, normal and border states.
    /// </summary>
    private sealed class ThemeColors : ColorScheme
    {
        public override global::System.Drawing.Color HoverBorderColor => global::System.Drawing.Color.FromArgb(70, 70, 70);

        public override global::System.Drawing.Color BackColor => global::System.Drawing.Color.FromArgb(90, 90, 90);

        public override global::System.Drawing.Color PressedBackColor => global::System.Drawing.Color.FromArgb(70, 70, 70);

        public override global::System.Drawing.Color BorderColor => global::System.Drawing.Color.FromArgb(45, 45, 45);
    }
}

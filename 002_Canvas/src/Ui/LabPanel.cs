/*
 * Lays out and drives a fixed-width panel holding an image, labels, checks, an inventory grid, a
 * storage grid and rows of buttons. UpdateLayout shows or hides controls depending on the roster
 * state. It then stacks them top to bottom in scaled units and finishes by setting the content
 * size. The drag-start handlers record drag state, and FinishDrag consumes it by hit-testing the
 * cursor against the other grid and either calling A or queuing a slot action through
 * RoomCommands. Button actions read the inventory grid's selected item and queue a game command
 * with its slot number.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Client;
using Codes;
using Imaging;
using Input;
using Models;
using Widgets;

namespace Ui;

[SupportedOSPlatform("windows")]
internal sealed partial class LabPanel : ResizableWindow
{
    private readonly ImageView imageView;
    private readonly TextLabel headerLabel;
    private readonly TextLabel subtitleLabel;
    private readonly TextLabel infoLabel;
    private readonly TextLabel statusLabel;
    private readonly TextLabel titleLabel;
    private readonly TextLabel inventoryLabel;
    private readonly TextLabel inventoryHintLabel;
    private readonly TextLabel storageLabel;
    private readonly CheckControl optionCheck;
    private readonly CheckControl detailCheck;
    private readonly CheckControl hpBar;
    private readonly InventoryGrid inventoryGrid;
    private readonly InventoryGrid storageGrid;
    private readonly ActionButton primaryButton;
    private readonly ActionButton secondaryButton;
    private readonly ActionButton firstRowButton;
    private readonly ActionButton rightButton;
    private readonly ActionButton secondRowButton;
    private readonly ActionButton thirdRowButton;
    private readonly ActionButton fourthRowButton;
    /// <summary>
    /// Owned by the panel: SetSourceImage disposes it when it is replaced.
    /// </summary>
    private Imaging.Bitmap sourceBitmap;
    private int inventorySlotCount;
    private int storageSlotCount;
    /// <summary>
    /// Read by IsActiveItem together with activeItemIds; an id matching either one counts as
    /// active.
    /// </summary>
    private long activeItemId;
    private long[] activeItemIds;
    private PetRosterView roster;
    /// <summary>
    /// Set by the drag-start handlers and cleared at the top of FinishDrag, so at most one drag is
    /// tracked at a time.
    /// </summary>
    private InvItem draggedItem;
    private InventoryGrid dragSourceGrid;
    private const int PanelWidth = 360;
    private const int PanelMaxHeight = 500;
    /// <summary>
    /// Id 0 is never active. The single id is checked first. activeItemIds is searched only when
    /// itemId differs from activeItemId, and it must then be non-null, because Array.IndexOf throws
    /// on a null array.
    /// </summary>
    private bool IsActiveItem(long itemId)
    {
        return itemId != 0L && (itemId == activeItemId || !(Array.IndexOf(activeItemIds, itemId) < 0));
    }

    /// <summary>
    /// Position and size are given in unscaled units and go through ScalePoint and ScaleSize. bold
    /// only picks between FontFamilyKind.A and FontFamilyKind.a.
    /// </summary>
    private void ConfigureLabel(TextLabel label, float fontSize, Color color, bool bold, int x, int y, int width, int height)
    {
        label.e(false);
        label.a(color);
        label.a(ScalePoint(x, y));
        label.A(ScaleSize(width, height));
        label.SetWrapText(true);
        label.c = new App.Layout.Font("맑은 고딕", fontSize, bold ? App.Layout.FontFamilyKind.A : App.Layout.FontFamilyKind.a, App.Layout.ImageAttributes.b, 129);
    }

    /// <summary>
    /// The width is scaled from the argument, while the height is fixed at 24 unscaled units. The
    /// click handler ignores sender and event arguments and just runs onClick.
    /// </summary>
    private ActionButton CreateButton(string text, Color backColor, int width, Action onClick)
    {
        ActionButton button = new ActionButton();
        button.D = text;
        button.A(ScaleSize(width, 24));
        button.SetStyle(ImageSet.A);
        button.a(Color.White);
        button.A(backColor);
        button.SetShowFrame(false);
        button.A(Theme.B());
        button.B(false);
        button.c = new App.Layout.Font("맑은 고딕", 8.5f, App.Layout.FontFamilyKind.a, App.Layout.ImageAttributes.b, 129);
        ((InteractiveBase)button).GetBorderSettings().A(0);
        button.A(new EventHandler(delegate (object sender, EventArgs e)
        {
            onClick();
        }));
        return button;
    }

    private void UpdateLayout()
    {
        // With no roster the panel counts as expanded and unrestricted. The primary and secondary
        // buttons also need restricted to be false.
        bool expanded = roster == null || roster.k();
        bool restricted = roster != null && roster.K();
        detailCheck.f(expanded);
        inventoryHintLabel.f(expanded);
        inventoryGrid.f(expanded);
        inventoryLabel.f(expanded);
        secondaryButton.f(expanded && !restricted);
        primaryButton.f(expanded && !restricted);
        fourthRowButton.f(expanded);
        thirdRowButton.f(expanded);
        secondRowButton.f(expanded);
        storageGrid.f(expanded);
        storageLabel.f(expanded);
        inventoryGrid.SetSlotCount(inventorySlotCount);
        storageGrid.SetSlotCount(storageSlotCount);
        // top starts from primaryButton.aH() or hpBar.aH(), as primaryButton.aN() decides. It is
        // raised to detailCheck.aH() only when expanded, and then gains a 6-unit gap.
        int top = primaryButton.aN() ? primaryButton.aH() : hpBar.aH();
        top = Math.Max(top, expanded ? detailCheck.aH() : 0) + ScaleValue(6);
        // The storage label and grid are placed only when expanded, and top then moves below the
        // grid; otherwise the title takes their place.
        if (expanded)
        {
            storageLabel.a(new Point(ScaleValue(12), top));
            storageGrid.a(new Point(ScaleValue(8), storageLabel.aH()));
            top = storageGrid.aH() + ScaleValue(4);
        }

        titleLabel.a(new Point(ScaleValue(8), top));
        top = titleLabel.aH() + ScaleValue(4);
        // The four row buttons run left to right, each 4 units after the previous one's ag().
        // rightButton is set from ScaleValue(352), which is PanelWidth less the 8-unit left
        // margin, minus its own af().
        firstRowButton.a(new Point(ScaleValue(8), top));
        secondRowButton.a(new Point(firstRowButton.ag() + ScaleValue(4), top));
        thirdRowButton.a(new Point(secondRowButton.ag() + ScaleValue(4), top));
        fourthRowButton.a(new Point(thirdRowButton.ag() + ScaleValue(4), top));
        rightButton.a(new Point(ScaleValue(352) - rightButton.af(), top));
        // The height follows the button row, so the panel grows or shrinks with whatever was shown
        // above it.
        SetContentSize(ScaleValue(PanelWidth), firstRowButton.aH() + ScaleValue(8));
    }

    public void SetSourceImage(IconPixels pixels)
    {
        // The new bitmap is built and handed to imageView before the old one is disposed, so the
        // view never holds a disposed bitmap. Null pixels clear the image.
        Imaging.Bitmap previous = sourceBitmap;
        sourceBitmap = pixels == null ? null : CreateBitmap(pixels);
        imageView.SetBorderStyle((Client.Bitmap)sourceBitmap);
        if (previous != null)
        {
            previous.Dispose();
        }
    }

    private static Imaging.Bitmap CreateBitmap(IconPixels pixels)
    {
        Imaging.Bitmap bitmap = new Imaging.Bitmap(pixels.GetWidth(), pixels.GetHeight(), PixelFormat.a);
        FilterOptions bitmapData = bitmap.A(new Rectangle(0, 0, pixels.GetWidth(), pixels.GetHeight()), BitmapFormat.a, PixelFormat.a);
        try
        {
            // Copies one row at a time. The source is packed at width × 4 bytes per row, while the
            // destination advances by bitmapData.Mode bytes per row. For width 32, row 2 starts at
            // source byte 256.
            for (int i = 0; i < pixels.GetHeight(); i++)
            {
                Marshal.Copy(pixels.GetBgra(), i * pixels.GetWidth() * 4, bitmapData.Handle + i * bitmapData.Mode, pixels.GetWidth() * 4);
            }
        }
        finally
        {
            // Placed in finally so it runs even when a copy throws.
            bitmap.A(bitmapData);
        }

        return bitmap;
    }

    public void SetTitle(string text)
    {
        titleLabel.D = text;
    }

    private void OnHpBarPaint(object sender, PaintEventArgs e)
    {
        Canvas canvas = e.Renderer();
        // Read once so the whole paint uses the same roster even if the field changes meanwhile.
        PetRosterView current = roster;
        using App.Layout.Font font = new App.Layout.Font("맑은 고딕", 9f, App.Layout.FontFamilyKind.a, App.Layout.ImageAttributes.b, 0);
        using ColorBrush textBrush = new ColorBrush(Color.FromArgb(220, 220, 220));
        canvas.DrawText("HP", font, textBrush, 0f, (hpBar.aG() - font.G()) / 2f, null);
        Rectangle rectangle = new Rectangle(ScaleValue(34), ScaleValue(2), hpBar.af() - ScaleValue(36), hpBar.aG() - ScaleValue(4));
        using (ColorBrush backgroundBrush = new ColorBrush(Color.FromArgb(40, 40, 40)))
        {
            canvas.FillRectangle(backgroundBrush, rectangle);
        }

        // maxHp is at least 1, so the division is never by zero, and hp is clamped to [0, maxHp].
        // With no roster the bar stays empty. For a 200-pixel bar, hp 30 of 120 fills 200 × 0.25 =
        // 50 pixels.
        int maxHp = ((current == null) ? 1 : Math.Max(1, current.d()));
        int hp = ((current == null) ? 0 : Math.Clamp(current.D(), 0, maxHp));
        int fillWidth = (int)((float)rectangle.Width * ((float)hp / (float)maxHp));
        if (fillWidth > 0)
        {
            using ColorBrush fillBrush = new ColorBrush(Color.FromArgb(200, 80, 80));
            canvas.FillRectangle(fillBrush, new Rectangle(rectangle.X, rectangle.Y, fillWidth, rectangle.Height));
        }

        using App.Layout.Pen pen = new App.Layout.Pen(Color.FromArgb(100, 100, 100), 1f);
        canvas.DrawRectangle(pen, rectangle);
    }

    private void FinishDrag()
    {
        // The drag fields are cleared before any check, so every exit ends the drag, including a
        // drop outside both grids.
        InvItem item = draggedItem;
        InventoryGrid sourceGrid = dragSourceGrid;
        draggedItem = null;
        dragSourceGrid = null;
        if (item == null || sourceGrid == null)
        {
            return;
        }

        Point cursor = CursorManager.MouseLocation();
        int slot;
        // Storage to inventory: a drop on an occupied inventory slot passes -1 instead of the
        // slot.
        if (sourceGrid == storageGrid)
        {
            slot = HitTest(inventoryGrid, cursor);
            if (slot < 0)
            {
                return;
            }

            A(item, (inventoryGrid.GetItem(slot) == null) ? slot : (-1));
            return;
        }

        int storageSlot = HitTest(storageGrid, cursor);
        if (storageSlot < 0)
        {
            return;
        }

        // Inventory to storage: an empty storage slot is targeted directly, and an occupied one
        // becomes -1. Both slots are copied into locals, so the queued command uses the values at
        // drop time.
        int targetSlot = ((storageGrid.GetItem(storageSlot) == null) ? storageSlot : (-1));
        int itemSlot = item.GetSlot();
        RoomCommands.A(delegate(MainGame game)
        {
            game.SendSlotAction(itemSlot, targetSlot);
        });
    }

    /// <summary>
    /// Returns the index of the slot cell under screenPoint, or -1 outside the grid or in the
    /// 6-unit gaps between cells. Cells sit on a 42-unit pitch with a 3-unit offset and are 36
    /// units square. With 5 columns at scale 1, slot 7 is column 2, row 1, covering (87,45) to
    /// (123,81).
    /// </summary>
    private static int HitTest(InventoryGrid grid, Point screenPoint)
    {
        Point point = grid.b(screenPoint);
        if (!grid.aI().Contains(point))
        {
            return -1;
        }

        for (int i = 0; i < grid.SlotCount; i++)
        {
            Rectangle rectangle = new Rectangle(ScaleToGrid(3 + i % grid.Columns * 42), ScaleToGrid(3 + i / grid.Columns * 42), ScaleToGrid(36), ScaleToGrid(36));
            if (rectangle.Contains(point))
            {
                return i;
            }
        }

        return -1;

        int ScaleToGrid(int value)
        {
            // Math.Round rounds halves to even; at scale 1.5 the 42-unit pitch becomes 63 pixels.
            return (int)Math.Round((double)(value * grid.Scale));
        }
    }

    private void OnInventoryItemReleased(InvItem item)
    {
        k();
    }

    private void OnInventoryDragStarted(InvItem item, Point location, bool modifier)
    {
        // location and modifier are ignored; only the item and its source grid are kept for
        // FinishDrag.
        draggedItem = item;
        dragSourceGrid = inventoryGrid;
    }

    private void OnStorageItemReleased(InvItem item)
    {
        k();
    }

    private void OnStorageItemActivated(InvItem item)
    {
        // This is the same A(item, -1) call that FinishDrag makes for a drop on an occupied
        // inventory slot.
        A(item, -1);
    }

    private void OnStorageDragStarted(InvItem item, Point location, bool modifier)
    {
        draggedItem = item;
        dragSourceGrid = storageGrid;
    }

    private void ActivateSelectedItem()
    {
        InvItem item = inventoryGrid.SelectedItem;
        if (item != null)
        {
            // The slot is captured now, so the queued command acts on the selection at click time.
            int slot = item.GetSlot();
            RoomCommands.A(delegate(MainGame game)
            {
                game.SendEmoteId(slot);
            });
        }
    }

    private void ToggleSelectedItem()
    {
        InvItem item = inventoryGrid.SelectedItem;
        if (item != null)
        {
            // active is decided when the button is pressed, not when the queued command runs. An
            // active item goes to ToggleFavorite, and any other item to UseConsumable.
            bool active = IsActiveItem(item.GetId());
            int slot = item.GetSlot();
            RoomCommands.A(delegate(MainGame game)
            {
                if (active)
                {
                    game.ToggleFavorite(slot);
                }
                else
                {
                    game.UseConsumable(slot);
                }
            });
        }
    }

    private void ReleaseSelectedItem()
    {
        InvItem item = inventoryGrid.SelectedItem;
        if (item != null)
        {
            int slot = item.GetSlot();
            RoomCommands.A(delegate(MainGame game)
            {
                // -1 as the target is the same value FinishDrag sends for an occupied storage
                // slot.
                game.SendSlotAction(slot, -1);
            });
        }
    }

    [SupportedOSPlatform("windows")]
    private sealed class BufferedPanel : CheckControl
    {
        public BufferedPanel()
        {
            d(true);
        }
    }
}

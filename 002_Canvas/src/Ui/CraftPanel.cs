/*
 * Shows a crafting board above an inventory grid, with two buttons placed below the inventory.
 * ApplySnapshot caches incoming icons and stores the inventory. It re-lays out the panel only when
 * capacity changes, then redraws. drawTileFillEmpty combines the stored inventory with the
 * crafting selection: chosen items fill the board, and the inventory shows how many of each
 * remain. Clicks queue removals by board slot and additions by item id through GameActions.
 */
namespace Ui;

using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using App.Layout;
using Client;
using Codes;
using Imaging;
using Input;
using Models;
using Widgets;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;

[SupportedOSPlatform("windows")]
internal sealed class CraftPanel : ResizableWindow
{
    private const int PanelWidth = 270;

    private readonly TextLabel trackTitleLabel;
    private readonly TextLabel statusLabel;
    private readonly InventoryGrid craftBoardTilePanel;
    private readonly InventoryGrid emptyTrackPanel;
    private readonly ActionButton avlBtn;
    private readonly ActionButton exeBtn;
    private InvSnapshot? snapshot;
    private CraftSnapshot? craftSnapshot;
    /// <summary>
    /// Last applied inventory capacity, kept so layout reruns only when it changes.
    /// </summary>
    private int slotCount;

    protected override bool CanDock => true;

    /// <summary>
    /// Builds a flat, frameless white button with no border or tab stop whose click runs onTap.
    /// </summary>
    private ActionButton createTrackStripBut(string btnTxt, Color btnTxtCol, Action onTap)
    {
        ActionButton butt = new();
        butt.Text = btnTxt;
        butt.Size = ScaleSize(123, 28);
        butt.SetStyle(ImageSet.Flat);
        butt.BackColor = Color.White;
        butt.ForeColor = btnTxtCol;
        butt.SetShowFrame(false);
        butt.Cursor = Theme.Hand;
        butt.TabStop = false;
        butt.Font = new Font("맑은 고딕", 9f, TextStyle.Regular, ImageAttributes.Point, (byte)129);
        butt.GetBorderSettings().BorderSize = 0;
        butt.Click += (_, _) => onTap();
        return butt;
    }

    private void SetScaledContentSize(int width, int height)
    {
        SetContentSize(ScaleValue(width), ScaleValue(height));
    }

    /// <summary>
    /// Relies on slotCount being set first, because the button row is placed from the inventory
    /// grid's bottom after resizing it.
    /// </summary>
    private void LayoutPanel()
    {
        emptyTrackPanel.SetSlotCount(slotCount);
        craftBoardTilePanel.Left = (ScaleValue(PanelWidth) - craftBoardTilePanel.Width) / 2;
        int top = emptyTrackPanel.Bottom + ScaleValue(8);
        avlBtn.Location = new Point(ScaleValue(8), top);
        exeBtn.Location = new Point(ScaleValue(PanelWidth) - ScaleValue(8) - exeBtn.Width, top);
        // The pixel height is divided by BaseScale and rounded because SetScaledContentSize scales
        // the value again.
        SetScaledContentSize(PanelWidth, (int)Math.Round((double)((top + avlBtn.Height + ScaleValue(10)) / BaseScale)));
    }

    public void ApplySnapshot(InvSnapshot inventory)
    {
        // Icons are cached in both grids because either may show the same item.
        foreach (KeyValuePair<string, IconPixels> newIcon in inventory.NewIcons)
        {
            emptyTrackPanel.CacheIcon(newIcon.Key, newIcon.Value);
            craftBoardTilePanel.CacheIcon(newIcon.Key, newIcon.Value);
        }
        snapshot = inventory;
        if (slotCount != inventory.Capacity)
        {
            slotCount = inventory.Capacity;
            LayoutPanel();
        }
        // Does nothing visible until both the inventory and the crafting snapshot exist.
        drawTileFillEmpty();
    }

    /// <summary>
    /// Takes each 8-bit channel to two fifths with integer math and drops any bits above 24; null
    /// counts as 0xFFFFFF, giving 255*2/5 = 102 per channel, so 0x666666.
    /// </summary>
    internal static uint DimColor(uint? color)
    {
        uint num = color ?? 16777215u;
        return ((((num >> 16) & 0xFF) * 2) / 5 << 16) | ((((num >> 8) & 0xFF) * 2) / 5 << 8) | (((num & 0xFF) * 2) / 5);
    }

    private void drawTileFillEmpty()
    {
        if (craftSnapshot != null && snapshot != null)
        {
            List<InvItem> list = new(craftSnapshot.Sel.Count);
            // At most five chosen items go on the board, renumbered to slots 0..n-1 as single,
            // unworn copies.
            for (int i = 0; i < craftSnapshot.Sel.Count && i < 5; i++)
            {
                list.Add(craftSnapshot.Sel[i] with { Slot = i, Qty = 1, Worn = false });
            }
            // Board capacity is clamped to 1..5, so Avail 0 still shows one slot.
            craftBoardTilePanel.LoadItems(list, Math.Clamp(craftSnapshot.Avail, 1, 5));
            craftBoardTilePanel.Left = (ScaleValue(PanelWidth) - craftBoardTilePanel.Width) / 2;
            // Counts every selection of an id, including ones past the fifth.
            var usedCounts = new Dictionary<long, int>();
            foreach (InvItem item in craftSnapshot.Sel)
            {
                usedCounts[item.Id] = usedCounts.GetValueOrDefault(item.Id) + 1;
            }
            // Cleared so highlights from the previous redraw don't linger.
            emptyTrackPanel.HighlightIds.Clear();
            emptyTrackPanel.MarkedIds.Clear();
            List<InvItem> list2 = new(snapshot.Items.Count);
            foreach (InvItem item3 in snapshot.Items)
            {
                InvItem t = item3;
                int valueOrDefault = usedCounts.GetValueOrDefault(item3.Id);
                // Locked items are only dimmed; their quantity is left unchanged.
                if (craftSnapshot.Locked.Contains(item3.Id))
                {
                    InvItem v = t with { Tint = DimColor(item3.Tint) };
                    t = v;
                }
                else if (valueOrDefault > 0)
                {
                    // Shows what remains after selection: Qty 3 used twice shows 1, and used four
                    // times shows 0 and is dimmed.
                    int num = Math.Max(0, item3.Qty - valueOrDefault);
                    InvItem v2 = t with { Qty = num };
                    t = v2;
                    if (num <= 0)
                    {
                        InvItem v3 = t with { Tint = DimColor(item3.Tint) };
                        t = v3;
                    }
                    emptyTrackPanel.HighlightIds.Add(item3.Id);
                }
                list2.Add(t);
            }
            emptyTrackPanel.LoadItems(list2, slotCount);
        }
    }

    private void removeCraftItem(InvItem n)
    {
        if (n != null)
        {
            // The slot is read before clearing the selection, and the queued action removes by
            // that board slot.
            int slot = n.Slot;
            craftBoardTilePanel.ClearSelection();
            GameActions.Enqueue(game => game.RemoveCraftItemAt(slot));
        }
    }

    private void addCraftItem(InvItem n)
    {
        if (n != null)
        {
            long itemId = n.Id;
            emptyTrackPanel.ClearSelection();
            // Adds by item id, not slot, so the game picks the inventory entry.
            GameActions.Enqueue(game => game.AddCraftItem(itemId));
        }
    }

    private void OnCloseClicked()
    {
        Close();
    }
}

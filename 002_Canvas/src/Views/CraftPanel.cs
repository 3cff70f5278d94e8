/*
 * Builds a fixed-width crafting window with a strip of up to five chosen materials above a grid of
 * bag candidates, plus close and make buttons. Rendering needs both an InventorySnapshot (bag
 * items and capacity) and a CraftSnapshot (selection, locks, slot availability). Each
 * ApplySnapshot caches its icons into both grids before redrawing. Clicks never edit the panel's
 * own data; they queue actions on MainGame through ClassicWindowHost, and the strips are only
 * rebuilt when a snapshot is applied.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Versioning;

using App;
using App.Panels;
using App.Scrolling;
using Apartments.Models;
using Canvas;
using Controls;
using Launcher;

namespace Views;

[SupportedOSPlatform("windows")]
internal sealed class CraftPanel : GameMenu
{
    protected override bool SupportsScaling => true;

    /// <summary>Chosen materials (up to five) above the bag's candidates; close cancels, make sends the request.</summary>
    public CraftPanel()
    {
        Text = "제작";
        // Bag grid slot count used by the first Layout; replaced by the capacity of the first
        // InventorySnapshot.
        _AvailCount = 30;
        _HelpModal = new TextLabel { Text = "" };
        ((Control2)_HelpModal).SetPadding(ScalePoint(8, 8));
        ((Control2)_HelpModal).SetMargin(ScaleSize(254, 20));
        ((Control2)_HelpModal).SetPadding(Color.White);
        _ResultStrip = new ItemGridControl(GetForwardButton(), 5);
        _ResultStrip.SetSlotCount(5);
        ((Control2)_ResultStrip).SetPadding(new Point((Scale(_MenuW) - _ResultStrip.GetWidth()) / 2, Scale(32)));
        _ResultStrip.ItemPressed += OnResultClicked;
        _InfoModal = new TextLabel { Text = "가방" };
        ((Control2)_InfoModal).SetPadding(new Point(Scale(8), _ResultStrip.GetBottom() + Scale(6)));
        ((Control2)_InfoModal).SetMargin(ScaleSize(254, 20));
        ((Control2)_InfoModal).SetPadding(Color.FromArgb(160, 168, 180));
        _ModelStrip = new ItemGridControl(GetForwardButton(), 6);
        ((Control2)_ModelStrip).SetPadding(new Point(Scale(9), _InfoModal.GetBottom() + Scale(4)));
        _ModelStrip.ItemPressed += OnAvailableClicked;
        // Queues CancelCraft and then hides at once, without waiting for the queued action to run.
        _FilterButton = CreateButton("닫기", Color.FromArgb(70, 70, 70), () => { ClassicWindowHost.EnqueueUiAction(new Action<MainGame>(View => View.CancelCraft())); OnCloseClicked(); });
        // Only queues SendCraftRequest; the panel stays open and shows whatever snapshot comes
        // next.
        _ApplyButton = CreateButton("만들기", Color.FromArgb(76, 175, 80), () => ClassicWindowHost.EnqueueUiAction(new Action<MainGame>(View => View.SendCraftRequest())));
        foreach (Control2 Child in new Control2[] { _HelpModal, _ResultStrip, _InfoModal, _ModelStrip, _FilterButton, _ApplyButton })
        {
            ((Control2)this).Controls.Add(Child);
        }
        ((Control2)this).SetMargin(Color.FromArgb(37, 37, 37));
        // Runs after all children are added, because it sizes the bag grid and then places the
        // buttons and the window height below it.
        Layout();
    }

    private ImageButton CreateButton(string Caption, Color Fill, Action Clicked)
    {
        ImageButton NewButton = new();
        ((Control2)NewButton).Text = Caption;
        ((Control2)NewButton).SetMargin(ScaleSize(123, 28));
        ((StyledControl)NewButton).SetPhase(Phase.Init);
        ((Control2)NewButton).SetPadding(Color.White);
        ((Control2)NewButton).SetMargin(Fill);
        NewButton.SetTabStop(false);
        ((Control2)NewButton).SetMargin(Cursors.PointingHand());
        ((Control2)NewButton).SetCanSelect(false);
        ((Control2)NewButton).Font = new FontSpec("맑은 고딕", 9f, GraphicsUnit.Point, FontStyle.Regular, 129);
        ((StyledControl)NewButton).GetBorder().SetSize(0);
        ((Control2)NewButton).SetMargin(new EventHandler((Sender, Args) => Clicked()));
        return NewButton;
    }

    private void SetScaledSize(int Width, int Height)
    {
        SetClientSize(Scale(Width), Scale(Height));
    }

    private void Layout()
    {
        // Must come first: the grid's bottom edge, which depends on its slot count, sets the
        // button row and the window height.
        _ModelStrip.SetSlotCount(_AvailCount);
        ((Control2)_ResultStrip).SetPadding((Scale(_MenuW) - _ResultStrip.GetWidth()) / 2);

        int ButtonTop = _ModelStrip.GetBottom() + Scale(8);
        _FilterButton.SetPadding(new Point(Scale(8), ButtonTop));
        _ApplyButton.SetPadding(new Point(Scale(_MenuW) - Scale(8) - _ApplyButton.GetWidth(), ButtonTop));
        // The pixel height is divided by ScaleFactor because SetScaledSize applies Scale again, so
        // it must receive an unscaled height.
        SetScaledSize(_MenuW, (int)Math.Round((double)((ButtonTop + _FilterButton.GetHeight() + Scale(10)) / ScaleFactor)));
    }

    public void ApplySnapshot(InventorySnapshot Recipe)
    {
        foreach (KeyValuePair<string, ImageSource> Pair in Recipe.NewIcons)
        {
            _ModelStrip.CacheIcon(Pair.Key, Pair.Value);
            _ResultStrip.CacheIcon(Pair.Key, Pair.Value);
        }

        _Recipe = Recipe;
        // Layout runs only when capacity changes, since only the bag grid's slot count affects the
        // panel's size.
        if (_AvailCount != Recipe.Capacity)
        {
            _AvailCount = Recipe.Capacity;
            Layout();
        }

        RenderSnapshot();
    }

    /// <summary>
    /// Selection changes never resize the panel, so this overload stores the snapshot and redraws
    /// without calling Layout.
    /// </summary>
    public void ApplySnapshot(CraftSnapshot Snapshot)
    {
        foreach (KeyValuePair<string, ImageSource> Pair in Snapshot.NewIcons)
        {
            _ModelStrip.CacheIcon(Pair.Key, Pair.Value);
            _ResultStrip.CacheIcon(Pair.Key, Pair.Value);
        }

        _Snapshot = Snapshot;
        RenderSnapshot();
    }

    /// <summary>
    /// Scales each 0xRRGGBB channel to two fifths with truncation, and null counts as white. For
    /// example, 0xFFFFFF gives 0x666666 and 0xFF8000 gives 0x663300. Bits above the low 24 are
    /// dropped.
    /// </summary>
    internal static uint DimColor(uint? ThemeQualityColor)
    {
        uint resolved = ThemeQualityColor ?? 0xFFFFFFu;
        uint r = ((resolved >> 16 & 0xFFu) * 2u / 5u);
        uint g = ((resolved >> 8 & 0xFFu) * 2u / 5u);
        uint b = ((resolved & 0xFFu) * 2u / 5u);
        return (r << 16) | (g << 8) | b;
    }

    private void RenderSnapshot()
    {
        // Until both snapshots have arrived, nothing is drawn.
        if (_Snapshot == null || _Recipe == null)
        {
            return;
        }

        List<InventoryItem> PreviewUnits = new(_Snapshot.Sel.Count);
        for (int I = 0; I < _Snapshot.Sel.Count && I < 5; I++)
        {
            // Slot is reset to the index in Sel, which is the value OnResultClicked later passes
            // to RemoveMaterial.
            PreviewUnits.Add(_Snapshot.Sel[I] with { Slot = I, Level = 1, AllowDed = false });
        }

        // An Avail of 0 still shows one slot, and 7 shows five.
        _ResultStrip.LoadItems(PreviewUnits, Math.Clamp(_Snapshot.Avail, 1, 5));
        ((Control2)_ResultStrip).SetPadding((Scale(_MenuW) - _ResultStrip.GetWidth()) / 2);

        // Counts selections per ModelId, so picking the same model twice counts as 2.
        Dictionary<long, int> SelectedModelIdCounts = [];
        foreach (InventoryItem Selection in _Snapshot.Sel)
        {
            SelectedModelIdCounts[Selection.ModelId] = SelectedModelIdCounts.GetValueOrDefault(Selection.ModelId) + 1;
        }

        // Both sets are emptied before each rebuild, but only HighlightIds is filled again here.
        _ModelStrip.HighlightIds.Clear();
        _ModelStrip.MarkedIds.Clear();
        List<InventoryItem> RenderedUnits = new(_Recipe.Items.Count);
        foreach (InventoryItem Candidate in _Recipe.Items)
        {
            InventoryItem Model = Candidate;
            int SelectedCount = SelectedModelIdCounts.GetValueOrDefault(Candidate.ModelId);

            // A lock takes priority: the item is dimmed but keeps its Level and is not
            // highlighted, even when it is selected.
            if (_Snapshot.Locked.Contains(Candidate.ModelId))
            {
                Model = Model with { SPICol = DimColor(Candidate.SPICol) };
            }
            else if (SelectedCount > 0)
            {
                // Shows the Level left after the selections, floored at 0. For example, Level 3
                // with 2 selected shows 1, and with 3 selected shows 0 and is dimmed.
                int Remaining = Math.Max(0, Candidate.Level - SelectedCount);
                Model = Model with { Level = Remaining };
                if (Remaining <= 0)
                {
                    Model = Model with { SPICol = DimColor(Candidate.SPICol) };
                }

                // The item stays highlighted even when nothing remains of it.
                _ModelStrip.HighlightIds.Add(Candidate.ModelId);
            }

            RenderedUnits.Add(Model);
        }

        _ModelStrip.LoadItems(RenderedUnits, _AvailCount);
    }

    private void OnResultClicked(InventoryItem? Unit)
    {
        if (Unit == null)
        {
            return;
        }

        int Slot = Unit.Slot;
        _ResultStrip.ClearSelection();
        // Removal is by position in the selection, not by ModelId, so one of two identical picks
        // can be taken out.
        ClassicWindowHost.EnqueueUiAction(new Action<MainGame>(View => View.RemoveMaterial(Slot)));
    }

    private void OnAvailableClicked(InventoryItem? Unit)
    {
        if (Unit == null)
        {
            return;
        }

        long ModelId = Unit.ModelId;
        _ModelStrip.ClearSelection();
        // Adds by ModelId, so any copy of a model in the bag stands for the same request.
        ClassicWindowHost.EnqueueUiAction(new Action<MainGame>(View => View.AddMaterial(ModelId)));
    }

    private void OnCloseClicked()
    {
        // Hiding keeps _Recipe and _Snapshot, which stay until a new snapshot replaces them.
        Hide();
    }

    /// <summary>
    /// Bag contents and capacity; null until the first InventorySnapshot arrives.
    /// </summary>
    private InventorySnapshot? _Recipe;
    private CraftSnapshot? _Snapshot;

    /// <summary>
    /// Unscaled width, passed through Scale wherever it is used.
    /// </summary>
    private const int _MenuW = 270;

    private readonly TextLabel _HelpModal;
    private readonly TextLabel _InfoModal;
    private readonly ItemGridControl _ResultStrip;
    private readonly ItemGridControl _ModelStrip;
    private readonly ImageButton _FilterButton;
    private readonly ImageButton _ApplyButton;
    private int _AvailCount;
}

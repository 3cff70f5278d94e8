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

// The toolkit parts the trade/stall/refine/villa/place windows share (the button is CraftPanel's, the label InventoryPanel's).
[SupportedOSPlatform("windows")]
internal static class WindowParts
{
    internal static ImageButton Button(PanelBase w, string caption, int x, int y, int width, Action clicked)
    {
        ImageButton b = new() { Text = caption };
        b.SetPadding(w.ScalePoint(x, y));
        b.SetMargin(w.ScaleSize(width, 28));
        ((StyledControl)b).SetPhase(Phase.Init);
        b.SetPadding(Color.White);
        b.SetMargin(Color.FromArgb(70, 70, 70));
        b.SetTabStop(false);
        b.SetMargin(Cursors.PointingHand());
        b.SetCanSelect(false);
        b.Font = new FontSpec("맑은 고딕", 9f, GraphicsUnit.Point, FontStyle.Regular, 129);
        ((StyledControl)b).GetBorder().SetSize(0);
        b.SetMargin(new EventHandler((_, _) => clicked()));
        w.Controls.Add(b);
        return b;
    }

    internal static TextLabel Label(PanelBase w, string text, int x, int y, int width, int height = 20)
    {
        TextLabel l = new() { Text = text };
        ((Control2)l).SetPadding(w.ScalePoint(x, y));
        ((Control2)l).SetMargin(w.ScaleSize(width, height));
        ((Control2)l).SetPadding(Color.White);
        w.Controls.Add(l);
        return l;
    }

    internal static ItemGridControl Grid(PanelBase w, int columns, int slots, int x, int y, Action<InventoryItem> pressed)
    {
        ItemGridControl g = new(w.ScaleFactor, columns);
        g.SetSlotCount(slots);
        ((Control2)g).SetPadding(w.ScalePoint(x, y));
        if (pressed != null) g.ItemPressed += i => { if (i != null) { g.ClearSelection(); pressed(i); } };
        w.Controls.Add(g);
        return g;
    }

    internal static void Load(ItemGridControl g, Dictionary<string, ImageSource> icons, List<InventoryItem> items, int slots)
    {
        foreach (KeyValuePair<string, ImageSource> icon in icons) g.CacheIcon(icon.Key, icon.Value);
        g.LoadItems(items, slots);
    }

    internal static void Queue(Action<MainGame> action) => ClassicWindowHost.EnqueueUiAction(action);
}

// Windows MainGame opens that no file held; each keeps the last state MainGame pushed to it.
/// <summary>The trade (DrawTradeScreen): both offers, my BN, the two confirmations, cancel / final confirm; a bag click offers the item, a click on my offer takes it back.</summary>
[SupportedOSPlatform("windows")]
internal sealed class TradeWindow : PanelBase
{
    TradeState state;
    readonly ItemGridControl mine, theirs, bag;
    readonly ImageButton amount, confirm;
    readonly TextLabel partnerBn, myStatus, partnerStatus;

    public TradeWindow()
    {
        WindowParts.Label(this, "내 교환", 8, 8, 210);
        mine = WindowParts.Grid(this, 5, 5, 8, 30, i => WindowParts.Queue(g => g.RemoveCompareItem(i.GetId())));
        amount = WindowParts.Button(this, "내 BN", 8, 80, 210, PromptAmount);
        WindowParts.Label(this, "상대 교환", 8, 116, 210);
        theirs = WindowParts.Grid(this, 5, 5, 8, 138, null);
        partnerBn = WindowParts.Label(this, "", 8, 188, 210);
        myStatus = WindowParts.Label(this, "", 8, 212, 102);
        partnerStatus = WindowParts.Label(this, "", 116, 212, 102);
        WindowParts.Button(this, "취소", 8, 238, 102, () => WindowParts.Queue(g => g.WithSession(s => s.v())));
        confirm = WindowParts.Button(this, "최종 확인", 116, 238, 102, () => WindowParts.Queue(g => g.ResetTradeDraft()));
        bag = WindowParts.Grid(this, 6, 30, 230, 8, i => WindowParts.Queue(g => g.AddCompareItem(i.GetId())));
        SetMargin(Color.FromArgb(37, 37, 37));
        SetClientSize(Scale(490), Scale(276));
    }

    void PromptAmount()
    {
        if (state == null) return;
        int? value = NumericInputDialog.Prompt(this, "내 BN", (int)Math.Min(state.Offer, int.MaxValue), (int)Math.Min(state.Balance, int.MaxValue), 0);
        if (value.HasValue) WindowParts.Queue(g => g.SetTradeAmount(value.Value));
    }

    public void ApplySnapshot(InventorySnapshot s)
    {
        WindowParts.Load(bag, s.NewIcons, s.Items, s.Capacity);
        SetClientSize(Scale(490), Scale(Math.Max(276, 21 + (s.Capacity + 5) / 6 * 42)));
    }

    public void ApplySnapshot(TradeState s)
    {
        state = s;
        Text = string.Format("교환  ·  {0}", s.PartnerName);
        WindowParts.Load(mine, s.NewIcons, s.MyItems, 5);
        WindowParts.Load(theirs, s.NewIcons, s.PartnerItems, 5);
        bag.HighlightIds.Clear();
        bag.HighlightIds.UnionWith(s.OfferedIds);
        bag.Invalidate();
        amount.Text = $"내 BN {s.Offer:N0}";
        partnerBn.Text = string.Format("상대 BN {0:N0}", s.PartnerBn);
        myStatus.Text = s.MyLock ? "내 확인 완료" : "내 확인 대기";
        partnerStatus.Text = s.PartnerLock ? "상대 확인 완료" : "상대 확인 대기";
        confirm.Text = s.MyLock ? "확인 완료" : s.Charging ? "확인 중" : "최종 확인";
    }
}

/// <summary>Own stall (DrawStallManagePanel): the listed offers (take one down), the bag (a click asks the price and lists it), close and refresh.</summary>
[SupportedOSPlatform("windows")]
internal sealed class StallWindow : PanelBase
{
    StallSnapshot state;
    readonly ItemListBox offers;
    readonly ItemGridControl bag;

    public StallWindow()
    {
        offers = new ItemListBox();
        ((Control2)offers).SetPadding(ScalePoint(8, 8));
        ((Control2)offers).SetMargin(ScaleSize(254, 120));
        Controls.Add(offers);
        WindowParts.Button(this, "취소", 8, 134, 254, Delist);
        bag = WindowParts.Grid(this, 6, 30, 9, 168, List);
        WindowParts.Button(this, "닫기", 8, 389, 123, () => { WindowParts.Queue(g => g.CloseStall()); Hide(); });
        WindowParts.Button(this, "새로고침", 139, 389, 123, () => WindowParts.Queue(g => g.RequestStallRefresh()));
        SetMargin(Color.FromArgb(37, 37, 37));
        SetClientSize(Scale(270), Scale(427));
    }

    void Delist()
    {
        int row = offers.get_SelectedIndex();
        if (state == null || row < 0 || row >= state.Offers.Count) return;
        long id = state.Offers[row].GetId();
        WindowParts.Queue(g => g.DelistItem(id));
    }

    void List(InventoryItem item)
    {
        if (item.Worn) return;
        int? price = NumericInputDialog.Prompt(this, item.GetName(), 1, 2000000000, 1);
        long id = item.GetId();
        if (price.HasValue) WindowParts.Queue(g => g.ListItemForSale(id, price.Value, 1));
    }

    public void ApplySnapshot(StallSnapshot s)
    {
        state = s;
        Text = "좌판" + $" {s.Offers.Count}/{s.MaxSlots}";
        offers.GetTabIndex();
        offers.get_Items().Clear();
        for (int i = 0; i < s.Offers.Count; i++) offers.get_Items().Add($"{s.Offers[i].GetName()} · {s.Prices[i]:#,0} BN");
        offers.GetCursor();
        WindowParts.Load(bag, s.NewIcons, s.Bag, s.BagSize);
        bag.MarkedIds.Clear();
        foreach (InventoryItem item in s.Bag) if (item.Worn) bag.MarkedIds.Add(item.GetId());
    }
}

/// <summary>Refine (DrawRefinePanel): the three machine slots (a click takes one out), the status, the bag (a click puts an item in), back / start, or while refining cancel / close.</summary>
[SupportedOSPlatform("windows")]
internal sealed class RefineWindow : PanelBase
{
    InventorySnapshot bag;
    SessionSnapshot state;
    readonly ItemGridControl machine, grid;
    readonly TextLabel status;
    readonly ImageButton left, right;

    public RefineWindow()
    {
        machine = WindowParts.Grid(this, 3, 3, 72, 8, i => { int slot = i.Slot; WindowParts.Queue(g => g.ActivateSlot(slot)); });
        status = WindowParts.Label(this, "", 8, 58, 254);
        grid = WindowParts.Grid(this, 6, 30, 9, 82, i => WindowParts.Queue(g => g.SelectItem(i.GetId())));
        left = WindowParts.Button(this, "뒤로", 8, 0, 123, Left);
        right = WindowParts.Button(this, "정제하기", 139, 0, 123, () => WindowParts.Queue(state?.Busy == true ? g => g.EndSession2() : g => g.SendSaveRequest()));
        SetMargin(Color.FromArgb(37, 37, 37));
        Layout();
    }

    void Left()
    {
        if (state?.Busy != true) { WindowParts.Queue(g => g.EndSession2()); return; }
        if (ControlCapture.CaptureControl(this, "취소하면 넣은 재료는 돌아오지 않고 결과물도 없어요. 정말 취소할까요?", Text, ViewKind.YesNo, ViewAlignment.Question, ViewSize.Second) == ItemState.Saved) WindowParts.Queue(g => g.CloseInventory());
    }

    void Layout()
    {
        int y = 90 + grid.SlotCount / 6 * 42 + 3;
        left.SetPadding(ScalePoint(8, y));
        right.SetPadding(ScalePoint(139, y));
        SetClientSize(Scale(270), Scale(y + 38));
    }

    public void ApplySnapshot(InventorySnapshot s)
    {
        bag = s;
        WindowParts.Load(grid, s.NewIcons, s.Items, s.Capacity);
        Layout();
    }

    public void ApplySnapshot(SessionSnapshot s)
    {
        state = s;
        Text = s.TimeLabel;
        status.Text = s.Status;
        List<InventoryItem> slots = new(3);
        for (int i = 0; i < s.Materials.Count && i < 3; i++) slots.Add(s.Materials[i] with { Slot = i });
        WindowParts.Load(machine, s.NewIcons, slots, 3);
        foreach (KeyValuePair<string, ImageSource> icon in s.NewIcons) grid.CacheIcon(icon.Key, icon.Value);
        grid.HighlightIds.Clear();
        foreach (InventoryItem item in s.Materials) grid.HighlightIds.Add(item.GetId());
        grid.MarkedIds.Clear();
        if (bag != null) foreach (InventoryItem item in bag.Items) if (!s.SelectedIds.Contains(item.GetId())) grid.MarkedIds.Add(item.GetId());
        grid.Invalidate();
        left.Text = s.Busy ? "정제 취소" : "뒤로";
        right.Text = s.Busy ? "닫기 (계속 진행)" : "정제하기";
    }
}

internal sealed class StorageWindow : PanelBase
{
    int mode;
    WarehouseSnapshot state;
    public void ApplyMode(int m) => mode = m;
    public void ApplySnapshot(WarehouseSnapshot s) => state = s;
}

internal sealed class ProfileWindow : PanelBase
{
    ProfileState state;
    public void ApplySnapshot(ProfileState s) => state = s;
}

internal sealed class ReportWindow : PanelBase
{
    ReportState state;
    public void ApplySnapshot(ReportState s) => state = s;
}

/// <summary>Placing a held item on the map (DrawPlacementDialog): cancel or place.</summary>
[SupportedOSPlatform("windows")]
internal sealed class PlaceConfirmEvent : PanelBase
{
    int typeCode;

    public PlaceConfirmEvent()
    {
        Text = "맵에 놓기";
        WindowParts.Button(this, "취소", 12, 12, 133, () => WindowParts.Queue(g => g.ClearBoardTarget()));
        WindowParts.Button(this, "놓기", 155, 12, 133, () => WindowParts.Queue(g => g.RefreshCatalog()));
        SetMargin(Color.FromArgb(37, 37, 37));
        SetClientSize(Scale(300), Scale(52));
    }

    public void ApplySnapshot(int code) => typeCode = code;
}

internal sealed class MiniGameView : PanelBase
{
    MinigameSnapshot state;
    public void ApplySnapshot(MinigameSnapshot s) => state = s;
}

/// <summary>Handing the villa over (DrawTransferWindow): the nearby buyers, cancel or hand over to the picked one.</summary>
[SupportedOSPlatform("windows")]
internal sealed class VillaTradeEvent : PanelBase
{
    TradeOffer offer;
    readonly TextLabel note;
    readonly ItemListBox buyers;

    public VillaTradeEvent()
    {
        Text = "리치빌 매매";
        note = WindowParts.Label(this, "", 12, 8, 276, 40);
        buyers = new ItemListBox();
        ((Control2)buyers).SetPadding(ScalePoint(12, 52));
        ((Control2)buyers).SetMargin(ScaleSize(276, 200));
        Controls.Add(buyers);
        WindowParts.Button(this, "취소", 12, 260, 133, () => WindowParts.Queue(g => g.CancelQueuedAction()));
        WindowParts.Button(this, "넘기기", 155, 260, 133, Transfer);
        SetMargin(Color.FromArgb(37, 37, 37));
        SetClientSize(Scale(300), Scale(298));
    }

    void Transfer()
    {
        int row = buyers.get_SelectedIndex();
        int id = offer != null && row >= 0 && row < offer.Buyers.Count ? offer.Buyers[row].Id : 0;
        WindowParts.Queue(g => g.SetSelectedTab(id));
    }

    public void ApplySnapshot(TradeOffer s)
    {
        offer = s;
        note.Text = string.Format("리치빌을 넘길 사람을 고르세요. 같은 곳에 있는 사람만 보여요.\n양도세 {0:N0} BN 은 받는 분이 내요.", s.Tax);
        buyers.GetTabIndex();
        buyers.get_Items().Clear();
        foreach (TradeItem b in s.Buyers) buyers.get_Items().Add(b.Name);
        buyers.GetCursor();
    }
}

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
        // Empty cells are ignored, and the selection is cleared before the callback so a press
        // never leaves an item selected.
        if (pressed != null) g.ItemPressed += i => { if (i != null) { g.ClearSelection(); pressed(i); } };
        w.Controls.Add(g);
        return g;
    }

    internal static void Load(ItemGridControl g, Dictionary<string, ImageSource> icons, List<InventoryItem> items, int slots)
    {
        // Icons are only ever added to the grid's cache here, never cleared.
        foreach (KeyValuePair<string, ImageSource> icon in icons) g.CacheIcon(icon.Key, icon.Value);
        g.LoadItems(items, slots);
    }

    /// <summary>
    /// Windows never call MainGame directly; every action goes through ClassicWindowHost's UI
    /// queue.
    /// </summary>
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
        WindowParts.Button(this, "취소", 8, 238, 102, () => WindowParts.Queue(g => g.WithSession(s => s.CancelTradeOffer())));
        confirm = WindowParts.Button(this, "최종 확인", 116, 238, 102, () => WindowParts.Queue(g => g.ResetTradeDraft()));
        bag = WindowParts.Grid(this, 6, 30, 230, 8, i => WindowParts.Queue(g => g.AddCompareItem(i.GetId())));
        SetMargin(Color.FromArgb(37, 37, 37));
        SetClientSize(Scale(490), Scale(276));
    }

    void PromptAmount()
    {
        // The prompt needs the last pushed trade, so it does nothing until a TradeState has
        // arrived.
        if (state == null) return;
        // Both longs are capped to fit the int prompt. For example, a 3,000,000,000 BN balance
        // allows at most 2,147,483,647.
        int? value = NumericInputDialog.Prompt(this, "내 BN", (int)Math.Min(state.Offer, int.MaxValue), (int)Math.Min(state.Balance, int.MaxValue), 0);
        // Nothing is queued when the prompt returns no value.
        if (value.HasValue) WindowParts.Queue(g => g.SetTradeAmount(value.Value));
    }

    public void ApplySnapshot(InventorySnapshot s)
    {
        WindowParts.Load(bag, s.NewIcons, s.Items, s.Capacity);
        // The window grows with the bag at 42 px per row of six plus 21. A capacity of 60 makes 10
        // rows, so 441. A capacity of 30 makes 5 rows, so 231, and the 276 floor stays.
        SetClientSize(Scale(490), Scale(Math.Max(276, 21 + (s.Capacity + 5) / 6 * 42)));
    }

    public void ApplySnapshot(TradeState s)
    {
        state = s;
        Text = string.Format("교환  ·  {0}", s.PartnerName);
        WindowParts.Load(mine, s.NewIcons, s.MyItems, 5);
        WindowParts.Load(theirs, s.NewIcons, s.PartnerItems, 5);
        // The set is cleared first so that items taken back from the offer lose their highlight.
        // Invalidate then repaints with the new set.
        bag.HighlightIds.Clear();
        bag.HighlightIds.UnionWith(s.OfferedIds);
        bag.Invalidate();
        amount.Text = $"내 BN {s.Offer:N0}";
        partnerBn.Text = string.Format("상대 BN {0:N0}", s.PartnerBn);
        myStatus.Text = s.MyLock ? "내 확인 완료" : "내 확인 대기";
        partnerStatus.Text = s.PartnerLock ? "상대 확인 완료" : "상대 확인 대기";
        // MyLock wins over Charging.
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
        // Covers no selection (-1), no snapshot yet, and a selected row beyond the current offers.
        if (state == null || row < 0 || row >= state.Offers.Count) return;
        // The id is read now rather than inside the queued action, because a later snapshot may
        // replace state before the action runs.
        long id = state.Offers[row].GetId();
        WindowParts.Queue(g => g.DelistItem(id));
    }

    void List(InventoryItem item)
    {
        // Worn items cannot be listed. They are the ones marked in the bag below.
        if (item.Worn) return;
        // The price runs from 1 to 2,000,000,000 and starts at 1.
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
        // Each row is the name and its price, e.g. "Sword · 12,000 BN".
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
        // The slot is copied out before queuing. ApplySnapshot set it to the item's index among
        // the three machine slots.
        machine = WindowParts.Grid(this, 3, 3, 72, 8, i => { int slot = i.Slot; WindowParts.Queue(g => g.ActivateSlot(slot)); });
        status = WindowParts.Label(this, "", 8, 58, 254);
        grid = WindowParts.Grid(this, 6, 30, 9, 82, i => WindowParts.Queue(g => g.SelectItem(i.GetId())));
        left = WindowParts.Button(this, "뒤로", 8, 0, 123, Left);
        // The choice is made at click time: while busy the right button closes and lets refining
        // continue, otherwise it starts.
        right = WindowParts.Button(this, "정제하기", 139, 0, 123, () => WindowParts.Queue(state?.Busy == true ? g => g.EndSession2() : g => g.SendSaveRequest()));
        SetMargin(Color.FromArgb(37, 37, 37));
        Layout();
    }

    void Left()
    {
        // When not refining, back simply leaves. While refining, cancelling loses the materials,
        // so it is queued only after the user confirms with ItemState.Saved.
        if (state?.Busy != true) { WindowParts.Queue(g => g.EndSession2()); return; }
        if (ControlCapture.CaptureControl(this, "취소하면 넣은 재료는 돌아오지 않고 결과물도 없어요. 정말 취소할까요?", Text, ViewKind.YesNo, ViewAlignment.Question, ViewSize.Second) == ItemState.Saved) WindowParts.Queue(g => g.CloseInventory());
    }

    void Layout()
    {
        // The buttons sit under the bag grid at 42 px per row of six. With 30 slots, y = 90 + 210
        // + 3 = 303 and the client height is 341.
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
        // Only the first three materials are shown. `with` gives each copy its slot index, so a
        // machine click reports which slot was pressed.
        for (int i = 0; i < s.Materials.Count && i < 3; i++) slots.Add(s.Materials[i] with { Slot = i });
        WindowParts.Load(machine, s.NewIcons, slots, 3);
        // The session's new icons also go to the bag grid.
        foreach (KeyValuePair<string, ImageSource> icon in s.NewIcons) grid.CacheIcon(icon.Key, icon.Value);
        grid.HighlightIds.Clear();
        foreach (InventoryItem item in s.Materials) grid.HighlightIds.Add(item.GetId());
        grid.MarkedIds.Clear();
        // Bag items not selectable for refining are marked. This needs an InventorySnapshot first;
        // until one arrives nothing is marked.
        if (bag != null) foreach (InventoryItem item in bag.Items) if (!s.SelectedIds.Contains(item.GetId())) grid.MarkedIds.Add(item.GetId());
        grid.Invalidate();
        left.Text = s.Busy ? "정제 취소" : "뒤로";
        right.Text = s.Busy ? "닫기 (계속 진행)" : "정제하기";
    }
}

/// <summary>The warehouse (DrawStorage): its slots above the bag; a bag click stores the item, dragging a stored one moves it, 꺼내기 takes the picked one out; mode 1 (rcStorage) adds the right click both ways.</summary>
[SupportedOSPlatform("windows")]
internal sealed class StorageWindow : PanelBase
{
    readonly ItemGridControl storageGrid, bagGrid;
    readonly ImageButton closeButton, takeButton;

    public StorageWindow()
    {
        storageGrid = WindowParts.Grid(this, 6, 30, 8, 8, null);
        // A drag sends the source slot and the target slot.
        storageGrid.ItemMoved += (item, to, _) => WindowParts.Queue(g => g.MoveWarehouseItem(item.Slot, to));
        bagGrid = WindowParts.Grid(this, 6, 30, 8, 0, i => WindowParts.Queue(g => g.StoreItemInWarehouse(i.Id, -1)));
        closeButton = WindowParts.Button(this, "닫기", 8, 0, 122, () => WindowParts.Queue(g => g.ReloadShopState()));
        // Does nothing without a selected stored item.
        takeButton = WindowParts.Button(this, "꺼내기", 138, 0, 122, () => { if (storageGrid.SelectedItem is { } item) WindowParts.Queue(g => g.RetrieveWarehouseItem(item.Slot)); });
        SetMargin(Color.FromArgb(37, 37, 37));
        Layout();
    }

    /// <summary>
    /// Returns true so the call can serve as a grid's ActivationFilter.
    /// </summary>
    static bool Queue(Action<MainGame> action) { WindowParts.Queue(action); return true; }

    void Layout()
    {
        // Grid edges are already scaled pixels, so only the margins go through Scale.
        bagGrid.SetPadding(new Point(Scale(8), storageGrid.GetBottom() + Scale(8)));
        int y = bagGrid.GetBottom() + Scale(8);
        closeButton.SetPadding(new Point(Scale(8), y));
        takeButton.SetPadding(new Point(Scale(138), y));
        SetClientSize(storageGrid.GetRight() + Scale(8), y + Scale(38));
    }

    public void ApplyMode(int m)
    {
        // Any mode other than 1 removes the right-click filters.
        storageGrid.ActivationFilter = m == 1 ? item => Queue(g => g.RetrieveWarehouseItem(item.Slot)) : null;
        bagGrid.ActivationFilter = m == 1 ? item => Queue(g => g.StoreItemInWarehouse(item.Id, -1)) : null;
    }

    public void ApplySnapshot(WarehouseSnapshot s)
    {
        Text = s.Region;
        WindowParts.Load(storageGrid, s.Bag.NewIcons, s.Stored, s.Slots);
        WindowParts.Load(bagGrid, s.Bag.NewIcons, s.Bag.Items, s.Bag.Capacity);
        bagGrid.MarkedIds.Clear();
        bagGrid.MarkedIds.UnionWith(s.LockedIds);
        // Layout runs after loading because it reads the grids' current edges.
        Layout();
    }
}

/// <summary>The player card (DrawPlayerCard; title: the name): level, job, spouse, titles and the card's buttons, each run by MainGame for the player shown.</summary>
[SupportedOSPlatform("windows")]
internal sealed class ProfileWindow : PanelBase
{
    ProfileState state;
    readonly TextLabel[] lines = new TextLabel[4];
    readonly ImageButton blockButton, stallButton;

    public ProfileWindow()
    {
        Color[] colors = { Color.FromArgb(185, 198, 214), Color.FromArgb(150, 220, 160), Color.FromArgb(255, 170, 190), Color.FromArgb(255, 214, 130) };
        for (int i = 0; i < 4; i++) { lines[i] = WindowParts.Label(this, "", 12, 14 + 24 * i, i == 0 ? 188 : 256, i == 3 ? 40 : 20); lines[i].SetPadding(colors[i]); }
        WindowParts.Button(this, "복사", 208, 10, 60, () => Run((g, id) => g.CopyName(id)));
        WindowParts.Button(this, "친구 신청", 12, 130, 124, () => Run((g, id) => g.AcceptMatch(id)));
        WindowParts.Button(this, "쪽지", 144, 130, 124, () => Run((g, id) => g.ReplyMatch(id)));
        WindowParts.Button(this, "교환 신청", 12, 166, 124, () => Run((g, id) => g.DeclineMatch(id)));
        WindowParts.Button(this, "칭찬", 144, 166, 124, () => Run((g, id) => g.IgnoreMatch(id)));
        WindowParts.Button(this, "메모", 12, 202, 124, () => Run((g, id) => g.CopyMatch(id)));
        // Sends the opposite of the shown state: true when not hidden or when no card has arrived
        // yet.
        blockButton = WindowParts.Button(this, "차단", 144, 202, 124, () => { bool on = !(state?.Hidden ?? false); Run((g, id) => g.SetMatchPinned(id, on)); });
        WindowParts.Button(this, "어워드 보기", 12, 238, 256, () => Run((g, id) => g.ShareMatch(id)));
        stallButton = WindowParts.Button(this, "좌판 보기", 12, 274, 256, () => Run((g, id) => g.RemoveMatch(id)));
        WindowParts.Button(this, "신고하기", 12, 310, 124, () => Run((g, id) => g.ReportMatch(id)));
        WindowParts.Button(this, "닫기", 144, 310, 124, () => WindowParts.Queue(g => g.ClearPendingMatch()));
        SetMargin(Color.FromArgb(37, 37, 37));
        SetClientSize(Scale(280), Scale(350));
    }

    /// <summary>
    /// The id is copied at click time. Before any card it is 0, and the action is still queued.
    /// </summary>
    void Run(Action<MainGame, int> act) { int id = state?.Id ?? 0; WindowParts.Queue(g => act(g, id)); }

    public void ApplySnapshot(ProfileState s)
    {
        state = s;
        Text = s.Name;
        lines[0].Text = s.Level;
        // Empty fields leave the line blank rather than showing a bare prefix.
        lines[1].Text = s.Note.Length > 0 ? string.Format("직업: {0}", s.Note) : "";
        lines[2].Text = s.Subtitle.Length > 0 ? string.Format("배우자: {0}", s.Subtitle) : "";
        lines[3].Text = s.Lines.Count > 0 ? "칭호: " + string.Join(" · ", s.Lines) : "";
        blockButton.Text = s.Hidden ? "차단해제" : "차단";
        stallButton.SetVisible(s.CanRequestMerchant);
    }
}

/// <summary>The report form (DrawReportDialog): the player, one choice per reason, the detail text; 접수 sends it through MainGame, 취소 closes it.</summary>
[SupportedOSPlatform("windows")]
internal sealed class ReportWindow : PanelBase
{
    ReportState state;
    readonly TextLabel nameLabel, countLabel;
    readonly CharacterTextField detailField = new();
    readonly List<RadioButton> reasons = new();
    readonly ImageButton cancelButton, sendButton;

    public ReportWindow()
    {
        Text = "신고하기";
        nameLabel = WindowParts.Label(this, "", 12, 12, 276);
        nameLabel.SetPadding(Color.FromArgb(184, 202, 214));
        WindowParts.Label(this, "사유 선택", 12, 38, 276).SetPadding(Color.FromArgb(158, 178, 194));
        countLabel = WindowParts.Label(this, "", 12, 0, 276);
        countLabel.SetPadding(Color.FromArgb(158, 178, 194));
        detailField.SetMargin(ScaleSize(276, 60));
        detailField.SetMargin(Color.FromArgb(60, 60, 60));
        detailField.SetPadding(Color.White);
        detailField.SetPadding("상황을 짧게 적어주세요");
        detailField.AddTextChanged((_, _) => Count());
        Controls.Add(detailField);
        cancelButton = WindowParts.Button(this, "취소", 12, 0, 134, () => WindowParts.Queue(g => g.ApplyPendingEdit()));
        // Reason is the index of the checked choice, or -1 if none is checked. All values are
        // copied at click time.
        sendButton = WindowParts.Button(this, "접수", 154, 0, 134, () => { int id = state?.Id ?? 0, reason = reasons.FindIndex(r => r.Checked()); string detail = detailField.Text; WindowParts.Queue(g => g.SubmitReport(id, reason, detail)); });
        SetMargin(Color.FromArgb(37, 37, 37));
        Layout();
    }

    /// <summary>
    /// Shows the length against the limit, e.g. "추가 내용  12/200". The limit is 0 until a state
    /// arrives.
    /// </summary>
    void Count() => countLabel.Text = string.Format("추가 내용  {0}/{1}", detailField.Text.Length, state?.MaxLength ?? 0);

    void Layout()
    {
        int y = 60;
        // Choices stack every 26 px from y 60. With four reasons y ends at 164 and the client
        // height is 300.
        foreach (RadioButton r in reasons) { r.SetPadding(ScalePoint(16, y)); y += 26; }
        countLabel.SetPadding(ScalePoint(12, y + 4));
        detailField.SetPadding(ScalePoint(12, y + 26));
        cancelButton.SetPadding(ScalePoint(12, y + 96));
        sendButton.SetPadding(ScalePoint(154, y + 96));
        SetClientSize(Scale(300), Scale(y + 136));
    }

    public void ApplySnapshot(ReportState s)
    {
        state = s;
        nameLabel.Text = s.Name;
        // The previous choices are disposed and dropped before the new ones are built, so repeated
        // snapshots do not add up.
        foreach (RadioButton r in reasons) r.Dispose();
        reasons.Clear();
        foreach (string reason in s.Reasons)
        {
            RadioButton r = new() { Text = reason };
            r.SetMargin(ScaleSize(268, 24));
            r.SetPadding(Color.White);
            Controls.Add(r);
            reasons.Add(r);
        }
        // Preselecting the first choice keeps the sent reason from being -1 whenever there are
        // reasons.
        if (reasons.Count > 0) reasons[0].SetChecked(true);
        detailField.SetMargin(s.MaxLength);
        detailField.Text = "";
        Count();
        // Layout comes last because the number of choices sets the positions and the height.
        Layout();
    }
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
        // With no valid selection, id 0 is still queued.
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

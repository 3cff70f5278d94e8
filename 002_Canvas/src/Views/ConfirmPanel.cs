/*
 * A fixed-width modal popup for the diamond shop, with a balance label, a panel of package rows, a
 * guide label and two buttons. ApplySnapshot replaces all rows from a CashShopSnapshot and then
 * calls UpdateLayout. UpdateLayout stacks the panel, guide and buttons from the row count and sets
 * the client size to match. Button clicks act through ClassicWindowHost.EnqueueUiAction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Versioning;
using App;
using App.Panels;
using App.Scrolling;
using Launcher;

namespace Views;

[SupportedOSPlatform("windows")]
internal sealed class ConfirmPanel : ModalPopup
{
    private const int WIDTH = 320;
    private readonly Label _desc;
    private readonly Label _bmt;
    private readonly BorderedPanel _youthList;
    private readonly ImageButton _toFlash;
    private readonly ImageButton _toMobile;
    private readonly List<(Label Icon, Label Text, ImageButton Link)> _youthRows;
    private string _pendingKey;

    /// <summary>Diamond shop: balance, one row per package, the guide text, homepage and close.</summary>
    public ConfirmPanel()
    {
        Text = "다이아 충전";
        _youthRows = new List<(Label Icon, Label Text, ImageButton Link)>();
        _desc = new Label();
        _desc.SetPadding(new Point(this.Scale(12), this.Scale(12)));
        _desc.SetMargin(this.ScaleSize(296, 22));
        _desc.SetPadding(Color.White);
        _youthList = new BorderedPanel();
        ((Controls.Control2)_youthList).SetPadding(new Point(this.Scale(12), this.Scale(40)));
        ((Controls.Control2)_youthList).SetMargin(Color.FromArgb(45, 45, 45));
        _bmt = new Label();
        _bmt.SetPadding(Color.FromArgb(185, 198, 214));
        _toFlash = CreateButton("홈페이지", 130, Color.FromArgb(70, 70, 70), () => global::Controls.ClassicWindowHost.EnqueueUiAction(game => game.OpenHomepage()));
        // Close asks the game to close the shop, then hides this popup locally.
        _toMobile = CreateButton("닫기", 130, Color.FromArgb(70, 70, 70), () => { global::Controls.ClassicWindowHost.EnqueueUiAction(game => game.CloseDiamondShop()); CloseDialog(); });
        foreach (Controls.Control2 c in new Controls.Control2[] { _desc, _youthList, _bmt, _toFlash, _toMobile })
            this.Controls.Add(c);
        this.SetMargin(Color.FromArgb(37, 37, 37));
        // First laid out with no rows, so the panel keeps a single row's height until a snapshot
        // arrives.
        UpdateLayout();
    }

    private ImageButton CreateButton(string text, int width, Color back, Action action)
    {
        ImageButton b = new()
        {
            Text = text
        };
        b.SetMargin(this.ScaleSize(width, 26)); b.SetPhase(Phase.Init); b.SetPadding(Color.White); b.SetMargin(back); b.SetEnableFocus(false); b.SetMargin(Cursors.PointingHand()); b.SetCanSelect(false);
        b.Font = new FontSpec("맑은 고딕", 9f, App.GraphicsUnit.Point, App.FontStyle.Bold, (byte)129);
        b.Accent().SetBorderSize(0);
        // Wraps the Action as an EventHandler so every button created here runs its action the
        // same way on click.
        void OnClick(object sender, EventArgs e) => action();
        b.SetMargin(new System.EventHandler(OnClick));
        return b;
    }

    private void UpdateLayout()
    {
        // Each row is 46 high, with a minimum of one row: 3 rows give 138 at scale 1, and 0 rows
        // give 46.
        _youthList.SetMargin(new Size(this.Scale(296), this.Scale(46) * Math.Max(1, this._youthRows.Count)));
        _bmt.SetPadding(new Point(this.Scale(12), this._youthList.GetBottom() + this.Scale(6))); _bmt.SetMargin(this.ScaleSize(296, 36));
        // At scale 1 with 3 rows, the panel ends at 40 + 138 = 178, the guide spans 184 to 220,
        // the buttons sit at 228, and the client height is 228 + 26 + 12 = 266.
        int buttonY = this._bmt.GetBottom() + this.Scale(8);
        _toFlash.SetPadding(new Point(this.Scale(12), buttonY));
        _toMobile.SetPadding(new Point(this.Scale(178), buttonY));
        this.SetClientSize(this.Scale(320), buttonY + this.Scale(26) + this.Scale(12));
    }

    /// <summary>Balance, guide text and one row per package (diamonds, price button); the buttons buy through the game only when the store can pay.</summary>
    public void ApplySnapshot(Apartments.Models.CashShopSnapshot snapshot)
    {
        _desc.Text = snapshot.Cash();
        _bmt.Text = snapshot.Guide();
        // The previous rows' controls are disposed before the list is cleared, so rebuilding
        // starts from an empty row set.
        foreach (var row in _youthRows) { row.Icon.Dispose(); row.Text.Dispose(); row.Link.Dispose(); }
        _youthRows.Clear();
        foreach (Apartments.Models.CashPackageRow package in snapshot.Packages())
        {
            // Offsets come from the number of rows added so far: the third package gets y = 92 at
            // scale 1.
            int y = this.Scale(46) * _youthRows.Count;
            string id = package.Id();
            // The format adds thousands separators: 1500 diamonds shows as "1,500 다이아".
            Label icon = new() { Text = "◆" }, text = new() { Text = string.Format("{0:#,##0} 다이아", package.Diamonds()) };
            // Each button captures its own row's id, records it in _pendingKey, and then queues
            // the purchase of that package.
            ImageButton link = CreateButton(package.PriceText(), 100, Color.FromArgb(76, 175, 80), () => { _pendingKey = id; global::Controls.ClassicWindowHost.EnqueueUiAction(game => game.BuyDiamondPackage(id)); });
            icon.SetPadding(Color.FromArgb(100, 200, 255)); icon.SetPadding(new Point(this.Scale(8), y + this.Scale(12))); icon.SetMargin(this.ScaleSize(20, 22));
            text.SetPadding(Color.White); text.SetPadding(new Point(this.Scale(32), y + this.Scale(12))); text.SetMargin(this.ScaleSize(150, 22));
            // When the snapshot says paying is not possible, every price button is disabled.
            link.SetPadding(new Point(this.Scale(188), y + this.Scale(10))); link.SetEnabled(snapshot.CanPay());
            _youthList.Controls.Add(icon); _youthList.Controls.Add(text); _youthList.Controls.Add(link);
            _youthRows.Add((icon, text, link));
        }
        // Called after the rows are rebuilt, so the panel height, guide, buttons and window follow
        // the new row count.
        UpdateLayout();
    }

    private void CloseDialog()
    {
        this.Hide();
    }
}

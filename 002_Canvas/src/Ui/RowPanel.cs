/*
 * Shows another player's awards in a dark window: a title, an owner-drawn list and a refresh
 * button. When the award list is empty, a text label appears over the list area. ApplySnapshot
 * stores a snapshot and fills the controls from it. The refresh button re-runs the same fill from
 * the stored snapshot. Each list row is painted by OnAwardDrawItem, which hands the drawing to
 * CheckmarkPainter together with the shared icon cache and fonts.
 */
using System;
using System.Runtime.Versioning;
using App.Scrolling;
using Controls;
using Launcher;
using Color = System.Drawing.Color;

namespace App.Panels;

[SupportedOSPlatform("windows")]
internal sealed partial class AwardsPanel : PanelBase
{
    private readonly TextLabel titleLabel;
    private readonly TextLabel emptyLabel;
    private readonly ItemListBox awardList;
    private readonly ImageButton actionButton;
    /// <summary>
    /// Filled from each snapshot's icon dictionary and read while rows are painted.
    /// </summary>
    private readonly AwardIconResolver iconCache;
    private readonly FontSpec titleFont;
    private readonly FontSpec descriptionFont;

    /// <summary>Another player's awards: name, list (or the empty text), reload.</summary>
    public AwardsPanel()
    {
        Text = "어워드";
        iconCache = new AwardIconResolver();
        titleFont = new FontSpec("맑은 고딕", 9f, GraphicsUnit.Point, FontStyle.Bold, 129);
        descriptionFont = new FontSpec("맑은 고딕", 8f, GraphicsUnit.Point, FontStyle.Regular, 129);
        titleLabel = new TextLabel();
        titleLabel.SetPadding(ScalePoint(12, 10));
        titleLabel.SetMargin(ScaleSize(316, 22));
        titleLabel.SetPadding(Color.White);
        titleLabel.Font = titleFont;
        awardList = new ItemListBox();
        ((Control2)awardList).SetPadding(ScalePoint(12, 36));
        awardList.SetMargin(ScaleSize(316, 300));
        // Owner drawing means rows appear only through OnAwardDrawItem.
        awardList.SetMargin(ListBoxStyle.OwnerDraw);
        awardList.SetMargin(Scale(44));
        awardList.SetMargin(new ItemPaintHandler(OnAwardDrawItem));
        emptyLabel = new TextLabel();
        emptyLabel.SetPadding(ScalePoint(20, 48));
        emptyLabel.SetMargin(ScaleSize(300, 40));
        emptyLabel.SetPadding(Color.FromArgb(160, 168, 180));
        actionButton = new ImageButton { Text = "새로고침" };
        actionButton.SetPadding(ScalePoint(12, 344));
        actionButton.SetMargin(ScaleSize(316, 28));
        actionButton.SetPadding(Color.White);
        actionButton.SetMargin(OnActionButtonClick);
        // All four controls are added to the window together.
        foreach (Control2 c in new Control2[] { titleLabel, awardList, emptyLabel, actionButton })
            Controls.Add(c);
        SetMargin(Color.FromArgb(37, 37, 37));
        SetClientSize(ScaleValue(340), ScaleValue(384));
    }

    private void OnAwardDrawItem(object sender, ItemPaintEventArgs e)
    {
        // e.Index() is the list index; negative or non-award entries draw nothing.
        if (e.Index() < 0 || awardList.get_Items().GetItemAt(e.Index()) is not AwardItem award)
        {
            return;
        }

        // The brush is disposed right after filling the row background, before the painter draws
        // on top of it.
        using (var background = new SolidBrush(Color.FromArgb(45, 45, 45)))
        {
            e.Graphics().FillRectangle(background, e.Bounds());
        }
        // Scale goes in as a delegate so the painter scales its sizes the way this window
        // does.
        CheckmarkPainter.DrawAward(e.Graphics(), e.Bounds(), award, iconCache, new Func<int, int>(Scale), titleFont, descriptionFont, false);
    }

    /// <summary>
    /// Stays null until ApplySnapshot is first called.
    /// </summary>
    private Apartments.Models.AwardOfSnapshot snapshot;

    public void ApplySnapshot(Apartments.Models.AwardOfSnapshot s)
    {
        snapshot = s;
        ReloadAwards();
    }

    private void ReloadAwards()
    {
        // A refresh click before any snapshot has arrived does nothing.
        if (snapshot == null) return;
        // Icons are added before the list is filled, so rows painted afterwards can find their
        // images in the cache.
        iconCache.AddIcons(snapshot.Icons);
        titleLabel.Text = snapshot.GetName();
        emptyLabel.Text = snapshot.GetEmptyText();
        // The empty-text label shows only for zero awards. The list is still cleared below in that
        // case.
        emptyLabel.SetVisible(snapshot.GetAwards().Count == 0);
        // Clearing first keeps repeated reloads from adding the same awards twice.
        awardList.get_Items().Clear();
        foreach (AwardItem award in snapshot.GetAwards()) awardList.get_Items().Add(award);
    }

    private void OnActionButtonClick(object sender, EventArgs e)
    {
        // No new data is requested here, only the stored snapshot is applied again.
        ReloadAwards();
    }
}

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
    private readonly AwardIconResolver iconCache;
    private readonly FontSpec titleFont;
    private readonly FontSpec descriptionFont;

    private void OnAwardDrawItem(object sender, ItemPaintEventArgs e)
    {
        // e.Index() is the list index; negative or non-award entries draw nothing.
        if (e.Index() < 0 || awardList.get_Items().GetItemAt(e.Index()) is not AwardItem award)
        {
            return;
        }

        // Fill the whole row before the painter draws; the brush is disposed every row.
        using (var background = new SolidBrush(Color.FromArgb(45, 45, 45)))
        {
            e.Graphics().FillRectangle(background, e.Bounds());
        }
        // Scale goes in as a delegate so the painter scales its sizes the way this window
        // does.
        CheckmarkPainter.DrawAward(e.Graphics(), e.Bounds(), award, iconCache, new Func<int, int>(Scale), titleFont, descriptionFont, false);
    }

    private Apartments.Models.AwardOfSnapshot snapshot;

    public void ApplySnapshot(Apartments.Models.AwardOfSnapshot s)
    {
        snapshot = s;
        ReloadAwards();
    }

    private void ReloadAwards()
    {
        if (snapshot == null) return;
        iconCache.AddIcons(snapshot.Icons);
        titleLabel.Text = snapshot.GetName();
        emptyLabel.Text = snapshot.GetEmptyText();
        emptyLabel.SetVisible(snapshot.GetAwards().Count == 0);
        awardList.get_Items().Clear();
        foreach (AwardItem award in snapshot.GetAwards()) awardList.get_Items().Add(award);
    }

    private void OnActionButtonClick(object sender, EventArgs e)
    {
        // Clicking reloads the entire award list.
        ReloadAwards();
    }
}

using System;
using System.Runtime.Versioning;
using App.Layout;
using Codes;
using Imaging;
using Input;
using Widgets;
using Color = System.Drawing.Color;

namespace Ui;

[SupportedOSPlatform("windows")]
internal sealed partial class RowPanel : ResizableWindow
{
    private readonly TextLabel titleLabel;
    private readonly TextLabel emptyLabel;
    private readonly ItemListBox awardList;
    private readonly ActionButton actionButton;
    private readonly AwardIconCache iconCache;
    private readonly Font titleFont;
    private readonly Font descriptionFont;

    private void OnAwardDrawItem(object sender, TextPaintEventArgs e)
    {
        // e.Indent is the list index; negative or non-award entries draw nothing.
        if (e.Indent < 0 || awardList.GetItems()[e.Indent] is not AwardItem award)
        {
            return;
        }

        // Fill the whole row before the painter draws; the brush is disposed every row.
        using (var background = new ColorBrush(Color.FromArgb(45, 45, 45)))
        {
            e.Renderer.FillRectangle(background, e.Bounds);
        }
        // ScaleValue goes in as a delegate so the painter scales its sizes the way this window
        // does.
        CheckMarkPainter.DrawAward(e.Renderer, e.Bounds, award, iconCache, new Func<int, int>(ScaleValue), titleFont, descriptionFont, false);
    }

    private void OnActionButtonClick(object sender, EventArgs e)
    {
        // Clicking reloads the entire award list.
        ReloadAwards();
    }
}

using System;
using System.Drawing;
using Canvas;
using Launcher;

namespace Controls;

internal static partial class CheckmarkPainter
{
    /// <summary>
    /// One award row: the icon at the left with the check badge once completed, the title (with
    /// progress while unfinished) over the description. With showHidden, a hidden award draws dimmed.
    /// </summary>
    internal static void DrawAward(Graphics2 graphics, Rectangle bounds, AwardItem award, AwardIconResolver icons, Func<int, int> scale, App.FontSpec titleFont, App.FontSpec descriptionFont, bool showHidden)
    {
        float dim = showHidden && award.Hidden ? 0.5f : 1f;
        int pad = scale(Margin), size = Math.Max(1, bounds.Height - pad);
        Rectangle icon = new Rectangle(bounds.X + pad, bounds.Y + pad / 2, size, size);
        PixelBitmap bitmap = icons.Resolve(award);
        if (bitmap != null) graphics.DrawImage(bitmap, icon);
        if (award.Completed) DrawBadge(graphics, icon, scale, dim < 1f);
        int x = icon.Right + pad, w = Math.Max(0, bounds.Right - x - pad), half = bounds.Height / 2;
        string title = award.Completed || award.MaxProgress <= 0 ? award.Title : $"{award.Title} ({award.CurrentProgress}/{award.MaxProgress})";
        App.TextPainter.DrawText(graphics, title, titleFont, new Rectangle(x, bounds.Y, w, half), Dim(Color.White, dim), Capabilities.Append | Capabilities.Compress);
        App.TextPainter.DrawText(graphics, award.Description, descriptionFont, new Rectangle(x, bounds.Y + half, w, bounds.Height - half), Dim(Color.FromArgb(185, 198, 214), dim), Capabilities.Append | Capabilities.Compress);
    }
}

/*
 * Paints a round badge holding a check mark and darkens colors by a factor. The badge sits in the
 * bottom-right corner of the given bounds, and its size comes from the caller's scale function.
 */
using System;
using System.Drawing;
using System.Runtime.Versioning;
using Canvas;

namespace Controls;

[SupportedOSPlatform("windows")]
internal static partial class CheckmarkPainter
{
    internal const int DefaultSize = 30;
    internal const int StrokeWidth = 6;
    internal const int Margin = 8;
    internal const int DimmedValue = 60;

    private static void DrawBadge(Graphics2 graphics, Rectangle bounds, Func<int, int> scale, bool dimmed)
    {
        // The scaled 13 is floored at 8. With an identity scale the badge is 13×13, ending exactly
        // at bounds.Right and bounds.Bottom.
        int size = Math.Max(8, scale(13));
        Rectangle badge = new Rectangle(bounds.Right - size, bounds.Bottom - size, size, size);

        // A dimmed badge uses alpha 140 instead of 240. The color is otherwise the same.
        using (SolidBrush brush = new SolidBrush(Color.FromArgb(dimmed ? 140 : 240, 20, 198, 255)))
        {
            graphics.FillEllipse(brush, badge);
        }

        // The caller's smoothing mode is saved here and restored after the stroke, so only the
        // check mark is anti-aliased.
        GraphicsState2 previous = graphics.SmoothingMode;
        graphics.SmoothingMode = GraphicsState2.AntiAlias;
        // The stroke is 18% of the badge size, floored at 1.6. For size 13 that gives 2.34.
        using (App.Pen pen = new App.Pen(Color.FromArgb(12, 22, 30), Math.Max(1.6f, size * 0.18f)))
        {
            // The three points are fractions of the badge, forming a short down-stroke and a
            // longer up-stroke.
            graphics.DrawLines(pen, new PointF[]
            {
                new PointF(badge.X + size * 0.24f, badge.Y + size * 0.52f),
                new PointF(badge.X + size * 0.44f, badge.Y + size * 0.72f),
                new PointF(badge.X + size * 0.78f, badge.Y + size * 0.3f)
            });
        }
        graphics.SmoothingMode = previous;
    }

    private static Color Dim(Color color, float factor)
    {
        // Factors of 1 or more return the color unchanged, so it is never brightened.
        if (factor >= 1f)
            return color;

        // Each channel is scaled and truncated, so factor 0.5 turns R 201 into 100. The
        // three-argument FromArgb makes the result fully opaque.
        return Color.FromArgb((int)(color.R * factor), (int)(color.G * factor), (int)(color.B * factor));
    }
}

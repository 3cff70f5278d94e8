/*
 * Holds a two-color linear gradient as start and end colors plus start and end points, given
 * directly or derived from a rectangle and a Level value.
 */
using System.Drawing;
using App;
using Canvas;

namespace Controls;

public sealed partial class GradientBrush : BrushBase
{
    internal Color StartColor;
    internal Color EndColor;
    internal PointF StartPoint;
    internal PointF EndPoint;

    public GradientBrush(RectangleF rect, Color startColor, Color endColor, Level mode)
    {
        StartColor = startColor;
        EndColor = endColor;
        StartPoint = new PointF(rect.X, rect.Y);

        // Every case starts at the top-left corner: Off runs along the top edge, Error and any
        // unlisted value run down the left edge, Warning runs to the bottom-right corner.
        PointF end;
        switch (mode)
        {
            case Level.Off:
                end = new PointF(rect.Right, rect.Y);
                break;
            case Level.Error:
                end = new PointF(rect.X, rect.Bottom);
                break;
            case Level.Warning:
                end = new PointF(rect.Right, rect.Bottom);
                break;
            default:
                end = new PointF(rect.X, rect.Bottom);
                break;
        }
        EndPoint = end;

        // Info takes the default end at the bottom-left and then moves the start to the top-right,
        // giving the opposite diagonal; for rect (0,0,100,50) that is (100,0) to (0,50).
        if (mode == Level.Info)
        {
            StartPoint = new PointF(rect.Right, rect.Y);
        }
    }

    public GradientBrush(Rectangle rect, Color startColor, Color endColor, Level mode)
        : this((RectangleF)rect, startColor, endColor, mode)
    {
    }

    public GradientBrush(PointF startPoint, PointF endPoint, Color startColor, Color endColor)
    {
        StartPoint = startPoint;
        EndPoint = endPoint;
        StartColor = startColor;
        EndColor = endColor;
    }

    public GradientBrush(Point startPoint, Point endPoint, Color startColor, Color endColor)
    {
        StartPoint = startPoint;
        EndPoint = endPoint;
        StartColor = startColor;
        EndColor = endColor;
    }

    public GradientBrush(Rectangle rect, Color startColor, Color endColor, float angle)
        : this((RectangleF)rect, startColor, endColor, angle)
    {
    }
}

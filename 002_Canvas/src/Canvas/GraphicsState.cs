/*
 * Plain data holder for drawing settings such as optional clip bounds, stroke parameters,
 * transform, paint and rotation; it has no behavior of its own.
 */
using System.Drawing;

namespace Canvas;

public sealed class GraphicsState
{
    internal RectangleF? ClipBounds;
    internal float Thickness;
    internal float DashPhase;
    internal float MiterLimit;
    internal float Flatness;
    internal int LineCap;
    internal GraphicsState2 Transform;
    internal PaintBase Paint;
    internal double Rotation;
}

/*
 * Builds a vector path on a native mutable path handle from lines, polylines, rectangles,
 * ellipses, Bézier curves and elliptical arcs, and answers bounds and hit-test queries on it. A
 * private flag records whether a subpath is open: while it is set, each appended point draws a
 * line from the current point, otherwise it starts a new subpath. Rectangles, ellipses,
 * EndSubpath, CloseFigure and StrokePolyline clear the flag, so later points begin afresh. The
 * instance owns the handle, which Recreate and Dispose release.
 */
using System;
using System.Drawing;
using Apartments.Models;

namespace Canvas;

public sealed class PathContext : IDisposable
{
    private bool _hasCurrentPoint;
    private Visibility _visibility;

    internal nint Handle = CoreGraphicsPath.CreateMutable();

    public Visibility Visibility
    {
        get => _visibility;
        set => _visibility = value;
    }

    /// <summary>
    /// Moves to the first point of a subpath and lines to each later one, so consecutive AddSegment
    /// calls join: (0,0)-(10,0) followed by (10,5)-(20,5) also draws a line from (10,0) to (10,5).
    /// </summary>
    private void AppendPoint(double x, double y)
    {
        if (_hasCurrentPoint)
        {
            CoreGraphicsPath.AddLineToPoint(Handle, IntPtr.Zero, x, y);
            return;
        }
        CoreGraphicsPath.MoveToPoint(Handle, IntPtr.Zero, x, y);
        _hasCurrentPoint = true;
    }

    /// <summary>
    /// Clears the flag without closing, leaving the current subpath open and making the next point
    /// a move.
    /// </summary>
    public void EndSubpath()
    {
        _hasCurrentPoint = false;
    }

    public void CloseFigure()
    {
        // Closes only when a subpath is open, so a second call or a call on a fresh path adds
        // nothing.
        if (_hasCurrentPoint)
        {
            CoreGraphicsPath.CloseSubpath(Handle);
        }
        _hasCurrentPoint = false;
    }

    public void Close()
    {
        CloseFigure();
    }

    public void AddSegment(float x1, float y1, float x2, float y2)
    {
        AppendPoint(x1, y1);
        AppendPoint(x2, y2);
    }

    public void AddSegment(int x1, int y1, int x2, int y2)
    {
        AddSegment((float)x1, (float)y1, (float)x2, (float)y2);
    }

    public void AddSegment(PointF start, PointF end)
    {
        AddSegment(start.X, start.Y, end.X, end.Y);
    }

    public void AddSegment(Point start, Point end)
    {
        AddSegment((float)start.X, (float)start.Y, (float)end.X, (float)end.Y);
    }

    public void AddPolyline(PointF[] points)
    {
        foreach (PointF point in points)
        {
            AppendPoint(point.X, point.Y);
        }
    }

    public void AddPolyline(Point[] points)
    {
        foreach (Point point in points)
        {
            AppendPoint(point.X, point.Y);
        }
    }

    public void StrokePolyline(PointF[] points)
    {
        // An empty array returns early and leaves both the path and the flag untouched.
        if (points.Length == 0)
        {
            return;
        }
        // Starts a new subpath at the first point and closes it after the last, so the points form
        // a closed outline rather than joining earlier geometry.
        _hasCurrentPoint = false;
        foreach (PointF point in points)
        {
            AppendPoint(point.X, point.Y);
        }
        CloseFigure();
    }

    public void StrokePolyline(Point[] points)
    {
        StrokePolyline(Array.ConvertAll(points, point => (PointF)point));
    }

    public void AddRectangle(RectangleF rect)
    {
        // Clears the flag first so a point added afterwards starts a new subpath instead of
        // joining the rectangle.
        _hasCurrentPoint = false;
        CoreGraphicsPath.AddRect(Handle, IntPtr.Zero, new RectD(rect.X, rect.Y, rect.Width, rect.Height));
    }

    public void AddRectangle(Rectangle rect)
    {
        AddRectangle((RectangleF)rect);
    }

    public void AddEllipse(float x, float y, float width, float height)
    {
        // Same reset as AddRectangle, for the same reason.
        _hasCurrentPoint = false;
        CoreGraphicsPath.AddEllipseInRect(Handle, IntPtr.Zero, new RectD(x, y, width, height));
    }

    public void AddEllipse(int x, int y, int width, int height)
    {
        AddEllipse((float)x, (float)y, (float)width, (float)height);
    }

    public void AddEllipse(RectangleF rect)
    {
        AddEllipse(rect.X, rect.Y, rect.Width, rect.Height);
    }

    public void AddEllipse(Rectangle rect)
    {
        AddEllipse((float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height);
    }

    public void AddBezier(float x1, float y1, float x2, float y2, float x3, float y3, float x4, float y4)
    {
        // The first point lines from an open subpath or starts one; the flag stays set afterwards,
        // so the next appended point is added as a line.
        AppendPoint(x1, y1);
        CoreGraphicsPath.AddCurveToPoint(Handle, IntPtr.Zero, x2, y2, x3, y3, x4, y4);
    }

    public void AddBezier(PointF pt1, PointF pt2, PointF pt3, PointF pt4)
    {
        AddBezier(pt1.X, pt1.Y, pt2.X, pt2.Y, pt3.X, pt3.Y, pt4.X, pt4.Y);
    }

    public void AddArc(float x, float y, float width, float height, float startAngle, float sweepAngle)
    {
        // Zero or negative sizes add nothing and leave the flag as it was.
        if (width <= 0f || height <= 0f)
        {
            return;
        }
        double radiusX = width / 2d;
        double radiusY = height / 2d;
        double centerX = x + radiusX;
        double centerY = y + radiusY;
        // Angles arrive in degrees and are converted to radians; the end angle is start plus
        // sweep.
        double start = startAngle * Math.PI / 180d;
        double end = (startAngle + sweepAngle) * Math.PI / 180d;
        // Appending the start point links the arc to an open subpath by a line, or starts one
        // there. Example: x 0, y 0, width 100, height 50, start 0 gives center (50,25), radii 50
        // and 25, start point (100,25).
        AppendPoint(centerX + radiusX * Math.Cos(start), centerY + radiusY * Math.Sin(start));
        // Maps a unit circle at the origin onto the ellipse by scaling x by radiusX and y by
        // radiusY and shifting to the center, which is why the arc is added at (0,0) with radius
        // 1.
        AffineTransform transform = new AffineTransform
        {
            M11 = radiusX,
            M12 = 0d,
            M21 = 0d,
            M22 = radiusY,
            OffsetX = centerX,
            OffsetY = centerY,
        };
        CoreGraphicsPath.AddArc(Handle, ref transform, 0d, 0d, 1d, start, end, sweepAngle < 0f ? (byte)1 : (byte)0);
    }

    public void AddArc(int x, int y, int width, int height, float startAngle, float sweepAngle)
    {
        AddArc((float)x, (float)y, (float)width, (float)height, startAngle, sweepAngle);
    }

    public void AddArc(Rectangle rect, float startAngle, float sweepAngle)
    {
        AddArc((float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height, startAngle, sweepAngle);
    }

    public void AddArc(RectangleF rect, float startAngle, float sweepAngle)
    {
        AddArc(rect.X, rect.Y, rect.Width, rect.Height, startAngle, sweepAngle);
    }

    public RectangleF GetBounds()
    {
        // An empty path reports RectangleF.Empty rather than asking for a bounding box.
        if (CoreGraphicsPath.IsEmpty(Handle) != 0)
        {
            return RectangleF.Empty;
        }
        RectD box = CoreGraphicsPath.GetBoundingBox(Handle);
        return new RectangleF((float)box.X, (float)box.Y, (float)box.Width, (float)box.Height);
    }

    public bool ContainsPoint(PointF point)
    {
        return CoreGraphicsPath.ContainsPoint(Handle, IntPtr.Zero, new PointD(point.X, point.Y), 0) != 0;
    }

    public bool ContainsPoint(Point point)
    {
        return ContainsPoint((PointF)point);
    }

    public bool ContainsPoint(float x, float y)
    {
        return ContainsPoint(new PointF(x, y));
    }

    public void Recreate()
    {
        // Releases the old handle and starts a blank one; resetting the flag keeps the next point
        // from being treated as a continuation.
        CoreGraphicsPath.Release(Handle);
        Handle = CoreGraphicsPath.CreateMutable();
        _hasCurrentPoint = false;
    }

    public void Dispose()
    {
        // Zeroing the handle after release makes a second Dispose call do nothing.
        if (Handle != IntPtr.Zero)
        {
            CoreGraphicsPath.Release(Handle);
            Handle = IntPtr.Zero;
        }
    }
}

global using CoreGraphics = Canvas.CoreGraphicsInterop;
global using CoreGraphicsPath = Canvas.CoreGraphicsInterop;
using System;
using System.Drawing;

namespace App
{
    /// <summary>Font style flags (callers also use Point/a for no style and A for bold).</summary>
    [Flags] public enum GraphicsUnit { None = 0, Regular = 0, Point = 0, a = 0, Bold = 1, A = 1, Italic = 2, Underline = 4, Condensed = 8 }
    /// <summary>Font size unit; only Pixel is converted, every other value means points.</summary>
    public enum FontStyle { Pixel = 2, Point = 3, Regular = 3, Bold = 3, b = 3 }
    public enum StartCapStyle { Flat, Square, Round }
    public enum CapStyle { Flat, Square, Round }
    public enum LineJoinStyle { Miter, Bevel, Round }
    public enum CompoundStyle { Single }
    public enum TextAlignment { Near, Center, Far }
}

namespace Canvas
{
    /// <summary>Smoothing mode; B and C (AntiAlias) turn native antialiasing on.</summary>
    public enum GraphicsState2 { Default, a, B, b, C, AntiAlias = C }
    /// <summary>Interpolation quality: c none, a and b low, others high.</summary>
    public enum PaintBase { Default, a, b, c }
    /// <summary>Intersect (a) or replace (Replace) the clip.</summary>
    public enum DrawingMode { Replace, a }

    /// <summary>Pixel buffer of a locked PixelBitmap: first-pixel address, row stride, size, format.</summary>
    public sealed class BitmapLockData
    {
        nint scan0; int stride, width, height; Palette format;
        public void A(nint v) => scan0 = v;
        public void A(int v) => stride = v;
        public void a(int v) => width = v;
        public void B(int v) => height = v;
        public void A(Palette v) => format = v;
        public nint Scan0() => scan0;
        public int Stride() => stride;
        public nint GetScan0() => scan0;
        public int GetStride() => stride;
    }

    public sealed partial class Graphics2
    {
        internal nint NativeContext => NativeHandle;
        public GraphicsState2 SmoothingMode { get => Antialias; set => Antialias = value; }
        public GraphicsState2 GetSmoothingMode() => Antialias;
        public void SetSmoothingMode(GraphicsState2 v) => Antialias = v;
        public void DrawImage(FontSource image, int x, int y, int w, int h) => DrawBitmap(image, x, y, w, h);
        public void DrawImage(FontSource image, float x, float y, float w, float h) => DrawBitmap(image, x, y, w, h);
        public void DrawImage(FontSource image, Rectangle rect) => DrawBitmap(image, rect);
        public void DrawImage(FontSource image, Point p) => DrawBitmap(image, p);
        public void DrawLines(App.Pen pen, PointF[] points) => DrawPolyline(pen, points);
    }
}

namespace Controls
{
    public sealed partial class GradientBrush
    {
        /// <summary>Runs through the rectangle's centre at the angle (degrees, clockwise from the x axis).</summary>
        public GradientBrush(RectangleF rect, Color startColor, Color endColor, float angle)
        {
            double r = angle * Math.PI / 180, dx = Math.Cos(r) * rect.Width / 2, dy = Math.Sin(r) * rect.Height / 2;
            float cx = rect.X + rect.Width / 2, cy = rect.Y + rect.Height / 2;
            StartPoint = new PointF(cx - (float)dx, cy - (float)dy);
            EndPoint = new PointF(cx + (float)dx, cy + (float)dy);
            StartColor = startColor;
            EndColor = endColor;
        }
    }
}

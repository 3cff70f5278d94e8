using System;
using System.Drawing;
using System.Runtime.InteropServices;
using App;
using Apartments.Models;
using Controls;

namespace Canvas;

/// <summary>Drawing surface over a native bitmap context, tracking the logical clip and transform.</summary>
public sealed partial class Graphics2 : IDisposable
{
  internal readonly nint NativeHandle;

  // Non-null only when created from a bitmap.
  private readonly PixelBitmap? source;
  private readonly byte[]? pixels;
  private GCHandle pixelsHandle;
  private readonly bool ownsContext;

  // Number of graphics states pushed by Save that have not been popped yet.
  private int saveDepth;

  // Logical clip (device space) and transform state, reapplied whenever the clip changes.
  private RectangleF? clip;
  private float offsetX;
  private float offsetY;
  // Radians turned by Rotate since the last ResetTransform, applied after the translate and scale.
  private double rotation;
  private GraphicsState2 antialias;
  private PaintBase hinting;

  public GraphicsState2 Antialias
  {
    get => antialias;
    set
    {
      antialias = value;
      // Only modes B and C enable native antialiasing.
      CoreGraphicsInterop.CGContextSetShouldAntialias(NativeHandle, (byte)(value is GraphicsState2.B or GraphicsState2.C ? 1 : 0));
    }
  }

  public PaintBase Hinting
  {
    get => hinting;
    set
    {
      hinting = value;
      // Maps to Core Graphics interpolation quality: none for c, low for a and b, high otherwise.
      var quality = value == PaintBase.c ? 1 : value is PaintBase.a or PaintBase.b ? 2 : 3;
      CoreGraphicsInterop.CGContextSetInterpolationQuality(NativeHandle, quality);
    }
  }

  public float HorizontalDpi => 96f;

  public float VerticalDpi => 96f;

  /// <summary>
  /// Scale starts at 1, so ToDeviceRect is the identity until Scale is called.
  /// </summary>
  private float scaleX = 1f;
  private float scaleY = 1f;

  // Wraps an existing native context.
  internal Graphics2(nint handle)
  {
    NativeHandle = handle;
    // Base level for a wrapped context. Antialiasing starts off natively, while the tracked mode
    // keeps its default value.
    CoreGraphicsInterop.CGContextSaveGState(NativeHandle);
    CoreGraphicsInterop.CGContextSetShouldAntialias(NativeHandle, 0);
  }

  private Graphics2(PixelBitmap image)
  {
    source = image;
    // Four bytes per pixel, and the row stride passed below is A() * 4, so rows carry no padding.
    pixels = new byte[image.Width() * image.Height() * 4];
    Buffer.BlockCopy(image.Pixels, 0, pixels, 0, pixels.Length);

    // The bitmap holds straight alpha; the native context expects premultiplied alpha.
    // Convert in-place when not already premultiplied.
    if (!image.HasAlpha)
    {
      // Integer premultiply; the largest product, 255 * 255, fits in int. Alpha 128 turns a
      // channel of 200 into 100. Alpha 0 zeroes the colour channels. The guard ignores a trailing
      // partial pixel.
      for (var i = 0; i + 3 < pixels.Length; i += 4)
      {
        var alpha = pixels[i + 3];
        // Alpha 255 would leave every channel unchanged.
        if (alpha == 255) continue;
        pixels[i]     = (byte)(pixels[i]     * alpha / 255);
        pixels[i + 1] = (byte)(pixels[i + 1] * alpha / 255);
        pixels[i + 2] = (byte)(pixels[i + 2] * alpha / 255);
      }
    }

    // The buffer stays pinned for the life of the native context, because the context draws
    // straight into it. It is freed in Dispose.
    pixelsHandle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
    NativeHandle = CoreGraphicsInterop.CGBitmapContextCreate(
      pixelsHandle.AddrOfPinnedObject(),
      (nuint)image.Width(),
      (nuint)image.Height(),
      8,
      (nuint)(image.Width() * 4),
      CoreGraphicsInterop.DeviceRgbColorSpace,
      8194u
    );
    ownsContext = true;
    // Moves the origin and flips y so that logical y grows downward from the top edge, against the
    // Core Graphics bottom-left origin.
    CoreGraphicsInterop.CGContextTranslateCTM(NativeHandle, 0.0, image.Height());
    CoreGraphicsInterop.CGContextScaleCTM(NativeHandle, 1.0, -1.0);
    // Base level that ApplyState and Dispose restore to. It sits under every level that Save
    // pushes.
    CoreGraphicsInterop.CGContextSaveGState(NativeHandle);
    CoreGraphicsInterop.CGContextSetShouldAntialias(NativeHandle, 0);
  }

  /// <summary>
  /// Goes through object so the cast is checked at runtime. A bitmap of another type throws
  /// InvalidCastException.
  /// </summary>
  public static Graphics2 FromImage(PixelBitmap image) => new(image);

  /// <summary>Release all native resources: pop outstanding state levels, flush pixel data back to the managed image.</summary>
  public void Dispose()
  {
    while (saveDepth-- > 0) CoreGraphicsInterop.CGContextRestoreGState(NativeHandle);
    // Pops the base level pushed by the constructor.
    CoreGraphicsInterop.CGContextRestoreGState(NativeHandle);

    // Only a canvas created from a bitmap owns its context and copies pixels back. A wrapped
    // handle is never released here.
    if (source is not null && pixels is not null)
    {
      // The context is released before the buffer is unpinned, so the native side never holds a
      // pointer to memory that can move.
      if (ownsContext) CoreGraphicsInterop.CGContextRelease(NativeHandle);
      if (pixelsHandle.IsAllocated) pixelsHandle.Free();

      // The native context uses premultiplied alpha; restore straight alpha in the managed buffer.
      if (!source.HasAlpha)
      {
        for (var i = 0; i + 3 < pixels.Length; i += 4)
        {
          var alpha = pixels[i + 3];
          // Alpha 0 is skipped to avoid dividing by zero, so those pixels keep zero colour. The
          // round trip truncates: 200 at alpha 128 becomes 100 and then 100 * 255 / 128 = 199.
          // Math.Min keeps channels that exceed alpha within a byte.
          if (alpha == 0 || alpha == 255) continue;
          pixels[i]     = (byte)Math.Min(255, pixels[i]     * 255 / alpha);
          pixels[i + 1] = (byte)Math.Min(255, pixels[i + 1] * 255 / alpha);
          pixels[i + 2] = (byte)Math.Min(255, pixels[i + 2] * 255 / alpha);
        }
      }

      // Pixels are copied back only after alpha is restored, so the managed image never sees
      // premultiplied values.
      Buffer.BlockCopy(pixels, 0, source.Pixels, 0, pixels.Length);
      source.ReleaseNative();
    }
  }

  /// <summary>Push a new graphics state level and capture the logical clip and transform for <see cref="Restore" />.</summary>
  public GraphicsState Save()
  {
    CoreGraphicsInterop.CGContextSaveGState(NativeHandle);
    saveDepth++;
    return new GraphicsState
    {
      ClipBounds = clip,
      Thickness = offsetX, DashPhase = offsetY,
      MiterLimit = scaleX, Flatness = scaleY,
      LineCap = saveDepth,   Transform = antialias,   Paint = hinting,
      Rotation = rotation,
    };
  }

  /// <summary>Restore the saved state, popping native levels back to the entry depth.</summary>
  public void Restore(GraphicsState state)
  {
    // Pops the level that the matching Save pushed and every level pushed after it, but never the
    // base level. For example, Save at depth 0 records 1, a nested Save records 2, and Restore
    // with the first state pops both, leaving depth 0. After a clip change, ApplyState has already
    // set the depth to 0 and this loop pops nothing, so the restored fields are always applied
    // again below to bring the native clip and transform back with them.
    while (saveDepth >= state.LineCap && saveDepth > 0) { CoreGraphicsInterop.CGContextRestoreGState(NativeHandle); saveDepth--; }
    clip = state.ClipBounds;      offsetX = state.Thickness; offsetY = state.DashPhase;
    scaleX = state.MiterLimit;    scaleY = state.Flatness;
    antialias = state.Transform;    hinting = state.Paint;
    rotation = state.Rotation;
    ApplyState();
  }

  /// <summary>Translate the current logical transform by (x y).</summary>
  public void Translate(float x, float y)
  {
    CoreGraphicsInterop.CGContextTranslateCTM(NativeHandle, x, y);
    // The offset is kept in device units, so the translation is multiplied by the current scale.
    // Scale 2 followed by Translate(10,5) adds (20,10).
    offsetX += x * scaleX;
    offsetY += y * scaleY;
  }

  /// <summary>Scale the current logical transform by (xScale yScale).</summary>
  public void Scale(float xScale, float yScale)
  {
    CoreGraphicsInterop.CGContextScaleCTM(NativeHandle, xScale, yScale);
    scaleX *= xScale;
    scaleY *= yScale;
  }

  /// <summary>Rotate the current transform by degrees.</summary>
  public void Rotate(float degrees)
  {
    var radians = degrees * Math.PI / 180.0;
    CoreGraphicsInterop.CGContextRotateCTM(NativeHandle, radians);
    rotation += radians;
  }

  /// <summary>Undo the tracked rotation, translation and scale. Skips the native reset if any scale factor is zero.</summary>
  public void ResetTransform()
  {
    // A zero factor would make 1/scale infinite, so the native reset is skipped. The tracked
    // fields below are still reset.
    if (scaleX != 0f && scaleY != 0f)
    {
      // The inverse must run in this order: undo the scale first, then the device-space
      // translation. With scale 2 and offset (20,10), scaling by 0.5 gives offset + p, and
      // translating by (-20,-10) then gives p. A rotation, applied last, is undone first.
      CoreGraphicsInterop.CGContextRotateCTM(NativeHandle, -rotation);
      CoreGraphicsInterop.CGContextScaleCTM(NativeHandle, 1.0 / scaleX, 1.0 / scaleY);
      CoreGraphicsInterop.CGContextTranslateCTM(NativeHandle, -offsetX, -offsetY);
    }
    offsetX = offsetY = 0f;
    scaleX = scaleY = 1f;
    rotation = 0;
  }

  /// <summary>Reapply the logical antialias, hinting, clip and transform state to a fresh native state level.</summary>
  private void ApplyState()
  {
    var useAntialias  = antialias is GraphicsState2.B or GraphicsState2.C;
    var savedHinting  = hinting;

    // Popping every Save level and then the base level is the only way to widen a native clip,
    // because a clip can only shrink within a graphics state. Afterwards a new base level is
    // pushed, so one level always remains under the Save levels.
    while (saveDepth > 0) { CoreGraphicsInterop.CGContextRestoreGState(NativeHandle); saveDepth--; }
    CoreGraphicsInterop.CGContextRestoreGState(NativeHandle);
    CoreGraphicsInterop.CGContextSaveGState(NativeHandle);
    CoreGraphicsInterop.CGContextSetShouldAntialias(NativeHandle, (byte)(useAntialias ? 1 : 0));
    // The default mode is not pushed to the context again.
    if (savedHinting != default) Hinting = savedHinting;

    // The clip is stored in device space, so it is applied before the translate and scale below
    // and is unaffected by them.
    if (clip is { } clipRect)
      CoreGraphicsInterop.CGContextClipToRect(NativeHandle, new RectD(clipRect.X, clipRect.Y, clipRect.Width, clipRect.Height));

    // Translate before scale, so a logical point p maps to offset + scale * p, the same model that
    // ToDeviceRect and ClipBounds use.
    CoreGraphicsInterop.CGContextTranslateCTM(NativeHandle, offsetX, offsetY);
    CoreGraphicsInterop.CGContextScaleCTM(NativeHandle, scaleX, scaleY);
    CoreGraphicsInterop.CGContextRotateCTM(NativeHandle, rotation);
  }

  /// <summary>
  /// Maps a logical rect into the tracked device space. With scale 2 and offset (10,0), (5,5,20,10)
  /// becomes (20,10,40,20). Rotation is not included.
  /// </summary>
  private RectangleF ToDeviceRect(RectangleF rect) => new(
    x: rect.X * scaleX + offsetX,
    y: rect.Y * scaleY + offsetY,
    width: rect.Width  * scaleX,
    height: rect.Height * scaleY
  );

  /// <summary>Set the clip rect to <paramref name="rect" />, replacing any previous clip in logical coordinates.</summary>
  public void SetClip(Rectangle rect) => SetClip((RectangleF)rect);

  /// <summary>Set the clip rect in logical coordinates.</summary>
  public void SetClip(RectangleF rect)
  {
    // Stored in device space so the clip keeps its place when the transform changes later.
    clip = ToDeviceRect(rect);
    ApplyState();
  }

  /// <summary>Combine the clip rect with <paramref name="rect" /> in logical coordinates.</summary>
  public void ClipTo(Rectangle rect, DrawingMode combineMode) => ClipTo((RectangleF)rect, combineMode);

  /// <summary>Combine the clip rect with <paramref name="rect" /> in logical coordinates.</summary>
  public void ClipTo(RectangleF rect, DrawingMode combineMode)
  {
    var target = ToDeviceRect(rect);
    // Only DrawingMode.a intersects with the current clip. Every other mode, or having no
    // current clip, replaces it. Disjoint rects intersect to an empty rect, which clips out all
    // drawing.
    clip = combineMode == DrawingMode.a && clip is { } currentClip
      ? RectangleF.Intersect(currentClip, target)
      : target;
    ApplyState();
  }

  /// <summary>Clips to the bounds of <paramref name="path" />.</summary>
  public void ClipToPath(PathContext path) => SetClip(path.GetBounds());

  /// <summary>Remove the clip rect.</summary>
  public void ResetClip()
  {
    clip = null;
    ApplyState();
  }

  /// <summary>The current clip rect, used to save and restore clip state.</summary>
  public ClipBounds ClipState
  {
    get => new ClipBounds { bounds = clip };
    set
    {
      // ClipBounds holds a device-space rect and is applied without conversion.
      clip = value.bounds;
      ApplyState();
    }
  }

  /// <summary>Current logical clip rect. Returns an effectively infinite rect (logical space) when no clip is active, indicating no restriction.</summary>
  public RectangleF ClipBounds
  {
    get
    {
      // Sentinel for no clip: a square of side 2^23 centred on the origin. Both values are exact
      // in float.
      if (clip is not { } current)
        return new RectangleF(-4_194_304f, -4_194_304f, 8_388_608f, 8_388_608f);
      // Inverse of ToDeviceRect. A zero scale factor gives infinite or NaN bounds.
      return new RectangleF(
        x: (current.X - offsetX) / scaleX,
        y: (current.Y - offsetY) / scaleY,
        width: current.Width  / scaleX,
        height: current.Height / scaleY
      );
    }
  }

  /// <summary>Returns the current clip rect in logical coordinates. Same as <see cref="ClipBounds" />.</summary>
  public RectangleF ClipRect => ClipBounds;

  // ── Draw modes ────────────────────────────────────────────────────────

  private void SetFillColor(Color color)
    => CoreGraphicsInterop.CGContextSetRGBFillColor(NativeHandle, color.R / 255.0, color.G / 255.0, color.B / 255.0, color.A / 255.0);

  private void ApplyPen(App.Pen pen)
  {
    var color = pen.PenColor();
    CoreGraphicsInterop.CGContextSetRGBStrokeColor(NativeHandle, color.R / 255.0, color.G / 255.0, color.B / 255.0, color.A / 255.0);
    // Stroke width is never below 1.
    CoreGraphicsInterop.CGContextSetLineWidth(NativeHandle, Math.Max(1f, pen.PenWidth()));
    // Round caps are used if either cap style is B.
    CoreGraphicsInterop.CGContextSetLineCap(NativeHandle, pen.StartCap() == StartCapStyle.Round || pen.EndCap() == CapStyle.Round ? 1 : 0);
    CoreGraphicsInterop.CGContextSetLineJoin(NativeHandle, pen.LineJoin() == LineJoinStyle.Round ? 1 : 0);
    // Dash patterns scale with the raw pen width. Width 2 gives [6,2] for DashStyle.a and [2,2]
    // for DashStyle.B.
    if (pen.DashPattern() is { Length: > 0 } dash)
      CoreGraphicsInterop.CGContextSetLineDash(NativeHandle, 0, Array.ConvertAll(dash, d => (double)(d * pen.PenWidth())), (nuint)dash.Length);
    else
      CoreGraphicsInterop.CGContextSetLineDash(NativeHandle, 0, null, 0);
  }

  // Odd stroke widths are shifted by half a pixel so that the stroke lands on whole pixels
  // rather than straddling two with half-opacity.
  private static double GetPenOffset(App.Pen pen)
  {
    // Math.Round rounds to even: width 1 gives an offset of 0.5, 2 gives 0, 2.6 rounds to 3 and
    // gives 0.5, and 2.5 rounds to 2 and gives 0.
    var roundedWidth = (int)Math.Round((double)Math.Max(1f, pen.PenWidth()));
    return (roundedWidth & 1) == 1 ? 0.5 : 0.0;
  }

  /// <summary>Clear the whole render surface to <paramref name="color" />.</summary>
  public void Clear(Color color)
  {
    // Covers 100,000 units each way in current user space, so a transformed surface is still
    // cleared.
    var noClip = new RectD(-100_000, -100_000, 200_000, 200_000);

    // A translucent colour is drawn over a cleared surface; an opaque one simply covers it.
    if (color.A < 255)
      CoreGraphicsInterop.CGContextClearRect(NativeHandle, noClip);
    // A fully transparent colour only clears.
    if (color.A > 0)
    {
      SetFillColor(color);
      CoreGraphicsInterop.CGContextFillRect(NativeHandle, noClip);
    }
  }

  // ── FillRectangle ─────────────────────────────────────────────────────

  /// <summary>Fill the interior of the rectangle with a solid colour or a gradient, depending on <paramref name="brush" />.</summary>
  public void FillRectangle(BrushBase brush, float x, float y, float width, float height)
  {
    // Empty or negative sizes draw nothing. A brush that is neither a gradient nor a ColorBrush
    // makes the cast below throw.
    if (width <= 0 || height <= 0) return;
    if (brush is GradientBrush gradient)
    {
      FillGradient(gradient, new RectangleF(x, y, width, height), IntPtr.Zero);
      return;
    }
    SetFillColor(((SolidBrush)(object)brush).Color());
    CoreGraphicsInterop.CGContextFillRect(NativeHandle, new RectD(x, y, width, height));
  }

  /// <summary>Fill a rectangle in logical coordinates.</summary>
  public void FillRectangle(BrushBase brush, int x, int y, int width, int height) => FillRectangle(brush, (float)x, y, width, height);

  /// <summary>Fill a rectangle in logical coordinates.</summary>
  public void FillRectangle(BrushBase brush, Rectangle rect) => FillRectangle(brush, (float)rect.X, rect.Y, rect.Width, rect.Height);

  /// <summary>Fill a rectangle in logical coordinates.</summary>
  public void FillRectangle(BrushBase brush, RectangleF rect) => FillRectangle(brush, rect.X, rect.Y, rect.Width, rect.Height);

  // ── DrawRectangle ─────────────────────────────────────────────────────

  /// <summary>Stroke the outline of the rectangle.</summary>
  public void DrawRectangle(App.Pen pen, float x, float y, float width, float height)
  {
    ApplyPen(pen);
    var offset = GetPenOffset(pen);
    CoreGraphicsInterop.CGContextStrokeRectWithWidth(NativeHandle, new RectD(x + offset, y + offset, width, height), Math.Max(1f, pen.PenWidth()));
  }

  /// <summary>Stroke the outline of the rectangle in logical coordinates.</summary>
  public void DrawRectangle(App.Pen pen, int x, int y, int width, int height) => DrawRectangle(pen, (float)x, y, width, height);

  /// <summary>Stroke the outline of the rectangle in logical coordinates.</summary>
  public void DrawRectangle(App.Pen pen, Rectangle rect) => DrawRectangle(pen, (float)rect.X, rect.Y, rect.Width, rect.Height);

  /// <summary>Stroke the outline of the rectangle in logical coordinates.</summary>
  public void DrawRectangle(App.Pen pen, RectangleF rect) => DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);

  // ── FillEllipse ───────────────────────────────────────────────────────

  /// <summary>Fill an ellipse bounded by the given rectangle with the colour of <paramref name="brush" />.</summary>
  public void FillEllipse(BrushBase brush, float x, float y, float width, float height)
  {
    // Brushes other than ColorBrush fill with gray here, in FillPolygon and in FillPath, without
    // throwing.
    var fillColor = brush is SolidBrush solidBrush ? solidBrush.Color() : Color.Gray;
    SetFillColor(fillColor);
    CoreGraphicsInterop.CGContextFillEllipseInRect(NativeHandle, new RectD(x, y, width, height));
  }

  /// <summary>Fill an ellipse in logical coordinates.</summary>
  public void FillEllipse(BrushBase brush, int x, int y, int width, int height) => FillEllipse(brush, (float)x, (float)y, width, height);

  /// <summary>Fill an ellipse in logical coordinates.</summary>
  public void FillEllipse(BrushBase brush, Rectangle rect) => FillEllipse(brush, (float)rect.X, (float)rect.Y, rect.Width, rect.Height);

  /// <summary>Fill an ellipse in logical coordinates.</summary>
  public void FillEllipse(BrushBase brush, RectangleF rect) => FillEllipse(brush, rect.X, rect.Y, rect.Width, rect.Height);

  // ── DrawEllipse ───────────────────────────────────────────────────────

  /// <summary>Stroke the outline of an ellipse bounded by <paramref name="x" /> <paramref name="y" /> <paramref name="width" /> <paramref name="height" />.</summary>
  public void DrawEllipse(App.Pen pen, float x, float y, float width, float height)
  {
    ApplyPen(pen);
    // A fixed half-pixel offset is used here, whatever the pen width.
    CoreGraphicsInterop.CGContextStrokeEllipseInRect(NativeHandle, new RectD(x + 0.5, y + 0.5, width, height));
  }

  /// <summary>Stroke the outline of an ellipse in logical coordinates.</summary>
  public void DrawEllipse(App.Pen pen, int x, int y, int width, int height) => DrawEllipse(pen, (float)x, y, width, height);

  /// <summary>Stroke the outline of an ellipse in logical coordinates.</summary>
  public void DrawEllipse(App.Pen pen, Rectangle rect) => DrawEllipse(pen, (float)rect.X, rect.Y, rect.Width, rect.Height);

  /// <summary>Stroke the outline of an ellipse in logical coordinates.</summary>
  public void DrawEllipse(App.Pen pen, RectangleF rect) => DrawEllipse(pen, rect.X, rect.Y, rect.Width, rect.Height);

  // ── DrawLine ──────────────────────────────────────────────────────────

  /// <summary>Draw a straight line from (x1 y1) to (x2 y2).</summary>
  public void DrawLine(App.Pen pen, float x1, float y1, float x2, float y2)
  {
    ApplyPen(pen);
    var offset = GetPenOffset(pen);
    CoreGraphicsInterop.CGContextBeginPath(NativeHandle);
    CoreGraphicsInterop.CGContextMoveToPoint(NativeHandle, x1 + offset, y1 + offset);
    CoreGraphicsInterop.CGContextAddLineToPoint(NativeHandle, x2 + offset, y2 + offset);
    CoreGraphicsInterop.CGContextStrokePath(NativeHandle);
  }

  /// <summary>Draw a straight line in logical coordinates.</summary>
  public void DrawLine(App.Pen pen, int x1, int y1, int x2, int y2) => DrawLine(pen, (float)x1, y1, x2, y2);

  /// <summary>Draw a straight line from <paramref name="start" /> to <paramref name="end" />.</summary>
  public void DrawLine(App.Pen pen, Point start, Point end) => DrawLine(pen, (float)start.X, start.Y, end.X, end.Y);

  /// <summary>Draw a straight line from <paramref name="start" /> to <paramref name="end" />.</summary>
  public void DrawLine(App.Pen pen, PointF start, PointF end) => DrawLine(pen, start.X, start.Y, end.X, end.Y);

  // ── DrawPolyline ──────────────────────────────────────────────────────

  /// <summary>Draw connected line segments through <paramref name="points" />. Needs at least two points.</summary>
  public void DrawPolyline(App.Pen pen, PointF[] points)
  {
    // Fewer than two points draw nothing.
    if (points.Length < 2) return;
    ApplyPen(pen);
    CoreGraphicsInterop.CGContextBeginPath(NativeHandle);
    CoreGraphicsInterop.CGContextMoveToPoint(NativeHandle, points[0].X, points[0].Y);
    for (var i = 1; i < points.Length; i++)
      CoreGraphicsInterop.CGContextAddLineToPoint(NativeHandle, points[i].X, points[i].Y);
    CoreGraphicsInterop.CGContextStrokePath(NativeHandle);
  }

  /// <summary>Draw connected line segments through <paramref name="points" />.</summary>
  public void DrawPolyline(App.Pen pen, Point[] points) => DrawPolyline(pen, Array.ConvertAll(points, point => (PointF)point));

  // ── FillPolygon ───────────────────────────────────────────────────────

  private void AddPolygonPath(PointF[] points)
  {
    CoreGraphicsInterop.CGContextBeginPath(NativeHandle);
    // Expects at least one point; callers check the count first.
    CoreGraphicsInterop.CGContextMoveToPoint(NativeHandle, points[0].X, points[0].Y);
    for (var i = 1; i < points.Length; i++)
      CoreGraphicsInterop.CGContextAddLineToPoint(NativeHandle, points[i].X, points[i].Y);
    CoreGraphicsInterop.CGContextClosePath(NativeHandle);
  }

  /// <summary>Fill the closed polygon through <paramref name="points" />. Needs at least three points.</summary>
  public void FillPolygon(BrushBase brush, PointF[] points)
  {
    // A fill needs at least three points. Fewer draw nothing.
    if (points.Length < 3) return;
    var fillColor = brush is SolidBrush solidBrush ? solidBrush.Color() : Color.Gray;
    SetFillColor(fillColor);
    AddPolygonPath(points);
    CoreGraphicsInterop.CGContextFillPath(NativeHandle);
  }

  /// <summary>Fill the closed polygon through <paramref name="points" />.</summary>
  public void FillPolygon(BrushBase brush, Point[] points) => FillPolygon(brush, Array.ConvertAll(points, point => (PointF)point));

  // ── DrawPolygon ───────────────────────────────────────────────────────

  /// <summary>Stroke the closed polygon through <paramref name="points" />. Needs at least two points.</summary>
  public void DrawPolygon(App.Pen pen, PointF[] points)
  {
    if (points.Length < 2) return;
    ApplyPen(pen);
    AddPolygonPath(points);
    CoreGraphicsInterop.CGContextStrokePath(NativeHandle);
  }

  /// <summary>Stroke the closed polygon through <paramref name="points" />.</summary>
  public void DrawPolygon(App.Pen pen, Point[] points) => DrawPolygon(pen, Array.ConvertAll(points, point => (PointF)point));

  // ── DrawArc ───────────────────────────────────────────────────────────

  /// <summary>Draw an arc segment (degrees) from <paramref name="startAngle" /> over <paramref name="sweepAngle" /> within an ellipse bounded by <paramref name="x" /> <paramref name="y" /> <paramref name="width" /> <paramref name="height" />.</summary>
  public void DrawTransformedPath(App.Pen pen, float x, float y, float width, float height, float startAngle, float sweepAngle)
  {
    using var path = new PathContext();
    path.AddArc(x, y, width, height, startAngle, sweepAngle);
    DrawPath(pen, path);
  }

  /// <summary>Draw an arc segment (degrees) in logical coordinates.</summary>
  public void DrawRoundedRectangle(App.Pen pen, Rectangle rect, float startAngle, float sweepAngle) => DrawTransformedPath(pen, (float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height, startAngle, sweepAngle);

  /// <summary>Draw an arc segment (degrees) in logical coordinates.</summary>
  public void DrawRoundedRectangle(App.Pen pen, RectangleF rect, float startAngle, float sweepAngle) => DrawTransformedPath(pen, rect.X, rect.Y, rect.Width, rect.Height, startAngle, sweepAngle);

  // ── FillPie ───────────────────────────────────────────────────────────

  /// <summary>Fill a pie/wedge (<paramref name="startAngle" /> over <paramref name="sweepAngle" /> degrees) within the ellipse bounded by <paramref name="x" /> <paramref name="y" /> <paramref name="width" /> <paramref name="height" />.</summary>
  public void FillTransformedPath(BrushBase brush, float x, float y, float width, float height, float startAngle, float sweepAngle)
  {
    using var path = new PathContext();
    // Passes the centre of the bounds twice before the arc is added.
    path.AddSegment(x + width / 2f, y + height / 2f,
      x + width  / 2f, y + height / 2f);
    path.AddArc(x, y, width, height, startAngle, sweepAngle);
    path.CloseFigure();
    FillPath(brush, path);
  }

  // ── FillPath ──────────────────────────────────────────────────────────

  /// <summary>Fill the interior of <paramref name="path" />. <paramref name="brush" /> selects the fill colour or gradient.</summary>
  public void FillPath(BrushBase brush, PathContext path)
  {
    if (brush is GradientBrush gradient)
    {
      // When a path is given, the gradient is clipped to the path itself, not to its bounds.
      FillGradient(gradient, path.GetBounds(), path.Handle);
      return;
    }
    var fillColor = brush is SolidBrush solidBrush ? solidBrush.Color() : Color.Gray;
    SetFillColor(fillColor);
    CoreGraphicsInterop.CGContextBeginPath(NativeHandle);
    CoreGraphicsInterop.CGContextAddPath(NativeHandle, path.Handle);
    CoreGraphicsInterop.CGContextFillPath(NativeHandle);
  }

  // ── DrawPath ──────────────────────────────────────────────────────────

  /// <summary>Stroke the outline of <paramref name="path" /> with <paramref name="pen" />.</summary>
  public void DrawPath(App.Pen pen, PathContext path)
  {
    ApplyPen(pen);
    CoreGraphicsInterop.CGContextBeginPath(NativeHandle);
    CoreGraphicsInterop.CGContextAddPath(NativeHandle, path.Handle);
    CoreGraphicsInterop.CGContextStrokePath(NativeHandle);
  }

  /// <summary>Fill the rect held by <paramref name="state" />. Does nothing when it holds no clip.</summary>
  public void FillClipRectangle(BrushBase brush, ClipBounds state)
  {
    if (state.bounds is { } rect)
      FillRectangle(brush, rect);
  }

  // ── Internal helpers ──────────────────────────────────────────────────

  private void FillGradient(GradientBrush gradient, RectangleF bounds, nint path)
  {
    // Save and restore keep the path or rect clip from outliving the gradient fill.
    CoreGraphicsInterop.CGContextSaveGState(NativeHandle);
    if (path != IntPtr.Zero)
    {
      CoreGraphicsInterop.CGContextBeginPath(NativeHandle);
      CoreGraphicsInterop.CGContextAddPath(NativeHandle, path);
      // CGContextClip consumes the current path, so it is added again just before clipping.
      CoreGraphicsInterop.CGContextClip(NativeHandle);
    }
    else
    {
      CoreGraphicsInterop.CGContextClipToRect(NativeHandle, new RectD(bounds.X, bounds.Y, bounds.Width, bounds.Height));
    }
    var startColor = gradient.StartColor;
    var endColor   = gradient.EndColor;
    // With null locations the two colour stops are spaced evenly at the ends of the axis.
    var gradientHandle = CoreGraphicsInterop.CGGradientCreateWithColorComponents(
      CoreGraphicsInterop.DeviceRgbColorSpace,
      [
        startColor.R / 255.0, startColor.G / 255.0, startColor.B / 255.0, startColor.A / 255.0,
        endColor.R / 255.0, endColor.G / 255.0, endColor.B / 255.0, endColor.A / 255.0,
      ],
      null,
      2);
    CoreGraphicsInterop.CGContextDrawLinearGradient(NativeHandle, gradientHandle,
      new PointD(gradient.StartPoint.X, gradient.StartPoint.Y),
      new PointD(gradient.EndPoint.X, gradient.EndPoint.Y),
      3u);
    // Released after drawing; the context does not need the gradient afterwards.
    CoreGraphicsInterop.CGGradientRelease(gradientHandle);
    CoreGraphicsInterop.CGContextRestoreGState(NativeHandle);
  }

  /// <summary>
  /// Zero-size draws and a zero image handle do nothing. Negative sizes still draw.
  /// </summary>
  private void DrawNativeImage(nint nativeImage, float x, float y, float width, float height, float opacity = 1f)
  {
    if (nativeImage == IntPtr.Zero || width == 0f || height == 0f) return;
    CoreGraphicsInterop.CGContextSaveGState(NativeHandle);
    // The surface is flipped, so the image is drawn from its bottom edge with y inverted again to
    // keep it upright.
    CoreGraphicsInterop.CGContextTranslateCTM(NativeHandle, x, y + height);
    CoreGraphicsInterop.CGContextScaleCTM(NativeHandle, 1.0, -1.0);
    // Alpha is set only for opacity below 1. Save and restore keep the alpha and flip from leaking
    // into later drawing.
    if (opacity < 1f)
      CoreGraphicsInterop.CGContextSetAlpha(NativeHandle, opacity);
    CoreGraphicsInterop.CGContextDrawImage(NativeHandle, new RectD(0, 0, width, height), nativeImage);
    CoreGraphicsInterop.CGContextRestoreGState(NativeHandle);
  }

  // ── DrawBitmap ────────────────────────────────────────────────────────

  /// <summary>Draw an image into the given rectangle in logical coordinates.</summary>
  public void DrawBitmap(FontSource image, float x, float y, float width, float height)
    => DrawNativeImage(image.NativeHandle(), x, y, width, height);

  /// <summary>Draw an image into the given rectangle in logical coordinates.</summary>
  public void DrawBitmap(FontSource image, int x, int y, int width, int height)
    => DrawNativeImage(image.NativeHandle(), x, y, width, height);

  /// <summary>Draw an image at its natural size at (<paramref name="x" /> <paramref name="y" />) in logical coordinates.</summary>
  public void DrawBitmap(FontSource image, float x, float y)
    => DrawNativeImage(image.NativeHandle(), x, y, image.Width(), image.Height());

  /// <summary>Draw an image at its natural size at (<paramref name="x" /> <paramref name="y" />) in logical coordinates.</summary>
  public void DrawBitmap(FontSource image, int x, int y)
    => DrawNativeImage(image.NativeHandle(), x, y, image.Width(), image.Height());

  /// <summary>Draw an image at <paramref name="loc" /> at its natural size in logical coordinates.</summary>
  public void DrawBitmap(FontSource image, Point loc)
    => DrawNativeImage(image.NativeHandle(), loc.X, loc.Y, image.Width(), image.Height());

  /// <summary>Draw an image at <paramref name="loc" /> at its natural size in logical coordinates.</summary>
  public void DrawBitmap(FontSource image, PointF loc)
    => DrawNativeImage(image.NativeHandle(), loc.X, loc.Y, image.Width(), image.Height());

  /// <summary>Draw an image into <paramref name="destRect" /> in logical coords.</summary>
  public void DrawBitmap(FontSource image, Rectangle destRect)
    => DrawNativeImage(image.NativeHandle(), destRect.X, destRect.Y, destRect.Width, destRect.Height);

  /// <summary>Draw an image into <paramref name="destRect" /> in logical coords.</summary>
  public void DrawBitmap(FontSource image, RectangleF destRect)
    => DrawNativeImage(image.NativeHandle(), destRect.X, destRect.Y, destRect.Width, destRect.Height);

  /// <summary>Draw an image at its natural size at (<paramref name="x" /> <paramref name="y" />).</summary>
  public void DrawBitmap2(FontSource image, int x, int y)
    => DrawBitmap(image, x, y);

  // ── DrawString ────────────────────────────────────────────────────────

  /// <summary>Draw text with its origin at (x y), aligned according to <paramref name="fmt" />.</summary>
  public void DrawString(string s, FontSpec font, BrushBase brush, float x, float y, object fmt = null)
  {
    if (string.IsNullOrEmpty(s)) return;

    // Non-solid brushes draw text in white.
    var textColor = brush is SolidBrush colorBrush ? colorBrush.Color() : Color.White;
    var measured  = TextLayout.MeasureString(s, font, 0f, false);

    // The layout rect is padded by 2 so the measured text is not clipped. A 40 by 12 measure gives
    // a 42 by 14 rect.
    TextLayout.DrawString(this, s, font, textColor,
      new RectangleF(x, y, measured.Width + 2f, measured.Height + 2f),
      0, 0, false, false);
  }

  /// <summary>Draw text with its origin at <paramref name="origin" />.</summary>
  public void DrawString(string s, FontSpec font, BrushBase brush, PointF origin, object fmt = null)
    => DrawString(s, font, brush, origin.X, origin.Y, fmt);

  /// <summary>Measure the bounding box of (unconstrained) rendered text.</summary>
  public SizeF MeasureText(string s, FontSpec font)
    => TextLayout.MeasureString(s ?? "", font, 0f, false);

  /// <summary>Measure the bounding box of rendered text, word-wrapped to <paramref name="maxWidth" /> logical pixels.</summary>
  public SizeF MeasureText(string s, FontSpec font, int maxWidth)
    => TextLayout.MeasureString(s ?? "", font, maxWidth, true);

}

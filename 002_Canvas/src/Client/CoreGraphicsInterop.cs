/*
 * Gives the rest of the program one set of CoreGraphics and CoreFoundation calls (bitmap contexts,
 * images, gradients, paths) whose targets are picked once, when the type initializes. On macOS
 * each public delegate field holds the matching P/Invoke declaration from MacImports; on other
 * systems it holds the same-named G member. Callers use the fields and the wrappers at the end,
 * never MacImports directly. Every native object travels as an nint handle, and a handle returned
 * by a Create call is paired with the matching Release call. The class also holds the bitmap-info
 * flag values and a cached device RGB color space.
 */
using System.Runtime.InteropServices;
using Apartments.Models;
using G = Apartments.Models.CoreGraphicsStandIn;

namespace Canvas;

/// <summary>macOS CoreGraphics (CGContext/CGImage/CGPath) interop.</summary>
internal static class CoreGraphicsInterop
{
    /// <summary>
    /// CGImageAlphaInfo value for 32-bit pixels whose colour channels are already multiplied by
    /// alpha, with alpha stored in the first position. Flags are combined with bitwise OR, e.g. 2 |
    /// 8192 = 8194.
    /// </summary>
    public const uint PremultipliedFirstAlphaFlag = 2u;
    /// <summary>
    /// Alpha comes first as well, but the colour channels are not premultiplied.
    /// </summary>
    public const uint FirstAlphaFlag = 4u;
    /// <summary>
    /// CGBitmapInfo byte-order value. Combined with a first-alpha flag, each pixel is read as a
    /// little-endian 32-bit word, so the bytes sit in memory as B, G, R, A.
    /// </summary>
    public const uint ByteOrder32LittleFlag = 8192u;

    /// <summary>
    /// Zero means the color space has not been created yet. Once set, the handle is kept for the
    /// rest of the process and nothing here releases it, so callers must not release it either.
    /// </summary>
    static nint _cachedColorSpace;

    /// <summary>
    /// Shared color space handle passed where the create calls below take a color space, such as
    /// CGBitmapContextCreate, CGImageCreate and CGGradientCreateWithColorComponents.
    /// </summary>
    public static nint DeviceRgbColorSpace
    {
        get
        {
            // The simple name resolves to the delegate field further down, not to MacImports, so
            // creation also follows the platform choice. The first read creates the space and
            // later reads return the same handle.
            if (_cachedColorSpace == nint.Zero)
                _cachedColorSpace = CGColorSpaceCreateDeviceRGB();
            return _cachedColorSpace;
        }
    }

    // the real imports (macOS); elsewhere each entry point below goes to the managed stand-in (stubs/AppKit)
    internal static class MacImports
    {
    // ===== Core Foundation =====

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    public static extern nint CFDataCreate(nint allocator, byte[] bytes, nint length);

    /// <summary>
    /// Wraps a CFData handle from CFDataCreate as a data provider that CGImageCreate can read
    /// pixels from. Call CGDataProviderRelease when the provider is no longer needed.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern nint CGDataProviderCreateWithCFData(nint data);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGDataProviderRelease(nint provider);

    // ===== Color Space =====

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern nint CGColorSpaceCreateDeviceRGB();

    // ===== CGImage =====

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern nint CGImageCreate(
        nuint width, nuint height, nuint bitsPerComponent, nuint bitsPerPixel,
        nuint bytesPerRow, nint colorSpace, uint bitmapInfo,
        nint provider, nint decode, byte shouldInterpolate, int intent);

    /// <summary>
    /// Balances a handle returned by CGImageCreate or CGImageCreateWithImageInRect.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGImageRelease(nint image);

    /// <summary>
    /// Returns a new image handle covering the given rectangle of the source image, in its pixel
    /// coordinates. That handle needs its own CGImageRelease, and a zero handle must not be drawn.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern nint CGImageCreateWithImageInRect(nint image, RectD rect);

    // ===== CGContext (bitmap) =====

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern nint CGBitmapContextCreate(
        nint data, nuint width, nuint height, nuint bitsPerComponent, nuint bytesPerRow,
        nint space, uint bitmapInfo);

    /// <summary>
    /// Balances CGBitmapContextCreate.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextRelease(nint ctx);

    /// <summary>
    /// Pushes the graphics state (CTM, clip, colours, line settings, alpha, antialias flag). Every
    /// push must be popped by CGContextRestoreGState on the same context.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextSaveGState(nint ctx);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextRestoreGState(nint ctx);

    /// <summary>
    /// These CTM calls change the coordinate system for all later drawing until the state is
    /// restored. Order matters: translating then scaling gives a different result than scaling then
    /// translating.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextTranslateCTM(nint ctx, double tx, double ty);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextScaleCTM(nint ctx, double sx, double sy);

    /// <summary>
    /// Angle is in radians.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextRotateCTM(nint ctx, double angle);

    /// <summary>
    /// Intersects the current clip with the rectangle, so the clip can only shrink. Restoring a
    /// saved state is the only way to widen it again.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextClipToRect(nint ctx, RectD rect);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextSetRGBFillColor(nint ctx, double r, double g, double b, double a);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextSetRGBStrokeColor(nint ctx, double r, double g, double b, double a);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextFillRect(nint ctx, RectD rect);

    /// <summary>
    /// In a bitmap context this sets the covered pixels to fully transparent instead of painting a
    /// colour.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextClearRect(nint ctx, RectD rect);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextStrokeRectWithWidth(nint ctx, RectD rect, double width);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextSetLineWidth(nint ctx, double width);

    /// <summary>
    /// Cap values are 0 butt, 1 round, 2 square. The join values in the next call are 0 miter, 1
    /// round, 2 bevel.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextSetLineCap(nint ctx, int cap);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextSetLineJoin(nint ctx, int join);

    /// <summary>
    /// The array is marshalled as a pointer to its first element, so count must not exceed
    /// lengths.Length. A count of 0 turns dashing off.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextSetLineDash(nint ctx, double phase, double[] lengths, nuint count);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextFillEllipseInRect(nint ctx, RectD rect);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextStrokeEllipseInRect(nint ctx, RectD rect);

    /// <summary>
    /// Discards any path already built on the context before new points are added.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextBeginPath(nint ctx);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextMoveToPoint(nint ctx, double x, double y);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextAddLineToPoint(nint ctx, double x, double y);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextClosePath(nint ctx);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextAddPath(nint ctx, nint path);

    /// <summary>
    /// Filling, stroking or clipping uses up the context's current path. To fill and then stroke
    /// the same shape, add the path again in between.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextFillPath(nint ctx);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextStrokePath(nint ctx);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextClip(nint ctx);

    /// <summary>
    /// Scales the whole image to fill the rectangle.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextDrawImage(nint ctx, RectD rect, nint image);

    /// <summary>
    /// Zero turns antialiasing off and any other value turns it on. Like the interpolation quality
    /// and alpha below, the setting is part of the saved graphics state.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextSetShouldAntialias(nint ctx, byte s);

    /// <summary>
    /// Interpolation quality values are 0 default, 1 none, 2 low, 3 high, 4 medium.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextSetInterpolationQuality(nint ctx, int q);

    /// <summary>
    /// Alpha from 0 to 1, multiplied into everything drawn afterwards.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextSetAlpha(nint ctx, double alpha);

    // ===== Gradient =====

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern nint CGGradientCreateWithColorComponents(
        nint space, double[] components, double[] locations, nuint count);

    /// <summary>
    /// Balances CGGradientCreateWithColorComponents.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGGradientRelease(nint gradient);

    /// <summary>
    /// Option bit 1 extends the first colour before the start point and bit 2 extends the last
    /// colour past the end point. 0 paints only between the two points.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    public static extern void CGContextDrawLinearGradient(
        nint ctx, nint gradient, PointD start, PointD end, uint options);

    // ===== CGPath =====

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGPathCreateMutable")]
    public static extern nint CreateMutable();

    /// <summary>
    /// The CGPath imports have short C# names, and EntryPoint names the CoreGraphics symbol that is
    /// actually bound, so renaming these methods does not change the symbol looked up.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGPathRelease")]
    public static extern void Release(nint path);

    /// <summary>
    /// A zero xform passes a null transform pointer, so the coordinates are used as given. The same
    /// holds for the other path calls that take an nint xform.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGPathMoveToPoint")]
    public static extern void MoveToPoint(nint path, nint xform, double x, double y);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGPathAddLineToPoint")]
    public static extern void AddLineToPoint(nint path, nint xform, double x, double y);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGPathAddCurveToPoint")]
    public static extern void AddCurveToPoint(nint path, nint xform, double x1, double y1, double x2, double y2, double x3, double y3);

    /// <summary>
    /// Unlike the other path calls, the transform goes by reference, so a real AffineTransform
    /// (identity for none) must be supplied, and its layout must match CGAffineTransform. Angles
    /// are in radians, and a nonzero cw means clockwise.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGPathAddArc")]
    public static extern void AddArc(nint path, ref AffineTransform xform, double x, double y, double r, double a1, double a2, byte cw);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGPathCloseSubpath")]
    public static extern void CloseSubpath(nint path);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGPathAddRect")]
    public static extern void AddRect(nint path, nint xform, RectD rect);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGPathAddEllipseInRect")]
    public static extern void AddEllipseInRect(nint path, nint xform, RectD rect);

    /// <summary>
    /// Returns the rectangle by value, so RectD must match CGRect's layout, as it must for every
    /// call here that takes a RectD.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGPathGetBoundingBox")]
    public static extern RectD GetBoundingBox(nint path);

    /// <summary>
    /// A nonzero result means the path has no elements.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGPathIsEmpty")]
    public static extern byte IsEmpty(nint path);

    /// <summary>
    /// A nonzero eof tests with the even-odd rule and zero with the nonzero winding rule. A nonzero
    /// result means the point is inside.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGPathContainsPoint")]
    public static extern byte ContainsPoint(nint path, nint xform, PointD point, byte eof);
    }
    /// <summary>
    /// Static field initializers run in textual order, so this must stay above the delegate fields.
    /// Moved below them, they would read the default false and bind every call to G, even on macOS.
    /// </summary>
    static readonly bool Mac = OperatingSystem.IsMacOS();
    /// <summary>
    /// Only the chosen branch of each conditional is evaluated, so on other systems no delegate to
    /// a MacImports method is created. Both method groups must convert to the field's delegate
    /// type, so the two signatures have to stay identical. The length argument is the number of
    /// bytes taken from the array.
    /// </summary>
    public static readonly Func<nint, byte[], nint, nint> CFDataCreate = Mac ? MacImports.CFDataCreate : G.CFDataCreate;
    public static readonly Func<nint, nint> CGDataProviderCreateWithCFData = Mac ? MacImports.CGDataProviderCreateWithCFData : G.CGDataProviderCreateWithCFData;
    public static readonly Action<nint> CGDataProviderRelease = Mac ? MacImports.CGDataProviderRelease : G.CGDataProviderRelease;
    public static readonly Func<nint> CGColorSpaceCreateDeviceRGB = Mac ? MacImports.CGColorSpaceCreateDeviceRGB : G.CGColorSpaceCreateDeviceRGB;
    /// <summary>
    /// For 32-bit pixels pass 8 bits per component, 32 bits per pixel and at least width × 4 bytes
    /// per row, e.g. 640 px wide gives 2560. A zero decode means no decode array.
    /// </summary>
    public static readonly Func<nuint, nuint, nuint, nuint, nuint, nint, uint, nint, nint, byte, int, nint> CGImageCreate = Mac ? MacImports.CGImageCreate : G.CGImageCreate;
    public static readonly Action<nint> CGImageRelease = Mac ? MacImports.CGImageRelease : G.CGImageRelease;
    public static readonly Func<nint, RectD, nint> CGImageCreateWithImageInRect = Mac ? MacImports.CGImageCreateWithImageInRect : G.CGImageCreateWithImageInRect;
    /// <summary>
    /// A zero data pointer lets CoreGraphics allocate and own the pixel buffer. bytesPerRow follows
    /// the same width × 4 rule for 32-bit formats, and bitmapInfo takes the OR of the flags above.
    /// </summary>
    public static readonly Func<nint, nuint, nuint, nuint, nuint, nint, uint, nint> CGBitmapContextCreate = Mac ? MacImports.CGBitmapContextCreate : G.CGBitmapContextCreate;
    public static readonly Action<nint> CGContextRelease = Mac ? MacImports.CGContextRelease : G.CGContextRelease;
    public static readonly Action<nint> CGContextSaveGState = Mac ? MacImports.CGContextSaveGState : G.CGContextSaveGState;
    public static readonly Action<nint> CGContextRestoreGState = Mac ? MacImports.CGContextRestoreGState : G.CGContextRestoreGState;
    public static readonly Action<nint, double, double> CGContextTranslateCTM = Mac ? MacImports.CGContextTranslateCTM : G.CGContextTranslateCTM;
    public static readonly Action<nint, double, double> CGContextScaleCTM = Mac ? MacImports.CGContextScaleCTM : G.CGContextScaleCTM;
    public static readonly Action<nint, double> CGContextRotateCTM = Mac ? MacImports.CGContextRotateCTM : G.CGContextRotateCTM;
    public static readonly Action<nint, RectD> CGContextClipToRect = Mac ? MacImports.CGContextClipToRect : G.CGContextClipToRect;
    public static readonly Action<nint, double, double, double, double> CGContextSetRGBFillColor = Mac ? MacImports.CGContextSetRGBFillColor : G.CGContextSetRGBFillColor;
    public static readonly Action<nint, double, double, double, double> CGContextSetRGBStrokeColor = Mac ? MacImports.CGContextSetRGBStrokeColor : G.CGContextSetRGBStrokeColor;
    public static readonly Action<nint, RectD> CGContextFillRect = Mac ? MacImports.CGContextFillRect : G.CGContextFillRect;
    public static readonly Action<nint, RectD> CGContextClearRect = Mac ? MacImports.CGContextClearRect : G.CGContextClearRect;
    public static readonly Action<nint, RectD, double> CGContextStrokeRectWithWidth = Mac ? MacImports.CGContextStrokeRectWithWidth : G.CGContextStrokeRectWithWidth;
    public static readonly Action<nint, double> CGContextSetLineWidth = Mac ? MacImports.CGContextSetLineWidth : G.CGContextSetLineWidth;
    public static readonly Action<nint, int> CGContextSetLineCap = Mac ? MacImports.CGContextSetLineCap : G.CGContextSetLineCap;
    public static readonly Action<nint, int> CGContextSetLineJoin = Mac ? MacImports.CGContextSetLineJoin : G.CGContextSetLineJoin;
    public static readonly Action<nint, double, double[], nuint> CGContextSetLineDash = Mac ? MacImports.CGContextSetLineDash : G.CGContextSetLineDash;
    public static readonly Action<nint, RectD> CGContextFillEllipseInRect = Mac ? MacImports.CGContextFillEllipseInRect : G.CGContextFillEllipseInRect;
    public static readonly Action<nint, RectD> CGContextStrokeEllipseInRect = Mac ? MacImports.CGContextStrokeEllipseInRect : G.CGContextStrokeEllipseInRect;
    public static readonly Action<nint> CGContextBeginPath = Mac ? MacImports.CGContextBeginPath : G.CGContextBeginPath;
    public static readonly Action<nint, double, double> CGContextMoveToPoint = Mac ? MacImports.CGContextMoveToPoint : G.CGContextMoveToPoint;
    public static readonly Action<nint, double, double> CGContextAddLineToPoint = Mac ? MacImports.CGContextAddLineToPoint : G.CGContextAddLineToPoint;
    public static readonly Action<nint> CGContextClosePath = Mac ? MacImports.CGContextClosePath : G.CGContextClosePath;
    public static readonly Action<nint, nint> CGContextAddPath = Mac ? MacImports.CGContextAddPath : G.CGContextAddPath;
    public static readonly Action<nint> CGContextFillPath = Mac ? MacImports.CGContextFillPath : G.CGContextFillPath;
    public static readonly Action<nint> CGContextStrokePath = Mac ? MacImports.CGContextStrokePath : G.CGContextStrokePath;
    public static readonly Action<nint> CGContextClip = Mac ? MacImports.CGContextClip : G.CGContextClip;
    public static readonly Action<nint, RectD, nint> CGContextDrawImage = Mac ? MacImports.CGContextDrawImage : G.CGContextDrawImage;
    public static readonly Action<nint, byte> CGContextSetShouldAntialias = Mac ? MacImports.CGContextSetShouldAntialias : G.CGContextSetShouldAntialias;
    public static readonly Action<nint, int> CGContextSetInterpolationQuality = Mac ? MacImports.CGContextSetInterpolationQuality : G.CGContextSetInterpolationQuality;
    public static readonly Action<nint, double> CGContextSetAlpha = Mac ? MacImports.CGContextSetAlpha : G.CGContextSetAlpha;
    /// <summary>
    /// Each stop needs four RGBA components and one location from 0 to 1, so two stops take 8
    /// components, 2 locations and count 2.
    /// </summary>
    public static readonly Func<nint, double[], double[], nuint, nint> CGGradientCreateWithColorComponents = Mac ? MacImports.CGGradientCreateWithColorComponents : G.CGGradientCreateWithColorComponents;
    public static readonly Action<nint> CGGradientRelease = Mac ? MacImports.CGGradientRelease : G.CGGradientRelease;
    public static readonly Action<nint, nint, PointD, PointD, uint> CGContextDrawLinearGradient = Mac ? MacImports.CGContextDrawLinearGradient : G.CGContextDrawLinearGradient;
    /// <summary>
    /// The path fields keep the short import names, while the G members carry the full CG names.
    /// </summary>
    public static readonly Func<nint> CreateMutable = Mac ? MacImports.CreateMutable : G.CGPathCreateMutable;
    public static readonly Action<nint> Release = Mac ? MacImports.Release : G.CGPathRelease;
    public static readonly Action<nint, nint, double, double> MoveToPoint = Mac ? MacImports.MoveToPoint : G.CGPathMoveToPoint;
    public static readonly Action<nint, nint, double, double> AddLineToPoint = Mac ? MacImports.AddLineToPoint : G.CGPathAddLineToPoint;
    public static readonly Action<nint, nint, double, double, double, double, double, double> AddCurveToPoint = Mac ? MacImports.AddCurveToPoint : G.CGPathAddCurveToPoint;
    /// <summary>
    /// Action and Func cannot have ref parameters, so this delegate type exists to carry the ref
    /// transform of AddArc.
    /// </summary>
    public delegate void ArcFn(nint path, ref AffineTransform xform, double x, double y, double r, double a1, double a2, byte cw);
    public static readonly ArcFn AddArc = Mac ? MacImports.AddArc : G.CGPathAddArc;
    public static readonly Action<nint> CloseSubpath = Mac ? MacImports.CloseSubpath : G.CGPathCloseSubpath;
    public static readonly Action<nint, nint, RectD> AddRect = Mac ? MacImports.AddRect : G.CGPathAddRect;
    public static readonly Action<nint, nint, RectD> AddEllipseInRect = Mac ? MacImports.AddEllipseInRect : G.CGPathAddEllipseInRect;
    public static readonly Func<nint, RectD> GetBoundingBox = Mac ? MacImports.GetBoundingBox : G.CGPathGetBoundingBox;
    public static readonly Func<nint, byte> IsEmpty = Mac ? MacImports.IsEmpty : G.CGPathIsEmpty;
    public static readonly Func<nint, nint, PointD, byte, byte> ContainsPoint = Mac ? MacImports.ContainsPoint : G.CGPathContainsPoint;
    /// <summary>
    /// These wrappers read the delegate field on every call, so they follow whichever target was
    /// chosen at type initialization.
    /// </summary>
    public static void SaveGState(nint ctx) => CGContextSaveGState(ctx);
    public static void RestoreGState(nint ctx) => CGContextRestoreGState(ctx);
    public static void SetShouldAntialias(nint ctx, byte s) => CGContextSetShouldAntialias(ctx, s);
    /// <summary>
    /// Same intersect-only behaviour as CGContextClipToRect: wrap it in SaveGState/RestoreGState to
    /// get the earlier clip back.
    /// </summary>
    public static void ClipToRect(nint ctx, RectD rect) => CGContextClipToRect(ctx, rect);
}

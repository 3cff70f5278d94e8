// Stands in for macOS CoreGraphics and CoreFoundation (the calls of Canvas.CoreGraphicsInterop), off macOS. Bitmap
// contexts draw into their own memory (32-bit BGRA, premultiplied, first row on top) without
// antialiasing: fills and strokes are polygons (curves, arcs and ellipses flattened), the clip is a
// rectangle, images are sampled nearest. Text never comes here (AppKitStandIn draws it as blocks).
using System.Runtime.InteropServices;

namespace Apartments.Models;

internal static unsafe class CoreGraphicsStandIn
{
	sealed class Sub : List<PointD> { public bool Closed; }
	sealed class State
	{
		public double A = 1, B, C, D = 1, X, Y, Alpha = 1, Width = 1;
		public RectD Clip;
		public double[] Fill = [0, 0, 0, 1], Stroke = [0, 0, 0, 1];
		public State Copy() => (State)MemberwiseClone();
	}
	sealed class Ctx { public byte* P; public int W, H, Stride; public byte[] Own; public State S = new(); public readonly Stack<State> Saved = new(); public readonly List<Sub> Path = new(); }
	sealed class Img { public byte[] Px; public int W, H, Stride; public uint Info; }
	sealed class Gradient { public double[] C, L; }

	static readonly Dictionary<nint, object> objs = new();
	static nint next = 0x40000000;
	static nint Add(object o) { objs[next += 16] = o; return next; }
	static T Of<T>(nint h) where T : class => objs.GetValueOrDefault(h) as T;
	static void Drop(nint h) => objs.Remove(h);

	// ---- memory, images, colour space ----
	public static nint CFDataCreate(nint allocator, byte[] bytes, nint length) => Add(bytes[..(int)length]);
	public static nint CGDataProviderCreateWithCFData(nint data) => Add(objs[data]);
	public static void CGDataProviderRelease(nint provider) => Drop(provider);
	public static nint CGColorSpaceCreateDeviceRGB() => Add("DeviceRGB");
	/// <summary>
	/// Only four-byte pixels with 8-bit channels are read. Bit depth, colour space, decode array
	/// and intent are ignored, and only the alpha bits of bitmapInfo are kept, where CoreGraphics
	/// honours all of them.
	/// </summary>
	public static nint CGImageCreate(nuint width, nuint height, nuint bitsPerComponent, nuint bitsPerPixel, nuint bytesPerRow, nint colorSpace, uint bitmapInfo, nint provider, nint decode, byte shouldInterpolate, int intent)
		=> Add(new Img { Px = (byte[])objs[provider], W = (int)width, H = (int)height, Stride = (int)bytesPerRow, Info = bitmapInfo & 0x1F });
	public static void CGImageRelease(nint image) => Drop(image);
	public static nint CGImageCreateWithImageInRect(nint image, RectD rect)
	{
		var i = Of<Img>(image);
		int x = (int)rect.X, y = (int)rect.Y, w = Math.Min((int)rect.Width, i.W - x), h = Math.Min((int)rect.Height, i.H - y);
		if (x < 0 || y < 0 || w <= 0 || h <= 0) return 0;
		var px = new byte[w * h * 4];
		for (int r = 0; r < h; r++) Array.Copy(i.Px, (y + r) * i.Stride + x * 4, px, r * w * 4, w * 4);
		return Add(new Img { Px = px, W = w, H = h, Stride = w * 4, Info = i.Info });
	}

	// ---- contexts ----
	public static nint CGBitmapContextCreate(nint data, nuint width, nuint height, nuint bitsPerComponent, nuint bytesPerRow, nint space, uint bitmapInfo)
		=> Add(new Ctx { P = (byte*)data, W = (int)width, H = (int)height, Stride = (int)bytesPerRow, S = { Clip = new RectD(0, 0, (int)width, (int)height) } });
	/// <summary>A context over a managed surface (a window's content), for AppKitStandIn.</summary>
	internal static nint CreateSurface(int w, int h)
	{
		var own = GC.AllocateArray<byte>(Math.Max(1, w * h * 4), pinned: true);
		nint c = CGBitmapContextCreate(Marshal.UnsafeAddrOfPinnedArrayElement(own, 0), (nuint)w, (nuint)h, 8, (nuint)(w * 4), 0, 8194);
		Of<Ctx>(c).Own = own;
		return c;
	}
	internal static (int, int) Size(nint ctx) => Of<Ctx>(ctx) is { } c ? (c.W, c.H) : (0, 0);
	/// <summary>Straight ARGB at (x, y), y counted from the top row.</summary>
	internal static uint Pixel(nint ctx, int x, int y)
	{
		var c = Of<Ctx>(ctx);
		byte* p = c.P + y * c.Stride + x * 4;
		uint a = p[3];
		return a == 0 ? 0 : a << 24 | (uint)Math.Min(255, p[2] * 255 / a) << 16 | (uint)Math.Min(255, p[1] * 255 / a) << 8 | (uint)Math.Min(255, p[0] * 255 / a);
	}
	public static void CGContextRelease(nint ctx) => Drop(ctx);
	public static void CGContextSaveGState(nint ctx) { var c = Of<Ctx>(ctx); c.Saved.Push(c.S.Copy()); }
	public static void CGContextRestoreGState(nint ctx) { var c = Of<Ctx>(ctx); if (c.Saved.Count > 0) c.S = c.Saved.Pop(); }
	public static void CGContextTranslateCTM(nint ctx, double tx, double ty) { var s = Of<Ctx>(ctx).S; (s.X, s.Y) = (s.A * tx + s.C * ty + s.X, s.B * tx + s.D * ty + s.Y); }
	public static void CGContextScaleCTM(nint ctx, double sx, double sy) { var s = Of<Ctx>(ctx).S; s.A *= sx; s.B *= sx; s.C *= sy; s.D *= sy; }
	public static void CGContextRotateCTM(nint ctx, double angle)
	{
		var s = Of<Ctx>(ctx).S;
		double cos = Math.Cos(angle), sin = Math.Sin(angle);
		(s.A, s.B, s.C, s.D) = (s.A * cos + s.C * sin, s.B * cos + s.D * sin, s.C * cos - s.A * sin, s.D * cos - s.B * sin);
	}
	/// <summary>
	/// Under a rotated transform the clip becomes the device-space bounding box of the rectangle's
	/// corners, where CoreGraphics clips to the rotated rectangle itself.
	/// </summary>
	public static void CGContextClipToRect(nint ctx, RectD rect) { var c = Of<Ctx>(ctx); c.S.Clip = Intersect(c.S.Clip, Bounds([Corners(c.S, rect)])); }
	public static void CGContextSetRGBFillColor(nint ctx, double r, double g, double b, double a) => Of<Ctx>(ctx).S.Fill = [r, g, b, a];
	public static void CGContextSetRGBStrokeColor(nint ctx, double r, double g, double b, double a) => Of<Ctx>(ctx).S.Stroke = [r, g, b, a];
	public static void CGContextFillRect(nint ctx, RectD rect) { var c = Of<Ctx>(ctx); Fill(c, [Corners(c.S, rect)], c.S.Fill); }
	public static void CGContextClearRect(nint ctx, RectD rect) { var c = Of<Ctx>(ctx); Fill(c, [Corners(c.S, rect)], null); }
	public static void CGContextStrokeRectWithWidth(nint ctx, RectD rect, double width)
	{
		var c = Of<Ctx>(ctx);
		double w = c.S.Width;
		var r = Corners(c.S, rect);
		r.Closed = true;
		c.S.Width = width;
		Stroke(c, [r]);
		c.S.Width = w;
	}
	public static void CGContextSetLineWidth(nint ctx, double width) => Of<Ctx>(ctx).S.Width = width;
	/// <summary>
	/// Line cap, join and dash are ignored, so every stroke has square ends and no dashes, where
	/// CoreGraphics draws the cap, join and dash pattern that was set.
	/// </summary>
	public static void CGContextSetLineCap(nint ctx, int cap) { }
	public static void CGContextSetLineJoin(nint ctx, int join) { }
	public static void CGContextSetLineDash(nint ctx, double phase, double[] lengths, nuint count) { }
	public static void CGContextFillEllipseInRect(nint ctx, RectD rect) { var c = Of<Ctx>(ctx); Fill(c, [Ellipse(c.S, rect)], c.S.Fill); }
	public static void CGContextStrokeEllipseInRect(nint ctx, RectD rect) { var c = Of<Ctx>(ctx); Stroke(c, [Ellipse(c.S, rect)]); }
	public static void CGContextBeginPath(nint ctx) => Of<Ctx>(ctx).Path.Clear();
	public static void CGContextMoveToPoint(nint ctx, double x, double y) { var c = Of<Ctx>(ctx); c.Path.Add([Map(c.S, x, y)]); }
	public static void CGContextAddLineToPoint(nint ctx, double x, double y) { var c = Of<Ctx>(ctx); Last(c.Path).Add(Map(c.S, x, y)); }
	public static void CGContextClosePath(nint ctx) { if (Of<Ctx>(ctx).Path is [.., var s]) s.Closed = true; }
	public static void CGContextAddPath(nint ctx, nint path)
	{
		var c = Of<Ctx>(ctx);
		foreach (var s in Of<List<Sub>>(path))
		{
			var d = new Sub { Closed = s.Closed };
			foreach (var p in s) d.Add(Map(c.S, p.X, p.Y));
			c.Path.Add(d);
		}
	}
	public static void CGContextFillPath(nint ctx) { var c = Of<Ctx>(ctx); Fill(c, c.Path, c.S.Fill); c.Path.Clear(); }
	public static void CGContextStrokePath(nint ctx) { var c = Of<Ctx>(ctx); Stroke(c, c.Path); c.Path.Clear(); }
	/// <summary>
	/// Clips to the bounding box of the path and then clears the path, where CoreGraphics clips to
	/// the path's own filled shape.
	/// </summary>
	public static void CGContextClip(nint ctx) { var c = Of<Ctx>(ctx); c.S.Clip = Intersect(c.S.Clip, Bounds(c.Path)); c.Path.Clear(); }
	/// <summary>
	/// Ignored, and drawing here never antialiases, whereas CoreGraphics antialiases by default and
	/// lets this call turn it off.
	/// </summary>
	public static void CGContextSetShouldAntialias(nint ctx, byte s) { }
	public static void CGContextSetInterpolationQuality(nint ctx, int q) { }
	public static void CGContextSetAlpha(nint ctx, double alpha) => Of<Ctx>(ctx).S.Alpha = alpha;

	public static void CGContextDrawImage(nint ctx, RectD rect, nint image)
	{
		var c = Of<Ctx>(ctx);
		if (Of<Img>(image) is not { } img || rect.Width == 0 || rect.Height == 0) return;
		Each(c, Bounds([Corners(c.S, rect)]), (u, v) =>
		{
			double fx = (u - rect.X) / rect.Width, fy = (rect.Y + rect.Height - v) / rect.Height;
			if (fx < 0 || fy < 0 || fx >= 1 || fy >= 1) return null;
			int o = (int)(fy * img.H) * img.Stride + (int)(fx * img.W) * 4;
			double a = img.Info is 0 or 5 or 6 ? 1 : img.Px[o + 3] / 255.0, k = img.Info is 1 or 2 && a > 0 ? 1 / a : 1;
			return [img.Px[o + 2] / 255.0 * k, img.Px[o + 1] / 255.0 * k, img.Px[o] / 255.0 * k, a];
		});
	}

	// ---- gradients ----
	public static nint CGGradientCreateWithColorComponents(nint space, double[] components, double[] locations, nuint count)
		=> Add(new Gradient { C = components[..((int)count * 4)], L = locations ?? Enumerable.Range(0, (int)count).Select(i => count > 1 ? i / (double)(count - 1) : 0).ToArray() });
	public static void CGGradientRelease(nint gradient) => Drop(gradient);
	public static void CGContextDrawLinearGradient(nint ctx, nint gradient, PointD start, PointD end, uint options)
	{
		var c = Of<Ctx>(ctx);
		var g = Of<Gradient>(gradient);
		double dx = end.X - start.X, dy = end.Y - start.Y, len = dx * dx + dy * dy;
		Each(c, c.S.Clip, (u, v) =>
		{
			double t = len == 0 ? 0 : ((u - start.X) * dx + (v - start.Y) * dy) / len;
			if (t < 0 && (options & 1) == 0 || t > 1 && (options & 2) == 0) return null;
			int i = 0;
			while (i < g.L.Length - 2 && t > g.L[i + 1]) i++;
			double span = g.L.Length > 1 ? g.L[i + 1] - g.L[i] : 0, f = span <= 0 ? 0 : Math.Clamp((t - g.L[i]) / span, 0, 1);
			int j = Math.Min(i + 1, g.L.Length - 1);
			return [.. Enumerable.Range(0, 4).Select(k => g.C[i * 4 + k] + (g.C[j * 4 + k] - g.C[i * 4 + k]) * f)];
		});
	}

	// ---- CGPath ----
	public static nint CGPathCreateMutable() => Add(new List<Sub>());
	public static void CGPathRelease(nint path) => Drop(path);
	public static void CGPathMoveToPoint(nint path, nint xform, double x, double y) => Of<List<Sub>>(path).Add([Xf(xform, x, y)]);
	public static void CGPathAddLineToPoint(nint path, nint xform, double x, double y) => Last(Of<List<Sub>>(path)).Add(Xf(xform, x, y));
	public static void CGPathAddCurveToPoint(nint path, nint xform, double x1, double y1, double x2, double y2, double x3, double y3)
	{
		var s = Last(Of<List<Sub>>(path));
		var p0 = s.Count > 0 ? s[^1] : Xf(xform, x1, y1);
		PointD p1 = Xf(xform, x1, y1), p2 = Xf(xform, x2, y2), p3 = Xf(xform, x3, y3);
		for (int i = 1; i <= 8; i++)
		{
			double t = i / 8.0, m = 1 - t;
			s.Add(new PointD(m * m * m * p0.X + 3 * m * m * t * p1.X + 3 * m * t * t * p2.X + t * t * t * p3.X, m * m * m * p0.Y + 3 * m * m * t * p1.Y + 3 * m * t * t * p2.Y + t * t * t * p3.Y));
		}
	}
	public static void CGPathAddArc(nint path, ref AffineTransform xform, double x, double y, double r, double a1, double a2, byte cw)
	{
		var subs = Of<List<Sub>>(path);
		var s = subs.Count > 0 && !subs[^1].Closed ? subs[^1] : Last(subs, true);
		if (cw == 0) while (a2 < a1) a2 += 2 * Math.PI;
		else while (a2 > a1) a2 -= 2 * Math.PI;
		int n = Math.Max(4, (int)Math.Ceiling(Math.Abs(a2 - a1) / (Math.PI / 16)));
		for (int i = 0; i <= n; i++)
		{
			double a = a1 + (a2 - a1) * i / n, px = x + r * Math.Cos(a), py = y + r * Math.Sin(a);
			s.Add(new PointD(xform.M11 * px + xform.M21 * py + xform.OffsetX, xform.M12 * px + xform.M22 * py + xform.OffsetY));
		}
	}
	public static void CGPathCloseSubpath(nint path) { if (Of<List<Sub>>(path) is [.., var s]) s.Closed = true; }
	public static void CGPathAddRect(nint path, nint xform, RectD rect)
	{
		var s = new Sub { Closed = true };
		foreach (var (x, y) in new[] { (rect.X, rect.Y), (rect.X + rect.Width, rect.Y), (rect.X + rect.Width, rect.Y + rect.Height), (rect.X, rect.Y + rect.Height) }) s.Add(Xf(xform, x, y));
		Of<List<Sub>>(path).Add(s);
	}
	public static void CGPathAddEllipseInRect(nint path, nint xform, RectD rect)
	{
		var s = new Sub { Closed = true };
		foreach (var p in Ellipse(new State(), rect)) s.Add(Xf(xform, p.X, p.Y));
		Of<List<Sub>>(path).Add(s);
	}
	public static RectD CGPathGetBoundingBox(nint path) => Of<List<Sub>>(path).Any(s => s.Count > 0) ? Bounds(Of<List<Sub>>(path)) : new RectD(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
	public static byte CGPathIsEmpty(nint path) => (byte)(Of<List<Sub>>(path).Any(s => s.Count > 0) ? 0 : 1);
	/// <summary>
	/// The transform argument is ignored here, unlike CoreGraphics, which applies it to the path
	/// before testing the point.
	/// </summary>
	public static byte CGPathContainsPoint(nint path, nint xform, PointD point, byte eof)
	{
		int w = Winding(Of<List<Sub>>(path), point.X, point.Y);
		return (byte)((eof != 0 ? w % 2 != 0 : w != 0) ? 1 : 0);
	}

	// ---- geometry and pixels ----
	static PointD Map(State s, double x, double y) => new(s.A * x + s.C * y + s.X, s.B * x + s.D * y + s.Y);
	static PointD Xf(nint xform, double x, double y) => xform == 0 ? new(x, y) : new(((AffineTransform*)xform)->M11 * x + ((AffineTransform*)xform)->M21 * y + ((AffineTransform*)xform)->OffsetX, ((AffineTransform*)xform)->M12 * x + ((AffineTransform*)xform)->M22 * y + ((AffineTransform*)xform)->OffsetY);
	static Sub Last(List<Sub> subs, bool fresh = false) { if (fresh || subs.Count == 0) subs.Add(new Sub()); return subs[^1]; }
	static Sub Corners(State s, RectD r) => new() { Map(s, r.X, r.Y), Map(s, r.X + r.Width, r.Y), Map(s, r.X + r.Width, r.Y + r.Height), Map(s, r.X, r.Y + r.Height) };
	static Sub Ellipse(State s, RectD r)
	{
		var e = new Sub { Closed = true };
		for (int i = 0; i < 32; i++) e.Add(Map(s, r.X + r.Width / 2 * (1 + Math.Cos(i * Math.PI / 16)), r.Y + r.Height / 2 * (1 + Math.Sin(i * Math.PI / 16))));
		return e;
	}
	static RectD Bounds(IEnumerable<Sub> subs)
	{
		var pts = subs.SelectMany(s => s).ToList();
		if (pts.Count == 0) return default;
		double x = pts.Min(p => p.X), y = pts.Min(p => p.Y);
		return new RectD(x, y, pts.Max(p => p.X) - x, pts.Max(p => p.Y) - y);
	}
	static RectD Intersect(RectD a, RectD b)
	{
		double x = Math.Max(a.X, b.X), y = Math.Max(a.Y, b.Y);
		return new RectD(x, y, Math.Max(0, Math.Min(a.X + a.Width, b.X + b.Width) - x), Math.Max(0, Math.Min(a.Y + a.Height, b.Y + b.Height) - y));
	}

	/// <summary>Nonzero winding number of the (implicitly closed) subpaths around a point.</summary>
	static int Winding(List<Sub> subs, double x, double y)
	{
		int w = 0;
		foreach (var s in subs)
			for (int i = 0; i < s.Count; i++)
			{
				PointD a = s[i], b = s[(i + 1) % s.Count];
				double cross = (b.X - a.X) * (y - a.Y) - (x - a.X) * (b.Y - a.Y);
				if (a.Y <= y && b.Y > y && cross > 0) w++;
				else if (a.Y > y && b.Y <= y && cross < 0) w--;
			}
		return w;
	}

	/// <summary>Calls paint for each pixel centre inside the area and the clip (device space, y up), with the
	/// point mapped back to user space, and blends the colour it returns (straight RGBA; null: none).</summary>
	static void Each(Ctx c, RectD area, Func<double, double, double[]> paint, bool user = true)
	{
		var r = Intersect(Intersect(area, c.S.Clip), new RectD(0, 0, c.W, c.H));
		var s = c.S;
		double det = s.A * s.D - s.B * s.C;
		if (det == 0) return;
		for (int y = (int)Math.Floor(r.Y); y < r.Y + r.Height; y++)
			for (int x = (int)Math.Floor(r.X); x < r.X + r.Width; x++)
			{
				double px = x + 0.5 - s.X, py = y + 0.5 - s.Y;
				var rgba = user ? paint((s.D * px - s.C * py) / det, (s.A * py - s.B * px) / det) : paint(x + 0.5, y + 0.5);
				if (rgba == null) continue;
				byte* p = c.P + (c.H - 1 - y) * c.Stride + x * 4;
				if (rgba.Length == 0) { p[0] = p[1] = p[2] = p[3] = 0; continue; }
				double a = rgba[3] * s.Alpha;
				p[0] = (byte)(rgba[2] * a * 255 + p[0] * (1 - a) + 0.5);
				p[1] = (byte)(rgba[1] * a * 255 + p[1] * (1 - a) + 0.5);
				p[2] = (byte)(rgba[0] * a * 255 + p[2] * (1 - a) + 0.5);
				p[3] = (byte)(a * 255 + p[3] * (1 - a) + 0.5);
			}
	}

	/// <summary>Fills device-space subpaths (nonzero rule); a null colour clears to transparent.</summary>
	static void Fill(Ctx c, List<Sub> subs, double[] rgba) =>
		Each(c, Bounds(subs), (x, y) => Winding(subs, x, y) == 0 ? null : rgba ?? [], false);

	/// <summary>Strokes each segment as a quad of the line width (scaled by the transform).</summary>
	static void Stroke(Ctx c, List<Sub> subs)
	{
		double half = c.S.Width * Math.Sqrt(Math.Abs(c.S.A * c.S.D - c.S.B * c.S.C)) / 2;
		foreach (var s in subs)
			for (int i = 0; i + 1 < s.Count + (s.Closed ? 1 : 0); i++)
			{
				PointD a = s[i], b = s[(i + 1) % s.Count];
				double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
				if (len == 0) continue;
				double nx = -dy / len * half, ny = dx / len * half, ex = dx / len * half, ey = dy / len * half;
				Fill(c, [new Sub { new(a.X - ex + nx, a.Y - ey + ny), new(b.X + ex + nx, b.Y + ey + ny), new(b.X + ex - nx, b.Y + ey - ny), new(a.X - ex - nx, a.Y - ey - ny) }], c.S.Stroke);
			}
	}
}

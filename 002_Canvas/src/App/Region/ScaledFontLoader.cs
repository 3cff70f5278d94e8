/*
 * Wraps a font loader so that every font source it produces renders at a per-font size multiplier,
 * and so that Hangul syllables whose glyph has an empty outline count as missing. SetScale records
 * a multiplier against a font byte array. Load later looks up that same array instance and bakes
 * the multiplier into a ScaledFontSource, which multiplies the size argument of each forwarded
 * call. SetScale must therefore run before Load for a given array, because a source keeps the
 * scale it was built with.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using FontStashSharp;
using FontStashSharp.Interfaces;
using FontStashSharp.Rasterizers.StbTrueTypeSharp;

namespace App.Region
{
	internal sealed class ScaledFontLoader : IFontLoader
	{
		private readonly IFontLoader inner;

		public static readonly ScaledFontLoader Default;

		// フォントデータごとのサイズ倍率を保持する
		private static readonly ConditionalWeakTable<byte[], StrongBox<float>> scales;

		public ScaledFontLoader(IFontLoader inner)
		{
			this.inner = inner;
		}

		public static void SetScale(byte[] fontData, float dilation)
		{
			// Keys are compared by array identity, not by content, so an equal copy of the bytes
			// gets no scale; the entry lives only as long as the array itself.
			scales.AddOrUpdate(fontData, new StrongBox<float>(dilation));
		}

		public IFontSource Load(byte[] data)
		{
			// Without a recorded scale the factor is 1, so the wrapped source behaves like the
			// inner one.
			return new ScaledFontSource(inner.Load(data), scales.TryGetValue(data, out StrongBox<float> value) ? value.Value : 1f);
		}

		static ScaledFontLoader()
		{
			// Falls back to a fresh StbTrueTypeSharpLoader when the library-wide default loader is
			// null.
			Default = new ScaledFontLoader(FontSystemDefaults.FontLoader ?? new StbTrueTypeSharpLoader(default));
			scales = new ConditionalWeakTable<byte[], StrongBox<float>>();
		}

		private sealed class ScaledFontSource : IFontSource, IDisposable
		{
			private readonly IFontSource inner;
			private readonly float scale;
			/// <summary>
			/// Caches, per glyph id, whether its outline is empty, so repeated lookups of the same
			/// glyph skip the metrics call.
			/// </summary>
			private readonly ConcurrentDictionary<int, bool> blankGlyphs = new ConcurrentDictionary<int, bool>();

			public ScaledFontSource(IFontSource inner, float scale)
			{
				this.inner = inner;
				this.scale = scale;
			}

			public int? GetGlyphId(int codepoint)
			{
				int? glyphId = inner.GetGlyphId(codepoint);
				if (glyphId.HasValue)
				{
					int valueOrDefault = glyphId.GetValueOrDefault();
					// Codepoints 44032–55203 are U+AC00–U+D7A3, the Unicode Hangul syllables
					// block. A glyph there with an empty box is reported as absent (null) instead
					// of drawing as blank space, and other codepoints pass through unchanged.
					if (codepoint >= 44032 && codepoint <= 55203 && IsBlank(valueOrDefault))
					{
						return null;
					}
				}
				return glyphId;
			}

			private bool IsBlank(int glyphId)
			{
				return blankGlyphs.GetOrAdd(glyphId, ComputeBlank);
			}

			public void GetMetricsForSize(float size, out int ascent, out int descent, out int lineGap)
			{
				// Each forwarded size is multiplied by scale; with scale 1.25, a request for size
				// 16 reaches the inner source as 20.
				inner.GetMetricsForSize(size * scale, out ascent, out descent, out lineGap);
			}

			public void GetGlyphMetrics(int glyphId, float size, out int advance, out int x0, out int y0, out int x1, out int y1)
			{
				inner.GetGlyphMetrics(glyphId, size * scale, out advance, out x0, out y0, out x1, out y1);
			}

			public void RasterizeGlyphBitmap(int glyphId, float size, byte[] buffer, int offsetX, int offsetY, int w, int h)
			{
				inner.RasterizeGlyphBitmap(glyphId, size * scale, buffer, offsetX, offsetY, w, h);
			}

			public void RasterizeGlyphSDF(int glyphId, float size, byte[] buffer, int offsetX, int offsetY, byte pixelDistanceScale, float sharpness)
			{
				inner.RasterizeGlyphSDF(glyphId, size * scale, buffer, offsetX, offsetY, pixelDistanceScale, sharpness);
			}

			public int GetGlyphKernAdvance(int glyphId1, int glyphId2, float size)
			{
				return inner.GetGlyphKernAdvance(glyphId1, glyphId2, size * scale);
			}

			public float CalculateScaleForTextShaper(float size)
			{
				return inner.CalculateScaleForTextShaper(size * scale);
			}

			public void Dispose()
			{
				inner.Dispose();
			}

			private bool ComputeBlank(int glyphId)
			{
				// Measures at a fixed size of 32, handed straight to the inner source without
				// scaling; a zero-width or zero-height box (x1 <= x0 or y1 <= y0) marks the glyph
				// blank.
				inner.GetGlyphMetrics(glyphId, 32f, out _, out int x0, out int y0, out int x1, out int y1);
				return x1 <= x0 || y1 <= y0;
			}
		}
	}

	// FontStashSharp.Base 1.1.9 (the version served) has no SDF or text-shaper members on IFontSource, and never calls the forwards above.
	internal static class FontSourceCompat
	{
		/// <summary>
		/// Where IFontSource declares no such instance member, the forwarding call on inner binds
		/// to this extension and throws NotSupportedException.
		/// </summary>
		public static void RasterizeGlyphSDF(this IFontSource source, int glyphId, float size, byte[] buffer, int offsetX, int offsetY, byte pixelDistanceScale, float sharpness) => throw new NotSupportedException();
		public static float CalculateScaleForTextShaper(this IFontSource source, float size) => throw new NotSupportedException();
	}
}

/*
 * Applies a ColorMatrix to pixel bitmaps and caches each result keyed by its source. SetMatrix and
 * Reset replace the matrix and dispose every cached result, so old output never outlives a matrix
 * change. When only the alpha scale differs from the identity, GetOpacity returns that scale and
 * Apply returns null. In every other non-identity case, Apply builds a transformed copy and
 * returns its native handle. The cache owns the filtered bitmaps until ClearCache or Dispose
 * releases them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ImagingBitmap = Controls.PixelBitmap;
using Bitmap = Canvas.FontSource;

namespace Client
{
    public sealed class ColorMatrixFilter : IDisposable
    {
        public void SetMatrix(ColorMatrix colorMatrix)
        {
            matrix = colorMatrix;
            ClearCache();
        }

        /// <summary>
        /// The flag and adjust-type arguments are ignored, so every overload behaves like
        /// SetMatrix(colorMatrix).
        /// </summary>
        public void SetMatrix(ColorMatrix colorMatrix, ColorMatrixFlag flags, ColorAdjustType adjustType)
        {
            SetMatrix(colorMatrix);
        }

        public void Configure(N options)
        {
        }

        public void Reset()
        {
            matrix = null;
            ClearCache();
        }

        /// <summary>
        /// Skips cell [3][3] and allows a difference of 0.0001, so a matrix whose only change is
        /// AlphaScale = 0.5 still counts as identity. A null matrix also counts as identity.
        /// </summary>
        private bool IsIdentity()
        {
            if (matrix == null)
            {
                return true;
            }
            for (int row = 0; row < 5; row++)
            {
                for (int col = 0; col < 5; col++)
                {
                    if (row != 3 || col != 3)
                    {
                        if (Math.Abs(matrix.matrix[row][col] - ((row == col) ? 1f : 0f)) > 0.0001f)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        internal float GetOpacity()
        {
            // A non-identity matrix already writes alpha into the pixels in Apply, so it returns 1
            // here to avoid applying alpha twice.
            if (matrix == null || !IsIdentity())
            {
                return 1f;
            }
            // Clamps the result, so an alpha scale of 1.3 gives 1 and -0.2 gives 0.
            return Math.Clamp(matrix.matrix[3][3], 0f, 1f);
        }

        internal nint? Apply(Bitmap bitmap)
        {
            // Returns null when there is no pixel work to do or the input is not a PixelBitmap.
            if (matrix == null || IsIdentity() || !(bitmap is ImagingBitmap source))
            {
                return default(nint?);
            }
            ImagingBitmap filtered;
            if (!cache.TryGetValue(bitmap, out filtered))
            {
                filtered = new ImagingBitmap(source.Width(), source.Height(), Canvas.Palette.Secondary);
                float[][] m = matrix.matrix;
                byte[] src = source.Pixels;
                byte[] dst = filtered.Pixels;
                // Walks the pixels 4 bytes at a time in B, G, R, A order and ignores any trailing
                // bytes that do not fill a whole pixel.
                for (int i = 0; i + 3 < src.Length; i += 4)
                {
                    float alpha = src[i + 3] / 255f;
                    float blue = src[i] / 255f;
                    float green = src[i + 1] / 255f;
                    float red = src[i + 2] / 255f;
                    // Undoes premultiplied alpha when the source has alpha. A zero alpha skips the
                    // division so it never divides by zero.
                    if (source.HasAlpha && alpha > 0f)
                    {
                        red /= alpha;
                        green /= alpha;
                        blue /= alpha;
                    }
                    // Treats each pixel as a row vector times the matrix, plus row 4 as an offset.
                    // With RedScale 2, red 100/255 ≈ 0.392 becomes 0.784 and is written as 200.
                    float outRed = red * m[0][0] + green * m[1][0] + blue * m[2][0] + alpha * m[3][0] + m[4][0];
                    float outGreen = red * m[0][1] + green * m[1][1] + blue * m[2][1] + alpha * m[3][1] + m[4][1];
                    float outBlue = red * m[0][2] + green * m[1][2] + blue * m[2][2] + alpha * m[3][2] + m[4][2];
                    float outAlpha = red * m[0][3] + green * m[1][3] + blue * m[2][3] + alpha * m[3][3] + m[4][3];
                    // Clamps each channel to 0..1, then the cast truncates, so 0.5 × 255 = 127.5
                    // is stored as 127.
                    dst[i] = (byte)(Math.Clamp(outBlue, 0f, 1f) * 255f);
                    dst[i + 1] = (byte)(Math.Clamp(outGreen, 0f, 1f) * 255f);
                    dst[i + 2] = (byte)(Math.Clamp(outRed, 0f, 1f) * 255f);
                    dst[i + 3] = (byte)(Math.Clamp(outAlpha, 0f, 1f) * 255f);
                }
                // Once more than 64 results are cached, the whole cache is disposed before the new
                // entry is added, so it holds at most 65 entries.
                if (cache.Count > 64)
                {
                    ClearCache();
                }
                cache[bitmap] = filtered;
            }
            // The handle belongs to the cached bitmap and stays valid only until the next
            // SetMatrix, Reset, cache overflow or Dispose.
            return new nint?(filtered.NativeHandle());
        }

        private void ClearCache()
        {
            foreach (ImagingBitmap cached in cache.Values)
            {
                cached.Dispose();
            }
            cache.Clear();
        }

        public void Dispose()
        {
            ClearCache();
        }

        private ColorMatrix matrix;

        private readonly Dictionary<Bitmap, ImagingBitmap> cache = new Dictionary<Bitmap, ImagingBitmap>();
    }

    // Parameter types of the two overloads nothing calls (GDI+ flag, adjust type, options); no file declares them.
    public enum ColorMatrixFlag { }
    public enum ColorAdjustType { }
    public sealed class N { }
}

/*
 * Wraps a 32-bit pixel buffer that stores each pixel as blue, green, red, alpha bytes. The buffer
 * can be created blank, decoded from a file or stream, or redrawn from another source. Callers can
 * edit single pixels or pin the buffer with LockPixels and release it with Unlock. NativeHandle
 * turns the bytes into a cached CoreGraphics image. Each edit path drops that cached image, so the
 * next request rebuilds it from the current bytes.
 */
namespace Controls
{
    public sealed class PixelBitmap : Canvas.FontSource
    {
        private readonly int width;
        private readonly int height;
        /// <summary>
        /// Four bytes per pixel in the order B, G, R, A, rows packed with no padding, so a row is
        /// width * 4 bytes.
        /// </summary>
        internal byte[] Pixels;
        internal bool HasAlpha;
        private nint nativeHandle;
        private System.Runtime.InteropServices.GCHandle pinHandle;

        public override int Width() => width;
        public override int Height() => height;
        public Canvas.Palette GetMode => HasAlpha ? Canvas.Palette.Secondary : Canvas.Palette.Primary;

        public PixelBitmap(int width, int height, Canvas.Palette palette = Canvas.Palette.Primary)
        {
            // Each size is clamped to at least 1, so new PixelBitmap(0, 5) gives a 1x5 buffer of
            // 20 bytes.
            this.width = System.Math.Max(1, width);
            this.height = System.Math.Max(1, height);
            Pixels = new byte[this.width * this.height * 4];
            HasAlpha = palette == Canvas.Palette.Secondary;
        }

        public PixelBitmap(string path) : this(System.IO.File.OpenRead(path), true)
        {
        }

        public PixelBitmap(System.IO.Stream stream) : this(stream, false)
        {
        }

        public PixelBitmap(Canvas.FontSource source) : this(source, source.Width(), source.Height())
        {
        }

        public PixelBitmap(Canvas.FontSource source, System.Drawing.Size size) : this(source, size.Width, size.Height)
        {
        }

        public PixelBitmap(Canvas.FontSource source, int width, int height) : this(width, height, Canvas.Palette.Secondary)
        {
            // Scales the whole source into this bitmap, which was created with alpha on through
            // the Secondary palette.
            using (var graphics = Canvas.Graphics2.FromImage(this)) graphics.DrawBitmap(source, 0, 0, width, height);
        }

        private PixelBitmap(System.IO.Stream stream, bool ownsStream)
        {
            try
            {
                var image = StbImageSharp.ImageResult.FromStream(stream, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                width = image.Width;
                height = image.Height;
                Pixels = image.Data;
                // The decoder yields R, G, B, A bytes, so swapping bytes 0 and 2 of each pixel
                // gives the B, G, R, A layout the rest of the class reads.
                for (int i = 0; i + 3 < Pixels.Length; i += 4)
                {
                    (Pixels[i], Pixels[i + 2]) = (Pixels[i + 2], Pixels[i]);
                }
            }
            finally { if (ownsStream) stream.Dispose(); }
            // Fallbacks apply only when decoding returned without throwing: null data becomes one
            // 4-byte pixel, and a zero width forces a 1x1 size.
            if (Pixels == null) Pixels = new byte[4];
            if (width == 0) { width = 1; height = 1; }
        }

        public Canvas.BitmapLockData LockPixels(System.Drawing.Rectangle rect, Canvas.Quality quality, Canvas.Palette palette)
        {
            // The pin is made once and kept until Unlock or Dispose, so the address handed out
            // stays valid while the caller writes.
            if (!pinHandle.IsAllocated) pinHandle = System.Runtime.InteropServices.GCHandle.Alloc(Pixels, System.Runtime.InteropServices.GCHandleType.Pinned);

            bool alpha = palette == Canvas.Palette.Secondary;
            // Only Medium quality lets the lock change whether the bitmap is treated as having
            // alpha.
            if (quality == Canvas.Quality.Medium) HasAlpha = alpha;

            var data = new Canvas.BitmapLockData();
            // Start address of the requested rectangle: with width 3 and rect at (1,2), the offset
            // is (2*3+1)*4 = 28 bytes.
            data.A(pinHandle.AddrOfPinnedObject() + (rect.Y * width + rect.X) * 4);
            data.A(width * 4);
            data.a(rect.Width);
            data.B(rect.Height);
            data.A(palette);
            return data;
        }

        public void Unlock(Canvas.BitmapLockData data)
        {
            // The cached image is dropped because writes made through the lock are not in it.
            if (pinHandle.IsAllocated) pinHandle.Free();
            ReleaseNative();
        }

        public System.Drawing.Color GetPixel(int x, int y)
        {
            // x and y must lie inside the bitmap; for (2,1) in width 4 the offset is (1*4+2)*4 =
            // 24.
            int offset = (y * width + x) * 4;
            return System.Drawing.Color.FromArgb(Pixels[offset + 3], Pixels[offset + 2], Pixels[offset + 1], Pixels[offset]);
        }

        public void SetPixel(int x, int y, System.Drawing.Color color)
        {
            int offset = (y * width + x) * 4;
            Pixels[offset] = color.B;
            Pixels[offset + 1] = color.G;
            Pixels[offset + 2] = color.R;
            Pixels[offset + 3] = color.A;
            // The cached native image holds a copy of the old bytes, so it must be rebuilt.
            ReleaseNative();
        }

        internal void ReleaseNative()
        {
            if (nativeHandle != System.IntPtr.Zero)
            {
                Canvas.CoreGraphicsInterop.CGImageRelease(nativeHandle);
                nativeHandle = System.IntPtr.Zero;
            }
        }
        internal override nint NativeHandle()
        {
            {
                if (nativeHandle != System.IntPtr.Zero) return nativeHandle;
                // CFDataCreate copies the bytes, so the image is a snapshot; later edits show only
                // after ReleaseNative.
                nint stream = Canvas.CoreGraphicsInterop.CFDataCreate(System.IntPtr.Zero, Pixels, Pixels.Length);
                nint decoder = Canvas.CoreGraphicsInterop.CGDataProviderCreateWithCFData(stream);
                // Little-endian 32-bit order with alpha first reads the B, G, R, A bytes as ARGB;
                // premultiplied only when HasAlpha.
                uint flags = (HasAlpha ? Canvas.CoreGraphicsInterop.PremultipliedFirstAlphaFlag : Canvas.CoreGraphicsInterop.FirstAlphaFlag) | Canvas.CoreGraphicsInterop.ByteOrder32LittleFlag;
                nativeHandle = Canvas.CoreGraphicsInterop.CGImageCreate((nuint)width, (nuint)height, (nuint)8, (nuint)32, (nuint)(width * 4), Canvas.CoreGraphicsInterop.DeviceRgbColorSpace, flags, decoder, System.IntPtr.Zero, 1, 0);
                // The image keeps its own reference to the provider, so the local references can
                // be released here.
                Canvas.CoreGraphicsInterop.CGDataProviderRelease(decoder);
                Apartments.Models.NativeApi.Release(stream);
                return nativeHandle;
            }
        }

        public override void Dispose()
        {
            // Releases the cached image first, then unpins the buffer if a lock left it pinned.
            ReleaseNative();
            if (pinHandle.IsAllocated) pinHandle.Free();
        }
    }
}

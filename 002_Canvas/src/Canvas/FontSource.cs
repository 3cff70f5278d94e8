using System;
using System.Drawing;
using System.IO;

namespace Canvas {

    /// <summary>
    /// Represents an abstract image for drawing.
    /// </summary>
    public abstract class FontSource : IDisposable
    {
        /// <summary>
        /// Gets the width of the image in pixels.
        /// </summary>
        /// <value>The width of the image.</value>
        public abstract int Width();

        /// <summary>
        /// Gets the height of the image in pixels.
        /// </summary>
        /// <value>The height of the image.</value>
        public abstract int Height();

        /// <summary>
        /// Gets the size of the image.
        /// </summary>
        /// <value>The size of the image.</value>
        public Size GetSize() => new Size(Width(), Height());
        
        /// <summary>
        /// This is internal, so only this assembly can supply or use the native handle.
        /// </summary>
        internal abstract nint NativeHandle();

        /// <summary>
        /// Gets or sets the additional data for the image
        /// This is available for anyone to set or use
        /// </summary>
        /// <value>The tag.</value>
        public object Tag()
        {
            return tag;
        }

        public void Tag(object value)
        {
            tag = value;
        }

        private object tag;

        /// <summary>
        /// Disposes the image
        /// </summary>
        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Loads an image from a stream.
        /// </summary>
        /// <param name="stream">Stream to load.</param>
        /// <returns>Image from the stream.</returns>
        public static FontSource FromStream(Stream stream)
        {
            // Both loaders return a PixelBitmap. The caller owns the result and should dispose it.
            return new global::Controls.PixelBitmap(stream);
        }

        /// <summary>
        /// Loads an image from the specified path.
        /// </summary>
        /// <param name="path">Path of the image.</param>
        /// <returns>Image from the path.</returns>
        public static FontSource FromName(string path)
        {
            return new global::Controls.PixelBitmap(path);
        }
    }
}

using System;
using System.Drawing; // **

namespace Canvas
{
    /// <summary>
    /// Used to set clipping regions when drawing on a <see cref="Graphics2" /> instance.
    /// </summary>
    public sealed class ClipBounds : IDisposable
    {
        // default clip region is a very large rectangle
        internal RectangleF? bounds;
        /// <summary>
        /// With no bounds, the region covers everything.
        /// </summary>
        public ClipBounds()
        {
        }

        public ClipBounds(Rectangle rectangle)
        {
            bounds = rectangle;
        }

        public ClipBounds(RectangleF rectangle)
        {
            bounds = rectangle;
        }

        /// <summary>
        /// Initializes a new instance from the bounds of the specified path.
        /// </summary>
        public ClipBounds(PathContext region)
        {
            // This holds only the bounding rectangle of the path, so points inside that rectangle
            // but outside the path's shape still count as inside.
            bounds = region.GetBounds();
        }

        /// <summary>
        /// Returns the clip region extents.
        /// </summary>
        /// <returns>A <see cref="RectangleF" /> that represents the clip region extents.</returns>
        /// <param name="graphics">The graphics object the region is used with.</param>
        public RectangleF GetBounds(Graphics2 graphics)
        {
            // The unbounded case is a square 8,388,608 units wide, centered on the origin, from
            // -4,194,304 to 4,194,304 on each axis.
            return bounds ?? new RectangleF(-4194304f, -4194304f, 8388608f, 8388608f);
        }

        /// <summary>
        /// Determines whether the specified point is visible in the region.
        /// </summary>
        /// <returns>true if the specified point is visible; otherwise, false.</returns>
        /// <param name="point">The point.</param>
        public bool Contains(Point point)
        {
            // An unbounded region contains every point.
            return bounds?.Contains(point) ?? true;
        }

        public void Dispose()
        {
        }
    }
}

using System.Drawing;

namespace Canvas
{
    public partial class Graphics2
    {
        /// <summary>Draws the (sx, sy, sw, sh) part of an image into dst through a colour filter (the item grid's tint and opacity).</summary>
        public void DrawBitmapRegion(FontSource image, Rectangle dst, int sx, int sy, int sw, int sh, App.FontStyle unit, Client.ColorMatrixFilter filter)
        {
            float kx = dst.Width / (float)System.Math.Max(1, sw), ky = dst.Height / (float)System.Math.Max(1, sh);
            var state = Save();
            SetClip(dst);
            DrawNativeImage(filter?.Apply(image) ?? image.NativeHandle(), dst.X - sx * kx, dst.Y - sy * ky, image.Width() * kx, image.Height() * ky, filter?.GetOpacity() ?? 1f);
            Restore(state);
        }
    }
}

/*
 * Holds an icon's width, height and pixel bytes, with getter methods and the global alias
 * ImageSource for callers that use those names.
 */
global using ImageSource = Models.IconPixels;

namespace Models
{
    internal sealed record IconPixels(
        int W,
        int H,
        byte[] Bgra)
    {
        public int GetWidth() => W;
        public int GetHeight() => H;
        public byte[] GetPixels() => Bgra;
    }
}

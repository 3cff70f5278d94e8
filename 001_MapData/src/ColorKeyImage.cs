/*
 * Converts a packed RGB byte buffer into RGBA. Each 255,0,255 pixel becomes fully transparent and
 * every other pixel becomes opaque. Input that is too short, null or zero-sized leaves the image
 * with no pixel buffer.
 */
namespace MapData;

/// <summary>RGB 이미지를 RGBA로 바꾼다. 255,0,255 색은 투명이 된다.</summary>
public sealed class ColorKeyImage
{
    private readonly int width;
    private readonly int height;
    private readonly byte[] pixels;

    public ColorKeyImage(int width, int height, byte[] rgb)
    {
        this.width = width;
        this.height = height;
        // When this check fails, pixels stays null while Width and Height still report the given
        // size, so HasPixels is the reliable test. Extra trailing rgb bytes are ignored.
        if (width > 0 && height > 0 && rgb is not null
            && rgb.Length >= width * height * 3)
        {
            byte[] rgba = new byte[width * height * 4];
            for (int pixel = 0; pixel < width * height; pixel++)
            {
                byte r = rgb[pixel * 3], g = rgb[pixel * 3 + 1], b = rgb[pixel * 3 + 2];
                if (r == 255 && g == 0 && b == 255)
                    rgba[pixel * 4] = rgba[pixel * 4 + 1] = rgba[pixel * 4 + 2] = rgba[pixel * 4 + 3] = 0;
                else { rgba[pixel * 4] = r; rgba[pixel * 4 + 1] = g; rgba[pixel * 4 + 2] = b; rgba[pixel * 4 + 3] = 255; }
            }
            pixels = rgba;
        }
    }

    public int Width() => width;
    public int Height() => height;
    public byte[] Pixels() => pixels;
    public bool HasPixels() => this.Pixels() is not null;
}

/*
 * A read-only sprite record holding pixel data, size, origin and display options. Divisor is
 * clamped to at least 1, so ScaledWidth and ScaledHeight never divide by zero; width 64 with
 * divisor 0 gives 64.
 */
namespace MapData;

/// <summary>스프라이트 한 장: 픽셀 데이터, 크기, 원점, 배율</summary>
public sealed class Sprite(byte[] data, int pixelWidth, int pixelHeight, int originX, int originY, float zoom = 1f, bool mirrored = false, int padding = 0, int divisor = 1)
{
    public readonly byte[] Data = data;
    public readonly int PixelWidth = pixelWidth;
    public readonly int PixelHeight = pixelHeight;
    public readonly int OriginX = originX;
    public readonly int OriginY = originY;
    public readonly float Zoom = zoom;
    public readonly bool Mirrored = mirrored;
    public readonly int Padding = padding;
    public readonly int Divisor = divisor < 1 ? 1 : divisor;

    public int ScaledWidth() => PixelWidth / this.Divisor;
    public int ScaledHeight() => PixelHeight / this.Divisor;
}

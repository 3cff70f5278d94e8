/*
 * Double-precision point, size and rectangle value types used as arguments and results of native
 * calls.
 */
namespace Apartments.Models;

internal struct PointD
{
    public double X;

    public double Y;

    public PointD(double x, double y)
    {
        X = x;
        Y = y;
    }
}

internal struct SizeD
{
    public double Width;

    public double Height;

    public SizeD(double width, double height)
    {
        Width = width;
        Height = height;
    }
}

/// <summary>
/// The field order X, Y, Width, Height matches the CGRect encoding that drawRect: is registered
/// with, so this struct is passed to and from native calls by value.
/// </summary>
internal struct RectD
{
    public double X;

    public double Y;

    public double Width;

    public double Height;

    public RectD(double x, double y, double width, double height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }
}

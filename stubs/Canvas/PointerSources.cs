// Stand-in for the platform pen (Windows Ink) and mobile touch-pointer sources that
// Game1.Input reads; neither host exists here, so no pen press and no touch position.
namespace Canvas;

internal static class TouchPointer
{
    public static bool HasPosition;
    public static float X, Y;
}

internal static class PenInput
{
    public static bool IsPressed() => false;
}

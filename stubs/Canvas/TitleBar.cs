// Stand-in for the Windows custom caption bar (user32 non-client drawing) that MainGame's
// DrawWindowControls/UpdateNativeMouseCapture use; that host is absent, so no custom bar is active.
namespace Canvas;

internal static class TitleBar
{
    public const int Height = 0, ButtonWidth = 0, BorderSize = 0;
    public static bool IsActive() => false;
    public static bool IsMaximized() => false;
    public static bool IsHoverEnabled() => false;
    public static int HitTest(int x, int y, int width, int height, bool maximized) => 0;
    public static void Invoke(int button) { }
    public static void Update(nint window, bool hidden, float scale) { }
}

/*
 * Gives the window a dark title bar and fixed caption, border and text colours through
 * DwmSetWindowAttribute. FindMainWindow takes the first visible top-level window of the calling
 * thread and falls back to the process main window. ApplyDarkTitleBar then sets the attributes and
 * remembers the handle, so later calls for the same window do nothing. Because the enumeration
 * only covers the calling thread, it finds the window only when called on the thread that created
 * it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Canvas;

/// <summary>Windows 전용 다듬기: 다크 제목표시줄과 제목표시줄·테두리·글자 색.</summary>
[SupportedOSPlatform("windows")]
internal static class WindowTheme
{
    private const int DwmwaUseImmersiveDarkMode = 20; // DWMWA_USE_IMMERSIVE_DARK_MODE
    private const int DwmwaUseImmersiveDarkModeLegacy = 19; // 구형 빌드의 이전 번호
    private const int DwmwaBorderColor = 34; // DWMWA_BORDER_COLOR
    private const int DwmwaCaptionColor = 35;   // DWMWA_CAPTION_COLOR
    private const int DwmwaTextColor = 36;   // DWMWA_TEXT_COLOR
    private const int CaptionColor = 0x252525; // 제목표시줄(37,37,37)의 BGR
    private const int BorderColor = 0x1E1E1E; // 테두리(30,30,30)의 BGR
    private const int TextColor = 0xE6E6E6; // 글자(230,230,230)의 BGR

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint tid, WindowEnumCallback callback, nint lparam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint GetParent(nint hwnd);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    private delegate bool WindowEnumCallback(nint hwnd, nint lparam);

    /// <summary>마지막으로 색을 입힌 창(같은 창에 두 번 적용하지 않는다).</summary>
    private static nint lastThemedWindow;

    /// <summary>현재 스레드의 최상위 창을 찾아 다크 제목표시줄과 색을 입힌다.</summary>
    [SupportedOSPlatform("windows")]
    internal static void ApplyDarkTitleBar()
    {
        try
        {
            nint hwnd = FindMainWindow();
            // A zero handle means no window was found, and a handle that was already themed is
            // skipped.
            if (hwnd == nint.Zero || hwnd == lastThemedWindow) return;
            int dark = 1;
            // A nonzero HRESULT for the current attribute number triggers a retry with the older
            // number. The colour attributes are set whichever way that goes, and their results are
            // ignored.
            if (DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref dark, 4) != 0)
                DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkModeLegacy, ref dark, 4);
            int caption = CaptionColor, border = BorderColor, text = TextColor;
            DwmSetWindowAttribute(hwnd, DwmwaCaptionColor, ref caption, 4);
            DwmSetWindowAttribute(hwnd, DwmwaBorderColor, ref border, 4);
            DwmSetWindowAttribute(hwnd, DwmwaTextColor, ref text, 4);
            // Recorded only after every call, so an exception partway through leaves this window
            // open to another attempt.
            lastThemedWindow = hwnd;
        }
        catch { }
    }

    /// <summary>창 찾기 — 현재 스레드의 보이는 최상위 창, 없으면 프로세스의 주 창.</summary>
    private static nint FindMainWindow()
    {
        WindowFinder finder = new WindowFinder { Handle = nint.Zero };
        try
        {
            // The callback returns false at the first visible window with no parent, which stops
            // the enumeration, so the first match wins.
            EnumThreadWindows(GetCurrentThreadId(), finder.OnWindowEnumerated, nint.Zero);
            if (finder.Handle == nint.Zero)
                finder.Handle = Process.GetCurrentProcess().MainWindowHandle; // 최후 경로
        }
        catch { }
        return finder.Handle;
    }

    /// <summary>
    /// Carries the found handle out of the enumeration callback, which is an instance method bound
    /// to this object.
    /// </summary>
    private sealed class WindowFinder
    {
        public nint Handle;
        internal bool OnWindowEnumerated(nint hwnd, nint lparam)
        {
            if (IsWindowVisible(hwnd) && GetParent(hwnd) == nint.Zero) { Handle = hwnd; return false; }
            return true;
        }
    }
}

/*
 * On macOS, finds the Cocoa window behind an SDL window and turns on a full-size content view with
 * a transparent, hidden title bar, while keeping Builtins.titlebarInset in step with the window's
 * style. HideTitlebar is meant to be called repeatedly but works only on every twentieth call. It
 * resolves the Cocoa window and selectors again whenever the SDL handle changes. A missing window
 * or any thrown exception turns it off for good.
 */
using System;
using System.Runtime.InteropServices;

namespace Canvas;

// 맥 게임 창의 제목 막대 숨김 — 내용 영역을 창 전체로 넓히고 제목 막대를 투명하게 만든다.
internal static class TitlebarHider
{
    private const string libobjc = "/usr/lib/libobjc.A.dylib";
    private const nuint NSWindowStyleMaskTitled = 1 << 0;
    private const nuint NSWindowStyleMaskFullScreen = 1 << 14;
    private const nuint NSWindowStyleMaskFullSizeContentView = 1 << 15;
    private const int retryFrames = 20;

    /// <summary>
    /// Set when the Cocoa window can't be found or a call throws; nothing clears it, so the hider
    /// stays off after that.
    /// </summary>
    private static bool disabled;
    private static int retryFrame;
    private static nint retryWindow;
    private static nint retrySdlWindow;
    private static nint selStyle;
    private static nint selSetStyle;
    private static nint selSetTransparent;
    private static nint selSetVisibility;
    private static nint selSetSize;

    [DllImport(libobjc, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);
    [DllImport(libobjc, EntryPoint = "objc_msgSend")]
    private static extern nuint msg_style(nint receiver, nint selector);
    [DllImport(libobjc, EntryPoint = "objc_msgSend")]
    private static extern void msg_set_style(nint receiver, nint selector, nuint style);
    [DllImport(libobjc, EntryPoint = "objc_msgSend")]
    private static extern void msg_set_ptr(nint receiver, nint selector, nint value);
    [DllImport(libobjc, EntryPoint = "objc_msgSend")]
    private static extern void msg_set_bool(nint receiver, nint selector, byte value);
    [DllImport(libobjc, EntryPoint = "objc_msgSend")]
    private static extern void msg_set_size(nint receiver, nint selector, double width, double height);
    [DllImport("SDL2", EntryPoint = "SDL_GetWindowWMInfo", CallingConvention = CallingConvention.Cdecl)]
    private static extern int SDL_GetWindowWMInfo(nint window, byte[] info);
    [DllImport("SDL2", EntryPoint = "SDL_GetWindowSize", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SDL_GetWindowSize(nint window, out int width, out int height);
    [DllImport("SDL2", EntryPoint = "SDL_GetVersion", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SDL_GetVersion(byte[] version);

    public static void HideTitlebar(nint sdlWindow)
    {
        if (disabled || sdlWindow == nint.Zero || !OperatingSystem.IsMacOS())
        {
            return;
        }

        // Post-increment means the body runs on calls 0, 20, 40 and so on; the other 19 calls in
        // each group of 20 return at once.
        if (retryFrame++ % retryFrames != 0)
        {
            return;
        }

        try
        {
            // A different SDL handle means a different native window, so the Cocoa pointer and the
            // selectors are looked up again; a zero Cocoa pointer disables the hider.
            if (sdlWindow != retrySdlWindow)
            {
                retryWindow = GetCocoaWindow(sdlWindow);
                retrySdlWindow = sdlWindow;
                if (retryWindow == nint.Zero)
                {
                    disabled = true;
                    return;
                }

                selStyle = sel_registerName("styleMask");
                selSetStyle = sel_registerName("setStyleMask:");
                selSetTransparent = sel_registerName("setTitlebarAppearsTransparent:");
                selSetVisibility = sel_registerName("setTitleVisibility:");
                selSetSize = sel_registerName("setContentSize:");
            }

            // The inset is 28 points times the retina scale, never less than 1: at retinaScale 2
            // it is 56, and at 0.5 it stays 28. It is nonzero only when the full-size content view
            // is on and the window is not full screen, which is when content extends under the
            // title bar.
            var style = msg_style(retryWindow, selStyle);
            bool gameVisible;
            {
                if ((style & NSWindowStyleMaskFullSizeContentView) != 0)
                {
                    gameVisible = (style & NSWindowStyleMaskFullScreen) == 0;
                }
                else
                {
                    gameVisible = false;
                }
            }
            Builtins.titlebarInset = gameVisible
                ? 28f * Math.Max(1f, Builtins.retinaScale)
                : 0f;

            // The style is changed only for a titled window that is neither full screen nor
            // already full-size; every other case returns after the inset update, so calls after a
            // success only refresh the inset.
            if ((style & NSWindowStyleMaskTitled) == 0 ||
                (style & NSWindowStyleMaskFullScreen) != 0 ||
                (style & NSWindowStyleMaskFullSizeContentView) != 0)
            {
                return;
            }

            // The size is read before the style change so the content size can be set back to it
            // afterwards, keeping the game area at the same point size.
            SDL_GetWindowSize(sdlWindow, out var width, out var height);
            msg_set_style(retryWindow, selSetStyle, style | NSWindowStyleMaskFullSizeContentView);
            msg_set_bool(retryWindow, selSetTransparent, 1);
            // 1 is NSWindowTitleHidden in AppKit's title-visibility values.
            msg_set_ptr(retryWindow, selSetVisibility, 1);
            Builtins.titlebarInset = 28f * Math.Max(1f, Builtins.retinaScale);
            if (width > 0 && height > 0)
            {
                msg_set_size(retryWindow, selSetSize, width, height);
            }

            // Reads the mask again so the log shows whether the full-size flag actually took.
            var applied = (msg_style(retryWindow, selStyle) &
                NSWindowStyleMaskFullSizeContentView) != 0;
            Console.WriteLine(
                "[titlebar] 제목 막대 숨김 " + (applied ? "적용" : "안 먹음") +
                " — 게임 영역 " + width + "x" + height + "pt 유지");
        }
        catch (Exception ex)
        {
            disabled = true;
            Console.WriteLine("[titlebar] 제목 막대 숨김 실패 — 기본 모양으로 계속: " + ex.Message);
        }
    }

    internal static nint GetCocoaWindow(nint sdlWindow)
    {
        // The 128-byte buffer is passed as SDL's window-manager info struct. SDL_GetVersion fills
        // its version header first, which SDL_GetWindowWMInfo requires. The subsystem is then read
        // at byte 4 and, for Cocoa, the window pointer at byte 8.
        var info = new byte[128];
        SDL_GetVersion(info);
        if (SDL_GetWindowWMInfo(sdlWindow, info) == 0)
        {
            return nint.Zero;
        }
        var subsystem = BitConverter.ToInt32(info, 4);
        if (subsystem != 4) // 4 = SDL_SYSWM_COCOA
        {
            return nint.Zero;
        }
        return (nint)BitConverter.ToInt64(info, 8);
    }
}

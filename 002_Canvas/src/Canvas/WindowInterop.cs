using System;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework.Graphics;

namespace Canvas;

// SDL 창 상태(최대화·최소화)와 화면 범위 판정. MainGame 이 WindowInterop·WindowProbe 로 부른다.
internal static class WindowInterop
{
    /// <summary>
    /// 0x80 and 0x40 below are SDL's maximized and minimized window flags.
    /// </summary>
    [DllImport("SDL2", EntryPoint = "SDL_GetWindowFlags", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint SDL_GetWindowFlags(nint window);
    [DllImport("SDL2", EntryPoint = "SDL_MaximizeWindow", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SDL_MaximizeWindow(nint window);

    private static uint Flags(nint window) => SDL_GetWindowFlags(window);
    public static bool IsWindowZoomed(nint window) => (Flags(window) & 0x80) != 0;
    public static bool IsMinimized(nint window) => (Flags(window) & 0x40) != 0;
    public static string Describe(nint window) => $"winflags=0x{Flags(window):x}";
    public static void MaximizeWindow(nint window) => SDL_MaximizeWindow(window);
    public static bool IsWindowPosOnScreen(int x, int y, int width, int height)
    {
        var mode = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
        // Any overlap with the default display counts. For example, x -50 with width 100 ends at
        // 50 > 0, so it is on screen.
        return x + width > 0 && y + height > 0 && x < mode.Width && y < mode.Height;
    }
}

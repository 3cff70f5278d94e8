using System;
using System.Runtime.InteropServices;

namespace App.Region;

/// <summary>System clipboard and the IME composition (uncommitted text) through the SDL2 library MonoGame loads.</summary>
public static class Clipboard
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int EventFilter(IntPtr userdata, IntPtr ev);
    [DllImport("SDL2")] private static extern IntPtr SDL_GetClipboardText();
    [DllImport("SDL2")] private static extern int SDL_SetClipboardText([MarshalAs(UnmanagedType.LPUTF8Str)] string text);
    [DllImport("SDL2")] private static extern void SDL_free(IntPtr p);
    [DllImport("SDL2")] private static extern void SDL_SetTextInputRect(int[] rect);
    [DllImport("SDL2")] private static extern void SDL_AddEventWatch(EventFilter filter, IntPtr userdata);
    /// <summary>
    /// Kept in a static field so the collector never frees the delegate while SDL holds its
    /// pointer.
    /// </summary>
    private static readonly EventFilter watch = OnEvent;
    private static string composition = "";

    /// <summary>
    /// Runs on first use of any member, so composition tracking starts only then.
    /// </summary>
    static Clipboard() { SDL_AddEventWatch(watch, IntPtr.Zero); }

    // SDL_TEXTEDITING (0x302) carries the composition at offset 12; SDL_TEXTINPUT (0x303) commits it.
    private static int OnEvent(IntPtr userdata, IntPtr ev)
    {
        int type = Marshal.ReadInt32(ev);
        if (type == 0x302) composition = Marshal.PtrToStringUTF8(ev + 12) ?? "";
        else if (type == 0x303) composition = "";
        // A watch's return value does not filter events.
        return 1;
    }

    public static string GetText()
    {
        IntPtr p = SDL_GetClipboardText();
        string text = Marshal.PtrToStringUTF8(p) ?? "";
        // SDL allocates the returned text, so it is freed right after copying.
        SDL_free(p);
        return text;
    }

    public static void SetText(string text) => SDL_SetClipboardText(text);
    public static string GetComposition() => composition;
    public static string GetCompositionText() => composition;
    public static string GetPendingText() => composition;
    public static bool IsEmpty() => composition.Length == 0;
    /// <summary>
    /// SDL_Rect layout: x, y, width, height as four ints.
    /// </summary>
    public static void SetTextInputRect(int x, int y, int width, int height) => SDL_SetTextInputRect(new[] { x, y, width, height });
    public static void SetInputRect(int x, int y, int width, int height) => SetTextInputRect(x, y, width, height);
    public static void SetTextInputArea(int x, int y, int width, int height) => SetTextInputRect(x, y, width, height);
}

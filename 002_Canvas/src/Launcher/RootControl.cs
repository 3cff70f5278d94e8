using System;
using System.Drawing;
using Apartments.Models;

namespace Launcher
{
    /// <summary>Key codes with modifier bits (values as WinForms Keys); b, e, f, g, h name Enter, Escape, PageUp, PageDown, End.</summary>
    [Flags]
    public enum RootControl
    {
        None = 0, Back = 8, Tab = 9, Enter = 13, Return = 13, b = 13, Escape = 27, e = 27, Space = 32, PageUp = 33, f = 33, PageDown = 34, g = 34, End = 35, h = 35, Home = 36,
        Left = 37, Up = 38, Right = 39, Down = 40, Delete = 46,
        D0 = 48, D1, D2, D3, D4, D5, D6, D7, D8, D9,
        A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        NumPad0 = 96, NumPad1, NumPad2, NumPad3, NumPad4, NumPad5, NumPad6, NumPad7, NumPad8, NumPad9,
        F1 = 112, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OemSemicolon = 186, Oemplus = 187, Oemcomma = 188, OemMinus = 189, OemPeriod = 190, OemQuestion = 191, Oemtilde = 192,
        OemOpenBrackets = 219, OemBackslash = 220, OemCloseBrackets = 221, OemQuotes = 222,
        KeyCodeMask = 0xFFFF, Shift = 0x10000, Control = 0x20000, Alt = 0x40000, ModifierMask = unchecked((int)0xFFFF0000)
    }

    /// <summary>Space around a control's content: Left, Top, Right, Bottom.</summary>
    public struct Thickness
    {
        public int Left, Top, Right, Bottom;
        public static readonly Thickness Zero = new Thickness(0);
        public Thickness(int all) : this(all, all, all, all) { }
        public Thickness(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Horizontal => Left + Right;
        public int Vertical => Top + Bottom;
    }

    /// <summary>An AppKit cursor named by its NSCursor class selector.</summary>
    public sealed class CursorInfo
    {
        readonly string selector;
        public CursorInfo(string selector) { this.selector = selector; }
        /// <summary>Makes this the current cursor.</summary>
        public void A() => NativeApi.Send(NativeApi.Send(NativeApi.GetClass("NSCursor"), NativeApi.Selector(selector)), NativeApi.Selector("set"));
        /// <summary>Mouse position in top-left screen coordinates (AppKit counts Y up from the bottom).</summary>
        public static Point B()
        {
            PointD p = NativeApi.SendPoint(NativeApi.GetClass("NSEvent"), NativeApi.Selector("mouseLocation"));
            return new Point((int)Math.Round(p.X), (int)Math.Round(NativeApi.GetScreenHeight() - p.Y));
        }
        public static Point GetPosition() => B();
        public static Point Position => B();
    }

    public static class Cursors
    {
        static readonly CursorInfo arrow = new("arrowCursor"), hand = new("pointingHandCursor"), resizeLeftRight = new("resizeLeftRightCursor");
        public static CursorInfo Arrow() => arrow;
        public static CursorInfo PointingHand() => hand;
        public static CursorInfo ResizeLeftRight() => resizeLeftRight;
    }
}

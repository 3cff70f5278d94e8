/*
 * Exposes a fixed set of single-color brushes as shared static instances. Each is created once,
 * when the class is first used, and its accessor hands back that same object every time.
 */
using System.Drawing;
using Controls;

namespace App
{
    public static class BrushPalette
    {
        private static readonly BrushBase white = new SolidBrush(Color.White);

        private static readonly BrushBase black = new SolidBrush(Color.Black);

        private static readonly BrushBase gray = new SolidBrush(Color.Gray);

        private static readonly BrushBase transparent = new SolidBrush(Color.Transparent);

        private static readonly BrushBase red = new SolidBrush(Color.Red);

        private static readonly BrushBase gold = new SolidBrush(Color.Gold);

        private static readonly BrushBase yellow = new SolidBrush(Color.Yellow);

        private static readonly BrushBase lightGray = new SolidBrush(Color.LightGray);

        private static readonly BrushBase dimGray = new SolidBrush(Color.DimGray);

        /// <summary>
        /// Each accessor returns the same field on every call. SolidBrush has a color setter, so
        /// changing the color on one of these brushes after a cast changes it for every caller.
        /// </summary>
        public static BrushBase White() => white;
        public static BrushBase Black() => black;
        public static BrushBase Gray() => gray;
        public static BrushBase Transparent() => transparent;
        public static BrushBase Red() => red;
        public static BrushBase Gold() => gold;

        public static BrushBase Yellow() => yellow;

        public static BrushBase LightGray() => lightGray;

        public static BrushBase DimGray() => dimGray;
    }
}

/*
 * Keeps shared white, black and gray pens of width 1, each made once when the class is first used.
 */
using System.Drawing;

namespace Canvas
{
    /// <summary>
    /// Holds commonly used Pen instances.
    /// </summary>
    public static class StandardPens
    {
        /// <summary>
        /// Pen has public setters, so changing the width or color of one of these shared pens
        /// changes it for every caller.
        /// </summary>
        private static readonly global::App.Pen white = new global::App.Pen(System.Drawing.Color.White, 1);

        public static global::App.Pen White()
        {
            return white;
        }

        private static readonly global::App.Pen black = new global::App.Pen(System.Drawing.Color.Black, 1);

        public static global::App.Pen Black()
        {
            return black;
        }

        private static readonly global::App.Pen gray = new global::App.Pen(System.Drawing.Color.Gray, 1);

        public static global::App.Pen Gray()
        {
            return gray;
        }
    }
}

/*
 * Turns Capabilities flag bits into text layout settings (a horizontal and a vertical alignment
 * code, wrapping and trimming) and passes drawing and measuring on to TextLayout. Wherever a font
 * is null, Control2.DefaultFont is used instead. Measuring methods round the fractional sizes from
 * TextLayout up to whole pixels.
 */
using System;
using System.Drawing;
using Apartments.Models;
using Canvas;
using Controls;
using Launcher;

namespace App
{
    public static class TextPainter
    {
        /// <summary>
        /// Gives alignment code 0, 1 or 2. Write is checked first, so it wins over Execute:
        /// Write|Execute gives 1, Execute alone gives 2 and neither gives 0.
        /// </summary>
        private static int GetHorizontalAlignment(Capabilities options)
        {
            if ((options & Capabilities.Write) != 0)
                return 1;

            return (options & Capabilities.Execute) != 0 ? 2 : 0;
        }

        /// <summary>
        /// Append is checked before Delete, so Append|Delete gives 1, Delete alone gives 2 and
        /// neither gives 0.
        /// </summary>
        private static int GetVerticalAlignment(Capabilities options)
        {
            if ((options & Capabilities.Append) != 0)
                return 1;

            return (options & Capabilities.Delete) != 0 ? 2 : 0;
        }

        /// <summary>
        /// Create turns wrapping off even when Rename asks for it, so Rename|Create does not wrap.
        /// </summary>
        private static bool IsWrapped(Capabilities options) => (options & Capabilities.Rename) != 0 && (options & Capabilities.Create) == 0;

        /// <summary>
        /// Any one of the three flags turns trimming on.
        /// </summary>
        private static bool IsTrimmed(Capabilities options) => (options & (Capabilities.Index | Capabilities.Compress | Capabilities.Backup)) != 0;

        /// <summary>
        /// Draws a simple text to the screen
        /// </summary>
        /// <param name="g"></param>
        /// <param name="text"></param>
        /// <param name="font"></param>
        /// <param name="rect"></param>
        /// <param name="color"></param>
        /// <param name="options"></param>
        public static void DrawText(Graphics2 g, string text, FontSpec font, Rectangle rect, Color color, Capabilities options = Capabilities.Write | Capabilities.Append)
        {
            // Null or empty text draws nothing, so TextLayout never sees it.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // With the default options Write|Append, both alignment codes are 1 and there is no
            // wrapping or trimming.
            TextLayout.DrawString(g, text, font ?? Control2.DefaultFont, color, rect, GetHorizontalAlignment(options), GetVerticalAlignment(options), IsWrapped(options), IsTrimmed(options));
        }

        public static void DrawText(Graphics2 g, string text, FontSpec font, Rectangle rect, Color color, Color backColor, Capabilities options = Capabilities.Write | Capabilities.Append)
        {
            DrawText(g, text, font, rect, color, options);
        }

        /// <summary>
        /// Draws a simple text to the screen
        /// </summary>
        /// <param name="g"></param>
        /// <param name="text"></param>
        /// <param name="font"></param>
        /// <param name="location"></param>
        /// <param name="color"></param>
        /// <param name="options"></param>
        public static void DrawTextAtPoint(Graphics2 g, string text, FontSpec font, Point location, Color color, Capabilities options = Capabilities.None)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            FontSpec usedFont = font ?? Control2.DefaultFont;
            // Width 0 with wrap off measures the text unwrapped, at its natural size.
            SizeF size = TextLayout.MeasureString(text, usedFont, 0f, false);
            // Adds 2 to each measured dimension, so 40x12 text at (5,5) gets the box (5,5,42,14).
            RectangleF layout = new RectangleF(location.X, location.Y, size.Width + 2f, size.Height + 2f);
            TextLayout.DrawString(g, text, usedFont, color, layout, 0, 0, false, false);
        }

        public static void DrawTextAtPoint(Graphics2 g, string text, FontSpec font, Point location, Color color, Color backColor, Capabilities options = Capabilities.None)
        {
            DrawTextAtPoint(g, text, font, location, color, options);
        }

        /// <summary>
        /// Measures text without wrapping.
        /// </summary>
        public static Size MeasureText(string text, FontSpec font)
        {
            // Null text is measured as an empty string. Ceiling rounds up, so 40.2 x 11.5 becomes
            // 41 x 12.
            SizeF size = TextLayout.MeasureString(text ?? "", font ?? Control2.DefaultFont, 0f, false);
            return new Size((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height));
        }

        /// <summary>
        /// Measures text against a maximum size, wrapping it when the options ask for it.
        /// </summary>
        public static Size MeasureTextWithin(string text, FontSpec font, Size maxSize, Capabilities options = Capabilities.None)
        {
            // Wrapping happens only when the options ask for it and the width is above 0 and below
            // 100000. With Rename and width 300, text wraps at 300. With Rename and width 0, or
            // any width of 100000 or more, the text is measured unwrapped at width 0.
            bool wrap = IsWrapped(options) && maxSize.Width > 0 && maxSize.Width < 100000;
            SizeF size = TextLayout.MeasureString(text ?? "", font ?? Control2.DefaultFont, wrap ? maxSize.Width : 0, wrap);
            return new Size((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height));
        }

        public static Size MeasureText(Graphics2 g, string text, FontSpec font) => MeasureText(text, font);

        public static Size MeasureTextWithin(Graphics2 g, string text, FontSpec font, Size maxSize, Capabilities options = Capabilities.None) => MeasureTextWithin(text, font, maxSize, options);
    }
}

/*
 * Fixed layout sizes and spacing values, returned from methods, plus the primary screen's full and
 * visible rectangles, which are fetched again from the native screen list on every call.
 */
using System.Drawing;

namespace App
{
    public static class Metrics {
        public static int Gap() => 10;

        public static int Inset() => 10;

        public static int MaxTextWidth() => 500;

        public static Size BorderSize() => new Size(4, 4);

        public static Size IconSize() => new Size(4, 4);

        public static int BorderWidth() => 3;

        public static int PanelHeight() => 120;

        /// <summary>
        /// With no screens reported, Screen.Primary falls back to a 1440x900 rectangle.
        /// </summary>
        public static Rectangle PrimaryScreenBounds() => Screen.Primary.Bounds();

        public static Rectangle PrimaryWorkingArea() => Screen.Primary.WorkingArea();

        public static int IconPadding() => 22;

        public static Size DotSize() => new Size(1, 1);
    }
}

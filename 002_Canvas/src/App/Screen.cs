using System;
using System.Drawing;
using Apartments.Models;
using Controls;

namespace App
{
    /// <summary>
    /// Convenience helpers for working with NSScreen objects.
    /// </summary>
    public sealed class Screen
    {
        private Rectangle bounds;
        private Rectangle workingArea;
        private bool isPrimary;

        public Rectangle Bounds() => bounds;

        public Rectangle WorkingArea() => workingArea;

        public bool IsPrimary() => isPrimary;

        /* ---- Convert NSScreen → Screen ----------------------------------- */
        private static Screen FromNativeScreen(nint screen, bool primary)
        {
            // Height of the primary screen, used to flip the native bottom-left origin to
            // top-left.
            double primaryHeight = NativeApi.MainScreenHeight();

            RectD frame = NativeApi.SendRect(screen, NativeApi.Selector("frame"));
            RectD visibleFrame = NativeApi.SendRect(screen, NativeApi.Selector("visibleFrame"));

            // A frame at Y 0, height 900, on a 900-high primary screen maps to top 900 - 0 - 900 =
            // 0.
            return new Screen()
            {
                isPrimary = primary,
                bounds = new Rectangle(
                                       (int)frame.X,
                                       (int)(primaryHeight - frame.Y - frame.Height),
                                       (int)frame.Width,
                                       (int)frame.Height),
                workingArea = new Rectangle(
                                            (int)visibleFrame.X,
                                            (int)(primaryHeight - visibleFrame.Y - visibleFrame.Height),
                                            (int)visibleFrame.Width,
                                            (int)visibleFrame.Height)
            };
        }

        /* ---- Public API -------------------------------------------------- */

        /// <summary>All connected screens.</summary>
        public static Screen[] AllScreens()
        {
            // `NSScreen.Screens` returns an Objective-C array of NSScreen objects
            nint screens = NativeApi.Send(NativeApi.GetClass("NSScreen"), NativeApi.Selector("screens"));

            // Number of elements in the ObjC array:
            // `-[NSArray count]` returns unsigned long (NSUInteger)
            int count = screens == IntPtr.Zero ? 0 : (int)NativeApi.SendLong(screens, NativeApi.Selector("count"));

            // With no reported displays, one 1440x900 screen is returned so callers indexing [0]
            // never fail.
            if (count == 0)
            {
                // Fallback: assume a standard laptop screen so that at least one screen is reported.
                return new Screen[] {
                            new Screen {
                               isPrimary = true,
                               bounds = new Rectangle(0, 0, 1440, 900),
                               workingArea = new Rectangle(0, 25, 1440, 900 - 25),
                            },
                        };
            }

            Screen[] result = new Screen[count];

            for (int i = 0; i < count; i++)
            {
                nint screen = NativeApi.Send(screens, NativeApi.Selector("objectAtIndex:"), (nint)i);

                // The first array entry is treated as primary, and all coordinates are flipped
                // against it.
                result[i] = FromNativeScreen(screen, i == 0); // best-effort "primary" detection
            }

            return result;
        }

        /// <summary>The main screen.</summary>
        public static Screen Primary => AllScreens()[0];

        /// <summary>
        /// Finds the screen that contains the given point
        /// (coordinates are top-left-origin).
        /// </summary>
        public static Screen FromPoint(Point point)
        {
            var screens = AllScreens();
            foreach (var screen in screens)
            {
                // Contains excludes the right and bottom edges, so a point there falls to the next
                // screen or the fallback.
                if (screen.Bounds().Contains(point))
                    return screen;
            }

            // Edge-case fallback: return the main screen
            return screens[0];
        }

        /// <summary>
        /// Finds the screen that contains the midpoint of the given rectangle
        /// (coordinates are top-left-origin).
        /// </summary>
        public static Screen FromRectangle(Rectangle rect)
        {
            // Integer division rounds the midpoint down; a width of 5 puts it 2 pixels in.
            Point center = new Point(rect.X + (rect.Width / 2), rect.Y + (rect.Height / 2));

            return FromPoint(center);
        }

        /// <summary>
        /// Finds the screen that contains the midpoint of the given control's root host
        /// (coordinates are top-left-origin).
        /// </summary>
        public static Screen FromControl(Control2 control)
        {
            // A control with no root host is located by a 1x1 rectangle at the origin, usually the
            // primary screen.
            return FromRectangle(control.GetRootHost()?.GetBounds() ?? new Rectangle(0, 0, 1, 1));
        }

        /// <summary>
        /// Native window handle overload: returns the main screen.
        /// </summary>
        public static Screen FromHandle(nint handle)
        {
            // The handle is not used; the primary screen is always returned.
            return AllScreens()[0];
        }

        /// <summary>
        /// Finds the *visible* area of the screen that contains a reference point
        /// (coordinates are top-left-origin).
        /// </summary>
        public static Rectangle WorkingAreaFromPoint(Point point)
        {
            return FromPoint(point).WorkingArea();
        }

        /// <summary>
        /// Finds the *visible* area of the screen that contains the midpoint of a reference control
        /// (coordinates are top-left-origin).
        /// </summary>
        public static Rectangle WorkingAreaFromControl(Control2 control)
        {
            return FromControl(control).WorkingArea();
        }

        /// <summary>
        /// Finds the *full frame* of the screen that contains the midpoint of a reference control
        /// (coordinates are top-left-origin).
        /// </summary>
        public static Rectangle BoundsFromControl(Control2 control)
        {
            return FromControl(control).Bounds();
        }
    }
}

/*
 * Scroll viewport that draws a one-pixel grey outline unless its ScrollMode is Off, then paints
 * the base scrollbar on top. Its default size is 200 by 100, and its preferred size is the content
 * extent from ComputeContentSize, with negative sides raised to zero.
 */
using System;
using System.Drawing;
using Launcher;
using Canvas;
using Controls;
using App.Scrolling;

namespace App.Panels
{
    public class BorderedPanel : ScrollViewport
    {

        public ScrollMode GetBorder()
        {
            return this.border;
        }

        public void SetMargin(ScrollMode border)
        {
            this.border = border;
        }

        protected override Size GetDefaultSize()
        {
            return new Size(200, 100);
        }

        public override Size GetPreferredSizeCore(Size proposedSize)
        {
            Size size = this.ComputeContentSize();
            return new Size(Math.Max(size.Width, 0), Math.Max(size.Height, 0));
        }

        internal override void SetMargin(Graphics2 graphics)
        {
            // Any ScrollMode value other than Off draws the outline. The outline is drawn before
            // the base call so that the scrollbar strip covers its right edge.
            if (this.GetBorder() != ScrollMode.Off)
            {
                using (Pen pen = new Pen(Color.FromArgb(100, 100, 100), 1f))
                {
                    graphics.DrawRectangle(pen, 0, 0, this.GetWidth() - 1, this.GetHeight() - 1);
                }
            }
            base.SetMargin(graphics);
        }

        public BorderedPanel()
        {
        }

        private ScrollMode border;
    }
}

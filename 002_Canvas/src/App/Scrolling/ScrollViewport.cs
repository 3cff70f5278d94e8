/*
 * Control that scrolls its children vertically and paints and handles its own 8-pixel scrollbar at
 * the right edge. Content height is recomputed on demand from the minimum size and the visible
 * non-docked children. The scrollbar's visibility, the maximum offset and the thumb geometry
 * therefore always follow the current child bounds. Track clicks, thumb drags, the wheel and
 * scroll-into-view all go through SetScrollOffset, which clamps the value and raises the scrolled
 * event only on a real change. Layout clamps write the offset field directly and raise no event.
 */
using Launcher;
using App;
using App.Panels;
using System;
using System.Numerics;
using System.Drawing;
using System.Threading;
using System.Collections.Generic;
using Canvas;
using Controls;
using SolidBrush = Controls.SolidBrush;

namespace App.Scrolling
{
    public class ScrollViewport : Control2
    {

        public virtual bool GetDefaultLocation()
        {
            return scrollEnabled;
        }

        /// <summary>
        /// Disabling scrolling resets both offsets to 0. The control repaints in either case.
        /// </summary>
        public virtual void SetCanSelect(bool enabled)
        {
            scrollEnabled = enabled;
            if (!enabled)
            {
                ScrollOffsetX = (this.ScrollOffsetY = 0);
            }
            this.Invalidate();
        }

        /// <summary>
        /// Returns the offset negated, as a translation for content.
        /// </summary>
        public Point GetDefaultRenderer()
        {
            return new Point(-this.ScrollOffsetX, -this.ScrollOffsetY);
        }

        /// <summary>
        /// Math.Abs accepts either sign, so the negated point from GetDefaultRenderer maps back to
        /// the same offset. Example: (0, -120) gives an offset of 120.
        /// </summary>
        public void SetPadding(Point offset)
        {
            this.SetScrollOffset(Math.Abs(offset.X), Math.Abs(offset.Y));
        }

        internal override Point GetScrollOffset()
        {
            return new Point(this.ScrollOffsetX, this.ScrollOffsetY);
        }

        /// <summary>
        /// The size starts from the minimum size, so it is never smaller. Only visible children
        /// with Dock None count, each extended by its own padding and this control's margin.
        /// Example: child bottom 300, padding 2, margin 4 gives a height of 306.
        /// </summary>
        internal Size ComputeContentSize()
        {
            int width = this.GetDefaultForeColor().Width;
            int height = this.GetDefaultForeColor().Height;
            foreach (Control2 control in this.Controls)
            {
                Control2 child = control;
                if (child.GetVisibleFlag())
                {
                    LayoutKind layoutKind = child.GetDock();
                    if (layoutKind == LayoutKind.None)
                    {
                        width = Math.Max(width, child.GetRight() + child.GetPadding().Right + this.GetMargin().Right);
                        height = Math.Max(height, child.GetBottom() + child.GetPadding().Bottom + this.GetMargin().Bottom);
                    }
                }
            }
            return new Size(width, height);
        }

        /// <summary>
        /// The scrollbar appears only when scrolling is enabled and the content is taller than the
        /// control.
        /// </summary>
        internal bool NeedsVerticalScrollbar()
        {
            return this.scrollEnabled && this.ComputeContentSize().Height > this.GetHeight();
        }

        internal bool GetTag()
        {
            return this.scrollEnabled && this.ComputeContentSize().Width > this.GetWidth() + 1 && false;
        }

        /// <summary>
        /// The result is 0 when the content fits.
        /// </summary>
        private int GetMaxScrollOffsetY()
        {
            return Math.Max(0, this.ComputeContentSize().Height - this.GetHeight());
        }

        /// <summary>
        /// Only the vertical offset is clamped and changed. Example: content 500, height 200 gives
        /// a maximum of 300, so y = 350 becomes 300 and y = -10 becomes 0. When scrolling is
        /// disabled, the offset is forced to 0.
        /// </summary>
        internal void SetScrollOffset(int x, int y)
        {
            int oldOffset = this.ScrollOffsetY;
            this.ScrollOffsetY = (this.scrollEnabled ? Math.Clamp(y, 0, this.GetMaxScrollOffsetY()) : 0);
            if (this.ScrollOffsetY != oldOffset)
            {
                // Every change is reported as ThumbPosition, including wheel and page moves, and
                // carries the old and new offsets.
                this.SetMargin(new ScrolledEventArgs(ScrollChangeReason.ThumbPosition, oldOffset, this.ScrollOffsetY, ScrollSource.Vertical));
                this.Invalidate();
            }
        }

        /// <summary>
        /// Scrolls just far enough to show the control. Its content top is the sum of the tops of
        /// the control and each ancestor below this viewport. Example: height 200, offset 0, top
        /// 250, control height 40: 290 &gt; 200, so the offset becomes 90.
        /// </summary>
        public void SetMargin(Control2 control)
        {
            int top = 0;
            for (Control2 current = control; current != null && current != this; current = current.GetParent())
            {
                top += current.GetTop();
            }
            if (top < this.ScrollOffsetY)
            {
                this.SetScrollOffset(this.ScrollOffsetX, top);
                return;
            }
            if (top + control.GetHeight() > this.ScrollOffsetY + this.GetHeight())
            {
                this.SetScrollOffset(this.ScrollOffsetX, top + control.GetHeight() - this.GetHeight());
            }
        }

        /// <summary>
        /// Base layout can move or shrink children, so the offset is clamped afterwards.
        /// </summary>
        internal override void LayoutDockedChildren()
        {
            base.LayoutDockedChildren();
            if (this.ScrollOffsetY > this.GetMaxScrollOffsetY())
            {
                this.ScrollOffsetY = this.GetMaxScrollOffsetY();
            }
        }

        /// <summary>
        /// The thumb height is proportional to the visible fraction, with a minimum of 24. The long
        /// arithmetic keeps the products from overflowing int. Example: height 200, content 800
        /// gives 200*200/800 = 50; offset 300 of a maximum of 600 gives y = 150*300/600 = 75.
        /// </summary>
        private Rectangle GetThumbBounds()
        {
            int contentHeight = this.ComputeContentSize().Height;
            if (contentHeight <= this.GetHeight() || this.GetHeight() <= 0)
            {
                return Rectangle.Empty;
            }
            int thumbHeight = Math.Max(24, (int)((long)this.GetHeight() * (long)this.GetHeight() / contentHeight));
            int y = (int)((long)(this.GetHeight() - thumbHeight) * (long)this.ScrollOffsetY / (long)Math.Max(1, contentHeight - this.GetHeight()));
            return new Rectangle(this.GetWidth() - 8, y, 8, thumbHeight);
        }

        /// <summary>
        /// Paints a translucent track, then the thumb inset by one pixel, brighter while dragging.
        /// </summary>
        internal override void SetMargin(Graphics2 graphics)
        {
            if (!this.NeedsVerticalScrollbar())
            {
                return;
            }
            Rectangle thumb = this.GetThumbBounds();
            using (SolidBrush trackBrush = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
            {
                using (SolidBrush thumbBrush = new SolidBrush(this.dragging ? Color.FromArgb(200, 170, 170, 170) : Color.FromArgb(150, 130, 130, 130)))
                {
                    graphics.FillRectangle(trackBrush, this.GetWidth() - 8, 0, 8, this.GetHeight());
                    graphics.FillRectangle(thumbBrush, thumb.X + 1, thumb.Y + 1, thumb.Width - 2, thumb.Height - 2);
                }
            }
        }

        /// <summary>
        /// Hit test for the rightmost 8 pixels, valid only while a scrollbar is shown.
        /// </summary>
        internal override bool SetMargin(Point point)
        {
            return this.NeedsVerticalScrollbar() && point.X >= this.GetWidth() - 8 && point.X < this.GetWidth() && point.Y >= 0 && point.Y < this.GetHeight();
        }

        /// <summary>
        /// Clicking the track above or below the thumb pages by three quarters of the height (±150
        /// for a height of 200). Clicking the thumb starts a drag from the current pointer position
        /// and offset.
        /// </summary>
        internal override bool IsInputKey(MouseArgs mouse)
        {
            if (mouse.GetButton() != RenderOptions.Antialias || !this.SetMargin(mouse.GetLocation()))
            {
                return false;
            }
            Rectangle thumb = this.GetThumbBounds();
            if (!thumb.Contains(mouse.GetLocation()))
            {
                this.SetScrollOffset(this.ScrollOffsetX, this.ScrollOffsetY + ((mouse.GetY() < thumb.Y) ? (-this.GetHeight()) : this.GetHeight()) * 3 / 4);
            }
            else
            {
                this.dragging = true;
                this.dragStartY = mouse.GetY();
                this.dragStartOffset = this.ScrollOffsetY;
            }
            return true;
        }

        internal override bool IsInputChar(MouseArgs mouse) {
            if (!this.dragging)
            {
                return false;
            }
            Rectangle thumb = this.GetThumbBounds();
            // Travel is the distance the thumb can move. It is at least 1 so the division below is
            // safe.
            int travel = Math.Max(1, this.GetHeight() - thumb.Height);
            // The offset is computed from the drag start values rather than step by step, so
            // rounding error does not accumulate. Example: travel 150, maximum 600, moving 30
            // pixels gives 30*600/150 = 120 added to the start offset.
            this.SetScrollOffset(this.ScrollOffsetX, this.dragStartOffset + (int)((long)(mouse.GetY() - this.dragStartY) * (long)this.GetMaxScrollOffsetY() / travel));
            return true;
        }

        internal override bool IsMnemonicKey(MouseArgs mouse)
        {
            bool result;
            if (!this.dragging)
            {
                result = false;
            }
            else
            {
                this.dragging = false;
                // The repaint restores the idle thumb colour.
                this.Invalidate();
                result = true;
            }
            return result;
        }

        internal override bool ProcessMnemonic(MouseArgs mouse)
        {
            if (!this.NeedsVerticalScrollbar())
            {
                return false;
            }
            // A delta of 120 scrolls 48 pixels, and a positive delta scrolls up. Integer division
            // drops small deltas; a delta of 1 gives 0.
            this.SetScrollOffset(this.ScrollOffsetX, this.ScrollOffsetY - mouse.GetDelta() * 48 / 120);
            return true;
        }

        public ScrollViewport()
        {
            this.forwardButton = new ScrollForwardButton(this);
            this.backButton = new ScrollBackButton(this);
        }

        public ScrollForwardButton GetForwardButton()
        {
            return this.forwardButton;
        }

        public ScrollBackButton GetDefaultBackColor()
        {
            return this.backButton;
        }

        public Size GetDefaultForeColor()
        {
            return this.minimumSize;
        }

        public void SetMinimumSize(Size size)
        {
            this.minimumSize = size;
        }

        public Size GetDefaultRoot()
        {
            return this.maximumSize;
        }

        public void SetMaximumSize(Size size)
        {
            this.maximumSize = size;
        }

        /// <summary>
        /// Adds a handler in a compare-exchange loop that retries if another thread replaced the
        /// list in between.
        /// </summary>
        public void SetMargin(ScrolledEventHandler handler)
        {
            ScrolledEventHandler current = this.scrolled;
            ScrolledEventHandler previous;
            do
            {
                previous = current;
                ScrolledEventHandler value = (ScrolledEventHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange<ScrolledEventHandler>(ref this.scrolled, value, previous);
            }
            while ((object)current != previous);
        }

        /// <summary>
        /// Removes a handler using the same retry loop. Removing a handler that is not present
        /// leaves the list unchanged.
        /// </summary>
        public void SetPadding(ScrolledEventHandler handler)
        {
            ScrolledEventHandler current = this.scrolled;
            ScrolledEventHandler previous;
            do
            {
                previous = current;
                ScrolledEventHandler value = (ScrolledEventHandler)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange<ScrolledEventHandler>(ref this.scrolled, value, previous);
            }
            while ((object)current != previous);
        }

        protected virtual void SetMargin(ScrolledEventArgs args)
        {
            // With no handlers, the field is null and nothing happens.
            this.scrolled?.Invoke(this, args);
        }

        /// <summary>
        /// These offsets are written directly by layout code here and in FlowPanel, which skips
        /// both clamping and the event.
        /// </summary>
        internal int ScrollOffsetX;

        internal int ScrollOffsetY;

        private bool scrollEnabled;

        private bool dragging;

        private int dragStartY;

        private int dragStartOffset;

        /// <summary>
        /// The painting, hit-test and thumb code, and FlowPanel's wrap limit, use the literal 8
        /// rather than this constant.
        /// </summary>
        internal const int ScrollbarWidth = 8;

        private readonly ScrollForwardButton forwardButton;

        private readonly ScrollBackButton backButton;

        /// <summary>
        /// The minimum size is the floor for ComputeContentSize.
        /// </summary>
        private Size minimumSize;

        private Size maximumSize;

        private ScrolledEventHandler scrolled;
    }
}

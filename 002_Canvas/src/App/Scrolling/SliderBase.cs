/*
 * Holds an integer value between a minimum and an effective maximum and draws it as a thumb on a
 * dark track. Mouse presses page by LargeChange or start a drag, drag moves map pixel offsets back
 * to values, and wheel input steps by three SmallChange units. All of these go through ScrollTo,
 * which clamps through SetHeight and raises valueChanged and then scrolled only when the value
 * actually changes.
 */
using Launcher;
using App;
using Controls;
using System;
using System.Drawing;

namespace App.Scrolling {
    /// <summary>트랙바 공통 베이스.</summary>
    public abstract class SliderBase : Control2 {
        public int get_Minimum() { return minimum; }
        public void SetMargin(int newMinimum) { minimum = newMinimum; }

        public int get_Maximum() { return maximum; }
        public void SetPadding(int newMaximum) { maximum = newMaximum; }

        public int get_LargeChange() { return largeChange; }
        public void SetTop(int newLargeChange) { largeChange = newLargeChange; }

        public int get_SmallChange() { return smallChange; }
        public void SetWidth(int newSmallChange) { smallChange = newSmallChange; }

        public void SetMargin(EventHandler handler) { valueChanged += handler; }
        public void SetPadding(EventHandler handler) { valueChanged -= handler; }
        public void SetMargin(ScrolledEventHandler handler) { scrolled += handler; }
        public void SetPadding(ScrolledEventHandler handler) { scrolled -= handler; }

        /// <summary>
        /// With these defaults the range is 0..100, with pages of 10 and steps of 1.
        /// </summary>
        private int maximum = 100;
        private int largeChange = 10;
        private int smallChange = 1;
        private EventHandler valueChanged;
        private ScrolledEventHandler scrolled;

        /// <summary>
        /// The top reachable value leaves room for one page and never falls below the minimum.
        /// Example: 0, 100 and 10 give 100 - 10 + 1 = 91.
        /// </summary>
        private int EffectiveMaximum() { return Math.Max(get_Minimum(), get_Maximum() - get_LargeChange() + 1); }

        private int currentValue;
        private bool dragging;
        private int dragStartY;
        private int dragStartValue;
        private int minimum;

        /// <summary>현재 값.</summary>
        public int GetDefaultBackColor() { return currentValue; }
        /// <summary>
        /// Clamps into get_Minimum()..EffectiveMaximum() and notifies only on a real change.
        /// </summary>
        public void SetHeight(int newValue) {
            int clamped = Math.Clamp(newValue, get_Minimum(), EffectiveMaximum());
            if (clamped == currentValue) { return; }
            currentValue = clamped;
            valueChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }
        /// <summary>
        /// Used by the input handlers; a change also raises scrolled with the old and new values.
        /// </summary>
        private void ScrollTo(int newValue) {
            int oldValue = currentValue;
            SetHeight(newValue);
            if (currentValue != oldValue) { scrolled?.Invoke(this, new ScrolledEventArgs(ScrollChangeReason.c, oldValue, currentValue, ScrollSource.a)); }
        }

        /// <summary>썸(thumb) 사각형.</summary>
        private Rectangle GetThumbBounds() {
            // Thumb height is the page's share of the range, at least 20; Y maps the value over
            // the span onto the free height. Example: height 80 with defaults gives 80*10/101 = 7,
            // raised to 20; value 45 sits at 60*45/91 = 29.
            int range = Math.Max(1, get_Maximum() - get_Minimum() + 1);
            int thumbHeight = Math.Max(20, (int)((long)GetHeight() * get_LargeChange() / range));
            int span = Math.Max(1, EffectiveMaximum() - get_Minimum());
            return new Rectangle(0, (int)((long)(GetHeight() - thumbHeight) * (currentValue - get_Minimum()) / span), GetWidth(), thumbHeight);
        }

        /// <summary>
        /// A press on the thumb starts a drag from the current value; elsewhere it pages by
        /// LargeChange, up or down depending on args.b() against the thumb top.
        /// </summary>
        protected override void SetMargin(MouseArgs args) {
            Rectangle thumb = GetThumbBounds();
            if (thumb.Contains(args.c())) {
                dragging = true;
                dragStartY = args.b();
                dragStartValue = currentValue;
            } else {
                ScrollTo(currentValue + (args.b() < thumb.Y ? -get_LargeChange() : get_LargeChange()));
            }
            base.SetMargin(args);
        }
        /// <summary>
        /// While dragging, turns the change in args.b() into a value delta over the free track
        /// height. Example: 60 free pixels, span 91 and a move of 20 give 20*91/60 = 30.
        /// </summary>
        protected override void OnKeyPress(MouseArgs args) {
            if (dragging) {
                Rectangle thumb = GetThumbBounds();
                ScrollTo(dragStartValue + (int)((long)(args.b() - dragStartY) * (EffectiveMaximum() - get_Minimum()) / Math.Max(1, GetHeight() - thumb.Height)));
            }
            base.OnKeyPress(args);
        }
        protected override void SetPadding(MouseArgs args) { dragging = false; base.SetPadding(args); }
        /// <summary>
        /// Steps three SmallChange units against the sign of args.C(), ignoring its size, and
        /// always reports handled.
        /// </summary>
        internal override bool ProcessMnemonic(MouseArgs args) { ScrollTo(currentValue - Math.Sign(args.C()) * get_SmallChange() * 3); return true; }

        protected override void SetMargin(PaintArgs args) {
            using (SolidBrush background = new SolidBrush(Color.FromArgb(45, 45, 45))) { args.A().FillRectangle(background, 0, 0, GetWidth(), GetHeight()); }
            Rectangle thumb = GetThumbBounds();
            // The thumb is inset 2 pixels horizontally and 1 pixel vertically.
            using (SolidBrush thumbBrush = new SolidBrush(Color.FromArgb(110, 110, 110))) { args.A().FillRectangle(thumbBrush, thumb.X + 2, thumb.Y + 1, thumb.Width - 4, thumb.Height - 2); }
            base.SetMargin(args);
        }
    }
}

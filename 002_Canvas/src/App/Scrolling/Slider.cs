/*
 * A horizontal slider whose value is set by code or by pressing and dragging with the mouse across
 * a track inset 8 px from each side. SetValue is the single path for changes: it clamps into the
 * range, stores the result, raises the value-changed handlers and repaints, and does all of this
 * only when the clamped value differs from the current one. Mouse input maps x onto the range
 * through SetValueFromPosition, which also raises the scrolled handlers after a change, while
 * painting maps the value back to x through GetThumbPosition; both use the same track width.
 */
using System;
using System.Drawing;
using Canvas;
using Controls;
using Launcher;
using SolidBrush = Controls.SolidBrush;

namespace App.Scrolling
{
    /// <summary>
    /// つまみをドラッグして範囲内の値を選択するスライダー。
    /// </summary>
    public class Slider : Control2
    {
        /// <summary>
        /// Horizontal inset of the track from each edge; the usable track width is the control
        /// width minus twice this value.
        /// </summary>
        private const int TrackMargin = 8;

        /// <summary>
        /// 値を保持する変数
        /// </summary>
        private int currentValue;

        /// <summary>
        /// 値の最小値を保持する変数
        /// </summary>
        private int minimum;

        /// <summary>
        /// 値の最大値を保持する変数
        /// </summary>
        private int maximum = 10;

        /// <summary>
        /// 値の増分を保持する変数
        /// </summary>
        private int smallChange = 1;

        /// <summary>
        /// 1 回のキー操作での値の増加を保持する変数
        /// </summary>
        private int largeChange = 1;

        /// <summary>
        /// Value step between tick marks; 0 or less suppresses ticks.
        /// </summary>
        private int tickFrequency = 5;

        /// <summary>
        /// 値を表す目盛りを保持する変数
        /// </summary>
        private Orientation tickStyle = Orientation.Landscape;

        private ToggleState toggleState;

        /// <summary>
        /// つまみを掴んでいるかどうか
        /// </summary>
        private bool dragging;

        /// <summary>
        /// Private events, reached only through the handler methods below.
        /// </summary>
        private event EventHandler valueChanged;

        private event EventHandler scrolled;

        /// <summary>
        /// 値の最小値
        /// </summary>
        public int Minimum()
        {
            return this.minimum;
        }

        /// <summary>
        /// 値の最小値
        /// </summary>
        public void SetMargin(int value)
        {
            this.minimum = value;
            // Raising the minimum past the current value pulls the value up through SetValue,
            // which fires the change handlers.
            bool belowMinimum = this.currentValue < value;
            if (belowMinimum)
            {
                this.SetValue(value);
            }
            this.Invalidate();
        }

        /// <summary>
        /// 値の最大値
        /// </summary>
        public int Maximum()
        {
            return this.maximum;
        }

        /// <summary>
        /// 値の最大値
        /// </summary>
        public void SetPadding(int value)
        {
            this.maximum = value;
            bool aboveMaximum = this.currentValue > value;
            // Lowering the maximum below the current value pulls it down in the same way.
            if (aboveMaximum)
            {
                this.SetValue(value);
            }
            this.Invalidate();
        }

        /// <summary>
        /// 値の増分
        /// </summary>
        public int SmallChange()
        {
            return this.smallChange;
        }

        /// <summary>
        /// 値の増分
        /// </summary>
        public void SetTop(int value)
        {
            this.smallChange = value;
        }

        /// <summary>
        /// 1 回のキー操作での値の増加を保持する変数
        /// </summary>
        public int LargeChange()
        {
            return this.largeChange;
        }

        /// <summary>
        /// 1 回のキー操作での値の増加を保持する変数
        /// </summary>
        public void SetWidth(int value)
        {
            this.largeChange = value;
        }

        public int TickFrequency()
        {
            return this.tickFrequency;
        }

        public void SetHeight(int value)
        {
            this.tickFrequency = value;
        }

        /// <summary>
        /// 値を表す目盛りを保持する変数
        /// </summary>
        public Orientation TickStyle()
        {
            return this.tickStyle;
        }

        /// <summary>
        /// 値を表す目盛りを保持する変数
        /// </summary>
        public void SetMargin(Orientation value)
        {
            this.tickStyle = value;
        }

        public ToggleState GetDefaultForeColor()
        {
            return this.toggleState;
        }

        public void SetMargin(ToggleState value)
        {
            this.toggleState = value;
        }

        /// <summary>
        /// 値が変更されたことを通知するハンドラを登録する
        /// </summary>
        public void SetMargin(EventHandler handler)
        {
            this.valueChanged += handler;
        }

        /// <summary>
        /// 値が変更されたことを通知するハンドラを解除する
        /// </summary>
        public void SetPadding(EventHandler handler)
        {
            this.valueChanged -= handler;
        }

        /// <summary>
        /// スクロールしたときのハンドラを登録する
        /// </summary>
        public void AddDoubleClick(EventHandler handler)
        {
            this.scrolled += handler;
        }

        /// <summary>
        /// スクロールしたときのハンドラを解除する
        /// </summary>
        public void RemoveDoubleClick(EventHandler handler)
        {
            this.scrolled -= handler;
        }

        /// <summary>
        /// Gets the default size of the slider.
        /// </summary>
        protected override Size GetDefaultSize()
        {
            return new Size(104, 45);
        }

        /// <summary>
        /// 値
        /// </summary>
        public int GetDefaultRoot()
        {
            return this.currentValue;
        }

        /// <summary>
        /// 値
        /// </summary>
        public void SetValue(int value)
        {
            // The upper bound is raised to the minimum so Math.Clamp never receives an inverted
            // range, which it rejects; e.g. with range 0..10, a value of 15 stores 10.
            int clamped = Math.Clamp(value, this.minimum, Math.Max(this.minimum, this.maximum));
            bool unchanged = clamped == this.currentValue;
            if (!unchanged)
            {
                this.currentValue = clamped;
                // The value-changed handlers run after the field is stored, so they read the new
                // value.
                this.OnDoubleClick(EventArgs.Empty);
                this.Invalidate();
            }
        }

        /// <summary>
        /// 値の最小値と最大値を設定する
        /// </summary>
        public void SetRange(int minimum, int maximum)
        {
            this.minimum = minimum;
            this.maximum = maximum;
            // Re-applies the current value so it is clamped into the new range, and handlers fire
            // if it moves.
            this.SetValue(this.currentValue);
            this.Invalidate();
        }

        /// <summary>
        /// 値を変更したことを知らせるイベント
        /// </summary>
        protected virtual void OnDoubleClick(EventArgs e)
        {
            // Raises the handlers registered through SetMargin(EventHandler).
            this.valueChanged?.Invoke(this, e);
        }

        /// <summary>
        /// スクロールしたときのイベント
        /// </summary>
        protected virtual void OnMouseMove(EventArgs e)
        {
            // Raises the handlers registered through AddDoubleClick; it is called only for changes
            // made with the mouse.
            this.scrolled?.Invoke(this, e);
        }

        /// <summary>
        /// 現在の値に対応するつまみの位置。
        /// </summary>
        private int GetThumbPosition()
        {
            // An empty or inverted range pins the thumb at the track's left end.
            bool emptyRange = this.maximum <= this.minimum;
            int result;
            if (emptyRange)
            {
                result = TrackMargin;
            }
            else
            {
                // Computed in long so that the product of track width and value offset cannot
                // overflow int; e.g. width 104, range 0..10 and value 5 give 8 + 88 * 5 / 10 = 52.
                result = TrackMargin + (int)((long)(this.GetWidth() - 2 * TrackMargin) * (long)(this.currentValue - this.minimum) / (long)(this.maximum - this.minimum));
            }
            return result;
        }

        /// <summary>
        /// マウスの位置から値を計算する
        /// </summary>
        private void SetValueFromPosition(int x)
        {
            // Mapping needs a positive range and a track wider than zero; otherwise the press or
            // drag leaves the value alone.
            bool cannotMap = this.maximum <= this.minimum || this.GetWidth() <= 2 * TrackMargin;
            if (!cannotMap)
            {
                int previous = this.currentValue;
                // Inverse of the thumb formula, with rounding; e.g. x 52 on width 104 gives 44 *
                // 10 / 88 = 5. Positions beyond the track ends are clamped by SetValue.
                this.SetValue(this.minimum + (int)Math.Round((double)(x - TrackMargin) * (double)(this.maximum - this.minimum) / (double)(this.GetWidth() - 2 * TrackMargin)));
                bool changed = this.currentValue != previous;
                if (changed)
                {
                    // Scrolled handlers fire only when the mouse actually changed the value, after
                    // the value-changed handlers that SetValue already raised.
                    this.OnMouseMove(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// トラックを掴んだときにトラックを掴んだフラグを真にする
        /// </summary>
        protected override void SetMargin(MouseArgs e)
        {
            // Only a button equal to RenderOptions.Antialias starts a drag, and the thumb jumps to
            // the pressed point at once.
            bool isPrimary = e.GetButton() == RenderOptions.Antialias;
            if (isPrimary)
            {
                this.dragging = true;
                this.SetValueFromPosition(e.GetX());
            }
            base.SetMargin(e);
        }

        /// <summary>
        /// トラックを移動時値を変更しつつイベント発行
        /// </summary>
        protected override void OnKeyPress(MouseArgs e)
        {
            // Movement changes the value only between a press that started a drag and the next
            // release.
            bool dragging = this.dragging;
            if (dragging)
            {
                this.SetValueFromPosition(e.GetX());
            }
            base.OnKeyPress(e);
        }

        /// <summary>
        /// トラックを放したときトラックを掴んだフラグを偽にする
        /// </summary>
        protected override void SetPadding(MouseArgs e)
        {
            // Any release ends the drag, whichever button was released.
            this.dragging = false;
            base.SetPadding(e);
        }

        protected override void SetMargin(PaintArgs e)
        {
            Graphics2 graphics = e.GetGraphics();
            // Vertical center of the track, capped at 14 px so that taller controls keep the track
            // near the top; the default height of 45 gives 14.
            int center = Math.Min(this.GetHeight() / 2, 14);
            using (SolidBrush track = new SolidBrush(Color.FromArgb(90, 90, 90)))
            {
                graphics.FillRectangle(track, TrackMargin, center - 2, this.GetWidth() - 2 * TrackMargin, 4);
            }

            var fillColor = Color.FromArgb(0, 120, 215);
            using (SolidBrush fill = new SolidBrush(fillColor))
            {
                // The filled part runs from the track's left end to the thumb position.
                graphics.FillRectangle(fill, TrackMargin, center - 2, this.GetThumbPosition() - TrackMargin, 4);
            }
            // Ticks are drawn only with a tick style other than Unset, a positive range and
            // frequency, and at most 50 intervals; e.g. 0..10 with frequency 5 draws ticks at 0, 5
            // and 10.
            bool drawTicks = this.TickStyle() != Orientation.Unset && this.maximum > this.minimum && this.TickFrequency() > 0 && (this.maximum - this.minimum) / this.TickFrequency() <= 50;
            if (drawTicks)
            {
                using (Pen tickPen = new Pen(Color.FromArgb(110, 110, 110), 1f))
                {
                    for (int tick = this.minimum; tick <= this.maximum; tick += this.TickFrequency())
                    {
                        // Tick x uses the same long arithmetic as the thumb, so ticks line up with
                        // thumb positions.
                        int tickX = TrackMargin + (int)((long)(this.GetWidth() - 2 * TrackMargin) * (long)(tick - this.minimum) / (long)(this.maximum - this.minimum));
                        // Each tick is a short line from 10 to 13 px below the track center.
                        graphics.DrawLine(tickPen, tickX, center + 10, tickX, center + 13);
                    }
                }
            }
            GraphicsState2 previousMode = graphics.GetSmoothingMode();
            graphics.SetSmoothingMode(GraphicsState2.AntiAlias);
            using (SolidBrush thumb = new SolidBrush(this.IsEnabledInHierarchy() ? Color.FromArgb(230, 230, 230) : Color.FromArgb(130, 130, 130)))
            {
                // A 14 px thumb circle centered on the thumb position and the track center, grey
                // when the control is disabled.
                graphics.FillEllipse(thumb, this.GetThumbPosition() - 7, center - 7, 14, 14);
            }
            // Smoothing is restored before base painting.
            graphics.SetSmoothingMode(previousMode);
            base.SetMargin(e);
        }
    }
}

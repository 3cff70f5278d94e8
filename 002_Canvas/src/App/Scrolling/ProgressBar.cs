/*
 * A progress bar that fills a dark background in proportion to where the current value lies
 * between the minimum and maximum. The value setter clamps into the range, while the bound setters
 * only store their value, so a value set earlier is not re-clamped when the range changes.
 */
using System;
using System.Drawing;
using Controls;
using Launcher;
using SolidBrush = Controls.SolidBrush;

namespace App.Scrolling
{
    /// <summary>
    /// 最小値から最大値までの範囲で現在の値を表すプログレスバー。
    /// </summary>
    public class ProgressBar : Control2
    {
        /// <summary>
        /// プログレスバーの現在の値
        /// </summary>
        private int currentValue;

        /// <summary>
        /// 値の最小値
        /// </summary>
        private int minimum;

        /// <summary>
        /// 値の最大値
        /// </summary>
        private int maximum = 100;

        /// <summary>
        /// 値の増分
        /// </summary>
        private int step = 10;

        /// <summary>
        /// 値の最小値
        /// </summary>
        public int Minimum()
        {
            return this.minimum;
        }

        /// <summary>
        /// 値の最小値を設定する
        /// </summary>
        public void SetMargin(int value)
        {
            this.minimum = value;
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
        }

        /// <summary>
        /// 値の増分
        /// </summary>
        public int Step()
        {
            return this.step;
        }

        /// <summary>
        /// 値の増分
        /// </summary>
        public void SetTop(int value)
        {
            this.step = value;
        }

        /// <summary>
        /// 値
        /// </summary>
        public int Value()
        {
            return this.currentValue;
        }

        /// <summary>
        /// 値を設定する
        /// </summary>
        public void SetWidth(int value)
        {
            // Math.Clamp throws when its minimum exceeds its maximum, so the upper bound is raised
            // to at least Minimum; with Maximum below Minimum, every value becomes Minimum.
            this.currentValue = Math.Clamp(value, this.Minimum(), Math.Max(this.Minimum(), this.Maximum()));
            this.Invalidate();
        }

        /// <summary>
        /// Gets the default size of the ProgressBar control.
        /// </summary>
        protected override Size GetDefaultSize()
        {
            return new Size(100, 23);
        }

        protected override void SetMargin(PaintArgs e)
        {
            using (SolidBrush background = new SolidBrush(Color.FromArgb(60, 60, 60)))
            {
                e.GetGraphics().FillRectangle(background, 0, 0, this.GetWidth(), this.GetHeight());
                // Fraction of the range reached, or 0 when the range is empty or inverted, which
                // avoids dividing by zero; e.g. value 30 in 0..100 gives 0.3.
                float ratio = this.Maximum() > this.Minimum() ? (float)(this.currentValue - this.Minimum()) / (float)(this.Maximum() - this.Minimum()) : 0f;
                // A fore color left at the control default draws the bar green; any other set
                // color is used instead.
                bool customColor = !this.GetForeColor().IsEmpty && this.GetForeColor() != Control2.GetDefaultForeColor();
                Color barColor;
                if (customColor)
                {
                    barColor = this.GetForeColor();
                }
                else
                {
                    barColor = Color.FromArgb(76, 175, 80);
                }
                using (SolidBrush bar = new SolidBrush(barColor))
                {
                    // The bar width is the truncated product of width and ratio, e.g. 100 px at
                    // 0.3 gives 30 px.
                    e.GetGraphics().FillRectangle(bar, 0, 0, (int)((float)this.GetWidth() * ratio), this.GetHeight());
                    base.SetMargin(e);
                }
            }

        }
    }
}

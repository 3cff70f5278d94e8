/*
 * A horizontal progress bar whose value is clamped to the minimum-maximum range and drawn as a
 * filled fraction over a dark track.
 */
namespace Widgets;

using System;
using System.Drawing;
using App.Layout;
using Imaging;
using Codes;
using Client;

public class ProgressGauge : ControlBase
{
    private int maximum = 100;

    private int step = 10;

    private int current = 0;

    private int minimum = 0;

    public int GetMinimum()
    {
        return minimum;
    }

    public void SetMinimum(int value)
    {
        minimum = value;
    }

    public int GetMaximum()
    {
        return maximum;
    }

    public void SetMaximum(int value)
    {
        maximum = value;
    }

    public int GetStep()
    {
        return step;
    }

    public void SetStep(int value)
    {
        step = value;
    }

    public int GetValue()
    {
        return current;
    }

    public void SetValue(int value)
    {
        // Math.Max stops Clamp from throwing when the maximum is below the minimum; then the value
        // is pinned to the minimum.
        current = Math.Clamp(value, GetMinimum(), Math.Max(GetMinimum(), GetMaximum()));
        Redraw();
    }

    protected override Size DefaultSize()
    {
        return new Size(100, 23);
    }

    /// <inheritdoc />
    protected override void OnPaint(PaintEventArgs e)
    {
        using (ColorBrush x = new ColorBrush(Color.FromArgb(60, 60, 60)))
        {
            e.Renderer().FillRectangle(x, 0, 0, GetWidth(), GetHeight());
            // Fraction of the range reached; an empty or reversed range draws no fill. With 0 to
            // 100 and value 25 on a 100 px bar the fill is 25 px.
            float num = ((GetMaximum() > GetMinimum()) ? ((float)(current - GetMinimum()) / (float)(GetMaximum() - GetMinimum())) : 0f);
            using ColorBrush brush = new ColorBrush((GetForeColor().IsEmpty || GetForeColor() == ControlBase.GetDefaultForeColor()) ? Color.FromArgb(76, 175, 80) : GetForeColor());
            e.Renderer().FillRectangle(brush, 0, 0, (int)((float)GetWidth() * num), GetHeight());
            base.OnPaint(e);
        }
    }
}

/*
 * A horizontal slider with an integer value kept between minimum and maximum. Every value change
 * goes through SetValue, which clamps, raises ValueChanged only on a real change and redraws.
 * Left-button drags map the pointer x to a value through SetValueFromPosition, which also raises
 * Scrolled when the value moved. Drawing and hit-testing share the same mapping: the track runs
 * from 8 px to width minus 8 px.
 */
namespace Widgets;

using System;
using System.Drawing;
using App.Layout;
using Imaging;
using Codes;
using Client;
using Pen = App.Layout.Pen;

public class SliderBar : ControlBase
{
    private int current = 0;

    private int minimum;

    private int maximum = 10;

    private int smallChange = 1;

    private int largeChange = 1;

    private int tickFrequency = 5;

    /// <summary>
    /// True between a left-button press and the next button release; mouse moves only change the
    /// value while it is set.
    /// </summary>
    private bool dragging = false;

    private const int ThumbMargin = 8;

    private ScrollMode orientation = ScrollMode.BottomRight;

    private TrackStyle trackStyle;

    public event EventHandler ValueChanged;

    public event EventHandler Scrolled;

    public int GetMinimum()
    {
        return minimum;
    }

    public void SetMinimum(int value)
    {
        minimum = value;
        // Raising the minimum above the current value pulls the value up, which raises
        // ValueChanged.
        if (current < value)
        {
            SetValue(value);
        }
        Redraw();
    }

    public int GetMaximum()
    {
        return maximum;
    }

    public void SetMaximum(int value)
    {
        maximum = value;
        if (current > value)
        {
            SetValue(value);
        }
        Redraw();
    }

    public int GetSmallChange()
    {
        return smallChange;
    }

    public void SetSmallChange(int value)
    {
        smallChange = value;
    }

    public int GetLargeChange()
    {
        return largeChange;
    }

    public void SetLargeChange(int value)
    {
        largeChange = value;
    }

    public int GetTickFrequency()
    {
        return tickFrequency;
    }

    public void SetTickFrequency(int value)
    {
        tickFrequency = value;
    }

    public ScrollMode GetOrientation()
    {
        return orientation;
    }

    public void SetOrientation(ScrollMode value)
    {
        orientation = value;
    }

    public TrackStyle GetTrackStyle()
    {
        return trackStyle;
    }

    public void SetTrackStyle(TrackStyle value)
    {
        trackStyle = value;
    }

    protected override Size DefaultSize()
    {
        return new Size(104, 45);
    }

    public int GetValue()
    {
        return current;
    }

    public void SetValue(int value)
    {
        // Math.Max guards Clamp against a maximum below the minimum; the value then sits at the
        // minimum.
        int num = Math.Clamp(value, minimum, Math.Max(minimum, maximum));
        if (num != current)
        {
            current = num;
            RaiseValueChanged(EventArgs.Empty);
            Redraw();
        }
    }

    public void SetRange(int minimumValue, int maximumValue)
    {
        // Both bounds are stored before reclamping, so the range can be moved in one step without
        // a transient clamp against half-updated bounds.
        minimum = minimumValue;
        maximum = maximumValue;
        SetValue(current);
        Redraw();
    }

    protected virtual void RaiseValueChanged(EventArgs e)
    {
        ValueChanged?.Invoke(this, e);
    }

    protected virtual void RaiseScrolled(EventArgs e)
    {
        Scrolled?.Invoke(this, e);
    }

    private int GetThumbPosition()
    {
        // An empty or reversed range parks the thumb at the left margin and avoids dividing by
        // zero.
        if (maximum <= minimum)
        {
            return 8;
        }
        // Linear map over width minus 16 px, computed in long to avoid overflow; width 104, range
        // 0 to 10, value 5 gives 8 + 88*5/10 = 52.
        return 8 + (int)((long)(GetWidth() - 16) * (long)(current - minimum) / (maximum - minimum));
    }

    private void SetValueFromPosition(int position)
    {
        // Needs a real range and a track wider than zero, or the division below would fail.
        if (maximum > minimum && GetWidth() > 16)
        {
            int num = current;
            // Inverse of the thumb mapping with rounding; position 52 on that same slider gives
            // round(44*10/88) = 5.
            SetValue(minimum + (int)Math.Round((double)(position - 8) * (double)(maximum - minimum) / (double)(GetWidth() - 16)));
            // ValueChanged was already raised by SetValue; Scrolled marks that the change came
            // from the pointer.
            if (current != num)
            {
                RaiseScrolled(EventArgs.Empty);
            }
        }
    }

    /// <inheritdoc />
    protected override void OnMouseDown(PointerEventArgs e)
    {
        if (e.Button() == MouseButtons.Left)
        {
            dragging = true;
            // A press jumps the value to the pointer before any drag starts.
            SetValueFromPosition(e.X());
        }
        base.OnMouseDown(e);
    }

    /// <inheritdoc />
    protected override void OnMouseMove(PointerEventArgs e)
    {
        if (dragging)
        {
            SetValueFromPosition(e.X());
        }
        base.OnMouseMove(e);
    }

    /// <inheritdoc />
    protected override void OnMouseUp(PointerEventArgs e)
    {
        // Any button release ends the drag, not only the left one.
        dragging = false;
        base.OnMouseUp(e);
    }

    /// <inheritdoc />
    protected override void OnPaint(PaintEventArgs e)
    {
        Canvas canvas = e.Renderer();
        // Vertical centre of the track: half the height, capped at 14; the default height 45 gives
        // 14.
        int num = Math.Min(GetHeight() / 2, 14);
        using (ColorBrush x = new ColorBrush(Color.FromArgb(90, 90, 90)))
        {
            canvas.FillRectangle(x, 8, num - 2, GetWidth() - 16, 4);
        }
        using (ColorBrush x2 = new ColorBrush(Color.FromArgb(0, 120, 215)))
        {
            // The part of the track left of the thumb is filled in blue.
            canvas.FillRectangle(x2, 8, num - 2, GetThumbPosition() - 8, 4);
        }
        // Ticks are spaced by the tick frequency, and are drawn only when there are at most 50
        // intervals.
        if (GetOrientation() != ScrollMode.None && maximum > minimum && GetTickFrequency() > 0 && (maximum - minimum) / GetTickFrequency() <= 50)
        {
            using Pen squarePen = new Pen(Color.FromArgb(110, 110, 110), 1f);
            for (int i = minimum; i <= maximum; i += GetTickFrequency())
            {
                int num2 = 8 + (int)((long)(GetWidth() - 16) * (long)(i - minimum) / (maximum - minimum));
                // Each tick is a 3 px line placed 10 px below the track centre, using the same
                // mapping as the thumb.
                canvas.DrawLine(squarePen, num2, num + 10, num2, num + 13);
            }
        }
        AntialiasMode state = canvas.Antialias();
        canvas.Antialias(AntialiasMode.HighQuality);
        using (ColorBrush x3 = new ColorBrush((!GetEnabled()) ? Color.FromArgb(130, 130, 130) : Color.FromArgb(230, 230, 230)))
        {
            // The 14 px thumb is centred on the thumb position and the track centre.
            canvas.FillEllipse(x3, GetThumbPosition() - 7, num - 7, 14, 14);
        }
        canvas.Antialias(state);
        base.OnPaint(e);
    }
}

/*
 * Keeps an integer value between the minimum and an effective maximum that leaves room for one
 * page, and draws it as a vertical thumb on a dark track. Every user change, from a thumb drag, a
 * track click or the wheel, goes through OnScroll and then ApplyValue, which clamp the value and
 * raise ValueChanged and then Scroll only when the value actually moves.
 */
using System;
using System.Drawing;
using App.Layout;
using Codes;
using Imaging;

namespace Widgets;

/// <summary>
/// Flat owner-drawn scroll bar style control: a track with a draggable thumb.
/// </summary>
public abstract class TrackBarBase : ControlBase
{
	private int _value;
	private bool _thumbDragging;
	private int _thumbDragStartPoint;
	private int _thumbDragStartValue;
	private int _minimum;
	private int _maximum = 100;
	private int _largeChange = 10;
	private int _smallChange = 1;

	public event EventHandler ValueChanged;

	public event ScrollEventHandler Scroll;

	public int GetMinimum()
	{
		return _minimum;
	}

	public void SetMinimum(int value)
	{
		_minimum = value;
	}

	public int GetMaximum()
	{
		return _maximum;
	}

	public void SetMaximum(int value)
	{
		_maximum = value;
	}

	public int GetLargeChange()
	{
		return _largeChange;
	}

	public void SetLargeChange(int value)
	{
		_largeChange = value;
	}

	public int GetSmallChange()
	{
		return _smallChange;
	}

	public void SetSmallChange(int value)
	{
		_smallChange = value;
	}

	/// <summary>
	/// The largest usable value — accounts for the viewport that a page of scrolling must
	/// still show (<c>Maximum - LargeChange + 1</c>), never below the minimum.
	/// </summary>
	private int EffectiveMax()
	{
		return Math.Max(GetMinimum(), GetMaximum() - GetLargeChange() + 1);
	}

	public int GetValue()
	{
		return _value;
	}

	public void ApplyValue(int value)
	{
		// Example: with minimum 0, maximum 100 and large change 10 the highest value accepted is
		// 91.
		int num = Math.Clamp(value, GetMinimum(), EffectiveMax());
		if (num != _value)
		{
			_value = num;
			this.ValueChanged?.Invoke(this, EventArgs.Empty);
			Invalidate();
		}
	}

	/// <summary>
	/// Scroll carries the old and new values and follows the ValueChanged raised inside ApplyValue.
	/// </summary>
	private void OnScroll(int newValue)
	{
		int value = _value;
		ApplyValue(newValue);
		if (_value != value)
		{
			this.Scroll?.Invoke(this, new RequestEventArgs(Status.Zeta, value, _value, ScrollOrientation.VerticalScroll));
		}
	}

	/// <summary>
	/// Example: height 80, range 0..100, large change 10: thumb max(20, 800 / 101 = 7) = 20 pixels;
	/// value 45 of 91 puts its top at 60 * 45 / 91 = 29.
	/// </summary>
	private Rectangle GetThumbRect()
	{
		int num = Math.Max(1, GetMaximum() - GetMinimum() + 1);
		int num2 = Math.Max(20, (int)((long)Height * (long)GetLargeChange() / num));
		int num3 = Math.Max(1, EffectiveMax() - GetMinimum());
		int num4 = (int)((long)(Height - num2) * (long)(_value - GetMinimum()) / num3);
		return new Rectangle(0, num4, Width, num2);
	}

	protected override void OnMouseDown(PointerEventArgs e)
	{
		Rectangle thumbRect = GetThumbRect();
		if (thumbRect.Contains(e.Location))
		{
			_thumbDragging = true;
			_thumbDragStartPoint = e.Y;
			_thumbDragStartValue = _value;
		}
		else
		{
			// A click off the thumb pages by LargeChange toward the click.
			OnScroll(_value + ((!(e.Y < thumbRect.Y)) ? GetLargeChange() : (-GetLargeChange())));
		}
		base.OnMouseDown(e);
	}

	protected override void OnMouseMove(PointerEventArgs e)
	{
		if (_thumbDragging)
		{
			Rectangle thumbRect = GetThumbRect();
			// Maps pointer movement across the free track length onto the usable value range,
			// relative to the value when the drag began.
			OnScroll(_thumbDragStartValue + (int)((long)(e.Y - _thumbDragStartPoint) * (long)(EffectiveMax() - GetMinimum()) / Math.Max(1, Height - thumbRect.Height)));
		}
		base.OnMouseMove(e);
	}

	protected override void OnMouseUp(PointerEventArgs e)
	{
		_thumbDragging = false;
		base.OnMouseUp(e);
	}

	internal override bool HandleMouseWheel(PointerEventArgs e)
	{
		// Each wheel event moves three small changes whatever the delta size; a positive delta
		// lowers the value.
		OnScroll(_value - Math.Sign(e.Delta) * GetSmallChange() * 3);
		return true;
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		using (ColorBrush brush = new ColorBrush(Color.FromArgb(45, 45, 45)))
		{
			e.Renderer.FillRectangle(brush, 0, 0, Width, Height);
		}
		Rectangle thumbRect = GetThumbRect();
		using (ColorBrush brush2 = new ColorBrush(Color.FromArgb(110, 110, 110)))
		{
			e.Renderer.FillRectangle(brush2, thumbRect.X + 2, thumbRect.Y + 1, thumbRect.Width - 4, thumbRect.Height - 2);
		}
		base.OnPaint(e);
	}
}

/*
 * Mouse event data: the button, the click count, the position and the wheel delta, all fixed at
 * construction. Location builds a new Point from X and Y on each read. Handled is the only mutable
 * member, a public field, and Toggled reads it. The short-named and Get-prefixed methods return
 * the same values as the matching properties.
 */
using System;
using System.Drawing;

namespace Codes;

public class PointerEventArgs : EventArgs
{
	private readonly MouseButtons button;

	private readonly int clicks;

	private readonly int x;

	private readonly int y;

	private readonly int delta;

	public MouseButtons Button => this.button;

	public int Clicks => this.clicks;

	public int X => this.x;

	public int Y => this.y;

	public int Delta => this.delta;

	public Point Location => new Point(this.X, this.Y);
	/// <summary>
	/// Handled is a public field rather than a property, so handlers write it directly.
	/// </summary>
	public bool Handled;
	/// <summary>
	/// B returns X, b returns Y, c returns Location and C returns Delta.
	/// </summary>
	public int B() => this.x;
	public int b() => this.y;
	public Point c() => this.Location;
	public int C() => this.delta;
	public MouseButtons GetButton() => this.button;
	public MouseButtons Buttons() => this.button;
	public int GetX() => this.x;
	public int GetY() => this.y;
	public int GetDelta() => this.delta;
	public Point GetLocation() => this.Location;
	public bool Toggled() => this.Handled;

	public PointerEventArgs(MouseButtons button, int numClicks, int x, int y, int delta)
	{
		this.button = button;
		this.clicks = numClicks;
		this.x = x;
		this.y = y;
		this.delta = delta;
	}
}

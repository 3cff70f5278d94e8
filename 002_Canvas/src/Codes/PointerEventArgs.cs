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

	/// <summary>
	/// A new Point is built from X and Y on every read.
	/// </summary>
	public Point Location => new Point(this.X, this.Y);

	/// <summary>
	/// Values are stored unchecked, so zero or negative clicks and coordinates pass through.
	/// </summary>
	public PointerEventArgs(MouseButtons button, int numClicks, int x, int y, int delta)
	{
		this.button = button;
		this.clicks = numClicks;
		this.x = x;
		this.y = y;
		this.delta = delta;
	}
}

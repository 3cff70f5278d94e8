/*
 * Paint event data made of a fixed renderer and the bounds to paint. Renderer, A, GetGraphics and
 * Graphics all return the same renderer object.
 */
using System;
using System.Drawing;

namespace Codes;

public class PaintEventArgs : EventArgs, IDisposable
{
	private readonly Canvas.Graphics2 renderer;

	private readonly Rectangle bounds;

	public Canvas.Graphics2 Renderer => this.renderer;

	public Rectangle Bounds => this.bounds;
	public Canvas.Graphics2 A() => this.renderer;
	public Canvas.Graphics2 GetGraphics() => this.renderer;
	public Canvas.Graphics2 Graphics() => this.renderer;

	public PaintEventArgs(Canvas.Graphics2 context, Rectangle rect)
	{
		this.renderer = context;
		this.bounds = rect;
	}

	/// <summary>
	/// Dispose does nothing here, so disposing the event data leaves the supplied renderer usable.
	/// </summary>
	public void Dispose()
	{
	}
}

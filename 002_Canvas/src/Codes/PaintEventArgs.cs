using System;
using System.Drawing;
using Client;

namespace Codes;

public class PaintEventArgs : EventArgs, IDisposable
{
	private readonly Client.Canvas renderer;

	private readonly Rectangle bounds;

	public Client.Canvas Renderer => this.renderer;

	public Rectangle Bounds => this.bounds;

	public PaintEventArgs(Client.Canvas context, Rectangle rect)
	{
		this.renderer = context;
		this.bounds = rect;
	}

	/// <summary>
	/// Does nothing; the Canvas passed in is neither owned nor disposed here.
	/// </summary>
	public void Dispose()
	{
	}
}

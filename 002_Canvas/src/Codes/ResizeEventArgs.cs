/*
 * Resize event data. The owning Canvas and Total are fixed, while Current and Previous can be
 * changed by handlers.
 */
using System;
using Client;

namespace Codes;

public class ResizeEventArgs : EventArgs
{
	private readonly Canvas owner;

	private readonly int total;

	private int current;

	private int previous;

	public Canvas Owner => this.owner;

	public int Total => this.total;

	public int Current
	{
		get => this.current;
		set => this.current = value;
	}

	public int Previous
	{
		get => this.previous;
		set => this.previous = value;
	}

	/// <summary>
	/// Previous is not set here, so it starts at zero until a handler assigns it.
	/// </summary>
	public ResizeEventArgs(Canvas context, int total, int current)
	{
		this.owner = context;
		this.total = total;
		this.Current = current;
	}
}

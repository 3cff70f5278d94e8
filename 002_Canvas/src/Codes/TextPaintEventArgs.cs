/*
 * Event data for drawing text inside a Canvas, carrying the font, target area, indent, item state
 * and colors. Render only fills the background: it picks a fixed dark gray when State has the
 * Selected flag and BackColor otherwise, then paints Bounds through the Canvas. Font, Indent and
 * ForeColor are left to callers to draw the text itself.
 */
using System;
using System.Drawing;
using App.Layout;
using Client;
using Imaging;

namespace Codes;

public class TextPaintEventArgs : EventArgs
{
	private readonly Canvas renderer;

	private readonly Font font;

	public Font Font => this.font;

	private readonly Rectangle bounds;

	private readonly int indent;

	/// <summary>
	/// ItemState is used as a set of flags; Render tests only its Selected bit.
	/// </summary>
	private readonly ItemState state;

	private readonly Color foreColor;

	private readonly Color backColor;

	public Canvas Renderer => this.renderer;

	public Rectangle Bounds => this.bounds;

	public int Indent => this.indent;

	public ItemState State => this.state;

	public Color ForeColor => this.foreColor;

	public Color BackColor => this.backColor;

	public TextPaintEventArgs(Canvas context, Font font, Rectangle textArea, int indent, ItemState state, Color foreColor, Color backColor)
	{
		this.renderer = context;
		this.font = font;
		this.bounds = textArea;
		this.indent = indent;
		this.state = state;
		this.foreColor = foreColor;
		this.backColor = backColor;
	}

	public void Render()
	{
		using ColorBrush brush = new ColorBrush(((this.State & ItemState.Selected) != 0) ? Color.FromArgb(60, 60, 60) : this.BackColor);
		// Only the background is filled here; no text is drawn.
		this.Renderer.FillRectangle(brush, this.Bounds);
	}

	public void Complete()
	{
	}
}

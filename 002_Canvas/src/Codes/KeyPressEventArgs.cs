/*
 * Event data for a single typed character. Handlers can replace KeyChar or set Handled.
 */
using System;

namespace Codes;

public class KeyPressEventArgs : EventArgs
{
	private char keyChar;

	private bool handled;

	public char KeyChar
	{
		get => this.keyChar;
		set => this.keyChar = value;
	}

	public bool Handled
	{
		get => this.handled;
		set => this.handled = value;
	}

	/// <summary>
	/// a returns the same flag that Handled exposes.
	/// </summary>
	public bool a() => this.handled;

	public KeyPressEventArgs(char keyChar)
	{
		this.KeyChar = keyChar;
	}
}

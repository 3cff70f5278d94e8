/*
 * Event data for a key press or release, built from one combined KeyCategory value. The getters
 * split that value into the key code and the modifier bits and test the Control, Shift and Alt
 * flags. Handled and SuppressKeyPress are the only settable state, and the short-named methods
 * read or set the same fields.
 */
using System;

namespace Codes;

public class KeyStateEventArgs : EventArgs
{
	private readonly KeyCategory key;

	private bool handled;

	private bool suppressKeyPress;

	public KeyCategory Modifiers => this.key;

	public KeyCategory KeyCode => this.Modifiers & KeyCategory.KeyCodeMask;

	/// <summary>
	/// ModifierMask keeps only the modifier bits, the counterpart of the KeyCodeMask split in
	/// KeyCode.
	/// </summary>
	public KeyCategory ExtendedKeys => this.Modifiers & KeyCategory.ModifierMask;

	public int KeyValue => (int)this.KeyCode;

	/// <summary>
	/// Tests one flag in the full value, so the result does not depend on which key was pressed.
	/// </summary>
	public bool HasControl => (this.Modifiers & KeyCategory.Control) != 0;

	public bool HasShift => (this.Modifiers & KeyCategory.Shift) != 0;

	public bool HasAlt => (this.Modifiers & KeyCategory.Alt) != 0;
	/// <summary>
	/// a matches KeyCode, d reads Handled, A sets Handled and E reads SuppressKeyPress.
	/// </summary>
	public KeyCategory a() => this.KeyCode;
	public bool d() => this.handled;
	public void A(bool v) => this.handled = v;
	public bool E() => this.suppressKeyPress;

	public bool Handled
	{
		get => this.handled;
		set => this.handled = value;
	}

	public bool SuppressKeyPress
	{
		get => this.suppressKeyPress;
		set => this.suppressKeyPress = value;
	}

	public KeyStateEventArgs(KeyCategory key)
	{
		this.key = key;
	}
}

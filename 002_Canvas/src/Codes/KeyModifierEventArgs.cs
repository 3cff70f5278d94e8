/*
 * Event data for a key with modifiers. The full KeyCategory value is fixed at construction, and
 * only the Handled flag can change afterwards.
 */
using System;

namespace Codes;

public class KeyModifierEventArgs : EventArgs
{
	private readonly KeyCategory key;

	private bool handled;

	public KeyCategory Modifiers => this.key;

	/// <summary>
	/// Masking with KeyCodeMask drops the modifier bits and keeps only the key part of the combined
	/// value.
	/// </summary>
	public KeyCategory KeyCode => this.Modifiers & KeyCategory.KeyCodeMask;

	public bool Handled
	{
		get => this.handled;
		set => this.handled = value;
	}

	public KeyModifierEventArgs(KeyCategory key)
	{
		this.key = key;
	}
}

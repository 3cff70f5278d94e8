/*
 * Event data that carries a single CloseKind value, fixed when the object is built and read back
 * through GetTarget.
 */
using System;
using Codes;

namespace App.Layout;

public class SelectionEventArgs : EventArgs
{
	private readonly CloseKind target;

	public CloseKind GetTarget() => this.target;

	public SelectionEventArgs(CloseKind eventClass)
	{
		this.target = eventClass;
	}
}

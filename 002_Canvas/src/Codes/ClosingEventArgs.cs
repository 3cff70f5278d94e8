/*
 * Cancelable event data that pairs a fixed CloseKind with a Cancel flag whose starting value is
 * set by the caller.
 */
using System.ComponentModel;

namespace Codes;

public class ClosingEventArgs : CancelEventArgs
{
	private readonly CloseKind host;

	public CloseKind Host => this.host;

	public ClosingEventArgs(CloseKind obj, bool cancel)
		: base(cancel)
	{
		this.host = obj;
	}
}

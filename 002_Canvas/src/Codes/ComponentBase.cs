/*
 * Holds a single native handle that only AssignHandle and Reset can change. The global alias lets
 * the whole project use the NativeWindow name for this class.
 */
global using NativeWindow = Codes.ComponentBase;
using System;

namespace Codes;

public class ComponentBase
{
	private nint handle;

	public nint Handle
	{
		get
		{
			return this.handle;
		}
		private set
		{
			this.handle = value;
		}
	}

	public void AssignHandle(nint value)
	{
		this.Handle = value;
	}

	public virtual void Reset()
	{
		// Reset puts the handle back to zero, the same value a new instance starts with.
		this.Handle = IntPtr.Zero;
	}

	protected virtual void OnStateChanged(ref NativeHandles appkitEvent)
	{
	}

	public void ApplyState(ref NativeHandles appkitEvent)
	{
	}
}

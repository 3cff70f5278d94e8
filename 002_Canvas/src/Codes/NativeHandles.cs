/*
 * A mutable value type that groups a view handle, a parent handle, a context handle, a target
 * handle and an integer flags field. The global alias lets the project refer to it as
 * CreateParams. Because it is a struct, ComponentBase takes it by ref so that callers share one
 * copy.
 */
global using CreateParams = Codes.NativeHandles;
namespace Codes;

public struct NativeHandles
{
	private nint viewHandle;

	private int flags;

	private nint parentHandle;

	private nint contextHandle;

	private nint targetHandle;

	public nint ViewHandle
	{
		// A readonly getter can be called through a readonly reference without the compiler making
		// a defensive copy of the struct.
		readonly get => this.viewHandle;
		set => this.viewHandle = value;
	}

	public int Flags
	{
		readonly get => this.flags;
		set => this.flags = value;
	}

	public nint ParentHandle
	{
		readonly get => this.parentHandle;
		set => this.parentHandle = value;
	}

	public nint ContextHandle
	{
		readonly get => this.contextHandle;
		set => this.contextHandle = value;
	}

	public nint TargetHandle
	{
		readonly get => this.targetHandle;
		set => this.targetHandle = value;
	}
}

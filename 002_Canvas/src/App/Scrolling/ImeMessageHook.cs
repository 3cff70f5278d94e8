namespace App.Scrolling;

using Controls;
using Launcher;
using System;

/// <summary>
/// Listens to the IME messages of a control and reports when a composition changes or ends.
/// </summary>
public sealed class ImeMessageHook : NativeWindow, IDisposable
{
	private const Int32 WM_IME_STARTCOMPOSITION = 0x010D;
	private const Int32 WM_IME_ENDCOMPOSITION = 0x010E;
	private const Int32 WM_IME_COMPOSITION = 0x010F;

	private readonly Control2 _control;
	private readonly Action _onCompositionChanged;

	/// <summary>Whether an IME composition is in progress.</summary>
	public Boolean IsComposing { get; private set; }

	public ImeMessageHook(Control2 control, Action onCompositionChanged)
	{
		_control = control;
		_onCompositionChanged = onCompositionChanged;
		AssignHandle(control.GetHandle());
	}

	protected override void OnStateChanged(ref CreateParams message)
	{
		// IsComposing is set before the base handler runs, so code reacting to the start message
		// already sees a composition in progress.
		if (message.Flags == WM_IME_STARTCOMPOSITION)
		{
			IsComposing = true;
		}
		base.OnStateChanged(ref message);
		// IsComposing is cleared only after the base handler, so handling of the end message still
		// sees it as true.
		if (message.Flags == WM_IME_ENDCOMPOSITION)
		{
			IsComposing = false;
		}
		if (message.Flags == WM_IME_COMPOSITION || message.Flags == WM_IME_ENDCOMPOSITION)
		{
			// Exceptions are swallowed so the message handler never throws back into the message
			// loop.
			try
			{
				if (_control.IsHostActive())
				{
					_control.SetPadding(_onCompositionChanged);
				}
			}
			catch
			{
			}
		}
	}

	public void Dispose()
	{
		// Releasing can fail if the handle is already gone; Dispose must not throw.
		try
		{
			Reset();
		}
		catch
		{
		}
	}
}

/*
 * Wraps the Cocoa cursor and mouse APIs through ObjCRuntime messages. Each instance stores the
 * name of an NSCursor class selector, and SetCursor uses that name to fetch the cursor and make it
 * current. The shared Instance starts as Theme.DefaultCursor and can be swapped freely.
 */
using System;
using System.Drawing;
using Models;

namespace Codes;

public sealed class CursorManager
{
	private static CursorManager instance = Theme.DefaultCursor;

	/// <summary>
	/// The name of the NSCursor class method that returns the cursor object; SetCursor passes it to
	/// GetSelector.
	/// </summary>
	internal readonly string SelectorName;

	public static CursorManager Instance
	{
		get
		{
			return CursorManager.instance;
		}
		set
		{
			CursorManager.instance = value;
		}
	}

	public static Point MouseLocation
	{
		get
		{
			// Cocoa places the origin at the bottom-left of the screen, with Y growing upward.
			CGPoint location = ObjCRuntime.SendPoint(ObjCRuntime.GetClass("NSEvent"), ObjCRuntime.GetSelector("mouseLocation"));
			// This flips Y so the origin is at the top-left. With a screen height of 900, a Y of
			// 100.4 gives 799.6, which rounds to 800; Math.Round sends exact .5 values to the even
			// neighbour.
			return new Point((int)Math.Round(location.X), (int)Math.Round(ObjCRuntime.MainScreenHeight() - location.Y));
		}
		set
		{
		}
	}

	public static void Show()
	{
	}

	public static void Hide()
	{
	}

	internal CursorManager(string name)
	{
		this.SelectorName = name;
	}

	internal void SetCursor()
	{
		// The inner call returns the NSCursor object for SelectorName, and sending "set" to that
		// object makes it the active cursor.
		ObjCRuntime.Send(ObjCRuntime.SendPointer(ObjCRuntime.GetClass("NSCursor"), ObjCRuntime.GetSelector(this.SelectorName)), ObjCRuntime.GetSelector("set"));
	}
}

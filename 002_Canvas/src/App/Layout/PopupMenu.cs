/*
 * Builds a fresh native NSMenu from the item collection each time the popup is shown, runs it,
 * then reports how it was dismissed. ShowCore raises the cancellable Opening event and calls
 * BuildNativeMenu, which walks the items recursively and registers a click callback for each item
 * in MenuActionTarget.Actions under a new tag. After the native popup returns, those tags are
 * removed and Dismissed and Closed fire. The _itemClicked flag links the callbacks to ShowCore's
 * choice of dismiss reason. MenuSource is an abstract builder whose BuildDefault calls Build with
 * a null host.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Codes;
using Controls;
using Font = App.FontSpec;

namespace App.Layout {
	/// <summary>Popup menu shown through the native macOS NSMenu.</summary>
	public class PopupMenu : IDisposable {
		private readonly MenuItemCollection _items = new MenuItemCollection();
		private bool   _isVisible = true;
		private bool   _isActive, _isLocked;
		private Color  _highlightColor, _borderColor;
		private Font   _renderer;
		private MenuStyle _appearance;
		private Padding _palette;
		private bool   _isEnabled = true;
		private bool   _isTopmost = true;
		private object _userData;
		private Size   _minimumSize;
		private bool   _isOpening;
		private bool   _isClosing;
		private ControlBase _anchor;
		private Point  _location;
		private Size   _preferredSize;
		/// <summary>
		/// Cleared before the popup and set by any item callback; read once the popup returns to
		/// choose ItemClicked over AppClicked.
		/// </summary>
		private bool   _itemClicked;

		public MenuItemCollection Items { get { return _items; } }
		public bool IsVisible { get { return _isVisible; } set { _isVisible = value; } }
		public bool IsActive { get { return _isActive; } set { _isActive = value; } }
		public bool IsLocked { get { return _isLocked; } set { _isLocked = value; } }
		public Color HighlightColor { get { return _highlightColor; } set { _highlightColor = value; } }
		public Color BorderColor { get { return _borderColor; } set { _borderColor = value; } }
		public Font Renderer { get { return _renderer; } set { _renderer = value; } }
		public MenuStyle Appearance { get { return _appearance; } set { _appearance = value; } }
		public Padding Palette { get { return _palette; } set { _palette = value; } }
		public bool IsEnabled { get { return _isEnabled; } set { _isEnabled = value; } }
		public bool IsTopmost { get { return _isTopmost; } set { _isTopmost = value; } }
		public object UserData { get { return _userData; } set { _userData = value; } }
		public Size MinimumSize { get { return _minimumSize; } set { _minimumSize = value; } }
		public bool IsOpening { get { return _isOpening; } private set { _isOpening = value; } }
		public bool IsClosing { get { return _isClosing; } private set { _isClosing = value; } }
		public ControlBase Anchor { get { return _anchor; } private set { _anchor = value; } }
		public Rectangle Bounds { get { return Rectangle.Empty; } }
		public Point Location { get { return _location; } set { _location = value; } }
		public Size PreferredSize { get { return _preferredSize; } set { _preferredSize = value; } }

		public event CancelEventHandler Opening;
		public event EventHandler Opened;
		public event DismissedEventHandler Dismissed;
		public event ClosedEventHandler Closed;

		public PopupMenu () { }
		public PopupMenu (IContainer container) { }

		/// <summary>
		/// Static, so tags stay unique across every PopupMenu instance; it advances once per
		/// non-separator shown item.
		/// </summary>
		static nint _nextTag = 1;

		/// <summary>
		/// Returns a menu the caller must release. Every tag created here, submenu tags included,
		/// goes into the shared tags list so ShowCore can unregister them all.
		/// </summary>
		private nint BuildNativeMenu (List<nint> tags, MenuItemCollection items) {
			nint menu = ObjcRuntime.CreateInstance ("NSMenu");
			// With auto-enabling off, AppKit keeps the enabled flag set on each item instead of
			// recomputing it.
			ObjcRuntime.SendBool (menu, ObjcRuntime.RegisterSelector ("setAutoenablesItems:"), (byte) 0);
			foreach (MenuItemBase item in items) {
				// Hidden items are skipped entirely, so they get no tag and no callback.
				if (item.IsShown ()) {
					// separator: NSMenuItem with the system's "separatorItem" class method
					if (item is MenuSeparator) {
						ObjcRuntime.Send (menu, ObjcRuntime.RegisterSelector ("addItem:"), ObjcRuntime.Send (ObjcRuntime.GetClass ("NSMenuItem"), ObjcRuntime.RegisterSelector ("separatorItem")));
						continue;
					}
					// All items share the jtMenu: action with an empty key equivalent; the tag set
					// below tells MenuActionTarget which callback to run.
					nint nativeItem = ObjcRuntime.Send (ObjcRuntime.Send (ObjcRuntime.GetClass ("NSMenuItem"), ObjcRuntime.RegisterSelector ("alloc")),
						ObjcRuntime.RegisterSelector ("initWithTitle:action:keyEquivalent:"),
						ObjcRuntime.CreateString (item.Text), ObjcRuntime.RegisterSelector ("jtMenu:"), ObjcRuntime.CreateString (""));
					nint tag = _nextTag ++;
					tags.Add (tag);
					MenuActionTarget.Actions [tag] = () => { _itemClicked = true; item.PerformClick (); };
					ObjcRuntime.Send (nativeItem, ObjcRuntime.RegisterSelector ("setTarget:"), MenuActionTarget.Handle);
					ObjcRuntime.SendInteger (nativeItem, ObjcRuntime.RegisterSelector ("setTag:"), tag);
					// The && binds before ?:, so only a MenuItem that reports itself enabled is
					// enabled; other MenuItemBase kinds always appear disabled.
					ObjcRuntime.SendBool (nativeItem, ObjcRuntime.RegisterSelector ("setEnabled:"), (byte) (item.IsEnabled () && item is MenuItem ? 1 : 0));
					if (item is MenuItem && ((MenuItem) item).IsChecked ())
						ObjcRuntime.SendInteger (nativeItem, ObjcRuntime.RegisterSelector ("setState:"), 1); // NSOnState
					if (item is MenuItem) {
						MenuItemCollection subItems = ((MenuItem) item).GetDropDownItems ();
						if (subItems != null && subItems.Count > 0) {
							// The recursive call appends to the same tags list; the submenu is
							// released after setSubmenu: because the item now retains it.
							nint subMenu = BuildNativeMenu (tags, subItems);
							ObjcRuntime.Send (nativeItem, ObjcRuntime.RegisterSelector ("setSubmenu:"), subMenu);
							ObjcRuntime.Release (subMenu);
						}
					}
					ObjcRuntime.Send (menu, ObjcRuntime.RegisterSelector ("addItem:"), nativeItem);
					ObjcRuntime.Release (nativeItem);
				}
			}
			return menu;
		}

		/// <summary>
		/// Converts the control-relative point to screen coordinates but, unlike ShowRelativeTo,
		/// leaves Anchor unset.
		/// </summary>
		public void A (Controls.Control2 control, Point point) { ShowCore ((ControlBase) null, control.PointToScreen (point)); }
		public void ShowAt (Point point) { ShowCore ((ControlBase) null, point); }
		public void ShowAtXY (int x, int y) { ShowCore ((ControlBase) null, new Point (x, y)); }
		public void ShowRelativeTo (ControlBase control, Point point) { Anchor = control; ShowCore (control, control.PointToScreen (point)); }
		public void ShowRelativeToXY (ControlBase control, int x, int y) { ShowRelativeTo (control, new Point (x, y)); }
		private void ShowCore (ControlBase control, Point screenPoint) {
			var cancelArgs = new CancelEventArgs ();
			Opening?.Invoke (this, cancelArgs);
			// A cancelled or empty menu returns here, so Opened, Dismissed and Closed do not fire.
			if (cancelArgs.Cancel || _items.Count == 0) return;
			using (ObjcRuntime.AutoreleasePool pool = new ObjcRuntime.AutoreleasePool ()) {
				List<nint> tags = new List<nint>();
				nint menu = BuildNativeMenu (tags, Items);
				IsOpening = true;
				_itemClicked = false;
				Opened?.Invoke (this, EventArgs.Empty);
				// This call blocks until the menu closes, and item callbacks run during it. A null
				// view means screen coordinates, and Cocoa's Y axis starts at the bottom, so on a
				// 900-high screen Y 100 becomes 800.
				ObjcRuntime.SendPoint (menu, ObjcRuntime.RegisterSelector ("popUpMenuPositioningItem:atLocation:inView:"), IntPtr.Zero,
					new CGPoint (screenPoint.X, ObjcRuntime.MainScreenHeight () - screenPoint.Y), IntPtr.Zero);
				IsOpening = false;
				// Unregisters this showing's callbacks so the shared action table does not keep
				// captured items alive.
				foreach (nint tag in tags) MenuActionTarget.Actions.Remove (tag);
				ObjcRuntime.Release (menu);
				DismissReason reason = _itemClicked ? DismissReason.ItemClicked : DismissReason.AppClicked;
				Dismissed?.Invoke (this, new DismissedEventArgs (reason));
				Closed?.Invoke (this, new ClosedEventArgs (reason));
			}
		}
		public void Refresh () { }
		public void DismissWith (DismissReason reason) { }
		public void Reset () { }

		/// <summary>
		/// Only sets IsClosing; no native resources are held between showings.
		/// </summary>
		public void Dispose () { IsClosing = true; }
	}

	public abstract class MenuSource : IDisposable {
		public abstract DialogOutcome Build (IDialogHost host);
		public DialogOutcome BuildDefault () { return Build (null); }
		public void Dispose () { }
		protected MenuSource () { }
	}
}

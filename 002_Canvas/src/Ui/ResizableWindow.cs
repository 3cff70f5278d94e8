/*
 * Provides a base window that remembers its place under LayoutKey and can be resized through a
 * corner grip. In dockable fixed-size mode, it turns a grip drag into a zoom factor that rescales
 * children and fonts. The constructor wires key, close, visibility, move and size handlers.
 * ShowWindow restores the saved scale and bounds only on the first show, and later moves and
 * resizes save the outer bounds back. OnDockStateChanged recomputes the sizable flag, creates the
 * grip once, and sets the host's owner window. Escape hides the window, and unmodified F1 to F9
 * are forwarded to the game as menu indexes 0 to 8.
 */
using global::System;

namespace Ui{
[global::System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal class ResizableWindow : global::DpiAwareControl
{
	/// <summary>
	/// Key for saved bounds, saved scale and visibility notices. While it is empty, SaveBounds
	/// writes nothing.
	/// </summary>
	public global::System.String LayoutKey;

	/// <summary>
	/// Set by RestorePlacement so ShowWindow restores only once. SaveBounds does nothing until it
	/// is set.
	/// </summary>
	private global::System.Boolean placed;

	/// <summary>
	/// True only inside ApplyLayoutSilently, so the hide done there does not raise LayoutChanged.
	/// </summary>
	private global::System.Boolean hidingSilently;

	/// <summary>
	/// Recomputed in OnDockStateChanged from the window mode. It drives the border arithmetic and
	/// which saved values RestorePlacement applies.
	/// </summary>
	private global::System.Boolean isSizable;

	/// <summary>
	/// Built lazily by the first constructor and shared by all windows. If loading returns null,
	/// the field stays null and the next constructor tries again.
	/// </summary>
	private static global::Client.WindowController sharedController;

	/// <summary>
	/// DPI factor captured once at construction. ScaleValue multiplies it by userScale.
	/// </summary>
	protected readonly global::System.Single BaseScale;

	/// <summary>
	/// SetUserScale clamps userScale to the range 0.6 to 2, using the same literal values.
	/// </summary>
	private const global::System.Single MinScale = 0.6f;

	private const global::System.Single MaxScale = 2f;

	/// <summary>
	/// Zoom set by the user, starting at 1. It changes only through SetUserScale.
	/// </summary>
	private global::System.Single userScale = 1f;

	private global::Ui.ResizableWindow.ResizeGrip resizeGrip;

	/// <summary>
	/// Win32 index that, with SetWindowLongPtr, sets a top-level window's owner. OnDockStateChanged
	/// passes the literal -8.
	/// </summary>
	private const global::System.Int32 GwlpHwndParent = -8;

	[global::System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
	private static extern global::System.IntPtr SetWindowLongPtr(global::System.IntPtr hWnd,global::System.Int32 index,global::System.IntPtr newValue);

	public event global::System.Action LayoutChanged;

	/// <summary>
	/// Hides the window without raising LayoutChanged. The finally block clears the flag even if
	/// Hide throws.
	/// </summary>
	internal void ApplyLayoutSilently()
	{
		this.hidingSilently = true;

		try
		{
			this.Hide();
		}
		finally
		{
			this.hidingSilently = false;
		}
	}

	internal virtual void OnLoaded()
	{
	}

	/// <summary>
	/// Applies both DPI and user zoom and rounds. For example, 10 at BaseScale 1.5 and userScale
	/// 1.2 gives 18.
	/// </summary>
	internal global::System.Int32 ScaleValue(global::System.Int32 value)
	{
		return (global::System.Int32)Math.Round(value * this.BaseScale * this.userScale);
	}

	protected virtual global::System.Boolean CanDock() => false;

	protected virtual global::System.Boolean IsSnapEnabled() => false;

	/// <summary>
	/// Converts a finished grip drag into a zoom change. The averaged ratio of 200x100 to 300x120
	/// is (1.5 + 1.2) / 2 = 1.35. The content is put back to its old size so SetUserScale grows it
	/// by that ratio, to 270x135. The resulting scale is then saved.
	/// </summary>
	protected virtual void ApplyScaleChange(global::System.Drawing.Size oldSize, global::System.Drawing.Size newSize)
	{
		global::System.Single factor = (newSize.Width / (float)oldSize.Width + newSize.Height / (float)oldSize.Height) / 2f;

		this.SetContentSize(oldSize.Width,oldSize.Height);

		this.SetUserScale(this.userScale * factor);

		global::Imaging.HostEnvironment.Settings.SaveScale(this.LayoutKey,this.userScale);
	}

	/// <summary>
	/// Rescales the content panel by the ratio between the new and current zoom. Child anchors are
	/// pinned top-left while the panel is resized and restored afterwards. Every non-grip child is
	/// scaled by the ratio, and fonts are rebuilt from sizes captured before the change. The grip
	/// is then placed again.
	/// </summary>
	private void SetUserScale(global::System.Single scale)
	{
		scale = Math.Clamp(scale,0.6f,2f);

		// Example: a current zoom of 1.5 with a request of 2.4 clamps to 2, giving a ratio of
		// 1.333.
		global::System.Single ratio = scale / this.userScale;

		// A change under 1 percent is ignored, so layout and fonts are left untouched.
		if (Math.Abs(ratio - 1f) < 0.01f)
		return;

		global::System.Drawing.Size contentSize = this.GetContentSize();

		this.SuspendLayout();

		this.ContentPanel().SuspendLayout();

		// Fonts are recorded for the whole subtree before anything is scaled, so each new size
		// comes from the pre-change font.
		global::System.Collections.Generic.List<(global::Imaging.ControlBase,global::App.Layout.Font)> childFonts = new global::System.Collections.Generic.List<(global::Imaging.ControlBase,global::App.Layout.Font)>();

		this.CollectFonts(this.ContentPanel(),childFonts);

		global::System.Collections.Generic.List<(global::Imaging.ControlBase,global::Codes.AnchorStyles)> anchors = new global::System.Collections.Generic.List<(global::Imaging.ControlBase,global::Codes.AnchorStyles)>();

		foreach (global::Imaging.ControlBase child in this.ContentPanel().Controls)
		{
			anchors.Add((child,child.GetAnchor()));

			// Pinning anchors keeps the content resize below from moving or stretching anchored
			// children. Scale then applies the ratio exactly once.
			child.SetAnchor(global::Codes.AnchorStyles.Top|global::Codes.AnchorStyles.Left);
		}

		this.userScale = scale;

		this.SetContentSize((global::System.Int32)Math.Round(contentSize.Width * ratio),(global::System.Int32)Math.Round(contentSize.Height * ratio));

		foreach (global::Imaging.ControlBase child in this.ContentPanel().Controls)
		{
			// The grip is skipped here. It keeps a fixed DPI-scaled size and is placed by
			// LayoutGrip.
			if (child != this.resizeGrip)
			child.Scale(new global::System.Drawing.SizeF(ratio,ratio));
		}

		foreach ((global::Imaging.ControlBase control,global::App.Layout.Font font) in childFonts)
		{
			control.Font = new global::App.Layout.Font(font.Family(),font.Size() * ratio,font.Style(),font.Unit(),0);
		}

		foreach ((global::Imaging.ControlBase control,global::Codes.AnchorStyles anchor) in anchors)
		{
			control.SetAnchor(anchor);
		}

		this.ContentPanel().ResumeLayout(true);

		this.ResumeLayout(true);

		this.LayoutGrip();

		this.Invalidate(true);
	}

	/// <summary>
	/// Puts an 11-pixel, DPI-scaled square one pixel from the content panel's bottom-right corner
	/// and matches its background to the panel. It raises or lowers the grip in z-order according
	/// to KeepsGripOnTop. It does nothing until OnDockStateChanged has created the grip.
	/// </summary>
	private void LayoutGrip()
	{
		if (this.resizeGrip == null)
		return;

		global::System.Int32 gripSize = this.ScaleForDpi(11);

		global::System.Int32 margin = this.ScaleForDpi(1);

		this.resizeGrip.SetBackgroundColor(this.ContentPanel().GetBackgroundColor());

		this.resizeGrip.SetBounds(this.ContentPanel().GetContentSize().Width - gripSize - margin,this.ContentPanel().GetContentSize().Height - gripSize - margin,gripSize,gripSize);

		if (this.KeepsGripOnTop())
			this.resizeGrip.BringToFront();
		else
			this.resizeGrip.SendToBack();
	}

	/// <summary>
	/// False only when the window can dock and snapping is off. In that case the grip is sent
	/// behind the other controls.
	/// </summary>
	private global::System.Boolean KeepsGripOnTop() => this.IsSnapEnabled()||!this.CanDock();

	protected global::System.Drawing.Point ScalePoint(global::System.Int32 x,global::System.Int32 y) => new global::System.Drawing.Point(this.ScaleValue(x),this.ScaleValue(y)
	);

	protected global::System.Drawing.Size ScaleSize(global::System.Int32 width,global::System.Int32 height) => new global::System.Drawing.Size(this.ScaleValue(width),this.ScaleValue(height)
	);

	/// <summary>
	/// A non-sizable frame is 1 pixel wide, and a sizable one is 4 DPI-scaled pixels.
	/// </summary>
	private global::System.Int32 BorderWidth()
	{
		if (!this.isSizable)
		return 1;

		return this.ScaleForDpi(4);
	}

	/// <summary>
	/// The extra bottom pixel applies only to non-sizable frames.
	/// </summary>
	private global::System.Int32 BottomBorder() => !this.isSizable?1:0;

	/// <summary>
	/// Adds frame and title bar to the requested content size when a native window exists. For
	/// example, a non-sizable 300x200 becomes 302 wide and 200 + title bar + 1 + 1 high. Without a
	/// native window the size passes through unchanged.
	/// </summary>
	protected void SetContentSize(global::System.Int32 width,global::System.Int32 height) => this.SetClientSize(this.HasNativeWindow() ? new global::System.Drawing.Size(width+this.BorderWidth()*2,height+this.TitleBarHeight()+this.BottomBorder()+this.BorderWidth()) : new global::System.Drawing.Size(width,height));

	/// <summary>
	/// Inverse of SetContentSize: it removes the same frame and title bar amounts from the base
	/// size.
	/// </summary>
	protected global::System.Drawing.Size GetContentSize()
	{
		if (!this.HasNativeWindow())
		return base.GetContentSize();

		return new global::System.Drawing.Size(base.GetContentSize().Width-this.BorderWidth()*2,base.GetContentSize().Height-this.TitleBarHeight()-this.BottomBorder()-this.BorderWidth());
	}

	public ResizableWindow()
	{
		// Starts empty, so nothing is saved until a subclass assigns a key.
		this.LayoutKey = "";

		this.BaseScale = global::Imaging.HostEnvironment.DpiScale();

		// Scaling is done by this class through ScaleValue and SetUserScale, not by the framework.
		this.SetScaleMode(global::Codes.ScaleMode.None);

		this.SetIsResizable(true);

		this.SetShowsTitle(true);

		this.SetController(ResizableWindow.sharedController??(ResizableWindow.sharedController = ResizableWindow.LoadIconController()));

		// Manual placement leaves positioning to RestorePlacement.
		this.SetPlacement(global::Codes.WindowPlacement.Manual);

		this.AddKeyDown(new global::App.Layout.KeyStateEventHandler(this.HandleKeyDown));

		this.AddKeyPress(new global::App.Layout.KeyPressEventHandler(this.HandleKeyPress));

		this.AddClosing(new global::App.Layout.ClosingEventHandler(this.HandleClosing));

		this.AddVisibleChanged(new global::System.EventHandler(this.HandleVisibleChanged));

		this.AddSizeChanged(new global::System.EventHandler(this.HandleSizeChanged));

		this.AddMoved(new global::System.EventHandler(this.HandleMoved));
	}

	/// <summary>
	/// Returns null when the Icon.ico resource is missing or when creating the controller throws.
	/// </summary>
	private static global::Client.WindowController LoadIconController()
	{
		try
		{
			using global::System.IO.Stream stream = typeof(global::Ui.ResizableWindow).Assembly.GetManifestResourceStream("Icon.ico");

			return stream != null ? new global::Client.WindowController(stream) : null;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Restores placement only on the first call. The border color is refreshed on every show
	/// before the window is displayed, raised and activated.
	/// </summary>
	public void ShowWindow()
	{
		if (!this.placed)
		this.RestorePlacement();

		this.SetBorderColor(global::Imaging.HostEnvironment.BorderColor());

		this.SetDisplayed(true);

		this.OrderFront();

		this.ActivateWindow();
	}

	private void RestorePlacement()
	{
		// Set before any work, so later shows skip restoring even if this call throws partway.
		this.placed = true;

		this.GetHandle();

		// A saved zoom applies only to dockable, non-sizable windows, the case in which grip drags
		// save a scale.
		if (this.CanDock()&&!this.isSizable)
		{
			global::System.Single? savedScale = global::Imaging.HostEnvironment.Settings.LoadScale(this.LayoutKey);

			if (savedScale.HasValue)
			{
				global::System.Single scale = savedScale.GetValueOrDefault();

				this.SetUserScale(scale);
			}
		}

		if (global::Imaging.HostEnvironment.Settings.TryLoadBounds(this.LayoutKey,out global::System.Drawing.Rectangle bounds))
		{
			this.SetLocation(bounds.Location);

			// Saved sizes are used only for sizable windows and only above 100x60. A smaller saved
			// size still has its location applied.
			if (this.isSizable && bounds.Width > 100 && bounds.Height > 60)
			this.SetSize(bounds.Size);
		}
		else

		{
			global::System.Drawing.Rectangle area = global::Imaging.HostEnvironment.WorkingArea();

			// Centers the window in the working area. With a 0,0,1920x1080 area and a 400x300
			// window, the location is (760, 390).
			this.SetLocation(new global::System.Drawing.Point(area.X + (area.Width - this.Width()) / 2,area.Y + (area.Height - this.Height()) / 2));
		}
	}

	/// <summary>
	/// Follows nested containers' active controls down to the innermost focused control.
	/// </summary>
	private global::Imaging.ControlBase FindFocusedControl()
	{
		global::Imaging.ControlBase current = this.GetActiveControl();

		while (true)
		{
			global::Widgets.ContainerControl container = current as global::Widgets.ContainerControl;

			if (container == null||container.GetActiveControl() == null)
			break;

			current = container.GetActiveControl();
		}

		return current;
	}

	private void SaveBounds()
	{
		// Skips the save before placement is restored, while hidden, when GetFocusBehavior is not
		// the default, or when LayoutKey is empty.
		if (!this.placed||!this.IsVisible()||this.GetFocusBehavior() != default||this.LayoutKey.Length == 0)
		return;

		global::Imaging.HostEnvironment.Settings.SaveBounds(this.LayoutKey,this.GetOuterBounds());
	}

	/// <summary>
	/// Pins child anchors around the base mode change, then restores them. It recomputes isSizable
	/// first because the grip creation and the frame math depend on it.
	/// </summary>
	protected override void OnDockStateChanged(global::System.EventArgs e)
	{
		global::System.Collections.Generic.List<(global::Imaging.ControlBase,global::Codes.AnchorStyles)> anchors = new global::System.Collections.Generic.List<(global::Imaging.ControlBase,global::Codes.AnchorStyles)>();

		foreach (global::Imaging.ControlBase child in this.Controls)
		{
			anchors.Add((child,child.GetAnchor()));

			child.SetAnchor(global::Codes.AnchorStyles.Top|global::Codes.AnchorStyles.Left);
		}

		this.isSizable = this.GetMode() == global::Codes.WindowMode.Sizable||this.GetMode() == global::Codes.WindowMode.SizableTool;

		base.OnDockStateChanged(e);

		foreach ((global::Imaging.ControlBase child,global::Codes.AnchorStyles anchor) in anchors)
		{
			child.SetAnchor(anchor);
		}

		global::Imaging.WindowChrome.Apply(this);

		// The grip and its panel handlers are created once, on the first dock-state change where
		// the window can dock or is sizable. They are never removed when the mode changes back.
		if (this.CanDock()||this.isSizable)
		{
			if (this.resizeGrip == null)
			{
				this.resizeGrip = new global::Ui.ResizableWindow.ResizeGrip(this);

				this.ContentPanel().Controls.Add(this.resizeGrip);

				this.ContentPanel().AddResized(new global::System.EventHandler(this.HandlePanelResized));

				this.ContentPanel().AddControlAdded(new global::App.Layout.ContentEventHandler(this.HandleControlAdded));

				this.ContentPanel().AddControlRemoved(new global::App.Layout.ContentEventHandler(this.HandleControlRemoved));

				this.LayoutGrip();
			}
		}

		// Makes the host's window the owner of this one. Any failure of the native call is
		// ignored.
		if (global::Imaging.HostEnvironment.OwnerHandle() != global::System.IntPtr.Zero)
		{
			try
			{
				ResizableWindow.SetWindowLongPtr(this.GetHandle(),-8,global::Imaging.HostEnvironment.OwnerHandle());
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Depth-first walk that records each control's current font. It skips the grip and anything
	/// inside it.
	/// </summary>
	private void CollectFonts(global::Imaging.ControlBase parent,global::System.Collections.Generic.List<(global::Imaging.ControlBase,global::App.Layout.Font)> childFonts)
	{
		foreach (global::Imaging.ControlBase child in parent.Controls)
		{
			if (child != this.resizeGrip)
			{
				childFonts.Add((child,child.Font));

				this.CollectFonts(child,childFonts);
			}
		}
	}

	/// <summary>
	/// Escape hides the window and consumes the key. F1 to F9 with no modifier map to menu indexes
	/// 0 to 8, so F3 gives 2. This relies on F1 to F9 being consecutive in KeyCategory.
	/// </summary>
	private void HandleKeyDown(global::System.Object sender,global::Codes.KeyStateEventArgs e)
	{
		if (e.KeyCode() == global::Codes.KeyCategory.Escape)
		{
			this.Hide();

			e.Handled(true);

			e.SuppressKeyPress(true);

			return;
		}

		global::Codes.KeyCategory key = e.KeyCode();

		if (key >= global::Codes.KeyCategory.F1&&key <= global::Codes.KeyCategory.F9&&!e.HasShift()&&!e.HasAlt()&&!e.HasControl())
		{
			global::Imaging.HostEnvironment.RunOnGame(game => game.OpenMenuIfIdle((global::System.Int32)key-(global::System.Int32)global::Codes.KeyCategory.F1));

			e.Handled(true);

			e.SuppressKeyPress(true);
		}
	}

	/// <summary>
	/// Swallows Enter and Escape characters when the innermost focused control is IFocusable and
	/// does not accept dialog keys.
	/// </summary>
	private void HandleKeyPress(global::System.Object sender,global::Codes.KeyPressEventArgs e)
	{
		if (e.KeyChar() == '\r'||e.KeyChar() == '\u001b')
		{
			if (this.FindFocusedControl() is global::Input.IFocusable focusable&&!focusable.AcceptsDialogKeys())
			e.Handled(true);
		}
	}

	/// <summary>
	/// A user close is turned into a hide, so the window instance survives and can be shown again.
	/// Other close kinds proceed normally.
	/// </summary>
	private void HandleClosing(global::System.Object sender,global::Codes.ClosingEventArgs e)
	{
		if (e.Host() == global::Codes.CloseKind.UserClosing)
		{
			e.Cancel = true;

			this.Hide();
		}
	}

	/// <summary>
	/// The host is told about every visibility change. LayoutChanged fires only on a hide that is
	/// not silent.
	/// </summary>
	private void HandleVisibleChanged(global::System.Object sender,global::System.EventArgs e)
	{
		global::Imaging.HostEnvironment.NotifyVisibility(this.LayoutKey,this.IsVisible());

		if (!this.IsVisible()&&!this.hidingSilently)
		this.LayoutChanged?.Invoke();
	}

	private void HandleSizeChanged(global::System.Object sender,global::System.EventArgs e) => this.SaveBounds();

	private void HandleMoved(global::System.Object sender,global::System.EventArgs e) => this.SaveBounds();

	private void HandlePanelResized(global::System.Object sender,global::System.EventArgs e) => this.LayoutGrip();

	/// <summary>
	/// Keeps the grip above controls added after it, unless KeepsGripOnTop is false.
	/// </summary>
	private void HandleControlAdded(global::System.Object sender,global::App.Layout.ContentEventArgs e)
	{
		if (e.Source() != this.resizeGrip&&this.KeepsGripOnTop())
		this.resizeGrip.BringToFront();
	}

	/// <summary>
	/// Re-adding is deferred with BeginInvoke because the removal is still in progress. It is
	/// skipped while the window is being disposed or already is.
	/// </summary>
	private void HandleControlRemoved(global::System.Object sender,global::App.Layout.ContentEventArgs e)
	{
		if (e.Source() == this.resizeGrip&&!this.IsDisposing()&&!this.IsDisposed())
		this.BeginInvoke(new global::System.Action(this.ReattachGrip));
	}

	/// <summary>
	/// Re-adds the grip only if nothing has given it a parent in the meantime.
	/// </summary>
	private void ReattachGrip()
	{
		if (this.resizeGrip.Parent() == null)
		{
			this.ContentPanel().Controls.Add(this.resizeGrip);

			this.LayoutGrip();
		}
	}

	/// <summary>
	/// Corner control that resizes its owner. A drag measures the screen cursor's movement from the
	/// press point against the content size recorded at that moment.
	/// </summary>
	private sealed class ResizeGrip : global::Imaging.ControlBase
	{
		private readonly global::Ui.ResizableWindow owner;

		private global::System.Drawing.Point dragStart;

		private global::System.Drawing.Size startSize;

		private global::System.Boolean dragging;

		private global::System.Boolean hovered;

		public ResizeGrip(global::Ui.ResizableWindow owner)
		{
			this.owner = owner;

			this.SetCursor(global::Codes.Theme.ResizeCursor());

			this.SetStyle(global::Codes.Permissions.WriteAccess|global::Codes.Permissions.ArchiveAccess|global::Codes.Permissions.RestoreAccess,true);

			this.SetBackgroundColor(global::System.Drawing.Color.FromArgb(37,37,37));

			this.AddMouseEnter(new global::System.EventHandler(this.HandleMouseEnter));

			this.AddMouseLeave(new global::System.EventHandler(this.HandleMouseLeave));

			this.AddMouseDown(new global::App.Layout.PointerEventHandler(this.HandleMouseDown));

			this.AddMouseMove(new global::App.Layout.PointerEventHandler(this.HandleMouseMove));

			this.AddMouseUp(new global::App.Layout.PointerEventHandler(this.HandleMouseUp));
		}

		/// <summary>
		/// Draws a triangle of six dots, three, two and one per column, in the bottom-right corner.
		/// They are highlighted while hovered or dragging. At width 11, each dot is 2 pixels (11/6
		/// rounds up to the minimum of 2) and the step is about 3.44.
		/// </summary>
		protected override void OnPaint(global::Codes.PaintEventArgs e)
		{
			global::Client.Canvas canvas = e.Renderer();

			canvas.Antialias(global::Client.AntialiasMode.HighQuality);

			using (global::Imaging.ColorBrush brush = new global::Imaging.ColorBrush(this.hovered||this.dragging ? global::System.Drawing.Color.FromArgb(20,198,255) : global::System.Drawing.Color.FromArgb(105,118,135)))
			{
				global::System.Single dot = Math.Max(2f,this.Width()/6f);

				global::System.Single step = this.Width()/3.2f;

				for (global::System.Int32 column = 0;column < 3;column++)
				{
					for (global::System.Int32 row = 0;column+row < 3;row++)
					{
						canvas.FillEllipse(brush,this.Width()-1-dot-column*step,this.Height()-1-dot-row*step,dot,dot);
					}
				}
			}
		}

		private void HandleMouseEnter(global::System.Object sender,global::System.EventArgs e)
		{
			this.hovered = true;

			this.Redraw();
		}

		private void HandleMouseLeave(global::System.Object sender,global::System.EventArgs e)
		{
			this.hovered = false;

			this.Redraw();
		}

		/// <summary>
		/// Only the left button starts a drag. Capture keeps move events coming when the cursor
		/// leaves the grip.
		/// </summary>
		private void HandleMouseDown(global::System.Object sender,global::Codes.PointerEventArgs e)
		{
			if (e.Button() != global::Codes.MouseButtons.Left)
			return;

			this.dragging = true;

			this.dragStart = global::Codes.CursorManager.MouseLocation();

			this.startSize = this.owner.GetContentSize();

			this.SetCapture(true);
		}

		/// <summary>
		/// New size is the start size plus the cursor delta, at least 40 in each direction. It is
		/// capped so the window's right and bottom edges stay inside its screen's working area,
		/// with the frame computed as outer size minus content size.
		/// </summary>
		private void HandleMouseMove(global::System.Object sender,global::Codes.PointerEventArgs e)
		{
			if (!this.dragging)
			return;

			global::System.Drawing.Point cursor = global::Codes.CursorManager.MouseLocation();

			global::System.Int32 width = Math.Max(40,this.startSize.Width+cursor.X-this.dragStart.X);

			global::System.Int32 height = Math.Max(40,this.startSize.Height+cursor.Y-this.dragStart.Y);

			global::System.Drawing.Rectangle area = global::App.Layout.ScreenHelper.FromControl(this.owner).WorkingArea();

			global::System.Drawing.Size contentSize = this.owner.GetContentSize();

			width = Math.Min(width,Math.Max(40,area.Right-this.owner.Left()-(this.owner.Width()-contentSize.Width)));

			height = Math.Min(height,Math.Max(40,area.Bottom-this.owner.Top()-(this.owner.Height()-contentSize.Height)));

			this.owner.SetContentSize(width,height);

			this.owner.LayoutGrip();
		}

		/// <summary>
		/// Ends the drag. A dockable window turns the size change into a saved zoom, and any other
		/// window saves its bounds.
		/// </summary>
		private void HandleMouseUp(global::System.Object sender,global::Codes.PointerEventArgs e)
		{
			if (!this.dragging)
			return;

			this.dragging = false;

			this.SetCapture(false);

			if (this.owner.CanDock())
				this.owner.ApplyScaleChange(this.startSize,this.owner.GetContentSize());
			else
				this.owner.SaveBounds();

			this.owner.LayoutGrip();
		}
	}
}
}

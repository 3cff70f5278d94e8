/*
 * Wraps an AppKit panel window as a form in the managed control tree. It creates the native window
 * and content view on first show, keeps the managed bounds in step with the bottom-left-origin
 * native frame, and tears both down on dispose. NativeWindowHost maps window and view handles back
 * to the instance. Window notifications arrive at HandleWindowNotification and input at
 * HandleInputEvent, which turn them into hit-tested mouse, wheel, key and focus dispatch over
 * child controls. The fields focusedControl, capturedControl, hoverControl and pressedControl hold
 * that dispatch state and are cleared when a control leaves the window. A modal run loops until
 * StopModal, a dialog result or a close ends it, and closing disposes the form unless a modal call
 * is still running.
 */
using System;
using System.Collections.Generic;
using Launcher;
using App;
using Canvas;
using Apartments.Models;
using Controls;
using App.Scrolling;

namespace App.Panels
{
    /// <summary>
    /// 窗体
    /// </summary>
    public class NativeView : ItemContainer
    {
        /// <summary>
        /// The default Checked style makes CreateNativeWindow add the resizable bit to the style
        /// mask, while Normal gives an empty mask plus a shadow.
        /// </summary>
        private ButtonState borderStyle = ButtonState.Checked;
        /// <summary>
        /// Passed to setAlphaValue: as is, with no range check here; CreateNativeWindow sends it
        /// only when it is below 1, since the window starts opaque.
        /// </summary>
        private double opacity = 1;
        /// <summary>
        /// Read by CenterOnStart on the first show; the modal show replaces CenterParent with
        /// CenterScreen when no owner is set.
        /// </summary>
        private FormStartPosition startPosition = FormStartPosition.WindowsDefaultLocation;
        private bool showIcon = true;
        private bool showInTaskbar = true;
        private bool maximizeBox = true;
        private bool minimizeBox = true;
        private bool controlBox = true;

        /// <summary>
        /// 窗体边框样式
        /// </summary>
        public ButtonState GetSelectedItem() => borderStyle;
        /// <summary>
        /// The style is read only inside CreateNativeWindow, so changing it after the window exists
        /// leaves the native style mask as it was.
        /// </summary>
        public void SetMargin(ButtonState value) => borderStyle = value;

        /// <summary>
        /// 窗体的启动位置
        /// </summary>
        public FormStartPosition GetForwardButton() => startPosition;
        /// <summary>
        /// CenterOnStart runs only while loaded is false, so a new start position set after the
        /// first show does not move the window.
        /// </summary>
        public void SetMargin(FormStartPosition value) => startPosition = value;

        /// <summary>
        /// 窗口模式
        /// </summary>
        public DisplayMode GetDefaultBackColor() => DisplayMode.Hidden;
        public void SetMargin(DisplayMode value) { }

        public bool GetDefaultForeColor() => false;
        public void SetCanSelect(bool value) { }

        public bool GetDefaultRoot() => showIcon;
        public void SetShowIcon(bool value) => showIcon = value;

        public bool GetDefaultLocation() => showInTaskbar;
        public void SetShowInTaskbar(bool value) => showInTaskbar = value;
        /// <summary>
        /// Writes the same showInTaskbar field as SetShowInTaskbar.
        /// </summary>
        public void SetInteractive(bool value) => showInTaskbar = value;

        /// <summary>
        /// 按键先交给窗体处理
        /// </summary>
        public bool GetDefaultRenderer() => keyPreview;
        /// <summary>
        /// When true, DispatchKeyDown, DispatchKeyPress and the key-up branch of OnNativeKey give
        /// the event to the form's base handlers before the focused control sees it.
        /// </summary>
        public void SetCacheable(bool value) => keyPreview = value;

        public bool ComputeContentSize() => maximizeBox;
        public void SetIsCreated(bool value) => maximizeBox = value;

        public bool NeedsVerticalScrollbar() => minimizeBox;
        public void SetIsPainting(bool value) => minimizeBox = value;

        public bool GetTag() => controlBox;
        public void SetIsTransparent(bool value) => controlBox = value;

        /// <summary>
        /// 是否是对话框窗口
        /// </summary>
        public bool GetCanSelect() => isModal;

        /// <summary>
        /// 图标
        /// </summary>
        public StreamSource GetTabIndex() => icon;
        public void SetMargin(StreamSource value) => icon = value;

        /// <summary>
        /// 父窗口
        /// </summary>
        public NativeView GetOwnerWindow() => ownerWindow;
        /// <summary>
        /// The owner is also set by both show methods when their sender is a NativeView, and
        /// CenterOnStart centres on it for CenterParent.
        /// </summary>
        public void SetMargin(NativeView value) => ownerWindow = value;

        /// <summary>
        /// 默认按钮
        /// </summary>
        public ImageButton GetContextMenu() => acceptButton;
        /// <summary>
        /// Read back through GetContextMenu; OnNativeKey calls N() on it for a key-down whose a()
        /// equals RootControl.b, unless focus is on a NativeTextFieldBase.
        /// </summary>
        public void SetMargin(ImageButton value) => acceptButton = value;

        /// <summary>
        /// 取消按钮
        /// </summary>
        public ImageButton GetRegion() => cancelButton;
        /// <summary>
        /// Read back through GetRegion; OnNativeKey calls N() on it for a key-down whose a() equals
        /// RootControl.e.
        /// </summary>
        public void SetPadding(ImageButton value) => cancelButton = value;

        public System.Drawing.Color GetMinimumSize() => contentBackColor;
        public void SetContentBackColor(System.Drawing.Color value) => contentBackColor = value;

        /// <summary>
        /// 透明度
        /// </summary>
        public double GetOpacity() => opacity;
        /// <summary>
        /// The value is always stored, but it reaches AppKit only once the window exists; before
        /// that, CreateNativeWindow applies the stored value.
        /// </summary>
        public void SetMargin(double value)
        {
            opacity = value;
            if (windowCreated)
                NativeApi.SendVoidDouble(nativeWindow, NativeApi.Selector("setAlphaValue:"), value);
        }

        /// <summary>
        /// 查找活动窗口
        /// </summary>
        public static NativeView GetResizeEnabled()
        {
            // Returns the first registered form whose native window AppKit reports as key, or null
            // when none is key; the result depends on WindowsByHandle enumeration order.
            foreach (NativeView i in NativeWindowHost.WindowsByHandle.Values)
                if (i.GetIsCreated())
                    return i;
            return null;
        }

        /// <summary>
        /// Each handler field is combined and removed by one accessor pair below and invoked by one
        /// protected raiser; for example, shownHandler fires from OnDoubleClick on the first show,
        /// and loadHandler fires from OnMouseMove on the first load.
        /// </summary>
        private App.ClosingHandler closingHandler;
        private SelectionHandler closedHandler;
        private EventHandler shownHandler;
        private EventHandler loadHandler;
        private EventHandler deactivatedHandler;
        private EventHandler windowClosingHandler;
        private EventHandler activatedHandler;
        private EventHandler resizedHandler;

        /// <summary>
        /// The overloads that take handlers are told apart by handler type: SetMargin adds and
        /// SetPadding removes.
        /// </summary>
        public void SetMargin(App.ClosingHandler handler) => closingHandler += handler;
        public void SetPadding(App.ClosingHandler handler) => closingHandler -= handler;

        public void SetMargin(SelectionHandler handler) => closedHandler += handler;
        public void SetPadding(SelectionHandler handler) => closedHandler -= handler;

        public void SetMargin(EventHandler handler) => shownHandler += handler;
        public void SetPadding(EventHandler handler) => shownHandler -= handler;

        public void AddDoubleClick(EventHandler handler) => loadHandler += handler;
        public void RemoveDoubleClick(EventHandler handler) => loadHandler -= handler;

        public void AddMouseDown(EventHandler handler) => deactivatedHandler += handler;
        public void RemoveMouseDown(EventHandler handler) => deactivatedHandler -= handler;

        public void AddMouseUp(EventHandler handler) => windowClosingHandler += handler;
        public void RemoveMouseUp(EventHandler handler) => windowClosingHandler -= handler;

        public void AddMouseMove(EventHandler handler) => activatedHandler += handler;
        public void RemoveMouseMove(EventHandler handler) => activatedHandler -= handler;

        public void AddResized(EventHandler handler) => resizedHandler += handler;
        public void RemoveResized(EventHandler handler) => resizedHandler -= handler;

        /// <summary>
        /// 引发关闭前事件
        /// </summary>
        protected virtual void SetMargin(Codes.ClosingEventArgs e) => closingHandler?.Invoke(this, e);

        /// <summary>
        /// 引发关闭后事件
        /// </summary>
        protected virtual void SetMargin(App.Layout.SelectionEventArgs e) => closedHandler?.Invoke(this, e);

        /// <summary>
        /// 引发首次显示事件
        /// </summary>
        protected virtual void OnDoubleClick(EventArgs e) => shownHandler?.Invoke(this, e);

        /// <summary>
        /// 引发加载事件
        /// </summary>
        protected virtual void OnMouseMove(EventArgs e) => loadHandler?.Invoke(this, e);

        /// <summary>
        /// Invoked when HandleWindowNotification receives notification 3.
        /// </summary>
        protected virtual void OnHandleCreated(EventArgs e) => deactivatedHandler?.Invoke(this, e);

        /// <summary>
        /// Invoked when HandleWindowNotification receives notification 4.
        /// </summary>
        protected virtual void OnResize(EventArgs e) => windowClosingHandler?.Invoke(this, e);

        /// <summary>
        /// Invoked when HandleWindowNotification receives notification 2.
        /// </summary>
        protected virtual void OnLayout(EventArgs e) => activatedHandler?.Invoke(this, e);

        private bool keyPreview;
        private StreamSource icon;
        private NativeView ownerWindow;
        private ImageButton acceptButton;
        private ImageButton cancelButton;
        private System.Drawing.Color contentBackColor;
        /// <summary>
        /// The last tooltip sent to the native view, so UpdateHoverControl sends setToolTip: only
        /// when the text changes.
        /// </summary>
        private string currentToolTip = null;
        /// <summary>
        /// True only while the modal SetPadding(ComponentBase) runs; it keeps GetDefaultMargin from
        /// disposing, so the dialog result and the form survive a close during the run.
        /// </summary>
        private bool keepAfterClose = false;

        /// <summary>
        /// 构造函数
        /// </summary>
        public NativeView()
        {
            // Native classes are registered before any window can be created. The visible flag
            // starts cleared, so the first SetMargin(true) is not skipped as a no-change call.
            NativeWindowHost.RegisterClasses();
            ClearVisibleFlag();
        }

        /// <summary>
        /// 默认的窗体大小
        /// </summary>
        protected override System.Drawing.Size GetDefaultSize() => new(300, 300);

        protected override Thickness GetDefaultPadding() => Thickness.Zero;

        /// <summary>
        /// Any bounds change re-sends the minimum and maximum content sizes, because they are
        /// derived with the title bar height.
        /// </summary>
        internal override void OnBoundsChangedCore() => ApplySizeLimits();

        /// <summary>
        /// 客户端的大小
        /// </summary>
        public override System.Drawing.Size GetClientSize() => new System.Drawing.Size(GetWidth(), GetHeight());
        /// <summary>
        /// The client size is the content area, so it maps straight to width and height without
        /// title bar arithmetic.
        /// </summary>
        public override void SetPadding(System.Drawing.Size value) => SetBoundsWithLimits(GetLeft(), GetTop(), value.Width, value.Height);

        /// <summary>
        /// 窗体的大小
        /// </summary>
        public override System.Drawing.Size GetSize() => new System.Drawing.Size(GetWidth(), GetHeight() + titleBarHeight);
        /// <summary>
        /// The size includes the title bar. Example: with titleBarHeight 28, setting 300x300 stores
        /// a content height of 272; heights below 28 clamp to 0.
        /// </summary>
        public override void SetMargin(System.Drawing.Size value) => SetBoundsWithLimits(GetLeft(), GetTop(), value.Width, System.Math.Max(0, value.Height - titleBarHeight));

        /// <summary>
        /// 窗体的矩形区域
        /// </summary>
        public override System.Drawing.Rectangle GetBounds() => new System.Drawing.Rectangle(GetLeft(), GetTop(), GetWidth(), GetHeight() + titleBarHeight);
        /// <summary>
        /// Same conversion as the size setter, with the position taken from the rectangle: Y is the
        /// window top including the title bar.
        /// </summary>
        public override void SetMargin(System.Drawing.Rectangle value) => SetBoundsWithLimits(value.X, value.Y, value.Width, System.Math.Max(0, value.Height - titleBarHeight));

        /// <summary>
        /// 窗口的矩形
        /// </summary>
        public System.Drawing.Rectangle GetCaptureEnabled() => GetBounds();
        public void SetPadding(System.Drawing.Rectangle value) => SetMargin(value);

        /// <summary>
        /// 窗口的位置
        /// </summary>
        public System.Drawing.Point GetCacheable() => GetLocation();
        public void SetPadding(System.Drawing.Point value) => base.SetPadding(value);

        /// <summary>
        /// 关联屏幕的矩形区域
        /// </summary>
        public System.Drawing.Rectangle GetImageLayout() => GetBounds();

        /// <summary>
        /// Managed bounds changes are pushed to the native frame only after creation. They are not
        /// pushed while HandleWindowNotification copies the native frame back, because echoing that
        /// copy would send the frame to AppKit again.
        /// </summary>
        internal override void SetBoundsCore(int x, int y, int width, int height)
        {
            base.SetBoundsCore(x, y, width, height);
            if (windowCreated && !syncingFrame)
                SyncNativeFrame();
        }

        private void SyncNativeFrame()
        {
            // AppKit frames have a bottom-left origin, so y is flipped against the main screen
            // height. Example: screen height 900, top 100, content 300 and title bar 28 give a
            // frame at y 900-100-328 = 472 with height 328.
            double screenHeight = NativeApi.MainScreenHeight();
            double height = GetHeight() + titleBarHeight;
            NativeApi.SendVoidRect(nativeWindow, NativeApi.Selector("setFrame:display:"), new RectD(GetLeft(), screenHeight - GetTop() - height, GetWidth(), height), (byte)1);
        }

        /// <summary>
        /// The content area starts one title bar below the window top, in the same top-left screen
        /// coordinates as GetBounds.
        /// </summary>
        internal System.Drawing.Point GetContentLocation() => new System.Drawing.Point(GetLeft(), GetTop() + titleBarHeight);

        /// <summary>
        /// 标题栏的文本
        /// </summary>
        public override string Text
        {
            get => base.Text;
            set
            {
                // Before creation the text is only stored, and CreateNativeWindow sends it as the
                // title.
                base.Text = value;
                if (windowCreated)
                    NativeApi.Send(nativeWindow, NativeApi.Selector("setTitle:"), NativeApi.CreateString(value));
            }
        }

        /// <summary>
        /// 背景色
        /// </summary>
        public override System.Drawing.Color GetBackColor()
        {
            // With no explicit colour the form reports SystemColors.Control, which
            // CreateNativeWindow also sends as the first native background.
            if (!HasBackColor())
                return System.Drawing.SystemColors.Control;
            return base.GetBackColor();
        }
        public override void SetMargin(System.Drawing.Color value)
        {
            // Before creation the colour is only stored; CreateNativeWindow sends GetBackColor()
            // once the window exists.
            base.SetMargin(value);
            if (windowCreated)
                NativeApi.Send(nativeWindow, NativeApi.Selector("setBackgroundColor:"), TextLayout.ToNSColor(value));
        }

        /// <summary>
        /// 前景色
        /// </summary>
        public override System.Drawing.Color GetForeColor()
        {
            if (!HasForeColor())
                return System.Drawing.SystemColors.ControlText;
            return base.GetForeColor();
        }
        public override void SetPadding(System.Drawing.Color value) => base.SetPadding(value);

        /// <summary>
        /// 是否已创建窗口
        /// </summary>
        public override bool IsHostActive() => windowCreated;

        /// <summary>
        /// True only for a created window that AppKit reports as key; the static GetResizeEnabled
        /// uses it to find the active form.
        /// </summary>
        internal bool GetIsCreated() => windowCreated && NativeApi.SendBool(nativeWindow, NativeApi.Selector("isKeyWindow")) != 0;

        /// <summary>
        /// These handles are owned from CreateNativeWindow until dispose releases them and resets
        /// them to zero. Both also serve as keys in NativeWindowHost's lookup tables while the
        /// window exists.
        /// </summary>
        internal nint nativeWindow, nativeView;
        internal bool windowCreated;
        /// <summary>
        /// syncingFrame stops SetBoundsCore from echoing native frame changes; shownRaised and
        /// loaded make the shown and load events fire once; isModal marks a running modal call;
        /// isClosing blocks reentrant closes.
        /// </summary>
        private bool syncingFrame, shownRaised, loaded, isModal, isClosing;
        /// <summary>
        /// This is the native frame height above the content, measured at creation. It stays zero
        /// before then, so size conversions ignore the title bar until the window exists.
        /// </summary>
        private int titleBarHeight;
        private ItemState dialogResult;

        // 创建 AppKit 窗口
        internal void CreateNativeWindow()
        {
            // Creation happens once; later calls return early, and so does any call while
            // base.GetResizeEnabled() is true.
            if (windowCreated || base.GetResizeEnabled())
                return;
            using (NativeApi.AutoreleasePool pool = new NativeApi.AutoreleasePool())
            {
                bool fixedStyle = borderStyle == ButtonState.Normal;
                bool resizable = borderStyle == ButtonState.Checked || borderStyle == ButtonState.Selected;
                // The conditional wraps the whole OR, so Normal gives mask 0, Checked or Selected
                // give 19|8 = 27, and any other style gives 19.
                nuint style = (nuint)(fixedStyle ? 0u : 19u | (resizable ? 8u : 0u));
                double screenHeight = NativeApi.MainScreenHeight();
                // The content rect is flipped using the content height alone; SyncNativeFrame
                // below re-places the frame once the title bar height is known.
                nativeWindow = NativeApi.Send(NativeApi.Send(NativeWindowHost.PanelHandle, NativeApi.Selector("alloc")),
                    NativeApi.Selector("initWithContentRect:styleMask:backing:defer:"),
                    new RectD(GetLeft(), screenHeight - GetTop() - GetHeight(), GetWidth(), GetHeight()), style, (nuint)2, (byte)0);

                // Because the window is not released on close, the dispose path owns the release
                // that balances this alloc.
                NativeApi.SendBool(nativeWindow, NativeApi.Selector("setReleasedWhenClosed:"), (byte)0);
                NativeApi.SendBool(nativeWindow, NativeApi.Selector("setFloatingPanel:"), (byte)1);
                NativeApi.SendBool(nativeWindow, NativeApi.Selector("setHidesOnDeactivate:"), (byte)1);
                NativeApi.SendBool(nativeWindow, NativeApi.Selector("setBecomesKeyOnlyIfNeeded:"), (byte)0);
                NativeApi.SendBool(nativeWindow, NativeApi.Selector("setAcceptsMouseMovedEvents:"), (byte)1);
                NativeApi.SendVoidUInteger(nativeWindow, NativeApi.Selector("setCollectionBehavior:"), (nuint)(1u << 8));
                NativeApi.Send(nativeWindow, NativeApi.Selector("setDelegate:"), NativeWindowHost.WindowDelegateHandle);

                // The dark appearance is applied only when AppKit returns one; otherwise the
                // window keeps its default.
                nint darkAppearance = NativeApi.Send(NativeApi.GetClass("NSAppearance"), NativeApi.Selector("appearanceNamed:"), NativeApi.CreateString("NSAppearanceNameDarkAqua"));
                if (darkAppearance != IntPtr.Zero)
                    NativeApi.Send(nativeWindow, NativeApi.Selector("setAppearance:"), darkAppearance);

                NativeApi.Send(nativeWindow, NativeApi.Selector("setBackgroundColor:"), TextLayout.ToNSColor(GetBackColor()));
                NativeApi.Send(nativeWindow, NativeApi.Selector("setTitle:"), NativeApi.CreateString(base.Text));

                if (opacity < 1)
                    NativeApi.SendVoidDouble(nativeWindow, NativeApi.Selector("setAlphaValue:"), opacity);
                if (fixedStyle)
                    NativeApi.SendBool(nativeWindow, NativeApi.Selector("setHasShadow:"), (byte)1);

                // The content view spans the whole content rect and becomes first responder, so
                // keys reach it until a native field takes focus.
                nativeView = NativeApi.Send(NativeApi.Send(NativeWindowHost.ViewHandle, NativeApi.Selector("alloc")), NativeApi.Selector("initWithFrame:"), new RectD(0, 0, GetWidth(), GetHeight()));
                NativeApi.Send(nativeWindow, NativeApi.Selector("setContentView:"), nativeView);
                NativeApi.Send(nativeWindow, NativeApi.Selector("makeFirstResponder:"), nativeView);

                // The view keeps the tracking area once it is added, so the reference from alloc
                // is released right after.
                nint trackingArea = NativeApi.Send(NativeApi.Send(NativeApi.GetClass("NSTrackingArea"), NativeApi.Selector("alloc")),
                    NativeApi.Selector("initWithRect:options:owner:userInfo:"),
                    new RectD(0, 0, 0, 0), (nuint)(0x01 | 0x02 | 0x80 | 0x200), nativeView, IntPtr.Zero);
                NativeApi.Send(nativeView, NativeApi.Selector("addTrackingArea:"), trackingArea);
                NativeApi.Release(trackingArea);

                // The title bar height is the frame height minus the content height passed at
                // init; for example, a frame of 328 around a content height of 300 gives 28.
                RectD frame = NativeApi.SendRect(nativeWindow, NativeApi.Selector("frame"));
                titleBarHeight = (int)Math.Round(frame.Height - GetHeight());

                // ApplySizeLimits returns early unless windowCreated is set, so registration and
                // the flag must come before these calls.
                NativeWindowHost.ViewsByHandle[nativeView] = this;
                NativeWindowHost.WindowsByHandle[nativeWindow] = this;
                windowCreated = true;

                SyncNativeFrame();
                ApplySizeLimits();
                // Every NativeTextFieldBase already in the tree then gets RequiresInvoke; fields
                // added later get it from SetMargin(Control2).
                RaiseFontChangedAndLoadChildren();

                foreach (NativeTextFieldBase i in GetIsTransparent())
                    i.RequiresInvoke();
            }
        }

        private void ApplySizeLimits()
        {
            // Minimum and maximum sizes are whole-window sizes and become content sizes of at
            // least 1. Example: a minimum of 200x100 with title bar 28 sends 200x72; a maximum is
            // sent only when both sides are positive.
            if (!windowCreated)
                return;
            if (!base.GetMinimumSize().IsEmpty)
                NativeApi.SendVoidSize(nativeWindow, NativeApi.Selector("setContentMinSize:"), new SizeD(base.GetMinimumSize().Width, Math.Max(1, base.GetMinimumSize().Height - titleBarHeight)));
            if (GetMaximumSize().Width > 0 && GetMaximumSize().Height > 0)
                NativeApi.SendVoidSize(nativeWindow, NativeApi.Selector("setContentMaxSize:"), new SizeD(GetMaximumSize().Width, Math.Max(1, GetMaximumSize().Height - titleBarHeight)));
        }

        // 枚举所有原生控件
        internal IEnumerable<NativeTextFieldBase> GetIsTransparent()
        {
            // Lazy depth-first walk with an explicit stack, so children are visited in the reverse
            // of Controls order. The form itself is yielded too if it is a NativeTextFieldBase,
            // and each caller walks the tree as it is at that moment.
            Stack<Control2> stack = new Stack<Control2>();
            stack.Push(this);
            while (stack.Count > 0)
            {
                Control2 parent = stack.Pop();
                if (parent is NativeTextFieldBase control)
                    yield return control;
                foreach (Control2 i in parent.Controls)
                    stack.Push(i);
            }
        }

        // 控件添加到已显示窗口
        internal void SetMargin(Control2 control)
        {
            // Before creation this does nothing, since CreateNativeWindow reaches every field
            // present then; afterwards it recurses so that a whole added subtree gets
            // RequiresInvoke.
            if (!windowCreated)
                return;
            if (control is NativeTextFieldBase ctrl)
                ctrl.RequiresInvoke();

            foreach (Control2 i in control.Controls)
                SetMargin(i);
        }

        // 控件从窗口移除
        internal void SetPadding(Control2 control)
        {
            // Any dispatch reference that is the removed control, or lies inside it, is dropped,
            // so later input is never routed into a detached subtree.
            if (focusedControl == control || (focusedControl != null && control.IsAncestorOf(focusedControl)))
                focusedControl = null;
            if (capturedControl == control || (capturedControl != null && control.IsAncestorOf(capturedControl)))
                capturedControl = null;
            if (hoverControl == control || (hoverControl != null && control.IsAncestorOf(hoverControl)))
                hoverControl = null;
            if (pressedControl == control || (pressedControl != null && control.IsAncestorOf(pressedControl)))
                pressedControl = null;
            ReleaseNativeControls(control);
        }

        private static void ReleaseNativeControls(Control2 control)
        {
            // Every NativeTextFieldBase in the removed subtree gets GetDisplayRectangle, depth
            // first.
            if (control is NativeTextFieldBase ctrl)
                ctrl.GetDisplayRectangle();
            foreach (Control2 i in control.Controls)
                ReleaseNativeControls(i);
        }

        // 显示或隐藏窗口
        protected override void SetMargin(bool value)
        {
            // A request matching the current visible flag is ignored, so repeated Show or Hide
            // calls raise no events.
            if (value == GetVisibleFlag())
                return;
            using (NativeApi.AutoreleasePool pool = new NativeApi.AutoreleasePool())
            {
                if (value)
                {
                    // On first show the window is created, positioned and given the load event,
                    // all before it is ordered front.
                    CreateNativeWindow();
                    if (!loaded)
                    {
                        // loaded is set before the callbacks, so a show requested from the load
                        // handler does not centre or load again.
                        loaded = true;
                        // Centring runs after creation, so GetBounds already includes the title
                        // bar height.
                        CenterOnStart();
                        OnMouseMove(EventArgs.Empty);
                    }
                    PerformLayout();
                    SetVisibleFlag(true);
                    OnVisibleChanged(EventArgs.Empty);
                    NativeApi.Send(nativeWindow, NativeApi.Selector("orderFront:"), IntPtr.Zero);
                    RedrawIfVisible();
                    // The shown event fires once, after the window is visible and a redraw has
                    // been requested.
                    if (!shownRaised)
                    {
                        shownRaised = true;
                        OnDoubleClick(EventArgs.Empty);
                    }
                }
                else
                {
                    // Capture and pressed state are cleared so that a mouse-up arriving after the
                    // hide reaches no old target; hiding during a modal run also ends that run.
                    SetVisibleFlag(false);
                    if (windowCreated)
                        NativeApi.Send(nativeWindow, NativeApi.Selector("orderOut:"), IntPtr.Zero);
                    capturedControl = null;
                    pressedControl = null;
                    OnVisibleChanged(EventArgs.Empty);
                    if (isModal)
                        StopModal();
                }
            }
        }

        private void CenterOnStart()
        {
            System.Drawing.Rectangle bounds;
            FormStartPosition position = GetForwardButton();
            // CenterParent centres on the owner when one is set, and otherwise on the working area of
            // the screen under the cursor. Other positions keep the current location.
            if (position == FormStartPosition.CenterParent && GetOwnerWindow() is NativeView owner)
                bounds = owner.GetBounds();
            else if (position == FormStartPosition.CenterScreen || position == FormStartPosition.WindowsDefaultLocation || position == FormStartPosition.WindowsDefaultBounds || position == FormStartPosition.CenterParent)
                bounds = Screen.FromPoint(CursorInfo.B()).WorkingArea();
            else
                return;

            // Example: a working area of 1440x900 at 0,0 and a 300x328 window give the location
            // 570,286.
            System.Drawing.Rectangle size = GetBounds();
            base.SetPadding(new System.Drawing.Point(
                bounds.X + (bounds.Width - size.Width) / 2,
                bounds.Y + (bounds.Height - size.Height) / 2));
        }

        /// <summary>
        /// 显示非模态窗口
        /// </summary>
        public void SetMargin(ComponentBase sender)
        {
            // A NativeView sender becomes the owner used by CenterParent; other senders are
            // ignored.
            if (sender is NativeView owner)
                SetMargin(owner);
            Show();
        }

        /// <summary>
        /// 窗口置于最前
        /// </summary>
        public void RequiresInvoke()
        {
            // Brings the window to the front as key only when it exists and is visible; otherwise
            // nothing happens.
            if (!windowCreated || !GetVisibleFlag())
                return;
            NativeApi.Send(nativeWindow, NativeApi.Selector("makeKeyAndOrderFront:"), IntPtr.Zero);
        }

        /// <summary>
        /// 显示窗口但不激活
        /// </summary>
        public void GetDisplayRectangle()
        {
            // Like RequiresInvoke, but orderFront: leaves the key window unchanged.
            if (!windowCreated || !GetVisibleFlag())
                return;
            NativeApi.Send(nativeWindow, NativeApi.Selector("orderFront:"), IntPtr.Zero);
        }

        /// <summary>
        /// 关闭窗体
        /// </summary>
        public void GetDefaultMargin()
        {
            // Reentrant closes, such as one started from a closing handler, return at once;
            // isClosing is reset in finally even when the close is cancelled.
            if (isClosing || base.GetResizeEnabled())
                return;
            isClosing = true;
            try
            {
                // Closing handlers can set Cancel, which leaves the form shown and untouched.
                Codes.ClosingEventArgs e = new Codes.ClosingEventArgs(CloseKind.UserClosing, false);
                SetMargin(e);
                if (e.Cancel)
                    return;
                // Order: hide, end any modal run, raise the closed event, then dispose unless a
                // modal call still holds the form.
                Hide();
                if (isModal)
                    StopModal();
                SetMargin(new App.Layout.SelectionEventArgs(CloseKind.UserClosing));
                if (!keepAfterClose)
                    Dispose();
            }
            finally
            {
                isClosing = false;
            }
        }
        internal virtual void CloseFromNative()
        {
            // Close requests from the native side take the same cancellable path as managed calls.
            GetDefaultMargin();
        }

        /// <summary>
        /// 对话框的返回值
        /// </summary>
        public ItemState ResetDefaults() => dialogResult;
        public void SetMargin(ItemState value)
        {
            // Setting any value other than Idle during a modal run hides the form and stops the
            // run, which lets the modal SetPadding(ComponentBase) return that value.
            dialogResult = value;
            if (isModal && value != ItemState.Idle)
            {
                Hide();
                StopModal();
            }
        }

        /// <summary>
        /// 显示对话框
        /// </summary>
        public ItemState OnLoad() => SetPadding((ComponentBase)null);

        /// <summary>
        /// 显示对话框
        /// </summary>
        public ItemState SetPadding(ComponentBase sender)
        {
            // Like the non-modal show, a NativeView sender becomes the owner.
            if (sender is NativeView owner)
                SetMargin(owner);

            // 先将返回值设置为默认值
            dialogResult = ItemState.Idle;
            // The result starts as Idle, and keepAfterClose keeps a close during the run from
            // disposing the form before its result is read.
            keepAfterClose = true;
            CreateNativeWindow();
            // A CenterParent start position with no owner falls back to CenterScreen, since there is no
            // owner rectangle to centre on.
            if (startPosition == FormStartPosition.CenterParent && GetOwnerWindow() == null)
                SetMargin(FormStartPosition.CenterScreen);
            Show();
            // A modal window stays visible when the app deactivates, unlike the setting chosen at
            // creation.
            NativeApi.SendBool(nativeWindow, NativeApi.Selector("setHidesOnDeactivate:"), (byte)0);
            // isModal is set only now, so StopModal and the dialog-result setter act on this run
            // from here on.
            isModal = true;
            NativeApi.Send(nativeWindow, NativeApi.Selector("makeKeyAndOrderFront:"), IntPtr.Zero);
            // Focus goes to the first field that CanEdit, in GetIsTransparent order.
            foreach (NativeTextFieldBase i in GetIsTransparent())
                if (i.CanEdit())
                {
                    i.Focus();
                    break;
                }

            // When NativeWindowHost.IsIdleReady, the modal session is pumped by hand so PumpIdle
            // runs between passes. The loop ends when isModal clears, the form hides,
            // base.GetResizeEnabled() turns true, or runModalSession: returns anything but -1002.
            if (NativeWindowHost.IsIdleReady)
            {
                nint session = NativeApi.Send(NativeApi.SharedApplication(), NativeApi.Selector("beginModalSessionForWindow:"), nativeWindow);
                try
                {
                    while (isModal && GetVisibleFlag() && !base.GetResizeEnabled())
                    {
                        nint modalStatus;
                        using (NativeApi.AutoreleasePool pool = new NativeApi.AutoreleasePool())
                            modalStatus = (nint)NativeApi.SendLong(NativeApi.SharedApplication(), NativeApi.Selector("runModalSession:"), session);

                        if (modalStatus != -1002)
                            break;

                        NativeWindowHost.PumpIdle();
                    }
                }
                finally
                {
                    // The session is ended in finally even when a pass throws.
                    NativeApi.Send(NativeApi.SharedApplication(), NativeApi.Selector("endModalSession:"), session);
                }
            }
            else
            {
                // Otherwise AppKit runs the loop itself until StopModal sends stopModal.
                NativeApi.SendLong(NativeApi.SharedApplication(), NativeApi.Selector("runModalForWindow:"), nativeWindow);
            }

            // A close during the run hid the form without disposing it. A run that ends with no
            // result set returns Ready; for example, closing the dialog leaves Idle, which becomes
            // Ready.
            isModal = false;
            keepAfterClose = false;
            if (GetVisibleFlag())
                Hide();
            return dialogResult == ItemState.Idle ? ItemState.Ready : dialogResult;
        }

        private void StopModal()
        {
            // isModal is cleared before stopModal is sent, so a second call does nothing and the
            // session loop's condition fails.
            if (!isModal)
                return;
            isModal = false;
            NativeApi.SendVoid(NativeApi.SharedApplication(), NativeApi.Selector("stopModal"));
        }

        /// <summary>
        /// 释放窗体资源
        /// </summary>
        protected override void SetPadding(bool e)
        {
            // Dispose runs its teardown once; it returns at once when base.GetResizeEnabled() is
            // already true.
            if (base.GetResizeEnabled())
                return;

            // The window is hidden here without OnVisibleChanged, and any order-out happens before
            // the base dispose runs.
            if (GetVisibleFlag())
            {
                SetVisibleFlag(false);
                if (windowCreated)
                    NativeApi.Send(nativeWindow, NativeApi.Selector("orderOut:"), IntPtr.Zero);
            }

            base.SetPadding(e);

            // The form is unregistered and its delegate cleared before close, so no later
            // notification is looked up for it; both handles are then released and zeroed.
            if (windowCreated)
            {
                windowCreated = false;
                NativeWindowHost.ViewsByHandle.Remove(nativeView);
                NativeWindowHost.WindowsByHandle.Remove(nativeWindow);
                NativeApi.Send(nativeWindow, NativeApi.Selector("setDelegate:"), IntPtr.Zero);
                NativeApi.SendVoid(nativeWindow, NativeApi.Selector("close"));
                NativeApi.Release(nativeView);
                NativeApi.Release(nativeWindow);
                nativeView = nativeWindow = IntPtr.Zero;
            }
        }

        // 原生窗口通知
        internal void HandleWindowNotification(int eventId)
        {
            switch (eventId)
            {
                case 0:
                case 1:
                    // Notifications 0 and 1 copy the native frame back: x and the flipped window
                    // top come from the window frame, and width and height from the content view.
                    // Example: screen 900, frame y 472 and height 328 give top 100.
                    RectD windowFrame = NativeApi.SendRect(nativeWindow, NativeApi.Selector("frame"));
                    RectD contentFrame = NativeApi.SendRect(nativeView, NativeApi.Selector("frame"));
                    double screenHeight = NativeApi.MainScreenHeight();
                    try
                    {
                        // syncingFrame keeps SetBoundsCore from sending this same frame back to
                        // AppKit; finally clears it even if a bounds handler throws.
                        syncingFrame = true;
                        // 通知变动窗口的位置
                        base.SetBoundsCore((int)Math.Round(windowFrame.X), (int)Math.Round(screenHeight - windowFrame.Y - windowFrame.Height), (int)Math.Round(contentFrame.Width), (int)Math.Round(contentFrame.Height));
                    }
                    finally
                    {
                        syncingFrame = false;
                    }
                    // Only notification 1 also requests a redraw and raises the resized handler.
                    if (eventId == 1)
                    {
                        RedrawIfVisible();
                        resizedHandler?.Invoke(this, EventArgs.Empty);
                    }
                    break;
                case 2:
                    OnLayout(EventArgs.Empty);
                    break;
                case 3:
                    OnHandleCreated(EventArgs.Empty);
                    break;
                case 4:
                    OnResize(EventArgs.Empty);
                    break;
            }
        }

        /// <summary>
        /// 请求重绘窗口
        /// </summary>
        internal void RedrawIfVisible()
        {
            // A redraw is requested only for a created, visible window; Invalidate uses this same
            // check.
            if (windowCreated && GetVisibleFlag())
                NativeApi.SendBool(nativeView, NativeApi.Selector("setNeedsDisplay:"), (byte)1);
        }
        /// <summary>
        /// 请求内容无效, 需要重绘
        /// </summary>
        public override void Invalidate() => RedrawIfVisible();

        // 内容区触发重绘
        internal void RaiseBackColorAndEnabledChanged()
        {
            // Native fields are laid out before managed painting, and painting is skipped when
            // AppKit has no current graphics context or no CGContext.
            if (!windowCreated)
                return;
            RaiseParentAndForeColorChanged();
            nint context = NativeApi.Send(NativeApi.GetClass("NSGraphicsContext"), NativeApi.Selector("currentContext"));
            if (context == IntPtr.Zero)
                return;
            nint cgContext = NativeApi.Send(context, NativeApi.Selector("CGContext"));
            if (cgContext == IntPtr.Zero)
                return;
            using (Graphics2 graphics = new Graphics2(cgContext))
                base.PaintControl(graphics);
        }

        // 布局所有原生控件
        internal void RaiseParentAndForeColorChanged()
        {
            // Calls LayoutNativeView on every NativeTextFieldBase in the tree, in GetIsTransparent
            // order.
            foreach (NativeTextFieldBase i in GetIsTransparent())
                i.LayoutNativeView();
        }

        internal void AddControlInternal(Control2 control)
        {
            // 对象已经聚焦则忽略
            if (control == focusedControl)
            {
                // A repeat focus request still reactivates a native field, so its native part
                // regains focus.
                if (control is NativeTextFieldBase c)
                    c.IsActive();
                return;
            }

            // 保存旧值, 通知旧对象失焦
            Control2 oldControl = focusedControl;
            // focusedControl changes before the old control is notified, so code run by that
            // notification already sees the new focus.
            focusedControl = control;
            if (oldControl != null && !oldControl.GetResizeEnabled())
                oldControl.RaiseParentAndForeColorChanged();

            // 通知新对象聚焦
            if (control is NativeTextFieldBase v)
                v.IsActive();
            else if (windowCreated)
                NativeApi.Send(nativeWindow, NativeApi.Selector("makeFirstResponder:"), nativeView);

            // A null control clears focus without a new-focus notification.
            control?.RaiseBackColorAndEnabledChanged();
        }

        internal void SetNativeFocus(NativeTextFieldBase control, bool value)
        {
            // Reports focus changes that start in a native field. Gaining focus updates
            // focusedControl without calling IsActive again, and losing it clears focusedControl
            // only if that field still holds focus.
            if (value)
            {
                // 对象已经聚焦则忽略
                if (focusedControl == control)
                    return;

                // 保存旧值, 通知旧对象失焦
                Control2 oldControl = focusedControl;
                focusedControl = control;
                if (oldControl != null && !oldControl.GetResizeEnabled())
                    oldControl.RaiseParentAndForeColorChanged();

                control.RaiseBackColorAndEnabledChanged();
            }
            else
            {
                if (focusedControl == control)
                {
                    focusedControl = null;
                    // 通知其失焦
                    control.RaiseParentAndForeColorChanged();
                }
            }
        }

        /// <summary>
        /// focusedControl gets key input. capturedControl gets mouse input from a press until
        /// release, even outside its bounds. hoverControl drives hover notifications and tooltips,
        /// and pressedControl is the target of the next mouse-up.
        /// </summary>
        internal Control2 focusedControl;
        internal Control2 capturedControl;
        private Control2 hoverControl;
        private Control2 pressedControl;
        /// <summary>
        /// Set by the press's IsInputKey result and read once by the next mouse-up, which then
        /// raises no click.
        /// </summary>
        private bool mouseDownHandled;
        /// <summary>
        /// Holds the fractional wheel remainder between events, so small precise deltas add up to
        /// whole steps.
        /// </summary>
        private float scrollDelta;

        private System.Drawing.Point GetEventLocation(nint e)
        {
            // The window point is converted to content-view coordinates, since a nil fromView
            // means window coordinates. Floor keeps negative positions outside: -0.5 becomes -1,
            // not 0.
            PointD locationInWindow = NativeApi.SendPoint(e, NativeApi.Selector("locationInWindow"));
            PointD local = NativeApi.SendPoint(nativeView, NativeApi.Selector("convertPoint:fromView:"), locationInWindow, IntPtr.Zero);
            return new System.Drawing.Point((int)Math.Floor(local.X), (int)Math.Floor(local.Y));
        }

        private static RenderOptions GetMouseButton(nint e)
        {
            // Button 0 maps to Antialias and 1 to Shadow, which mouse-up uses to open context
            // menus; every other button maps to Glow.
            long buttonNumber = NativeApi.SendLong(e, NativeApi.Selector("buttonNumber"));
            return buttonNumber switch
            {
                0 => RenderOptions.Antialias,
                1 => RenderOptions.Shadow,
                _ => RenderOptions.Glow,
            };
        }

        private static MouseArgs CreateMouseArgs(Control2 control, System.Drawing.Point location, RenderOptions button, int clickCount, int delta)
        {
            // Locations become relative to the target control, while the form itself uses its own
            // origin. Example: a point of 50,40 over a control at offset 10,20 gives 40,20.
            System.Drawing.Point controlOrigin = control is NativeView ? System.Drawing.Point.Empty : control.GetScreenOffset();
            return new ToggleButton(button, clickCount, location.X - controlOrigin.X, location.Y - controlOrigin.Y, delta);
        }

        internal void HandleInputEvent(int eventId, nint e)
        {
            // Each event is handled in its own autorelease pool; id 4 clears hover, and ids 5 and
            // 6 are key down and key up.
            using (NativeApi.AutoreleasePool pool = new NativeApi.AutoreleasePool())
                switch (eventId)
                {
                    case 0:
                        OnNativeMouseDown(e);
                        break;
                    case 1:
                        OnNativeMouseUp(e);
                        break;
                    case 2:
                        OnNativeMouseMove(e);
                        break;
                    case 3:
                        OnNativeScrollWheel(e);
                        break;
                    case 4:
                        UpdateHoverControl(null);
                        break;
                    case 5:
                        OnNativeKey(e, true);
                        break;
                    case 6:
                        OnNativeKey(e, false);
                        break;
                }
        }

        private void UpdateHoverControl(Control2 control)
        {
            // Hover change notifies the old control with RaiseMouseUp and the new one with
            // RaiseMouseDown; the tooltip is resent only when its text differs.
            if (control == hoverControl)
                return;
            Control2 oldControl = hoverControl;
            hoverControl = control;
            if (oldControl != null && !oldControl.GetResizeEnabled())
                oldControl.RaiseMouseUp();
            control?.RaiseMouseDown();
            string tooltip = control == null ? null : ItemStyle.FindTooltip(control);
            if (tooltip != currentToolTip && windowCreated)
            {
                currentToolTip = tooltip;
                NativeApi.Send(nativeView, NativeApi.Selector("setToolTip:"), tooltip == null ? IntPtr.Zero : NativeApi.CreateString(tooltip));
            }
        }

        private void UpdateCursor(Control2 control)
        {
            CursorInfo cursor = null;
            // The walk goes from the control up its parents and takes the first cursor found; with
            // none, or a null control, Cursors.Arrow() is applied.
            for (Control2 i = control; i != null && cursor == null; cursor = i.GetCursor(), i = i.GetParent()) ;
            (cursor ?? Cursors.Arrow()).A();
        }

        private void OnNativeMouseDown(nint e)
        {
            System.Drawing.Point location = GetEventLocation(e);
            RenderOptions button = GetMouseButton(e);
            int clickCount = (int)NativeApi.SendLong(e, NativeApi.Selector("clickCount"));
            // A control that still holds capture receives the press even when the pointer is over
            // another control.
            Control2 control = capturedControl ?? HitTest(location);
            UpdateHoverControl(control);
            pressedControl = control;
            capturedControl = control;

            // 鼠标按下获取焦点, 如果可激活的
            if (control.ShouldRender && !(control is NativeView) && control.CanSelect())
                AddControlInternal(control);
            else if (focusedControl is NativeTextFieldBase)
                AddControlInternal(null);

            // If IsInputKey reports the press handled, RaiseKeyDown is skipped and the matching
            // mouse-up raises no click.
            MouseArgs eventArgs = CreateMouseArgs(control, location, button, clickCount, 0);
            mouseDownHandled = control.IsInputKey(eventArgs);
            if (!mouseDownHandled)
                control.RaiseKeyDown(eventArgs);
        }

        private void OnNativeMouseUp(nint e)
        {
            System.Drawing.Point location = GetEventLocation(e);
            RenderOptions button = GetMouseButton(e);
            int clickCount = (int)NativeApi.SendLong(e, NativeApi.Selector("clickCount"));

            // pressedControl is consumed here so only one release can use it; the target falls
            // back to capture, then to a hit test.
            Control2 capture = pressedControl;
            pressedControl = null;
            Control2 control = capture ?? capturedControl ?? HitTest(location);
            // If GetResizeEnabled() is true for the target, capture is released and no mouse-up
            // events are raised.
            if (control.GetResizeEnabled())
            {
                capturedControl = null;
                return;
            }

            MouseArgs eventArgs = CreateMouseArgs(control, location, button, clickCount, 0);
            // The press flag is cleared before the check, so it affects only this release.
            bool canceled = mouseDownHandled;
            mouseDownHandled = false;
            if (control.IsMnemonicKey(eventArgs) || canceled)
            {
                capturedControl = null;
                return;
            }

            // 抬起位置在控件内时触发点击
            bool hitControl = eventArgs.B() >= 0 && eventArgs.b() >= 0 && eventArgs.B() < control.GetWidth() && eventArgs.b() < control.GetHeight();
            // A click needs the release inside the control's bounds, and native text fields take
            // clicks only from Antialias. Even click counts of 2 or more raise a double click and
            // the rest raise a click, so counts 1, 2, 3 and 4 give click, double, click, double.
            if (hitControl && control.IsEnabledInHierarchy())
                if (button == RenderOptions.Antialias || !(control is NativeTextFieldBase))
                    if (clickCount >= 2 && clickCount % 2 == 0)
                        control.RaiseDoubleClickAndDragDrop(eventArgs);
                    else
                        control.RaiseClickAndDragEnter(eventArgs);

            if (!control.GetResizeEnabled())
                control.RaiseKeyUp(eventArgs);
            // Capture is released only if nothing moved it to another control during these events.
            if (capturedControl == control)
                capturedControl = null;

            // 右键抬起则显示右键菜单
            if (button == RenderOptions.Shadow && hitControl && !control.GetResizeEnabled())
            {
                // The nearest control up the parent chain with a context menu gets A called with
                // the control and eventArgs.c().
                MenuHost menu = null;
                for (Control2 i = control; i != null && menu == null; menu = i.GetContextMenu(), i = i.GetParent()) ;
                menu?.A(control, eventArgs.c());
            }
        }

        private void OnNativeMouseMove(nint e)
        {
            System.Drawing.Point location = GetEventLocation(e);
            // Points outside the content area hit no control, but capture still receives the move.
            // Hover changes only when nothing is captured, so dragging out of a pressed control
            // keeps hover on it.
            Control2 control = location.X >= 0 && location.Y >= 0 && location.X < GetWidth() && location.Y < GetHeight() ? HitTest(location) : null;
            Control2 target = capturedControl ?? control;
            if (capturedControl == null)
                UpdateHoverControl(control);
            if (target == null)
                return;

            // 这里存在3种情况
            // 1. 全区域监听, 结果 capturedControl+control
            // 2. 按下和移动在同一个控件, 结果 capturedControl+control
            // 3. 按下和移动在不同的控件, 结果 capturedControl
            UpdateCursor(capturedControl ?? control);
            // Move events carry NativeWindowHost.CurrentMouseButtons and a click count of 0; when
            // IsInputChar returns true, RaiseKeyPress is skipped.
            MouseArgs eventArgs = CreateMouseArgs(target, location, NativeWindowHost.CurrentMouseButtons, 0, 0);
            if (!target.IsInputChar(eventArgs))
                target.RaiseKeyPress(eventArgs);
        }

        private void OnNativeScrollWheel(nint e)
        {
            double deltaY = NativeApi.SendMessageDouble(e, NativeApi.Selector("scrollingDeltaY"));
            bool preciseScrolling = NativeApi.SendBool(e, NativeApi.Selector("hasPreciseScrollingDeltas")) != 0;
            // Precise deltas are scaled by 3 and line deltas by 120, and only whole units are
            // sent. Example: precise 0.2 twice gives 0.6 (nothing sent), then 1.2, which sends 1
            // and keeps 0.2.
            scrollDelta += (float)(preciseScrolling ? deltaY * 3 : deltaY * 120);
            int delta = (int)scrollDelta;
            if (delta == 0)
                return;
            scrollDelta -= delta;

            System.Drawing.Point location = GetEventLocation(e);
            // The wheel bubbles from the hit control up its parents; it stops when a preview
            // handler sets Toggled or when ProcessMnemonic returns true.
            for (Control2 control = HitTest(location); control != null; control = control.GetParent())
            {
                MouseArgs eventArgs = CreateMouseArgs(control, location, RenderOptions.None, 0, delta);
                if (control.HasPreviewKeyDownHandler())
                {
                    control.RaisePreviewKeyDown(eventArgs);
                    if ((eventArgs as ToggleButton)?.Toggled() == true)
                        return;
                }
                if (control.ProcessMnemonic(eventArgs))
                    return;
            }
        }

        private void OnNativeKey(nint e, bool value)
        {
            // The mapped key code and the current modifier keys are OR-ed into one RootControl
            // value used for both key down and key up.
            RootControl hotkeyModifier = (RootControl)((int)NativeWindowHost.MapKeyCode((int)(ushort)NativeApi.SendLong(e, NativeApi.Selector("keyCode"))) | (int)NativeWindowHost.CurrentModifierKeys);
            Control2 control = focusedControl;
            MouseArgs2 eventArgs = new MouseArgs2(hotkeyModifier);
            if (value)
            {
                // If d() or E() is set after key-down dispatch, the characters and the cancel and
                // accept buttons are skipped.
                DispatchKeyDown(control, eventArgs);
                if (eventArgs.d() || eventArgs.E())
                    return;

                string text = NativeApi.ToManagedString(NativeApi.Send(e, NativeApi.Selector("characters")));
                for (int i = 0; i < text.Length; i++)
                {
                    char charCode = text[i];
                    // Characters from U+F700 to U+F8FF get no key press.
                    if (charCode >= '\uF700' && charCode <= '\uF8FF')
                        continue;
                    // U+0003 is delivered as '\r'; every other character is delivered unchanged.
                    DispatchKeyPress(control, new DragArgs(charCode == '\u0003' ? '\r' : charCode));
                }

                if (eventArgs.a() == RootControl.e)
                {
                    // The cancel button runs N() even when focus is in a native text field.
                    GetRegion()?.N();
                    return;
                }

                // 在文本框回车的时候禁止发送 DefaultButton, 保持原样
                if (eventArgs.a() == RootControl.b && !(control is NativeTextFieldBase))
                {
                    GetContextMenu()?.N();
                    return;
                }
            }
            else
            {
                // Key up goes to the form first with key preview on, and then to the focused
                // control unless d() is set.
                if (GetDefaultRenderer())
                    base.RaiseMouseHover(eventArgs);
                if (!eventArgs.d() && control != null && control != this && !control.GetResizeEnabled())
                    control.RaiseMouseHover(eventArgs);
            }
        }

        internal void DispatchKeyDown(Control2 target, MouseArgs2 hotkey)
        {
            // With key preview the form sees the key first and d() can stop it; without preview
            // and with no focused control, the form is the only receiver.
            if (GetDefaultRenderer())
                base.RaiseMouseWheel(hotkey);
            if (!hotkey.d() && target != null && target != this && !target.GetResizeEnabled())
                target.RaiseMouseWheel(hotkey);
            else if (!GetDefaultRenderer() && !hotkey.d() && target == null)
                base.RaiseMouseWheel(hotkey);
        }

        internal void DispatchKeyPress(Control2 target, DragArgs key)
        {
            // With key preview the form's handler runs first, and a() set there stops delivery to
            // the target.
            if (GetDefaultRenderer())
                base.RaiseDragOver(key);
            if (!key.a() && target != null && target != this && !target.GetResizeEnabled())
                target.RaiseDragOver(key);
        }
    }
}

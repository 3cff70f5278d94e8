using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using App;
using App.Panels;
using Launcher;

namespace Controls
{
    /// <summary>
    /// Root of the classic-window controls: child tree, bounds and layout, visibility, text, font,
    /// colours, input hooks and painting. NativeView (the window) dispatches the native events.
    /// </summary>
    public class Control2 : App.ComponentBase, IDisposable
    {
        public class ControlCollection : List<Control2>
        {
            readonly Control2 owner;
            public ControlCollection(Control2 owner) { this.owner = owner; }
            /// <summary>
            /// A control leaves its old parent first, so it belongs to only one collection.
            /// Re-adding it to the same owner moves it to the end.
            /// </summary>
            public new void Add(Control2 c) { if (c == null) return; c.parent?.Controls.Remove(c); base.Add(c); c.parent = owner; c.OnParentChanged(); owner.PerformLayout(); }
            /// <summary>
            /// The parent is cleared and layout runs only if the control was actually in the list.
            /// </summary>
            public new void Remove(Control2 c) { if (base.Remove(c)) { c.parent = null; owner.PerformLayout(); } }
            /// <summary>
            /// The loop walks a copy because Remove changes the list.
            /// </summary>
            public new void Clear() { foreach (var c in ToArray()) Remove(c); }
            public Control2 ItemAt(int i) => this[i];
            /// <summary>
            /// The index is clamped after removal. A control not in the list is not inserted.
            /// </summary>
            public void SetChildIndex(Control2 c, int i) { if (base.Remove(c)) Insert(Math.Min(i, Count), c); }
        }

        Control2 parent;
        ControlCollection controls;
        int x, y, width, height;
        bool visible = true, enabled = true, autoSize, tabStop = true, disposed, capture, created;
        string text = "";
        FontSpec font;
        Color foreColor, backColor;
        CursorInfo cursor;
        MenuHost contextMenu;
        /// <summary>
        /// The default anchor keeps position and size fixed when the parent resizes.
        /// </summary>
        LayoutFlags anchor = LayoutFlags.Left | LayoutFlags.Top;
        Thickness padding, margin;
        Size minimumSize, maximumSize;
        /// <summary>
        /// This is a counter: nested SuspendLayout calls need as many resumes before layout runs.
        /// </summary>
        int layoutSuspended;
        public bool ShouldRender = true;
        EventHandler click, textChanged, sizeChanged, visibleChanged, mouseEnter, mouseLeave, gotFocus, lostFocus;
        EventHandler<MouseArgs> mouseDown, mouseUp, mouseMove, mouseWheel;
        EventHandler<PaintArgs> paint;

        public Control2()
        {
            controls = new ControlCollection(this);
            // These virtual calls run in a subclass before its own constructor body, so overrides
            // must not rely on the subclass's fields.
            padding = GetDefaultPadding();
            Size s = GetDefaultSize();
            width = s.Width; height = s.Height;
        }

        public static FontSpec DefaultFont => SystemFonts.Default();
        public static Color GetDefaultForeColor() => Color.Black;
        /// <summary>The mouse buttons held now.</summary>
        public static RenderOptions GetDefaultRenderer() => Apartments.Models.NativeWindowHost.CurrentMouseButtons;
        /// <summary>Nothing in the code docks a control, so every child lays out by its own bounds.</summary>
        public LayoutKind GetDock() => LayoutKind.None;
        public ControlCollection Controls => controls;
        public Control2 GetParent() => parent;
        public virtual void OnParentChanged() { }
        /// <summary>The window at the top of the parent chain, or null while unparented.</summary>
        public NativeView GetRootHost() { Control2 c = this; while (c.parent != null) c = c.parent; return c as NativeView; }
        /// <summary>
        /// The walk starts at c's parent, so a control is not its own ancestor. A null c gives
        /// false.
        /// </summary>
        public bool IsAncestorOf(Control2 c) { for (c = c?.parent; c != null; c = c.parent) if (c == this) return true; return false; }
        public virtual bool IsHostActive() => GetRootHost()?.IsHostActive() ?? false;
        /// <summary>
        /// A child answers with its window's handle, and the window answers with its own.
        /// </summary>
        public nint GetHandle() => GetRootHost() is NativeView v && v != this ? v.GetHandle() : handle;
        internal nint handle;

        // bounds
        public int GetLeft() => x;
        public int GetTop() => y;
        public virtual int GetWidth() => width;
        public virtual int GetHeight() => height;
        public int GetRight() => x + width;
        public int GetBottom() => y + height;
        public Point GetLocation() => new Point(x, y);
        public virtual Size GetSize() => new Size(width, height);
        public virtual Rectangle GetBounds() => new Rectangle(x, y, width, height);
        public virtual Size GetClientSize() => new Size(width, height);
        public Rectangle GetClientRectangle() => new Rectangle(Point.Empty, GetClientSize());
        public void SetWidth(int v) => SetBoundsWithLimits(x, y, v, height);
        public void SetHeight(int v) => SetBoundsWithLimits(x, y, width, v);
        public void SetPadding(int left) => SetBoundsWithLimits(left, y, width, height);
        public virtual void SetPadding(Point p) => SetBoundsWithLimits(p.X, p.Y, width, height);
        public virtual void SetMargin(Size s) => SetBoundsWithLimits(x, y, s.Width, s.Height);
        public virtual void SetPadding(Size s) => SetBoundsWithLimits(x, y, s.Width, s.Height);
        public void SetClientSize(int w, int h) => SetPadding(new Size(w, h));
        public virtual void SetMargin(Rectangle r) => SetBoundsWithLimits(r.X, r.Y, r.Width, r.Height);
        /// <summary>Clamps the size to the minimum and maximum sizes (a zero maximum is no limit).</summary>
        public void SetBoundsWithLimits(int x, int y, int w, int h)
        {
            if (maximumSize.Width > 0) w = Math.Min(w, maximumSize.Width);
            if (maximumSize.Height > 0) h = Math.Min(h, maximumSize.Height);
            // The minimum is applied after the maximum, so it wins when they conflict: max 100,
            // min 150 and w 80 give 150.
            SetBoundsCore(x, y, Math.Max(w, minimumSize.Width), Math.Max(h, minimumSize.Height));
        }
        internal virtual void SetBoundsCore(int x, int y, int w, int h)
        {
            // An unchanged box returns before any event or invalidation. This also ends the
            // re-entry from PerformLayout.
            if (this.x == x && this.y == y && width == w && height == h) return;
            bool resized = width != w || height != h;
            // The deltas are taken before the fields change: width 200 to 250 gives dw 50 for the
            // anchored children.
            int dw = w - width, dh = h - height;
            this.x = x; this.y = y; width = w; height = h;
            // Children are re-anchored before OnSizeChanged runs, so its handlers see them already
            // moved.
            if (resized) { foreach (Control2 c in controls) c.AdjustForAnchor(dw, dh); OnSizeChanged(EventArgs.Empty); }
            if (resized && parent != null && parent.autoSize) parent.PerformLayout();
            OnBoundsChangedCore();
            parent?.Invalidate();
            Invalidate();
        }
        internal virtual void OnBoundsChangedCore() { }
        /// <summary>Moves or stretches this child when its parent grows by (dw, dh), by its anchor.</summary>
        public void AdjustForAnchor(int dw, int dh)
        {
            int nx = x, ny = y, nw = width, nh = height;
            // Left and Right together stretch the width by dw, while Right alone shifts x by dw. A
            // shrinking result is clamped to 0 below.
            if ((anchor & LayoutFlags.Right) != 0) { if ((anchor & LayoutFlags.Left) != 0) nw += dw; else nx += dw; }
            if ((anchor & LayoutFlags.Bottom) != 0) { if ((anchor & LayoutFlags.Top) != 0) nh += dh; else ny += dh; }
            SetBoundsWithLimits(nx, ny, Math.Max(0, nw), Math.Max(0, nh));
        }
        public void SetMargin(LayoutFlags v) => anchor = v;
        public void SetMargin(Thickness v) => margin = v;
        object tag;
        public void SetMargin(object v) => tag = v;
        ControlStyles styles;
        public void SetStyle(ControlStyles s, bool v) => styles = v ? styles | s : styles & ~s;
        public Size GetMinimumSize() => minimumSize;
        public void SetMinimumSize(Size v) { minimumSize = v; SetBoundsWithLimits(x, y, width, height); }
        public Size GetMaximumSize() => maximumSize;
        public void SetMaximumSize(Size v) { maximumSize = v; SetBoundsWithLimits(x, y, width, height); }
        protected virtual Size GetDefaultSize() => Size.Empty;
        protected virtual Thickness GetDefaultPadding() => default;
        public Thickness GetPadding() => padding;
        public void SetPadding(Thickness v) { padding = v; PerformLayout(); Invalidate(); }
        public Thickness GetMargin() => padding;
        public bool GetAutoSize() => autoSize;
        /// <summary>An auto-sized control takes its preferred size after each layout pass.</summary>
        public void SetAutoSize(bool v) { autoSize = v; PerformLayout(); }
        public virtual Size GetPreferredSizeCore(Size proposed) => GetSize();
        public virtual Size GetPreferredSize(Size proposed) => GetPreferredSizeCore(proposed);
        /// <summary>Offset of this control's origin from the window's content origin.</summary>
        public Point GetScreenOffset()
        {
            Point p = Point.Empty;
            // Each level adds its position and subtracts its parent's scroll offset. The window's
            // own position is added in PointToScreen.
            for (Control2 c = this; c != null && !(c is NativeView); c = c.parent) { p.Offset(c.x, c.y); if (c.parent != null) { Point s = c.parent.GetScrollOffset(); p.Offset(-s.X, -s.Y); } }
            return p;
        }
        internal virtual Point GetScrollOffset() => Point.Empty;
        public Point PointToScreen(Point p)
        {
            // The window itself has a zero offset. An unparented control gets empty bounds, so
            // only its offset is added.
            NativeView v = GetRootHost(); Point o = this is NativeView ? Point.Empty : GetScreenOffset();
            Rectangle b = v?.GetBounds() ?? Rectangle.Empty;
            return new Point(p.X + o.X + b.X, p.Y + o.Y + b.Y);
        }
        public Point PointToClient(Point p) { Point z = PointToScreen(Point.Empty); return new Point(p.X - z.X, p.Y - z.Y); }
        /// <summary>Deepest visible, enabled child under a point given in this control's coordinates.</summary>
        public Control2 HitTest(Point p)
        {
            Point s = GetScrollOffset();
            // Later children paint over earlier ones, so they are tested first.
            for (int i = controls.Count - 1; i >= 0; i--)
            {
                Control2 c = controls[i];
                if (!c.GetVisibleFlag() || !c.GetBounds().Contains(p.X + s.X, p.Y + s.Y)) continue;
                // The point is shifted by the scroll offset and then into the child's coordinates.
                // A child with no hit grandchild returns itself.
                return c.HitTest(new Point(p.X + s.X - c.x, p.Y + s.Y - c.y));
            }
            return this;
        }
        public void BringToFront() { if (parent != null) parent.controls.SetChildIndex(this, parent.controls.Count); Invalidate(); }

        // layout
        public void SuspendLayout() => layoutSuspended++;
        public void ResumeLayout() => ResumeLayoutCore(true);
        /// <summary>
        /// The counter never goes below zero. PerformLayout still does nothing until it reaches
        /// zero.
        /// </summary>
        public void ResumeLayoutCore(bool perform) { if (layoutSuspended > 0) layoutSuspended--; if (perform) PerformLayout(); }
        /// <summary>
        /// The auto-size resize re-enters PerformLayout through OnSizeChanged. This ends once
        /// GetPreferredSize returns the current size and SetBoundsCore returns early.
        /// </summary>
        public void PerformLayout() { if (layoutSuspended != 0) return; LayoutDockedChildren(); if (autoSize) SetMargin(GetPreferredSize(Size.Empty)); }
        internal virtual void LayoutDockedChildren() { }
        internal void RaiseFontChangedAndLoadChildren() { foreach (Control2 c in controls.ToArray()) c.RaiseFontChangedAndLoadChildren(); }

        // visibility
        public bool GetVisibleFlag() => visible;
        /// <summary>
        /// This sets the flag raw: no event and no repaint, unlike SetVisible.
        /// </summary>
        public void SetVisibleFlag(bool v) => visible = v;
        public void ClearVisibleFlag() => visible = false;
        public void SetVisible(bool v) => SetMargin(v);
        protected virtual void SetMargin(bool value)
        {
            if (visible == value) return;
            visible = value;
            OnVisibleChanged(EventArgs.Empty);
            parent?.Invalidate();
        }
        /// <summary>
        /// A control counts as visible only if every ancestor is visible.
        /// </summary>
        public bool IsEffectivelyVisible() { for (Control2 c = this; c != null; c = c.parent) if (!c.visible) return false; return true; }
        public void Show() => SetVisible(true);
        public void Hide() => SetVisible(false);
        protected virtual void OnVisibleChanged(EventArgs e) => visibleChanged?.Invoke(this, e);
        public bool IsEnabledInHierarchy() { for (Control2 c = this; c != null; c = c.parent) if (!c.enabled) return false; return true; }
        public void SetEnabled(bool v) { if (enabled == v) return; enabled = v; OnEnabledChanged(EventArgs.Empty); }
        protected virtual void OnEnabledChanged(EventArgs e) => Invalidate();
        public void SetCanSelect(bool v) => tabStop = v;
        /// <summary>
        /// Only this control's own flags count here, not its ancestors'.
        /// </summary>
        public bool CanSelect() => tabStop && enabled && visible;

        // text, font, colours, cursor, menu
        public virtual string Text { get => Text2(); set => SetMargin(value); }
        public virtual string Text2() => text;
        /// <summary>
        /// Null becomes empty. Unchanged text raises nothing.
        /// </summary>
        public virtual void SetMargin(string value) { value ??= ""; if (text == value) return; text = value; OnTextChanged(EventArgs.Empty); Invalidate(); }
        protected virtual void OnTextChanged(EventArgs e) => textChanged?.Invoke(this, e);
        public FontSpec Font { get => Font2(); set => SetMargin(value); }
        /// <summary>Falls back to the parent's font, then the default font.</summary>
        public virtual FontSpec Font2() => font ?? parent?.Font ?? DefaultFont;
        public virtual void SetMargin(FontSpec value) { font = value; PerformLayout(); Invalidate(); }
        public bool HasForeColor() => !foreColor.IsEmpty;
        public bool HasBackColor() => !backColor.IsEmpty;
        /// <summary>
        /// An empty colour inherits from the parent chain, then falls back to the default.
        /// </summary>
        public virtual Color GetForeColor() => !foreColor.IsEmpty ? foreColor : parent?.GetForeColor() ?? GetDefaultForeColor();
        public virtual void SetPadding(Color v) { foreColor = v; Invalidate(); }
        public virtual Color GetBackColor() => !backColor.IsEmpty ? backColor : parent?.GetBackColor() ?? SystemColors.Control;
        public virtual void SetMargin(Color v) { backColor = v; Invalidate(); }
        public CursorInfo GetCursor() => cursor;
        public void SetMargin(CursorInfo v) => cursor = v;
        public MenuHost GetContextMenu() => contextMenu;
        public void SetMargin(MenuHost v) => contextMenu = v;

        // focus and capture
        public virtual bool Focus() { NativeView v = GetRootHost(); if (v == null || !CanSelect()) return false; v.AddControlInternal(this); return true; }
        public bool Focused() => GetRootHost()?.focusedControl == this;
        /// <summary>
        /// Releasing capture clears the window's capture only if this control holds it.
        /// </summary>
        public void SetCapture(bool v) { NativeView w = GetRootHost(); if (w == null) return; capture = v; if (v) w.capturedControl = this; else if (w.capturedControl == this) w.capturedControl = null; }
        /// <summary>
        /// Both this control's flag and the window's pointer must agree, so another control's
        /// capture makes this false.
        /// </summary>
        public bool HasCapture() => capture && GetRootHost()?.capturedControl == this;
        internal void RaiseBackColorAndEnabledChanged() { OnEnter(EventArgs.Empty); gotFocus?.Invoke(this, EventArgs.Empty); Invalidate(); }
        internal void RaiseParentAndForeColorChanged() { lostFocus?.Invoke(this, EventArgs.Empty); Invalidate(); }
        protected virtual void OnEnter(EventArgs e) { }

        // events
        public void SetMargin(EventHandler h) => click += h;
        public void SetPadding(EventHandler h) => click -= h;
        public void AddMouseDown(EventHandler<MouseArgs> h) => mouseDown += h;
        public void AddMouseUp(EventHandler<MouseArgs> h) => mouseUp += h;
        public void AddMouseDown(EventHandler h) => mouseEnter += h;
        public void AddMouseUp(EventHandler h) => mouseLeave += h;
        public void AddMouseMove(EventHandler<MouseArgs> h) => mouseMove += h;
        public void AddPaint(EventHandler<PaintArgs> h) => paint += h;
        public void AddTextChanged(EventHandler h) => textChanged += h;
        public void AddSizeChanged(EventHandler h) => sizeChanged += h;
        protected virtual void OnClick(EventArgs e) => click?.Invoke(this, e);
        protected virtual void OnSizeChanged(EventArgs e) { sizeChanged?.Invoke(this, e); PerformLayout(); }
        protected virtual void OnInvalidated(EventArgs e) { }

        // input hooks the window calls; the bool hooks return true when they handled the event
        internal virtual bool IsInputKey(MouseArgs e) => false;
        internal virtual bool IsMnemonicKey(MouseArgs e) => false;
        internal virtual bool IsInputChar(MouseArgs e) => false;
        internal virtual bool ProcessMnemonic(MouseArgs e) => false;
        internal virtual bool SetMargin(Point p) => false;
        /// <summary>
        /// This is true when handlers are attached or a subclass overrides OnPreviewKeyDown, which
        /// makes the found method's DeclaringType differ.
        /// </summary>
        public bool HasPreviewKeyDownHandler() => mouseWheel != null || GetType().GetMethod(nameof(OnPreviewKeyDown), BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(MouseArgs) }, null)?.DeclaringType != typeof(Control2);
        /// <summary>
        /// Only this raise checks the whole enabled chain; the other raises fire on disabled
        /// controls too.
        /// </summary>
        internal void RaiseKeyDown(MouseArgs e) { if (IsEnabledInHierarchy()) SetMargin(e); }
        internal void RaiseKeyUp(MouseArgs e) => SetPadding(e);
        internal void RaiseKeyPress(MouseArgs e) => OnKeyPress(e);
        internal void RaisePreviewKeyDown(MouseArgs e) => OnPreviewKeyDown(e);
        internal void RaiseClickAndDragEnter(MouseArgs e) => OnClick(e);
        internal void RaiseDoubleClickAndDragDrop(MouseArgs e) => OnClick(e);
        internal void RaiseMouseDown() { OnMouseEnter(EventArgs.Empty); mouseEnter?.Invoke(this, EventArgs.Empty); }
        internal void RaiseMouseUp() { OnMouseLeave(EventArgs.Empty); mouseLeave?.Invoke(this, EventArgs.Empty); }
        internal void RaiseMouseWheel(MouseArgs2 e) => SetMargin(e);
        internal void RaiseMouseHover(MouseArgs2 e) => SetPadding(e);
        internal void RaiseDragOver(DragArgs e) => OnKeyPress(e);
        protected virtual void OnMouseEnter(EventArgs e) { }
        protected virtual void OnMouseLeave(EventArgs e) { }
        protected virtual void SetMargin(MouseArgs e) => mouseDown?.Invoke(this, e);
        protected virtual void SetPadding(MouseArgs e) => mouseUp?.Invoke(this, e);
        protected virtual void OnKeyPress(MouseArgs e) => mouseMove?.Invoke(this, e);
        protected virtual void OnPreviewKeyDown(MouseArgs e) => mouseWheel?.Invoke(this, e);
        EventHandler<MouseArgs2> keyDown;
        public void AddKeyDown(EventHandler<MouseArgs2> h) => keyDown += h;
        protected virtual void SetMargin(MouseArgs2 e) => keyDown?.Invoke(this, e);
        protected virtual void SetPadding(MouseArgs2 e) { }
        protected virtual void OnKeyPress(DragArgs e) { }

        // painting
        public virtual void Invalidate() { OnInvalidated(EventArgs.Empty); GetRootHost()?.Invalidate(); }
        public void Invalidate(bool children) => Invalidate();
        /// <summary>Paints the background, OnPaint and then the visible children, each translated and clipped to its bounds.</summary>
        public void PaintControl(Graphics2 g)
        {
            Rectangle r = GetClientRectangle();
            // The background is filled only with an own colour or at the root. Otherwise a child
            // shows the parent's paint beneath it.
            if (HasBackColor() || parent == null) using (var b = new SolidBrush(GetBackColor())) g.FillRectangle(b, r);
            SetMargin(new PaintArgs(g, r));
            Point s = GetScrollOffset();
            // Paint walks a copy so handlers may change the children. Hidden or zero-sized
            // children are skipped.
            foreach (Control2 c in controls.ToArray())
            {
                if (!c.visible || c.width <= 0 || c.height <= 0) continue;
                // Saving and restoring keeps each child's translate and clip from leaking into its
                // siblings.
                var st = g.Save();
                g.Translate(c.x - s.X, c.y - s.Y);
                g.SetClip(new Rectangle(0, 0, c.width, c.height));
                c.PaintControl(g);
                g.Restore(st);
            }
            // This hook runs after the children, so it paints over them.
            SetMargin(g);
        }
        protected virtual void SetMargin(PaintArgs e) => paint?.Invoke(this, e);
        internal virtual void SetMargin(Graphics2 g) { }

        // lifetime
        public void SetPadding(Action a) => ClassicWindowHost.EnqueueUiAction(a);
        public bool GetResizeEnabled() => disposed;
        /// <summary>
        /// A second Dispose does nothing.
        /// </summary>
        public void Dispose() { if (disposed) return; SetPadding(true); disposed = true; }
        protected virtual void SetPadding(bool disposing)
        {
            if (!disposing) return;
            // Each child removes itself from this collection while disposing, so the loop walks a
            // copy.
            foreach (Control2 c in controls.ToArray()) c.Dispose();
            parent?.Controls.Remove(this);
        }
    }
}

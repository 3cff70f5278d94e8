namespace App.Panels
{
    /// <summary>The one window base of the classic windows (the host keys it by WindowKey).</summary>
    public class ClassicWindow : WindowLayout
    {
        public string WindowKey;
        /// <summary>F1-F9 with no modifier open the game's menus from any classic window, as the game's own keys do (MainGame.TryOpenMenu).</summary>
        public ClassicWindow() => AddKeyDown((s, e) => { if (e.KeyCode < Launcher.RootControl.F1 || e.KeyCode > Launcher.RootControl.F9 || e.HasShift || e.HasAlt || e.HasControl) return; int n = e.KeyCode - Launcher.RootControl.F1; global::Controls.ClassicWindowHost.EnqueueUiAction((global::Canvas.MainGame g) => g.TryOpenMenu(n)); e.Handled = e.SuppressKeyPress = true; });
        public void Close() => GetDefaultMargin();
        public void Destroy() => Dispose();
        public int Scale(int v) => SetMargin(v);
        public int ScaleValue(int v) => SetMargin(v);
        public int Scaled(int v) => SetMargin(v);
        public int Px(int v) => SetMargin(v);
        public float ScaleFactor => GetForwardButton();
        public System.Drawing.Size ScaleSize(int w, int h) => new(SetMargin(w), SetMargin(h));
        public System.Drawing.Point ScalePoint(int x, int y) => new(SetMargin(x), SetMargin(y));
        public System.Drawing.Size MakeSize(int w, int h) => ScaleSize(w, h);
        public System.Drawing.Point MakePoint(int x, int y) => ScalePoint(x, y);
        public void ResizeTo(int w, int h) => SetClientSize(w, h);
        public void ResizeClient(int w, int h) => SetClientSize(w, h);
        public void SetSize(int w, int h) => SetClientSize(w, h);
        /// <summary>The host's flag for this window's key follows its visibility (MainGame pushes content only while it is set).</summary>
        protected override void OnVisibleChanged(System.EventArgs e) { base.OnVisibleChanged(e); global::Controls.ClassicWindowHost.SetFlag(WindowKey ?? "", GetVisibleFlag()); }
        /// <summary>The title-bar close box closes the window, then MainGame runs its closer for this key (MainGame.OnWindowClosed).</summary>
        internal override void CloseFromNative() { base.CloseFromNative(); if (!GetVisibleFlag()) global::Controls.ClassicWindowHost.EnqueueUiAction((global::Canvas.MainGame g) => g.OnWindowClosed(WindowKey)); }
        protected virtual bool SupportsScaling => true;
        protected virtual bool AllowsSelection() => true;
        protected virtual bool ShowWithoutActivation => false;
    }
    public class FormBase : ClassicWindow { }
}

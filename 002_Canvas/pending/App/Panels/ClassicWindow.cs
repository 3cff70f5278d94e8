namespace App.Panels
{
    /// <summary>The one window base of the classic windows (the host keys it by WindowKey).</summary>
    public class ClassicWindow : WindowLayout
    {
        public string WindowKey;
        public void Close() => GetDefaultMargin();
        public void Destroy() => Dispose();
    }
    public class FormBase : ClassicWindow { }
    public class w : ClassicWindow { }
}

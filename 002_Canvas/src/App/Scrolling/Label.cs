global using TextLabel = App.Scrolling.Label;
using System.Drawing;
using Controls;
using Launcher;

namespace App.Scrolling
{
    /// <summary>
    /// The classic windows' text label (also named TextLabel): paints Text by its alignment, and sizes itself to the text when AutoSize is on,
    /// wrapping at a set maximum width.
    /// </summary>
    public class Label : Control2
    {
        Behavior align = Behavior.Snap;
        public void SetAlignment(Behavior v) { align = v; Invalidate(); }
        public void SetTextAlign(Behavior v) => SetAlignment(v);
        public void AutoSize(Behavior v) => SetAlignment(v);
        protected override Size GetDefaultSize() => new Size(100, 23);
        public override Size GetPreferredSizeCore(Size proposed)
        {
            Thickness p = GetPadding();
            int max = GetMaximumSize().Width;
            Size s = TextPainter.MeasureTextWithin(Text, Font, new Size(max > 0 ? max - p.Horizontal : 0, 0), Capabilities.Rename);
            return new Size(s.Width + p.Horizontal, s.Height + p.Top + p.Bottom);
        }
        protected override void OnTextChanged(System.EventArgs e) { base.OnTextChanged(e); if (GetAutoSize()) SetMargin(GetPreferredSize(Size.Empty)); }
        // Behavior holds ContentAlignment values: bits 0x111 left, 0x222 centre, 0x444 right columns.
        protected override void SetMargin(PaintArgs e)
        {
            int a = (int)align;
            Capabilities f = (a & 0x444) != 0 ? Capabilities.Execute : (a & 0x222) != 0 ? Capabilities.Write : Capabilities.None;
            f |= (a & 0x70) != 0 ? Capabilities.Append : (a & 0x700) != 0 ? Capabilities.Delete : Capabilities.None;
            Thickness p = GetPadding();
            Size c = GetClientSize();
            Color color = IsEnabledInHierarchy() ? GetForeColor() : Color.FromArgb(120, 120, 120);
            TextPainter.DrawText(e.Renderer, Text, Font, new Rectangle(p.Left, p.Top, c.Width - p.Horizontal, c.Height - p.Top - p.Bottom), color, f | Capabilities.Rename);
            base.SetMargin(e);
        }
    }
}

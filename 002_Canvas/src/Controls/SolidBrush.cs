/*
 * Brush holding one changeable color. Pen reads it through Color() when built from a brush, and
 * gives black for any other brush type.
 */
namespace Controls
{
    /// <summary>
    /// Brush that fills with a single color.
    /// </summary>
    public sealed class SolidBrush : global::App.BrushBase
    {
        private System.Drawing.Color color;

        public System.Drawing.Color Color()
        {
            return color;
        }

        public void Color(System.Drawing.Color value)
        {
            color = value;
        }

        public SolidBrush(System.Drawing.Color value)
        {
            Color(value);
        }
    }
}

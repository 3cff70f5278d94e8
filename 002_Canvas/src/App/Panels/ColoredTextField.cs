/*
 * A native text field that its constructor switches to multiline. The tint colour and the boolean
 * flag are stored in private fields and only returned by their getters here.
 */
using App.Scrolling;

using Color = System.Drawing.Color;

namespace App.Panels
{
    /// <summary>
    /// A multiline native text field.
    /// </summary>
    /// <seealso href="https://developer.apple.com/documentation/appkit/nstextfield" />
    public class ColoredTextField : NativeTextFieldBase
    {
        public ColoredTextField()
        {
            // No native field exists yet, so UpdateProperties returns early. The multiline flag is
            // applied when the native field is later created.
            SetIsTransparent(true);
        }

        private Color tint;
        /// <summary>
        /// Gets/Sets the tint colour.
        /// </summary>
        public Color RegisterClasses() => tint;
        public void TintColor(Color value)
        {
            tint = value;
        }

        private bool borderStyle;
        public bool BorderStyle() => borderStyle;
        public void SetCanSelect(bool value)
        {
            borderStyle = value;
        }
    }
}

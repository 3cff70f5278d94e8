using System;
using System.Drawing;
using Controls;
using Launcher;

namespace App
{
    /// <summary>Flat-style colours and border of a button.</summary>
    public class Appearance
    {
        /// <summary>
        /// A border is 1 pixel wide until it is set.
        /// </summary>
        int borderSize = 1;
        Color borderColor, mouseDownBackColor, mouseOverBackColor, checkedBackColor;
        public int BorderSize() => borderSize;
        public void SetBorderSize(int v) => borderSize = v;
        /// <summary>
        /// Sets the border width, not the control's size.
        /// </summary>
        public void SetSize(int v) => borderSize = v;
        public Color BorderColor() => borderColor;
        public Color MouseDownBackColor() => mouseDownBackColor;
        public Color MouseOverBackColor() => mouseOverBackColor;
        public Color CheckedBackColor() => checkedBackColor;
    }

    /// <summary>
    /// Button base: hover and pressed state from the mouse, flat style and appearance, image and
    /// alignment, mnemonics.
    /// </summary>
    public class ControlBase : Control2
    {
        protected bool isHovered, isPressed;
        readonly Appearance flat = new Appearance();
        Phase style = Phase.Start;
        bool useMnemonic = true, useVisualStyleBackColor = true, autoEllipsis;
        Behavior textAlign = Behavior.Float, imageAlign = Behavior.Float;
        public PixelBitmap Image;

        /// <summary>
        /// Raises the click exactly as a real click would, with EventArgs.Empty.
        /// </summary>
        public void N() => OnClick(EventArgs.Empty);
        public Appearance GetFlatAppearance() => flat;
        public Appearance FlatAppearance() => flat;
        public Appearance GetBorder() => flat;
        public Appearance Accent() => flat;
        public Phase GetStyle() => style;
        /// <summary>
        /// Invalidate makes the next paint use the new style; alignment changes do the same.
        /// </summary>
        public void SetFlatStyle(Phase v) { style = v; Invalidate(); }
        public void SetPhase(Phase v) => SetFlatStyle(v);
        public bool UseMnemonic() => useMnemonic;
        public void SetUseMnemonic(bool v) => useMnemonic = v;
        public bool UseVisualStyleBackColor() => useVisualStyleBackColor;
        public void SetUseVisualStyleBackColor(bool v) => useVisualStyleBackColor = v;
        public void SetUseSystemStyle(bool v) => useVisualStyleBackColor = v;
        public void SetUseVisualStyle(bool v) => useVisualStyleBackColor = v;
        public void SetUseThemeColors(bool v) => useVisualStyleBackColor = v;
        /// <summary>
        /// Sets only the visual-style back colour flag. SetButtonEnable goes through here too and
        /// changes nothing else.
        /// </summary>
        public void B(bool v) => useVisualStyleBackColor = v;
        /// <summary>
        /// Tab stop and focus both map to CanSelect.
        /// </summary>
        public void SetTabStop(bool v) => SetCanSelect(v);
        public void SetEnableFocus(bool v) => SetCanSelect(v);
        public void SetButtonEnable(bool v) => B(v);
        public bool AutoEllipsis() => autoEllipsis;
        public Behavior TextAlign() => textAlign;
        public void SetTextAlign(Behavior v) { textAlign = v; Invalidate(); }
        public Behavior ImageAlign() => imageAlign;

        protected virtual Size DefaultSize() => Size.Empty;
        protected override Size GetDefaultSize() => DefaultSize();
        /// <summary>Auto-sized (check boxes): the text plus the 18-pixel box and gap.</summary>
        public override Size GetPreferredSizeCore(Size proposed) { Size t = TextPainter.MeasureText(Text, Font); return new Size(t.Width + 22, System.Math.Max(t.Height + 4, 17)); }
        /// <summary>
        /// The background paints first so the foreground draws over it. By default OnPaint runs the
        /// base paint.
        /// </summary>
        protected override void SetMargin(PaintArgs e) { OnPaintBackground(e); OnPaint(e); }
        protected virtual void OnPaintBackground(PaintArgs e) { }
        protected virtual void OnPaint(PaintArgs e) => base.SetMargin(e);
        protected override void OnMouseEnter(EventArgs e) { isHovered = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { isHovered = false; Invalidate(); }
        /// <summary>
        /// pressed is set before the base handler runs, so its listeners already see the pressed
        /// state. The release handler clears it the same way.
        /// </summary>
        protected override void SetMargin(MouseArgs e) { isPressed = true; Invalidate(); base.SetMargin(e); }
        protected override void SetPadding(MouseArgs e) { isPressed = false; Invalidate(); base.SetPadding(e); }
    }
}

/*
 * Three self-drawn controls built on ControlBase: a push button, a check box and a radio button.
 * Each keeps its state in private fields and repaints in OnPaint from that state and from hover,
 * enabled and flat-appearance values read from the base class. Each computes a preferred size from
 * its measured text after mnemonic processing. A click goes through OnClick, which first updates
 * state (toggling, checking, or passing the icon value to the root host) and then calls the base
 * handler, so Click subscribers see the new state. The check setters raise their change events and
 * invalidate only when the value actually changes, and the radio button also walks its parent's
 * children so that only one stays checked.
 */
using System;
using System.Drawing;
using App;
using App.Scrolling;
using Apartments.Models;
using Canvas;
using Controls;
using Launcher;
using SolidBrush = Controls.SolidBrush;

namespace App.Panels
{
    /// <summary>
    /// A push button that paints its own background, border, image and text in a flat or themed
    /// style, and hands its Icon value to the root host when clicked.
    /// </summary>
    public class ImageButton : ControlBase
    {
        /// <summary>
        /// Value passed to the root host on click; ItemState.Idle means nothing is passed.
        /// </summary>
        private ItemState icon;

        private Appearance accent = new Appearance();

        public ItemState Icon()
        {
            return this.icon;
        }

        public void SetIcon(ItemState value)
        {
            this.icon = value;
        }

        public Appearance Accent()
        {
            return this.accent;
        }

        public void SetAccent(Appearance value)
        {
            this.accent = value;
        }

        /// <summary>
        /// Gets the default size of the button.
        /// </summary>
        protected override Size DefaultSize()
        {
            return new Size(75, 23);
        }

        /// <summary>
        /// Gets the preferred size of the button for its text using
        /// the current font.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            SizeF textSize = TextLayout.MeasureString(DrawingHelpers.ProcessMnemonic(this.Text, this.UseMnemonic()), this.Font, 0f, false);
            // Pads the measured text by 16 px across and 10 px down, plus the margin; e.g. text
            // measuring 40.7 x 13.2 with no margin gives 56 x 23, the same as the default size.
            return new Size((int)textSize.Width + 16 + this.GetMargin().Horizontal, (int)textSize.Height + 10 + this.GetMargin().Vertical);
        }

        protected override void OnClick(EventArgs e)
        {
            // The icon is passed on only when it is not Idle and a root host exists; otherwise the
            // click goes straight to the base handler.
            bool hasIcon = this.Icon() != ItemState.Idle;
            if (hasIcon)
            {
                NativeView host = this.GetRootHost();
                bool hasHost = host != null;
                if (hasHost)
                {
                    host.SetMargin(this.Icon());
                }
            }
            // The host already holds the icon by the time Click subscribers run.
            base.OnClick(e);
        }

        /// <summary>
        /// Left empty so the base background pass draws nothing; OnPaint fills the background
        /// itself and skips the fill when the chosen color is fully transparent.
        /// </summary>
        protected override void OnPaintBackground(PaintArgs e)
        {
        }

        protected override void OnPaint(PaintArgs e)
        {
            Graphics2 graphics = e.GetGraphics();
            // A style of Phase.Init selects flat drawing, where colors and border come from the
            // control and its flat appearance instead of the fixed themed values below.
            bool isFlat = this.GetStyle() == Phase.Init;
            // Non-flat buttons that use the visual-style back color get a fixed light grey
            // background and black text; all others use the control's own colors.
            Color backColor = isFlat || !this.UseVisualStyleBackColor() ? this.GetBackColor() : Color.FromArgb(225, 225, 225);
            Color foreColor = isFlat || !this.UseVisualStyleBackColor() ? this.GetForeColor() : Color.Black;
            bool enabled = this.IsEnabledInHierarchy();
            if (enabled)
            {
                // The pressed shade needs both the mouse held and the pointer over the button, so
                // dragging off while holding falls back to the normal color.
                bool pressed = this.isPressed && this.isHovered;
                if (pressed)
                {
                    // A set MouseDownBackColor takes precedence; otherwise the brightness is
                    // adjusted by -30 for colors brighter than 0.5 and by +28 for the rest, so the
                    // themed grey 225 (brightness about 0.88) gets -30.
                    backColor = !this.GetFlatAppearance().MouseDownBackColor().IsEmpty ? this.GetFlatAppearance().MouseDownBackColor() : DrawingHelpers.AdjustBrightness(backColor, (backColor.GetBrightness() > 0.5f) ? (-30) : 28);
                }
                else
                {
                    bool hovered = this.isHovered;
                    if (hovered)
                    {
                        // Hover follows the same rule with a step of 14 either way, after any set
                        // MouseOverBackColor.
                        backColor = !this.GetFlatAppearance().MouseOverBackColor().IsEmpty ? this.GetFlatAppearance().MouseOverBackColor() : DrawingHelpers.AdjustBrightness(backColor, (backColor.GetBrightness() > 0.5f) ? (-14) : 14);
                    }
                }
            }
            else
            {
                // Disabled buttons get grey text and skip the hover and press shading entirely.
                foreColor = Color.FromArgb(130, 130, 130);
            }
            // A back color with zero alpha leaves the area unfilled.
            bool visibleBack = backColor.A > 0;
            if (visibleBack)
            {
                using (SolidBrush brush = new SolidBrush(backColor))
                {
                    graphics.FillRectangle(brush, 0, 0, this.GetWidth(), this.GetHeight());
                }
            }

            // Non-flat buttons always get a 1 px border; flat ones use the flat appearance's
            // BorderSize, and a size of 0 draws none.
            int borderSize = isFlat ? this.GetFlatAppearance().BorderSize() : 1;
            bool hasBorder = borderSize > 0;
            if (hasBorder)
            {
                // Flat borders fall back to the text color when no BorderColor is set; themed
                // borders are fixed grey 150.
                using (Pen pen = new Pen(isFlat ? (this.GetFlatAppearance().BorderColor().IsEmpty ? foreColor : this.GetFlatAppearance().BorderColor()) : Color.FromArgb(150, 150, 150), (float)borderSize))
                {
                    // The pen stroke is centered on the path, so the rectangle is inset by half
                    // the pen width and shrunk by the full width to keep it inside; e.g. a 2 px
                    // border is drawn at (1, 1) with size width-2 by height-2.
                    graphics.DrawRectangle(pen, borderSize / 2, borderSize / 2, this.GetWidth() - borderSize, this.GetHeight() - borderSize);
                }
            }

            // The content area is the margin-inset area shrunk by a further 2 px on each side
            // horizontally and 1 px vertically; image and text share it.
            Rectangle contentBounds = new Rectangle(this.GetMargin().Left + 2, this.GetMargin().Top + 1, this.GetWidth() - this.GetMargin().Horizontal - 4, this.GetHeight() - this.GetMargin().Vertical - 2);
            bool hasImage = this.Image != null;
            if (hasImage)
            {
                // The image is drawn before the text so the text lands on top of it.
                graphics.DrawImage(this.Image, DrawingHelpers.AlignRectangle(this.Image.GetSize(), contentBounds, this.ImageAlign()));
            }

            string text = DrawingHelpers.ProcessMnemonic(this.Text, this.UseMnemonic());
            bool hasText = text.Length > 0;
            if (hasText)
            {
                var (horizontal, vertical) = DrawingHelpers.GetAlignment(this.TextAlign());
                // Text is drawn multi-line only when it contains a newline character.
                TextLayout.DrawString(graphics, text, this.Font, foreColor, contentBounds, horizontal, vertical, text.IndexOf('\n') >= 0, this.AutoEllipsis());
            }

            // Base painting runs last so its output sits over the button's own drawing.
            this.PaintBase(e);
        }

        /// <summary>
        /// Wraps base.OnPaint so that OnPaint can call it as its final step.
        /// </summary>
        private void PaintBase(PaintArgs e)
        {
            base.OnPaint(e);
        }
    }
}

namespace App.Panels
{
    /// <summary>
    /// A check box with a two-state checked flag that can also draw as a toggle button; a click
    /// toggles it while AutoCheck is on.
    /// </summary>
    public class CheckBox : ControlBase
    {
        /// <summary>
        /// チェック状態を保持する
        /// </summary>
        private bool isChecked;

        /// <summary>
        /// When true, OnClick toggles the checked flag; the constructor turns it on.
        /// </summary>
        private bool autoCheck;

        private DisplayStyle style;

        /// <summary>
        /// Stored and returned as is; CheckState() is derived from the checked flag alone, not from
        /// this field.
        /// </summary>
        private Behavior state;

        private bool pressed;

        public event EventHandler CheckedChanged;

        /// <summary>
        /// Raised right after CheckedChanged, with the same arguments.
        /// </summary>
        public event EventHandler StateChanged;

        /// <summary>
        /// Gets whether a click toggles the check state.
        /// </summary>
        public bool AutoCheck()
        {
            return this.autoCheck;
        }

        /// <summary>
        /// Sets whether a click toggles the check state.
        /// </summary>
        public void SetAutoCheck(bool value)
        {
            this.autoCheck = value;
        }

        /// <summary>
        /// Gets the appearance of the checkbox.
        /// </summary>
        public DisplayStyle Style()
        {
            return this.style;
        }

        /// <summary>
        /// Sets the appearance of the checkbox.
        /// </summary>
        public void SetStyle(DisplayStyle value)
        {
            this.style = value;
        }

        public Behavior State()
        {
            return this.state;
        }

        public void SetState(Behavior value)
        {
            this.state = value;
        }

        public bool Pressed()
        {
            return this.pressed;
        }

        public void SetPressed(bool value)
        {
            this.pressed = value;
        }

        /// <summary>
        /// Gets the default size of the checkbox.
        /// </summary>
        protected override Size DefaultSize()
        {
            return new Size(104, 24);
        }

        /// <summary>
        /// Starts with AutoCheck on, and with both the state field and the text alignment set to
        /// Behavior.Dock.
        /// </summary>
        public CheckBox()
        {
            this.autoCheck = true;
            this.state = Behavior.Dock;
            base.SetTextAlign(Behavior.Dock);
        }

        /// <summary>
        /// Gets the check state of the checkbox.
        /// </summary>
        public bool Checked()
        {
            return this.isChecked;
        }

        /// <summary>
        /// Sets the check state of the checkbox.
        /// </summary>
        public void SetChecked(bool value)
        {
            // Setting the current value again does nothing: no events and no repaint.
            bool unchanged = this.isChecked == value;
            if (!unchanged)
            {
                this.isChecked = value;
                // The field is updated first so handlers read the new value, and the repaint
                // request follows the events.
                this.OnCheckedChanged(EventArgs.Empty);
                this.Invalidate();
            }
        }

        public CheckState CheckState()
        {
            // Maps the boolean onto the two values Checked and Unchecked.
            bool flag = !this.isChecked;
            CheckState result;
            if (flag)
            {
                result = Launcher.CheckState.Unchecked;
            }
            else
            {
                result = Launcher.CheckState.Checked;
            }
            return result;
        }

        public void SetCheckState(CheckState value)
        {
            // Any value other than Unchecked checks the box, and the change goes through
            // SetChecked and its events.
            this.SetChecked(value != Launcher.CheckState.Unchecked);
        }

        protected virtual void OnCheckedChanged(EventArgs e)
        {
            // CheckedChanged always fires before StateChanged.
            this.CheckedChanged?.Invoke(this, e);
            this.StateChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Toggles the check state on click when automatic checking is enabled.
        /// </summary>
        protected override void OnClick(EventArgs e)
        {
            bool toggle = this.AutoCheck();
            if (toggle)
            {
                // The toggle happens before base.OnClick, so Click subscribers see the new state.
                this.SetChecked(!this.Checked());
            }
            base.OnClick(e);
        }

        /// <summary>
        /// Gets the preferred size of the checkbox for its text using
        /// the current font.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            SizeF textSize = TextLayout.MeasureString(DrawingHelpers.ProcessMnemonic(this.Text, this.UseMnemonic()), this.Font, 0f, false);
            // Width is 18 px for the box and its gap, plus the text, 4 px of padding and the
            // margin; height is at least 17 px. E.g. text 50 x 14 with no margin gives 72 x 17.
            return new Size(18 + (int)textSize.Width + 4 + this.GetMargin().Horizontal, Math.Max(17, (int)textSize.Height + 2) + this.GetMargin().Vertical);
        }

        protected override void OnPaint(PaintArgs e)
        {
            Graphics2 graphics = e.GetGraphics();
            bool isButton = this.Style() == DisplayStyle.Button;
            if (isButton)
            {
                // In button style a checked box uses CheckedBackColor if one is set, else the back
                // color brightened by 30; an unchecked box under the pointer is brightened by 14;
                // otherwise the plain back color is used.
                using (SolidBrush brush = new SolidBrush(this.isChecked ? (this.GetFlatAppearance().CheckedBackColor().IsEmpty ? DrawingHelpers.AdjustBrightness(this.GetBackColor(), 30) : this.GetFlatAppearance().CheckedBackColor()) : (this.isHovered ? DrawingHelpers.AdjustBrightness(this.GetBackColor(), 14) : this.GetBackColor())))
                {
                    graphics.FillRectangle(brush, 0, 0, this.GetWidth(), this.GetHeight());
                    TextLayout.DrawString(graphics, DrawingHelpers.ProcessMnemonic(this.Text, this.UseMnemonic()), this.Font, this.GetForeColor(), new Rectangle(0, 0, this.GetWidth(), this.GetHeight()), 1, 1, false, false);
                    base.OnPaint(e);
                }
            }
            else
            {
                // The 13 px box is centered vertically; with the default height of 24, top is (24
                // - 13) / 2 = 5.
                int top = (this.GetHeight() - 13) / 2;
                // The box starts at the left margin rather than at x 0.
                int left = this.GetMargin().Left;
                using (SolidBrush box = new SolidBrush(this.IsEnabledInHierarchy() ? Color.FromArgb(245, 245, 245) : Color.FromArgb(150, 150, 150)))
                {
                    graphics.FillRectangle(box, left, top, 13, 13);
                }
                // Hovering turns the outline blue.
                Color borderColor = this.isHovered ? Color.FromArgb(0, 120, 215) : Color.FromArgb(60, 60, 60);
                using (Pen border = new Pen(borderColor, 1f))
                {
                    // Drawn 12 x 12 so the 1 px outline covers the same 13 px square as the fill.
                    graphics.DrawRectangle(border, left, top, 12, 12);
                }

                bool drawMark = this.isChecked;
                if (drawMark)
                {
                    // Anti-aliasing is turned on only for the check mark, and the previous mode is
                    // restored afterward so later drawing keeps the caller's setting.
                    GraphicsState2 previousMode = graphics.GetSmoothingMode();
                    graphics.SetSmoothingMode(GraphicsState2.AntiAlias);
                    using (Pen mark = new Pen(Color.FromArgb(20, 20, 20), 1.8f))
                    {
                        // A three-point polyline forms the tick, with offsets measured from the
                        // box's top-left corner.
                        graphics.DrawLines(mark, new PointF[]
                        {
                        new PointF(left + 3f, top + 6.5f),
                        new PointF(left + 5.5f, top + 9.5f),
                        new PointF(left + 10f, top + 3.5f)
                        });
                        graphics.SetSmoothingMode(previousMode);
                    }
                }

                Color textColor = this.IsEnabledInHierarchy() ? this.GetForeColor() : Color.FromArgb(130, 130, 130);
                // Text starts after the box and a 5 px gap (left + 18), is multi-line only when
                // AutoSize is off, and is grey 130 when the control is disabled.
                TextLayout.DrawString(graphics, DrawingHelpers.ProcessMnemonic(this.Text, this.UseMnemonic()), this.Font, textColor, new Rectangle(left + 13 + 5, 0, this.GetWidth() - left - 13 - 5, this.GetHeight()), 0, 1, !this.GetAutoSize(), false);
                base.OnPaint(e);
            }
        }
    }
}


namespace App.Panels
{
    /// <summary>
    /// A radio button that checks itself on click and unchecks the other radio buttons among its
    /// parent's direct children.
    /// </summary>
    public class RadioButton : ControlBase
    {
        private bool isChecked;

        private bool autoCheck;

        private DisplayStyle style;

        /// <summary>
        /// Raised when the checked value is changed.
        /// </summary>
        public event EventHandler CheckedChanged;

        public bool AutoCheck()
        {
            return this.autoCheck;
        }

        public void SetAutoCheck(bool value)
        {
            this.autoCheck = value;
        }

        public DisplayStyle Style()
        {
            return this.style;
        }

        public void SetStyle(DisplayStyle value)
        {
            this.style = value;
        }

        /// <summary>
        /// Gets the default size of the radio button.
        /// </summary>
        protected override Size DefaultSize()
        {
            return new Size(104, 24);
        }

        public RadioButton()
        {
            // Starts with AutoCheck on and Behavior.Dock text alignment, like the check box.
            this.autoCheck = true;
            base.SetTextAlign(Behavior.Dock);
        }

        /// <summary>
        /// Gets whether the radio button is checked.
        /// </summary>
        public bool Checked()
        {
            return this.isChecked;
        }

        /// <summary>
        /// Sets whether the radio button is checked; checking it unchecks the other radio buttons in the same parent.
        /// </summary>
        public void SetChecked(bool value)
        {
            bool unchanged = this.isChecked == value;
            if (!unchanged)
            {
                // The field is set before the siblings are visited; their SetChecked(false) calls
                // never walk the parent, because only a true value does.
                this.isChecked = value;
                bool uncheckSiblings = value && this.GetParent() != null;
                if (uncheckSiblings)
                {
                    // Only direct children of the same parent are considered, so radio buttons in
                    // other containers are left alone.
                    foreach (Control2 control in this.GetParent().Controls)
                    {
                        RadioButton radio = control as RadioButton;
                        bool isSibling = radio != null && radio != this;
                        if (isSibling)
                        {
                            radio.SetChecked(false);
                        }
                    }
                }
                // Each sibling that gets unchecked raises its own CheckedChanged before this one
                // does.
                this.CheckedChanged?.Invoke(this, EventArgs.Empty);
                this.Invalidate();
            }
        }

        protected override void OnClick(EventArgs e)
        {
            bool check = this.AutoCheck();
            if (check)
            {
                // The button is always checked rather than toggled, so clicking a checked radio
                // button leaves it checked.
                this.SetChecked(true);
            }
            base.OnClick(e);
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            SizeF textSize = TextLayout.MeasureString(DrawingHelpers.ProcessMnemonic(this.Text, this.UseMnemonic()), this.Font, 0f, false);
            // Same sizing rule as the check box but without the margin; e.g. text 50 x 14 gives 72
            // x 17.
            return new Size(18 + (int)textSize.Width + 4, Math.Max(17, (int)textSize.Height + 2));
        }

        protected override void OnPaint(PaintArgs e)
        {
            Graphics2 graphics = e.GetGraphics();
            bool isButton = this.Style() == DisplayStyle.Button;
            if (isButton)
            {
                using (SolidBrush brush = new SolidBrush(this.isChecked ? DrawingHelpers.AdjustBrightness(this.GetBackColor(), 30) : (this.isHovered ? DrawingHelpers.AdjustBrightness(this.GetBackColor(), 14) : this.GetBackColor())))
                {
                    graphics.FillRectangle(brush, 0, 0, this.GetWidth(), this.GetHeight());
                    TextLayout.DrawString(graphics, DrawingHelpers.ProcessMnemonic(this.Text, this.UseMnemonic()), this.Font, this.GetForeColor(), new Rectangle(0, 0, this.GetWidth(), this.GetHeight()), 1, 1, false, false);
                    base.OnPaint(e);
                }
            }
            else
            {
                // The 13 px circle sits at x 0 and is centered vertically, e.g. top 5 for the
                // default height of 24.
                int top = (this.GetHeight() - 13) / 2;
                Color fillColor = Color.FromArgb(245, 245, 245);
                Color borderColor = Color.FromArgb(60, 60, 60);
                GraphicsState2 previousMode = graphics.GetSmoothingMode();
                graphics.SetSmoothingMode(GraphicsState2.AntiAlias);
                using (SolidBrush fill = new SolidBrush(fillColor))
                {
                    graphics.FillEllipse(fill, 0, top, 13, 13);
                }
                using (Pen border = new Pen(borderColor, 1f))
                {
                    graphics.DrawEllipse(border, 0, top, 12, 12);
                }

                bool drawDot = this.isChecked;
                if (drawDot)
                {
                    using (SolidBrush dot = new SolidBrush(Color.FromArgb(20, 20, 20)))
                    {
                        // The 6 px dot starts 3.5 px in, so its center at 6.5 matches the center
                        // of the 13 px fill.
                        graphics.FillEllipse(dot, 3.5f, (float)top + 3.5f, 6f, 6f);
                    }
                }
                // Smoothing is restored before the text is drawn.
                graphics.SetSmoothingMode(previousMode);
                // Disabled text is drawn grey 130.
                TextLayout.DrawString(graphics, DrawingHelpers.ProcessMnemonic(this.Text, this.UseMnemonic()), this.Font, this.IsEnabledInHierarchy() ? this.GetForeColor() : Color.FromArgb(130, 130, 130), new Rectangle(18, 0, this.GetWidth() - 13 - 5, this.GetHeight()), 0, 1, false, false);
                base.OnPaint(e);
            }
        }
    }
}

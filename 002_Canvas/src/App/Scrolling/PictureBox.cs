/*
 * A control that cannot be selected and that draws one image according to a size mode, plus an
 * optional 1 px grey border. The image setter reads the current size mode, so the mode must be set
 * before the image for AutoSize to resize the control. The SetMargin and SetPadding overloads
 * choose the field they set by the type of their argument, and the PaintArgs overload of SetMargin
 * does the drawing.
 */
using System;
using System.Drawing;
using Canvas;
using Controls;
using Launcher;

namespace App.Scrolling
{
    public class PictureBox : Control2
    {
        private FontSource image;

        private SizeMode sizeMode;

        private ScrollMode borderStyle;

        private FontSource errorImage;

        private FontSource initialImage;

        private string text;

        public FontSource Image()
        {
            return this.image;
        }

        /// <summary>
        /// Stores the image and requests a repaint; in AutoSize mode with a non-null image, the
        /// control is also resized to the image's size.
        /// </summary>
        public void SetMargin(FontSource value)
        {
            this.image = value;
            bool fitToImage = this.SizeMode() == Launcher.SizeMode.AutoSize && value != null;
            if (fitToImage)
            {
                base.SetMargin(value.GetSize());
            }
            this.Invalidate();
        }

        public SizeMode SizeMode()
        {
            return this.sizeMode;
        }

        /// <summary>
        /// Only stores the mode, with no repaint and no resize for an image that is already set.
        /// </summary>
        public void SetMargin(SizeMode value)
        {
            this.sizeMode = value;
        }

        public ScrollMode BorderStyle()
        {
            return this.borderStyle;
        }

        public void SetMargin(ScrollMode value)
        {
            this.borderStyle = value;
        }

        public FontSource ErrorImage()
        {
            return this.errorImage;
        }

        public void SetPadding(FontSource value)
        {
            this.errorImage = value;
        }

        public FontSource InitialImage()
        {
            return this.initialImage;
        }

        public void SetInitialImage(FontSource value)
        {
            this.initialImage = value;
        }

        public string GetDefaultBackColor()
        {
            return this.text;
        }

        public void SetPadding(string value)
        {
            this.text = value;
        }

        /// <summary>
        /// Gets the default size of the PictureBox control.
        /// </summary>
        protected override Size GetDefaultSize()
        {
            return new Size(100, 50);
        }

        public PictureBox()
        {
            // The constructor turns ShouldRender off and makes the control unselectable.
            this.ShouldRender = false;
            this.SetCanSelect(false);
        }

        protected override void SetMargin(PaintArgs e)
        {
            // Nothing image-related is drawn when there is no image or when either control
            // dimension is zero.
            bool hasImage = this.image != null && this.GetWidth() > 0 && this.GetHeight() > 0;
            if (hasImage)
            {
                Graphics2 graphics = e.GetGraphics();
                switch (this.SizeMode())
                {
                    case Launcher.SizeMode.StretchImage:
                        graphics.DrawImage(this.image, 0, 0, this.GetWidth(), this.GetHeight());
                        break;
                    case Launcher.SizeMode.Zoom:
                        {
                            // Zoom keeps the aspect ratio by using the smaller scale and then
                            // centers the result; e.g. a 200 x 50 image in a 100 x 50 control
                            // scales by 0.5 to 100 x 25 and is drawn at (0, 12.5).
                            float scale = Math.Min((float)this.GetWidth() / (float)this.image.Width(), (float)this.GetHeight() / (float)this.image.Height());
                            float width = (float)this.image.Width() * scale;
                            float height = (float)this.image.Height() * scale;
                            graphics.DrawImage(this.image, ((float)this.GetWidth() - width) / 2f, ((float)this.GetHeight() - height) / 2f, width, height);
                            break;
                        }
                    case Launcher.SizeMode.CenterImage:
                        // Integer centering at natural size; an image larger than the control gets
                        // negative offsets.
                        graphics.DrawImage(this.image, (this.GetWidth() - this.image.Width()) / 2, (this.GetHeight() - this.image.Height()) / 2, this.image.Width(), this.image.Height());
                        break;
                    default:
                        // Any other mode draws the image at natural size from the top-left corner.
                        graphics.DrawImage(this.image, 0, 0, this.image.Width(), this.image.Height());
                        break;
                }
            }
            bool hasBorder = this.BorderStyle() != ScrollMode.Off;
            if (hasBorder)
            {
                using (Pen pen = new Pen(Color.FromArgb(100, 100, 100), 1f))
                {
                    // The border is drawn after the image and inset to width-1 by height-1, so the
                    // right and bottom edges stay inside the control.
                    e.GetGraphics().DrawRectangle(pen, 0, 0, this.GetWidth() - 1, this.GetHeight() - 1);
                }
            }
            // Base painting runs after the image and border.
            base.SetMargin(e);
        }
    }
}

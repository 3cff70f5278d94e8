/*
 * Shows a bitmap and can size it in several ways chosen by a Level value. SetImage stores the
 * bitmap, resizes the control to it when the mode is Running, and redraws. OnPaint draws the image
 * according to the mode, only when an image is set and the control has positive size, then adds a
 * 1 px grey frame when a border style other than None is set.
 */
namespace Widgets;

using System;
using System.Drawing;
using App.Layout;
using Imaging;
using Codes;
using Client;
using Bitmap = Client.Bitmap;
using Pen = App.Layout.Pen;

public class ImageView : ControlBase
{
    private Bitmap image;

    private Level sizeMode;

    private BorderKind borderStyle;

    private Bitmap placeholderImage;

    private Bitmap errorImage;

    private string imageLocation;

    public Bitmap GetImage()
    {
        return image;
    }

    public void SetImage(Bitmap value)
    {
        image = value;
        // Running makes the control take the bitmap's size; a null image leaves the size alone.
        if (GetSizeMode() == Level.Running && value != null)
        {
            SetSize(value.GetSize());
        }
        Redraw();
    }

    public Level GetSizeMode()
    {
        return sizeMode;
    }

    public void SetSizeMode(Level value)
    {
        sizeMode = value;
    }

    public BorderKind GetBorderStyle()
    {
        return borderStyle;
    }

    public void SetBorderStyle(BorderKind value)
    {
        borderStyle = value;
    }

    public Bitmap GetPlaceholderImage()
    {
        return placeholderImage;
    }

    public void SetPlaceholderImage(Bitmap value)
    {
        placeholderImage = value;
    }

    public Bitmap GetErrorImage()
    {
        return errorImage;
    }

    public void SetErrorImage(Bitmap value)
    {
        errorImage = value;
    }

    public string GetImageLocation()
    {
        return imageLocation;
    }

    public void SetImageLocation(string value)
    {
        imageLocation = value;
    }

    protected override Size DefaultSize()
    {
        return new Size(100, 50);
    }

    public ImageView()
    {
        // The view cannot be selected or tabbed to.
        selectable = false;
        SetTabStop(false);
    }

    /// <inheritdoc />
    protected override void OnPaint(PaintEventArgs e)
    {
        if (image != null && GetWidth() > 0 && GetHeight() > 0)
        {
            Canvas canvas = e.Renderer();
            switch (GetSizeMode())
            {
                // Starting stretches the image to fill the control, ignoring its aspect ratio.
                case Level.Starting:
                    canvas.DrawBitmap(image, 0, 0, GetWidth(), GetHeight());
                    break;
                // Stopped scales uniformly to fit and centres; a 200x100 control with a 50x100
                // image gives scale 1, drawn 50x100 at x 75, y 0.
                case Level.Stopped:
                    {
                        float num = Math.Min((float)GetWidth() / (float)image.GetWidth(), (float)GetHeight() / (float)image.GetHeight());
                        float num2 = (float)image.GetWidth() * num;
                        float num3 = (float)image.GetHeight() * num;
                        canvas.DrawBitmap(image, ((float)GetWidth() - num2) / 2f, ((float)GetHeight() - num3) / 2f, num2, num3);
                        break;
                    }
                // Pausing centres the image at natural size; integer halving, and an image larger
                // than the control gets negative offsets and is cut on all sides.
                case Level.Pausing:
                    canvas.DrawBitmap(image, (GetWidth() - image.GetWidth()) / 2, (GetHeight() - image.GetHeight()) / 2, image.GetWidth(), image.GetHeight());
                    break;
                // Any other mode draws the image at natural size from the top-left corner.
                default:
                    canvas.DrawBitmap(image, 0, 0, image.GetWidth(), image.GetHeight());
                    break;
            }
        }
        if (GetBorderStyle() != BorderKind.None)
        {
            using Pen squarePen = new Pen(Color.FromArgb(100, 100, 100), 1f);
            // The -1 keeps the right and bottom edges of the 1 px frame inside the control.
            e.Renderer().DrawRectangle(squarePen, 0, 0, GetWidth() - 1, GetHeight() - 1);
        }
        base.OnPaint(e);
    }
}

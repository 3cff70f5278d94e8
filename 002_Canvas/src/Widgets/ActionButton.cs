/*
 * A push button that draws itself and can hand a stored dialog outcome to its window. A click with
 * an outcome other than None passes it to the window from GetWindow (if there is one) before the
 * base click handling runs. OnPaint picks colours by style, frame, enabled, pressed and hover
 * state, then fills the background, draws the border, the optional image and the text inside a
 * padded content rectangle. It finishes with the base paint. OnPaintBackground is overridden
 * empty, so only OnPaint fills the control.
 */
namespace Widgets;

using System;
using System.Drawing;
using App.Layout;
using Imaging;
using Codes;
using Models;
using Client;
using Pen = App.Layout.Pen;

public class ActionButton : InteractiveBase
{
    /// <summary>
    /// Outcome handed to the owning window on click; None means a click does nothing beyond the
    /// base handling.
    /// </summary>
    private DialogOutcome dialogOutcome;

    private Direction direction;

    public DialogOutcome GetStyle()
    {
        return dialogOutcome;
    }

    public void SetTextAlign(DialogOutcome value)
    {
        dialogOutcome = value;
    }

    public Direction GetBorderSettings()
    {
        return direction;
    }

    public void SetImageAlign(Direction value)
    {
        direction = value;
    }

    protected override Size DefaultSize()
    {
        return new Size(75, 23);
    }

    /// <inheritdoc />
    public override Size GetPreferredSize(Size proposedSize)
    {
        SizeF textSize = TextRenderer.MeasureText(TextHelper.RemoveMnemonics(Text, GetShowText()), Font, 0f, false);
        // Text size plus 16 px horizontally and 10 px vertically, plus padding; e.g. text
        // measuring 50x15 with no padding gives 66x25.
        return new Size((int)textSize.Width + 16 + GetPadding().GetHorizontal(), (int)textSize.Height + 10 + GetPadding().GetVertical());
    }

    /// <inheritdoc />
    protected override void OnClick(EventArgs e)
    {
        if (dialogOutcome != DialogOutcome.None)
        {
            // The window is looked up on each click and may be null, in which case the outcome is
            // dropped.
            NativeWindow window = GetWindow();
            window?.SetModalResult(dialogOutcome);
        }
        base.OnClick(e);
    }

    /// <inheritdoc />
    protected override void OnPaintBackground(PaintEventArgs e)
    {
    }

    /// <inheritdoc />
    protected override void OnPaint(PaintEventArgs e)
    {
        Canvas canvas = e.Renderer();
        bool flat = base.GetStyle() == ImageSet.Flat;
        // Non-flat framed buttons use a fixed light grey and black; flat or frameless ones take
        // the control's own colours.
        Color backColor = ((flat || !GetShowFrame()) ? GetBackColor() : Color.FromArgb(225, 225, 225));
        Color foreColor = ((flat || !GetShowFrame()) ? GetForeColor() : Color.Black);
        if (GetEnabled())
        {
            if (isPressed && hasFocus)
            {
                // Pressed colour is the border settings' mouse-down colour if set; otherwise
                // colours brighter than 0.5 shift by -30 and darker ones by +28, so the change
                // stays visible on both.
                backColor = ((!base.GetBorderSettings().GetMouseDownBackColor().IsEmpty) ? base.GetBorderSettings().GetMouseDownBackColor() : TextHelper.AdjustBrightness(backColor, (backColor.GetBrightness() > 0.5f) ? (-30) : 28));
            }
            else if (hasFocus)
            {
                // Hover uses the mouse-over colour if set, else shifts brightness by 14 away from
                // the nearer extreme.
                backColor = ((!base.GetBorderSettings().GetMouseOverBackColor().IsEmpty) ? base.GetBorderSettings().GetMouseOverBackColor() : TextHelper.AdjustBrightness(backColor, (backColor.GetBrightness() > 0.5f) ? (-14) : 14));
            }
        }
        else
        {
            foreColor = Color.FromArgb(130, 130, 130);
        }
        // A fully transparent background is skipped rather than filled.
        if (backColor.A > 0)
        {
            using (ColorBrush x = new ColorBrush(backColor))
            {
                canvas.FillRectangle(x, 0, 0, GetWidth(), GetHeight());
            }
        }
        // Flat buttons use the configured border size (0 draws no border); all others get a 1 px
        // grey border.
        int num = (flat ? base.GetBorderSettings().GetBorderSize() : 1);
        if (num > 0)
        {
            using Pen squarePen = new Pen(flat ? (base.GetBorderSettings().GetBorderColor().IsEmpty ? foreColor : base.GetBorderSettings().GetBorderColor()) : Color.FromArgb(150, 150, 150), num);
            // Offsetting by half the pen width keeps the stroke inside the control; with width 2
            // the rectangle starts at 1,1 and spans W-2 by H-2.
            canvas.DrawRectangle(squarePen, num / 2, num / 2, GetWidth() - num, GetHeight() - num);
        }
        // Padding plus 2 px per side horizontally and 1 px vertically; a 75x23 button without
        // padding gives (2, 1, 71, 21).
        Rectangle contentBounds = new Rectangle(GetPadding().Left + 2, GetPadding().Top + 1, GetWidth() - GetPadding().GetHorizontal() - 4, GetHeight() - GetPadding().GetVertical() - 2);
        if (Image != null)
        {
            canvas.DrawBitmap(Image, TextHelper.AlignRectangle(Image.GetSize(), contentBounds, GetSecondaryAlignment()));
        }
        string text = TextHelper.RemoveMnemonics(Text, GetShowText());
        if (text.Length > 0)
        {
            (int, int) tuple = TextHelper.GetAlignmentIndices(GetAlignment());
            int item = tuple.Item1;
            int item2 = tuple.Item2;
            // The flag before the hover flag is true only when the text contains a line break.
            TextRenderer.DrawText(canvas, text, Font, foreColor, contentBounds, item, item2, text.IndexOf('\n') >= 0, GetIsHovered());
        }
        PaintBase(e);
    }

    private void PaintBase(PaintEventArgs e)
    {
        base.OnPaint(e);
    }
}

/*
 * A radio-style button whose checked state is exclusive among ChoiceButton siblings under the same
 * parent. Checking one clears every other ChoiceButton in the parent's Controls, then raises
 * CheckedChanged and redraws. A click checks it when the flag read by GetStyle is set, which the
 * constructor turns on. Painting has two forms: with appearance Switch.On a filled block with
 * centred text, otherwise a 13 px circle with a dot when checked and text to its right.
 */
namespace Widgets;

using System;
using System.Drawing;
using App.Layout;
using Imaging;
using Codes;
using Client;
using Models;
using Pen = App.Layout.Pen;

public class ChoiceButton : InteractiveBase
{
    private bool isChecked;

    private bool autoCheck;

    private Switch appearance;

    public event EventHandler CheckedChanged;

    public bool GetStyle()
    {
        return autoCheck;
    }

    public void SetShowFrame(bool value)
    {
        autoCheck = value;
    }

    public Switch GetBorderSettings()
    {
        return appearance;
    }

    public void SetAppearance(Switch value)
    {
        appearance = value;
    }

    protected override Size DefaultSize()
    {
        return new Size(104, 24);
    }

    public ChoiceButton()
    {
        autoCheck = true;
        base.OnPreviewKeyDown(Alignment.MiddleLeft);
    }

    public bool GetAlignment()
    {
        return isChecked;
    }

    public void SetShowText(bool value)
    {
        // Acting only on a real change ends the recursion: clearing a sibling that is already
        // unchecked returns at once.
        if (isChecked != value)
        {
            isChecked = value;
            // Siblings are cleared first, so their CheckedChanged events fire before this one's.
            if (value && GetParent() != null)
            {
                foreach (ControlBase item in GetParent().Controls)
                {
                    if (item is ChoiceButton other && other != this)
                    {
                        other.SetShowText(false);
                    }
                }
            }
            CheckedChanged?.Invoke(this, EventArgs.Empty);
            Redraw();
        }
    }

    /// <inheritdoc />
    protected override void OnClick(EventArgs e)
    {
        // A click can only check, never uncheck; unchecking happens through another sibling.
        if (GetStyle())
        {
            SetShowText(true);
        }
        base.OnClick(e);
    }

    /// <inheritdoc />
    public override Size GetPreferredSize(Size proposedSize)
    {
        SizeF textSize = TextRenderer.MeasureText(TextHelper.RemoveMnemonics(Text, GetShowText()), Font, 0f, false);
        // 18 px for the circle and gap plus 4 px spare; height is at least 17.
        return new Size(18 + (int)textSize.Width + 4, Math.Max(17, (int)textSize.Height + 2));
    }

    /// <inheritdoc />
    protected override void OnPaint(PaintEventArgs e)
    {
        Canvas canvas = e.Renderer();
        if (GetBorderSettings() == Switch.On)
        {
            // Checked fills lighten the back colour by 30, hover by 14, otherwise the plain back
            // colour.
            using (ColorBrush x = new ColorBrush(isChecked ? TextHelper.AdjustBrightness(GetBackColor(), 30) : ((!hasFocus) ? GetBackColor() : TextHelper.AdjustBrightness(GetBackColor(), 14))))
            {
                canvas.FillRectangle(x, 0, 0, GetWidth(), GetHeight());
                TextRenderer.DrawText(canvas, TextHelper.RemoveMnemonics(Text, GetShowText()), Font, GetForeColor(), new Rectangle(0, 0, GetWidth(), GetHeight()), 1, 1, false, false);
                base.OnPaint(e);
            }
        }
        else
        {
            // Top of the 13 px circle so it sits vertically centred; a 24 px control gives 5.
            int num = (GetHeight() - 13) / 2;
            // The prior antialias mode is saved so it can be restored before the text is drawn.
            AntialiasMode state = canvas.Antialias();
            canvas.Antialias(AntialiasMode.HighQuality);
            using (ColorBrush x2 = new ColorBrush(Color.FromArgb(245, 245, 245)))
            {
                canvas.FillEllipse(x2, 0, num, 13, 13);
            }
            using (Pen squarePen = new Pen(Color.FromArgb(60, 60, 60), 1f))
            {
                canvas.DrawEllipse(squarePen, 0, num, 12, 12);
            }
            if (isChecked)
            {
                using ColorBrush brush = new ColorBrush(Color.FromArgb(20, 20, 20));
                // A 6 px dot at 3.5 puts its centre at 6.5, the middle of the 13 px circle.
                canvas.FillEllipse(brush, 3.5f, (float)num + 3.5f, 6f, 6f);
            }
            canvas.Antialias(state);
            TextRenderer.DrawText(canvas, TextHelper.RemoveMnemonics(Text, GetShowText()), Font, GetEnabled() ? GetForeColor() : Color.FromArgb(130, 130, 130), new Rectangle(18, 0, GetWidth() - 13 - 5, GetHeight()), 0, 1, false, false);
            base.OnPaint(e);
        }
    }
}

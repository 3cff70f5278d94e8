/*
 * A check box with a single boolean state. Clicks toggle it when the flag read by GetStyle is set,
 * which the constructor turns on. SetChecked raises CheckedChanged and StateChanged and redraws
 * only when the state really changes. The CheckState accessors map to and from that boolean, so
 * only Checked and Unchecked come back out. Painting is either a filled block with centred text
 * (appearance Switch.On) or a 13 px box with a tick and text to its right, both offset by padding
 * in the box form.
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

public class ToggleBox : InteractiveBase
{
    private bool isChecked;

    private bool autoCheck;

    private Switch appearance;

    /// <summary>
    /// Set by OnPreviewKeyDown and read by GetAlignment.
    /// </summary>
    private Alignment alignment;

    private bool threeState;

    public event EventHandler CheckedChanged;

    public event EventHandler StateChanged;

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

    public Alignment GetAlignment()
    {
        return alignment;
    }

    public void OnPreviewKeyDown(Alignment value)
    {
        alignment = value;
    }

    public bool GetSecondaryAlignment()
    {
        return threeState;
    }

    public void SetShowText(bool value)
    {
        threeState = value;
    }

    protected override Size DefaultSize()
    {
        return new Size(104, 24);
    }

    public ToggleBox()
    {
        autoCheck = true;
        alignment = Alignment.MiddleLeft;
        // The constructor sets MiddleLeft both here and on the base class.
        base.OnPreviewKeyDown(Alignment.MiddleLeft);
    }

    public bool GetChecked()
    {
        return isChecked;
    }

    public void SetChecked(bool value)
    {
        if (isChecked != value)
        {
            isChecked = value;
            RaiseCheckedChanged(EventArgs.Empty);
            Redraw();
        }
    }

    public CheckState GetShowFrame()
    {
        // Only Checked or Unchecked is returned; the stored three-state flag does not change this.
        if (!isChecked)
        {
            return CheckState.Unchecked;
        }
        return CheckState.Checked;
    }

    public void SetCheckState(CheckState value)
    {
        // Any state other than Unchecked, such as Indeterminate, checks the box.
        SetChecked(value != CheckState.Unchecked);
    }

    protected virtual void RaiseCheckedChanged(EventArgs e)
    {
        // Both events fire for each change, CheckedChanged first, with the same arguments.
        CheckedChanged?.Invoke(this, e);
        StateChanged?.Invoke(this, e);
    }

    /// <inheritdoc />
    protected override void OnClick(EventArgs e)
    {
        if (GetStyle())
        {
            SetChecked(!GetChecked());
        }
        base.OnClick(e);
    }

    /// <inheritdoc />
    public override Size GetPreferredSize(Size proposedSize)
    {
        SizeF textSize = TextRenderer.MeasureText(TextHelper.RemoveMnemonics(Text, GetShowText()), Font, 0f, false);
        // Adds padding on both axes to the same 18 + text + 4 width and minimum 17 px height used
        // by ChoiceButton.
        return new Size(18 + (int)textSize.Width + 4 + GetPadding().GetHorizontal(), Math.Max(17, (int)textSize.Height + 2) + GetPadding().GetVertical());
    }

    /// <inheritdoc />
    protected override void OnPaint(PaintEventArgs e)
    {
        Canvas canvas = e.Renderer();
        if (GetBorderSettings() == Switch.On)
        {
            // Checked uses the checked back colour from the base border settings if set, else
            // lightens by 30; unchecked with hover lightens by 14.
            using (ColorBrush x = new ColorBrush(isChecked ? (base.GetBorderSettings().GetCheckedBackColor().IsEmpty ? TextHelper.AdjustBrightness(GetBackColor(), 30) : base.GetBorderSettings().GetCheckedBackColor()) : ((!hasFocus) ? GetBackColor() : TextHelper.AdjustBrightness(GetBackColor(), 14))))
            {
                canvas.FillRectangle(x, 0, 0, GetWidth(), GetHeight());
            }
            TextRenderer.DrawText(canvas, TextHelper.RemoveMnemonics(Text, GetShowText()), Font, GetForeColor(), new Rectangle(0, 0, GetWidth(), GetHeight()), 1, 1, false, false);
            base.OnPaint(e);
        }
        else
        {
            // Box top for vertical centring of the 13 px box; its left edge is the left padding.
            int num = (GetHeight() - 13) / 2;
            int num2 = GetPadding().Left;
            using (ColorBrush x2 = new ColorBrush((!GetEnabled()) ? Color.FromArgb(150, 150, 150) : Color.FromArgb(245, 245, 245)))
            {
                canvas.FillRectangle(x2, num2, num, 13, 13);
            }
            // The box outline turns blue while hovered.
            using (Pen squarePen = new Pen((!hasFocus) ? Color.FromArgb(60, 60, 60) : Color.FromArgb(0, 120, 215), 1f))
            {
                canvas.DrawRectangle(squarePen, num2, num, 12, 12);
            }
            if (isChecked)
            {
                AntialiasMode state = canvas.Antialias();
                canvas.Antialias(AntialiasMode.HighQuality);
                using Pen pen = new Pen(Color.FromArgb(20, 20, 20), 1.8f);
                // Three points inside the 13 px box form the tick, drawn antialiased with the
                // prior mode restored afterwards.
                canvas.DrawPolyline(pen, new PointF[] { new PointF(num2 + 3f, (float)num + 6.5f), new PointF(num2 + 5.5f, (float)num + 9.5f), new PointF(num2 + 10f, (float)num + 3.5f) });
                canvas.Antialias(state);
            }
            Color textColor = (GetEnabled() ? GetForeColor() : Color.FromArgb(130, 130, 130));
            // Text starts 5 px past the box; the flag before the last one is true whenever
            // auto-size is off.
            TextRenderer.DrawText(canvas, TextHelper.RemoveMnemonics(Text, GetShowText()), Font, textColor, new Rectangle(num2 + 13 + 5, 0, GetWidth() - num2 - 13 - 5, GetHeight()), 0, 1, !GetAutoSize(), false);
            base.OnPaint(e);
        }
    }
}

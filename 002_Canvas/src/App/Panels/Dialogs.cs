using System;
using System.Drawing;
using Apartments.Models;
using Controls;
using Launcher;

namespace App.Panels
{
    /// <summary>The item confirmation: a Yes/No question over the owner; Yes sets confirmed.</summary>
    internal sealed partial class ConfirmDialog
    {
        ConfirmDialog(ViewPanel owner, int mode, long itemId, long timeout)
        {
            Text = owner.Text;
            Scrolling.Label label = new Scrolling.Label();
            label.Text = WrapSentences("");
            label.SetMargin(new Rectangle(12, 12, 256, 48));
            Controls.Add(label);
            AddButton(this, "예", ItemState.Saved, 112, AccentColor).SetMargin(new EventHandler((s, e) => confirmed = true));
            AddButton(this, "아니요", ItemState.Ready, 196, Color.Gray);
            SetClientSize(280, 100);
        }

        /// <summary>A flat button at (x, 66) that closes the dialog with the given result.</summary>
        internal static ImageButton AddButton(WindowLayout dialog, string text, ItemState result, int x, Color backColor)
        {
            ImageButton button = new ImageButton();
            button.Text = text;
            button.SetIcon(result);
            button.SetFlatStyle(Phase.Init);
            button.SetPadding(Color.White);
            button.SetMargin(backColor);
            button.SetMargin(new Rectangle(x, 66, 72, 24));
            dialog.Controls.Add(button);
            return button;
        }
    }

    /// <summary>
    /// The amount prompt: the title as caption, a number box starting at amount, OK/Cancel. OK takes the
    /// value held within minimum..maximum; empty input closes only when allowEmpty (result stays null).
    /// </summary>
    internal sealed partial class NumericInputDialog
    {
        NumericInputDialog(ViewPanel owner, string title, int amount, int maximum, int minimum, bool allowEmpty, bool showAmount)
        {
            Text = title;
            input = new NumericTextBox();
            input.SetMargin(new Rectangle(12, 12, 256, 24));
            Controls.Add(input);
            if (showAmount) NumberFormatter.Format(input);
            input.Text = amount.ToString(showAmount ? "N0" : "D");
            ConfirmDialog.AddButton(this, "확인", ItemState.Idle, 112, Color.FromArgb(64, 176, 255)).SetMargin(new EventHandler((s, e) =>
            {
                if (NumberFormatter.TryParseDigits(input.Text, out long v)) result = (int)Math.Clamp(v, minimum, maximum);
                else if (!allowEmpty) return;
                SetMargin(ItemState.Loading);
            }));
            ConfirmDialog.AddButton(this, "취소", ItemState.Ready, 196, Color.Gray);
            SetClientSize(280, 100);
        }
    }
}

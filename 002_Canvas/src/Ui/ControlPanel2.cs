/*
 * Handles part of a settings panel window. A helper builds flat buttons, UpdateVisibility switches
 * which controls show for two modes, a toggle handler posts the notify setting to MainGame through
 * RoomCommands, and Enter in a handled control calls Submit.
 */
using App.Layout;
using Client;
using Codes;
using Imaging;
using Input;
using Models;
using Widgets;
using System;
using System.Drawing;
using System.Runtime.Versioning;
using Font = App.Layout.Font;

#nullable enable annotations
#nullable disable warnings

namespace Ui
{
    [SupportedOSPlatform("windows")]
    internal sealed partial class ControlPanel2 : ResizableWindow
    {
        private readonly ToggleBox notifyToggle;
        private readonly ItemListBox memberList;
        private readonly ClientTextInput nameInput;

        private readonly CheckControl firstCheck;
        private readonly CheckControl secondCheck;
        private readonly TextLabel statusLabel;

        private readonly ActionButton firstButton;
        private readonly ActionButton secondButton;
        private readonly ActionButton mainButton;

        private bool isUpdating;
        private int currentIndex;

        /// <summary>
        /// Builds a flat button from scaled geometry, with no frame and no tab stop; its click
        /// forwards to onClick.
        /// </summary>
        private ActionButton CreateButton(string text, int x, int y, int width, int height, Color backColor, Font font, Action onClick)
        {
            ActionButton button = new ActionButton();
            button.Text = text;
            button.SetLocation(ScalePoint(x, y));
            button.SetSize(ScaleSize(width, height));
            button.Font = font;
            button.SetStyle(ImageSet.Flat);
            button.SetForeColor(Color.White);
            button.SetBackColor(backColor);
            button.SetShowFrame(false);
            button.SetCursor(Theme.HandCursor());
            button.SetTabStop(false);
            button.GetBorderSettings().SetBorderSize(0);
            button.AddClick
            (
                delegate
                {
                    onClick();
                }
            );
            return button;
        }

        /// <summary>
        /// primary shows the toggle and both checks. secondButton appears only when secondary is
        /// set and primary is not, and mainButton then shrinks from 276 to 130 scaled units wide to
        /// share the row.
        /// </summary>
        private void UpdateVisibility(bool primary, bool secondary)
        {
            notifyToggle.SetVisible(primary);
            firstCheck.SetVisible(primary);
            secondCheck.SetVisible(primary);
            secondButton.SetVisible(secondary && !primary);

            mainButton.SetSize(ScaleSize((secondary && !primary ? 130 : 276), 32));
        }

        private void ShowMessage(string message)
        {
            WindowHelper.ShowDialog(this, message, Text, MeasureItemEventHandler.Ok, Stride.Seventh, MessageOptions.None);
        }

        private void OnNotifyToggleChanged(object sender, EventArgs e)
        {
            // While isUpdating is set, toggle changes are not sent to the game.
            if (isUpdating) { return; }
            // The checked state is read now, so the delegate carries the value from the moment of
            // the change.
            bool isChecked = notifyToggle.GetChecked();
            RoomCommands.Post
            (
                delegate (MainGame game)
                {
                    game.SetNotify(isChecked);
                }
            );
        }

        private void OnKeyDown(object sender, KeyStateEventArgs e)
        {
            if (e.KeyCode == KeyCategory.Enter)
            {
                // Enter runs Submit, and the key is marked handled with its key press suppressed.
                Submit();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }
    }
}

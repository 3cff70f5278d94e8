/*
 * Panel that resolves a pending request: its accept, reject and dismiss handlers all go through
 * SendResolve, which queues a command calling MainGame.ResolvePending with the currently selected
 * id. CreateButton builds its flat, borderless, hand-cursor buttons.
 */
using System;
using System.Drawing;
using System.Runtime.Versioning;
using App.Layout;
using Client;
using Codes;
using Imaging;
using Input;
using Widgets;

namespace Ui {
    [SupportedOSPlatform("windows")]
    internal sealed class ControlPanel : ResizableWindow {
        private long selectedId;
        private readonly TextLabel titleLabel;
        private readonly TextLabel detailLabel;
        private readonly ActionButton acceptButton;
        private readonly ActionButton rejectButton;
        /// <summary>
        /// Position and width are scaled through ScalePoint and ScaleSize, and the fixed height of
        /// 32 is scaled the same way.
        /// </summary>
        private ActionButton CreateButton(string text, int x, int y, int width, Color color, Action onClick) {
            byte charset = 129;
            ActionButton button = new ActionButton();
            button.Text = text;
            button.SetLocation(ScalePoint(x, y));
            button.SetSize(ScaleSize(width, 32));
            button.SetStyle(ImageSet.Flat);
            button.SetBackColor(Color.White);
            button.SetForeColor(color);
            button.SetShowFrame(false);
            button.SetCursor(Theme.GetHandCursor());
            button.SetTabStop(false);
            button.Font = new Font("맑은 고딕", 9f, FontStyle.Regular, ImageAttributes.Point, charset);
            ((InteractiveBase)button).GetBorderSettings().SetBorderSize(0);
            button.AddClick(delegate {
                onClick();
            });
            return button;
        }
        private void SendResolve(bool accept) {
            // Copying into a local means the queued delegate uses the id from the time of the
            // click, even if selectedId changes before the command runs; zero means nothing is
            // selected, so nothing is queued.
            long id = selectedId;
            if (id == 0L) {
                return;
            }
            RoomCommands.Enqueue(delegate(MainGame game) {
                game.ResolvePending(id, accept);
            });
        }
        private void Reject() {
            SendResolve(false);
        }
        private void Accept() {
            SendResolve(true);
        }
        /// <summary>
        /// Dismiss sends the same false result as Reject.
        /// </summary>
        private void Dismiss() {
            SendResolve(false);
        }
    }
}

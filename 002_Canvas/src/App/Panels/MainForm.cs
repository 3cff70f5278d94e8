/*
 * Paints the rows of an award list on a dark background and hides the window when its close
 * handler fires. It also offers a cached action that asks the game to refresh its awards through
 * the UI queue. Each row draw looks up the AwardItem at that row's index and hands it to
 * CheckmarkPainter.DrawAward, along with the icon resolver, the two fonts and the form's scaling
 * function.
 */
using Launcher;
using App;
using Canvas;
using Controls;
using App.Scrolling;
using global::System;
using global::System.Collections.Generic;
using global::System.Runtime.Versioning;

#nullable enable

namespace App.Panels
{

    [global::System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal sealed class MainForm : global::App.Panels.FormBase
    {
        readonly global::App.Scrolling.Label titleLabel;
        readonly global::App.Scrolling.Label emptyLabel;
        readonly global::App.Scrolling.ItemListBox awardList;
        readonly global::App.Panels.ImageButton closeButton;
        readonly global::Controls.AwardIconResolver iconResolver;
        readonly global::App.FontSpec titleFont;
        readonly global::App.FontSpec detailFont;

        /// <summary>
        /// A row with a negative index, or whose item is not an AwardItem, is left entirely
        /// unpainted, background included.
        /// </summary>
        void OnDrawItem(
        object? sender,
        global::Launcher.ItemPaintEventArgs e)
        {
            global::Controls.AwardItem? award;

            if (e.Index() < 0 || this.awardList.get_Items().GetItemAt(e.Index()) is not
            global::Controls.AwardItem found)
            {
                return;
            }
            else
            {
                award = found;
            }

            // The background is filled first so DrawAward paints on top of it. The brush is
            // disposed as soon as that fill is done.
            using (global::Controls.SolidBrush brush = new global::Controls.SolidBrush(global::System.Drawing.Color.FromArgb(
                    45,
                    45,
                    45)))
            {
                e.Graphics().FillRectangle(brush, e.Bounds());
            }

            // Scaled is passed as a Func<int, int> so the painter sizes its drawing with the same
            // scaling the form uses.
            global::Controls.CheckmarkPainter.DrawAward(e.Graphics(), e.Bounds(), award, this.iconResolver, new global::System.Func<
                int,
                int>(this.Scaled), this.titleFont, this.detailFont, false);
        }

        void OnCloseClicked(
        object
        s,
        global::System.EventArgs e)
        {
            // Hides the window rather than closing it, so this handler leaves the form and its
            // list in place for the next showing.
            this.Hide();
        }

        sealed class StaticHandlers
        {
            public static global::System.Action<global::Canvas.MainGame>? cachedRefreshAction;

            public static global::System.Action? cachedResetAction;

            public static readonly StaticHandlers instance = new StaticHandlers();

            public StaticHandlers() {}

            internal void ScheduleRefresh()
            {
                // The delegate is built on the first call and reused afterwards. The game is
                // reached only when the queued action runs and receives a MainGame.
                global::Controls.ClassicWindowHost.EnqueueUiAction(cachedRefreshAction ?? (cachedRefreshAction = new global::System.Action<global::Canvas.MainGame>(instance.ApplyRefresh)));
            }

            internal void ApplyRefresh(global::Canvas.MainGame game)
            {
                game.RefreshAwards();
            }
        }
    }
}

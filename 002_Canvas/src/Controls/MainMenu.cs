/*
 * Builds one popup menu for a map item, reuses it for every later show, and sends each row's
 * action to MainGame through the UI queue. QueueAction enqueues ShowItemMenu, which creates the
 * host on first use, rebuilds its rows, sets menuOpen and the "mapitemmenu" flag, starts a 50 ms
 * poll timer and shows the menu at the anchor. The timer closes the menu on a fresh press outside
 * its bounds. The Closed handler clears the flag, stops the timer and, unless RefreshMainMenu set
 * closingFromCode, tells MainGame to clear its candidate. suppressClose, set by keep-open rows,
 * cancels one item-click close so those rows leave the menu open.
 */
using System;
using System.Drawing;
using System.Runtime.Versioning;
using App;
using App.Layout;
using Launcher;

namespace Controls;

[SupportedOSPlatform("windows")]
internal static partial class MainMenu
{
    /// <summary>
    /// Null until the first ShowItemMenu, then reused; its rows are cleared and rebuilt on each
    /// show.
    /// </summary>
    private static MenuHost menu;

    private static FontSpec menuFont;

    private static PollTimer pollTimer;

    private static long openedTicks;

    /// <summary>
    /// Set by keep-open rows on mouse down and on click; the Dismissed handler consumes it to
    /// cancel one item-click close and then resets it.
    /// </summary>
    private static bool suppressClose;

    /// <summary>
    /// True only while RefreshMainMenu dismisses the menu, so the Closed handler skips clearing
    /// MainGame's candidate.
    /// </summary>
    private static bool closingFromCode;

    /// <summary>
    /// State seen at the previous tick, so the timer reacts only to a change away from None and not
    /// to a held state.
    /// </summary>
    private static RenderOptions lastButtons;

    /// <summary>
    /// Written on the UI queue and read through IsBusy; volatile makes each read see the latest
    /// write.
    /// </summary>
    private static volatile bool menuOpen;

    public static bool IsBusy => menuOpen;

    /// <summary>
    /// Rounds a design value times the host scale factor to the nearest integer; for example, 8 at
    /// a factor of 1.5 gives 12.
    /// </summary>
    private static int Scale(int value) => (int)Math.Round(value * ClassicWindowHost.GetScaleFactor());

    /// <summary>
    /// Only enqueues the call; the menu is built and shown later on the UI queue.
    /// </summary>
    public static void QueueAction(TooltipInfo action)
    {
        ClassicWindowHost.EnqueueUiAction(delegate ()
        {
            ShowItemMenu(action);
        });
    }
    public static void RefreshMainMenu()
    {
        ClassicWindowHost.EnqueueUiAction(delegate ()
        {
            // Does nothing when no menu exists yet or IsOpening is false.
            if (menu != null && menu.IsOpening)
            {
                // The finally block resets the flag even if dismissing throws, so later closes
                // still clear the candidate.
                closingFromCode = true;
                try
                {
                    menu.DismissWith(DismissReason.CloseCalled);
                }
                finally
                {
                    closingFromCode = false;
                }
            }
        });
    }
    private static MenuHost CreateMenu()
    {
        MenuHost host = new MenuHost();
        host.Renderer = new FontSpec("맑은 고딕", 10f, App.GraphicsUnit.A, App.FontStyle.b, 129);
        host.HighlightColor = Color.FromArgb(37, 37, 37);
        host.BorderColor = Color.White;
        host.IsVisible = false;
        host.IsActive = false;
        MenuHost target = host;
        ThemeHost theme = new ThemeHost(new ThemeColors());
        theme.Active = false;
        target.Appearance = theme;
        host.MinimumSize = new Size(Scale(16), Scale(16));
        host.Dismissed += delegate (object sender, CancelItemEventArgs e)
        {
            // Cancels only item-click closes. Other close kinds go through even while suppressClose is
            // set.
            if (e.Item == DismissReason.ItemClicked && suppressClose)
            {
                e.Cancel = true;
                suppressClose = false;
            }
        };
        host.Closed += delegate (object sender, ItemEventArgs e)
        {
            menuOpen = false;
            ClassicWindowHost.SetFlag("mapitemmenu", false);
            pollTimer?.Stop();
            // A close from a click or the poll timer tells MainGame to drop its candidate; a close
            // from RefreshMainMenu leaves it.
            if (!closingFromCode)
            {
                ClassicWindowHost.EnqueueUiAction(delegate (Canvas.MainGame view)
                {
                    view.ClearCandidate();
                });
            }
        };
        PollTimer timer = new PollTimer();
        timer.Interval = 50;
        pollTimer = timer;
        pollTimer.Tick += delegate (object sender, EventArgs e)
        {
            RenderOptions buttons = Control2.GetDefaultRenderer();
            // Closes on the tick where the state returned by Control2.GetDefaultRenderer leaves
            // None while the cursor is outside the menu bounds. For example, None then a pressed
            // state with the cursor outside dismisses the menu as AppClicked. A state that is
            // still pressed on the next tick does nothing, because lastButtons is already
            // non-None.
            if (lastButtons == RenderOptions.None && buttons != RenderOptions.None && menu != null && menu.IsOpening && !menu.Bounds.Contains(CursorInfo.B()))
            {
                menu.DismissWith(DismissReason.AppClicked);
            }
            lastButtons = buttons;
        };
        return host;
    }
    private static void AddItem(MenuHost host, string text, Thickness padding, bool keepOpen, Action<Canvas.MainGame> action)
    {
        MenuButton item = new MenuButton(text);
        item.SetForeColor(Color.White);
        item.SetPadding(padding);
        // Keep-open rows set suppressClose on mouse down, before the click can dismiss the menu,
        // and the click sets it again.
        if (keepOpen)
        {
            item.MouseDown += delegate (object sender, MouseArgs e)
            {
                suppressClose = true;
            };
        }
        item.Click += delegate (object sender, EventArgs e)
        {
            if (keepOpen)
            {
                suppressClose = true;
            }
            // The name row passes a null action, so clicking it enqueues nothing.
            if (action != null)
            {
                ClassicWindowHost.EnqueueUiAction(action);
            }
        };
        host.Items.Add(item);
    }

    // The map item's native menu: the rows of MainGame.DrawItemMenu, each acting through MainGame by item id.
    private static void ShowItemMenu(TooltipInfo info)
    {
        menu ??= CreateMenu();
        menu.Items.Clear();
        // The id is copied into a local so every row's lambda acts on this item.
        long id = info.Id;
        Thickness padding = new Thickness(Scale(8), Scale(4), Scale(8), Scale(4));
        // The first row shows the item's name and has no action.
        AddItem(menu, info.Name, padding, false, null);
        AddItem(menu, MapData.Localizer.Translate("줍기"), padding, false, g => g.ApplyCandidate(id));
        // Cycle and toggle rows keep the menu open after a click, and the toggle label falls back
        // to a fixed default when ToggleLabel is null.
        if (info.Cycle) AddItem(menu, MapData.Localizer.Translate("돌리기"), padding, true, g => g.MoveRosterEntry(id));
        if (info.Toggle) AddItem(menu, MapData.Localizer.Translate(info.ToggleLabel ?? "켜기"), padding, true, g => g.ActivateRosterEntry(id));
        menuOpen = true;
        openedTicks = Environment.TickCount64;
        // Priming lastButtons with the current state keeps a press that is still held from the
        // opening click from closing the menu on the first tick.
        lastButtons = Control2.GetDefaultRenderer();
        ClassicWindowHost.SetFlag("mapitemmenu", true);
        pollTimer.Start();
        menu.ShowAt(info.Anchor);
    }

    /// <summary>
    /// Colour scheme for the ThemeHost that CreateMenu attaches, built from three fixed grey
    /// shades.
    /// </summary>
    private sealed class ThemeColors : ColorScheme
    {
        private static readonly Color DarkColor = Color.FromArgb(37, 37, 37);

        private static readonly Color LightColor = Color.FromArgb(70, 70, 70);

        private static readonly Color MidColor = Color.FromArgb(60, 60, 60);

        public override Color BorderColor => DarkColor;

        public override Color HoverBorderColor => LightColor;

        public override Color BackColor => LightColor;

        public override Color HoverBackColor => LightColor;

        public override Color TextColor => LightColor;

        public override Color PressedBackColor => MidColor;

        public override Color PressedTextColor => DarkColor;

        public override Color DisabledBorderColor => DarkColor;

        public override Color DisabledBackColor => DarkColor;

        public override Color DisabledTextColor => MidColor;

        public override Color FocusBorderColor => MidColor;
    }
}

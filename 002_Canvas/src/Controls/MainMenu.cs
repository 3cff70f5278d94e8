using System;
using System.Drawing;
using System.Runtime.Versioning;
using App;
using Launcher;

namespace Controls;

[SupportedOSPlatform("windows")]
internal static partial class MainMenu
{
    /// <summary>
    /// Created once by CreateMenu; every queued UI action reads it, so null means the menu has not
    /// been built yet.
    /// </summary>
    private static MenuHost menu;

    private static FontSpec menuFont;

    /// <summary>
    /// Checks the mouse every 50 ms while the menu is open. It stops whenever the menu closes, for
    /// any reason.
    /// </summary>
    private static PollTimer pollTimer;

    private static long openedTicks;

    /// <summary>
    /// Set by a keep-open item. The next close request of kind o.B is cancelled and the flag is
    /// cleared, so it blocks only one close.
    /// </summary>
    private static bool suppressClose;

    /// <summary>
    /// True only while RefreshMainMenu closes the menu. The closed handler then skips the view call
    /// it makes for closes started by the user.
    /// </summary>
    private static bool closingFromCode;

    private static RenderOptions lastButtons;

    /// <summary>
    /// Volatile because IsBusy can be read off the UI thread, while only UI actions write it.
    /// </summary>
    private static volatile bool menuOpen;

    public static bool IsBusy => menuOpen;

    /// <summary>
    /// Scales design pixels by the host factor, rounding to nearest: 16 at a factor of 1.5 gives
    /// 24.
    /// </summary>
    private static int Scale(int value) => (int)Math.Round(value * ClassicWindowHost.GetScaleFactor());

    public static void QueueAction(a action)
    {
        ClassicWindowHost.EnqueueUiAction(delegate ()
        {
            a(action);
        });
    }
    public static void RefreshMainMenu()
    {
        ClassicWindowHost.EnqueueUiAction(delegate ()
        {
            if (menu != null && menu.g())
            {
                // The finally block resets the flag even if closing throws, so later user closes
                // still reach the view.
                closingFromCode = true;
                try
                {
                    menu.A(o.C);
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
        host.A(new FontSpec("맑은 고딕", 10f, App.GraphicsUnit.A, App.FontStyle.b, 129));
        host.A(Color.FromArgb(37, 37, 37));
        host.a(Color.White);
        host.A(false);
        host.a(false);
        MenuHost target = host;
        ThemeHost theme = new ThemeHost(new ThemeColors());
        theme.Active = false;
        target.A(theme);
        host.A(new Size(Scale(16), Scale(16)));
        host.A(delegate (object sender, CancelItemEventArgs e)
        {
            // Cancels only o.B closes. Other close kinds go through even while suppressClose is
            // set.
            if (e.Item == o.B && suppressClose)
            {
                e.Cancel = true;
                suppressClose = false;
            }
        });
        host.A(delegate (object sender, ItemEventArgs e)
        {
            menuOpen = false;
            ClassicWindowHost.SetFlag("mapitemmenu", false);
            pollTimer?.Stop();
            if (!closingFromCode)
            {
                ClassicWindowHost.EnqueueUiAction(delegate (Canvas.Q view)
                {
                    view.an();
                });
            }
        });
        PollTimer timer = new PollTimer();
        timer.Interval = 50;
        pollTimer = timer;
        pollTimer.AddTick(delegate (object sender, EventArgs e)
        {
            RenderOptions buttons = Control2.GetDefaultRenderer();
            // Acts only when buttons go from none pressed to some pressed, so holding a button
            // down closes the menu once. A press inside the menu bounds leaves it open.
            if (lastButtons == RenderOptions.None && buttons != RenderOptions.None && menu != null && menu.g() && !menu.I().Contains(CursorInfo.B()))
            {
                menu.A(o.A);
            }
            // Stored on every tick, so the next tick can detect a new press.
            lastButtons = buttons;
        });
        return host;
    }
    private static void AddItem(MenuHost host, string text, Thickness padding, bool keepOpen, Action<Canvas.Q> action)
    {
        MenuButton item = new MenuButton(text);
        item.A(Color.White);
        item.A(padding);
        // Setting the flag on mouse-down as well as on click covers a close request that comes
        // before the click event.
        if (keepOpen)
        {
            item.A(delegate (object sender, MouseArgs e)
            {
                suppressClose = true;
            });
        }
        item.A(delegate (object sender, EventArgs e)
        {
            if (keepOpen)
            {
                suppressClose = true;
            }
            if (action != null)
            {
                ClassicWindowHost.EnqueueUiAction(action);
            }
        });
        host.A.Add(item);
    }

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

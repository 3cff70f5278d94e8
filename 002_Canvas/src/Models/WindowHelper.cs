/*
 * Shows modal dialogs over a window. When the real owner is a sheet, a temporary invisible proxy
 * window becomes the dialog's owner instead. Both public methods create the proxy, use it if there
 * is one or fall back to the owner, and dispose it once the dialog returns.
 */
using System.Drawing;
using System.Runtime.Versioning;
using App.Layout;
using Codes;
using Imaging;
using Widgets;

namespace Models;

[SupportedOSPlatform("windows")]
static class WindowHelper
{
    public static DialogOutcome ShowDialog(
        IDialogHost owner,
        string text,
        string caption,
        MeasureItemEventHandler buttons = MeasureItemEventHandler.Ok,
        Stride icon = Stride.Zero,
        MessageOptions defaultButton = MessageOptions.Button1)
    {
        using (NativeWindow? proxy = CreateSheetProxy(owner))
        {
            IDialogHost? host = proxy;
            return MessageDialog.Show(host ?? owner, text, caption, buttons, icon, defaultButton);
        }
    }

    public static DialogOutcome ShowDialogWithOwner(MenuSource source, IDialogHost owner)
    {
        using (NativeWindow? proxy = CreateSheetProxy(owner))
        {
            IDialogHost? host = proxy;
            return source.Build(host ?? owner);
        }
    }

    /// <summary>
    /// Returns null unless the owner is a NativeWindow in sheet mode. Otherwise the proxy is 1x1,
    /// fully transparent and untitled, and sits at the owner's centre; for example, Left 100 and
    /// Width 400 give x 300.
    /// </summary>
    static NativeWindow? CreateSheetProxy(IDialogHost owner)
    {
        NativeWindow? window = owner as NativeWindow;
        if (window == null || !window.GetIsSheet())
        {
            return null;
        }

        NativeWindow proxy = new NativeWindow();
        proxy.SetIsSheet(true);
        proxy.SetShowsTitle(false);
        proxy.SetMode(WindowMode.None);
        proxy.SetPlacement(WindowPlacement.Manual);
        proxy.Size = new Size(1, 1);
        proxy.SetOpacity(0d);
        proxy.Location = new Point(window.Left + window.Width / 2, window.Top + window.Height / 2);
        proxy.SetOwner(window);
        return proxy;
    }
}

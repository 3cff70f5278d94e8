/*
 * Shows a view, or a host's window, against a temporary anchor built at the centre of the owner.
 * The anchor is built only when the owner is a NativeView whose GetDefaultForeColor returns true;
 * otherwise the owner itself is passed. Each anchor lives only for the show call and is disposed
 * when the using block exits.
 */
using System.Drawing;
using System.Runtime.Versioning;
using App;
using App.Panels;
using Launcher;

namespace Apartments.Models;

[SupportedOSPlatform("windows")]
internal static class ControlCapture
{
    public static ItemState CaptureControl(ComponentBase owner, string title, string message, ViewKind kind = ViewKind.Default, ViewAlignment alignment = ViewAlignment.Default, ViewSize size = ViewSize.Default)
    {
        // A using statement on a null reference skips Dispose, so a missing anchor is harmless
        // here.
        using (NativeView anchor = ControlCapture.CreateAnchor(owner))
        {
            ComponentBase target = anchor;
            // The ?? falls back to the owner whenever CreateAnchor returned null.
            ItemState state = ViewFactory.CreateView(target ?? owner, title, message, kind, alignment, size);
            return state;
        }
    }

    public static ItemState CaptureControlWithHost(OptionsBase options, ComponentBase owner)
    {
        using (NativeView anchor = ControlCapture.CreateAnchor(owner))
        {
            OptionsBase host = options;
            ComponentBase target = anchor;
            return host.Show(target ?? owner);
        }
    }

    private static NativeView CreateAnchor(ComponentBase owner)
    {
        NativeView source = owner as NativeView;
        // A null from here tells both callers to use the owner directly.
        if (source == null || !source.GetDefaultForeColor())
        {
            return null;
        }
        NativeView anchor = new NativeView();
        anchor.SetCanSelect(true);
        anchor.SetInteractive(false);
        anchor.SetMargin(ButtonState.Normal);
        anchor.SetMargin(FormStartPosition.Manual);
        anchor.SetMargin(new Size(1, 1));
        anchor.SetMargin(0d);
        // The point is the owner's centre: left 100 and width 200 give x = 200; top 50 and height
        // 80 give y = 90.
        anchor.SetPadding(new Point(source.GetLeft() + source.GetWidth() / 2, source.GetTop() + source.GetHeight() / 2));
        anchor.SetMargin((ComponentBase)source);
        return anchor;
    }
}

using System;
using App;
using App.Panels;
using App.Scrolling;
using Controls;
using Launcher;
using Color = System.Drawing.Color;

namespace Views;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class ButtonFactory : UiWindow
{
    private readonly TextLabel titleLabel;
    private bool suppressNextHide;

    /// <summary>
    /// Position and size are given in logical units and scaled through PxPoint and PxSize.
    /// Selection is turned off so clicks do not take focus.
    /// </summary>
    private ImageButton CreateButton(string text, int x, int y, int width, int height, Color backColor, FontSpec font, Action onClick)
    {
        var button = new ImageButton();
        button.Text = text;
        button.SetPadding(ScalePoint(x, y));
        button.SetMargin(ScaleSize(width, height));
        button.Font = font;
        button.SetFlatStyle(Phase.Init);
        button.SetPadding(Color.White);
        button.SetMargin(backColor);
        button.SetUseThemeColors(false);
        button.SetMargin(Cursors.PointingHand());
        button.SetCanSelect(false);
        button.GetFlatAppearance().SetBorderSize(0);
        button.SetMargin(new EventHandler((_, _) => onClick()));
        return button;
    }

    /// <summary>
    /// Sets a flag so the next HideOverlays call is skipped once. This keeps a hide that follows a
    /// show immediately from undoing it.
    /// </summary>
    private void ShowOverlays()
    {
        suppressNextHide = true;
        ClassicWindowHost.EnqueueUiAction(host => host.ConfirmLink());
    }

    private void HideOverlays()
    {
        // Consumes the one-shot skip. Every hide after that is queued to the host.
        if (suppressNextHide)
        {
            suppressNextHide = false;
            return;
        }
        ClassicWindowHost.EnqueueUiAction(host => host.ClearLinkPrompt());
    }
}

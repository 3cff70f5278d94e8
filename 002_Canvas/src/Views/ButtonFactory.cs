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

    public void ApplySnapshot(bool guest)
    {
        titleLabel.Text = guest ? "계정 등록이 안 된 게스트예요.\n로그아웃하면 이 캐릭터를 다시 찾을 수 없어요.\n설정의 [조이톡 계정 등록]을 먼저 하면 안전해요." : "정말로 로그아웃 하시겠습니까?";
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

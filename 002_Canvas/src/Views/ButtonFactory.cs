/*
 * Shows a small logout confirmation window with a message, a logout button and a cancel button,
 * and turns the outcome into queued host actions. Logout queues ConfirmLink and marks the coming
 * hide as expected; any other hide, seen in OnVisibleChanged, queues ClearLinkPrompt.
 * ApplySnapshot only swaps the message between a guest warning and a plain question.
 */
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
    /// <summary>
    /// Set only by ShowOverlays and reset by the very next hide, whenever that happens, so exactly
    /// one hide skips ClearLinkPrompt.
    /// </summary>
    private bool suppressNextHide;

    /// <summary>Logout confirmation: the text (guest warning or question), then logout and cancel.</summary>
    public ButtonFactory()
    {
        Text = "로그아웃";
        var font = new FontSpec("맑은 고딕", 9f, App.GraphicsUnit.Point, App.FontStyle.Bold, 129);
        titleLabel = new TextLabel();
        titleLabel.SetPadding(ScalePoint(12, 12));
        titleLabel.SetMargin(ScaleSize(296, 60));
        titleLabel.SetPadding(Color.White);
        Controls.Add(titleLabel);
        // Logout does not hide the window itself; cancel hides it, which reaches HideOverlays
        // through OnVisibleChanged.
        Controls.Add(CreateButton("로그아웃", 12, 80, 144, 30, Color.FromArgb(200, 60, 60), font, ShowOverlays));
        Controls.Add(CreateButton("취소", 164, 80, 144, 30, Color.FromArgb(70, 70, 70), font, Hide));
        SetMargin(Color.FromArgb(37, 37, 37));
        SetClientSize(ScaleValue(320), ScaleValue(122));
    }

    /// <summary>Any hide (cancel, close box, the game closing it) clears the game's logout prompt, except right after a confirm.</summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (!GetVisibleFlag()) HideOverlays();
    }

    /// <summary>
    /// Coordinates and sizes are design units scaled by ScalePoint and ScaleSize; onClick is
    /// wrapped in an EventHandler that ignores sender and arguments.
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
        // Consumes the flag set by ShowOverlays, so the hide that follows a confirm sends no
        // ClearLinkPrompt while later hides do.
        if (suppressNextHide)
        {
            suppressNextHide = false;
            return;
        }
        ClassicWindowHost.EnqueueUiAction(host => host.ClearLinkPrompt());
    }
}

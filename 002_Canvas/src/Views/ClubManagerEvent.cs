using System;
using System.Drawing;

using App;
using App.Panels;
using App.Scrolling;
using Apartments.Models;
using Controls;
using Launcher;

namespace Views;

/// <summary>
/// 클럽 관리 다이얼로그.
///</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
sealed partial class ClubManagerEvent : FormBase
{
    readonly CheckBox publicCheck;
    readonly ItemListBox clubList;
    private readonly CharacterTextField nameField;
    private readonly BorderedPanel memberPanel, extraPanel;
    private readonly ScrollViewport memoView;
    readonly ImageButton createButton, unwatchButton, disbandButton;
    bool suppressEvents;
    int selectedRow;

    private ImageButton CreateButton(string text, int x, int y, int width, int height, Color backColor, FontSpec font, Action onClick)
    {
        ImageButton button = new ImageButton() { Text = text };
        ((Control2)button).SetPadding(ScalePoint(x, y));
        ((Control2)button).SetMargin(ScaleSize(width, height));
        ((Control2)button).Font = font;
        ((ButtonBase)button).SetFlatStyle(Phase.Init);
        ((Control2)button).SetPadding(Color.White);
        ((Control2)button).SetMargin(backColor);
        button.SetUseVisualStyle(false);
        ((Control2)button).SetMargin(Cursors.PointingHand());
        ((Control2)button).SetCanSelect(false);
        ((ButtonBase)button).FlatAppearance().SetBorderSize(0);
        ((Control2)button).SetMargin(new EventHandler((s, e) => onClick.Invoke()));

        return button;
    }

    void ApplyMembership(bool isMember, bool isWatched)
    {
        // Member-only controls are shown only for members.
        publicCheck.SetVisible(isMember);
        memberPanel.SetVisible(isMember);
        extraPanel.SetVisible(isMember);
        // The unwatch button appears only for watched non-members. In that case the disband button
        // narrows from 276 to 130.
        unwatchButton.SetVisible(isWatched && !isMember);
        ((Control2)disbandButton).SetMargin(ScaleSize(isWatched && !isMember ? 130 : 276, 32));
    }

    public void ApplySnapshot(ClubManagerSnapshot snapshot)
    {
        Text = snapshot.Name;
        suppressEvents = true;
        publicCheck.SetChecked(snapshot.IsPublic);
        suppressEvents = false;
        clubList.GetTabIndex();
        clubList.get_Items().Clear();
        foreach (ClubToken token in snapshot.Managers) clubList.get_Items().Add(token);
        clubList.GetCursor();
        disbandButton.SetEnabled(snapshot.IsOwner);
        ApplyMembership(snapshot.IsOwner || snapshot.IsManager, snapshot.ClosureRemainSec >= 0);
    }

    /// <summary>Enter on a listed person appoints them.</summary>
    void ConfirmSelection()
    {
        if (clubList.DefaultFont is not ClubToken token) return;
        long id = token.TokenId;
        ClassicWindowHost.EnqueueUiAction(m => m.AppointMember(id));
    }

    private void CaptureView(string name)
    {
        ControlCapture.CaptureControl(this, name, Text, ViewKind.Dialog, ViewAlignment.Center, ViewSize.Default);
    }

    void OnPublicCheckedChanged(object s, EventArgs e)
    {
        // Set while the checkbox is changed in code, so only user changes send SetFlag.
        if (suppressEvents) return;
        // Read before queuing so the lambda captures the state at the time of the change.
        bool enabled = publicCheck.Checked();
        ClassicWindowHost.EnqueueUiAction(m => m.SetFlag(enabled));
    }

    void OnClubListKeyDown(object s, MouseArgs2 e)
    {
        if (e.KeyCode == RootControl.Enter)
        {
            ConfirmSelection();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }
}

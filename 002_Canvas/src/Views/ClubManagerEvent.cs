/*
 * Shows the club settings dialog: a public checkbox, a manager list, a nickname field with an
 * appoint button, a closure timer button, a dissolve button and a close button. Each user action
 * is queued through ClassicWindowHost.EnqueueUiAction. ApplySnapshot pushes a ClubManagerSnapshot
 * into these controls and sets suppressEvents around the checkbox update so that update does not
 * queue SetFlag. ApplyMembership then picks the visible controls from the owner or manager role
 * and from whether a closure timer is running.
 */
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
    /// <summary>
    /// Set only while ApplySnapshot changes the checkbox, so OnPublicCheckedChanged ignores that
    /// change.
    /// </summary>
    bool suppressEvents;
    int selectedRow;

    /// <summary>Club settings: public flag, managers list (Enter appoints), appoint by nickname, closing timer, dissolve, close.</summary>
    public ClubManagerEvent()
    {
        Text = "동아리 관리";
        var font = new FontSpec("맑은 고딕", 9f, GraphicsUnit.Point, FontStyle.Regular, 129);
        memoView = new ScrollViewport();
        ((Control2)memoView).SetPadding(ScalePoint(12, 8));
        ((Control2)memoView).SetMargin(ScaleSize(276, 4));
        publicCheck = new CheckBox { Text = "" };
        publicCheck.SetPadding(ScalePoint(12, 16));
        publicCheck.SetMargin(ScaleSize(276, 24));
        publicCheck.SetPadding(Color.White);
        publicCheck.CheckedChanged += OnPublicCheckedChanged;
        clubList = new ItemListBox();
        ((Control2)clubList).SetPadding(ScalePoint(12, 46));
        ((Control2)clubList).SetMargin(ScaleSize(276, 120));
        clubList.AddKeyDown(OnClubListKeyDown);
        memberPanel = new BorderedPanel();
        ((Control2)memberPanel).SetPadding(ScalePoint(12, 172));
        ((Control2)memberPanel).SetMargin(ScaleSize(276, 32));
        nameField = new CharacterTextField();
        nameField.SetMargin(ScaleSize(190, 28));
        // The nickname is read when the button is clicked and copied into a local before queuing.
        createButton = CreateButton("임명", 196, 0, 80, 28, Color.FromArgb(70, 70, 70), font, () => { string name = nameField.Text; ClassicWindowHost.EnqueueUiAction(m => m.AppointByNickname(name)); });
        ((Control2)memberPanel).Controls.Add(nameField);
        ((Control2)memberPanel).Controls.Add(createButton);
        extraPanel = new BorderedPanel();
        ((Control2)extraPanel).SetPadding(ScalePoint(12, 210));
        ((Control2)extraPanel).SetMargin(ScaleSize(276, 32));
        ((Control2)extraPanel).Controls.Add(CreateButton("동아리 폐쇄 예약 (24시간 뒤 삭제)", 0, 0, 276, 28, Color.FromArgb(70, 70, 70), font, () => ClassicWindowHost.EnqueueUiAction(m => m.SubmitClubTimer())));
        // The close and dissolve buttons share the row at y = 250; ApplyMembership narrows the
        // dissolve button so both fit when the close button shows.
        unwatchButton = CreateButton("닫기", 158, 250, 130, 32, Color.FromArgb(70, 70, 70), font, () => ClassicWindowHost.EnqueueUiAction(m => m.CloseClubDialog()));
        disbandButton = CreateButton("", 12, 250, 276, 32, Color.FromArgb(120, 50, 50), font, () => ClassicWindowHost.EnqueueUiAction(m => m.DissolveClub()));
        foreach (Control2 c in new Control2[] { memoView, publicCheck, clubList, memberPanel, extraPanel, unwatchButton, disbandButton })
            Controls.Add(c);
        ((Control2)this).SetMargin(Color.FromArgb(37, 37, 37));
        // Starts with the member-only controls and the close button hidden until a snapshot
        // arrives.
        ApplyMembership(false, false);
        SetClientSize(SetMargin(300), SetMargin(294));
    }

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

    /// <summary>
    /// Member-only controls show for owners or managers. When a timer runs for a non-member, the
    /// dissolve button narrows to 130 and ends at x = 142, left of the close button at 158;
    /// otherwise it spans 276 and the close button stays hidden.
    /// </summary>
    void ApplyMembership(bool isMember, bool isWatched)
    {
        publicCheck.SetVisible(isMember);
        memberPanel.SetVisible(isMember);
        extraPanel.SetVisible(isMember);
        unwatchButton.SetVisible(isWatched && !isMember);
        ((Control2)disbandButton).SetMargin(ScaleSize(isWatched && !isMember ? 130 : 276, 32));
    }

    public void ApplySnapshot(ClubManagerSnapshot snapshot)
    {
        // The dialog title becomes the club name.
        Text = snapshot.Name;
        // suppressEvents brackets SetChecked, so this programmatic change does not send SetFlag
        // back.
        suppressEvents = true;
        publicCheck.SetChecked(snapshot.IsPublic);
        suppressEvents = false;
        clubList.GetTabIndex();
        clubList.get_Items().Clear();
        // Managers are added as ClubToken items, whose ToString returns only the name.
        foreach (ClubToken token in snapshot.Managers) clubList.get_Items().Add(token);
        clubList.GetCursor();
        // Only the owner gets an enabled dissolve button.
        disbandButton.SetEnabled(snapshot.IsOwner);
        // Any non-negative ClosureRemainSec counts as a running timer, so 0 still shows the close
        // button for non-members.
        ApplyMembership(snapshot.IsOwner || snapshot.IsManager, snapshot.ClosureRemainSec >= 0);
    }

    /// <summary>Enter on a listed person appoints them.</summary>
    void ConfirmSelection()
    {
        // Does nothing unless DefaultFont holds a ClubToken; the id is copied so the queued action
        // captures only the value.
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
        // Changes made by ApplySnapshot return here without queuing.
        if (suppressEvents) return;
        // The checked state is read now, so the queued SetFlag gets the value at the time of the
        // change.
        bool enabled = publicCheck.Checked();
        ClassicWindowHost.EnqueueUiAction(m => m.SetFlag(enabled));
    }

    void OnClubListKeyDown(object s, MouseArgs2 e)
    {
        // Enter appoints the token read in ConfirmSelection, and the key is both handled and
        // suppressed; other keys pass through.
        if (e.KeyCode == RootControl.Enter)
        {
            ConfirmSelection();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }
}

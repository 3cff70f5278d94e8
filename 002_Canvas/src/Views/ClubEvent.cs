/*
 * Shows a club dialog with one owner-drawn list, two text fields with create and join buttons, and
 * a close button. The list has a header for the user's clubs and a header for public clubs. Every
 * user action is queued through ClassicWindowHost.EnqueueUiAction rather than run here.
 * ApplySnapshot rebuilds the list from a ClubSnapshot but skips the rebuild while a drag is live.
 * Mouse down, move and up share dragIndex, dragStartY and dragMoved: down arms a drag on a
 * draggable row, move reorders rows inside one right-text group, and EndDrag sends the new id
 * order only if a row actually moved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using App;
using App.Panels;
using App.Scrolling;
using Apartments.Models;
using Controls;
using Launcher;

namespace Views;

/// <summary>
/// 회원 목록 다이얼로그.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
sealed partial class ClubEvent : FormBase
{
    readonly CharacterTextField infoField;
    readonly CharacterTextField noteField;
    readonly ItemListBox memberList;

    // 드래그로 순서 변경: 잡은 항목 인덱스 기준을 유지하다 마우스가 다른 줄 영역에
    // 들어오면 swap. 동일 그룹끼리만 교환. 단일 클릭(이동 없음)은 무해.
    int dragIndex = -1;   // 잡힌 행 인덱스(-1 = 미드래그)
    int dragStartY;       // 잡을 때 Y
    bool dragMoved;       // 이동 발생 여부

    /// <summary>
    /// Reads changed before resetting the drag fields, so a second call does nothing. The order
    /// sent holds only draggable rows, so headers and public rows are left out: after moving B
    /// above A in [header, A, B, header, P], the list [header, B, A, header, P] yields [B, A].
    /// </summary>
    private void EndDrag()
    {
        // 드래그 정리 — 바뀌었을 때만 변경순서 전달
        bool changed = dragIndex >= 0 && dragMoved;
        dragIndex = -1; dragMoved = false;
        if (!changed) return;
        var order = new List<long>();
        foreach (var it in memberList.get_Items())
            if (IsDraggableRow(it)) order.Add(((ListRow)it).Id);
        // The order is a new list built before queuing, so the queued action sees the order at
        // drag end even if the list is rebuilt later.
        ClassicWindowHost.EnqueueUiAction(m => m.GetMaxLayer(order));
    }

    void ActivateSelectedRow()
    {
        // Headers and rows with Id 0 are ignored, so only real club rows open a thread; the id is
        // copied to a local so the queued lambda captures a plain value.
        if (memberList.DefaultFont is not ListRow s || s.IsHeader || s.Id == 0) return;
        long rowId = s.Id;
        ClassicWindowHost.EnqueueUiAction(m => m.OpenClubThread(rowId));
    }

    /// <summary>Club list (my clubs, drag to reorder; public clubs), a name field to create a club, a name field to join one, close.</summary>
    public ClubEvent()
    {
        Text = "동아리";
        var font = new FontSpec("맑은 고딕", 9f, GraphicsUnit.Point, FontStyle.Regular, 129);
        memberList = new ItemListBox();
        ((Control2)memberList).SetPadding(ScalePoint(12, 12));
        ((Control2)memberList).SetMargin(ScaleSize(296, 260));
        memberList.SetMargin(ListBoxStyle.OwnerDraw);
        memberList.SetMargin(SetMargin(28));
        memberList.SetMargin(new ItemPaintHandler(OnDrawItem));
        memberList.AddDoubleClick(OnListActivated);
        memberList.AddMouseDown(new EventHandler<MouseArgs>(OnListMouseDown));
        memberList.AddMouseMove(OnListMouseMove);
        memberList.AddMouseUp(new EventHandler<MouseArgs>(OnListMouseUp));
        memberList.AddMouseUp(new EventHandler(OnListMouseLeave));
        memberList.AddKeyDown(OnListKeyDown);
        infoField = new CharacterTextField();
        noteField = new CharacterTextField();
        // Fields and buttons stack from y = 280 in steps of 32, so the create pair sits at 280,
        // the join pair at 312, and the close button lands at 344.
        int y = 280;
        // Each tuple pairs a field with its button caption and the MainGame call that receives the
        // field's trimmed text.
        foreach ((CharacterTextField field, string caption, Action<Canvas.MainGame, string> act) in new (CharacterTextField, string, Action<Canvas.MainGame, string>)[] { (infoField, "만들기", (m, t) => m.CreateClub(t)), (noteField, "가입", (m, t) => m.JoinClub(t)) })
        {
            StyleTextField(field, font);
            ((Control2)field).SetPadding(ScalePoint(12, y));
            ((Control2)field).SetMargin(ScaleSize(210, 26));
            field.AddKeyDown(OnDialogKeyDown);
            Controls.Add(field);
            // The text is trimmed when the button is clicked and captured in a local, so the
            // queued action uses the text as it was at click time.
            Controls.Add(CreateButton(caption, 228, y, 80, 26, Color.FromArgb(70, 70, 70), font, () => { string text = field.Text.Trim(); ClassicWindowHost.EnqueueUiAction(m => act(m, text)); }));
            y += 32;
        }
        Controls.Add(memberList);
        Controls.Add(CreateButton("닫기", 12, y, 296, 28, Color.FromArgb(70, 70, 70), font, () => ClassicWindowHost.EnqueueUiAction(m => m.CloseClub())));
        ((Control2)this).SetMargin(Color.FromArgb(37, 37, 37));
        // Client height follows the final y: 344 + 40 = 384 before going through SetMargin,
        // leaving room below the 28-high close button.
        SetClientSize(SetMargin(320), SetMargin(y + 40));
    }

    private static void StyleTextField(CharacterTextField field, FontSpec font)
    {
        ((Control2)field).SetMargin(Color.FromArgb(60, 60, 60));
        ((Control2)field).SetPadding(Color.White);
        ((NativeTextFieldBase)field).SetMargin(ScrollMode.Horizontal);
        ((Control2)field).Font = font;
        ((NativeTextFieldBase)field).SetMargin(20);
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

    // === 회원 목록: 커스텀 행(이름 + 우측 텍스트) ===
    private sealed record ListRow(long Id, string Text, string RightText, bool IsHeader, bool IsOwner, Color HeaderColor);

    /// <summary>
    /// A row is draggable only if it is not a header, has a nonzero Id and carries right text; in
    /// ApplySnapshot only rows from GetMine can carry right text.
    /// </summary>
    static bool IsDraggableRow(object item) => item is ListRow { IsHeader: false, Id: not 0 } s && !string.IsNullOrEmpty(s.RightText);

    // 행 그리기: 배경 + 텍스트 + 우측 텍스트 + 구분선
    private void OnDrawItem(object sender, ItemPaintEventArgs e)
    {
        // Negative indices are skipped, and an item that is not a ListRow draws nothing.
        if (e.Index() < 0 || memberList.get_Items().GetItemAt(e.Index()) is not ListRow s) return;
        bool joined = (e.State() & ContentFlags.Text) == ContentFlags.Text && !s.IsHeader && s.Id != 0;   // 커서가 이 행 위 = 밝게
        // Headers get the darkest fill, rows with the Text state flag the lightest, and all others
        // a middle grey.
        using (var brush = new SolidBrush(s.IsHeader ? Color.FromArgb(45, 45, 45) : joined ? Color.FromArgb(70, 70, 70) : Color.FromArgb(55, 55, 55)))
            e.Graphics().FillRectangle(brush, e.Bounds());
        // Headers get a bold font built for this draw and disposed further down; other rows borrow
        // the list's own font, which is not disposed here.
        FontSpec font = s.IsHeader ? new FontSpec("맑은 고딕", 9f, GraphicsUnit.Point, FontStyle.Bold, 129) : memberList.Font;
        // Non-header rows with Id 0 are drawn in muted blue-grey, real rows in white.
        var color = s.IsHeader ? s.HeaderColor : (s.Id == 0 ? Color.FromArgb(150, 162, 178) : Color.White);
        int pad = SetMargin(8);
        // The left rectangle leaves pad on both sides plus 50 scaled units at the right, exactly
        // where the right-hand text box starts, so the two texts never overlap.
        App.TextPainter.DrawText(e.Graphics(), s.Text, font, new Rectangle(e.Bounds().X + pad, e.Bounds().Y, e.Bounds().Width - pad * 2 - SetMargin(50), e.Bounds().Height),
            color, Capabilities.Append | Capabilities.Move | Capabilities.Compress);
        // Right text is drawn only when present, gold for owner rows and green otherwise.
        if (s.RightText.Length > 0)
            App.TextPainter.DrawText(e.Graphics(), s.RightText, font, new Rectangle(e.Bounds().Right - pad - SetMargin(50), e.Bounds().Y, SetMargin(50), e.Bounds().Height),
                s.IsOwner ? Color.FromArgb(255, 200, 60) : Color.FromArgb(150, 230, 130), Capabilities.Execute | Capabilities.Append | Capabilities.Move);
        if (s.IsHeader) font.Dispose();
        // 행 구분선
        using var pen = new Pen(Color.FromArgb(45, 45, 45), 1f);
        // The separator sits at Bottom - 1 so it stays inside this row's bounds.
        e.Graphics().DrawLine(pen, e.Bounds().X, e.Bounds().Bottom - 1, e.Bounds().Right, e.Bounds().Bottom - 1);
    }

    // 드래그: 잡기 → 같은 그룹 안에서 마우스 따라 밀림 → 놓으면 고정
    void OnListMouseDown(object sender, MouseArgs e)
    {
        // Any unfinished drag is closed first, sending its order if it moved, before the new press
        // is checked.
        EndDrag();
        // Only presses whose Button equals RenderOptions.Antialias can start a drag.
        if (e.Button != RenderOptions.Antialias) return;
        int index = memberList.SetPadding(e.Location);
        // The press must land on an existing draggable row; otherwise the drag state stays cleared
        // from EndDrag.
        if (index < 0 || index >= memberList.get_Items().Count || !IsDraggableRow(memberList.get_Items().GetItemAt(index))) return;
        // dragMoved starts false, so a press without movement ends as a plain click in EndDrag.
        dragIndex = index; dragStartY = e.Y; dragMoved = false;
    }

    void OnListMouseMove(object sender, MouseArgs e)
    {
        // Movement counts only while a drag is armed and the same button flag is still held.
        if (dragIndex < 0 || (e.Button & RenderOptions.Antialias) == 0) return;
        if (!dragMoved && System.Math.Abs(e.Y - dragStartY) < SetMargin(5)) return;   // 임계 내 = 클릭 취급(선택 보존)
        dragMoved = true;
        if (e.Y < 0 && memberList.GetCanSelect() > 0) memberList.SetTop(memberList.GetCanSelect() - 1);                          // 위로 넘침 → 스크롤
        else if (e.Y >= memberList.GetClientSize().Height && memberList.GetCanSelect() < memberList.get_Items().Count - 1) memberList.SetTop(memberList.GetCanSelect() + 1); // 아래로 넘침 → 스크롤
        // Y is clamped into the client area and the hit test uses the horizontal middle, so the
        // test point always lies inside the list even when the pointer is outside it.
        int cy = System.Math.Clamp(e.Y, 0, memberList.GetClientSize().Height - 1);
        int targetIndex = memberList.AdjustForAnchor(memberList.GetClientSize().Width / 2, cy);
        if (targetIndex < 0 || targetIndex >= memberList.get_Items().Count || targetIndex == dragIndex) return;
        // Both rows must be ListRows, the target must be draggable, and its right text must equal
        // the dragged row's, so a row never crosses a header or enters another group.
        if (memberList.get_Items().GetItemAt(dragIndex) is not ListRow dragged || memberList.get_Items().GetItemAt(targetIndex) is not ListRow target || !IsDraggableRow(target) || target.RightText != dragged.RightText) return;   // 같은 그룹 내 스왑만
        // Remove then insert moves the row. For adjacent rows this is a swap: with dragIndex 2 and
        // target 3, removing 2 shifts old row 3 to index 2, and inserting at 3 puts the dragged
        // row after it.
        memberList.get_Items().RemoveAt(dragIndex);
        memberList.get_Items().Insert(targetIndex, dragged);
        memberList.SetPadding(targetIndex);
        dragIndex = targetIndex;   // 잡은 항목이 이동 중에도 선택대로 유지
    }

    /// <summary>My clubs (draggable, role on the right) under one header, public clubs under another.</summary>
    public void ApplySnapshot(Models.ClubSnapshot snapshot)
    {
        // While a drag is live the snapshot is dropped, so dragIndex never points into a rebuilt
        // list; the list is filled again by the next snapshot after the drag ends.
        if (dragIndex >= 0) return;
        // The list is cleared and refilled between the GetTabIndex and GetCursor calls.
        memberList.GetTabIndex();
        memberList.get_Items().Clear();
        // Header rows have Id 0 and empty right text, so they can be neither dragged nor
        // activated; HeaderColor becomes their text color.
        memberList.get_Items().Add(new ListRow(0, "내 동아리", "", true, false, Color.FromArgb(255, 200, 60)));
        foreach (var row in snapshot.GetMine())
            memberList.get_Items().Add(new ListRow(row.GetId(), row.GetName(), row.GetRole(), false, row.GetOwner(), Color.Empty));
        memberList.get_Items().Add(new ListRow(0, "인기 동아리", "", true, false, Color.FromArgb(150, 230, 130)));
        foreach (var row in snapshot.GetPublic())
            memberList.get_Items().Add(new ListRow(row.GetId(), row.GetName(), "", false, false, Color.Empty));
        memberList.GetCursor();
    }

    /// <summary>Enter in the name field creates a club; in the code field it joins one.</summary>
    void ConfirmSelection()
    {
        // Both fields are read up front. The join field's focus is checked first, and if neither
        // field has focus nothing is queued.
        string name = infoField.Text.Trim(), code = noteField.Text.Trim();
        if (noteField.Focused()) ClassicWindowHost.EnqueueUiAction(m => m.JoinClub(code));
        else if (infoField.Focused()) ClassicWindowHost.EnqueueUiAction(m => m.CreateClub(name));
    }

    private void CaptureView(string name)
    {
        // Passes this dialog, the given name and the current title to ControlCapture as a centered
        // dialog of default size.
        ControlCapture.CaptureControl(this, name, Text, ViewKind.Dialog, ViewAlignment.Center, ViewSize.Default);
    }

    /// <summary>
    /// Double-click and Enter both reach ActivateSelectedRow.
    /// </summary>
    private void OnListActivated(object s, EventArgs e) => ActivateSelectedRow();

    private void OnListMouseUp(object s, MouseArgs e) => EndDrag();

    private void OnListMouseLeave(object s, EventArgs e) => EndDrag();

    private void OnListKeyDown(object s, MouseArgs2 e)
    {
        switch (e.KeyCode)
        {
            // Enter activates the row as a double-click does and is marked handled; other keys
            // pass through.
            case RootControl.Enter:
                {
                    this.ActivateSelectedRow();
                    e.Handled = true;

                    break;
                }
            default:
                {
                    break;
                }
        }
    }

    private void OnDialogKeyDown(object s, MouseArgs2 e)
    {
        switch (e.KeyCode)
        {
            // Enter in either text field confirms by focus; the key is marked handled and its key
            // press is suppressed.
            case RootControl.Enter:
                {
                    this.ConfirmSelection();
                    e.Handled = true;
                    e.SuppressKeyPress = true;

                    break;
                }
            default:
                {
                    break;
                }
        }
    }
}

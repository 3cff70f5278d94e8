using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using App;
using App.Panels;
using App.Scrolling;
using Controls;
using Launcher;
using Color = System.Drawing.Color;

namespace Views;

[SupportedOSPlatform("windows")]
internal sealed class AwardsPanel : PanelBase
{
    private readonly TextLabel _nameValue;
    private readonly TextLabel _gradeValue;
    private readonly TextLabel _experienceValue;
    private readonly TextLabel _healthValue;
    private readonly TextLabel _homeValue;
    private readonly TextLabel _birthplaceValue;
    private readonly TextLabel _cashValue;
    private readonly TextLabel _spouseValue;
    private readonly TextLabel _kidsValue;
    private readonly ImageButton _moveUpButton;
    private readonly ImageButton _moveDownButton;
    private readonly ImageButton _toggleHiddenButton;
    private readonly ItemListBox _awardList;
    private readonly TextLabel _parentsValue;
    private readonly MenuHost _contextMenu;
    private List<AwardItem> _awards;
    private readonly AwardIconResolver _iconResolver;
    private bool _isLoaded;
    private bool _isDirty;
    private readonly FontSpec _titleFont;
    private readonly FontSpec _descriptionFont;

    // ========== 버튼 렌더링 헬퍼 ==========

    private ImageButton CreateButton(string text, int x, int y, Color bg, Action onClick)
    {
        ImageButton button = new ImageButton();
        button.Text = text;
        button.SetPadding(ScalePoint(x, y));
        button.SetMargin(ScaleSize(76, 26));
        button.SetFlatStyle(Phase.Init);
        button.SetPadding(Color.White);
        button.SetMargin(bg);
        button.SetUseVisualStyleBackColor(false);
        button.SetMargin(Cursors.PointingHand());
        button.SetCanSelect(false);
        button.Font = new FontSpec("맑은 고딕", 9f, App.GraphicsUnit.Point, App.FontStyle.Regular, 129);
        button.Accent().SetBorderSize(0);
        button.SetMargin(new EventHandler((sender, e) => onClick()));
        return button;
    }

    private void SetMenuEnabled(bool enabled)
    {
        // Menu changes are queued to the UI thread rather than applied here.
        ClassicWindowHost.EnqueueUiAction(menu => menu.SetAwardsEnabled(enabled));
    }

    private static void ScheduleRefresh()
    {
        ClassicWindowHost.EnqueueUiAction(menu => menu.RefreshAwards());
    }

    private static void ScheduleSelect()
    {
        ClassicWindowHost.EnqueueUiAction(menu => menu.SelectAwards());
    }

    private void Move(int offset)
    {
        int index = _awardList.get_SelectedIndex();
        int target = index + offset;
        // Out-of-range moves, such as up on the first item or down on the last, are ignored.
        if (index < 0 || target < 0 || target >= _awards.Count)
            return;

        (_awards[index], _awards[target]) = (_awards[target], _awards[index]);
        // Selection follows the moved item so repeated clicks keep moving it.
        _awardList.SetPadding(target);
        PushAwards();
    }

    private void ToggleHidden()
    {
        int index = _awardList.get_SelectedIndex();
        if (index < 0)
            return;

        // The record is immutable, so the list slot gets a copy with Hidden flipped.
        _awards[index] = _awards[index] with { Hidden = !_awards[index].Hidden };
        PushAwards();
    }

    private void PushAwards()
    {
        // Snapshot of the order and hidden flags is taken now, so the queued action sees this
        // state even if _awards changes before it runs.
        List<(string, bool)> items = new List<(string, bool)>(_awards.Count);
        foreach (AwardItem award in _awards)
            items.Add((award.Code, award.Hidden));

        // The local list is refreshed before the menu update is queued.
        RefreshList();
        ClassicWindowHost.EnqueueUiAction(menu => menu.SetAwards(items));
    }

    private void RefreshList()
    {
        // Clearing Items resets the selection, so the index is saved first and restored if still
        // in range.
        int selected = _awardList.get_SelectedIndex();
        _awardList.GetTabIndex();
        _awardList.get_Items().Clear();
        foreach (AwardItem award in _awards)
            _awardList.get_Items().Add(award);
        _awardList.GetCursor();

        if (selected >= 0 && selected < _awardList.get_Items().Count)
            _awardList.SetPadding(selected);
    }

    private void OnDrawAward(object sender, ItemPaintEventArgs e)
    {
        // A negative index is passed for an empty list; non-AwardItem entries are skipped.
        if (e.Index() < 0 || !(_awardList.get_Items().GetItemAt(e.Index()) is AwardItem award))
            return;

        // Background is lighter when the Text flag is set in the item state.
        Color background = (e.State() & ContentFlags.Text) == ContentFlags.Text
            ? Color.FromArgb(60, 60, 60)
            : Color.FromArgb(45, 45, 45);
        using (SolidBrush brush = new SolidBrush(background))
        {
            e.Graphics().FillRectangle(brush, e.Bounds());
        }

        CheckmarkPainter.DrawAward(e.Graphics(), e.Bounds(), award, _iconResolver, Scale, _titleFont, _descriptionFont, true);
    }

    // ========== 프로필 행 추가 ==========
    private void AddInfoRow(
        string label,
        TextLabel valueLabel,
        FontSpec valueFont,
        Color valueColor,
        [Optional, DefaultParameterValue(205)] int valueWidth,
        FontSpec labelFont,
        ref int y)
    {
        TextLabel labelCtrl = new TextLabel();
        labelCtrl.Text = label;
        labelCtrl.Font = labelFont;
        labelCtrl.SetPadding(Color.FromArgb(200, 200, 200));
        labelCtrl.SetPadding(ScalePoint(27, y + 12));
        labelCtrl.SetMargin(ScaleSize(70, 20));
        labelCtrl.SetAlignment(Behavior.Dock);
        Controls.Add(labelCtrl);

        valueLabel.Font = valueFont;
        valueLabel.SetPadding(valueColor);
        valueLabel.SetPadding(ScalePoint(107, y + 12));
        valueLabel.SetMargin(ScaleSize(valueWidth, 20));
        valueLabel.SetAlignment(Behavior.Dock);
        Controls.Add(valueLabel);

        // Each row advances y by 28 unscaled units; ScalePoint is applied only when positioning.
        y += 28;
    }

    private void EnableMenu()
    {
        SetMenuEnabled(true);
    }

    private void DisableMenu()
    {
        SetMenuEnabled(false);
    }

    private void OnMoveUpClick(object sender, EventArgs e)
    {
        Move(-1);
    }

    private void OnMoveDownClick(object sender, EventArgs e)
    {
        Move(1);
    }

    private void OnToggleHiddenClick(object sender, EventArgs e)
    {
        ToggleHidden();
    }

    private void OnAwardListMouseUp(object sender, MouseArgs e)
    {
        if (e.Button == RenderOptions.Shadow)
        {
            // The item under the pointer is selected first so the context menu acts on it; clicks
            // on empty space show no menu.
            int index = _awardList.SetPadding(e.Location);
            if (index >= 0)
            {
                _awardList.SetPadding(index);
                _contextMenu.A(_awardList, e.Location);
            }
        }
    }
}

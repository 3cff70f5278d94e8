/*
 * Shows profile text rows above an owner-drawn award list, with buttons and a context menu to
 * reorder awards or toggle their hidden flag. ApplySnapshot fills the rows, merges icon sources
 * into the resolver, copies the awards and rebuilds the list. Each reorder or toggle edits the
 * local _awards, rebuilds the list, then queues a code/hidden list to the host menu through
 * ClassicWindowHost.EnqueueUiAction. Layout positions are unscaled numbers passed through Scale,
 * ScalePoint and ScaleSize.
 */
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
    /// <summary>
    /// Working order of awards. RefreshList mirrors it into the list box, so the indexes of both
    /// always match.
    /// </summary>
    private List<AwardItem> _awards;
    /// <summary>
    /// Lives as long as the panel, so icons and converted bitmaps accumulate across snapshots.
    /// </summary>
    private readonly AwardIconResolver _iconResolver;
    private bool _isLoaded;
    private bool _isDirty;
    private readonly FontSpec _titleFont;
    private readonly FontSpec _descriptionFont;

    public AwardsPanel()
    {
        Text = "";
        _awards = new List<AwardItem>();
        _iconResolver = new AwardIconResolver();
        // Fields rather than locals, because OnDrawAward reuses both fonts on every paint.
        _titleFont = new FontSpec("맑은 고딕", 9f, App.GraphicsUnit.Point, App.FontStyle.Bold, 129);
        _descriptionFont = new FontSpec("맑은 고딕", 8f, App.GraphicsUnit.Point, App.FontStyle.Regular, 129);
        FontSpec labelFont = new FontSpec("맑은 고딕", 9f, App.GraphicsUnit.Point, App.FontStyle.Regular, 129);
        // Running vertical offset that AddInfoRow advances by 28 per row. With ten rows it ends at
        // 280, which places the list at 296, the buttons at 524 and the client height at 562, all
        // before scaling.
        int y = 0;
        // The fields are assigned inside the tuples. The array order is the top-to-bottom order of
        // the rows.
        foreach ((string label, TextLabel value) in new[] { ("이름", _nameValue = new TextLabel()), ("등급", _gradeValue = new TextLabel()), ("경험치", _experienceValue = new TextLabel()), ("체력", _healthValue = new TextLabel()), ("집", _homeValue = new TextLabel()), ("", _birthplaceValue = new TextLabel()), ("다이아", _cashValue = new TextLabel()), ("배우자", _spouseValue = new TextLabel()), ("자녀", _kidsValue = new TextLabel()), ("부모", _parentsValue = new TextLabel()) })
            AddInfoRow(label, value, _titleFont, Color.White, 205, labelFont, ref y);
        _awardList = new ItemListBox();
        ((Control2)_awardList).SetPadding(ScalePoint(12, y + 16));
        _awardList.SetMargin(ScaleSize(316, 220));
        // Owner-draw hands item painting to OnDrawAward, which is registered two lines below.
        _awardList.SetMargin(ListBoxStyle.OwnerDraw);
        _awardList.SetMargin(Scale(44));
        _awardList.SetMargin(new ItemPaintHandler(OnDrawAward));
        _awardList.AddMouseUp(OnAwardListMouseUp);
        Controls.Add(_awardList);
        // Buttons start 80 units apart and are 76 wide, leaving 4-unit gaps. Their lambdas call
        // the same handlers as the context menu.
        _moveUpButton = CreateButton("위로", 12, y + 244, Color.FromArgb(70, 70, 70), () => OnMoveUpClick(this, EventArgs.Empty));
        _moveDownButton = CreateButton("아래로", 92, y + 244, Color.FromArgb(70, 70, 70), () => OnMoveDownClick(this, EventArgs.Empty));
        _toggleHiddenButton = CreateButton("숨기기", 172, y + 244, Color.FromArgb(70, 70, 70), () => OnToggleHiddenClick(this, EventArgs.Empty));
        Controls.Add(_moveUpButton);
        Controls.Add(_moveDownButton);
        Controls.Add(_toggleHiddenButton);
        _contextMenu = new MenuHost();
        // Menu items share the buttons' handlers, so both act on the list's selected index.
        foreach ((string text, EventHandler click) in new (string, EventHandler)[] { ("위로", OnMoveUpClick), ("아래로", OnMoveDownClick), ("", OnToggleHiddenClick) })
        {
            var item = new MenuButton(text);
            item.Click += click;
            _contextMenu.Items.Add(item);
        }
        SetMargin(Color.FromArgb(37, 37, 37));
        // The height follows y so the buttons (y + 244, 26 tall) fit with room below.
        SetClientSize(Scale(340), Scale(y + 282));
    }

    /// <summary>Profile rows and the award list (the order is kept while the user has reordered and not yet been answered).</summary>
    public void ApplySnapshot(PlayerProfile profile)
    {
        _nameValue.Text = profile.Name;
        _gradeValue.Text = profile.Grade;
        _experienceValue.Text = profile.Experience;
        _healthValue.Text = profile.Health;
        _homeValue.Text = profile.Home;
        _birthplaceValue.Text = profile.Birthplace;
        _cashValue.Text = profile.Cash;
        _spouseValue.Text = profile.Spouse;
        _kidsValue.Text = profile.Kids;
        _parentsValue.Text = profile.Parents;
        // Icons are merged, not replaced, so an icon first seen in an earlier snapshot stays.
        _iconResolver.AddIcons(profile.AwardIcons);
        // A copy, so later swaps and toggles never alter the list held by the profile.
        _awards = new List<AwardItem>(profile.Awards);
        _isLoaded = true;
        RefreshList();
    }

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
        // The sender and args are dropped; the button simply runs onClick.
        button.SetMargin(new EventHandler((sender, e) => onClick()));
        return button;
    }

    private void SetMenuEnabled(bool enabled)
    {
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
        // Move swaps the selected award with its neighbour at index + offset.
        int index = _awardList.get_SelectedIndex();
        int target = index + offset;
        // Does nothing with no selection (-1) or at an edge. With three awards, index 0 and offset
        // -1 give target -1 and return; index 1 and offset 1 give target 2 and swap.
        if (index < 0 || target < 0 || target >= _awards.Count)
            return;

        (_awards[index], _awards[target]) = (_awards[target], _awards[index]);
        // The selection moves to the target, so it follows the moved award.
        _awardList.SetPadding(target);
        PushAwards();
    }

    private void ToggleHidden()
    {
        int index = _awardList.get_SelectedIndex();
        if (index < 0)
            return;

        // Records are immutable, so the element is replaced by a copy with the flag flipped.
        _awards[index] = _awards[index] with { Hidden = !_awards[index].Hidden };
        PushAwards();
    }

    private void PushAwards()
    {
        // Built before queuing, so the queued action holds its own list of codes and hidden flags,
        // separate from later edits to _awards.
        List<(string, bool)> items = new List<(string, bool)>(_awards.Count);
        foreach (AwardItem award in _awards)
            items.Add((award.Code, award.Hidden));

        // The local list is redrawn first; the host menu is updated only when the queued action
        // runs.
        RefreshList();
        ClassicWindowHost.EnqueueUiAction(menu => menu.SetAwards(items));
    }

    private void RefreshList()
    {
        // The index is read before the items are cleared and restored only if it is still in
        // range.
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
        // Skips negative indexes and any item that is not an AwardItem.
        if (e.Index() < 0 || !(_awardList.get_Items().GetItemAt(e.Index()) is AwardItem award))
            return;

        // Rows whose state includes ContentFlags.Text get the lighter background.
        Color background = (e.State() & ContentFlags.Text) == ContentFlags.Text
            ? Color.FromArgb(60, 60, 60)
            : Color.FromArgb(45, 45, 45);
        using (SolidBrush brush = new SolidBrush(background))
        {
            e.Graphics().FillRectangle(brush, e.Bounds());
        }

        // Scale is passed along so icon and text sizes match the panel's scaled layout.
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
        // Each row has a label at x 27 and a value at x 107, both drawn 12 below y.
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

        // 28 per row: a 20-tall label plus spacing.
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
        // Only the RenderOptions.Shadow button opens the menu.
        if (e.Button == RenderOptions.Shadow)
        {
            // The click point is turned into an item index; -1 means no item was hit.
            int index = _awardList.SetPadding(e.Location);
            if (index >= 0)
            {
                // The row is selected before the menu shows, so menu actions apply to the clicked
                // award.
                _awardList.SetPadding(index);
                _contextMenu.A(_awardList, e.Location);
            }
        }
    }
}

/*
 * Shows lab settings as a scrolling list of rows, one toggle or slider per LabsSnapshot item, and
 * forwards user changes through ClassicWindowHost.EnqueueUiAction as SetChatOption for toggles and
 * SetChatLimit for sliders. LoadSettings compares a text key of each item's identity and range
 * with the previous call: a difference rebuilds all rows, otherwise only current values are pushed
 * into the existing rows. OnSizeChanged places the chrome from the root's client size, and
 * LayoutRows stacks rows after UpdateRowWidths widens them. Both close buttons queue ReloadSaved
 * and hide the window.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Apartments.Models;
using App;
using App.Panels;
using App.Scrolling;
using Controls;
using Launcher;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using FontStyle = App.FontStyle;
using GraphicsUnit = App.GraphicsUnit;

namespace Views;

/// <summary>
/// 실험 기능(Labs) 설정 패널. 토글/슬라이더 항목을 목록으로 보여 주고
/// 바뀐 값을 UI 큐를 통해 호스트에 전달한다.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed partial class SettingsPanel : UiWindow
{
    private const int MinWidth = 460;
    private const int MinHeight = 520;

    private readonly TextLabel titleLabel;
    private readonly CharacterTextField closeButton;
    private readonly CheckBox enabledCheckBox;
    private readonly FlowPanel scrollPane;
    private readonly TextLabel hintLabel;
    private readonly ImageButton footerButton;

    // 항목 구성이 바뀔 때만 다시 만든다 (캐시).
    private readonly List<SettingItem> rows = new();
    // 전체 항목 스냅숏 — 구성이 그대로면 재구성을 건너뛴다.
    private string lastPayload = "";

    /// <summary>
    /// Recomputes the fixed chrome from the root client size: close button 12 px from the
    /// top-right, list from y=78 down to 54 px above the bottom, footer 44 px above the bottom.
    /// Returns early while the root or list does not exist yet, since resize can fire during
    /// construction.
    /// </summary>
    /// <summary>Labs: a scrolling list of feature rows (toggles and sliders) filled by LoadSettings; close ends the game's labs mode.</summary>
    public SettingsPanel()
    {
        // Only sizes are set here; the close button's position and the list, hint and footer
        // bounds come from OnSizeChanged, and list size changes restack rows through OnLayoutRows.
        Text = "연구소";
        titleLabel = new TextLabel { Text = "연구소" };
        titleLabel.SetPadding(new Point(Scale(12), Scale(12)));
        titleLabel.SetMargin(new Size(Scale(300), Scale(24)));
        titleLabel.SetPadding(Color.White);
        closeButton = new CharacterTextField { Text = "닫기" };
        closeButton.SetMargin(new Size(Scale(60), Scale(24)));
        closeButton.SetMargin(OnCloseClicked);
        hintLabel = new TextLabel { Text = "" };
        hintLabel.SetPadding(Color.FromArgb(160, 168, 180));
        scrollPane = new FlowPanel();
        scrollPane.SetMargin(Density.Regular);
        ((ScrollViewport)scrollPane).SetCanSelect(true);
        ((Control2)scrollPane).AddSizeChanged(OnLayoutRows);
        footerButton = new ImageButton { Text = "닫기" };
        footerButton.SetMargin(new Size(Scale(120), Scale(32)));
        footerButton.SetPadding(Color.White);
        footerButton.SetMargin(OnCloseClicked);
        foreach (Control2 c in new Control2[] { titleLabel, closeButton, hintLabel, scrollPane, footerButton })
            Controls.Add(c);
        SetMargin(Color.FromArgb(37, 37, 37));
        SetMinimumSize(new Size(Scale(MinWidth), Scale(MinHeight)));
        SetClientSize(Scale(MinWidth), Scale(MinHeight));
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        if (((WindowLayout)this).GetDefaultRoot() == null || scrollPane == null)
        {
            return;
        }

        // For a root client size of 460 by 520 with Scale leaving values unchanged: close button
        // at x = 460 - 12 - 60 = 388, list (12, 78, 436, 388), hint (12, 86, 436, 40) inside the
        // list's top, footer at (12, 476).
        var gameWidth = ((WindowLayout)this).GetDefaultRoot().GetClientSize().Width;
        var gameHeight = ((WindowLayout)this).GetDefaultRoot().GetClientSize().Height;
        closeButton.SetPadding(new Point(gameWidth - Scale(12) - closeButton.GetWidth(), Scale(12)));
        scrollPane.SetMargin(new Rectangle(Scale(12), Scale(78), gameWidth - Scale(24), gameHeight - Scale(78) - Scale(54)));
        hintLabel.SetMargin(new Rectangle(Scale(12), Scale(86), gameWidth - Scale(24), Scale(40)));
        footerButton.SetPadding(new Point(Scale(12), gameHeight - Scale(44)));
        UpdateRowWidths();
    }

    public void LoadSettings(LabsSnapshot snapshot)
    {
        // Each item adds key, label, description and, for sliders, its Min~Max range, separated by
        // U+0001 with one line per item; On and Value are left out, so changing only current
        // values never rebuilds rows. A toggle's line ends with an empty range.
        var stringBuilder = new StringBuilder();
        foreach (var entry in snapshot.Items)
        {
            stringBuilder
                .Append(entry.Key)
                .Append('\u0001')
                .Append(entry.Label)
                .Append('\u0001')
                .Append(entry.Desc)
                .Append('\u0001')
                .Append(entry.IsSlider ? $"{entry.Min}~{entry.Max}" : "")
                .Append('\n');
        }
        var payload = stringBuilder.ToString();
        // An empty Items list gives an empty payload, equal to the initial lastPayload, so a first
        // load with no items builds nothing.
        if (payload != lastPayload)
        {
            lastPayload = payload;
            // Old rows are disposed and removed before new ones are added, with list layout
            // suspended so the rebuild is laid out once at ResumeLayout.
            scrollPane.SuspendLayout();
            foreach (var row in rows)
            {
                row.Dispose();
            }
            rows.Clear();
            scrollPane.Controls.Clear();

            foreach (var entry in snapshot.Items)
            {
                SettingItem row;
                if (!entry.IsSlider)
                {
                    // Each row gets Px and a callback that receives the row's key; the callback
                    // only enqueues the host call through ClassicWindowHost.
                    row = new ToggleSettingItem(
                        entry,
                        Px,
                        (key, value) => ClassicWindowHost.EnqueueUiAction(host => host.SetChatOption(key, value)));
                }
                else
                {
                    row = new SliderSettingItem(
                        entry,
                        Px,
                        (key, value) => ClassicWindowHost.EnqueueUiAction(host => host.SetChatLimit(key, value)));
                }
                rows.Add(row);
                scrollPane.Controls.Add(row);
            }

            scrollPane.ResumeLayout();
            UpdateRowWidths();
        }
        else
        {
            // 구성이 그대로면 표시되는 값만 갱신한다.
            for (var rowIndex = 0; rowIndex < rows.Count && rowIndex < snapshot.Items.Count; rowIndex++)
            {
                // An equal payload means the same items in the same order, so rows match items by
                // index; both bounds are still checked, and each row skips a control update when
                // its value already matches.
                rows[rowIndex].SetMargin(snapshot.Items[rowIndex]);
            }
        }

        LayoutRows();
    }

    /// <summary>
    /// Example: rows 50 and 64 high land at y = 0 and y = 50, and a third would start at 114.
    /// </summary>
    private void LayoutRows()
    {
        // Rows stack top-down at their own heights, each as wide as the list allows.
        UpdateRowWidths();
        var top = 0;
        foreach (var row in rows)
        {
            ((Control2)row).SetPadding(new Point(0, top));
            top += row.GetHeight();
        }
    }

    private void UpdateRowWidths()
    {
        // Leaves 12 scaled units of the list's client width free, so a list 436 wide gives rows
        // 424 wide; below 50 scaled units rows keep their current width.
        var available = scrollPane.GetClientSize().Width - Scale(12);
        if (available < Scale(50))
        {
            return;
        }
        foreach (var row in rows)
        {
            row.SetWidth(available);
        }
    }

    private void OnLayoutEvent(object? s, EventArgs e)
    {
        LayoutRows();
    }

    private void OnLayoutRows(object? s, EventArgs e)
    {
        LayoutRows();
    }

    private void OnUpdateRowWidths(object? s, EventArgs e)
    {
        UpdateRowWidths();
    }

    /// <summary>
    /// Shared by both close buttons: queues ReloadSaved on the game before hiding.
    /// </summary>
    private void OnCloseClicked(object? s, EventArgs e)
    {
        ClassicWindowHost.EnqueueUiAction((Canvas.MainGame host) => host.ReloadSaved());
        Hide();
    }

    /// <summary>
    /// Base for one list row: keeps the key, label and description of its LabRow, lets subclasses
    /// report IsChecked and take new values through SetMargin(LabRow), and tints the row while a
    /// registered control is pressed.
    /// </summary>
    private abstract class SettingItem : BorderedPanel
    {
        private readonly string key;
        private readonly string label;
        private readonly string description;

        public abstract bool IsChecked { get; }

        public abstract void SetMargin(LabRow desiredEntry);

        /// <summary>
        /// Returns the LabRow key; rows pass it to their callbacks so the host can tell which
        /// setting changed.
        /// </summary>
        public string GetForwardButton()
        {
            return key;
        }

        public new string GetDefaultBackColor()
        {
            return label;
        }

        public new string GetDefaultForeColor()
        {
            return description;
        }

        protected SettingItem(LabRow entry)
        {
            key = entry.Key;
            label = entry.Label;
            description = entry.Desc;
        }

        /// <summary>
        /// Mouse down lightens the row background and mouse up restores BaseBackground, whichever
        /// registered child was pressed.
        /// </summary>
        protected new void SetMargin(Control2 control)
        {
            control.AddMouseDown(new EventHandler(OnHighlight));
            control.AddMouseUp(new EventHandler(OnRestore));
        }

        /// <summary>
        /// Adds amount to each channel and caps it at 255: BaseBackground (45, 45, 45) with 20
        /// becomes (65, 65, 65), and a channel of 250 with 20 stays 255.
        /// </summary>
        protected static Color Lighten(Color color, int amount)
        {
            return Color.FromArgb(
                Math.Min(255, color.R + amount),
                Math.Min(255, color.G + amount),
                Math.Min(255, color.B + amount));
        }

        protected static readonly Color BaseBackground = Color.FromArgb(45, 45, 45);

        private void OnHighlight(object? s, EventArgs e)
        {
            SetMargin(Lighten(BaseBackground, 20));
        }

        private void OnRestore(object? s, EventArgs e)
        {
            SetMargin(BaseBackground);
        }
    }

    /// <summary>
    /// A row with a bold name, a wrapped description and a checkbox at the right; clicking the row,
    /// name or description flips the checkbox, and a user flip reaches onToggle(key, checked).
    /// </summary>
    private sealed class ToggleSettingItem : SettingItem
    {
        private readonly TextLabel nameLabel;
        private readonly TextLabel descriptionLabel;
        private readonly CheckBox checkBox;
        private readonly Func<int, int> px;
        private readonly Action<string, bool> onToggle;
        private readonly bool isInitialized;
        /// <summary>
        /// True only while SetMargin(LabRow) sets the checkbox, so a value pushed from a snapshot
        /// is not sent back to the host.
        /// </summary>
        private bool suppressToggle;

        public override bool IsChecked => checkBox.Checked();

        public ToggleSettingItem(LabRow entry, Func<int, int> px, Action<string, bool> onToggle) : base(entry)
        {
            nameLabel = new TextLabel();
            descriptionLabel = new TextLabel();
            checkBox = new CheckBox();
            this.px = px;
            this.onToggle = onToggle;
            SetHeight(px(50));
            SetPadding(new Thickness(px(2)));
            SetMargin(RowBackground);
            SetMargin(Cursors.PointingHand());

            nameLabel.Text = entry.Label;
            nameLabel.Font = new FontSpec("맑은 고딕", 9f, GraphicsUnit.Bold, FontStyle.Point, 129);
            nameLabel.SetPadding(Color.White);
            nameLabel.SetMargin(Color.Transparent);
            nameLabel.SetAutoSize(false);
            nameLabel.SetPadding(new Point(px(12), px(6)));

            descriptionLabel.Text = entry.Desc;
            descriptionLabel.Font = new FontSpec("맑은 고딕", 8f, GraphicsUnit.Regular, FontStyle.Point, 129);
            descriptionLabel.SetPadding(Color.DarkGray);
            descriptionLabel.SetMargin(Color.Transparent);
            descriptionLabel.SetAutoSize(false);
            descriptionLabel.SetPadding(new Point(px(12), px(26)));

            checkBox.SetChecked(entry.On);
            checkBox.SetAutoSize(false);
            checkBox.SetMargin(Color.Transparent);
            checkBox.SetMargin(new Rectangle(0, px(14), px(22), px(22)));
            checkBox.SetMargin(LayoutFlags.Left | LayoutFlags.Bottom);
            checkBox.CheckedChanged += OnCheckedChanged;

            Controls.Add(nameLabel);
            Controls.Add(descriptionLabel);
            Controls.Add(checkBox);
            checkBox.BringToFront();

            // These four calls resolve to the base SetMargin(Control2) and give press feedback to
            // the row and its children; the EventHandler overload below registers OnRowClicked.
            SetMargin(this);
            SetMargin(nameLabel);
            SetMargin(descriptionLabel);
            SetMargin(checkBox);
            SetMargin(new EventHandler(OnRowClicked));
            nameLabel.SetMargin(new EventHandler(OnNameClicked));
            descriptionLabel.SetMargin(new EventHandler(OnDescriptionClicked));
            // isInitialized is set only now, so any OnEnter call during construction is ignored;
            // the explicit call that follows does the first layout.
            isInitialized = true;
            OnEnter(EventArgs.Empty);
        }

        public override void SetMargin(LabRow desiredEntry)
        {
            if (checkBox.Checked() == desiredEntry.On)
            {
                return;
            }
            // The flag is cleared in finally so a throwing SetChecked cannot leave later user
            // clicks unreported.
            suppressToggle = true;
            try
            {
                checkBox.SetChecked(desiredEntry.On);
            }
            finally
            {
                suppressToggle = false;
            }
        }

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            if (!isInitialized)
            {
                return;
            }
            // With px(n) equal to n and a row 424 wide: text width 424 - 36 - 16 = 372, never
            // below px(10); a description at top 26 measuring 28 gives a height of 26 + 28 + 10 =
            // 64, while a shorter one keeps the 50 minimum; the checkbox moves to x = 388.
            var checkArea = px(36);
            var textWidth = Math.Max(px(10), GetWidth() - checkArea - px(16));
            nameLabel.SetMargin(new Size(textWidth, px(18)));
            var descriptionHeight = App.TextPainter.MeasureTextWithin(descriptionLabel.Text, descriptionLabel.Font, new Size(textWidth, int.MaxValue), Capabilities.Rename).Height;
            descriptionLabel.SetMargin(new Size(textWidth, descriptionHeight));
            var height = Math.Max(px(50), descriptionLabel.GetTop() + descriptionHeight + px(10));
            if (GetHeight() != height)
            {
                SetHeight(height);
            }
            checkBox.SetPadding(GetWidth() - checkArea);
        }

        private static readonly Color RowBackground = BaseBackground;

        private void OnCheckedChanged(object? s, EventArgs e)
        {
            if (!suppressToggle)
            {
                onToggle(GetForwardButton(), checkBox.Checked());
            }
        }

        /// <summary>
        /// Row, name and description clicks all flip the box; the change reaches onToggle through
        /// OnCheckedChanged, just like a direct click.
        /// </summary>
        private void OnRowClicked(object? s, EventArgs e)
        {
            checkBox.SetChecked(!checkBox.Checked());
        }

        private void OnNameClicked(object? s, EventArgs e)
        {
            checkBox.SetChecked(!checkBox.Checked());
        }

        private void OnDescriptionClicked(object? s, EventArgs e)
        {
            checkBox.SetChecked(!checkBox.Checked());
        }
    }

    /// <summary>
    /// A row with a name, a wrapped description, a slider over the entry's Min..Max and a value
    /// label to its right; user moves reach onValueChanged(key, value).
    /// </summary>
    private sealed class SliderSettingItem : SettingItem
    {
        private readonly TextLabel nameLabel;
        private readonly TextLabel descriptionLabel;
        private readonly SliderTrack slider;
        private readonly TextLabel valueLabel;
        private readonly Func<int, int> px;
        private readonly Action<string, int> onValueChanged;
        private readonly bool isInitialized;
        private bool suppressChange;
        /// <summary>
        /// Holds the entry's On flag because this row has no checkbox; IsChecked returns it and
        /// every SetMargin(LabRow) refreshes it.
        /// </summary>
        private bool isOn;

        public override bool IsChecked => isOn;

        public SliderSettingItem(LabRow entry, Func<int, int> px, Action<string, int> onValueChanged) : base(entry)
        {
            nameLabel = new TextLabel();
            descriptionLabel = new TextLabel();
            slider = new SliderTrack();
            valueLabel = new TextLabel();
            this.px = px;
            this.onValueChanged = onValueChanged;
            isOn = entry.On;
            SetHeight(px(74));
            SetPadding(new Thickness(px(2)));
            SetMargin(BaseBackground);

            nameLabel.Text = entry.Label;
            nameLabel.Font = new FontSpec("맑은 고딕", 9f, GraphicsUnit.Bold, FontStyle.Point, 129);
            nameLabel.SetPadding(Color.White);
            nameLabel.SetMargin(Color.Transparent);
            nameLabel.SetAutoSize(false);
            nameLabel.SetPadding(new Point(px(12), px(6)));

            descriptionLabel.Text = entry.Desc;
            descriptionLabel.Font = new FontSpec("맑은 고딕", 8f, GraphicsUnit.Regular, FontStyle.Point, 129);
            descriptionLabel.SetPadding(Color.DarkGray);
            descriptionLabel.SetMargin(Color.Transparent);
            descriptionLabel.SetAutoSize(false);
            descriptionLabel.SetPadding(new Point(px(12), px(26)));

            valueLabel.Font = new FontSpec("맑은 고딕", 9f, GraphicsUnit.Bold, FontStyle.Point, 129);
            valueLabel.SetPadding(Color.FromArgb(150, 220, 235));
            valueLabel.SetMargin(Color.Transparent);
            valueLabel.SetAutoSize(false);
            valueLabel.SetTextAlign(Behavior.Pin);
            valueLabel.Text = entry.Value.ToString();

            slider.SetMargin(entry.Min);
            slider.SetPadding(entry.Max);
            // Clamped into the entry's range before the value-change handler is attached below, so
            // the initial value is never sent to onValueChanged.
            slider.SetValue(Math.Clamp(entry.Value, entry.Min, entry.Max));
            slider.SetMargin(Orientation.Unset);
            slider.SetWidth(1);
            slider.SetHeight(2);
            slider.SetAutoSize(false);
            ((Control2)slider).SetMargin(BaseBackground);
            ((Control2)slider).SetMargin(Cursors.PointingHand());
            ((Control2)slider).SetCanSelect(false);
            slider.SetMargin(new EventHandler(OnSliderValueChanged));

            Controls.Add(nameLabel);
            Controls.Add(descriptionLabel);
            Controls.Add(valueLabel);
            Controls.Add(slider);

            SetMargin(this);
            SetMargin(nameLabel);
            SetMargin(descriptionLabel);
            isInitialized = true;
            OnEnter(EventArgs.Empty);
        }

        public override void SetMargin(LabRow desiredEntry)
        {
            isOn = desiredEntry.On;
            // Clamped to the slider's own range; because the range is part of the LoadSettings
            // payload, an entry reaching here has the same Min and Max as the slider. isOn above
            // changes even when the value does not.
            var value = Math.Clamp(desiredEntry.Value, slider.Minimum(), slider.Maximum());
            if (slider.GetDefaultRoot() == value)
            {
                return;
            }
            // Suppression keeps a snapshot value from going back out through OnSliderValueChanged,
            // and finally clears it even if SetValue throws.
            suppressChange = true;
            try
            {
                slider.SetValue(value);
            }
            finally
            {
                suppressChange = false;
            }
        }

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            if (!isInitialized)
            {
                return;
            }
            // With px(n) equal to n, a row 424 wide and a description at top 26 measuring 14: text
            // width 424 - 24 - 44 = 356, slider top 44, slider (8, 44, 360, 28), value label (368,
            // 48, 44, 20), row height 44 + 28 + 6 = 78.
            var valueWidth = px(44);
            var textWidth = Math.Max(px(10), GetWidth() - px(24) - valueWidth);
            nameLabel.SetMargin(new Size(textWidth, px(18)));
            var descriptionHeight = App.TextPainter.MeasureTextWithin(descriptionLabel.Text, descriptionLabel.Font, new Size(textWidth, int.MaxValue), Capabilities.Rename).Height;
            descriptionLabel.SetMargin(new Size(textWidth, descriptionHeight));
            var sliderTop = descriptionLabel.GetTop() + descriptionHeight + px(4);
            var sliderHeight = px(28);
            ((Control2)slider).SetMargin(new Rectangle(px(8), sliderTop, Math.Max(px(40), GetWidth() - px(20) - valueWidth), sliderHeight));
            valueLabel.SetMargin(new Rectangle(GetWidth() - px(12) - valueWidth, sliderTop + px(4), valueWidth, px(20)));
            // Unlike the toggle row this has no minimum, so the row is exactly as tall as its
            // description and slider need.
            var height = sliderTop + sliderHeight + px(6);
            if (GetHeight() != height)
            {
                SetHeight(height);
            }
        }

        private void OnSliderValueChanged(object? s, EventArgs e)
        {
            // The label is updated before the suppression check, so snapshot-driven changes still
            // show the new number while only user moves call onValueChanged.
            valueLabel.Text = slider.GetDefaultRoot().ToString();
            if (suppressChange)
            {
                return;
            }
            onValueChanged(GetForwardButton(), slider.GetDefaultRoot());
        }

        /// <summary>
        /// Empty override, so the base Slider's OnPreviewKeyDown handling does not run for this
        /// track.
        /// </summary>
        private sealed class SliderTrack : Slider
        {
            protected override void OnPreviewKeyDown(MouseArgs e)
            {
            }
        }
    }
}

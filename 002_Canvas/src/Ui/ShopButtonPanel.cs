/*
 * Builds a fixed-width shop window. A factory method makes flat, borderless buttons with a hand
 * cursor that run a given action on click. A layout pass stacks the controls vertically, and an
 * exit method closes the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Versioning;
using Codes;
using Imaging;
using Input;
using Widgets;

namespace Ui;

[SupportedOSPlatform("windows")]
sealed class ShopButtonPanel : ResizableWindow
{
    const int Width = 320;
    readonly TextLabel _userNameLabel;
    readonly TextLabel _messageLabel;
    readonly CheckControl _userNamePanel;
    readonly ActionButton _userNameButton;
    readonly ActionButton _closeButton;
    readonly List<(TextLabel Label, TextLabel Path, ActionButton Button)> _relatedMenus;
    string _key;

    ActionButton Menu(string text, int width, Color color, Action handler)
    {
        ActionButton button = new();
        button.Text = text;
        button.Size = ScaleSize(width, 26);
        button.SetStyle(ImageSet.Flat);
        button.ForeColor = Color.White;
        button.BackColor = color;
        button.SetShowFrame(false);
        button.Cursor = Theme.Hand;
        button.TabStop = false;
        button.Font = new App.Layout.Font("맑은 고딕", 9f, App.Layout.FontStyle.Regular, App.Layout.ImageAttributes.Point, 129);
        ((InteractiveBase)button).GetBorderSettings().SetBorderSize(0);
        button.Click += (_, _) => handler();
        return button;
    }

    void LayoutControls()
    {
        // The name panel gets one 46-unit row per related menu, with at least one row, so three
        // menus make it 138 units tall before scaling.
        _userNamePanel.Size = new Size(ScaleValue(296), ScaleValue(46) * Math.Max(1, _relatedMenus.Count));
        _messageLabel.Location = new Point(ScaleValue(12), _userNamePanel.Bottom + ScaleValue(6));
        _messageLabel.Size = ScaleSize(296, 36);
        int buttonTop = _messageLabel.Bottom + ScaleValue(8);
        _userNameButton.Location = new Point(ScaleValue(12), buttonTop);
        // Both buttons share one row. The window is 320 wide (12 margin, 296 content, 12 margin)
        // and ends 12 units below the 26-unit buttons.
        _closeButton.Location = new Point(ScaleValue(178), buttonTop);
        SetContentSize(ScaleValue(Width), buttonTop + ScaleValue(26) + ScaleValue(12));
    }

    void Exit()
    {
        Close();
    }
}

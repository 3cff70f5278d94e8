/*
 * Builds a dark options window of fixed content width. Toggle boxes are stacked one per row, with
 * a reset button and a refresh button below them. The window's content size is computed from the
 * resulting stack height. Buttons come from one factory that gives them a flat, borderless look
 * and forwards clicks to a plain callback.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using App.Layout;
using Codes;
using Input;
using Widgets;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;

namespace Ui;

[SupportedOSPlatform("windows")]
internal sealed class OptionsPanel : ResizableWindow
{
    private const int PanelWidth = 300;
    private const int RowHeight = 30;

    private readonly Dictionary<string, ToggleBox> togglesByKey;
    private readonly List<ToggleBox> toggles;
    private readonly TextLabel titleLabel;
    private readonly ActionButton resetButton;
    private readonly ActionButton refreshButton;
    private bool suppressEvents;

    private static readonly Color BackgroundColor = Color.FromArgb(37, 37, 37);

    /// <summary>
    /// Every button gets the same flat, frameless style with no border and a fixed scaled size of
    /// 276 by 32. Only its text, colour and action differ.
    /// </summary>
    private ActionButton CreateButton(string text, Color backColor, Action onClick)
    {
        var button = new ActionButton();
        button.Text = text;
        button.Size = ScaleSize(276, 32);
        button.SetStyle(ImageSet.Flat);
        button.ForeColor = Color.White;
        button.BackColor = backColor;
        button.SetShowFrame(false);
        button.Cursor = Theme.Hand;
        button.TabStop = false;
        button.Font = new Font("맑은 고딕", 9f, FontFamilyKind.Regular, FontCharset.Point, 129);
        button.GetBorderSettings().BorderSize = 0;
        // The handler discards the sender and event arguments, so callers supply an argument-less
        // action.
        button.Click += (sender, e) => onClick();
        return button;
    }

    /// <summary>
    /// Positions run top to bottom in one pass. At scale 1 with three toggles, the toggles sit at y
    /// 36, 66 and 96. Then y becomes 126, and adding 10 gives 136 for the reset button. Refresh
    /// goes at 176, and the final content height is 220.
    /// </summary>
    private void LayoutControls()
    {
        int y = ScaleValue(36);
        foreach (ToggleBox toggle in toggles)
        {
            toggle.Location = new Point(ScaleValue(16), y);
            y += ScaleValue(RowHeight);
        }
        y += ScaleValue(10);
        resetButton.Location = new Point(ScaleValue(12), y);
        y += ScaleValue(40);
        refreshButton.Location = new Point(ScaleValue(12), y);
        y += ScaleValue(44);
        // Width stays fixed at PanelWidth, and the height follows the number of toggles.
        SetContentSize(ScaleValue(PanelWidth), y);
    }
}

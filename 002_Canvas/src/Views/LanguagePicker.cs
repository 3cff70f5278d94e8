/*
 * Builds a language chooser window with one button per entry of LanguageOptions, then a status
 * line and a close button, all stacked in one column. Clicking a language queues ApplyPanelChange
 * with that code on the game; the highlight does not move until ApplySnapshot supplies the
 * language and status, after which UpdateSelection marks the matching button. Closing hides the
 * window and queues ClearNotice.
 */
using System;
using System.Collections.Generic;
using Apartments.Models;
using App;
using App.Panels;
using App.Scrolling;
using Color = System.Drawing.Color;

namespace Views;

/// <summary>
/// 언어 선택 패널. 한국어/English/日本語/繁體中文 버튼 가운데
/// 현재 언어 버튼을 강조한다.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class LanguagePicker : UiWindow
{
    /// <summary>
    /// Keyed by language code so UpdateSelection can compare each key with currentLanguage.
    /// </summary>
    private readonly Dictionary<string, ImageButton> optionButtons;
    private readonly TextLabel statusLabel;
    private string? currentLanguage;
    private readonly FontSpec selectedFont;
    private readonly FontSpec regularFont;

    public LanguagePicker()
    {
        Text = "언어";
        regularFont = new FontSpec("맑은 고딕", 10f, App.GraphicsUnit.Point, App.FontStyle.Regular, 129);
        selectedFont = new FontSpec("맑은 고딕", 10f, App.GraphicsUnit.Point, App.FontStyle.Bold, 129);
        optionButtons = new Dictionary<string, ImageButton>();
        // Running top edge: with the four options it goes 12, 50, 88, 126 and ends at 164, so the
        // status sits at 164, close at 190 and the client height is 164 + 66 = 230 before scaling.
        int y = 12;
        foreach (var (code, label) in LanguageOptions)
        {
            var button = new ImageButton { Text = label };
            button.SetPadding(ScalePoint(12, y));
            button.SetMargin(ScaleSize(216, 32));
            button.SetPadding(Color.White);
            button.SetMargin((s, e) => global::Controls.ClassicWindowHost.EnqueueUiAction((Canvas.MainGame game) => game.ApplyPanelChange(code)));
            optionButtons[code] = button;
            Controls.Add(button);
            y += 38;
        }
        statusLabel = new TextLabel();
        statusLabel.SetPadding(ScalePoint(12, y));
        statusLabel.SetMargin(ScaleSize(216, 20));
        statusLabel.SetPadding(Color.FromArgb(160, 168, 180));
        var close = new ImageButton { Text = "닫기" };
        close.SetPadding(ScalePoint(12, y + 26));
        close.SetMargin(ScaleSize(216, 28));
        close.SetPadding(Color.White);
        close.SetMargin(OnCloseClicked);
        // Second handler on the same button: one click both hides through OnCloseClicked and
        // queues ClearNotice.
        close.SetMargin((s, e) => global::Controls.ClassicWindowHost.EnqueueUiAction((Canvas.MainGame game) => game.ClearNotice()));
        Controls.Add(statusLabel);
        Controls.Add(close);
        SetMargin(Color.FromArgb(37, 37, 37));
        UpdateSelection();
        SetClientSize(ScaleValue(240), ScaleValue(y + 66));
    }

    public void ApplySnapshot(LanguageSnapshot snapshot)
    {
        currentLanguage = snapshot.Language;
        statusLabel.Text = snapshot.Status ?? "";
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        foreach (var option in optionButtons)
        {
            // currentLanguage is null until ApplySnapshot runs, and a code outside the options
            // matches no key, so in those cases every button stays gray and regular.
            var selected = option.Key == currentLanguage;
            option.Value.SetMargin(selected ? Color.FromArgb(255, 152, 0) : Color.FromArgb(70, 70, 70));
            var font = selected ? selectedFont : regularFont;
            if (!ReferenceEquals(option.Value.Font, font))
            {
                option.Value.Font = font;
            }
        }
    }

    private static readonly (string Code, string Label)[] LanguageOptions =
    {
        ("ko", "한국어"),
        ("en", "English"),
        ("ja", "日本語"),
        ("zh", "繁體中文"),
    };

    private void OnCloseClicked(object? s, EventArgs e)
    {
        Hide();
    }
}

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
    private readonly Dictionary<string, ImageButton> optionButtons;
    private readonly TextLabel statusLabel;
    private string? currentLanguage;
    private readonly FontSpec selectedFont;
    private readonly FontSpec regularFont;

    public void ApplySnapshot(LanguageSnapshot snapshot)
    {
        currentLanguage = snapshot.Language;
        statusLabel.Text = snapshot.Status ?? "";
        UpdateSelection();
    }

    /// <summary>
    /// Only the button whose key equals currentLanguage gets the orange fill and selected font. If
    /// there is no match, including null, no button is highlighted.
    /// </summary>
    private void UpdateSelection()
    {
        foreach (var option in optionButtons)
        {
            var selected = option.Key == currentLanguage;
            option.Value.SetMargin(selected ? Color.FromArgb(255, 152, 0) : Color.FromArgb(70, 70, 70));
            var font = selected ? selectedFont : regularFont;
            // The font is reassigned only when the reference differs, which avoids a needless
            // relayout each time a snapshot arrives.
            if (!ReferenceEquals(option.Value.Font, font))
            {
                option.Value.Font = font;
            }
        }
    }

    /// <summary>
    /// The codes are the keys compared against snapshot.Language. The labels are each language's
    /// own name.
    /// </summary>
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

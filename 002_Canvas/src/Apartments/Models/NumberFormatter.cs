/*
 * Reformats a numeric text box as the user types. On each text change, the handler pulls out the
 * digits and parses them. It writes the value back with the current culture's group separators. It
 * then moves the caret so the same number of digits stays to its right. TryParseDigits does the
 * extraction and parsing, and a local flag keeps the handler from reacting to its own change.
 */
using System;
using System.Linq;
using System.Text;

namespace Apartments.Models;

using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Text;
using global::App.Scrolling;
using global::App.Panels;
using global::Controls;

internal static class NumberFormatter
{
    public static void Format(NumericTextBox box)
    {
        box.SetCanSelect(true);
        // Setting Text below raises TextChanged again, and this flag makes that nested call do
        // nothing.
        bool updating = false;
        box.AddTextChanged(delegate
        {
            if (!updating)
            {
                string current = box.Text;
                // Input with no digits becomes an empty string, so "abc" is cleared.
                string text = TryParseDigits(current, out long number) ? number.ToString("N0") : "";
                if (!(text == current))
                {
                    CharacterTextField field = ((Control2)box).Controls.OfType<CharacterTextField>().FirstOrDefault();
                    int caret = field?.GetSelectionStart() ?? current.Length;
                    // Counts only the digits to the right of the caret, because separators shift
                    // once the text is reformatted.
                    int digitsAfter = 0;
                    int i = Math.Min(caret, current.Length);
                    for (var j = current.Length; i < j; i++)
                    {
                        if (char.IsDigit(current[i]))
                        {
                            digitsAfter++;
                        }
                    }
                    updating = true;
                    try
                    {
                        ((Control2)box).Text = text;
                    }
                    finally
                    {
                        updating = false;
                    }
                    if (field != null)
                    {
                        int position = text.Length;
                        // Walks back from the end until digitsAfter digits are passed. For
                        // example, "1234" with the caret at 2 gives digitsAfter 2, and in "1,234"
                        // the walk stops at position 3, between "1,2" and "34".
                        for (int k = 0; position > 0 && k < digitsAfter; position--)
                        {
                            if (char.IsDigit(text[position - 1]))
                            {
                                k++;
                            }
                        }
                        field.SetPadding(position);
                        ((NativeTextFieldBase)field).SetTop(0);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Separators and other non-digits are dropped first; empty input returns false. At most 15
    /// digits are kept, so the value always fits in a long.
    /// </summary>
    public static bool TryParseDigits(string text, out long value)
    {
        StringBuilder stringBuilder = new StringBuilder();
        foreach (char character in text)
        {
            if (char.IsDigit(character) && stringBuilder.Length < 15)
            {
                // GetNumericValue maps any Unicode decimal digit to its ASCII form, so "1,2a3"
                // builds "123".
                stringBuilder.Append((char)('0' + (int)char.GetNumericValue(character)));
            }
        }
        return long.TryParse(stringBuilder.ToString(), out value);
    }
}

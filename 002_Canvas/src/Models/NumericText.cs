using System.Linq;
using Imaging;
using Input;
using Widgets;

namespace Models;

internal static class NumericText
{
    public static void AttachDigitsOnly(DecimalSpinner aa)
    {
        bool formattingText = false;
        aa.SetUseThousands(true);
        aa.AddTextChanged((_, _) =>
        {
            // Setting Text below raises TextChanged again; this flag stops that re-entry.
            if (formattingText)
            {
                return;
            }
            var raw = aa.Text;
            string wonText = TryParseDigits(raw, out long won) ? won.ToString("N0") : "";
            if (wonText == raw)
            {
                return;
            }
            var field = aa.Controls.OfType<ClientTextInput>().FirstOrDefault();
            int fieldPrefixEnd = field?.GetCaretIndex() ?? raw.Length;
            int removedDigitsBeforeCaret = 0;
            // Counts the digits right of the caret, so the caret can go back to the left of the
            // same digits.
            for (int index = global::System.Math.Min(fieldPrefixEnd, raw.Length); index < raw.Length; index++)
            {
                if (char.IsDigit(raw[index])) removedDigitsBeforeCaret++;
            }
            formattingText = true;
            try
            {
                aa.Text = wonText;
            }
            finally
            {
                formattingText = false;
            }
            if (field == null) return;
            int caretAfterPrefix = wonText.Length;
            // "123|45" becomes "12,345"; stepping back past 2 digits from the end puts the caret
            // at 4, giving "12,3|45".
            for (int digitsSeen = 0; caretAfterPrefix > 0 && digitsSeen < removedDigitsBeforeCaret; caretAfterPrefix--)
            {
                if (char.IsDigit(wonText[caretAfterPrefix - 1])) digitsSeen++;
            }
            field.SetCaretIndex(caretAfterPrefix);
            field.SetSelectionLength(0);
        });
    }

    public static bool TryParseDigits(string str, out long result)
    {
        var digits = new global::System.Text.StringBuilder();
        foreach (char c in str)
        {
            // Non-digits are dropped and at most 15 digits kept, so the value fits a long.
            if (char.IsDigit(c) && digits.Length < 15) digits.Append((char)('0' + (int)char.GetNumericValue(c)));
        }
        // Empty input fails and yields 0.
        return long.TryParse(digits.ToString(), out result);
    }
}

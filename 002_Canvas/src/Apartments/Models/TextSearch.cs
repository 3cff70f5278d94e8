namespace Apartments.Models;

using App.Panels;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// IME (한글 조합) 상태와 초성 검색을 처리하는 유틸리티
/// </summary>
public static class TextSearch
{
    private static readonly Char[] KoreanConsonants = ['ㄱ', 'ㄲ', 'ㄴ', 'ㄷ', 'ㄸ', 'ㄹ', 'ㅁ', 'ㅂ', 'ㅃ', 'ㅅ', 'ㅆ', 'ㅇ', 'ㅈ', 'ㅉ', 'ㅊ', 'ㅋ', 'ㅌ', 'ㅍ', 'ㅎ'];
    private static readonly HashSet<Char> KoreanConsonantSet = [.. KoreanConsonants];
    private const Int32 GCS_COMPSTR = 0x0008;
    [DllImport("imm32.dll")]
    private static extern IntPtr ImmGetContext(IntPtr hWnd);

    [DllImport("imm32.dll")]
    private static extern Boolean ImmReleaseContext(IntPtr hWnd, IntPtr hIMC);

    [DllImport("imm32.dll", CharSet = CharSet.Unicode)]
    private static extern Int32 ImmGetCompositionStringW(IntPtr hIMC, Int32 dwIndex, Byte[]? lpBuf, Int32 dwBufLen);

    /// <summary>
    /// Maps a Korean syllable character to its leading consonant (초성), or returns
    /// the character unchanged if it is not a precomposed Hangul syllable.
    /// </summary>
    public static Char GetInitialConsonant(Char c)
    {
        // Only precomposed syllables U+AC00 to U+D7A3 have a leading consonant; jamo and other
        // characters pass through.
        if (c is < '\uAC00' or > '\uD7A3')
            return c;

        // Each leading consonant spans 588 syllables. For '나' (U+B098): 0xB098 - 0xAC00 = 1176,
        // and 1176 / 588 = 2, which gives 'ㄴ'. The last syllable gives 11171 / 588 = 18, so the
        // index stays within 0 to 18.
        Int32 index = (c - '\uAC00') / 588;
        return KoreanConsonants[index];
    }

    /// <summary>
    /// Decomposes every precomposed Hangul syllable in <paramref name="s"/> into its
    /// leading consonant (초성); non-Hangul characters are kept as-is.
    /// </summary>
    public static String ToInitialConsonants(String s)
    {
        // A null input gives "" and an empty input is returned as it is.
        if (String.IsNullOrEmpty(s))
            return s ?? "";

        StringBuilder sb = new(s.Length);
        foreach (Char c in s)
        {
            sb.Append(GetInitialConsonant(c));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns true when <paramref name="s"/> is non-empty and every character is one of the
    /// 19 leading consonants (초성), i.e. a "초성-only" query such as "ㅋㅊ".
    /// </summary>
    public static Boolean IsInitialConsonantsOnly(String s)
    {
        // An empty query is not a consonant-only query, so it never takes the 초성 path.
        if (String.IsNullOrEmpty(s))
            return false;

        foreach (Char c in s)
        {
            if (!KoreanConsonantSet.Contains(c))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Tests whether <paramref name="candidate"/> contains the search term <paramref name="needle"/>.
    /// </summary>
    /// <remarks>
    /// Matches when either the candidate contains the needle (case-insensitive), or the needle
    /// consists only of leading consonants and the candidate's 초성 form contains it.
    /// An empty needle matches everything.
    /// </remarks>
    public static Boolean ContainsSearchText(String candidate, String needle)
    {
        // An empty needle matches even an empty or null candidate, because this check comes before
        // the candidate check.
        if (String.IsNullOrEmpty(needle))
            return true;
        if (String.IsNullOrEmpty(candidate))
            return false;

        if (candidate.Contains(needle, StringComparison.OrdinalIgnoreCase))
            return true;

        // The consonant form is compared ordinally, because jamo have no case. A mixed query such
        // as "김ㅊ" never reaches this path.
        if (IsInitialConsonantsOnly(needle) && ToInitialConsonants(candidate).Contains(needle, StringComparison.Ordinal))
            return true;

        return false;
    }

    /// <summary>
    /// Tests whether <paramref name="candidate"/> <i>starts with</i> the search term <paramref name="needle"/>.
    /// </summary>
    /// <remarks>
    /// Mirrors <see cref="ContainsSearchText(String,String)"/>: both the literal prefix
    /// (case-insensitive) and the Korean initial-consonant (초성) prefix count.
    /// </remarks>
    public static Boolean StartsWithSearchText(String candidate, String needle)
    {
        // Unlike ContainsSearchText, an empty needle returns false here.
        if (String.IsNullOrEmpty(needle) || String.IsNullOrEmpty(candidate))
            return false;

        if (candidate.StartsWith(needle, StringComparison.OrdinalIgnoreCase))
            return true;

        if (IsInitialConsonantsOnly(needle) && ToInitialConsonants(candidate).StartsWith(needle, StringComparison.Ordinal))
            return true;

        return false;
    }

    /// <summary>
    /// 주어진 윈도우의 IME 조합 문자열 가져오기 (현재 한글)
    /// 이는 완성되지 않은 문자(Pre-edit)도 포함합니다.
    /// </summary>
    public static String GetCompositionString(IntPtr hWnd)
    {
        // The imm32 calls exist only on Windows, so other platforms get no composition.
        if (!OperatingSystem.IsWindows())
            return "";

        IntPtr hIMC = ImmGetContext(hWnd);
        if (hIMC == IntPtr.Zero)
            return "";

        try
        {
            // A null buffer with length 0 asks only for the size. The result is a byte count, not
            // a character count.
            Int32 length = ImmGetCompositionStringW(hIMC, GCS_COMPSTR, null, 0);
            if (length <= 0)
                return "";

            Byte[] buffer = new Byte[length];
            ImmGetCompositionStringW(hIMC, GCS_COMPSTR, buffer, length);

            // The buffer holds UTF-16, so "length" bytes decode to length / 2 characters.
            return Encoding.Unicode.GetString(buffer, 0, length);
        }
        catch
        {
            return "";
        }
        finally
        {
            // This runs on every path after a context was obtained, including the early return for
            // an empty composition.
            ImmReleaseContext(hWnd, hIMC);
        }
    }
    public static String GetSearchableName(CharacterTextField textField)
    {
        return BuildSearchableName(textField, includeComposition: true);
    }

    /// <summary>
    /// Returns the text to use for a search query.
    /// Set <paramref name="includeComposition"/> to false for live filters where the
    /// visible text is intentionally kept free of an in-progress Korean composition.
    /// </summary>
    public static String BuildSearchableName(CharacterTextField textField, Boolean includeComposition)
    {
        String rawText = textField.Text ?? "";
        if (!includeComposition)
            return rawText.Trim();

        try
        {
            if (textField.IsHostActive())
            {
                String comp = GetCompositionString(textField.GetHandle());
                // The composition is appended only when the text does not already end with it, so
                // pre-edit text the field shows is not doubled.
                if (!String.IsNullOrEmpty(comp) && !rawText.EndsWith(comp, StringComparison.Ordinal))
                {
                    rawText += comp;
                }
            }
        }
        catch { /* Fallback to standard text if reading the composition failed */ }

        // The composed text is trimmed too, so a query made only of spaces becomes "".
        return rawText.Trim();
    }
}

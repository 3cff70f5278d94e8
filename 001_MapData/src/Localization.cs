/*
 * Holds per-language translation tables keyed by the Korean source text and looks strings up in
 * the current UI language, with Korean returned unchanged as the source. Tables are filled from
 * JSON files or key-value pairs through LoadLanguageFolder, LoadLanguageJson and
 * LoadLanguagePairs, each of which swaps in a new outer dictionary rather than editing the shared
 * one. Translate, TranslateFormat and LocalizedText all route through LookupTranslation. Formatted
 * strings go through FormatWithFallback, which translates LocaleKey arguments and falls back to
 * the source template when the translated one does not fit the arguments.
 */
using System.Globalization;
using System.Text.Json;

namespace MapData;

/// <summary>
/// 앱 전체 UI 번역 — 언어별 JSON 파일을 읽어 <c>원문 -&gt; 번역문</c>
/// 사전으로 등록하고, 사용할 때마다 현재 UI 언어의 "완성된 문장"을 조회합니다.
///
/// <para>번역 없는 값은 그대로 보입니다.</para>
/// </summary>
public static class Localizer
{
    public const string KoreanCode = "ko";
    public const string EnglishCode = "en";
    public const string JapaneseCode = "ja";
    public const string ChineseCode = "zh";

    /// <summary>
    /// NormalizeLanguage maps any input outside this list to "ko", and LoadLanguageFolder reads one
    /// "&lt;code&gt;.json" per entry except "ko".
    /// </summary>
    public static readonly string[] SupportedLanguages = { "ko", "en", "ja", "zh" };

    /// <summary>
    /// The outer key is a normalized language code and the inner table maps source text to
    /// translation, both compared ordinally. Loaders replace this reference with a fresh copy
    /// instead of mutating it, so a lookup that already read the old dictionary finishes against
    /// it.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> translations = new(StringComparer.Ordinal);
    private static string currentLanguage = "ko";
    /// <summary>
    /// Read only by TranslateOrDefault; the other translate methods ignore it.
    /// </summary>
    public static bool TranslationEnabled;

    public static string CurrentLanguage
    {
        get => currentLanguage;
        // The setter normalizes, so an unsupported code such as "fr" stores "ko".
        set => currentLanguage = NormalizeLanguage(value);
    }

    public static string NormalizeLanguage(string lang)
    {
        if (string.IsNullOrEmpty(lang))
        {
            return "ko";
        }
        // Keeps only the part before the first '-' or '_': "zh-Hant" gives "zh" and "EN_us" gives
        // "en". A separator at index 0 is not treated as one, so "-en" is compared whole and falls
        // back to "ko".
        var separator = lang.IndexOfAny(new[] { '-', '_' });
        var code = (separator > 0 ? lang[..separator] : lang).ToLowerInvariant();
        foreach (var supported in SupportedLanguages)
        {
            if (supported == code)
            {
                return supported;
            }
        }
        return "ko";
    }

    /// <summary>
    /// 로캘을 지원 언어 중 하나로 정규화합니다. 지정하지 않으면 .NET CurrentUICulture를 씁니다.
    /// ko·ja는 그대로, 그 외 로캘은 지정되지 않은 경우에 한해 KR 리전 여부로 ko/en을 판정합니다.
    /// </summary>
    public static string DetectLanguage(CultureInfo? culture = null)
    {
        try
        {
            // Only "ko", "ja" or "en" can come out of this method, so Chinese cultures give "en".
            // The region check runs only when no culture was passed, so an explicit culture is
            // judged by its language alone.
            var language = (culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName;
            if (string.Equals(language, "ko", StringComparison.OrdinalIgnoreCase))
            {
                return "ko";
            }
            if (string.Equals(language, "ja", StringComparison.OrdinalIgnoreCase))
            {
                return "ja";
            }
            if (culture is null && IsKoreanRegion())
            {
                return "ko";
            }
            return "en";
        }
        catch
        {
            // Any failure while reading the culture or region falls back to Korean.
            return "ko";
        }
    }

    private static bool IsKoreanRegion()
    {
        try
        {
            return string.Equals(
                RegionInfo.CurrentRegion.TwoLetterISORegionName, "KR", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// When TranslationEnabled is false, the caller's fallback is returned untouched and text is
    /// not looked up.
    /// </summary>
    public static string TranslateOrDefault(
        string text,
        string fallback
    )
        => TranslationEnabled ? Translate(text) : fallback;

    public static string Translate(
        string text
    )
        => LookupTranslation(currentLanguage, text);

    public static string TranslateFormat(
        string text,
        params object?[] args
    )
        => FormatWithFallback(currentLanguage, LookupTranslation(currentLanguage, text), text, args);

    public static LocalizedText Localize(
        string language
    )
        => new(NormalizeLanguage(language));

    /// <summary>
    /// Korean and null or empty text come back as given. Otherwise a missing language table or a
    /// missing key also returns the input text, so untranslated strings show in the source
    /// language.
    /// </summary>
    internal static string LookupTranslation(
        string language,
        string text
    )
        => language is "ko" || string.IsNullOrEmpty(text)
            ? text
            :
                translations.TryGetValue(language, out var table) && table.TryGetValue(text, out var translated) ? translated : text;

    /// <summary>지연 포맷 인수: {0}, {1} 등으로 자리를 꾸민 원문 템플릿에 넣어 두면, 그 자리 출력에서만 번역됩니다.</summary>
    public static LocaleKey Key(string text) => new(text);

    /// <summary>원문을 참조함을 표시하는 비용이 없는 어댑터입니다.</summary>
    public readonly record struct LocaleKey(string Text)
    {
        /// <summary>
        /// Formatting a LocaleKey outside FormatWithFallback prints its untranslated text.
        /// </summary>
        public override string ToString() => Text;
    }

    internal static string FormatWithFallback(
        string language,
        string template,
        string original,
        object?[] args
    )
    {
        // With no arguments the template is returned as is, so braces in it are not parsed.
        if (args is null || args.Length == 0)
        {
            return template;
        }
        object?[]? converted = null;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] is not LocaleKey key)
            {
                continue;
            }
            // The array is cloned only on the first LocaleKey, which leaves the caller's params
            // array unchanged. The translated arguments are used by both format attempts below.
            converted ??= (object?[])args.Clone();
            converted[i] = LookupTranslation(language, key.Text);
        }
        if (converted is not null)
        {
            args = converted;
        }
        try
        {
            // Example: a translated template "{1} / {0}" needs two arguments. Called with one, it
            // throws, and the source template is tried next.
            return string.Format(CultureInfo.InvariantCulture, template, args);
        }
        catch (FormatException)
        {
            // 번역 템플릿과 호출부의 인수 수가 어긋납니다.
        }
        // Skipped when no translation was found, because LookupTranslation then returns the same
        // string instance and a retry would fail the same way.
        if (!ReferenceEquals(template, original))
        {
            try
            {
                return string.Format(CultureInfo.InvariantCulture, original, args);
            }
            catch (FormatException)
            {
                // 원본 템플릿과 인수 수도 어긋납니다.
            }
        }
        // The last resort returns the unformatted source text with its placeholders.
        return original;
    }

    /// <summary>baseDir의 각 언어 파일을 읽어 사전에 등록합니다.</summary>
    /// <returns>언어마다 등록에 성공한 조각의 합.</returns>
    public static int LoadLanguageFolder(
        string baseDir
    )
    {
        var total = 0;
        if (string.IsNullOrEmpty(baseDir))
        {
            return 0;
        }
        foreach (var language in SupportedLanguages)
        {
            // Korean is the source language and has no table.
            if (language == "ko")
            {
                continue;
            }
            try
            {
                var file = Path.Combine(baseDir, language + ".json");
                if (!File.Exists(file))
                {
                    continue;
                }
                // Parse failures are absorbed inside LoadLanguageJson and count as 0, so one bad
                // file does not stop the others.
                total += LoadLanguageJson(language, File.ReadAllText(file));
            }
            catch (IOException)
            {
                // 파일 없음/잠금 — 다른 언어로 계속합니다.
            }
            catch (UnauthorizedAccessException)
            {
                // 권한이 없는 파일 — 다른 언어로 계속합니다.
            }
        }
        return total;
    }

    /// <summary>
    /// 단일 언어 JSON(<c>{ "원문": "번역문" }</c> 평면 객체)을 읽어 사전에 등록합니다.
    /// 등록한 조각 수를 돌려주고 JSON이 불량이면 0 — 등록된 기존 사전은 건드리지 않습니다.
    /// </summary>
    public static int LoadLanguageJson(
        string language,
        string json
    )
    {
        var code = NormalizeLanguage(language);
        if (code == "ko")
        {
            return 0;
        }
        // Null means the JSON was unparsable or its root is not an object; the existing table for
        // this language is then kept.
        var table = ParseJson(json);
        if (table is null)
        {
            return 0;
        }
        // Replaces the whole table for this language, so keys from an earlier load that are now
        // absent are dropped. LoadLanguagePairs merges instead.
        translations = new Dictionary<string, Dictionary<string, string>>(translations, StringComparer.Ordinal) { [code] = table };
        return table.Count;
    }

    /// <summary>
    /// pairs(원문 → 번역문)를 <paramref name="language"/> 언어 사전에 덧붙입니다.
    /// 이미 있는 키는 덮어씁니다. "ko"이거나 pairs가 없으면 0입니다.
    /// 넣은 조각 수를 돌려줍니다.
    /// </summary>
    public static int LoadLanguagePairs(
        string language,
        IEnumerable<KeyValuePair<string, string>>? pairs
    )
    {
        var code = NormalizeLanguage(language);
        if (code == "ko" || pairs is null)
        {
            return 0;
        }
        // Copies the current table so the merge happens on a separate dictionary before the swap
        // below.
        var table = translations.TryGetValue(code, out var existing)
            ? new Dictionary<string, string>(existing, StringComparer.Ordinal)
            : new Dictionary<string, string>(StringComparer.Ordinal);
        var count = 0;
        foreach (var pair in pairs)
        {
            // Empty keys or values are skipped and not counted. A key repeated in pairs overwrites
            // the earlier value and is counted each time.
            if (string.IsNullOrEmpty(pair.Key) || string.IsNullOrEmpty(pair.Value))
            {
                continue;
            }
            table[pair.Key] = pair.Value;
            count++;
        }
        translations = new Dictionary<string, Dictionary<string, string>>(translations, StringComparer.Ordinal) { [code] = table };
        return count;
    }

    private static Dictionary<string, string>? ParseJson(
        string json
    )
    {
        try
        {
            // Comments and trailing commas are accepted; other syntax errors become JsonException
            // and return null.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            var table = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Non-string values are ignored, and empty strings are dropped so they never hide
                // the source text. A repeated property name keeps the last value.
                if (property.Value.ValueKind != JsonValueKind.String)
                {
                    continue;
                }
                var value = property.Value.GetString() ?? "";
                if (value.Length > 0)
                {
                    table[property.Name] = value;
                }
            }
            return table;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>해당 언어 사전에 등록된 키 수(진단용).</summary>
    public static int GetEntryCount(
        string language
    )
        => translations.TryGetValue(NormalizeLanguage(language), out var table) ? table.Count : 0;
}

/// <summary>지정한 언어로 고정해 번역하는 핸들입니다.</summary>
public readonly struct LocalizedText
{
    private readonly string? language;

    internal LocalizedText(
        string language
    ) => this.language = language;

    /// <summary>
    /// A default LocalizedText has no language and translates as Korean, which returns text
    /// unchanged.
    /// </summary>
    public string Key
        => language ?? "ko";

    public string Translate(
        string text
    )
        => Localizer.LookupTranslation(Key, text);

    public string TranslateFormat(
        string text,
        params object?[] args
    )
        => Localizer.FormatWithFallback(Key, Localizer.LookupTranslation(Key, text), text, args);
}

/*
 * Loads translated strings from embedded JSON resources and serves them by key, falling back from
 * the current language to English and then to the key itself. Init loads English and the language
 * names once, then Apply picks the current table and a formatting culture. SetLanguage repeats
 * Apply and raises Changed so listeners can rebind. T, F, P and PSplit read the shared current
 * table, while TIn reads any language through a separate cache. Plural forms are chosen by
 * Plural.Category for the language code.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace Until;
/// App-wide localization. Languages are embedded i18n/&lt;lang&gt;.json files; English
/// (en.json) is the fallback for any key a translation omits, and _names.json holds each
/// language's native name.
public static class L
{
    /// <summary>
    /// Only codes in this list are accepted by Resolve and returned by FromCulture; the Cultures
    /// map gives each one its formatting culture.
    /// </summary>
    public static readonly string[] Languages =
    {
        "en", "fr", "es", "ar", "zh-cn", "de", "ru", "vi", "pt", "ja", "it", "tr", "ko", "pl",
        "ht", "hy", "uk", "zh-tw", "id", "he", "fa", "nl", "hu", "cs", "ro", "th", "sk", "fil",
        "am", "bg", "el", "sl", "sv", "sr", "fi", "mk", "ms", "pa", "no", "gd", "kn", "km", "om",
    };

    private static readonly Dictionary<string, string> Cultures = new()
    {
        ["en"] = "en-US", ["fr"] = "fr-FR", ["es"] = "es-ES", ["ar"] = "ar-SA",
        ["zh-cn"] = "zh-CN", ["de"] = "de-DE", ["ru"] = "ru-RU", ["vi"] = "vi-VN",
        ["pt"] = "pt-BR", ["ja"] = "ja-JP", ["it"] = "it-IT", ["tr"] = "tr-TR",
        ["ko"] = "ko-KR", ["pl"] = "pl-PL", ["ht"] = "fr-HT", ["hy"] = "hy-AM",
        ["uk"] = "uk-UA", ["zh-tw"] = "zh-TW", ["id"] = "id-ID", ["he"] = "he-IL",
        ["fa"] = "fa-IR", ["nl"] = "nl-NL", ["hu"] = "hu-HU", ["cs"] = "cs-CZ",
        ["ro"] = "ro-RO", ["th"] = "th-TH", ["sk"] = "sk-SK", ["fil"] = "fil-PH",
        ["am"] = "am-ET", ["bg"] = "bg-BG", ["el"] = "el-GR", ["sl"] = "sl-SI",
        ["sv"] = "sv-SE", ["sr"] = "sr-Latn-RS", ["fi"] = "fi-FI", ["mk"] = "mk-MK",
        ["ms"] = "ms-MY", ["pa"] = "pa-IN", ["no"] = "nb-NO", ["gd"] = "gd-GB",
        ["kn"] = "kn-IN", ["km"] = "km-KH", ["om"] = "om-ET",
    };

    /// <summary>
    /// Stays "en" until Init runs, and Culture stays invariant until then.
    /// </summary>
    public static string Code { get; private set; } = "en";

    public static CultureInfo Culture { get; private set; } = CultureInfo.InvariantCulture;

    public static bool IsRtl => Code is "ar" or "he" or "fa";

    private static Dictionary<string, JsonElement> _en = new();
    /// <summary>
    /// Points at the same dictionary as _en when English is active or the requested file fails to
    /// load.
    /// </summary>
    private static Dictionary<string, JsonElement> _cur = new();
    private static Dictionary<string, string> _names = new();
    /// <summary>
    /// Cache for TIn, keyed by language code; a failed load stores the _en reference, so it is not
    /// retried.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, JsonElement>> _other = new();

    /// <summary>
    /// Raised by SetLanguage only; Init applies the first language without notifying.
    /// </summary>
    public static event Action? Changed;

    /// Call once at startup, before any UI binds strings.
    public static void Init(string? overrideCode)
    {
        _en = Load("en") ?? new();
        _names = LoadNames();
        Apply(Resolve(overrideCode));
    }

    /// Switch language (null/auto = follow the device).
    public static void SetLanguage(string? overrideCode)
    {
        Apply(Resolve(overrideCode));
        Changed?.Invoke();
    }

    private static void Apply(string code)
    {
        Code = code;
        // Example: a missing fr.json makes Load return null, so a French UI shows English text
        // while Culture still becomes fr-FR.
        _cur = code == "en" ? _en : (Load(code) ?? _en);
        try
        {
            // Codes without an entry format as en-US; if creating the culture throws, the device
            // culture is used instead.
            Culture = CultureInfo.GetCultureInfo(Cultures.TryGetValue(code, out var c) ? c : "en-US");
        }
        catch
        {
            Culture = CultureInfo.CurrentCulture;
        }
    }

    public static string Resolve(string? overrideCode)
    {
        // The match is exact and case-sensitive, so "FR" or "zh-CN" is ignored and the device
        // language decides.
        if (!string.IsNullOrWhiteSpace(overrideCode) && Languages.Contains(overrideCode))
        {
            return overrideCode;
        }
        return FromCulture(CultureInfo.CurrentUICulture);
    }

    public static string FromCulture(CultureInfo ci)
    {
        // Example: "zh-Hant-HK" lowers to "zh-hant-hk" and maps to zh-tw, while "zh-SG" maps to
        // zh-cn.
        var n = (ci.Name ?? "").ToLowerInvariant();
        if (n.StartsWith("zh")) // Chinese uses script/region subtags, not the 2-letter code
        {
            return n.Contains("hant") || n.EndsWith("-tw") || n.EndsWith("-hk") || n.EndsWith("-mo")
                ? "zh-tw"
                : "zh-cn";
        }

        var two = (ci.TwoLetterISOLanguageName ?? "en").ToLowerInvariant();
        two = two switch
        {
            "nb" or "nn" => "no", // Norwegian Bokmål / Nynorsk → our "no" (Norwegian Bokmål)
            "iw" => "he",         // Hebrew (legacy code)
            "tl" => "fil",        // Tagalog → our Filipino
            _ => two,
        };
        // Example: "pt-PT" and "de-AT" reduce to pt and de; a language outside the list, such as
        // "ca", becomes en.
        return Languages.Contains(two) ? two : "en";
    }

    private static Dictionary<string, JsonElement>? Load(string code)
    {
        try
        {
            using var stream = typeof(L).Assembly.GetManifestResourceStream($"i18n.{code}.json");
            if (stream == null)
            {
                return null;
            }
            using var doc = JsonDocument.Parse(stream);
            var dict = new Dictionary<string, JsonElement>();
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Clone keeps each value usable after the using block disposes the JsonDocument; a
                // repeated key keeps its last value.
                dict[prop.Name] = prop.Value.Clone();
            }
            return dict;
        }
        catch
        {
            // Any read or parse failure yields null, which every caller replaces with the English
            // table.
            return null;
        }
    }

    private static Dictionary<string, string> LoadNames()
    {
        var dict = new Dictionary<string, string>();
        try
        {
            using var stream = typeof(L).Assembly.GetManifestResourceStream("i18n._names.json");
            if (stream == null)
            {
                return dict;
            }
            using var doc = JsonDocument.Parse(stream);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // A JSON null falls back to the code itself; a non-string value throws, and the
                // names read before it are kept.
                dict[prop.Name] = prop.Value.GetString() ?? prop.Name;
            }
        }
        catch
        {
        }
        return dict;
    }

    public static string NativeName(string code) => _names.TryGetValue(code, out var n) ? n : code;

    public static string T(string key)
    {
        // An empty translation counts as missing, so English is tried next. The English value is
        // returned even if it is empty, and the key itself is the last resort.
        if (_cur.TryGetValue(key, out var el)
            && el.ValueKind == JsonValueKind.String
            && !string.IsNullOrEmpty(el.GetString()))
        {
            return el.GetString()!;
        }
        if (_en.TryGetValue(key, out var fb) && fb.ValueKind == JsonValueKind.String)
        {
            return fb.GetString() ?? key;
        }
        return key;
    }

    /// T in a given target language — the Share-page export lets the user pick a language
    /// independent of the app's UI language. Loaded languages are cached by code.
    public static string TIn(string code, string key)
    {
        if (code == Code)
        {
            return T(key);
        }
        Dictionary<string, JsonElement>? d;
        if (code == "en")
        {
            d = _en;
        }
        else if (!_other.TryGetValue(code, out d))
        {
            // Unlike Resolve, any code is accepted here; an unknown one loads nothing and answers
            // in English.
            _other[code] = d = Load(code) ?? _en;
        }
        if (d.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.String
            && !string.IsNullOrEmpty(el.GetString()))
        {
            return el.GetString()!;
        }
        return _en.TryGetValue(key, out var fb) && fb.ValueKind == JsonValueKind.String
            ? fb.GetString() ?? key
            : key;
    }

    /// T + String.Format(app culture).
    public static string F(string key, params object[] args)
    {
        var template = T(key);
        try
        {
            // If the template and arguments do not match, such as a {1} with only one argument,
            // the unformatted template is returned instead of throwing.
            return string.Format(Culture, template, args);
        }
        catch
        {
            return template;
        }
    }

    /// Pluralized string: the value at [key] is either a plain string or an ICU plural
    /// object (one/few/many/other); {0} receives the (thousands-grouped) number.
    public static string P(string key, long n)
    {
        var tpl = PickPlural(_cur, key, Code, n) ?? PickPlural(_en, key, "en", n) ?? key;
        // Example: n = 1234 passes "1,234" under en-US and "1.234" under de-DE as argument {0}.
        try { return string.Format(Culture, tpl, n.ToString("N0", Culture)); }
        catch { return tpl; }
    }

    /// Prefix/suffix around {0} in the pluralized string (null if there's no {0}) — lets the
    /// UI make the number tappable while the surrounding words stay translatable.
    public static (string Prefix, string Suffix)? PSplit(string key, long n)
    {
        var tpl = PickPlural(_cur, key, Code, n) ?? PickPlural(_en, key, "en", n);
        int at = tpl?.IndexOf("{0}", StringComparison.Ordinal) ?? -1;
        // Example: "{0} days left" splits into "" and " days left"; only the first {0} is used.
        return tpl == null || at < 0 ? null : (tpl[..at], tpl[(at + 3)..]);
    }

    private static string? PickPlural(Dictionary<string, JsonElement> d, string key, string code, long n)
    {
        if (!d.TryGetValue(key, out var el))
        {
            return null;
        }
        if (el.ValueKind == JsonValueKind.String)
        {
            // A plain string serves every count.
            return el.GetString();
        }
        if (el.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // The category follows the rules of the dictionary's own language, so the English fallback
        // is always picked by English rules.
        var cat = Plural.Category(code, n);
        if (el.TryGetProperty(cat, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(v.GetString()))
        {
            return v.GetString();
        }
        // A missing or empty category falls back to "other"; if that is absent too, null lets the
        // caller try English and then the key.
        return el.TryGetProperty("other", out var o) && o.ValueKind == JsonValueKind.String ? o.GetString() : null;
    }
}

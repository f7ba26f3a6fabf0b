/*
 * Maps a language code and a count to the plural category name that L.PickPlural looks up in a
 * translation's plural object. The choice depends only on the absolute value and its last one and
 * two digits.
 */
namespace Until;

/// CLDR plural-category rules per language family: zero / one / two / few / many / other.
/// Languages without a rule here use the English-like one/other rule.
public static class Plural
{
    public static string Category(string code, long n)
    {
        // Negative counts take the same category as their positive value.
        var a = Math.Abs(n);
        var i10 = a % 10;
        var i100 = a % 100;
        switch (code)
        {
            case "zh-cn" or "zh-tw" or "ja" or "ko" or "km" or "vi" or "th" or "id" or "ms":
                return "other"; // no grammatical number
            case "fr" or "pt" or "hy":
                return a <= 1 ? "one" : "other"; // 0 and 1 are singular
            case "kn" or "fa" or "pa" or "am": // 0/1 both "one"
                return a <= 1 ? "one" : "other";
            case "fil":
                // Example: 1, 10 and 21 give "one", while 4, 14 and 99 give "other".
                return i10 is 4 or 6 or 9 ? "other" : "one";
            case "he":
                return a switch { 1 => "one", 2 => "two", _ => "other" };
            case "mk":
                return i10 == 1 && i100 != 11 ? "one" : "other";
            case "ru" or "uk":
                // Example: 21 gives "one", 22 gives "few", and 12 or 25 give "many", since 12 to
                // 14 are excluded from "few".
                return i10 == 1 && i100 != 11 ? "one"
                    : i10 is >= 2 and <= 4 && i100 is < 12 or > 14 ? "few" : "many";
            case "sr":
                return i10 == 1 && i100 != 11 ? "one"
                    : i10 is >= 2 and <= 4 && i100 is < 12 or > 14 ? "few" : "other";
            case "pl":
                return a == 1 ? "one"
                    : i10 is >= 2 and <= 4 && i100 is < 12 or > 14 ? "few" : "many";
            case "sk" or "cs":
                return a == 1 ? "one" : a is >= 2 and <= 4 ? "few" : "other";
            case "sl":
                return i100 == 1 ? "one" : i100 == 2 ? "two" : i100 is 3 or 4 ? "few" : "other";
            case "ro":
                return a == 1 ? "one"
                    : a == 0 || i100 is >= 1 and <= 19 ? "few" : "other";
            case "ar":
                // Example: 103 gives "few", 111 gives "many" and 100 gives "other".
                return a == 0 ? "zero" : a == 1 ? "one" : a == 2 ? "two"
                    : i100 is >= 3 and <= 10 ? "few" : i100 is >= 11 and <= 99 ? "many" : "other";
            case "gd":
                return a is 1 or 11 ? "one" : a is 2 or 12 ? "two" : a is >= 3 and <= 10 or >= 13 and <= 19 ? "few" : "other";
            // Any code not matched above, including unknown ones, lands here.
            default: // en, es, de, it, tr, nl, hu, el, sv, fi, no...: English-like
                return a == 1 ? "one" : "other";
        }
    }
}

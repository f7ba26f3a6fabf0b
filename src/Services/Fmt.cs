using System.Globalization;
using Until.Models;
namespace Until.Services;

/// <summary>
/// Every displayed date and number goes through here, so they follow the
/// app language.
/// </summary>
public static class Fmt
{
    static string _cultureFor = "";
    static CultureInfo _culture = CultureInfo.InvariantCulture;
    static string _pattern = "";

    /// <summary>
    /// The app language's culture, or the device culture when it is the same
    /// language with the same text direction.
    /// </summary>
    public static CultureInfo Culture
    {
        get
        {
            // The cache is keyed by language code only, so a device culture change while the
            // language stays the same is not picked up.
            if (_cultureFor == L.Code) return _culture;
            var ci = L.Culture;
            try
            {
                // The device culture is accepted ONLY when it is the same
                // language as the app, and never for Chinese, Serbian or
                // Punjabi.
                var dev = CultureInfo.CurrentCulture;
                // The text-direction check keeps a device culture whose script reads the other way
                // from being used with this language.
                if (!string.IsNullOrEmpty(dev.Name)
                    && string.Equals(dev.TwoLetterISOLanguageName, ci.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase)
                    && dev.TextInfo.IsRightToLeft == ci.TextInfo.IsRightToLeft
                    && !L.Code.StartsWith("zh") && L.Code != "sr" && L.Code != "pa")
                    ci = dev;
            }
            catch { }
            _culture = ci;
            _pattern = ShortLongPattern(ci);
            _cultureFor = L.Code;
            return _culture;
        }
    }

    // Abbreviated DAY and MONTH, already localized by .NET, with the year kept.
    static string ShortLongPattern(CultureInfo ci)
    {
        try
        {
            string p = ci.DateTimeFormat.LongDatePattern ?? "";
            if (p.Length == 0) return "D";
            // Shortens weekday and month names, for example "dddd, MMMM d, yyyy" becomes "ddd, MMM
            // d, yyyy".
            p = p.Replace("dddd", "ddd").Replace("MMMM", "MMM");
            // Probe it once so a pattern that cannot format falls back to "D".
            new DateTime(2026, 12, 12).ToString(p, ci);
            return p;
        }
        catch { return "D"; }
    }

    public static string DateText(DateTime d)
    {
        // Reading Culture first refreshes _pattern, which DateText then uses.
        var ci = Culture;
        try { return d.ToString(_pattern, ci); }
        catch { return d.ToString("D", ci); }
    }
    public static string Time(DateTime d) => d.ToString("t", Culture);

    public static string TimePickerFormat
    {
        get
        {
            var f = Culture.DateTimeFormat;
            // 12-hour only when the culture uses AM/PM and the platform clock does too.
            bool clock12 = !((f.ShortTimePattern ?? "").Contains('H')
                || string.IsNullOrWhiteSpace(f.AMDesignator) || string.IsNullOrWhiteSpace(f.PMDesignator))
                && PlatformBridge.Current.HasAmPm;
            return clock12 ? "h:mm tt" : "HH:mm";
        }
    }
    public static string DateLong(DateTime d, bool withTime) =>
        withTime ? DateText(d) + " · " + Time(d) : DateText(d);
    /// <summary>
    /// The full date, and the time for a timed event, of an actual occurrence.
    /// </summary>
    public static string DateOf(CountEvent e, DateTime occurrence) => DateLong(occurrence, !e.AllDay);
    public static string MonthYear(DateTime d) => d.ToString("Y", Culture);
    public static string WeekdayShort(DateTime d) => d.ToString("ddd", Culture);
    public static string Number(long n) => n.ToString("N0", Culture);
    public static string Two(long n) => n.ToString("00", CultureInfo.InvariantCulture);
    public static string Percent(double fraction) => Math.Clamp(fraction, 0, 1).ToString("P0", Culture);

    // ---- relative dates ----

    public static string InDays(int n) => n <= 0 ? L.T("REL_TODAY")
        : n == 1 ? L.T("REL_TOMORROW")
        : L.P("REL_IN_DAYS", n);
    public static string AgoDays(int n) => n <= 0 ? L.T("REL_TODAY")
        : n == 1 ? L.T("REL_YESTERDAY")
        : L.P("REL_DAYS_AGO", n);

    /// <summary>
    /// An English ordinal suffix (1st, 2nd, 3rd, 11th, 12th, 13th, 21st…);
    /// other languages get the plain number.
    /// </summary>
    public static string Ordinal(long n)
    {
        if (L.Code != "en") return Number(n);
        // Teens take "th": 112 gives m=12 so "112th", while 122 gives d=2 so "122nd".
        long m = n % 100, d = n % 10;
        string suffix = m is 11 or 12 or 13 ? "th"
            : d == 1 ? "st" : d == 2 ? "nd" : d == 3 ? "rd" : "th";
        return Number(n) + suffix;
    }

    /// <summary>
    /// The elapsed-years mark shown on a whole-years card, worded for
    /// birthdays, anniversaries and everything else.
    /// </summary>
    public static string Turns(CountEvent e, int turns) => e.Category switch
    {
        Category.Birthday => L.P("TURNS_N", turns),
        Category.Anniversary => L.F("ANNIVERSARY_NTH", Ordinal(turns)),
        _ => L.P("YEARS_MARK_N", turns)
    };

    public static string Caption(TileUnit u, long value) => u switch
    {
        TileUnit.Years => L.P("CAP_YEARS", value),
        TileUnit.Months => L.P("CAP_MONTHS", value),
        TileUnit.Weeks => L.P("CAP_WEEKS", value),
        TileUnit.Days => L.P("CAP_DAYS", value),
        TileUnit.Hours => L.P("CAP_HOURS", value),
        TileUnit.Minutes => L.P("CAP_MINUTES", value),
        _ => L.P("CAP_SECONDS", value)
    };

    // Time units are zero-padded (05:12:43); date units show their real value.
    public static string TileNumber(TileValue t) => t.Unit is TileUnit.Hours or TileUnit.Minutes or TileUnit.Seconds && t.Value < 100 ? Two(t.Value) : Number(t.Value);
    public static string Clock(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        // Rounds up so the last partial second still shows 00:00:01; for example 3661.2 seconds
        // gives 3662, shown as 01:01:02.
        long total = (long)Math.Ceiling(span.TotalSeconds);
        return Two(total / 3600) + ":" + Two(total % 3600 / 60) + ":" + Two(total % 60);
    }

    /// <summary>
    /// Short "remaining" text: two top units when asked, else one
    /// ("2 days 4 hours", "3 hours 12 minutes", "12 minutes").
    /// </summary>
    public static string Duration(TimeSpan span, bool twoUnits)
    {
        // Rounds down and treats negative spans as zero; under a minute still shows "1 minute"
        // through the Max below.
        long secs = Math.Max(0, (long)Math.Floor(span.TotalSeconds));
        long d = secs / 86400, h = secs / 3600 % 24, m = secs / 60 % 60;
        // Two units appear only when the second is non-zero, so 2 days 0 hours reads "2 days".
        if (d > 0) return twoUnits && h > 0 ? Pair(L.P("N_DAYS", d), L.P("N_HOURS", h)) : L.P("N_DAYS", d);
        if (h > 0) return twoUnits && m > 0 ? Pair(L.P("N_HOURS", h), L.P("N_MINUTES", m)) : L.P("N_HOURS", h);
        return L.P("N_MINUTES", Math.Max(1, m));
    }

    // Each language joins two units its own way: Arabic and Farsi with و,
    // Hebrew with ו (plus a hyphen before a leading digit), others with a space.
    static string Pair(string first, string second) => L.Code switch
    {
        "ar" => first + " و" + second,
        "fa" => first + " و " + second,
        "he" => first + " ו" + (second.Length > 0 && char.IsDigit(second[0]) ? "-" : "") + second,
        _ => first + " " + second
    };

    /// <summary>Per-event repeat text: daily/weekly/monthly/yearly (or once).</summary>
    public static string RepeatText(CountEvent e)
    {
        // A holiday event always recurs yearly, whatever its Repeat value.
        if (!string.IsNullOrEmpty(e.Holiday)) return L.T("REPEAT_YEARLY");
        return e.Repeat switch
        {
            Repeat.Daily => L.T("REPEAT_DAILY"),
            Repeat.Weekly => L.T("REPEAT_WEEKLY"),
            Repeat.Monthly => L.T("REPEAT_MONTHLY"),
            Repeat.Yearly => L.T("REPEAT_YEARLY"),
            _ => L.T("REPEAT_NONE")
        };
    }
}

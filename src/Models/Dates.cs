/*
 * Defines the holidays an event can be tied to and the rules that place each one in a given year.
 * Each Holiday wraps a function from year to date, and Next scans forward from today through that
 * function. Dates come from fixed calendar days, nth or last weekdays of a month, Easter-based
 * offsets, or a small year table. Mother's and Father's Day also depend on a two-letter region
 * that is detected once and cached unless an override is set.
 */
using System.Globalization;

namespace Until.Models;

/// <summary>A holiday an event can be tied to: the countdown runs to the next one.</summary>
public sealed record Holiday(string Key, string Emoji, Func<int, DateTime?> InYear)
{
    /// <summary>
    /// Tries the current year and the next two, and returns the first date that is today or later,
    /// with any time stripped. It returns null when none of the three years yields a date, as
    /// happens for table-driven holidays outside their listed years. Example: Christmas checked on
    /// 26 December gives 25 December of the following year.
    /// </summary>
    public DateTime? Next(DateTime today)
    {
        for (int y = today.Year; y <= today.Year + 2; y++)
        {
            var d = InYear(y);
            if (d is not null && d.Value.Date >= today.Date) return d.Value.Date;
        }
        return null;
    }

    /// <summary>True for holidays on the same calendar date every year.</summary>
    public bool FixedDate { get; init; }
}

/// <summary>
/// The holiday list. Mother's Day and Father's Day resolve by the user's region.
/// </summary>
public static class Holidays
{
    /// <summary>
    /// Cached region from the first detection. RegionOverride is checked before it, so setting the
    /// override never clears this cache.
    /// </summary>
    static string? _region;

    /// <summary>
    /// Returns a nullable value so it fits the Holiday year-to-date function shape.
    /// </summary>
    static DateTime? Fixed(int y, int m, int d) => new DateTime(y, m, d);

    /// <summary>n-th (1-based) or last (n=-1) weekday of a month.</summary>
    static DateTime NthWeekday(int y, int m, DayOfWeek dow, int n)
    {
        // A positive n walks forward from the 1st to the first matching weekday, then adds whole
        // weeks. Example: May 2024, Sunday, n=2: the 1st is a Wednesday, the walk reaches the 5th,
        // and adding seven days gives the 12th.
        if (n > 0)
        {
            var d = new DateTime(y, m, 1);
            while (d.DayOfWeek != dow) d = d.AddDays(1);
            return d.AddDays(7 * (n - 1));
        }
        else
        {
            // Any n that is not positive takes this branch and returns the month's last such
            // weekday, walking back from its final day.
            var d = new DateTime(y, m, DateTime.DaysInMonth(y, m));
            while (d.DayOfWeek != dow) d = d.AddDays(-1);
            return d;
        }
    }

    /// <summary>
    /// Computes Gregorian Easter Sunday using only integer arithmetic. The final value packs month
    /// and day, which are split by dividing by 31. Example: 2024 gives h=4, l=5 and m=0, so 123 /
    /// 31 = 3 (March) and 123 % 31 + 1 = 31, which is 31 March.
    /// </summary>
    public static DateTime Easter(int y)
    {
        int a = y % 19, b = y / 100, c = y % 100;
        int e = b / 4, i = b % 4, f = (b + 8) / 25, g = (b - f + 1) / 3;
        int h = (19 * a + b - e - g + 15) % 30;
        int j = c / 4, k = c % 4;
        int l = (32 + 2 * i + 2 * j - h - k) % 7;
        int m = (a + 11 * h + 22 * l) / 451;
        int month = (h + l - 7 * m + 114) / 31;
        int day = (h + l - 7 * m + 114) % 31 + 1;
        return new DateTime(y, month, day);
    }

    /// <summary>
    /// Computes Easter on the Julian calendar, then adds 13 days, the gap between the Julian and
    /// Gregorian calendars from 1900 to 2099. Example: 2024 gives d=25 and e=6, so 145 yields 22
    /// April Julian, returned as 5 May.
    /// </summary>
    public static DateTime OrthodoxEaster(int y)
    {
        int a = y % 4, b = y % 7, c = y % 19;
        int d = (19 * c + 15) % 30;
        int e = (2 * a + 4 * b - d + 34) % 7;
        int month = (d + e + 114) / 31;
        int day = (d + e + 114) % 31 + 1;
        return new DateTime(y, month, day).AddDays(13);
    }

    // When set, used instead of the detected region.
    public static string? RegionOverride { get; set; }

    /// <summary>
    /// Precedence is the override, then the cache, then the current region, then a region built
    /// from the current culture name. The culture fallback runs only when the first attempt did not
    /// give two letters.
    /// </summary>
    static string Region()
    {
        if (RegionOverride is not null) return RegionOverride;
        if (_region is not null) return _region;
        string r = "";
        // Lookup failures are swallowed, so Region never throws and r keeps its empty value.
        try { r = RegionInfo.CurrentRegion.TwoLetterISORegionName; } catch { }
        if (!IsCountry(r))
            try { r = new RegionInfo(CultureInfo.CurrentCulture.Name).TwoLetterISORegionName; }
            catch { r = ""; }
        // Stores even a failed, empty result, so detection runs once per process. Anything that is
        // not two letters ends up in the default branches of MothersDay and FathersDay.
        return _region = IsCountry(r) ? r.ToUpperInvariant() : "";
    }

    /// <summary>Two ASCII letters.</summary>
    static bool IsCountry(string? r) =>
        r is { Length: 2 } && char.IsAsciiLetter(r[0]) && char.IsAsciiLetter(r[1]);

    /// <summary>
    /// Mother's Day by country; the second Sunday of May by default.
    /// </summary>
    public static DateTime MothersDay(int y, string region)
    {
        // This check runs before the switch, so these codes never reach any case below.
        if (Arab.Contains(region)) return new DateTime(y, 3, 21);   // Mother's Day on 21 March, the day of spring
        switch (region)
        {
            case "GB": case "IE":
                return Easter(y).AddDays(-21);                       // Mothering Sunday = 21 days before Easter
            case "FR":
            {
                var may = NthWeekday(y, 5, DayOfWeek.Sunday, -1);    // last Sunday of May...
                return may == Easter(y).AddDays(49) ? may.AddDays(7) : may;   // ...but if it IS Pentecost, the next Sunday
            }
            case "ES": case "PT": case "LT": case "HU": case "RO":
                return NthWeekday(y, 5, DayOfWeek.Sunday, 1);
            case "SE": case "HT": case "DO": case "MA": case "DZ": case "TN":
                return NthWeekday(y, 5, DayOfWeek.Sunday, -1);
            case "NO":
                return NthWeekday(y, 2, DayOfWeek.Sunday, 2);
            case "RU":
                return NthWeekday(y, 11, DayOfWeek.Sunday, -1);
            case "AR":
                return NthWeekday(y, 10, DayOfWeek.Sunday, 3);
            case "PL":
                return new DateTime(y, 5, 26);
            case "GT": case "MX": case "SV":
                return new DateTime(y, 5, 10);
            case "KR":
                return new DateTime(y, 5, 8);
            case "TH":
                return new DateTime(y, 8, 12);                        // Queen's birthday
            case "ID":
                return new DateTime(y, 12, 22);                       // day of the mother
            case "SI":
                return new DateTime(y, 3, 25);
            case "AM":
                return new DateTime(y, 4, 7);
            default:
                return NthWeekday(y, 5, DayOfWeek.Sunday, 2);         // US, and the anglophone default
        }
    }

    // Father's Day by country; the third Sunday of June by default.
    public static DateTime FathersDay(int y, string region)
    {
        // Same precedence as in MothersDay: these codes skip the switch entirely.
        if (ArabFather.Contains(region)) return new DateTime(y, 6, 21);
        switch (region)
        {
            case "DE":
                // Easter Sunday plus 39 days always lands on a Thursday.
                return Easter(y).AddDays(39);                // 39 days after Easter Sunday
            case "BE": case "AT":
                return NthWeekday(y, 6, DayOfWeek.Sunday, 2);
            case "LT": case "CH":
                return NthWeekday(y, 6, DayOfWeek.Sunday, 1);
            case "AU": case "NZ":
                return NthWeekday(y, 9, DayOfWeek.Sunday, 1);
            case "IT": case "PT": case "ES": case "HR":
                return new DateTime(y, 3, 19);                // St Joseph's day
            case "DK":
                return new DateTime(y, 6, 5);
            case "SE": case "EE": case "IS":
                return NthWeekday(y, 11, DayOfWeek.Sunday, 2);
            case "NO": case "FI":
                return NthWeekday(y, 11, DayOfWeek.Sunday, 2);
            case "BR":
                return NthWeekday(y, 8, DayOfWeek.Sunday, 2);
            case "RU":
                return NthWeekday(y, 10, DayOfWeek.Sunday, 3);
            case "RO":
                return NthWeekday(y, 5, DayOfWeek.Sunday, 2);
            case "PL":
                return new DateTime(y, 6, 23);
            case "KR":
                return new DateTime(y, 5, 8);
            case "TW":
                return new DateTime(y, 8, 8);
            case "TH":
                return new DateTime(y, 12, 5);               // King's birthday
            case "ID":
                return new DateTime(y, 11, 12);
            case "GT": case "SV":
                return new DateTime(y, 6, 17);
            default:
                return NthWeekday(y, 6, DayOfWeek.Sunday, 3);  // US, and the default
        }
    }

    /// <summary>Arab-world countries that just use Mother's Day (Arabic: عيد الأم, 21 March).</summary>
    static readonly HashSet<string> Arab = new()
    {
        "AE","BH","EG","IQ","JO","KW","LB","LY","OM","PS","QA","SA","SD","SY","YE"
    };

    // Arab-world countries with Father's Day on 21 June.
    static readonly HashSet<string> ArabFather = new() { "AE", "EG", "JO", "LB", "PS", "SY" };

    // Table-only holidays (Chinese New Year). Hardcoded dates, not computed.
    static readonly Dictionary<string, Dictionary<int, DateTime>> Lunar = new()
    {
        ["chinese_new_year"] = new()
        {
            [2026] = new(2026, 2, 17), [2027] = new(2027, 2, 6), [2028] = new(2028, 1, 26),
            [2029] = new(2029, 2, 13), [2030] = new(2030, 2, 3),
        },
    };

    /// <summary>
    /// Returns null for a key or year missing from Lunar, so chinese_new_year has no date outside
    /// the listed years.
    /// </summary>
    static DateTime? FromTable(string key, int y) =>
        Lunar.TryGetValue(key, out var yrs) && yrs.TryGetValue(y, out var d) ? d : null;

    /// <summary>
    /// Events are matched to these entries by Key. The Mother's and Father's Day functions call
    /// Region on every evaluation, so a new RegionOverride applies from the next lookup. FixedDate
    /// marks only the entries that fall on the same calendar day each year.
    /// </summary>
    public static readonly IReadOnlyList<Holiday> All = new List<Holiday>
    {
        new("new_year", "🎆", y => Fixed(y,1,1)) { FixedDate = true },
        new("chinese_new_year", "🧧", y => FromTable("chinese_new_year", y)),
        new("valentines", "💘", y => Fixed(y,2,14)) { FixedDate = true },
        new("womens_day", "🌷", y => Fixed(y,3,8)) { FixedDate = true },
        new("st_patricks", "☘️", y => Fixed(y,3,17)) { FixedDate = true },
        new("easter", "🐣", y => Easter(y)),
        new("orthodox_easter", "🥚", y => OrthodoxEaster(y)),
        new("earth_day", "🌍", y => Fixed(y,4,22)) { FixedDate = true },
        new("mothers_day", "💐", y => MothersDay(y, Region())),
        new("fathers_day", "👔", y => FathersDay(y, Region())),
        new("summer_solstice", "☀️", y => Fixed(y,6,21)) { FixedDate = true },
        new("halloween", "🎃", y => Fixed(y,10,31)) { FixedDate = true },
        new("thanksgiving_us", "🦃", y => NthWeekday(y,11,DayOfWeek.Thursday,4)),
        new("black_friday", "🛍️", y => NthWeekday(y,11,DayOfWeek.Thursday,4).AddDays(1)),
        new("winter_solstice", "❄️", y => Fixed(y,12,21)) { FixedDate = true },
        new("christmas_eve", "🕯️", y => Fixed(y,12,24)) { FixedDate = true },
        new("christmas", "🎄", y => Fixed(y,12,25)) { FixedDate = true },
        new("new_years_eve", "🥂", y => Fixed(y,12,31)) { FixedDate = true },
    };
}

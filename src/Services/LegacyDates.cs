using System.Globalization;
using System.Text.RegularExpressions;

namespace Until.Services;

/// <summary>
/// Parses dates stored by the V1 format, whose writer may have used a
/// non-Gregorian calendar. A reading is accepted only when its year lands in the
/// plausible band of 30 years back to 80 years forward. Order: exact yyyy-MM-dd in
/// the writer's culture, then the raw numbers read through Gregorian, Thai
/// Buddhist, Um Al Qura and Persian calendars, then a free-form parse in the
/// writer's culture and finally in the invariant culture. Nothing plausible → null.
/// </summary>
public static class LegacyDates
{
    /// <summary>
    /// Anchored at the start only, so trailing text after the day still matches. The year may have
    /// 3 or 4 digits.
    /// </summary>
    private static readonly Regex V1Date =
        new(@"^\s*(\d{3,4})-(\d{1,2})-(\d{1,2})", RegexOptions.CultureInvariant);

    public static DateTime? ParseV1Date(string? text, DateTime now) =>
        ParseV1Date(text, now, CultureInfo.CurrentCulture);

    public static DateTime? ParseV1Date(string? text, DateTime now, CultureInfo writer)
    {
        var s = (text ?? "").Trim();
        if (s.Length == 0) return null;
        // With 'now' in 2024 the band is 1994 through 2104 inclusive.
        int minYear = now.Year - 30, maxYear = now.Year + 80;
        static bool Plausible(DateTime p, int min, int max) => p.Year >= min && p.Year <= max;

        // The exact parse reads the year through the writer culture's calendar, so the same digits
        // can give a different Gregorian year than the calendar loop below.
        if (DateTime.TryParseExact(s, "yyyy-MM-dd",
                writer, DateTimeStyles.None, out var e) && Plausible(e, minYear, maxYear))
            return e.Date;

        var m = V1Date.Match(s);
        if (m.Success)
        {
            // Invariant parsing keeps these numbers independent of the writer's culture.
            int y = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            int mo = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            int d = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);

            // The first calendar that gives a plausible year wins, so order settles ambiguous
            // input. A year of 2024 is taken as Gregorian, while 2567 only fits Thai Buddhist and
            // becomes 2024.
            foreach (var c in new System.Globalization.Calendar[]
                     { new GregorianCalendar(), new ThaiBuddhistCalendar(),
                       new UmAlQuraCalendar(), new PersianCalendar() })
            {
                try
                {
                    // ToDateTime throws when a month, day or year is out of range for that
                    // calendar. The empty catch moves on to the next calendar.
                    var p = c.ToDateTime(y, mo, d, 0, 0, 0, 0);
                    if (Plausible(p, minYear, maxYear)) return p.Date;
                }
                catch { }
            }
        }
        // Free-form parse: the writer's culture first, then the invariant culture.
        if (DateTime.TryParse(s, writer, DateTimeStyles.None, out e)
            && Plausible(e, minYear, maxYear)) return e.Date;
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out e) && Plausible(e, minYear, maxYear))
            return e.Date;

        // Reached for empty or blank input, or when no reading falls inside the band.
        return null;
    }
}

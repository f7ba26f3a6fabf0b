namespace Until.Models;

public enum Repeat { None, Daily, Weekly, Monthly, Yearly }

public enum UnitsMode { Auto, Days, WeeksDays, MonthsDays, YearsMonthsDays, Hours }

/// <summary>
/// Pure date/time math. No platform or I/O, so it's fully unit-testable.
/// </summary>
public static class DateMath
{
    /// <summary>Moves d to the matching day of month in the given year, clamping to the month's end.</summary>
    static DateTime InYear(DateTime d, int year)
    {
        // Example: 29 Feb moved to a non-leap year becomes 28 Feb. Seconds are dropped.
        int day = Math.Min(d.Day, DateTime.DaysInMonth(year, d.Month));
        return new DateTime(year, d.Month, day, d.Hour, d.Minute, 0);
    }

    static DateTime InMonth(DateTime d, int year, int month)
    {
        int day = Math.Min(d.Day, DateTime.DaysInMonth(year, month));
        return new DateTime(year, month, day, d.Hour, d.Minute, 0);
    }

    /// <summary>Anytime events mean the day they fall on, not a moment in it.</summary>
    static DateTime Start(CountEvent e, DateTime occ) => e.AllDay ? occ.Date : occ;

    /// <summary>The occurrence still running at <paramref name="now"/>, or else the next one.</summary>
    public static DateTime CurrentOrNext(CountEvent e, DateTime now)
    {
        // All-day events ignore the stored time of day.
        DateTime anchor = e.AllDay ? e.Date.Date : e.Date;
        DateTime start = anchor;

        // Tied to a holiday: counts to the next one
        if (!string.IsNullOrEmpty(e.Holiday))
        {
            // A holiday date is returned as midnight even for timed events; an unknown key or no
            // date found falls through to the repeat rule.
            var h = Holidays.All.FirstOrDefault(x => x.Key == e.Holiday)?.Next(now.Date);
            if (h is not null) return h.Value;
        }

        if (e.Repeat == Repeat.None) return start;   // a one-off

        switch (e.Repeat)
        {
            case Repeat.Daily:
            {
                var candidate = now.Date.Add(start.TimeOfDay);
                if (candidate < start) candidate = start;   // starts later: count to the first one
                // A daily occurrence counts as "now" until its end, an hour on or the next
                // midnight, then moves to tomorrow.
                return EndOfOccurrence(e, candidate) <= now ? candidate.AddDays(1) : candidate;
            }
            case Repeat.Weekly:
            {
                if (now < start) return start;              // starts in the future: count to the first one
                // Days ahead to the start's weekday, 0..6; the +7 keeps the modulo non-negative.
                int days = ((int)start.DayOfWeek - (int)now.DayOfWeek + 7) % 7;
                var candidate = now.Date.AddDays(days).Add(start.TimeOfDay);
                if (days == 0 && EndOfOccurrence(e, candidate) <= now)
                    candidate = candidate.AddDays(7);
                return candidate;
            }
            case Repeat.Monthly:
            {
                if (now < start) return start;
                var candidate = InMonth(anchor, now.Year, now.Month);
                if (EndOfOccurrence(e, candidate) <= now)
                {
                    // Stepping from the 1st avoids AddMonths clamping the anchor's day before
                    // InMonth clamps again.
                    var next = new DateTime(now.Year, now.Month, 1).AddMonths(1);
                    candidate = InMonth(anchor, next.Year, next.Month);
                }
                return candidate;
            }
            case Repeat.Yearly:
            {
                if (now < start) return start;
                var candidate = InYear(anchor, now.Year);
                if (EndOfOccurrence(e, candidate) <= now)
                    candidate = InYear(anchor, now.Year + 1);
                return candidate;
            }
            default:
                return start;
        }
    }

    /// <summary>The most recent occurrence before <paramref name="occ"/>: the period's start time.</summary>
    public static DateTime? Previous(CountEvent e, DateTime occ)
    {
        DateTime anchor = e.AllDay ? e.Date.Date : e.Date;

        if (!string.IsNullOrEmpty(e.Holiday))
        {
            var h = Holidays.All.FirstOrDefault(x => x.Key == e.Holiday);
            // Uses only the previous calendar year, so a table gap gives null.
            var prev = h?.InYear(occ.Year - 1);
            return prev.HasValue && prev.Value < occ ? prev : null;
        }

        DateTime? p = e.Repeat switch
        {
            Repeat.Daily => occ.AddDays(-1),
            Repeat.Weekly => occ.AddDays(-7),
            Repeat.Monthly => InMonth(anchor, occ.AddMonths(-1).Year, occ.AddMonths(-1).Month),
            Repeat.Yearly => InYear(anchor, occ.Year - 1),
            _ => null,
        };
        // Nothing before the first occurrence counts as a previous one.
        return p.HasValue && p.Value >= anchor ? p : null;
    }

    /// <summary>When the occurrence stops counting as "now".</summary>
    static DateTime EndOfOccurrence(CountEvent e, DateTime occ) =>
        e.AllDay ? occ.Date.AddDays(1) : occ.AddHours(1);

    public static Moment At(this CountEvent e, DateTime now)
    {
        var occ = CurrentOrNext(e, now);
        var start = Start(e, occ);
        var end = EndOfOccurrence(e, occ);
        // Anniversary count; zero or a future SinceYear becomes null, so no count is shown.
        int? year = e.SinceYear is null ? null : Math.Max(0, occ.Year - e.SinceYear.Value);
        if (year == 0) year = null;

        if (now >= start && now < end) return new Moment(start, true, false, TimeSpan.Zero, now - start, 1, year);
        if (now >= end) return new Moment(start, false, true, TimeSpan.Zero, now - start, 1, year);

        // Window starts at "since" if set, else at the previous occurrence, else at "created".
        DateTime winStart = e.StartDate ?? Previous(e, occ) switch
        {
            { } p => Start(e, p),
            null => e.Created,
        };
        // Guarantees a positive window: created time, else one day before the target.
        if (winStart >= start)                 // no usable window before the first occurrence
            winStart = e.Created < start ? e.Created : start.AddDays(-1);

        double total = (start - winStart).TotalSeconds;
        double done = (now - winStart).TotalSeconds;
        // Example: window of 10 days with 4 elapsed gives 0.4; a zero window gives 0.
        double progress = total <= 0 ? 0 : Math.Clamp(done / total, 0, 1);
        return new Moment(start, false, false, start - now, TimeSpan.Zero, progress, year);
    }

    /// <summary>Whole calendar days between two days (floor), ignoring time of day.</summary>
    public static int CalendarDays(DateTime from, DateTime to) =>
        (to.Date - from.Date).Days;

    /// <summary>
    /// Working days (Monday to Friday) after today and before the target day; never negative.
    /// </summary>
    public static int WorkingDays(DateTime now, DateTime target)
    {
        // Neither today nor the target day counts.
        DateTime cur = now.Date.AddDays(1), end = target.Date;
        if (end <= cur) return 0;
        // Whole weeks contribute 5 each; only the leftover 0..6 days are walked.
        int w = (end - cur).Days / 7;
        int d = w * 5;
        for (DateTime x = cur.AddDays(w * 7); x < end; x = x.AddDays(1))
            if (x.DayOfWeek != DayOfWeek.Saturday && x.DayOfWeek != DayOfWeek.Sunday) d++;
        return d;
    }

    /// <summary>
    /// Calendar months, years and remaining time between two dates.
    /// Months clamp to the end of short months, so Jan 31 + 1 month = Feb 28.
    /// </summary>
    public static (int Years, int Months, int Days, TimeSpan Remainder) Calendar(DateTime from, DateTime to)
    {
        if (to < from) (from, to) = (to, from);
        int months = (to.Year - from.Year) * 12 + to.Month - from.Month;
        while (AddMonthsClamped(from, months) > to) months--;
        var anchor = AddMonthsClamped(from, months);
        var rest = to - anchor;
        // Truncates toward zero; rest is non-negative after the swap, so this is a floor.
        int days = (int)rest.TotalDays;
        rest -= TimeSpan.FromDays(days);
        return (months / 12, months % 12, days, rest);
    }

    /// <summary>Month arithmetic keeping the time of day; clamps to the target month's end.</summary>
    static DateTime AddMonthsClamped(DateTime d, int months)
    {
        var first = new DateTime(d.Year, d.Month, 1).AddMonths(months);
        int day = Math.Min(d.Day, DateTime.DaysInMonth(first.Year, first.Month));
        return new DateTime(first.Year, first.Month, day).Add(d.TimeOfDay);
    }
}

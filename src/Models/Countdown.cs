/*
 * Turns an event moment into countdown tiles. Span picks a from/to interval, For passes it to
 * Tiles, and Tiles splits whole seconds into values for the chosen UnitsMode. Year, month and day
 * tiles come from DateMath.Calendar, while hour, minute and second tiles come from the raw second
 * count. The other helpers use DateMath to find card day counts, where a wait starts and a run of
 * occurrences.
 */
namespace Until.Models
{
    public readonly record struct TileValue(TileUnit Unit, long Value);

    public static class Countdown
    {
        public static List<TileValue> Tiles(DateTime from, DateTime to, UnitsMode mode, bool showSeconds)
        {
            // A reversed interval clamps to zero, so every tile reads 0.
            if (to < from) to = from;
            TimeSpan span = to - from;
            // Fractions are dropped: 90061.7 seconds becomes 90061, which is 1 day, 1 hour, 1
            // minute and 1 second.
            long totalSec = (long)Math.Floor(span.TotalSeconds);
            long totalDays = totalSec / 86400;
            long hrs = totalSec % 86400 / 3600;
            long min = totalSec % 3600 / 60;
            long sec = totalSec % 60;

            var tiles = new List<TileValue>(6);
            // Auto switches to years/months/days once the span reaches 365 whole days.
            if (mode == UnitsMode.Auto)
                mode = totalDays >= 365 ? UnitsMode.YearsMonthsDays : UnitsMode.Days;

            switch (mode)
            {
                // Returns early with unbounded total hours, so the shared hour tile below is
                // skipped: 90061 seconds gives 25 h, 1 min.
                case UnitsMode.Hours:
                    tiles.Add(new TileValue(TileUnit.Hours, totalSec / 3600));
                    tiles.Add(new TileValue(TileUnit.Minutes, min));
                    if (showSeconds) tiles.Add(new TileValue(TileUnit.Seconds, sec));
                    return tiles;
                case UnitsMode.WeeksDays:
                    tiles.Add(new TileValue(TileUnit.Weeks, totalDays / 7));
                    tiles.Add(new TileValue(TileUnit.Days, totalDays % 7));
                    break;
                case UnitsMode.MonthsDays:
                    var (y, m, d, _) = DateMath.Calendar(from, to);
                    // Years are folded into months, so 1 year 2 months shows as 14 months.
                    tiles.Add(new TileValue(TileUnit.Months, y * 12L + m));
                    tiles.Add(new TileValue(TileUnit.Days, d));
                    break;
                case UnitsMode.YearsMonthsDays:
                    var (yy, mm, dd, _) = DateMath.Calendar(from, to);
                    tiles.Add(new TileValue(TileUnit.Years, yy));
                    tiles.Add(new TileValue(TileUnit.Months, mm));
                    tiles.Add(new TileValue(TileUnit.Days, dd));
                    break;
                default:
                    tiles.Add(new TileValue(TileUnit.Days, totalDays));
                    break;
            }
            // Shared tail for every non-Hours mode. These hours are what is left after whole days
            // of raw seconds.
            tiles.Add(new TileValue(TileUnit.Hours, hrs));
            tiles.Add(new TileValue(TileUnit.Minutes, min));
            if (showSeconds) tiles.Add(new TileValue(TileUnit.Seconds, sec));
            return tiles;
        }

        // (from, to) span of a moment — for a future event, the remaining time
        // up to the date; for a past one, [date, now].
        public static (DateTime From, DateTime To) Span(this Moment m, DateTime now) =>
            m.Past
                ? (m.Target, now)
                : (m.Target.AddSeconds(-Math.Ceiling(m.Remaining.TotalSeconds)), m.Target);

        public static List<TileValue> For(Moment m, DateTime now, UnitsMode mode, bool showSeconds)
        {
            // On the event's day no tiles are produced.
            if (m.IsToday) return new List<TileValue>();
            var (from, to) = Span(m, now);
            return Tiles(from, to, mode, showSeconds);
        }

        // Days on the event card: the calendar-day distance to the date.
        public static int CardDays(this Moment m, DateTime now) =>
            m.Past ? DateMath.CalendarDays(m.Target, now) : DateMath.CalendarDays(now, m.Target);

        /// <summary>
        /// dayOne adds one to the calendar-day distance, so counting starts at one.
        /// </summary>
        public static int DayNumber(Moment m, DateTime now, bool dayOne) =>
            DateMath.CalendarDays(m.Target, now) + (dayOne ? 1 : 0);

        // Start of an event: the stored start date, or else the most recent
        // already-passed firing, or else the creation time. Never at or after
        // the target.
        public static DateTime WaitStart(CountEvent e, DateTime target)
        {
            // For all-day events the previous firing is cut to midnight.
            DateTime s = e.StartDate ?? (DateMath.Previous(e, target) is { } prior
                ? (e.AllDay ? prior.Date : prior)
                : e.Created);
            // If Created is also at or after the target, the start becomes one day before the
            // target.
            if (s >= target)
                s = e.Created < target ? e.Created : target.AddDays(-1);
            return s;
        }

        // One-shot events occur once; repeating events yield successive occurrences.
        public static IEnumerable<DateTime> Occurrences(CountEvent e, DateTime from, int count)
        {
            DateTime cursor = from;
            // Same test as Repeats: a holiday key makes an event repeat even with Repeat.None.
            bool repeats = e.Repeat != Repeat.None || !string.IsNullOrEmpty(e.Holiday);
            DateTime? previous = null;
            for (int i = 0; i < count; i++)
            {
                DateTime occ = DateMath.CurrentOrNext(e, cursor);
                // Stops when DateMath gives nothing later than the last result, so a date that
                // never advances cannot repeat.
                if (previous != null && occ <= previous.Value) yield break;
                yield return occ;
                previous = occ;
                if (!repeats) yield break;
                // Moves the cursor past this occurrence (next midnight, or one hour later) so
                // CurrentOrNext finds the following one.
                cursor = e.AllDay ? occ.Date.AddDays(1) : occ.AddHours(1);
            }
        }

        public static bool Repeats(CountEvent e) => e.Repeat != Repeat.None || !string.IsNullOrEmpty(e.Holiday);
    }
}

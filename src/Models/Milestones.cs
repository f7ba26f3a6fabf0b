namespace Until.Models;

public enum MilestoneKind { DMinus, Halfway, NthDay }

public sealed record Milestone(MilestoneKind Kind, int N, DateTime Date);

public static class Milestones
{
    static readonly int[] DMinus = [100, 30, 7];
    static readonly int[] DayMarks = [100, 200, 365, 500, 1000];
    static readonly int[] BigDayMarks = [2000, 5000, 10000];

    /// <summary>
    /// Milestones for an event. With <paramref name="dayOne"/> set, the start day counts as day one:
    /// day 30 is the 30th day, not the 31st.
    /// </summary>
    public static List<Milestone> For(CountEvent e, Moment m, DateTime now, bool dayOne)
    {
        var list = new List<Milestone>();
        // No milestones while the event is running.
        if (m.IsToday) return list;

        if (m.Past)
        {
            var startDay = m.Target.Date;
            foreach (int mark in DayMarks)
                list.Add(new Milestone(MilestoneKind.NthDay, mark, startDay.AddDays(dayOne ? mark - 1 : mark)));
            // Only long-running events get the bigger marks.
            int daysIn = DateMath.CalendarDays(startDay, now);
            // Big marks are added only after day 1000 has passed.
            if (daysIn > 1000)
                foreach (int mark in BigDayMarks)
                    list.Add(new Milestone(MilestoneKind.NthDay, mark, startDay.AddDays(dayOne ? mark - 1 : mark)));
            return list;
        }

        // Counting down: the halfway point and the D-minus marks within the wait.
        var t = m.Target;
        var start = Countdown.WaitStart(e, t);
        // Halving ticks avoids overflow from adding two DateTimes.
        var half = start + TimeSpan.FromTicks((t - start).Ticks / 2);
        // Waits under two days get no halfway mark.
        if ((t - start).TotalDays >= 2)
            list.Add(new Milestone(MilestoneKind.Halfway, 50, half.Date));
        foreach (int d in DMinus)
        {
            var date = t.Date.AddDays(-d);
            // D-minus marks before the wait began are skipped.
            if (date >= start.Date) list.Add(new Milestone(MilestoneKind.DMinus, d, date));
        }
        // Sorted by date so halfway and D-minus marks interleave correctly.
        list.Sort((x, y) => x.Date.CompareTo(y.Date));
        return list;
    }
}

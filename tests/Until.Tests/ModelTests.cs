/*
 * Pins the date arithmetic of the countdown models against fixed clocks, so every expected value
 * can be worked out by hand. DateMath finds current, next and previous occurrences, calendar
 * differences and working-day counts. Countdown splits a span into display tiles and lists
 * upcoming dates. Milestones derives marks from an event and its snapshot at a moment. Holidays
 * computes movable and region-dependent days. None of these tests reads the real clock.
 */
using Until.Models;
using Xunit;

namespace Until.Tests;

public class DateMathTests
{
    /// <summary>
    /// Created is set 30 days before the date so that progress has a span to measure. Tests that
    /// need a particular Created build the event directly instead.
    /// </summary>
    static CountEvent Ev(DateTime date, Repeat repeat = Repeat.None, bool allDay = true, string? holiday = null) =>
        new() { Date = date, Repeat = repeat, AllDay = allDay, Holiday = holiday, Created = date.AddDays(-30) };

    [Fact]
    public void CurrentOrNextFollowsEachRepeat()
    {
        var now = new DateTime(2026, 3, 4, 10, 30, 0); // a Wednesday
        // At 10:30, today's 09:00 is 90 minutes gone, so the expected answer moves on to tomorrow,
        // 5 March.
        Assert.Equal(new DateTime(2026, 3, 5, 9, 0, 0), DateMath.CurrentOrNext(Ev(new DateTime(2026, 1, 10, 9, 0, 0), Repeat.Daily, false), now));
        // A 10:00 occurrence only 30 minutes gone is still expected as today's, not skipped ahead.
        Assert.Equal(new DateTime(2026, 3, 4, 10, 0, 0), DateMath.CurrentOrNext(Ev(new DateTime(2026, 1, 10, 10, 0, 0), Repeat.Daily, false), now));
        // The series is weekly from Monday 5 January, so the next Monday after Wednesday 4 March
        // is 9 March.
        Assert.Equal(new DateTime(2026, 3, 9), DateMath.CurrentOrNext(Ev(new DateTime(2026, 1, 5), Repeat.Weekly), now));
        // A weekly Wednesday series lands on 4 March itself, and an all-day occurrence dated today
        // still counts as current.
        Assert.Equal(new DateTime(2026, 3, 4), DateMath.CurrentOrNext(Ev(new DateTime(2026, 2, 4), Repeat.Weekly), now));
        // A start date still in the future is returned unchanged, with no earlier occurrence
        // invented.
        Assert.Equal(new DateTime(2026, 6, 1), DateMath.CurrentOrNext(Ev(new DateTime(2026, 6, 1), Repeat.Monthly), now));
        // The 2026 date, 1 March, is already past on 4 March, so the result is 2027.
        Assert.Equal(new DateTime(2027, 3, 1), DateMath.CurrentOrNext(Ev(new DateTime(2020, 3, 1), Repeat.Yearly), now));
        // Without a repeat, a past date stays as it is rather than becoming null.
        Assert.Equal(new DateTime(2020, 3, 1), DateMath.CurrentOrNext(Ev(new DateTime(2020, 3, 1)), now));
    }

    [Fact]
    public void MonthAndYearEndsClamp()
    {
        var jan31 = Ev(new DateTime(2026, 1, 31), Repeat.Monthly);
        // A monthly series on the 31st clamps to the month's last day, and February 2026 has 28
        // days.
        Assert.Equal(new DateTime(2026, 2, 28), DateMath.CurrentOrNext(jan31, new DateTime(2026, 2, 10)));
        // Each month is clamped from the original day 31, not from the previous month's clamped
        // 28, so March gets its 31st back.
        Assert.Equal(new DateTime(2026, 3, 31), DateMath.CurrentOrNext(jan31, new DateTime(2026, 3, 1)));
        Assert.Equal(new DateTime(2026, 4, 30), DateMath.CurrentOrNext(jan31, new DateTime(2026, 4, 1)));
        var leap = Ev(new DateTime(2024, 2, 29), Repeat.Yearly);
        // A 29 February yearly event uses 28 February in common years and returns to the 29th in
        // 2028.
        Assert.Equal(new DateTime(2025, 2, 28), DateMath.CurrentOrNext(leap, new DateTime(2024, 6, 1)));
        Assert.Equal(new DateTime(2028, 2, 29), DateMath.CurrentOrNext(leap, new DateTime(2027, 6, 1)));
    }

    [Fact]
    public void HolidayTiesCountToTheNextHoliday()
    {
        // The Holiday key overrides both the stored 2020 date and the missing repeat, so the
        // results follow each year's Easter.
        var e = Ev(new DateTime(2020, 1, 1), holiday: "easter");
        Assert.Equal(new DateTime(2026, 4, 5), DateMath.CurrentOrNext(e, new DateTime(2026, 1, 2)));
        Assert.Equal(new DateTime(2027, 3, 28), DateMath.CurrentOrNext(e, new DateTime(2026, 4, 6)));
        // Previous also follows the holiday: one step back from Easter 2026 is Easter 2025.
        Assert.Equal(new DateTime(2025, 4, 20), DateMath.Previous(e, new DateTime(2026, 4, 5)));
    }

    [Fact]
    public void PreviousStepsBackButNotBeforeTheFirst()
    {
        var jan31 = Ev(new DateTime(2026, 1, 31), Repeat.Monthly);
        // One month back from 31 March lands on the clamped 28 February.
        Assert.Equal(new DateTime(2026, 2, 28), DateMath.Previous(jan31, new DateTime(2026, 3, 31)));
        // The first occurrence has nothing before it, so the result is null rather than a date
        // before the start.
        Assert.Null(DateMath.Previous(jan31, new DateTime(2026, 1, 31)));
        Assert.Equal(new DateTime(2026, 3, 2), DateMath.Previous(Ev(new DateTime(2026, 1, 5), Repeat.Weekly), new DateTime(2026, 3, 9)));
        Assert.Null(DateMath.Previous(Ev(new DateTime(2026, 1, 5)), new DateTime(2026, 1, 5)));
    }

    [Fact]
    public void AtTellsTodayPastAndProgress()
    {
        var now = new DateTime(2026, 3, 5, 12, 0, 0);
        var today = DateMath.At(Ev(new DateTime(2026, 3, 5)), now);
        Assert.True(today.IsToday);
        // For an all-day event, elapsed time runs from midnight, so noon gives 12 hours.
        Assert.Equal(TimeSpan.FromHours(12), today.Elapsed);
        var past = DateMath.At(Ev(new DateTime(2026, 3, 4)), now);
        Assert.True(past.Past);
        Assert.False(past.IsToday);
        var ahead = new CountEvent { Date = new DateTime(2026, 3, 11), Created = new DateTime(2026, 3, 1) };
        var m = DateMath.At(ahead, new DateTime(2026, 3, 5));
        // Progress is 4 of the 10 days from Created (1 March) to Date (11 March), which is 0.4,
        // compared to six decimals.
        Assert.Equal(0.4, m.Progress, 6);
        Assert.Equal(TimeSpan.FromDays(6), m.Remaining);
        var birthday = new CountEvent { Date = new DateTime(1990, 6, 1), Repeat = Repeat.Yearly, SinceYear = 1990 };
        // The next birthday is 1 June 2026, and 2026 minus SinceYear 1990 gives 36 even though it
        // is still March.
        Assert.Equal(36, DateMath.At(birthday, now).Turns);
    }

    [Fact]
    public void CalendarCountsMonthsThenDays()
    {
        // 31 January plus one month clamps to 28 February, and one more day reaches 1 March: 0
        // years, 1 month, 1 day, no remainder.
        Assert.Equal((0, 1, 1, TimeSpan.Zero), DateMath.Calendar(new DateTime(2026, 1, 31), new DateTime(2026, 3, 1)));
        // The later date is passed first and the result is still positive. From 15 January 2026
        // 10:00, one year and two months reach 15 March 2027 10:00, which leaves 4 days 22 hours.
        Assert.Equal((1, 2, 4, TimeSpan.FromHours(22)), DateMath.Calendar(new DateTime(2027, 3, 20, 8, 0, 0), new DateTime(2026, 1, 15, 10, 0, 0)));
    }

    [Fact]
    public void WorkingDaysSkipWeekendsTodayAndTheTarget()
    {
        // Neither Friday 6 nor Monday 16 counts, which leaves Monday 9 to Friday 13: five days.
        Assert.Equal(5, DateMath.WorkingDays(new DateTime(2026, 3, 6, 15, 0, 0), new DateTime(2026, 3, 16)));
        // Starting on Sunday 1 March, 2–6 and 9–13 March give ten.
        Assert.Equal(10, DateMath.WorkingDays(new DateTime(2026, 3, 1), new DateTime(2026, 3, 16)));
        // A target before the start gives zero, not a negative count.
        Assert.Equal(0, DateMath.WorkingDays(new DateTime(2026, 3, 6), new DateTime(2026, 3, 1)));
    }
}

public class CountdownTests
{
    /// <summary>
    /// Starting on the 31st makes the month-based modes run into a clamped February end.
    /// </summary>
    static readonly DateTime From = new(2025, 1, 31);

    static long[] Values(DateTime to, UnitsMode mode, bool seconds = true) =>
        Countdown.Tiles(From, to, mode, seconds).Select(t => t.Value).ToArray();

    static TileUnit[] Units(DateTime to, UnitsMode mode) =>
        Countdown.Tiles(From, to, mode, true).Select(t => t.Unit).ToArray();

    [Fact]
    public void TilesForEachUnitsMode()
    {
        var to = From.AddDays(17).AddHours(2).AddMinutes(3).AddSeconds(4);
        Assert.Equal(new long[] { 17, 2, 3, 4 }, Values(to, UnitsMode.Days));
        Assert.Equal(new long[] { 17, 2, 3 }, Values(to, UnitsMode.Days, false));
        Assert.Equal(new long[] { 17, 2, 3, 4 }, Values(to, UnitsMode.Auto));
        // Weeks and days splits 17 days into 2 weeks and 3 days before the clock tiles.
        Assert.Equal(new long[] { 2, 3, 2, 3, 4 }, Values(to, UnitsMode.WeeksDays));
        // Hours mode folds the days into the hour tile: 17 × 24 + 2 = 410, with no day tile.
        Assert.Equal(new long[] { 410, 3, 4 }, Values(to, UnitsMode.Hours));
        Assert.Equal(new[] { TileUnit.Hours, TileUnit.Minutes, TileUnit.Seconds }, Units(to, UnitsMode.Hours));
        var later = new DateTime(2026, 3, 2, 5, 0, 0);
        // From 31 January 2025, 13 months reach the clamped 28 February 2026, then 2 days reach 2
        // March, then 5 hours.
        Assert.Equal(new long[] { 13, 2, 5, 0, 0 }, Values(later, UnitsMode.MonthsDays));
        // With a year tile, 1 year reaches 31 January 2026, 1 month reaches the clamped 28
        // February, and 2 days remain.
        Assert.Equal(new long[] { 1, 1, 2, 5, 0, 0 }, Values(later, UnitsMode.YearsMonthsDays));
        // Above a year, Auto uses the same tiles as YearsMonthsDays; at 17 days it matched Days.
        Assert.Equal(Units(later, UnitsMode.YearsMonthsDays), Units(later, UnitsMode.Auto));
        // A target already passed shows zeros instead of negative values.
        Assert.Equal(new long[] { 0, 0, 0, 0 }, Values(From.AddDays(-3), UnitsMode.Days));
    }

    [Fact]
    public void OccurrencesRepeatOrStopAtOne()
    {
        var weekly = new CountEvent { Date = new DateTime(2026, 1, 5), Repeat = Repeat.Weekly };
        // The three dates begin with the first Monday on or after 4 March.
        Assert.Equal(new[] { new DateTime(2026, 3, 9), new DateTime(2026, 3, 16), new DateTime(2026, 3, 23) },
            Countdown.Occurrences(weekly, new DateTime(2026, 3, 4), 3));
        var once = new CountEvent { Date = new DateTime(2026, 5, 1) };
        Assert.Single(Countdown.Occurrences(once, new DateTime(2026, 3, 4), 3));
        var holiday = new CountEvent { Date = new DateTime(2026, 1, 1), Holiday = "easter" };
        Assert.Equal(new[] { new DateTime(2026, 4, 5), new DateTime(2027, 3, 28) }, Countdown.Occurrences(holiday, new DateTime(2026, 3, 4), 2));
    }
}

public class MilestoneTests
{
    [Fact]
    public void CountingDownGivesHalfwayAndTheDMinusMarksWithinTheWait()
    {
        var e = new CountEvent { Date = new DateTime(2026, 6, 30), Created = new DateTime(2026, 5, 1) };
        var now = new DateTime(2026, 5, 10);
        // Created 1 May and due 30 June is a 60-day wait, so halfway is day 30, which is 31 May.
        // That day is also D-30, and D-7 is 23 June. The list holds exactly these three entries,
        // in this order.
        var list = Milestones.For(e, DateMath.At(e, now), now, false);
        Assert.Equal(new[] { (MilestoneKind.Halfway, new DateTime(2026, 5, 31)), (MilestoneKind.DMinus, new DateTime(2026, 5, 31)), (MilestoneKind.DMinus, new DateTime(2026, 6, 23)) },
            list.Select(x => (x.Kind, x.Date)));
    }

    [Fact]
    public void CountingUpGivesDayMarksShiftedByDayOne()
    {
        var e = new CountEvent { Date = new DateTime(2020, 1, 1) };
        var now = new DateTime(2026, 1, 1);
        var plain = Milestones.For(e, DateMath.At(e, now), now, false);
        // 2020 is a leap year, and 100 days after 1 January is 10 April.
        Assert.Equal(new DateTime(2020, 4, 10), plain.First(x => x.N == 100).Date);
        Assert.Contains(plain, x => x.N == 2000);
        // With the last flag set the start day counts as day one, so each mark moves one day
        // earlier.
        var dayOne = Milestones.For(e, DateMath.At(e, now), now, true);
        Assert.Equal(new DateTime(2020, 4, 9), dayOne.First(x => x.N == 100).Date);
        // One year in, the entry whose N is 2000 is absent; six years in, it is present.
        var young = Milestones.For(e, DateMath.At(e, new DateTime(2021, 1, 1)), new DateTime(2021, 1, 1), false);
        Assert.DoesNotContain(young, x => x.N == 2000);
    }
}

public class HolidayTests
{
    [Fact]
    public void EasterWesternAndOrthodox()
    {
        Assert.Equal(new DateTime(2025, 4, 20), Holidays.Easter(2025));
        Assert.Equal(new DateTime(2026, 4, 5), Holidays.Easter(2026));
        Assert.Equal(new DateTime(2027, 3, 28), Holidays.Easter(2027));
        Assert.Equal(new DateTime(2025, 4, 20), Holidays.OrthodoxEaster(2025));
        Assert.Equal(new DateTime(2026, 4, 12), Holidays.OrthodoxEaster(2026));
        Assert.Equal(new DateTime(2027, 5, 2), Holidays.OrthodoxEaster(2027));
    }

    [Fact]
    public void MothersAndFathersDayFollowTheRegion()
    {
        Assert.Equal(new DateTime(2026, 5, 10), Holidays.MothersDay(2026, "US"));
        Assert.Equal(new DateTime(2026, 3, 15), Holidays.MothersDay(2026, "GB"));
        Assert.Equal(new DateTime(2026, 5, 31), Holidays.MothersDay(2026, "FR"));
        // The French date for 2020 falls in June, while 2026 keeps the last Sunday of May.
        Assert.Equal(new DateTime(2020, 6, 7), Holidays.MothersDay(2020, "FR"));
        Assert.Equal(new DateTime(2026, 3, 21), Holidays.MothersDay(2026, "EG"));
        Assert.Equal(new DateTime(2026, 6, 21), Holidays.FathersDay(2026, "US"));
        // The German date is 39 days after that year's Easter: 5 April plus 39 days is 14 May.
        Assert.Equal(new DateTime(2026, 5, 14), Holidays.FathersDay(2026, "DE"));
        Assert.Equal(new DateTime(2026, 9, 6), Holidays.FathersDay(2026, "AU"));
        Assert.Equal(new DateTime(2026, 6, 21), Holidays.FathersDay(2026, "EG"));
    }

    [Fact]
    public void NextIsTheFirstOnOrAfterTodayOrNone()
    {
        var christmas = Holidays.All.Single(h => h.Key == "christmas");
        // Next compares whole days, so 18:00 on Christmas Day still returns that day.
        Assert.Equal(new DateTime(2026, 12, 25), christmas.Next(new DateTime(2026, 12, 25, 18, 0, 0)));
        Assert.Equal(new DateTime(2027, 12, 25), christmas.Next(new DateTime(2026, 12, 26)));
        var lunar = Holidays.All.Single(h => h.Key == "chinese_new_year");
        Assert.Equal(new DateTime(2030, 2, 3), lunar.Next(new DateTime(2029, 3, 1)));
        // After the 2030 date, Next returns null.
        Assert.Null(lunar.Next(new DateTime(2030, 3, 1)));
    }
}

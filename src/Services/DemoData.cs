/*
 * Builds a fixed list of sample countdown events, with every date measured from the given moment
 * so the list looks current whenever it is made. A local helper keeps a future month and day but
 * moves it into a past year for recurring entries, and the holiday list supplies the Christmas
 * date. Titles and notes are looked up through L.T so they follow the app language.
 */
using Until.Models;
namespace Until.Services;

public static class DemoData
{
    // Realistic data for App Store screenshots, all relative to `now`.
    // Only used under ShotMode (see EventStore.EnsureLoaded) — never reads
    // or writes the real store.
    public static List<CountEvent> Create(DateTime now)
    {
        // Midnight of `now`, so every date below is an offset from the start of today; only the
        // launch adds back a time of day (10:00).
        DateTime today = now.Date;

        // The month and day that lie `daysAhead` from today, in the given year.
        DateTime Birth(int daysAhead, int year)
        {
            DateTime t = today.AddDays(daysAhead);
            // Clamps the day when that month is shorter in the chosen year: a Feb 29 target moved
            // into 1966 becomes Feb 28, because DaysInMonth(1966, 2) is 28 and the DateTime
            // constructor would otherwise throw.
            int day = Math.Min(t.Day, DateTime.DaysInMonth(year, t.Month));
            return new DateTime(year, t.Month, day);
        }

        // The matching holiday entry supplies the calculated date, exactly as
        // adding it from the list would.
        Holiday christmas = Holidays.All.First(h => h.Key == "christmas");
        // If the holiday yields no next date, this falls back to December 25 of the current year,
        // even when that day has already passed.
        DateTime nextChristmas = christmas.Next(today) ?? new DateTime(today.Year, 12, 25);

        return new List<CountEvent>
        {
            new()
            {
                // EnsureLoaded returns these events without running Sanitize, so each Gradient
                // here must already be a valid palette index.
                Title = L.T("DEMO_TRIP"), Emoji = "✈️", Category = Category.Travel, Gradient = 1,
                Date = today.AddDays(48), AllDay = true, Pinned = true, Note = L.T("DEMO_TRIP_NOTE"),
                Reminders = new() { 10080, 1440 }, Created = today.AddDays(-30)
            },
            new()
            {
                Title = L.T("DEMO_MOM"), Emoji = "🎂", Category = Category.Birthday, Gradient = 0,
                Date = Birth(19, 1966), AllDay = true, Repeat = Repeat.Yearly, SinceYear = 1966,
                Reminders = new() { 1440 }, Created = today.AddDays(-200)
            },
            new()
            {
                Title = L.T("DEMO_LAUNCH"), Emoji = "🚀", Category = Category.Work, Gradient = 9,
                Date = today.AddDays(5).AddHours(10), AllDay = false,
                Reminders = new() { 60 }, Created = today.AddDays(-25)
            },
            new()
            {
                Title = L.T("DEMO_EXAMS"), Emoji = "🎓", Category = Category.School, Gradient = 3,
                Date = today.AddDays(33), AllDay = true, Reminders = new() { 10080 },
                Created = today.AddDays(-60)
            },
            new()
            {
                Title = L.T("DEMO_ANNIV"), Emoji = "💍", Category = Category.Anniversary, Gradient = 10,
                Date = Birth(75, 2016), AllDay = true, Repeat = Repeat.Yearly, SinceYear = 2016,
                Reminders = new() { 4320 }, Created = today.AddDays(-120)
            },
            new()
            {
                Title = L.T("DEMO_MARATHON"), Emoji = "🏃", Category = Category.Sport, Gradient = 7,
                Date = today.AddDays(140), AllDay = true, Created = today.AddDays(-40)
            },
            new()
            {
                Title = L.T("HOL_CHRISTMAS"), Emoji = "🎄", Category = Category.Holiday, Gradient = 6,
                Date = nextChristmas, AllDay = true, Repeat = Repeat.Yearly,
                Reminders = new() { 0 }, Created = today.AddDays(-10)
            },
            new()
            {
                Title = L.T("DEMO_SMOKEFREE"), Emoji = "🌱", Category = Category.Personal, Gradient = 2,
                Date = today.AddDays(-120), AllDay = true, Created = today.AddDays(-120)
            }
        };
    }
}

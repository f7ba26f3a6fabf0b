/*
 * Covers the import and export paths: the JSON backup, the iCalendar exporter and importer,
 * first-version date strings, and the converter that keeps wall-clock times. The ICS tests pass a
 * fixed Now, so finished series and next-occurrence choices are judged against Wednesday 4 March
 * 2026 at noon. The import helper wraps one VEVENT in a calendar and demands exactly one event
 * back, so a dropped or duplicated event fails the test.
 */
using System.Globalization;
using System.Text.Json;
using Until.Models;
using Until.Services;
using Xunit;

namespace Until.Tests;

public class DataPorterJsonTests
{
    [Fact]
    public void BackupRoundTripsTheCountdowns()
    {
        var a = new CountEvent { Title = "Trip", Date = new DateTime(2027, 5, 1, 8, 30, 0), AllDay = false, Repeat = Repeat.Yearly, Reminders = { 0, 1440 }, SinceYear = 2000, Note = "Bags" };
        var back = DataPorter.ImportJson(DataPorter.ExportJson(new[] { a })).Single();
        // Id is compared as well, so a backup restores the same identity.
        Assert.Equal((a.Id, a.Title, a.Date, a.AllDay, a.Repeat, a.SinceYear, a.Note), (back.Id, back.Title, back.Date, back.AllDay, back.Repeat, back.SinceYear, back.Note));
        Assert.Equal(a.Reminders, back.Reminders);
    }

    [Fact]
    public void ImportSkipsBadEntriesClipsAndCaps()
    {
        // The entries are an empty title, a bad date, a bare number and one oversized entry. Only
        // the last one is expected to survive.
        var entries = new List<object> { new { Title = "" }, new { Title = "x", Date = "not a date" }, 42,
            new { Title = new string('a', 80), Note = new string('n', 600), Image = "/no/such/photo.jpg" } };
        var one = DataPorter.ImportJson(JsonSerializer.Serialize(new { events = entries })).Single();
        // Over-long text is clipped rather than rejected: 80 title characters become 60, and 600
        // note characters become 500.
        Assert.Equal(60, one.Title.Length);
        Assert.Equal(500, one.Note.Length);
        Assert.Null(one.Image);
        var many = Enumerable.Range(0, 1005).Select(i => new { Title = "E" + i }).ToList();
        // A bare top-level array is read as well as the events wrapper, and 1005 entries are
        // capped at 1000.
        Assert.Equal(1000, DataPorter.ImportJson(JsonSerializer.Serialize(many)).Count);
        // Malformed JSON yields an empty list instead of an exception.
        Assert.Empty(DataPorter.ImportJson("{ nothing"));
    }
}

public class DataPorterIcsTests
{
    static readonly DateTime Now = new(2026, 3, 4, 12, 0, 0);

    static string Export(params CountEvent[] events) => DataPorter.ExportIcs(events, Now);

    /// <summary>
    /// Wraps the VEVENT in a calendar with CRLF line ends, and passes an empty existing list unless
    /// one is given.
    /// </summary>
    static CountEvent Import(string vevent, IReadOnlyList<CountEvent>? existing = null) =>
        DataPorter.ImportIcs("BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\n" + vevent + "\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n", existing ?? new List<CountEvent>(), Now).Single();

    [Fact]
    public void ExportWritesRulesForRepeatsAndMonthEnds()
    {
        // Returns the RRULE line of a one-event export, or an empty string when there is none.
        string Rule(DateTime d, Repeat r) => Export(new CountEvent { Title = "x", Date = d, Repeat = r })
            .Split("\r\n").FirstOrDefault(l => l.StartsWith("RRULE:")) ?? "";
        Assert.Equal("RRULE:FREQ=DAILY", Rule(new DateTime(2026, 1, 5), Repeat.Daily));
        Assert.Equal("RRULE:FREQ=MONTHLY", Rule(new DateTime(2026, 1, 5), Repeat.Monthly));
        // The 31st maps to BYMONTHDAY=-1, the last day of every month, which matches the clamping
        // of the monthly repeat.
        Assert.Equal("RRULE:FREQ=MONTHLY;BYMONTHDAY=-1", Rule(new DateTime(2026, 1, 31), Repeat.Monthly));
        // BYSETPOS=-1 picks the last of days 28–30 that the month has: the 30th in most months,
        // and the 28th or 29th in February.
        Assert.Equal("RRULE:FREQ=MONTHLY;BYMONTHDAY=28,29,30;BYSETPOS=-1", Rule(new DateTime(2026, 4, 30), Repeat.Monthly));
        Assert.Equal("RRULE:FREQ=YEARLY;BYMONTH=2;BYMONTHDAY=-1", Rule(new DateTime(2024, 2, 29), Repeat.Yearly));
        Assert.Equal("", Rule(new DateTime(2026, 1, 5), Repeat.None));
        var holiday = Export(new CountEvent { Title = "Easter", Date = new DateTime(2026, 4, 5), Holiday = "easter", Repeat = Repeat.Yearly });
        // Holidays export as all-day events starting at this year's Easter, with the later Easter
        // dates listed in RDATE instead of a rule.
        Assert.Contains("DTSTART;VALUE=DATE:20260405\r\n", holiday);
        Assert.Contains("RDATE;VALUE=DATE:20270328,20280416,", holiday);
        Assert.DoesNotContain("RRULE", holiday);
        var timed = Export(new CountEvent { Title = "Call", Date = new DateTime(2026, 5, 1, 9, 30, 0), AllDay = false });
        // A timed event gets a DTEND one hour after the start, and both are written as floating
        // local times.
        Assert.Contains("DTSTART:20260501T093000\r\nDTEND:20260501T103000\r\n", timed);
    }

    [Fact]
    public void ExportEscapesAndFoldsText()
    {
        var ics = Export(new CountEvent { Title = "a,b;c\\d", Note = "line one\nline two " + new string('é', 60) });
        Assert.Contains("SUMMARY:a\\,b\\;c\\\\d\r\n", ics);
        var lines = ics.Split("\r\n");
        // Every physical line stays within 75 UTF-8 bytes. Each é takes two bytes, so folding must
        // count bytes, not characters.
        Assert.All(lines, l => Assert.True(System.Text.Encoding.UTF8.GetByteCount(l) <= 75));
        // Unfolds the value by dropping the single leading space of each continuation line, then
        // joining the pieces.
        var description = string.Concat(lines.SkipWhile(l => !l.StartsWith("DESCRIPTION:")).TakeWhile(l => l.StartsWith("DESCRIPTION:") || l.StartsWith(" ")).Select(l => l.StartsWith(" ") ? l[1..] : l));
        Assert.Equal("DESCRIPTION:line one\\nline two " + new string('é', 60), description);
        // Importing the export reverses both the escaping and the folding.
        var back = DataPorter.ImportIcs(ics, new List<CountEvent>(), Now).Single();
        Assert.Equal("a,b;c\\d", back.Title);
        Assert.Equal("line one\nline two " + new string('é', 60), back.Note);
    }

    [Fact]
    public void ImportMapsBasicRulesAndReadsBackTheMonthEnds()
    {
        Assert.Equal(Repeat.Weekly, Import("SUMMARY:Gym\r\nDTSTART;VALUE=DATE:20260302\r\nRRULE:FREQ=WEEKLY;BYDAY=MO").Repeat);
        Assert.Equal(Repeat.Yearly, Import("SUMMARY:B\r\nDTSTART:20260302\r\nRRULE:FREQ=YEARLY").Repeat);
        // The 31st, 30th and 29th each export with a different rule shape, and each must import
        // back as monthly on the same day.
        foreach (var day in new[] { new DateTime(2026, 1, 31), new DateTime(2026, 4, 30), new DateTime(2026, 1, 29) })
        {
            var ics = Export(new CountEvent { Title = "Rent", Date = day, Repeat = Repeat.Monthly });
            var back = DataPorter.ImportIcs(ics, new List<CountEvent>(), Now).Single();
            Assert.Equal((Repeat.Monthly, day), (back.Repeat, back.Date));
        }
        var leap = DataPorter.ImportIcs(Export(new CountEvent { Title = "L", Date = new DateTime(2024, 2, 29), Repeat = Repeat.Yearly }), new List<CountEvent>(), Now).Single();
        Assert.Equal(Repeat.Yearly, leap.Repeat);
        // A rule part the repeats cannot express, here BYHOUR, leaves the event without a repeat.
        Assert.Equal(Repeat.None, Import("SUMMARY:H\r\nDTSTART:20260302\r\nRRULE:FREQ=DAILY;BYHOUR=9").Repeat);
    }

    [Fact]
    public void ImportEndsFinishedSeriesOnTheirLastDate()
    {
        var count = Import("SUMMARY:C\r\nDTSTART;VALUE=DATE:20200101\r\nRRULE:FREQ=DAILY;COUNT=3");
        // COUNT=3 from 1 January ends on 3 January, before now, so the event becomes a single date
        // on that last day.
        Assert.Equal((Repeat.None, new DateTime(2020, 1, 3)), (count.Repeat, count.Date));
        var until = Import("SUMMARY:U\r\nDTSTART;VALUE=DATE:20200101\r\nRRULE:FREQ=WEEKLY;UNTIL=20200201");
        // Weekly until 1 February runs 1, 8, 15, 22 and 29 January, so 29 January is the last
        // date.
        Assert.Equal((Repeat.None, new DateTime(2020, 1, 29)), (until.Repeat, until.Date));
        var running = Import("SUMMARY:R\r\nDTSTART;VALUE=DATE:20260301\r\nRRULE:FREQ=DAILY;COUNT=30");
        // Thirty days from 1 March run to 30 March, still ahead of now, so the repeat is kept.
        Assert.Equal(Repeat.Daily, running.Repeat);
    }

    [Fact]
    public void ImportTakesTheNextOfSeveralDaysOrOfAnInterval()
    {
        // 4 March 2026 is a Wednesday, noon.
        var days = Import("SUMMARY:D\r\nDTSTART:20260105T090000\r\nRRULE:FREQ=WEEKLY;BYDAY=MO,WE,FR");
        // Wednesday's 09:00 has passed at noon, so the next of Monday, Wednesday and Friday is
        // Friday 6 March, stored as a single date.
        Assert.Equal((Repeat.None, new DateTime(2026, 3, 6, 9, 0, 0)), (days.Repeat, days.Date));
        var allDay = Import("SUMMARY:D\r\nDTSTART;VALUE=DATE:20260105\r\nRRULE:FREQ=WEEKLY;BYDAY=MO,WE");
        // For an all-day series, today's Wednesday still counts.
        Assert.Equal(new DateTime(2026, 3, 4), allDay.Date);
        var every2 = Import("SUMMARY:I\r\nDTSTART;VALUE=DATE:20260101\r\nRRULE:FREQ=MONTHLY;INTERVAL=2");
        // Every two months from 1 January, 1 March has passed, so the date is 1 May.
        Assert.Equal((Repeat.None, new DateTime(2026, 5, 1)), (every2.Repeat, every2.Date));
    }

    [Fact]
    public void ImportConvertsUtcAndZonedTimes()
    {
        var utc = Import("SUMMARY:Z\r\nDTSTART:20300101T120000Z");
        // The Z time becomes local clock time. SpecifyKind only aligns the Kind for the
        // comparison.
        Assert.Equal(new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc).ToLocalTime(), DateTime.SpecifyKind(utc.Date, DateTimeKind.Local));
        Assert.False(utc.AllDay);
        var zoned = Import("SUMMARY:T\r\nDTSTART;TZID=\"America/New_York\":20300701T090000");
        var expected = TimeZoneInfo.ConvertTime(new DateTime(2030, 7, 1, 9, 0, 0), TimeZoneInfo.FindSystemTimeZoneById("America/New_York"), TimeZoneInfo.Local);
        // A TZID time is converted from that zone into the local zone.
        Assert.Equal(expected, zoned.Date);
        Assert.Equal(DateTimeKind.Unspecified, zoned.Date.Kind);
    }

    [Fact]
    public void ImportReusesOurUidsAndSkipsDuplicates()
    {
        var mine = new CountEvent { Id = "abc123", Title = "Old", Date = new DateTime(2026, 5, 1), Emoji = "🎂", SinceYear = 1990 };
        // The part of the UID before @until matches a stored Id, so that event is updated. The
        // title comes from the file, while Emoji and SinceYear, which the VEVENT lacks, are kept.
        var updated = Import("UID:abc123@until\r\nSUMMARY:New\r\nDTSTART;VALUE=DATE:20260601", new[] { mine });
        Assert.Equal(("abc123", "New", "🎂", 1990), (updated.Id, updated.Title, updated.Emoji, updated.SinceYear));
        var foreign = Import("UID:xyz@elsewhere\r\nSUMMARY:New\r\nDTSTART;VALUE=DATE:20260601", new[] { mine });
        // A UID from elsewhere does not take over the stored Id.
        Assert.NotEqual("abc123", foreign.Id);

        var twice = "BEGIN:VEVENT\r\nSUMMARY:Same\r\nDTSTART;VALUE=DATE:20260601\r\nEND:VEVENT\r\n";
        // Text without a calendar wrapper is still read, and two events with the same title and
        // date collapse to one.
        Assert.Single(DataPorter.ImportIcs(twice + twice, new List<CountEvent>(), Now));
        var existing = new[] { new CountEvent { Title = "Same", Date = new DateTime(2026, 6, 1) } };
        // An event already stored with that title and date is not imported again.
        Assert.Empty(DataPorter.ImportIcs(twice, existing, Now));
    }
}

public class LegacyDateTests
{
    static readonly DateTime Now = new(2026, 3, 4);

    [Fact]
    public void ReadsPlainAndOtherCalendarDates()
    {
        Assert.Equal(new DateTime(2026, 5, 4), LegacyDates.ParseV1Date("2026-05-04", Now, CultureInfo.InvariantCulture));
        // A Thai Buddhist year is 543 years ahead.
        Assert.Equal(new DateTime(2026, 5, 4), LegacyDates.ParseV1Date("2569-05-04", Now, new CultureInfo("th-TH")));
        // A Persian (solar hijri) date.
        Assert.Equal(new PersianCalendar().ToDateTime(1405, 2, 14, 0, 0, 0, 0), LegacyDates.ParseV1Date("1405-02-14", Now, CultureInfo.InvariantCulture));
        // A culture's own long format is accepted too.
        Assert.Equal(new DateTime(2026, 5, 4), LegacyDates.ParseV1Date("May 4, 2026", Now, new CultureInfo("en-US")));
        // Out-of-range years and unreadable text give null rather than a date or an exception.
        Assert.Null(LegacyDates.ParseV1Date("1800-01-01", Now, CultureInfo.InvariantCulture));
        Assert.Null(LegacyDates.ParseV1Date("soon", Now, CultureInfo.InvariantCulture));
        Assert.Null(LegacyDates.ParseV1Date("  ", Now, CultureInfo.InvariantCulture));
    }
}

public class WallClockConverterTests
{
    static readonly JsonSerializerOptions Options = new() { Converters = { new WallClockDateTimeConverter() } };

    static DateTime Read(string json) => JsonSerializer.Deserialize<DateTime>(json, Options);

    [Fact]
    public void ReadsUtcOffsetAndWallTimesAndWritesWallTime()
    {
        Assert.Equal(new DateTime(2025, 1, 2, 12, 0, 0, DateTimeKind.Utc).ToLocalTime(), DateTime.SpecifyKind(Read("\"2025-01-02T12:00:00Z\""), DateTimeKind.Local));
        var offset = Read("\"2025-01-02T08:00:00+05:00\"");
        // An offset keeps the written clock time, 08:00, and drops the offset instead of
        // converting it.
        Assert.Equal((new DateTime(2025, 1, 2, 8, 0, 0), DateTimeKind.Unspecified), (offset, offset.Kind));
        Assert.Equal(new DateTime(2025, 1, 2, 8, 0, 0), Read("\"2025-01-02T08:00:00\""));
        // Writing ignores the UTC kind and emits the bare clock value.
        Assert.Equal("\"2025-01-02T08:00:00\"", JsonSerializer.Serialize(new DateTime(2025, 1, 2, 8, 0, 0, DateTimeKind.Utc), Options));
        // Fractional seconds are written only as far as needed: 500 ms becomes .5.
        Assert.Equal("\"2025-01-02T08:00:00.5\"", JsonSerializer.Serialize(new DateTime(2025, 1, 2, 8, 0, 0, 500), Options));
        // Empty strings, numbers and unreadable text throw JsonException instead of yielding a
        // default date.
        Assert.Throws<JsonException>(() => Read("\"\""));
        Assert.Throws<JsonException>(() => Read("12"));
        Assert.Throws<JsonException>(() => Read("\"someday\""));
    }
}

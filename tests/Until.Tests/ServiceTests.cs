/*
 * Tests the services above the model: reminder planning, the shared event store, localization and
 * plural rules, formatting, and license key checks. Reminder plans are built from a fixed Now. The
 * store runs inside an AppSession that is disposed at the end of its test. One test scans the
 * app's source tree and embedded English strings to check that every key the code names has
 * English text.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Until.Models;
using Until.Services;
using Xunit;

namespace Until.Tests;

public class ReminderPlannerTests
{
    static readonly DateTime Now = new(2026, 3, 4, 12, 0, 0);

    /// <summary>
    /// xUnit creates a new instance for each test, so this runs before every one.
    /// </summary>
    public ReminderPlannerTests() => L.Init("en");

    static CountEvent Ev(DateTime date, bool allDay, params int[] leads) =>
        new() { Title = "T", Date = date, AllDay = allDay, Reminders = leads.ToList() };

    [Fact]
    public void FreeKeepsTheFirstLeadAndProEvery()
    {
        // Leads are in minutes: 1440 is one day before, and 0 is on the day.
        var e = Ev(new DateTime(2026, 3, 20), true, 1440, 0);
        var free = ReminderPlanner.Build(new[] { e }, Now, 540, false, false);
        // 540 minutes after midnight is 09:00. With both flags off, only the first lead, 1440, is
        // kept.
        Assert.Equal(new DateTime(2026, 3, 19, 9, 0, 0), free.Single().When.DateTime);
        Assert.Equal("Tomorrow · " + Fmt.DateText(new DateTime(2026, 3, 20)), free.Single().Body);
        var pro = ReminderPlanner.Build(new[] { e }, Now, 540, true, true);
        // With both flags on, each lead gets its own item in time order, and every item is an
        // alarm.
        Assert.Equal(new[] { new DateTime(2026, 3, 19, 9, 0, 0), new DateTime(2026, 3, 20, 9, 0, 0) }, pro.Select(r => r.When.DateTime));
        Assert.All(pro, r => Assert.True(r.Alarm));
        Assert.Equal(e.Id, pro[0].EventId);
    }

    [Fact]
    public void SkipsTheHourLeadOnAllDayDatesAndThePast()
    {
        // A one-hour lead on an all-day date yields nothing, but on an 18:00 event it yields one
        // reminder.
        Assert.Empty(ReminderPlanner.Build(new[] { Ev(new DateTime(2026, 3, 20), true, 60) }, Now, 540, true, false));
        Assert.Single(ReminderPlanner.Build(new[] { Ev(new DateTime(2026, 3, 20, 18, 0, 0), false, 60) }, Now, 540, true, false));
        // Seven days (10080 minutes) before 5 March is 26 February, already past.
        Assert.Empty(ReminderPlanner.Build(new[] { Ev(new DateTime(2026, 3, 5), true, 10080) }, Now, 540, true, false));
        Assert.Empty(ReminderPlanner.Build(new[] { Ev(new DateTime(2026, 3, 4, 11, 0, 0), false, 0) }, Now, 540, true, false));
    }

    [Fact]
    public void CoversTwoOccurrencesAndCapsAtFourHundred()
    {
        var weekly = Ev(new DateTime(2026, 3, 6), true, 0);
        weekly.Repeat = Repeat.Weekly;
        // A weekly event is planned for two occurrences, 6 and 13 March.
        Assert.Equal(2, ReminderPlanner.Build(new[] { weekly }, Now, 540, false, false).Count);
        // 250 yearly events over 50 dates, with two occurrences each, give 500 candidates, more
        // than MaxItems.
        var many = Enumerable.Range(0, 250).Select(i => Ev(new DateTime(2026, 4, 1).AddDays(i % 50), true, 0)).Select(e => { e.Repeat = Repeat.Yearly; return e; }).ToList();
        var items = ReminderPlanner.Build(many, Now, 540, false, false);
        Assert.Equal(ReminderPlanner.MaxItems, items.Count);
        // The kept items are in time order and start at the earliest, 1 April 09:00.
        Assert.Equal(items.OrderBy(i => i.When), items);
        Assert.Equal(new DateTime(2026, 4, 1, 9, 0, 0), items[0].When.DateTime);
    }
}

public class EventStoreTests
{
    [Fact]
    public void SanitizeRestoreAndMerge()
    {
        using var s = new AppSession(AppSession.Event("A", DateTime.Today.AddDays(1)), AppSession.Event("B", DateTime.Today.AddDays(2)));
        // Every field is blank or out of range, so Add has to sanitize each one.
        var odd = new CountEvent { Id = " ", Title = null!, Emoji = "", Gradient = 42, Reminders = new() { -5, 60, 60, 600000 },
            Category = (Category)99, Repeat = (Repeat)9, Date = new DateTime(9500, 1, 1), SinceYear = 0 };
        EventStore.Add(odd);
        Assert.NotEqual(" ", odd.Id);
        // Blank or missing values get defaults, an out-of-range gradient becomes the last palette
        // index, unknown enums become Other and None, and SinceYear 0 becomes null.
        Assert.Equal(("", "📅", Palette.Count - 1, Category.Other, Repeat.None, (int?)null), (odd.Title, odd.Emoji, odd.Gradient, odd.Category, odd.Repeat, odd.SinceYear));
        // The negative, duplicate and oversized leads are dropped, leaving a single 60.
        Assert.Equal(new[] { 60 }, odd.Reminders);
        // A year-9500 date is replaced with today plus 30 days.
        Assert.Equal(DateTime.Today.AddDays(30), odd.Date);

        var b = EventStore.Events[1];
        // Remove returns the index it removed from, which Restore uses to put the event back. A
        // second Remove finds nothing and returns -1.
        int at = EventStore.Remove(b);
        Assert.Equal(1, at);
        Assert.Equal(-1, EventStore.Remove(b));
        EventStore.Restore(b, at);
        Assert.Equal("B", EventStore.Events[1].Title);
        // Restoring an event that is already present leaves the count at three.
        EventStore.Restore(b, 0);
        Assert.Equal(3, EventStore.Count);

        var replaced = EventStore.Events[0].Clone(false);
        replaced.Title = "A2";
        // Merge replaces by Id, appends new events, and returns how many it took in: two.
        Assert.Equal(2, EventStore.Merge(new[] { replaced, new CountEvent { Title = "C" } }));
        Assert.Equal(new[] { "A2", "B", "", "C" }, EventStore.Events.Select(e => e.Title));
        Assert.Contains("\"A2\"", s.EventsJson);
    }
}

public class LocalizationTests
{
    [Fact]
    public void PluralsPickTheirCategoryAndFallBackToEnglish()
    {
        L.Init("en");
        Assert.Equal("1 day", L.P("N_DAYS", 1));
        Assert.Equal("12,345 days", L.P("N_DAYS", 12345));
        Assert.Equal(("in ", " days"), L.PSplit("REL_IN_DAYS", 5));
        Assert.Equal("Version 2", L.F("ST_VERSION", 2));
        Assert.Equal("NO_SUCH_KEY", L.T("NO_SUCH_KEY"));
        L.SetLanguage("fr");
        // The finally block restores English even when an assertion fails, because the language
        // setting is shared with the other tests.
        try
        {
            Assert.Equal("fr", L.Code);
            Assert.Equal("Save", L.T("ACT_SAVE"));
            // French groups digits with a narrow no-break space, U+202F.
            Assert.Equal("1\u202F234 days", L.P("N_DAYS", 1234));
        }
        finally { L.SetLanguage("en"); }
        Assert.Equal("fr", L.Resolve("fr"));
        Assert.NotEqual("FR", L.Resolve("FR"));
        Assert.Equal("zh-tw", L.FromCulture(new System.Globalization.CultureInfo("zh-HK")));
        Assert.Equal("no", L.FromCulture(new System.Globalization.CultureInfo("nb-NO")));
    }

    [Fact]
    public void PluralCategoriesFollowEachLanguage()
    {
        Assert.Equal(new[] { "one", "other", "other" }, new long[] { 1, 0, 2 }.Select(n => Plural.Category("en", n)));
        Assert.Equal(new[] { "one", "one", "other" }, new long[] { 0, 1, 2 }.Select(n => Plural.Category("fr", n)));
        // Russian looks at the last digits: 21 is one and 22 is few, but 12 is many because of the
        // teens.
        Assert.Equal(new[] { "one", "few", "many", "many", "one", "few" }, new long[] { 1, 2, 5, 12, 21, 22 }.Select(n => Plural.Category("ru", n)));
        Assert.Equal(new[] { "one", "few", "many", "many" }, new long[] { 1, 22, 12, 25 }.Select(n => Plural.Category("pl", n)));
        Assert.Equal(new[] { "zero", "one", "two", "few", "many", "other" }, new long[] { 0, 1, 2, 3, 11, 100 }.Select(n => Plural.Category("ar", n)));
        // Slovenian uses the last two digits, so 101 to 103 behave like 1 to 3.
        Assert.Equal(new[] { "one", "two", "few", "other" }, new long[] { 101, 102, 103, 5 }.Select(n => Plural.Category("sl", n)));
        Assert.Equal("other", Plural.Category("ja", 1));
        Assert.Equal("one", Plural.Category("en", -1));
    }

    [Fact]
    public void EnglishHasEveryKeyTheCodeNames()
    {
        var src = FindSource();
        // Files under obj are skipped so generated code adds no keys.
        var code = string.Concat(Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
            .Where(f => !f.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar)).Select(File.ReadAllText));
        // The first pattern catches a key literal passed straight to a lookup call. The second
        // catches any upper-case, underscore-joined literal, including keys held in tables.
        // Holiday and category keys are built at run time, so they come from their lists. The two
        // store IDs match the key shape but are not text keys, so they are removed.
        var keys = Regex.Matches(code, @"L\.(?:T|F|P|PSplit)\(\s*""([A-Z0-9_]+)""\s*[,)]").Select(m => m.Groups[1].Value)
            .Concat(Regex.Matches(code, @"""([A-Z][A-Z0-9]*(?:_[A-Z0-9]+)+)""").Select(m => m.Groups[1].Value))
            .Concat(Holidays.All.Select(h => "HOL_" + h.Key.ToUpperInvariant()))
            .Concat(Categories.All.Select(c => c.NameKey))
            .Except(new[] { LifetimeAddOn.StoreId, ProAddOn.StoreId }).ToHashSet();
        using var stream = typeof(L).Assembly.GetManifestResourceStream("i18n.en.json")!;
        using var en = JsonDocument.Parse(stream);
        var missing = keys.Where(k => !en.RootElement.TryGetProperty(k, out _)).OrderBy(k => k).ToList();
        Assert.Empty(missing);
        // The floor fails the test if the patterns stop matching, which would otherwise leave an
        // empty key set that passes.
        Assert.True(keys.Count > 300);
    }

    static string FindSource()
    {
        // Walks up from the test output folder to the first directory holding src/Until.csproj,
        // and throws if there is none.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "src", "Until.csproj"))) return Path.Combine(dir.FullName, "src");
        throw new DirectoryNotFoundException("src");
    }
}

public class FmtTests
{
    public FmtTests() => L.Init("en");

    [Fact]
    public void DurationOrdinalAndClock()
    {
        // With the second unit on, the largest two units show and the minutes are dropped.
        Assert.Equal("2 days 4 hours", Fmt.Duration(new TimeSpan(2, 4, 30, 0), true));
        Assert.Equal("2 days", Fmt.Duration(new TimeSpan(2, 4, 30, 0), false));
        // A zero hour part is omitted, and the minutes do not take its place.
        Assert.Equal("2 days", Fmt.Duration(new TimeSpan(2, 0, 30, 0), true));
        // Seconds are cut, not rounded: 12 minutes 59 seconds shows as 12 minutes.
        Assert.Equal("3 hours 12 minutes", Fmt.Duration(new TimeSpan(3, 12, 59), true));
        // Under a minute shows 1 minute, whatever the sign.
        Assert.Equal("1 minute", Fmt.Duration(TimeSpan.FromSeconds(20), true));
        Assert.Equal("1 minute", Fmt.Duration(TimeSpan.FromSeconds(-20), true));
        // 11–13 and 112 take "th", 122 goes back to "nd", and 1001 is digit-grouped.
        Assert.Equal(new[] { "1st", "2nd", "3rd", "4th", "11th", "12th", "13th", "21st", "112th", "122nd", "1,001st" },
            new long[] { 1, 2, 3, 4, 11, 12, 13, 21, 112, 122, 1001 }.Select(Fmt.Ordinal));
        Assert.Equal("01:01:02", Fmt.Clock(TimeSpan.FromSeconds(3661.2)));
        // Hours do not wrap at 24, and a negative span shows as zero.
        Assert.Equal("26:00:00", Fmt.Clock(TimeSpan.FromHours(26)));
        Assert.Equal("00:00:00", Fmt.Clock(TimeSpan.FromSeconds(-5)));
    }
}

public class WebLicenseTests
{
    /// <summary>
    /// Base64url without padding: "+" and "/" become "-" and "_", and trailing "=" signs are
    /// removed.
    /// </summary>
    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void MalformedAndForgedKeysAreRefused()
    {
        // The key list covers empty text, a missing prefix, missing or wrong parts, invalid
        // characters and a lower-case prefix.
        foreach (var key in new[] { "", "hello", "BPL1-", "BPL1-abc", "BPL1-a.b.c", "BPL1-!!.??", "bpl1-" + B64(new byte[10]) + "." + B64(new byte[64]) })
            Assert.False(WebLicense.IsValid(key), key);
        // The payload is well formed, so any refusal must come from the signature.
        var payload = Encoding.UTF8.GetBytes("{\"p\":\"until\",\"k\":\"pro\"}");
        Assert.False(WebLicense.IsValid("BPL1-" + B64(payload) + "." + B64(new byte[64])));
        // 63 bytes is the wrong length for a P-256 signature.
        Assert.False(WebLicense.IsValid("BPL1-" + B64(payload) + "." + B64(RandomNumberGenerator.GetBytes(63))));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signature is valid, but it comes from a key created only for this test.
        var forged = "BPL1-" + B64(payload) + "." + B64(other.SignData(payload, HashAlgorithmName.SHA256));
        Assert.False(WebLicense.IsValid(forged));
        // Surrounding spaces and an inserted newline do not change the refusal.
        Assert.False(WebLicense.IsValid(" " + forged.Insert(10, "\n") + " "));
    }
}

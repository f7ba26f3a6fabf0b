/*
 * Drives the app end to end through AppSession, which starts it in the headless host on a fresh
 * data folder, or a given one, seeded with events. Each test acts only through control ids with
 * Click, Type, Toggle, Select, Key and File. It then reads back the rendered screen text, a label,
 * the events file on disk, the clipboard, the scheduled notifications, the window bridge or the
 * captured console output. Work the app does in the background is awaited with WaitFor or
 * Host.Wait rather than assumed done. Preferences and the UI language live outside a session, so a
 * test that changes them either sets them back or relies on them carrying over.
 */
using Microsoft.Maui.Controls;
using Until.Models;
using Until.Services;
using Xunit;
using static Until.Tests.AppSession;

namespace Until.Tests;

/// One short test a job, driven as a user would through the headless host.
public class JobTests
{
    /// <summary>
    /// Midnight of the day the class is first used; seeded dates are offsets from it, so expected
    /// day counts such as "in 7 days" hold on any run date.
    /// </summary>
    static readonly DateTime Today = DateTime.Today;

    [Fact]
    public void StartShowsTheEmptyCountdownsSectionAndTheRail()
    {
        // With no seed file the list is empty, and the rail shows the Pro entry because nothing is
        // unlocked yet.
        using var s = new AppSession();
        var screen = s.Screen;
        Assert.Contains("section: countdowns", screen);
        Assert.Contains("Cd_Empty: No countdowns yet", screen);
        Assert.Contains("[Nav_Timeline] Timeline", screen);
        Assert.Contains("[Nav_Pro] Get Pro", screen);
    }

    [Fact]
    public void CreateChecksTheFormAndTheFreeLimit()
    {
        using var s = new AppSession();
        // Saving is checked in three steps: an empty title fails, an age-since year after the
        // event fails, and with age display switched back off the same form saves.
        s.Host.Click("Cd_New");
        s.Host.Click("Ed_Save");
        Assert.Equal("Please enter a title.", s.Text("Ed_Error"));
        s.Host.Type("Ed_Title", "Trip");
        s.Host.Toggle("Ed_ShowAge");
        s.Host.Type("Ed_SinceYear", "3000");
        s.Host.Click("Ed_Save");
        Assert.Equal("Enter a valid year, not after the event.", s.Text("Ed_Error"));
        s.Host.Toggle("Ed_ShowAge");
        s.Host.Click("Ed_Save");
        Assert.Contains("\"Title\":\"Trip\"", s.EventsJson);
        // The title was the only field set, so this expects the editor's default date to be a week
        // from today.
        Assert.Contains("Trip, in 7 days", s.Screen);

        // Trip plus Event 2 to Event 10 make ten countdowns; the eleventh New click meets the free
        // limit and opens the pro sheet instead of the editor.
        for (int i = 2; i <= 10; i++) s.Create("Event " + i);
        s.Host.Click("Cd_New");
        Assert.Contains("sheet: pro", s.Screen);
        Assert.Equal("The free version holds up to 10 countdowns.", s.Text("Pro_Reason"));
    }

    [Fact]
    public void ListSearchesSortsFiltersAndPicksTheHero()
    {
        // Audit, two days away, is the nearest upcoming event, so it is the hero; Concert lies
        // three days in the past.
        using var s = new AppSession(
            Event("Beach", Today.AddDays(5), category: Category.Travel),
            Event("Audit", Today.AddDays(2), category: Category.Work),
            Event("Concert", Today.AddDays(-3)));
        Assert.Equal("Audit", s.Text("Hero_Title"));
        Assert.Contains("Audit", Card(s, 0));
        // Sorting by name puts the three in alphabetical order, and Concert is still listed at
        // this point, which means past events show by default.
        s.Host.Click("Cd_Sort_name");
        Assert.Contains("Audit", Card(s, 0));
        Assert.Contains("Beach", Card(s, 1));
        Assert.Contains("Concert", Card(s, 2));

        // The lower-case "bea" matches "Beach", so the search ignores case; a single match leaves
        // no second card.
        s.Host.Type("Cd_Search", "bea");
        Assert.Contains("Beach", Card(s, 0));
        Assert.False(s.Host.Has("Card_Open_1"));
        s.Host.Type("Cd_Search", "");

        s.Host.Click("Cd_Cat_work");
        Assert.Contains("Audit", Card(s, 0));
        Assert.False(s.Host.Has("Card_Open_1"));
        s.Host.Click("Cd_Cat_all");

        // Hiding past events drops Concert, so only two cards remain; searching for it then gives
        // the no-match message, and clearing the filters brings it back.
        s.Host.Toggle("Cd_ShowPast");
        Assert.False(s.Host.Has("Card_Open_2"));
        s.Host.Type("Cd_Search", "concert");
        Assert.True(s.Host.Has("Cd_NoMatch"));
        s.Host.Click("Cd_ClearFilters");
        Assert.Contains("Concert", s.Screen);

        // The hero check shows that card 1 is Beach here; pinning it makes it the hero ahead of
        // the nearer Audit. Escape is pressed to leave the detail sheet before the hero is read.
        s.Host.Click("Card_Open_1");
        s.Host.Click("Dt_Pin");
        s.Host.Key("Escape");
        Assert.Equal("Beach", s.Text("Hero_Title"));
    }

    /// <summary>
    /// A card's accessible description holds its title and relative text, so it is read from the
    /// open button at the given list position.
    /// </summary>
    static string Card(AppSession s, int i) => SemanticProperties.GetDescription(s.Host.Find<Button>("Card_Open_" + i));

    [Fact]
    public void DetailShowsTilesBreakdownAndMilestones()
    {
        // The event is 10 days, 2 h, 30 min and 30 s ahead; the spare 30 s keeps the minute tile
        // at 30 while the test runs. The breakdown follows from that: 10 days 2 hours, or 1 week 3
        // days, or 10·24+2 = 242 hours.
        using var s = new AppSession(Event("Launch", DateTime.Now.AddDays(10).AddHours(2).AddMinutes(30).AddSeconds(30), allDay: false));
        s.Host.Click("Card_Open_0");
        Assert.Equal("10", s.Text("Dt_Days"));
        Assert.Equal("02", s.Text("Dt_Hours"));
        Assert.Equal("30", s.Text("Dt_Minutes"));
        Assert.StartsWith("10 days 2 hours\n1 week 3 days\n242 hours\n", s.Text("Dt_Breakdown"));
        // Created is twenty days back and the date ten days ahead, so about two thirds of the span
        // has passed. "Halfway there" and "7 days to go" apply, but "100 days to go" does not.
        var milestones = s.Host.Find<Label>("Dt_Milestones").FormattedText.ToString();
        Assert.Contains("Halfway there", milestones);
        Assert.Contains("7 days to go", milestones);
        Assert.DoesNotContain("100 days to go", milestones);
    }

    [Fact]
    public void EditAndSaveChangesTheCountdown()
    {
        using var s = new AppSession(Event("Trip", Today.AddDays(7)));
        // The file is checked after saving: the new title, and yearly repeat stored as the enum
        // number 4.
        s.Host.Click("Card_Edit_0");
        s.Host.Type("Ed_Title", "Road trip");
        s.Host.Click("Ed_Rep_yearly");
        s.Host.Click("Ed_Save");
        Assert.DoesNotContain("sheet: editor", s.Screen);
        Assert.Contains("\"Title\":\"Road trip\"", s.EventsJson);
        Assert.Contains("\"Repeat\":4", s.EventsJson);
        Assert.Contains("Road trip", Card(s, 0));
    }

    [Fact]
    public void DeleteAsksThenUndoPutsItBackInPlace()
    {
        using var s = new AppSession(Event("One", Today.AddDays(1)), Event("Two", Today.AddDays(2)), Event("Three", Today.AddDays(3)));
        // Deleting the middle one of three asks for confirmation first; undo must restore it at
        // its old index, which the order of the titles in the file shows.
        s.Host.Click("Card_Del_1");
        Assert.Contains("sheet: confirm", s.Screen);
        s.Host.Click("Cf_Yes");
        Assert.DoesNotContain("Two", s.EventsJson);
        Assert.Equal("“Two” deleted", s.Text("Undo_Text"));
        s.Host.Click("Undo_Btn");
        var json = s.EventsJson;
        Assert.True(json.IndexOf("One") < json.IndexOf("Two") && json.IndexOf("Two") < json.IndexOf("Three"));
        Assert.Equal("Restored", s.Text("Toast_Text"));
    }

    [Fact]
    public void DuplicateOpensTheEditorWithTheCopy()
    {
        using var s = new AppSession(Event("Trip", Today.AddDays(7)));
        // Duplicate opens the editor with a "(copy)" title rather than storing the copy straight
        // away; only Save writes it.
        s.Host.Click("Card_Open_0");
        s.Host.Click("Dt_Dup");
        Assert.Contains("sheet: editor", s.Screen);
        Assert.Equal("Trip (copy)", s.Host.Find<Entry>("Ed_Title").Text);
        s.Host.Click("Ed_Save");
        Assert.Contains("Trip (copy)", s.EventsJson);
    }

    [Fact]
    public void PinAndUnpin()
    {
        using var s = new AppSession(Event("Trip", Today.AddDays(7)));
        // Each Pin click flips the stored flag, and the button label follows the new state.
        s.Host.Click("Card_Open_0");
        s.Host.Click("Dt_Pin");
        Assert.True(Assert.Single(s.Stored).Pinned);
        Assert.Equal("Pinned", s.Text("Toast_Text"));
        Assert.Contains("[Dt_Pin] Unpin", s.Screen);
        s.Host.Click("Dt_Pin");
        Assert.False(Assert.Single(s.Stored).Pinned);
        Assert.Contains("[Dt_Pin] Pin", s.Screen);
    }

    [Fact]
    public void CopyPutsTheCountdownOnTheClipboard()
    {
        using var s = new AppSession(Event("Trip", Today.AddDays(7)));
        s.Host.Click("Card_Open_0");
        s.Host.Click("Dt_Copy");
        // The copied text is the day count, the title and the formatted date, as in "7 days until
        // Trip (…)".
        Assert.Equal("7 days until Trip (" + Fmt.DateText(Today.AddDays(7)) + ")", s.Host.Clipboard.Text);
    }

    [Fact]
    public void PresentGoesFullScreenAndF11OrEscapeLeaves()
    {
        using var s = new AppSession(Event("Trip", Today.AddDays(7)));
        s.Host.Click("Card_Open_0");
        // Present shows its sheet and puts the window in full screen. F11 is reported handled and
        // leaves both; a second F11 enters again, and Escape leaves too. The host prints each
        // window change to the output.
        s.Host.Click("Dt_Present");
        Assert.Contains("sheet: present", s.Screen);
        Assert.True(s.Host.Bridge.IsFullScreen);
        Assert.True(s.Host.Key("F11"));
        Assert.DoesNotContain("sheet: present", s.Screen);
        Assert.False(s.Host.Bridge.IsFullScreen);
        s.Host.Key("F11");
        Assert.Contains("sheet: present", s.Screen);
        s.Host.Key("Escape");
        Assert.DoesNotContain("sheet: present", s.Screen);
        Assert.Contains("window: full screen", s.Output);
        Assert.Contains("window: normal", s.Output);
    }

    [Fact]
    public void MiniNeedsPro()
    {
        using var s = new AppSession(Event("Trip", Today.AddDays(7)));
        s.Host.Click("Card_Open_0");
        // Without Pro the mini window is refused with a reason. Escape closes only the pro sheet,
        // so the detail stays open and Dt_Mini can be clicked again once Pro is set.
        s.Host.Click("Dt_Mini");
        Assert.Contains("sheet: pro", s.Screen);
        Assert.Equal("The mini window is a Pro feature.", s.Text("Pro_Reason"));
        Assert.False(s.Host.Bridge.IsMini);
        s.Host.Key("Escape");
        s.Pro();
        s.Host.Click("Dt_Mini");
        Assert.Contains("sheet: mini", s.Screen);
        Assert.True(s.Host.Bridge.IsMini);
        Assert.Equal("Trip", s.Text("Mini_Title"));
    }

    [Fact]
    public void TimelineGroupsByMonthWithinTheWindow()
    {
        // Without Pro the timeline covers today to 90 days ahead: Edge at day 90 shows, while
        // Beyond at 91, Far at 200 and the past Gone do not. A more link is offered instead.
        using var s = new AppSession(
            Event("Soon", Today.AddDays(3)), Event("Later", Today.AddDays(60)),
            Event("Far", Today.AddDays(200)), Event("Gone", Today.AddDays(-10)),
            Event("Edge", Today.AddDays(90)), Event("Beyond", Today.AddDays(91)));
        s.Host.Click("Nav_Timeline");
        var screen = s.Screen;
        Assert.Contains(Fmt.MonthYear(Today.AddDays(3)), screen);
        Assert.Contains(Fmt.MonthYear(Today.AddDays(60)), screen);
        Assert.True(screen.IndexOf("Soon") < screen.IndexOf("Later"));
        Assert.DoesNotContain("Far", screen);
        Assert.DoesNotContain("Gone", screen);
        Assert.Contains("Edge", screen);
        Assert.DoesNotContain("Beyond", screen);
        Assert.True(s.Host.Has("Tl_More"));

        // Switching sections and back makes the timeline draw again with Pro on; it then reaches
        // Far and adds a Past group ahead of Gone.
        s.Pro();
        s.Host.Click("Nav_Countdowns");
        s.Host.Click("Nav_Timeline");
        screen = s.Screen;
        Assert.Contains("Far", screen);
        Assert.True(screen.IndexOf("Past") < screen.IndexOf("Gone"));
        Assert.False(s.Host.Has("Tl_More"));
    }

    [Fact]
    public void HolidayIsAddedAndThenOpensItsCountdown()
    {
        using var s = new AppSession();
        // Adding a holiday stores it keyed by its holiday id, and its button turns into an Added
        // link that opens the new countdown's detail.
        s.Host.Click("Nav_Holidays");
        s.Host.Click("Ho_Add_easter");
        Assert.Contains("\"Holiday\":\"easter\"", s.EventsJson);
        Assert.Equal("Easter added", s.Text("Toast_Text"));
        Assert.Contains("[Ho_Added_easter] Added", s.Screen);
        s.Host.Click("Ho_Added_easter");
        Assert.Contains("sheet: detail", s.Screen);
        Assert.Equal("Easter", s.Text("Dt_Title"));
    }

    [Fact]
    public void DisplaySettingsChangeCardsAndTiles()
    {
        using var s = new AppSession(Event("Trip", Today.AddDays(20)), Event("Done", Today.AddDays(-4)));
        // Seconds tiles show by default. After choosing weeks, turning seconds off and counting
        // the event day as day one, the four-days-past Done reads "Day 5".
        Assert.True(s.Host.Has("Hero_Seconds"));
        s.Host.Click("Nav_Settings");
        s.Host.Click("St_Units_weeks");
        s.Host.Toggle("St_Seconds");
        s.Host.Toggle("St_DayOne");
        s.Host.Click("Nav_Countdowns");
        Assert.True(s.Host.Has("Hero_Weeks"));
        Assert.False(s.Host.Has("Hero_Seconds"));
        Assert.Contains("Day 5", Card(s, 1));
    }

    [Fact]
    public void ReminderSettingsRescheduleTestAndGuardTheAlarm()
    {
        // A reminder at offset 0 on an all-day event is due at 9:00 on the day. Changing the
        // reminder time to 7:30 reschedules it in the background, hence the waits.
        var e = Event("Trip", Today.AddDays(7));
        e.Reminders = new List<int> { 0 };
        using var s = new AppSession(e);
        Assert.True(s.WaitFor(() => s.Host.Notifications.ScheduledCount == 1));
        Assert.Equal(Today.AddDays(7).AddHours(9), s.Host.Notifications.Scheduled.Single().When.DateTime);
        s.Host.Click("Nav_Settings");
        s.Host.Time("St_RemTime", new TimeSpan(7, 30, 0));
        Assert.True(s.WaitFor(() => s.Host.Notifications.Scheduled.Single().When.Hour == 7));
        Assert.Equal(Today.AddDays(7).AddHours(7.5), s.Host.Notifications.Scheduled.Single().When.DateTime);

        s.Host.Click("St_TestNotif");
        Assert.Contains("notification: 🔔 Test reminder | Reminders will look like this.", s.Output);

        // The alarm sound is a Pro feature: the toggle opens the pro sheet, and both the switch
        // and the stored setting end up off.
        s.Host.Toggle("St_AlarmSound");
        Assert.Contains("sheet: pro", s.Screen);
        Assert.False(s.Host.Find<Switch>("St_AlarmSound").IsToggled);
        Assert.False(Settings.AlarmSound);
    }

    [Fact]
    public void BackupExportsAndImportsJson()
    {
        // Host.File sets the path the app's next file pick returns. The export is tried once
        // without Pro to see it refused, then repeated with Pro.
        var file = Path.GetTempFileName();
        try
        {
            using (var s = new AppSession(Event("Trip", Today.AddDays(7)), Event("Exam", Today.AddDays(9))))
            {
                s.Host.Click("Nav_Settings");
                s.Host.Click("St_Export");
                Assert.Contains("sheet: pro", s.Screen);
                s.Host.Key("Escape");
                s.Pro();
                s.Host.File(file);
                s.Host.Click("St_Export");
                Assert.Contains("saved: " + file, s.Output);
                Assert.Equal("Backup saved with 2 countdowns", s.Text("Toast_Text"));
            }
            // Import adds to what is there: the two backed-up countdowns arrive and the existing
            // Old stays.
            using (var s = new AppSession(Event("Old", Today.AddDays(3))))
            {
                s.Pro();
                s.Host.Click("Nav_Settings");
                s.Host.File(file);
                s.Host.Click("St_Import");
                Assert.Equal("2 countdowns imported", s.Text("Toast_Text"));
                Assert.Contains("Exam", s.EventsJson);
                Assert.Contains("Old", s.EventsJson);

                // A JSON list whose items carry no countdown fields gives the nothing-to-import
                // message rather than an error.
                File.WriteAllText(file, "[{\"Nothing\":1}]");
                s.Host.File(file);
                s.Host.Click("St_Import");
                Assert.Equal("Nothing to import in that file.", s.Text("Toast_Text"));
            }
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void ICalendarExportsAndImportsTheSameCountdowns()
    {
        var file = Path.GetTempFileName();
        try
        {
            // A yearly repeat goes out as an RRULE with FREQ=YEARLY and comes back in a fresh
            // session as Repeat 4.
            using (var s = new AppSession(Event("Birthday", Today.AddDays(30), repeat: Repeat.Yearly)))
            {
                s.Pro();
                s.Host.Click("Nav_Settings");
                s.Host.File(file);
                s.Host.Click("St_ExportIcs");
                Assert.Contains("RRULE:FREQ=YEARLY", File.ReadAllText(file));
            }
            using (var s = new AppSession())
            {
                s.Pro();
                s.Host.Click("Nav_Settings");
                s.Host.File(file);
                s.Host.Click("St_ImportIcs");
                Assert.Equal("1 countdown imported", s.Text("Toast_Text"));
                Assert.Contains("\"Title\":\"Birthday\"", s.EventsJson);
                Assert.Contains("\"Repeat\":4", s.EventsJson);
            }
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void LanguageChoiceRebuildsThePageOnSettings()
    {
        using var s = new AppSession();
        s.Host.Click("Nav_Settings");
        var before = s.Host.Page;
        // The +1 skips the picker entry that comes before the codes in L.Languages. The 900 ms
        // wait lets the page rebuild, which the test checks as a new page object kept on settings
        // and laid out right to left.
        s.Host.Select("St_Language", Array.IndexOf(L.Languages, "ar") + 1);
        s.Host.Wait(900);
        Assert.NotSame(before, s.Host.Page);
        Assert.Equal("settings", s.Host.Section);
        Assert.Equal(FlowDirection.RightToLeft, s.Host.Page.FlowDirection);
        Assert.Equal("ar", Settings.UiLanguage);
        Assert.Equal("ar", L.Code);
        // The language is static app state, so it is set back to English for the tests that
        // follow.
        L.SetLanguage("en");
    }

    [Fact]
    public void ProSheetRefusesABadKeyOpensTheShopAndFindsNoPurchase()
    {
        using var s = new AppSession();
        s.Host.Click("Nav_Pro");
        // A key with the expected prefix but a bad body is refused, and Pro stays off.
        s.Host.Type("Pro_Key", "BPL1-abc.def");
        s.Host.Click("Pro_Activate");
        Assert.Equal("That licence key is not valid.", s.Text("Pro_Status"));
        Assert.False(ProManager.IsPro);
        s.Host.Click("Pro_Subscribe");
        Assert.Contains("open: " + WebLicense.BuyUrl, s.Output);
        // Restore is called on the page directly, and the short wait lets its background check
        // finish and show the toast.
        s.Host.Page.RestorePurchase();
        s.Host.Wait(200);
        Assert.Equal("No purchase was found.", s.Text("Toast_Text"));
        Assert.False(ProManager.IsPro);
    }

    [Fact]
    public void RemindersReachTheServiceAndANotificationOpensItsCountdown()
    {
        // With reminders a day before and at the time, the day-before one falls due about six
        // seconds in. The test expects exactly one item scheduled, carrying the event id, and that
        // item fires within the waits.
        var e = Event("Call", DateTime.Now.AddDays(1).AddSeconds(6), allDay: false);
        e.Reminders = new List<int> { 1440, 0 };
        using var s = new AppSession(e);
        Assert.True(s.WaitFor(() => s.Host.Notifications.ScheduledCount > 0));
        var item = Assert.Single(s.Host.Notifications.Scheduled);
        Assert.Equal((e.Id, "📅 Call"), (item.EventId, item.Title));
        Assert.StartsWith("Tomorrow", item.Body);
        Assert.True(s.WaitFor(() => s.Output.Contains("notification: 📅 Call | Tomorrow")));
        // Activating the delivered notification brings the window to the front and opens that
        // event's detail.
        s.Host.Activate(1);
        Assert.Contains("window: to front", s.Output);
        Assert.Contains("sheet: detail", s.Screen);
        Assert.Equal("Call", s.Text("Dt_Title"));
    }

    [Fact]
    public void BadgeCountsTodayUntilSwitchedOff()
    {
        // Only the event dated today counts toward the badge. After the badge setting is toggled,
        // the host's last output line reports no badge.
        using var s = new AppSession(Event("Today", Today), Event("Later", Today.AddDays(4)));
        Assert.Contains("badge: 1", s.Output);
        s.Host.Click("Nav_Settings");
        s.Host.Toggle("St_Badge");
        Assert.EndsWith("badge: none", s.Output.TrimEnd());
    }

    [Fact]
    public void ArrivalChimesAndToasts()
    {
        // The event arrives two seconds in. The chime's 500 ms comes from the sound's WAV header
        // through the audio player, and the toast announces the arrival.
        using var s = new AppSession(Event("Launch", DateTime.Now.AddSeconds(2), allDay: false));
        Assert.True(s.WaitFor(() => s.Output.Contains("sound: ")));
        Assert.Contains("sound: 500 ms at volume 0.8", s.Output);
        Assert.Equal("📅 Launch has arrived!", s.Text("Toast_Text"));
    }

    [Fact]
    public void ShortcutsDriveTheApp()
    {
        using var s = new AppSession();
        // Ctrl+N is ignored while typing in a field, but Ctrl+S still saves from there. Ctrl+2 and
        // Ctrl+4 switch section, and Ctrl+F returns to countdowns.
        Assert.True(s.Host.Key("N", ctrl: true));
        Assert.Contains("sheet: editor", s.Screen);
        s.Host.Type("Ed_Title", "Keys");
        Assert.False(s.Host.Key("N", ctrl: true, typing: true));
        s.Host.Key("S", ctrl: true, typing: true);
        Assert.Contains("Keys", s.EventsJson);
        s.Host.Key("Number2", ctrl: true);
        Assert.Equal("timeline", s.Host.Section);
        s.Host.Key("Number4", ctrl: true);
        Assert.Equal("settings", s.Host.Section);
        s.Host.Key("F", ctrl: true);
        Assert.Equal("countdowns", s.Host.Section);
        s.Host.Click("Card_Open_0");
        // With the detail sheet open, Escape is expected to leave no sheet open at all.
        s.Host.Key("Escape");
        Assert.Empty(s.Host.OpenSheets);
    }

    [Fact]
    public void StorageFallsBackToTheBackupAndMigratesTheOldListOnce()
    {
        var data = Directory.CreateTempSubdirectory("until-").FullName;
        try
        {
            // Unreadable events.json: the store reads events.json.bak instead.
            File.WriteAllText(Path.Combine(data, "events.json"), "{broken");
            File.WriteAllText(Path.Combine(data, "events.json.bak"), "[{\"Title\":\"Saved\",\"Date\":\"2030-01-01T00:00:00\"}]");
            using (var s = new AppSession(data)) Assert.Contains("Saved", Card(s, 0));

            // With both files broken the list starts empty, and the bad main file is kept as a
            // single damaged copy.
            File.WriteAllText(Path.Combine(data, "events.json.bak"), "also broken");
            using (var s = new AppSession(data))
            {
                Assert.True(s.Host.Has("Cd_Empty"));
                Assert.Single(Directory.GetFiles(data, "events.json.damaged-*"));
                // The list an older version kept in the preferences, not yet migrated.
                Microsoft.Maui.Storage.Preferences.Default.Set("until_events_v1", "[{\"Id\":\"old1\",\"Title\":\"Legacy\",\"Date\":\"2031-05-04\"}]");
                Microsoft.Maui.Storage.Preferences.Default.Remove("migrated_v2");
            }
            using (var s = new AppSession(data)) Assert.Contains("Legacy", Card(s, 0));
            // A fourth start does not migrate again: one event in the store and the flag set.
            using (var s = new AppSession(data))
            {
                Assert.Single(EventStore.Events);
                Assert.True(Microsoft.Maui.Storage.Preferences.Default.Get("migrated_v2", false));
            }
        }
        finally { Directory.Delete(data, true); }
    }

    [Fact]
    public void PhotoBecomesTheBackgroundAndIsRemovedAgain()
    {
        var png = Path.Combine(Path.GetTempPath(), "until-photo.png");
        // A few bytes with a .png name are enough for the photo pick.
        File.WriteAllBytes(png, new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });
        using var s = new AppSession(Event("Trip", Today.AddDays(7)));
        s.Host.Click("Card_Edit_0");
        // The first pick is refused without Pro; after Escape the editor is still open for the
        // second try.
        s.Host.Click("Ed_Photo");
        Assert.Contains("sheet: pro", s.Screen);
        s.Host.Key("Escape");
        s.Pro();
        s.Host.File(png);
        s.Host.Click("Ed_Photo");
        s.Host.Click("Ed_Save");
        // The saved photo is copied into the data folder's images directory, and the card draws an
        // Image from it.
        var stored = EventStore.Events.Single().Image;
        Assert.True(File.Exists(stored));
        Assert.StartsWith(Path.Combine(s.Data, "images"), stored);
        var card = (IVisualTreeElement)s.Host.Find<Button>("Card_Open_0").Parent;
        Assert.Contains(card.GetVisualTreeDescendants(), c => c is Image);

        s.Host.Click("Card_Edit_0");
        s.Host.Click("Ed_PhotoRemove");
        s.Host.Click("Ed_Save");
        Assert.Null(EventStore.Events.Single().Image);
    }

    [Fact]
    public void NarrowWindowMakesTheRailCompact()
    {
        using var s = new AppSession();
        Assert.Contains("[Nav_Timeline] Timeline", s.Screen);
        // At 700 wide the rail narrows to 72 and drops its labels; at 1000 it returns to 200.
        s.Host.Resize(700, 600);
        Assert.Equal(72, s.Host.Page.FindByName<ColumnDefinition>("RailColumn").Width.Value);
        Assert.DoesNotContain("\nTimeline\n", s.Screen);
        s.Host.Resize(1000, 700);
        Assert.Equal(200, s.Host.Page.FindByName<ColumnDefinition>("RailColumn").Width.Value);
    }

    [Fact]
    public void SpeechReachesTextToSpeech()
    {
        using var s = new AppSession();
        // The short wait lets the speech call reach the host, which prints the text it was given.
        SpeechService.Speak("Ten seconds to go");
        s.Host.Wait(200);
        Assert.Contains("speak: Ten seconds to go", s.Output);
    }
}

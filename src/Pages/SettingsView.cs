/*
 * Builds a scrollable settings page of panels for display, reminders, data, language, Pro and
 * about. Each control writes its change straight into Settings and then notifies the host MainPage
 * or a service so the rest of the app reacts. The constructor builds every panel, calls Refresh to
 * sync the Pro-dependent parts and the notification status, and only then sets _ready. The time
 * picker, alarm switch and language picker handlers ignore events while _ready is false. The host
 * calls Refresh, RefreshNotifications and SetWidth to resync state and reflow the layout.
 */
using Microsoft.Maui.Graphics;
using Until.Services;

namespace Until.Pages;

/// Settings: units, display, reminders, notifications, data, language, appearance and Pro.
public sealed class SettingsView : ContentView
{
    private readonly MainPage _host;
    private readonly VerticalStackLayout _stack;
    /// <summary>
    /// Keyed by unit key so SetUnits can restyle every chip after a pick.
    /// </summary>
    private readonly Dictionary<string, Button> _unitChips = new();
    private readonly Label _notifStatus, _remCount, _proStatus;
    private readonly Button _openNotif, _subscribe;
    private readonly Switch _alarm;
    private readonly Border _alarmBadge;
    /// <summary>
    /// One badge per data button, all hidden together by Refresh once Pro is active.
    /// </summary>
    private readonly List<Border> _dataBadges = new();
    private readonly Picker _language;
    private readonly TimePicker _remTime;
    private readonly Grid _timeRow;
    /// <summary>
    /// False until construction finishes and while code sets the alarm switch itself, so those
    /// programmatic changes are not treated as user input.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Debounce counter: each language selection bumps it, and a delayed callback runs only if its
    /// captured value is still the latest.
    /// </summary>
    private int _languageGeneration;

    public SettingsView(MainPage host)
    {
        _host = host;
        _stack = new VerticalStackLayout
        {
            Spacing = 18,
            Padding = new Thickness(32, 28, 32, 48),
            MaximumWidthRequest = 860,
            HorizontalOptions = LayoutOptions.Start,
        };

        _stack.Add(Ui.Styled("PageTitle", L.T("NAV_SETTINGS")));

        // ---- Display ----
        var display = new VerticalStackLayout { Spacing = 12 };
        display.Add(Ui.Styled("MutedLabel", L.T("ST_UNITS")));
        var unitRow = Ui.Row(8, 8);
        foreach (var (k, label) in new[]
        {
            ("auto", "UNITS_AUTO"), ("days", "UNITS_DAYS"), ("weeks", "UNITS_WEEKS"),
            ("months", "UNITS_MONTHS"), ("ymd", "UNITS_YMD"), ("hours", "UNITS_HOURS"),
        })
        {
            // The chip starts selected when the stored units map to this key.
            var chip = Ui.Chip("St_Units_" + k, L.T(label), Settings.UnitKey(Settings.Units) == k,
                () => SetUnits(k));
            _unitChips[k] = chip;
            unitRow.AddTo(chip);
        }
        display.Add(unitRow);
        display.Add(Ui.Divider());
        // The switch itself is discarded because only the alarm switch needs later resyncing.
        display.Add(Ui.SwitchRow("St_Seconds", L.T("ST_SECONDS"), null,
            Settings.ShowSeconds, v => { Settings.ShowSeconds = v; _host.OnDisplaySettingsChanged(); }, out _, null));
        display.Add(Ui.SwitchRow("St_DayOne", L.T("ST_DAYONE"), L.T("ST_DAYONE_SUB"),
            Settings.DayOne, v => { Settings.DayOne = v; _host.OnDisplaySettingsChanged(); }, out _, null));
        display.Add(Ui.SwitchRow("St_Badge", L.T("ST_BADGE"), L.T("ST_BADGE_SUB"),
            Settings.BadgeOn, v => { Settings.BadgeOn = v; BadgeService.Refresh(DateTime.Now, false); }, out _, null));
        display.Add(Ui.SwitchRow("St_Chime", L.T("ST_CHIME"), L.T("ST_CHIME_SUB"),
            Settings.ChimeOn, v => { Settings.ChimeOn = v; if (v) SoundService.Play("celebrate.wav", true); },
            out _, null));
        _stack.Add(Ui.Panel(L.T("ST_DISPLAY"), display));

        // ---- Reminders & notifications ----
        var rem = new VerticalStackLayout { Spacing = 12 };
        // Label in the star column, picker in the auto column; the second row is used only when
        // SetWidth stacks the picker under its label.
        _timeRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
            ColumnSpacing = 12,
        };
        var timeLabels = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        timeLabels.Add(Ui.Text(L.T("ST_REMTIME"), 14));
        timeLabels.Add(Ui.Styled("CaptionLabel", L.T("ST_REMTIME_SUB")));
        _timeRow.Add(timeLabels);
        // Settings.RemTime is minutes since midnight, so 510 shows as 08:30.
        _remTime = new TimePicker
        {
            AutomationId = "St_RemTime",
            Time = TimeSpan.FromMinutes(Settings.RemTime),
            Format = Fmt.TimePickerFormat,
            VerticalOptions = LayoutOptions.Center,
        };
        SemanticProperties.SetDescription(_remTime, L.T("ST_REMTIME"));
        _remTime.PropertyChanged += (_, e) =>
        {
            // Skips unrelated property changes and the initial Time assignment made before _ready.
            if (e.PropertyName != nameof(TimePicker.Time) || !_ready) return;
            // TotalMinutes is truncated to whole minutes, so 08:30 is stored as 510 before
            // reminders are rescheduled.
            Ui.Safe(() => { Settings.RemTime = (int)_remTime.Time.Value.TotalMinutes; ReminderPlanner.Schedule(700); });
        };
        _timeRow.Add(_remTime, 1, 0);
        rem.Add(_timeRow);
        rem.Add(Ui.Divider());

        // Notification permission status + plan
        var notifRow = Ui.Row(12, 6);
        _notifStatus = Ui.Text("", 14, automationId: "St_NotifStatus");
        _notifStatus.VerticalOptions = LayoutOptions.Center;
        _notifStatus.LineBreakMode = LineBreakMode.WordWrap;
        notifRow.Add(_notifStatus);
        _openNotif = Ui.Ghost("St_OpenNotif", L.T("ST_OPEN_NOTIF"),
            () => Ui.SafeAsync(() => Launcher.Default.OpenAsync(new Uri("ms-settings:notifications"))));
        _openNotif.VerticalOptions = LayoutOptions.Center;
        notifRow.Add(_openNotif);
        rem.Add(notifRow);

        var testRow = Ui.Row(14, 10);
        testRow.AddTo(Ui.Secondary("St_TestNotif", L.T("ST_TEST_NOTIF"), SendTest));
        _remCount = Ui.Styled("MutedLabel", "", "St_RemCount");
        _remCount.VerticalOptions = LayoutOptions.Center;
        testRow.AddTo(_remCount);
        rem.Add(testRow);
        rem.Add(Ui.Divider());

        _alarmBadge = Ui.ProChip();
        rem.Add(Ui.SwitchRow("St_AlarmSound", L.T("ST_ALARM"), L.T("ST_ALARM_SUB"),
            Settings.AlarmEffective, OnAlarmToggled, out _alarm, _alarmBadge));
        _stack.Add(Ui.Panel(L.T("ST_REMINDERS"), rem));

        // ---- Data ----
        var data = new VerticalStackLayout { Spacing = 12 };
        data.Add(Ui.Styled("MutedLabel", L.T("ST_DATA_SUB")));
        var dataRow = Ui.Row(14, 12);
        foreach (var (id, label, action) in new (string id, string label, Action action)[]
        {
            ("St_Export", "ST_EXPORT", () => _host.ExportBackup()),
            ("St_Import", "ST_IMPORT", () => _host.ImportBackup()),
            ("St_ExportIcs", "ST_EXPORT_ICS", () => _host.ExportIcs()),
            ("St_ImportIcs", "ST_IMPORT_ICS", () => _host.ImportIcs()),
        })
        {
            // WithProBadge returns the wrapped button and hands out its badge so Refresh can hide
            // it.
            dataRow.AddTo(Ui.WithProBadge(Ui.Secondary(id, L.T(label), action), out var badge));
            _dataBadges.Add(badge);
        }
        data.Add(dataRow);
        _stack.Add(Ui.Panel(L.T("ST_DATA"), data));

        // ---- Language ----
        var lang = new VerticalStackLayout { Spacing = 10 };
        // Index 0 is the system-language entry, then one entry per L.Languages in the same order,
        // so picker index i maps to L.Languages[i - 1].
        var labels = new List<string> { L.T("LANG_SYSTEM") };
        labels.AddRange(L.Languages.Select(L.NativeName));
        _language = new Picker
        {
            AutomationId = "St_Language", ItemsSource = labels,
            HorizontalOptions = LayoutOptions.Start, MinimumWidthRequest = 260,
        };
        SemanticProperties.SetDescription(_language, L.T("ST_LANGUAGE"));
        var languageCode = Settings.UiLanguage;
        // An empty code gives 0 and a code at array position 2 gives 3. An unknown code gives -1 +
        // 1 = 0, and Math.Max keeps the index from going negative.
        int langIndex = string.IsNullOrEmpty(languageCode)
            ? 0 : Array.IndexOf(L.Languages, languageCode) + 1;
        _language.SelectedIndex = Math.Max(0, langIndex);
        _language.SelectedIndexChanged += (_, _) =>
        {
            if (!_ready) return;
            // Three quick picks produce generations 1, 2 and 3, and only the callback holding 3
            // applies the language after 700 ms without a further change.
            var gen = ++_languageGeneration;            // settling debounce
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(700), () =>
            {
                if (gen == _languageGeneration) Ui.Safe(OnLanguagePicked);
            });
        };
        lang.Add(_language);
        lang.Add(Ui.Styled("CaptionLabel", L.T("ST_LANGUAGE_SUB")));
        _stack.Add(Ui.Panel(L.T("ST_LANGUAGE"), lang));

        // ---- Pro ----
        var pro = new VerticalStackLayout { Spacing = 12 };
        _proStatus = Ui.Text("", 14, automationId: "St_ProStatus");
        pro.Add(_proStatus);
        var proRow = Ui.Row(12, 10);
        _subscribe = Ui.Primary("St_Subscribe", L.T("ST_SUBSCRIBE"), () => _host.ShowPro(null));
        proRow.AddTo(_subscribe);
        pro.Add(proRow);
        _stack.Add(Ui.Panel(L.T("ST_PRO"), pro));

        // ---- About + shortcuts ----
        var about = new VerticalStackLayout { Spacing = 10 };
        string version;
        // Falls back to "1.0" if reading the app version throws.
        try { version = AppInfo.Current.VersionString; } catch { version = "1.0"; }
        about.Add(Ui.Text(L.F("ST_VERSION", version), 14, automationId: "St_Version"));
        about.Add(Ui.Styled("MutedLabel", L.T("ST_PRIVACY")));
        var links = Ui.Row(12, 10);
        about.Add(links);
        about.Add(Ui.Divider());
        about.Add(Ui.Styled("SectionTitle", L.T("ST_SHORTCUTS")));
        foreach (var (keys, label) in new[]
        {
            ("Ctrl+N", "SC_NEW"), ("Ctrl+F", "SC_SEARCH"), ("Ctrl+1 … 4", "SC_SECTIONS"),
            ("F11", "SC_PRESENT"), ("Esc", "SC_ESC"),
        })
        {
            // A fixed 110-unit key column keeps the descriptions aligned across rows.
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(110)),
                    new ColumnDefinition(GridLength.Star),
                },
            };
            row.Add(new Label
            {
                Text = keys, FontFamily = Theme.NumFont, FontAttributes = FontAttributes.Bold,
                TextColor = Theme.Accent,
            });
            row.Add(Ui.Styled("MutedLabel", L.T(label)), 1, 0);
            about.Add(row);
        }
        _stack.Add(Ui.Panel(L.T("ST_ABOUT"), about));

        Content = new ScrollView { Content = _stack };
        // Runs while _ready is still false, so any alarm resync inside it does not reach
        // OnAlarmToggled's logic.
        Refresh();
        _ready = true;
    }

    private void SetUnits(string key)
    {
        Settings.Units = Settings.UnitFromKey(key);
        // Restyles every chip so only the picked key shows as selected.
        foreach (var kv in _unitChips) Ui.SetChip(kv.Value, kv.Key == key);
        _host.OnDisplaySettingsChanged();
    }

    private void OnAlarmToggled(bool on)
    {
        // Ignores toggles made during construction and the programmatic revert below.
        if (!_ready) return;
        if (on && !ProManager.IsPro)
        {
            // Revert and open the paywall instead.
            _ready = false;
            _alarm.IsToggled = false;
            _ready = true;
            _host.ShowPro("PRO_REASON_ALARM");
            return;
        }
        // Stores the user's choice in AlarmSound, while the switch is displayed and resynced from
        // AlarmEffective.
        Settings.AlarmSound = on;
        ReminderPlanner.Schedule(700);
    }

    private void SendTest()
    {
        // On unsupported systems it shows a toast and returns without refreshing the count.
        if (!Reminders.Current.IsSupported)
        {
            _host.Toast(L.T("NOTIF_UNSUPPORTED"), 2600);
            return;
        }
        bool sent = Reminders.Current.ShowNow("🔔 " + L.T("TEST_REMINDER_TITLE"),
            L.T("TEST_REMINDER_BODY"));
        _host.Toast(sent ? L.T("TEST_REMINDER_SENT") : L.T("TEST_REMINDER_FAILED"), 2600);
        // Updates the status and scheduled count after the test notification.
        RefreshNotifications();
    }

    private void OnLanguagePicked()
    {
        int i = _language.SelectedIndex;
        // A negative index means nothing is selected, so nothing is applied.
        if (i < 0) return;
        var code = i == 0 ? "" : L.Languages[i - 1];
        // Re-picking the current language does not reapply it.
        if (code == Settings.UiLanguage) return;
        _host.ApplyLanguage(code);
    }

    public void RefreshNotifications()
    {
        var r = Reminders.Current;
        // Notifications count as on only when supported and enabled. The status shows one of three
        // texts, and the open-settings button appears only when they are supported but off.
        bool on = r.IsSupported && r.IsEnabled;
        _notifStatus.Text = !r.IsSupported ? L.T("NOTIF_UNSUPPORTED")
            : on ? L.T("NOTIF_ON") : L.T("NOTIF_OFF");
        _notifStatus.TextColor = on ? Theme.Success : Theme.Danger;
        _openNotif.IsVisible = r.IsSupported && !on;
        // Prefer the count of the last completed plan.
        int count = ReminderPlanner.LastCount >= 0 ? ReminderPlanner.LastCount : r.ScheduledCount;
        _remCount.Text = L.P("REM_SCHEDULED", count);
    }

    public void Refresh()
    {
        bool pro = ProManager.IsPro;
        _alarmBadge.IsVisible = !pro;
        foreach (var b in _dataBadges) b.IsVisible = !pro;
        // The switch is touched only when it disagrees with AlarmEffective. _ready is saved and
        // restored so this works both during construction (false) and afterwards (true).
        if (_alarm.IsToggled != Settings.AlarmEffective)
        {
            bool was = _ready;
            _ready = false;
            _alarm.IsToggled = Settings.AlarmEffective;
            _ready = was;
        }
        // Free users see their event count against the free limit, and the subscribe button is
        // shown only to them.
        _proStatus.Text = pro ? L.T("ST_PRO_ACTIVE")
            : L.F("ST_PRO_FREE", Fmt.Number(EventStore.Count), Fmt.Number(EventStore.FreeLimit));
        _subscribe.IsVisible = !pro;
        RefreshNotifications();
    }

    public void SetWidth(double width)
    {
        // At width 500 the page is narrow with pad 16, and WidthRequest = max(260, min(892, 500))
        // = 500. At 1200 the pad is 32 and the width is capped at 924.
        bool narrow = width < 600;
        double pad = narrow ? 16 : 32;
        _stack.Padding = new Thickness(pad, narrow ? 16 : 28, pad, 48);
        _stack.WidthRequest = Math.Max(260, Math.Min(860 + pad * 2, width));
        // Stack the reminder time under its label when there's no room side by side.
        bool stack = width - pad * 2 - 40 < 440;
        // When stacked, the picker moves to row 1, column 0 under its label, with an 8-unit top
        // margin.
        Grid.SetRow(_remTime, stack ? 1 : 0);
        Grid.SetColumn(_remTime, stack ? 0 : 1);
        _remTime.HorizontalOptions = LayoutOptions.Start;
        _remTime.Margin = new Thickness(0, stack ? 8 : 0, 0, 0);
    }
}

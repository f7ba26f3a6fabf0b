/*
 * Presents an overlay sheet that creates, duplicates or edits a CountEvent by working on a copy
 * held in _draft and leaving the stored event alone until Save. Each Open method replaces the
 * draft and calls Load, which pushes the draft into the controls while _loading is set, so the
 * change handlers don't write values back. Chips, emoji and swatches write straight into _draft
 * and then call RefreshChips and UpdatePreview. Compose merges a clone of the draft with the live
 * title, date, time, note and age fields, and both the preview and Save use it. Photos are copied
 * into the app's images folder and deleted again when no stored event uses them.
 */
using System.Globalization;
using Until.Models;
using Until.Services;

namespace Until.Pages;

/// <summary>
/// Das Blatt zum Anlegen und Bearbeiten eines Zählers, als Overlay. Oben eine Vorschau der Karte, darunter
/// Titel, Datum mit Uhrzeit oder ganztägig, Schnellwahl, Wiederholung, Kategorie, Symbol, Farbe mit Foto,
/// Alter, Erinnerungen und Notiz.
///
/// Die Felder schreiben in <see cref="_draft"/>. Erst <em>Speichern</em> übernimmt den Entwurf,
/// <em>Abbrechen</em> verwirft ihn. <em>Löschen</em> gibt es nur beim Bearbeiten. Unter 420 px Breite
/// stehen Abbrechen und Speichern nebeneinander und Löschen darunter über die ganze Breite.
/// </summary>
public sealed class EditorOverlay : Overlay
{
    /// <summary>
    /// The stored event being edited, or null for a new or duplicated one; the delete button, the
    /// image clean-up and Save's old-image removal all check it.
    /// </summary>
    CountEvent? _original;
    /// <summary>
    /// Working copy that the chip handlers change directly; title, date, time, note and since-year
    /// are read from the controls in Compose instead, so the draft's own values for those can lag
    /// behind.
    /// </summary>
    CountEvent _draft = new();
    bool _isNew;
    /// <summary>
    /// True while controls are set from code (Load, QuickDate), so their change handlers return
    /// early and neither overwrite the draft nor re-run the date rules.
    /// </summary>
    bool _loading;

    readonly Label _heading, _preview, _previewTitle, _previewEmoji, _error, _titleCount, _noteCount, _remHint;
    readonly Grid _previewBg;
    readonly Grid _previewPhoto;
    readonly Entry _title, _sinceYear;
    readonly Editor _note;
    readonly DatePicker _date;
    readonly TimePicker _time;
    readonly Switch _allDay, _showAge;
    readonly View _sinceRow;
    readonly Button _photo, _photoRemove, _delete, _save, _cancel, _remPro;
    readonly Border _photoBadge, _remProBadge;
    readonly View _remProRow;
    readonly ScrollView _scroll;
    readonly Grid _buttons;

    /// <summary>
    /// Keyed by category key, repeat and reminder offset, so RefreshChips can mark the selected
    /// chip by comparing keys.
    /// </summary>
    readonly Dictionary<string, Button> _catChips = new();
    readonly Dictionary<Repeat, Button> _repChips = new();
    readonly Dictionary<int, Button> _remChips = new();
    readonly List<Button> _emojiButtons = new();
    readonly List<Button> _swatches = new();
    /// <summary>
    /// Footer layout last applied by SetSize; starts false to match the wide grid built in the
    /// constructor, so the grid is rebuilt only when the width crosses the threshold.
    /// </summary>
    bool _narrowFooter;

    public EditorOverlay(MainPage host) : base(host, 760)
    {
        // Three rows: heading, the scrolling form taking the remaining height, and the footer.
        var root = new Grid { RowDefinitions = { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) } };

        // Created here but added to the footer, so validation errors stay visible without
        // scrolling.
        _error = new Label { AutomationId = "Ed_Error", TextColor = Theme.Danger, FontSize = 13, IsVisible = false };
        _heading = new Label { FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = Theme.Text, Margin = new Thickness(24, 20, 24, 12) };
        root.Add(_heading, 0, 0);

        var form = new VerticalStackLayout { Spacing = 22, Padding = new Thickness(24, 4, 24, 24) };

        // Vorschau der eigenen Karte.
        _previewBg = new Grid { MinimumHeightRequest = 96 };
        // Photo layer under the text row; it passes input through and UpdatePreview fills it only
        // when the event has a photo.
        _previewPhoto = new Grid { InputTransparent = true };
        _previewBg.Add(_previewPhoto);
        var previewRow = new Grid { ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Star) }, ColumnSpacing = 14, Padding = new Thickness(18, 14) };
        _previewEmoji = new Label { FontSize = 34, VerticalOptions = LayoutOptions.Center };
        previewRow.Add(_previewEmoji, 0, 0);
        var previewText = new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
        _previewTitle = new Label { FontSize = 18, FontAttributes = FontAttributes.Bold, TextColor = Theme.OnGradient, LineBreakMode = LineBreakMode.TailTruncation };
        _preview = new Label { AutomationId = "Ed_Preview", FontSize = 14, TextColor = Theme.OnGradientMuted };
        previewText.Add(_previewTitle); previewText.Add(_preview);
        previewRow.Add(previewText, 1, 0);
        _previewBg.Add(previewRow);
        form.Add(new Border { Style = Theme.S("GradientBorder"), StrokeShape = Theme.Round(16), Content = _previewBg });

        // Titel
        var title = new VerticalStackLayout { Spacing = 6 };
        var titleHead = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) } };
        titleHead.Add(Ui.Styled("MutedLabel", L.T("ED_TITLE")));
        _titleCount = Ui.Styled("CaptionLabel", "0/60");
        titleHead.Add(_titleCount, 1, 0);
        title.Add(titleHead);
        _title = new Entry { AutomationId = "Ed_Title", MaxLength = 60, Placeholder = L.T("ED_TITLE_PLACEHOLDER"), ReturnType = ReturnType.Done };
        SemanticProperties.SetDescription(_title, L.T("ED_TITLE"));
        _title.TextChanged += (_, _) =>
        {
            // The counter updates before the _loading check, so it is also correct while Load sets
            // the text.
            _titleCount.Text = $"{_title.Text?.Length ?? 0}/60";
            if (_loading) return;
            _draft.Title = _title.Text ?? "";
            _error.IsVisible = false;
            UpdatePreview();
        };
        // Pressing Done or Enter in the title saves the sheet.
        _title.Completed += (_, _) => Ui.Safe(Save);
        title.Add(_title);
        form.Add(title);

        // Datum und Uhrzeit; daneben der Schalter „ganztägig".
        var when = new VerticalStackLayout { Spacing = 10 };
        when.Add(Ui.Styled("MutedLabel", L.T("ED_WHEN")));
        var whenRow = Ui.Row(16, 10);
        // Load clamps draft dates into this range, because the picker can't show anything outside
        // it.
        _date = new DatePicker { AutomationId = "Ed_Date", MinimumDate = new DateTime(1900, 1, 1), MaximumDate = new DateTime(2200, 12, 31), MinimumWidthRequest = 220 };
        SemanticProperties.SetDescription(_date, L.T("ED_DATE"));
        // The birthday and anniversary rules in OnDateChanged run only for dates the user picks,
        // not for dates set by Load or QuickDate.
        _date.DateSelected += (_, _) => { if (!_loading) OnDateChanged(); };
        whenRow.AddTo(_date);

        var allDayRow = new HorizontalStackLayout { Spacing = 6, VerticalOptions = LayoutOptions.Center };
        allDayRow.Add(new Label { Text = L.T("ED_ALLDAY"), VerticalOptions = LayoutOptions.Center, TextColor = Theme.Muted });
        // Starts on to match the hidden time picker; Load overwrites it from the draft.
        _allDay = new Switch { AutomationId = "Ed_AllDay", IsToggled = true, VerticalOptions = LayoutOptions.Center };
        SemanticProperties.SetDescription(_allDay, L.T("ED_ALLDAY"));
        _allDay.Toggled += (_, e) => { if (_loading) return; _draft.AllDay = e.Value; ApplyAllDay(); UpdatePreview(); };
        allDayRow.Add(_allDay);
        whenRow.AddTo(allDayRow);

        _time = new TimePicker { AutomationId = "Ed_Time", Format = Fmt.TimePickerFormat, Time = new TimeSpan(9, 0, 0), IsVisible = false, VerticalOptions = LayoutOptions.Center };
        SemanticProperties.SetDescription(_time, L.T("ED_TIME"));
        // A time change only refreshes the preview; Compose reads the picked time when building
        // the event.
        _time.PropertyChanged += (_, e) => { if (!_loading && e.PropertyName == nameof(TimePicker.Time)) UpdatePreview(); };
        whenRow.AddTo(_time);
        when.Add(whenRow);

        var quick = Ui.Row(8, 8);
        // Schnellwahl: Morgen · Nächste Woche · In einem Monat · In einem Jahr · Weihnachten · Neujahr.
        foreach (var (key, label) in new (string, string)[] { ("tomorrow", "QUICK_TOMORROW"), ("week", "QUICK_WEEK"), ("month", "QUICK_MONTH"), ("year", "QUICK_YEAR"), ("christmas", "QUICK_CHRISTMAS"), ("newyear", "QUICK_NEWYEAR") })
            quick.AddTo(Ui.Chip("Ed_Quick_" + key, L.T(label), false, () => QuickDate(key)));
        when.Add(quick);
        form.Add(when);

        // Wiederholung
        var rep = new VerticalStackLayout { Spacing = 10 };
        rep.Add(Ui.Styled("MutedLabel", L.T("ED_REPEAT")));
        var repRow = Ui.Row(8, 8);
        foreach (var (r, key, label) in new (Repeat, string, string)[]
        { (Repeat.None, "none", "REPEAT_NONE"), (Repeat.Daily, "daily", "REPEAT_DAILY"), (Repeat.Weekly, "weekly", "REPEAT_WEEKLY"), (Repeat.Monthly, "monthly", "REPEAT_MONTHLY"), (Repeat.Yearly, "yearly", "REPEAT_YEARLY") })
        {
            // The repeat value is stored both in the callback and as the dictionary key that
            // RefreshChips compares against.
            var chip = Ui.Chip("Ed_Rep_" + key, L.T(label), false, () => SetRepeat(r));
            _repChips[r] = chip;
            repRow.AddTo(chip);
        }
        rep.Add(repRow);
        form.Add(rep);

        // Kategorie
        var cat = new VerticalStackLayout { Spacing = 10 };
        cat.Add(Ui.Styled("MutedLabel", L.T("ED_CATEGORY")));
        var catRow = Ui.Row(8, 8);
        foreach (var c in Categories.All)
        {
            // Chip label is the category emoji, two spaces, then the localized name.
            var chip = Ui.Chip("Ed_Cat_" + c.Key, $"{c.Emoji}  {L.T(c.NameKey)}", false, () => SetCategory(c));
            _catChips[c.Key] = chip;
            catRow.AddTo(chip);
        }
        cat.Add(catRow);
        form.Add(cat);

        // Symbol
        var ico = new VerticalStackLayout { Spacing = 10 };
        ico.Add(Ui.Styled("MutedLabel", L.T("ED_EMOJI")));
        var emojiRow = Ui.Row(6, 6);
        for (int i = 0; i < Categories.Emoji.Length; i++)
        {
            var em = Categories.Emoji[i];
            var b = new Button { Style = Theme.S("EmojiButton"), Text = em, AutomationId = "Ed_Emoji_" + i };
            // em is a fresh variable per iteration, so each button sets its own symbol.
            b.Clicked += (_, _) => Ui.Safe(() => SetEmoji(em));
            _emojiButtons.Add(b);
            emojiRow.AddTo(b);
        }
        ico.Add(emojiRow);
        form.Add(ico);

        // Farbe
        var col = new VerticalStackLayout { Spacing = 10 };
        col.Add(Ui.Styled("MutedLabel", L.T("ED_COLOR")));
        var colRow = Ui.Row(10, 10);
        for (int i = 0; i < Palette.Count; i++)
        {
            // Copying i keeps each swatch bound to its own index, since every lambda would
            // otherwise see the loop variable's final value.
            var idx = i;
            var sw = new Button { Style = Theme.S("SwatchButton"), AutomationId = "Ed_Color_" + i, Background = Palette.Brush(i) };
            SemanticProperties.SetDescription(sw, L.F("ED_COLOR_N", i + 1));
            sw.Clicked += (_, _) => Ui.Safe(() => SetGradient(idx));
            _swatches.Add(sw);
            colRow.AddTo(sw);
        }
        col.Add(colRow);
        var photoRow = Ui.Row(12, 10);
        _photo = Ui.ActionButton("Ed_Photo", Theme.GPhoto, L.T("ED_PHOTO"), PickPhoto, "SecondaryButton", null);
        photoRow.AddTo(_photo.WithProBadge(out _photoBadge));
        _photoRemove = Ui.ActionButton("Ed_PhotoRemove", Theme.GDelete, L.T("ED_PHOTO_REMOVE"), RemovePhoto, "GhostButton", Theme.Muted);
        photoRow.AddTo(_photoRemove);
        col.Add(photoRow);
        form.Add(col);

        // Alter
        var flags = new VerticalStackLayout { Spacing = 10 };
        // Turning age on with an empty year field prefills it with a past date's year: with date
        // 1990-05-03 and the current year 2025 the field becomes "1990", while a date in the
        // current year leaves it empty.
        flags.Add(Ui.SwitchRow("Ed_ShowAge", L.T("ED_SHOWAGE"), L.T("ED_SHOWAGE_SUB"), false, v =>
        {
            if (_loading) return;
            if (v && string.IsNullOrWhiteSpace(_sinceYear.Text) && _date.Date.Value.Year < DateTime.Today.Year)
                _sinceYear.Text = _date.Date.Value.Year.ToString(CultureInfo.InvariantCulture);
            _sinceRow.IsVisible = v;
            UpdatePreview();
        }, out _showAge));
        var ageRow = new HorizontalStackLayout { Spacing = 10 };
        ageRow.Add(new Label { Text = L.T("ED_SINCE_YEAR"), TextColor = Theme.Muted, VerticalOptions = LayoutOptions.Center });
        // The placeholder shows the year 30 years back, so in 2025 it reads "1985".
        _sinceYear = new Entry { AutomationId = "Ed_SinceYear", Keyboard = Keyboard.Numeric, MaxLength = 4, WidthRequest = 110, Placeholder = DateTime.Today.AddYears(-30).Year.ToString(CultureInfo.InvariantCulture) };
        SemanticProperties.SetDescription(_sinceYear, L.T("ED_SINCE_YEAR"));
        // Typing a year only hides the error and refreshes the preview; Compose parses and checks
        // the year.
        _sinceYear.TextChanged += (_, _) => { if (_loading) return; _error.IsVisible = false; UpdatePreview(); };
        ageRow.Add(_sinceYear);
        _sinceRow = ageRow; _sinceRow.IsVisible = false;
        flags.Add(_sinceRow);
        form.Add(flags);

        // Erinnerungen, vor der Notiz
        var remGroup = new VerticalStackLayout { Spacing = 10 };
        remGroup.Add(Ui.Styled("MutedLabel", L.T("ED_REMINDERS")));
        var remRow = Ui.Row(8, 8);
        // Offsets 0 and 60 get extra handling in ApplyAllDay, which relabels the 0 chip and hides
        // the 60 chip.
        foreach (var o in ReminderPlanner.Offsets)
        {
            var chip = Ui.Chip("Ed_Rem_" + o, ReminderPlanner.OffsetLabel(o, true), false, () => ToggleReminder(o));
            _remChips[o] = chip;
            remRow.AddTo(chip);
        }
        remGroup.Add(remRow);
        _remHint = Ui.Styled("CaptionLabel", "");
        remGroup.Add(_remHint);
        _remPro = Ui.Ghost("Ed_RemPro", L.T("ED_REM_MORE"), () => Host.ShowPro("PRO_REASON_REMINDERS"));
        _remPro.Padding = new Thickness(0, 4);
        _remProBadge = Ui.ProChip();
        var remProRow = Ui.Row(8, 4);
        remProRow.Add(_remPro); remProRow.Add(_remProBadge); _remProRow = remProRow;
        remGroup.Add(remProRow);
        form.Add(remGroup);

        // Notiz mit Zeichenzähler rechts
        var note = new VerticalStackLayout { Spacing = 6 };
        var noteHead = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) } };
        noteHead.Add(Ui.Styled("MutedLabel", L.T("ED_NOTE")));
        _noteCount = Ui.Styled("CaptionLabel", "0/500");
        noteHead.Add(_noteCount, 1, 0);
        note.Add(noteHead);
        _note = new Editor { AutomationId = "Ed_Note", MaxLength = 500, HeightRequest = 96, Placeholder = L.T("ED_NOTE_PLACEHOLDER"), AutoSize = EditorAutoSizeOption.Disabled };
        SemanticProperties.SetDescription(_note, L.T("ED_NOTE"));
        _note.TextChanged += (_, _) => { if (_loading) return; _draft.Note = _note.Text ?? ""; _noteCount.Text = $"{_note.Text?.Length ?? 0}/500"; };
        note.Add(_note);
        form.Add(note);

        _scroll = new ScrollView { Content = form };
        root.Add(_scroll, 0, 1);

        var foot = new VerticalStackLayout { Spacing = 8, Padding = new Thickness(24, 12, 24, 16) };
        foot.Add(_error);
        _buttons = new Grid
        {
            ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto), new(GridLength.Auto) },
            RowDefinitions = { new(GridLength.Auto), new(GridLength.Auto) },
            ColumnSpacing = 10,
            RowSpacing = 0,
        };
        // Delete is handed to the host's confirmation; the handler does nothing when no stored
        // event is being edited.
        _delete = Ui.Danger("Ed_Delete", L.T("ACT_DELETE"), () => { if (_original != null) Host.ConfirmDelete(_original); });
        _buttons.Add(_delete, 0, 0);
        _cancel = Ui.Ghost("Ed_Cancel", L.T("ACT_CANCEL"), CancelEdit);
        _buttons.Add(_cancel, 2, 0);
        _save = Ui.Primary("Ed_Save", L.T("ACT_SAVE"), Save);
        // The tooltip names Ctrl+S, and Save is public and checks IsOpen so it can be called from
        // a shortcut.
        ToolTipProperties.SetText(_save, $"{L.T("ACT_SAVE")} (Ctrl+S)");
        _buttons.Add(_save, 3, 0);
        foot.Add(_buttons);

        // Eine feine Linie trennt die Fußzeile vom Formular.
        var footWrap = new Grid();
        footWrap.Add(new BoxView { HeightRequest = 1, Color = Theme.Stroke, VerticalOptions = LayoutOptions.Start });
        footWrap.Add(foot);

        root.Add(footWrap, 0, 2);
        Sheet.Content = root;
        // The sheet fills the height that SetSize gives it.
        Sheet.VerticalOptions = LayoutOptions.Fill;
    }

    public bool IsNew => _isNew;
    /// <summary>Fokus beim Öffnen auf den Titel — der Anwender will tippen, nicht suchen.</summary>
    public override View InitialFocus => _title;

    public void OpenNew(CountEvent? prefill = null)
    {
        // A duplicate is also new: prefill is used as the draft unchanged and gets no _original,
        // so Delete stays hidden.
        _isNew = true; _original = null;
        // The default is one week from today, all-day, reminder offset 0, and a random swatch
        // index from 0 up to Palette.Count − 1.
        _draft = prefill ?? new CountEvent
        {
            Date = DateTime.Today.AddDays(7),
            AllDay = true,
            Emoji = "📅",
            Category = Category.Other,
            Gradient = new Random().Next(Palette.Count),
            Reminders = new() { 0 },
        };
        _heading.Text = prefill != null ? L.T("ED_HEADING_DUPLICATE") : L.T("ED_HEADING_NEW");
        Load();
        ShowSheet();
    }

    public void OpenEdit(CountEvent e)
    {
        _isNew = false; _original = e;
        // Edits go to a clone, so Cancel leaves e unchanged; Save passes the edited copy to
        // EventStore.Update.
        _draft = e.Clone(fresh: false);
        _heading.Text = L.T("ED_HEADING_EDIT");
        Load();
        ShowSheet();
    }

    void Load()
    {
        // The flag is reset in finally, so a throwing setter can't leave the handlers switched
        // off.
        _loading = true;
        try
        {
            var d = _draft;
            _title.Text = d.Title;
            _titleCount.Text = $"{d.Title?.Length ?? 0}/60";
            var date = d.Date;
            // A date outside the picker range is clamped, for example 1850-06-01 becomes
            // 1900-01-01 in the picker while the draft keeps its date until Compose.
            if (date < _date.MinimumDate) date = _date.MinimumDate.Value;
            if (date > _date.MaximumDate) date = _date.MaximumDate.Value;
            _date.Date = date.Date;
            _allDay.IsToggled = d.AllDay;
            // All-day events show 09:00, so switching all-day off starts from that time.
            _time.Time = d.AllDay ? new TimeSpan(9, 0, 0) : d.Date.TimeOfDay;
            _showAge.IsToggled = d.SinceYear.HasValue;
            _sinceYear.Text = d.SinceYear?.ToString(CultureInfo.InvariantCulture) ?? "";
            _sinceRow.IsVisible = d.SinceYear.HasValue;
            _note.Text = d.Note;
            _noteCount.Text = $"{d.Note?.Length ?? 0}/500";
            _error.IsVisible = false;
            // Delete is shown only when a stored event is being edited.
            _delete.IsVisible = !_isNew;
            ApplyAllDay();
            RefreshChips();
            RefreshPro();
            UpdatePreview();
        }
        finally { _loading = false; }
        // Das Blatt bleibt zwischen zwei Öffnungen stehen — ohne das beginnt es dort, wo man es weggeklickt hatte.
        _scroll.ScrollToAsync(0, 0, false);
    }

    /// <summary>
    /// Liegt das Jahr des Datums in der Vergangenheit und ist die Kategorie Geburtstag oder Jahrestag,
    /// wird der Zähler jährlich wiederholt und das Alter ab jenem Jahr eingeschaltet.
    /// </summary>
    void OnDateChanged()
    {
        // A date picked by hand unlinks any holiday, so RefreshChips stops forcing the repeat chip
        // to Yearly.
        _draft.Holiday = null;
        var d = _date.Date.Value;
        // Example: a Birthday dated 1990 while the current year is 2025 becomes Yearly if it had
        // no repeat, gets "1990" as since-year if the field was empty, and has age switched on.
        if (_draft.Category is Category.Birthday or Category.Anniversary && d.Year < DateTime.Today.Year)
        {
            if (_draft.Repeat == Repeat.None) _draft.Repeat = Repeat.Yearly;
            if (string.IsNullOrWhiteSpace(_sinceYear.Text))
                _sinceYear.Text = d.Year.ToString(CultureInfo.InvariantCulture);
            if (!_showAge.IsToggled) _showAge.IsToggled = true;
            RefreshChips();
        }
        UpdatePreview();
    }

    /// <summary>Ganztägig blendet die Uhrzeit aus.</summary>
    void ApplyAllDay()
    {
        // Offset 60 is hidden and removed from the draft while all-day is on, and the label of
        // offset 0 depends on the all-day flag.
        var all = _allDay.IsToggled;
        _time.IsVisible = !all;
        if (_remChips.TryGetValue(60, out var hour))
            hour.IsVisible = !all;
        if (all) _draft.Reminders.Remove(60);
        if (_remChips.TryGetValue(0, out var day))
            day.Text = ReminderPlanner.OffsetLabel(0, all);
        RefreshChips();
    }

    // ---- Aktionen ----

    void QuickDate(string key)
    {
        // Targets are counted from today at midnight, so "tomorrow" is tomorrow at 00:00.
        var now = DateTime.Today;
        // Holidays.Next may return null; the fallbacks are Dec 25 of this year and Jan 1 of next
        // year, and New Year is searched from tomorrow rather than today.
        DateTime target = key switch
        {
            "tomorrow" => now.AddDays(1),
            "week" => now.AddDays(7),
            "month" => now.AddMonths(1),
            "year" => now.AddYears(1),
            "christmas" => Holidays.All.First(h => h.Key == "christmas").Next(now) ?? new DateTime(now.Year, 12, 25),
            _ => Holidays.All.First(h => h.Key == "new_year").Next(now.AddDays(1)) ?? new DateTime(now.Year + 1, 1, 1),
        };
        // Leere Titel werden vorbelegt — bei Feiertagen zum Namen, sonst bliebe das Blatt ohne Text und
        // das Speichern meldete, man habe keinen genommen.
        if (string.IsNullOrWhiteSpace(_title.Text) && key is "christmas" or "newyear")
        {
            // Setting the title fires its TextChanged handler, because _loading is off here, so
            // the draft title and preview follow.
            _title.Text = key == "christmas" ? L.T("HOL_CHRISTMAS") : L.T("HOL_NEW_YEAR");
            _draft.Emoji = key == "christmas" ? "🎄" : "🎆";
            _draft.Category = Category.Holiday;
            _draft.Repeat = Repeat.Yearly;
        }
        // The date is set with _loading on, so OnDateChanged and its birthday rules don't run for
        // quick picks.
        _loading = true; _date.Date = target; _loading = false;
        // Like a hand-picked date, a quick pick clears any holiday link.
        _draft.Holiday = null;
        RefreshChips(); UpdatePreview();
    }

    /// <summary>
    /// Choosing a repeat clears the holiday link; otherwise the holiday would keep the Yearly chip
    /// selected.
    /// </summary>
    void SetRepeat(Repeat r) { _draft.Repeat = r; _draft.Holiday = null; RefreshChips(); UpdatePreview(); }

    void SetCategory(Categories.Info c)
    {
        // Steht das Symbol noch auf dem der alten Kategorie, folgt es der neuen, sonst hat der Anwender es
        // bewusst geändert.
        var old = Categories.Of(_draft.Category);
        // The symbol also follows when it is empty or the calendar default that OpenNew sets.
        if (_draft.Emoji == old.Emoji || string.IsNullOrEmpty(_draft.Emoji) || _draft.Emoji == "📅")
            _draft.Emoji = c.Emoji;
        _draft.Category = c.Value;
        if (c.Value is Category.Birthday or Category.Anniversary)
        {
            // A holiday-linked event keeps its repeat; age is switched on only when the picked
            // year is before the current one.
            if (_draft.Repeat == Repeat.None && string.IsNullOrEmpty(_draft.Holiday)) _draft.Repeat = Repeat.Yearly;
            if (!_showAge.IsToggled && _date.Date.Value.Year < DateTime.Today.Year) _showAge.IsToggled = true;
        }
        RefreshChips(); UpdatePreview();
    }

    void SetEmoji(string em) { _draft.Emoji = em; RefreshChips(); UpdatePreview(); }
    void SetGradient(int i) { _draft.Gradient = i; RefreshChips(); UpdatePreview(); }

    void ToggleReminder(int off)
    {
        var list = _draft.Reminders;
        // Tapping an active chip always removes it; only adding is restricted.
        if (list.Contains(off)) list.Remove(off);
        else
        {
            // Without Pro the list is emptied first, so it holds one offset at most: [0] becomes
            // [X] after tapping X.
            if (!ProManager.IsPro)
            {
                // ohne Pro nur ein Zeitpunkt
                list.Clear();
            }
            list.Add(off);
        }
        RefreshChips();
    }

    async void PickPhoto()
    {
        // Without Pro the host shows its upsell and no picker opens; async void is acceptable here
        // because every failure below is caught and shown as a toast.
        if (!ProManager.IsPro) { Host.ShowPro("PRO_REASON_PHOTO"); return; }
        try
        {
            var pick = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = L.T("ED_PHOTO"),
                FileTypes = FilePickerFileType.Images,
            });
            if (pick == null) return;
            var images = Path.Combine(FileSystem.AppDataDirectory, "images");
            Directory.CreateDirectory(images);
            var ext = Path.GetExtension(pick.FileName);
            // An extension is kept when it has 1 to 6 characters including the dot, otherwise
            // ".jpg" is used; it is stored in lower case.
            if (string.IsNullOrEmpty(ext) || ext.Length > 6) ext = ".jpg";
            // The draft id plus the current tick count gives a new name for each pick, so a
            // replaced photo never overwrites a file another event may still use.
            var dest = Path.Combine(images, $"{_draft.Id}-{DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture)}{ext.ToLowerInvariant()}");
            // The whole file is copied first, then its size is checked.
            await using (var src = await pick.OpenReadAsync())
            await using (var dst = File.Create(dest))
                await src.CopyToAsync(dst);
            // Grenze: 40 MB.
            if (new FileInfo(dest).Length > 40L * 1024 * 1024)
            {
                // Above 40 × 1024 × 1024 = 41,943,040 bytes the copy is deleted again and the
                // draft keeps its previous image.
                File.Delete(dest);
                Host.Toast(L.T("ED_PHOTO_TOO_LARGE"));
                return;
            }
            // The previous draft image is removed only if nothing stored uses it, as
            // DeleteIfTemporary checks.
            DeleteIfTemporary(_draft.Image);
            _draft.Image = dest;
            RefreshPro(); UpdatePreview();
        }
        catch { Host.Toast(L.T("ED_PHOTO_FAILED")); }
    }

    void RemovePhoto()
    {
        // The file is deleted only when no stored event owns it; the draft then has no image.
        DeleteIfTemporary(_draft.Image);
        _draft.Image = null;
        RefreshPro(); UpdatePreview();
    }

    /// <summary>
    /// Löscht ein Bild, das keinem Zähler gehört — sonst bleiben Waisen im Verzeichnis liegen.
    /// </summary>
    void DeleteIfTemporary(string? path)
    {
        // Nothing is deleted for an empty path, the edited event's own image, or any image a
        // stored event still uses.
        if (string.IsNullOrEmpty(path) || path == _original?.Image || EventStore.Events.Any(x => x.Image == path)) return;
        try
        {
            // Gelöscht wird nur, was im eigenen Bildverzeichnis liegt.
            var images = Path.Combine(FileSystem.AppDataDirectory, "images");
            // The prefix check limits deletion to files inside the app's images folder.
            if (path.StartsWith(images, StringComparison.OrdinalIgnoreCase) && File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    // ---- Zustand in die Knöpfe ----

    void RefreshChips()
    {
        var curCat = Categories.Of(_draft.Category).Key;
        foreach (var kv in _catChips) Ui.SetChip(kv.Value, kv.Key == curCat);

        // A holiday-linked event always shows Yearly selected, whatever _draft.Repeat holds.
        var curRep = string.IsNullOrEmpty(_draft.Holiday) ? _draft.Repeat : Repeat.Yearly;
        foreach (var kv in _repChips) Ui.SetChip(kv.Value, kv.Key == curRep);

        foreach (var kv in _remChips) Ui.SetChip(kv.Value, _draft.Reminders.Contains(kv.Key));

        var on = Theme.S("EmojiButtonOn"); var off = Theme.S("EmojiButton");
        foreach (var b in _emojiButtons)
        {
            var style = b.Text == _draft.Emoji ? on : off;
            // The style is assigned only when it differs, so unchanged buttons aren't restyled on
            // every refresh.
            if (!ReferenceEquals(b.Style, style)) b.Style = style;
        }
        for (int i = 0; i < _swatches.Count; i++)
        {
            var s = i == _draft.Gradient;
            // The selected swatch gets a 3-wide white border and all others none.
            _swatches[i].BorderColor = s ? Colors.White : Colors.Transparent;
            _swatches[i].BorderWidth = s ? 3 : 0;
        }

        var n = _draft.Reminders.Count;
        // With reminders, the hint shows the daily reminder time: Settings.RemTime = 540 gives
        // today 09:00, formatted by Fmt.Time.
        _remHint.Text = n == 0
            ? L.T("ED_REM_NONE")
            : L.F("ED_REM_TIME_HINT", Fmt.Time(DateTime.Today.AddMinutes(Settings.RemTime)));
        // The hint is shown when there are no reminders or the event is all-day.
        _remHint.IsVisible = n == 0 || _allDay.IsToggled;
    }

    /// <summary>
    /// Pro-Abzeichen je nach Stand; „Foto entfernen" nur, wenn ein Foto gesetzt ist.
    /// </summary>
    public void RefreshPro()
    {
        // The Pro badge and the "more reminders" row are shown only without Pro.
        var pro = ProManager.IsPro;
        _photoBadge.IsVisible = !pro;
        _remProRow.IsVisible = !pro;
        _photoRemove.IsVisible = !string.IsNullOrEmpty(_draft.Image);
    }

    void UpdatePreview()
    {
        // The preview uses the same Compose as Save, so it shows the event as it would be stored;
        // the validation error is ignored here.
        var d = Compose(out _);
        _previewBg.Background = Palette.Brush(d.Gradient);
        // The photo layer is emptied each time, so a removed photo disappears from the preview.
        _previewPhoto.Children.Clear();
        _previewPhoto.Background = null;
        if (Ui.HasPhoto(d)) Ui.ApplyEventBackground(_previewPhoto, d, out _);
        // Ink.For picks text colors for the event's background.
        var ink = Ink.For(d);
        _previewTitle.TextColor = ink.Text;
        _preview.TextColor = ink.Muted;
        _previewEmoji.Text = d.Emoji;
        // An empty title shows the placeholder text so the card isn't blank.
        _previewTitle.Text = string.IsNullOrWhiteSpace(d.Title) ? L.T("ED_TITLE_PLACEHOLDER") : d.Title.Trim();
        _preview.Text = PreviewText(d, DateTime.Now);
    }

    /// <summary>Die zweite Zeile der Vorschau: Datum und verbleibende oder vergangene Zeit, dazu das Alter.</summary>
    static string PreviewText(CountEvent d, DateTime now)
    {
        // d.At(now) gives the moment to show; its target date is formatted with Fmt.DateOf.
        var m = d.At(now);
        var when = Fmt.DateOf(d, m.Target);
        string rest;
        // Three cases: today, past with elapsed days, or upcoming with the time left.
        if (m.IsToday) rest = L.F("ED_PREVIEW_TODAY", when);
        else if (m.Past) rest = L.F("ED_PREVIEW_UP", when, Fmt.AgoDays(m.CardDays(now)));
        else
        {
            var (fromDay, toDay) = m.Span(now);
            // With less than a day left, the span between the two day bounds is shown as a
            // duration; otherwise the day count comes from CardDays with a plural form.
            var left = m.Remaining < TimeSpan.FromDays(1) ? Fmt.Duration(toDay - fromDay, true) : L.P("N_DAYS", m.CardDays(now));
            rest = L.F("ED_PREVIEW_DOWN", when, left);
        }
        // Age is appended only when a since-year is set and Turns is positive.
        if (d.SinceYear.HasValue && m.Turns is int t && t > 0) rest += " · " + Fmt.Turns(d, t);
        return rest;
    }

    /// <summary>Baut aus dem Formular den Zähler, der gespeichert würde — und einen Fehler, falls es keinen gibt.</summary>
    CountEvent Compose(out string? error)
    {
        error = null;
        // Working on a clone keeps preview and validation from changing the draft.
        var d = _draft.Clone(fresh: false);
        d.Title = (_title.Text ?? "").Trim();
        d.AllDay = _allDay.IsToggled;
        var day = _date.Date.Value.Date;
        // Only hours and minutes of the picked time are used, so seconds are always 0; all-day
        // events keep midnight.
        d.Date = d.AllDay ? day : day.Add(new TimeSpan(_time.Time.Value.Hours, _time.Time.Value.Minutes, 0));
        d.Note = (_note.Text ?? "").Trim();
        d.SinceYear = null;
        if (_showAge.IsToggled)
        {
            var sy = (_sinceYear.Text ?? "").Trim();
            // Accepted years run from 1 to the later of the event year and the current year, plus
            // one: with date 2030 and current year 2025 the limit is 2031.
            if (int.TryParse(sy, NumberStyles.Integer, CultureInfo.InvariantCulture, out int year) && year >= 1 && year <= Math.Max(day.Year, DateTime.Today.Year) + 1)
                d.SinceYear = year;
            else if (sy.Length > 0) error = L.T("ED_ERR_YEAR");
        }
        // A missing title is checked last, so its message replaces the year error.
        if (string.IsNullOrWhiteSpace(d.Title)) error = L.T("ED_ERR_TITLE");
        // The all-day rule from ApplyAllDay is applied again on the copy, so offset 60 is never
        // stored for all-day events.
        if (d.AllDay) d.Reminders.Remove(60);
        return d;
    }

    public void Save()
    {
        // Keyboard paths can call Save while the sheet is closed; then nothing happens.
        if (!IsOpen) return;
        var d = Compose(out var error);
        if (error != null)
        {
            _error.Text = error; _error.IsVisible = true;
            // Fehlt der Titel, landet der Fokus dort.
            if (string.IsNullOrWhiteSpace(d.Title)) _title.Focus();
            return;
        }
        if (_isNew)
        {
            // New events respect the store's limit; when it is reached the Pro sheet opens and the
            // editor stays open.
            if (!EventStore.CanAdd) { Host.ShowPro("PRO_REASON_LIMIT"); return; }
            d.Created = DateTime.Now;
            EventStore.Add(d);
            // Only creation counts as a happy moment, not edits.
            ProManager.OnHappyMoment();
            Close();
            Host.Toast(L.F("TOAST_CREATED", d.Title));
            return;
        }
        // Das alte Bild geht, wenn es ersetzt wurde und kein anderer Zähler es nutzt.
        if (_original?.Image != null && _original.Image != d.Image
            && !EventStore.Events.Any(x => x.Id != d.Id && x.Image == _original.Image))
        {
            var old = _original.Image;
            try
            {
                var images = Path.Combine(FileSystem.AppDataDirectory, "images");
                if (old.StartsWith(images, StringComparison.OrdinalIgnoreCase) && File.Exists(old)) File.Delete(old);
            }
            catch { }
        }
        // The edited copy is stored; d has the same id as _original because Clone was called with
        // fresh false.
        EventStore.Update(d);
        Close();
        Host.Toast(L.T("TOAST_SAVED"));
    }

    void CancelEdit() => Close();

    /// <summary>Schließen gibt die angelegten (noch nicht gesicherten) Bilder wieder frei.</summary>
    public override void Close()
    {
        if (!IsOpen) return;
        // Save stores the event before calling Close, so the stored list that DeleteIfTemporary
        // consults can already contain the saved image; after Cancel an unsaved copied photo is
        // deleted.
        DeleteIfTemporary(_draft.Image);
        base.Close();
    }

    /// <summary>
    /// Die Höhe folgt dem Fenster, zwischen 200 und 900 Pixeln. Bleiben unter 420 Pixel Platz, rückt
    /// Löschen in eine zweite Zeile der Fußzeile.
    /// </summary>
    public override void SetSize(double width, double height)
    {
        base.SetSize(width, height);
        // Example: height 1000 with vertical padding 40 gives min(960, 900) = 900; height 150
        // gives max(200, 110) = 200.
        Sheet.HeightRequest = Math.Max(200, Math.Min(height - Padding.VerticalThickness, 900));
        // 48 is the footer's padding of 24 on each side: a sheet width of 460 leaves 412, which is
        // narrow.
        var narrow = SheetWidth - 48 < 420;
        if (narrow == _narrowFooter) return;
        _narrowFooter = narrow;
        // The columns are cleared and rebuilt, and each button is placed again by row, column and
        // span.
        _buttons.ColumnDefinitions.Clear();
        if (narrow)
        {
            // Schmal: Abbrechen und Speichern nebeneinander, Löschen darunter über die ganze Breite.
            _buttons.ColumnDefinitions.Add(new(GridLength.Star));
            _buttons.ColumnDefinitions.Add(new(GridLength.Star));
            Place(_cancel, 0, 0, 1);
            Place(_save, 0, 1, 1);
            Place(_delete, 1, 0, 2);
            _delete.Margin = new Thickness(0, 8, 0, 0);
            return;
        }
        // Wide: einheitlich eine Reihe gleicher Abstände — Löschen (links, nur beim Bearbeiten) · Abbrechen · Speichern (rechts).
        foreach (var w in new GridLength[] { GridLength.Auto, GridLength.Star, GridLength.Auto, GridLength.Auto })
            _buttons.ColumnDefinitions.Add(new ColumnDefinition(w));
        // The wide layout restores the constructor's grid, with the star column pushing Cancel and
        // Save to the right.
        Place(_delete, 0, 0, 1);
        Place(_cancel, 0, 2, 1);
        Place(_save, 0, 3, 1);
        _delete.Margin = new Thickness(0);
    }

    static void Place(View v, int row, int column, int span)
    {
        // All three values are set each time, so a span left over from the narrow layout is reset.
        Grid.SetRow(v, row); Grid.SetColumn(v, column); Grid.SetColumnSpan(v, span);
    }
}

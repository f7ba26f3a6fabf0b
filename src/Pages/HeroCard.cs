/*
 * Shows one event as a featured card. Bind decides whether the whole control tree must be rebuilt
 * or only refreshed, Build creates every label, the tile row, the progress bar and, on wide
 * layouts, a date badge, and Tick rewrites their contents from the current time. The fields keep
 * the controls made by Build so Tick can update them in place, and Tick does nothing until Build
 * has run for a non-null event. Tile sizing depends on both the width passed to Bind and how many
 * tile values Tick produces, so `_tileCount = -1` forces a resize on the next Tick.
 */
using Until.Models;
using Until.Services;

namespace Until.Pages;

/// <summary>The featured card: one event with its live countdown tiles.</summary>
public sealed class HeroCard : ContentView
{
    /// <summary>
    /// Called with the bound event when the open button is tapped; the handlers read `_event` at
    /// tap time rather than the event captured during Build.
    /// </summary>
    readonly Action<CountEvent> _open;

    CountEvent? _event;
    Grid _bg = null!;
    Label _title = null!, _date = null!, _rel = null!, _repeat = null!, _turns = null!, _percent = null!, _today = null!, _emoji = null!;
    ProgressBar _bar = null!;
    TileRow _tiles = null!;
    Grid _progressRow = null!;
    Label? _badgeMonth, _badgeDay, _badgeWeekday, _badgeYear;
    bool _compact, _wide;
    /// <summary>
    /// Fingerprint of the last built event plus layout flags and language; empty while nothing is
    /// bound, so any event then triggers a build.
    /// </summary>
    string _boundKey = "";
    /// <summary>
    /// Last width seen by Bind, used by SizeTiles.
    /// </summary>
    double _width = 900;
    /// <summary>
    /// Tile count the row was last sized for; -1 means the next Tick must call SizeTiles.
    /// </summary>
    int _tileCount = -1;

    public HeroCard(Action<CountEvent> open) => _open = open;

    public CountEvent? Event => _event;

    /// <summary>Fills the card for <paramref name="e"/>; an existing event with a changed identity
    /// rebuilds, while a refresh of the same one only updates text and bars.</summary>
    public void Bind(CountEvent? e, DateTime now, double width)
    {
        // Width 500 is compact, 1000 is wide, and 700 is neither, which gives regular padding with
        // no badge.
        bool compact = width < 600, wide = width >= 940;
        // A width change of more than half a unit only invalidates the tile sizing, so a resize
        // without a rebuild still refits the tiles on the next Tick.
        if (Math.Abs(width - _width) > 0.5) { _width = width; _tileCount = -1; }
        // A null event empties and hides the card, and the key is cleared so the next event is
        // always rebuilt.
        if (e == null)
        {
            _event = null;
            _boundKey = "";
            Content = null;
            IsVisible = false;
            return;
        }
        IsVisible = true;

        // Only properties that shape the built controls go into the key, along with the layout
        // flags and `L.Code`; the date is absent because Tick redraws it.
        string key = e.Id + "|" + e.Title + "|" + e.Emoji + "|" + e.Gradient + "|" + e.Image + "|" + e.Pinned + "|" + e.Repeat + "|" + e.Holiday + "|" + compact + "|" + wide + "|" + L.Code;
        // A different instance with an identical key also rebuilds, so `_event` always holds the
        // object most recently passed.
        if (key != _boundKey || !ReferenceEquals(e, _event))
        {
            _event = e;
            _boundKey = key;
            _compact = compact;
            _wide = wide;
            _tileCount = -1;
            Build(e);
        }
        // Runs after every Bind, so a freshly built card shows its values at once.
        Tick(now);
    }

    void Build(CountEvent e)
    {
        Ink ink = Ink.For(e);

        _bg = new Grid();
        // The out image is discarded; only the grid's background setup is used.
        Ui.ApplyEventBackground(_bg, e, out Image _);

        // Must match the padding in SizeTiles, which subtracts it from the width.
        double pad = _compact ? 18 : 28;
        var stack = new Grid
        {
            Padding = new Thickness(pad, pad - 4, pad, pad - 6),
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
            },
            RowSpacing = 14,
        };

        // Three columns: emoji, title and metadata, open button.
        var head = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            ColumnSpacing = _compact ? 10 : 14,
        };

        _emoji = new Label
        {
            Text = e.Emoji,
            FontSize = _compact ? 32 : 40,
            VerticalOptions = LayoutOptions.Center,
        };
        head.Add(_emoji, 0, 0);

        var text = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };

        var titleRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            ColumnSpacing = 8,
        };
        _title = new Label
        {
            AutomationId = "Hero_Title",
            Text = EventText.DisplayTitle(e),
            FontSize = _compact ? 20 : 26,
            FontAttributes = FontAttributes.Bold,
            TextColor = ink.Text,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 2,
        };
        titleRow.Add(_title, 0, 0);
        // The pin exists only for pinned events; because `Pinned` is part of the key, toggling it
        // rebuilds the card.
        if (e.Pinned)
        {
            var pin = Ui.Glyph(Theme.GPin, 14, ink.Muted);
            pin.VerticalOptions = LayoutOptions.Start;
            pin.Margin = new Thickness(0, _compact ? 6 : 9, 0, 0);
            titleRow.Add(pin, 1, 0);
        }
        text.Add(titleRow);

        _date = new Label { AutomationId = "Hero_Date", FontSize = 14, TextColor = ink.Muted, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1 };
        // Hidden until Tick finds a date distance to show.
        _rel = new Label { AutomationId = "Hero_InDays", FontSize = 14, TextColor = ink.Muted, IsVisible = false, LineBreakMode = LineBreakMode.WordWrap };
        // Set once here, since a change to `Repeat` alters the key and rebuilds.
        _repeat = new Label
        {
            FontSize = 14,
            TextColor = ink.Muted,
            IsVisible = Countdown.Repeats(e),
            Text = "· " + Fmt.RepeatText(e),
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
        };
        var meta = Ui.Row(6, 2);
        meta.Add(_date);
        meta.Add(_rel);
        meta.Add(_repeat);
        text.Add(meta);

        head.Add(text, 1, 0);

        Button open;
        // Compact cards use an icon button whose chevron flips for right-to-left languages; both
        // variants get an accessible description naming the event.
        if (_compact)
        {
            open = Ui.Icon("Hero_Open", L.IsRtl ? Theme.GChevronLeft : Theme.GChevronRight,
                L.F("ACT_OPEN_NAMED", EventText.DisplayTitle(e)), () => { if (_event != null) _open(_event); }, ink.IconButtonStyle, L.T("ACT_OPEN"));
        }
        else
        {
            open = Ui.Glass("Hero_Open", L.T("ACT_OPEN"), () => { if (_event != null) _open(_event); });
            open.Style = Theme.S(ink.ButtonStyle);
            SemanticProperties.SetDescription(open, L.F("ACT_OPEN_NAMED", EventText.DisplayTitle(e)));
        }
        open.VerticalOptions = LayoutOptions.Start;
        head.Add(open, 2, 0);

        stack.Add(head, 0, 0);

        // Tiles and the "today" label share one cell, and Tick shows only one of them.
        var countdown = new Grid();
        _tiles = new TileRow("Hero_", _compact ? 30 : 42, 12, _compact ? 64 : 86, true, false, 10);
        _tiles.SetInk(ink);
        countdown.Add(_tiles);
        _today = new Label { Text = L.T("TODAY_BANG"), FontSize = _compact ? 30 : 40, FontAttributes = FontAttributes.Bold, TextColor = ink.Text, IsVisible = false };
        countdown.Add(_today);
        stack.Add(countdown, 0, 1);

        _turns = new Label { AutomationId = "Hero_Turns", FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = ink.Text };
        stack.Add(_turns, 0, 2);

        _progressRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            ColumnSpacing = 12,
        };
        _bar = new ProgressBar { AutomationId = "Hero_Progress", ProgressColor = ink.Fill, BackgroundColor = ink.Track, HeightRequest = 6, VerticalOptions = LayoutOptions.Center };
        _percent = new Label { AutomationId = "Hero_Percent", FontSize = 13, TextColor = ink.Muted, VerticalOptions = LayoutOptions.Center };
        _progressRow.Add(_bar, 0, 0);
        _progressRow.Add(_percent, 1, 0);
        stack.Add(_progressRow, 0, 3);

        // Badge labels exist only in the wide layout, and Tick uses `_badgeDay != null` to tell
        // whether to fill them.
        if (_wide)
        {
            var grid = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } } };
            grid.Add(stack, 0, 0);

            _badgeMonth = new Label { FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = ink.Text, HorizontalOptions = LayoutOptions.Center, CharacterSpacing = 2 };
            _badgeDay = new Label { FontFamily = Theme.NumFont, FontSize = 64, FontAttributes = FontAttributes.Bold, TextColor = ink.Text, HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0, -6, 0, -4) };
            _badgeWeekday = new Label { FontSize = 15, TextColor = ink.Text, HorizontalOptions = LayoutOptions.Center };
            _badgeYear = new Label { FontSize = 13, TextColor = ink.Muted, HorizontalOptions = LayoutOptions.Center };

            var badge = new Border
            {
                BackgroundColor = ink.Tile,
                StrokeThickness = 0,
                StrokeShape = Theme.Round(18),
                Padding = new Thickness(26, 16),
                MinimumWidthRequest = 150,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 64, 28, 28),
                InputTransparent = true,
                Content = new VerticalStackLayout
                {
                    Spacing = 0,
                    Children = { _badgeMonth, _badgeDay, _badgeWeekday, _badgeYear },
                },
            };
            grid.Add(badge, 1, 0);

            _bg.Add(grid);
        }
        else
        {
            // Cleared so that after a rebuild from wide to narrow, Tick no longer writes to
            // detached labels.
            _badgeYear = _badgeMonth = _badgeDay = _badgeWeekday = null;
            _bg.Add(stack);
        }

        Content = new Border
        {
            Style = Theme.S("GradientBorder"),
            StrokeShape = Theme.Round(22),
            Content = _bg,
        };
    }

    void SizeTiles()
    {
        if (_tiles == null) return;
        double pad = _compact ? 18 : 28;
        // Available width is the card minus padding on both sides, minus 210 for the badge column
        // when wide; at width 1000 wide that gives 1000 − 56 − 210 = 734.
        _tiles.FitTo(_width - 2 * pad - (_wide ? 210 : 0), _tileCount, 44, 96);
    }

    /// <summary>Updates the per-second parts: the tiles, the day badge and the progress bar.</summary>
    public void Tick(DateTime now)
    {
        var e = _event;
        // Guards calls made before any Build or after unbinding.
        if (e == null || _tiles == null) return;

        Moment m = DateMath.At(e, now);

        string date = Fmt.DateOf(e, m.Target);
        // Each text is assigned only when it differs, so a per-second call leaves unchanged labels
        // alone.
        if (_date.Text != date) _date.Text = date;
        var dist = EventText.DateDistance(m, now);
        _rel.IsVisible = dist != null;
        if (dist != null) { string rel = "· " + dist; if (_rel.Text != rel) _rel.Text = rel; }

        if (_badgeDay != null)
        {
            var c = Fmt.Culture;
            DateTime t = m.Target;
            // Abbreviated month for the badge, uppercased in the app culture with any trailing
            // period removed.
            string month = t.ToString("MMM", c).TrimEnd('.').ToUpper(c);
            if (_badgeMonth!.Text != month) _badgeMonth.Text = month;
            // `%d` forces the custom day specifier, giving the day without a leading zero; a bare
            // "d" would be the short date pattern.
            string day = t.ToString("%d", c);
            if (_badgeDay.Text != day) _badgeDay.Text = day;
            string week = t.ToString("dddd", c);
            if (_badgeWeekday!.Text != week) _badgeWeekday.Text = week;
            // All-day events show the year under the weekday, and timed events show the time
            // instead.
            string year = e.AllDay ? t.ToString("yyyy", c) : Fmt.Time(t);
            if (_badgeYear!.Text != year) _badgeYear.Text = year;
        }

        _today.IsVisible = m.IsToday;
        _tiles.IsVisible = !m.IsToday;
        // On the day itself, no tile values are computed.
        if (!m.IsToday)
        {
            List<TileValue> values = Countdown.For(m, now, Settings.Units, Settings.ShowSeconds);
            // A change in tile count, for example when seconds are switched on, resizes the row
            // before the new values go in.
            if (values.Count != _tileCount) { _tileCount = values.Count; SizeTiles(); }
            _tiles.Update(values);
        }

        // Anniversary line for events with a `SinceYear` and a positive turn count; for past
        // events it is replaced below by the since line.
        string? since = e.SinceYear != null && m.Turns is int turns && turns > 0 ? Fmt.Turns(e, turns) : null;
        if (m.Past) since = EventText.SinceLine(m, now);
        _turns.IsVisible = since != null;
        if (since != null && _turns.Text != since) _turns.Text = since;

        // The bar is hidden once the event has passed, but it is still updated below.
        _progressRow.IsVisible = !m.Past;

        // On the day, progress is forced to full regardless of `m.Progress`.
        double p = m.IsToday ? 1.0 : m.Progress;
        // Changes smaller than 0.0002 are skipped to avoid redundant bar updates.
        if (Math.Abs(_bar.Progress - p) > 0.0002) _bar.Progress = p;
        string percent = m.IsToday ? L.T("CAP_ITS_THE_DAY") : L.F("PERCENT_OF_WAIT", Fmt.Percent(p));
        if (_percent.Text != percent) _percent.Text = percent;
    }
}

/*
 * Builds the card for one event and keeps its texts current. The constructor computes an
 * EventState through EventText.State, lays out the tile, a full-size tap button and the edit and
 * delete icons, then runs Apply once. After that, the caller passes the current time to Tick,
 * which recomputes the state, writes only the values that changed and reports when the event turns
 * into today. EventText turns an event and a time into the card strings, the copy text, the
 * "since" line and the spoken description, all from DateMath.At and Countdown results.
 */
using Until.Models;
using Until.Services;

namespace Until.Pages;

/// <summary>
/// One event on the main screen: a tile with its emoji, title, time left or
/// elapsed, the date, a progress bar, and edit/delete controls.
/// <see cref="Tick"/> refreshes the texts in place.
/// </summary>
public sealed class EventCard : Grid
{
    /// <summary>
    /// Created once in the constructor and rewritten only by Apply.
    /// </summary>
    private readonly Label _prefix, _main, _caption, _date, _title;
    private readonly HorizontalStackLayout _lead;
    private readonly ProgressBar _bar;
    private readonly Button _open;
    /// <summary>
    /// Whether the last computed state was today; Tick compares against it to detect the
    /// transition.
    /// </summary>
    private bool _wasToday;

    public CountEvent Event { get; }
    /// <summary>
    /// Used only to build the AutomationId of the open, edit and delete buttons.
    /// </summary>
    public int Index { get; }

    // Prefix and main text last applied, so unchanged updates are skipped.
    private string _lastMain = "";

    public EventCard(CountEvent e, int index, DateTime now,
                     Action open, Action edit, Action delete)
    {
        Event = e;
        Index = index;
        HeightRequest = 184;

        // The first state is computed here to seed _wasToday, so a card created on the day itself
        // does not pulse on its first Tick.
        var s = EventText.State(e, now);
        _wasToday = s.M.IsToday;

        var ink = Ink.For(e);

        var card = new Grid();
        Ui.ApplyEventBackground(card, e, out _);

        var tile = new Grid { Padding = new Thickness(16, 14, 16, 14) };
        tile.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        tile.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        tile.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        tile.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        tile.RowSpacing = 4;
        // The tile ignores touches, so taps fall through to the _open overlay button added later
        // on top of it.
        tile.InputTransparent = true;
        tile.CascadeInputTransparent = true;

        var lead = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
        lead.Add(new Label { Text = e.Emoji, FontSize = 26, VerticalOptions = LayoutOptions.Center });
        if (Countdown.Repeats(e)) lead.Add(Ui.Glyph(Theme.GRepeat, 13, ink.Muted));
        if (e.Pinned) lead.Add(Ui.Glyph(Theme.GPin, 13, ink.Muted));
        tile.Add(lead, 0, 0);

        _title = new Label
        {
            Text = EventText.DisplayTitle(e),
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = ink.Text,
            VerticalOptions = LayoutOptions.End,
            MaxLines = 2,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        tile.Add(_title, 0, 1);

        _main = new Label
        {
            FontFamily = Theme.NumFont,
            FontAttributes = FontAttributes.Bold,
            TextColor = ink.Text,
            VerticalOptions = LayoutOptions.End,
            LineBreakMode = LineBreakMode.NoWrap,
        };
        _caption = new Label
        {
            FontSize = 13,
            TextColor = ink.Muted,
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 0, 0, 5),
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
        };
        _prefix = new Label
        {
            FontSize = 13,
            TextColor = ink.Muted,
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 0, 0, 5),
            LineBreakMode = LineBreakMode.NoWrap,
            IsVisible = false,
        };
        _lead = new HorizontalStackLayout { Spacing = 6, VerticalOptions = LayoutOptions.End };
        _lead.Children.Add(_prefix);
        _lead.Children.Add(_main);

        // Time and caption side by side; the caption truncates to one line.
        var timeRow = new Grid { ColumnSpacing = 8 };
        timeRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        timeRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        timeRow.Add(_lead, 0, 0);
        timeRow.Add(_caption, 1, 0);
        tile.Add(timeRow, 0, 2);

        _date = new Label
        {
            FontSize = 12,
            TextColor = ink.Muted,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
        };
        _bar = new ProgressBar { ProgressColor = ink.Fill, BackgroundColor = ink.Track, HeightRequest = 4, Margin = new Thickness(0, 6, 0, 0) };
        var foot = new VerticalStackLayout { Spacing = 0 };
        foot.Children.Add(_date);
        foot.Children.Add(_bar);
        tile.Add(foot, 0, 3);

        card.Add(tile);
        var border = new Border { Style = Theme.S("GradientBorder"), Content = card };
        // Children are stacked in the order they are added: the border at the bottom, the open
        // overlay above it and the action icons last, so edit and delete get their taps before the
        // overlay does.
        Add(border);

        _open = new Button
        {
            Style = Theme.S("OverlayButton"),
            AutomationId = "Card_Open_" + index,
            CornerRadius = 18,
        };
        // Ui.Invoked is called on the button before the open callback runs through Ui.Safe.
        _open.Clicked += (_, _) => { Ui.Invoked(_open); Ui.Safe(open); };
        Add(_open);

        var actions = new HorizontalStackLayout
        {
            Spacing = 6,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 10, 10, 0),
        };
        var title = EventText.DisplayTitle(e);
        actions.Add(Ui.Icon("Card_Edit_" + index, Theme.GEdit, L.F("ACT_EDIT_NAMED", title), edit, ink.IconButtonStyle, L.T("ACT_EDIT")));
        actions.Add(Ui.Icon("Card_Del_" + index, Theme.GDelete, L.F("ACT_DELETE_NAMED", title), delete, ink.IconButtonStyle, L.T("ACT_DELETE")));
        Add(actions);

        Apply(s);
    }

    private void Apply(EventState s)
    {
        // The prefix and main text are compared as one joined key, so the font size and spacing
        // are recomputed only when either one changes.
        if (_lastMain != s.Prefix + "|" + s.Main)
        {
            _lastMain = s.Prefix + "|" + s.Main;
            var pre = s.Prefix.Trim();
            _prefix.Text = pre;
            _prefix.IsVisible = pre.Length > 0;
            // A prefix that ends in a space gets the normal 6 gap, and one glued to the number
            // gets 1. For example, "in " is trimmed to "in" but gets spacing 6.
            _lead.Spacing = pre.Length > 0 && !char.IsWhiteSpace(s.Prefix[^1]) ? 1 : 6;
            _main.Text = s.Main;
            // Short texts with digits (a count or a clock) get the large size;
            // everything else the smaller one.
            _main.FontSize = !s.M.IsToday && s.Main.Length <= 9 && s.Main.Any(char.IsDigit)
                ? 34 : 24;
        }
        if (_caption.Text != s.Caption) _caption.Text = s.Caption;

        // When there is a turns text, it is appended after the date with a middle dot.
        var date = s.Turns is { } y ? s.Date + " · " + y : s.Date;
        if (_date.Text != date) _date.Text = date;

        // The bar is shown full once the event is today or past. Otherwise it follows the computed
        // progress, and changes under 0.0005 are skipped to avoid redundant layout.
        var p = s.M.Past || s.M.IsToday ? 1d : s.Progress;
        if (Math.Abs(_bar.Progress - p) > 0.0005) _bar.Progress = p;

        var label = EventText.Describe(Event, s);
        // The overlay's accessible description is rewritten only when the spoken text changes.
        if (SemanticProperties.GetDescription(_open) != label) SemanticProperties.SetDescription(_open, label);
    }

    /// <summary>
    /// Recompute and apply; returns whether the event has just become today,
    /// in which case the card also pulses once.
    /// </summary>
    public bool Tick(DateTime now)
    {
        var s = EventText.State(Event, now);
        Apply(s);
        // True only on the tick where the state goes from not-today to today. Later ticks on the
        // same day return false.
        var arrived = s.M.IsToday && !_wasToday;
        _wasToday = s.M.IsToday;

        // The continuation of ScaleTo may run off the UI thread, so scaling back to 1 is posted to
        // the main thread.
        if (arrived)
            _ = this.ScaleTo(1.04, 160).ContinueWith(_ =>
                MainThread.BeginInvokeOnMainThread(() => this.ScaleTo(1, 220)));

        return arrived;
    }
}

/// <summary>Everything a card presents.</summary>
public sealed record EventState(
    Moment M,
    string Main,
    string Caption,
    bool Ticking,
    string Date,
    double Progress,
    string Turns,
    string Prefix = "");

/// <summary>The strings for one event.</summary>
public static class EventText
{
    public static EventState State(CountEvent e, DateTime now)
    {
        var m = DateMath.At(e, now);
        string main, caption;
        var prefix = "";
        var ticking = false;

        // Checked first, so a today event never shows a countdown or a count-up.
        if (m.IsToday)
        {
            main = L.T("TODAY_BANG");
            caption = e.AllDay ? L.T("CAP_ITS_THE_DAY") : L.T("CAP_HAPPENING_NOW");
        }
        else if (m.Past)
        {
            // With Settings.DayOne, a past event is shown as a day number instead of days ago.
            if (Settings.DayOne)
            {
                main = L.F("DAY_N", Fmt.Number(Countdown.DayNumber(m, now, true)));
                caption = L.T("CAP_COUNTING_UP");
            }
            else
            {
                var days = Countdown.CardDays(m, now);
                // A past event less than a card day ago falls through to a running clock of the
                // elapsed time.
                if (days > 0) { main = Fmt.Number(days); caption = L.P("CAP_DAYS_AGO", days); }
                else
                {
                    var ago = now - m.Target;
                    // The elapsed time is floored to whole seconds so the clock shows no fraction.
                    main = Fmt.Clock(TimeSpan.FromSeconds(Math.Floor(ago.TotalSeconds)));
                    caption = L.T("CAP_AGO");
                    ticking = true;
                }
            }
        }
        else if (m.Remaining < TimeSpan.FromDays(1)) { main = Fmt.Clock(m.Remaining); caption = L.T("CAP_TO_GO"); ticking = true; }
        else
        {
            var days = Countdown.CardDays(m, now);
            // The plural "in N days" text is split around the number when the language provides a
            // split. Given prefix "in " and suffix " days", the text "in 12 days" yields the
            // prefix "in ", the main "12" and the caption "days".
            if (days >= 2 && L.PSplit("REL_IN_DAYS", days) is { } split)
            {
                var full = L.P("REL_IN_DAYS", days);
                prefix = split.Prefix;
                main = full[split.Prefix.Length..(full.Length - split.Suffix.Length)];
                caption = split.Suffix.Trim();
            }
            else
            {
                // Also used for one day left, and for languages whose text cannot be split.
                main = Fmt.InDays(days);
                caption = "";
            }
        }

        // A turns text is produced only when the event has a SinceYear and a positive turn count.
        var turns = e.SinceYear is not null
            && m.Turns is { } n && n > 0
            ? Fmt.Turns(e, n) : null;

        return new EventState(m, main, caption, ticking, Fmt.DateOf(e, m.Target), m.Progress, turns, prefix);
    }

    /// <summary>
    /// The time left as "in N days"; null for today, for past events, and when
    /// no whole day is left.
    /// </summary>
    public static string DateDistance(Moment m, DateTime now) =>
        !m.IsToday && !m.Past && Countdown.CardDays(m, now) is >= 1 and var n
            ? Fmt.InDays(n)
            : null;

    /// <summary>The text for copying an event.</summary>
    public static string CopyText(CountEvent e, DateTime now)
    {
        var m = DateMath.At(e, now);
        var date = Fmt.DateOf(e, m.Target);
        var title = e.Title;

        if (m.IsToday) return L.F("COPY_TODAY", title, date);
        if (m.Past)
        {
            // Shows whole days when at least one card day has passed. Otherwise it shows hours,
            // floored but never below 1, so 30 minutes ago gives 1 hour.
            var n = Countdown.CardDays(m, now);
            var since = n > 0 ? L.P("N_DAYS", n)
                : L.P("N_HOURS", Math.Max(1, (long)Math.Floor((now - m.Target).TotalHours)));
            return L.F("COPY_SINCE", since, title, date);
        }
        // Under one day left, the text is the span duration from Countdown.Span. Otherwise it is
        // the card day count.
        var (start, end) = Countdown.Span(m, now);
        var left = m.Remaining < TimeSpan.FromDays(1)
            ? Fmt.Duration(end - start, true)
            : L.P("N_DAYS", Countdown.CardDays(m, now));
        return L.F("COPY_UNTIL", left, title, date);
    }

    /// <summary>The "Since ..." line — days, or "Day N".</summary>
    public static string SinceLine(Moment m, DateTime now)
    {
        // Uses the same day-number rule as the past branch of State.
        if (Settings.DayOne) return L.F("DAY_N", Fmt.Number(Countdown.DayNumber(m, now, true)));

        var days = Countdown.CardDays(m, now);
        // Falls back to the "earlier today" text when no whole card day has passed.
        return days > 0 ? L.P("SINCE_N_DAYS", days) : L.T("SINCE_EARLIER_TODAY");
    }

    /// <summary>What a card says once about itself: title, status, and date.</summary>
    public static string Describe(CountEvent e, EventState s) =>
        string.Join(", ", new[] { e.Title, (s.Prefix + s.Main + " " + s.Caption).Trim(), s.Date }
            .Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>
    /// A blank or whitespace title is shown as the untitled text.
    /// </summary>
    public static string DisplayTitle(CountEvent e) => !string.IsNullOrWhiteSpace(e.Title) ? e.Title : L.T("UNTITLED");
}

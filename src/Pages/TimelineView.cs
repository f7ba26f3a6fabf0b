/*
 * Builds a scrollable timeline page. It lists upcoming event occurrences under month headings and,
 * for pro users, adds a section of past one-off events. Refresh sets the end of the window from
 * the pro flag: twelve months ahead for pro, FreeDays ahead otherwise. It gathers rows through
 * Upcoming and PastRows, and it rebuilds the list only when a signature of those rows, or the set
 * of event objects shown, has changed. BuildRow turns each row into a tappable card that opens the
 * event through the host page. SetWidth adjusts padding and column width independently of Refresh.
 */
using Until.Models;
using Until.Services;

namespace Until.Pages;

/// <summary>Everything going on, in date order.</summary>
public sealed class TimelineView : ContentView
{
    /// <summary>
    /// Free users see this many days ahead, and the same number is passed into the subtitle and
    /// empty-state texts.
    /// </summary>
    public const int FreeDays = 90;
    /// <summary>
    /// Caps the rows drawn for a non-holiday daily event so it cannot crowd out everything else.
    /// </summary>
    private const int DailyRows = 7;
    private readonly MainPage _host;
    private readonly VerticalStackLayout _stack, _list;
    private readonly Label _subtitle;
    private readonly ScrollView _scroll;
    /// <summary>
    /// A signature built in Refresh always contains separators, so it never equals this initial
    /// empty value and the first Refresh always builds.
    /// </summary>
    private string _signature = "";
    /// <summary>
    /// Compared by reference, so replacing an event object forces a rebuild even when its id and
    /// times are unchanged.
    /// </summary>
    private List<CountEvent> _shownEvents = new();

    /// <summary>
    /// Continues flags the last drawn row of a daily event when more occurrences follow it.
    /// </summary>
    private sealed record Row(CountEvent E, DateTime When, bool Past, bool Continues = false);

    public TimelineView(MainPage host)
    {
        _host = host;
        _stack = new VerticalStackLayout { Spacing = 18, Padding = new Thickness(32, 28, 32, 40) };
        var head = new VerticalStackLayout { Spacing = 2 };
        head.Add(Ui.Styled("PageTitle", L.T("NAV_TIMELINE")));
        _subtitle = Ui.Styled("MutedLabel");
        head.Add(_subtitle);
        _stack.Add(head);
        _list = new VerticalStackLayout { Spacing = 8, MaximumWidthRequest = 1000, HorizontalOptions = LayoutOptions.Start };
        _stack.Add(_list);
        _scroll = new ScrollView { Content = _stack, AutomationId = "Tl_List" };
        Content = _scroll;
    }

    private static List<Row> Upcoming(DateTime now, DateTime until)
    {
        var rows = new List<Row>();
        // Whole days in the window, rounded up and at least 1; a window of 90.5 days gives 91.
        int span = Math.Max(1, (int)Math.Ceiling((until - now).TotalDays));
        foreach (var e in EventStore.Events)
        {
            // One-off events that are already past are left to PastRows.
            if (!Countdown.Repeats(e) && DateMath.At(e, now).Past) continue;
            bool daily = e.Repeat == Repeat.Daily && string.IsNullOrEmpty(e.Holiday);
            // Daily events get 7 rows and other repeats get 60. Weekly events get span/7+2, so a
            // 91-day span gives 15.
            int cap = daily ? DailyRows : e.Repeat == Repeat.Weekly ? span / 7 + 2 : 60;
            // Daily events request one extra occurrence so that occ.Count > cap shows whether more
            // follow the last drawn row.
            var occ = Countdown.Occurrences(e, now, cap + (daily ? 1 : 0)).ToList();
            for (int i = 0; i < occ.Count && i < cap; i++)
            {
                // All-day occurrences keep only their date, so they sort and display at midnight.
                var when = e.AllDay ? occ[i].Date : occ[i];
                // Stops at the first occurrence at or after until, and the rest of the list is not
                // examined.
                if (when >= until) break;
                rows.Add(new Row(e, when, false, daily && i == cap - 1 && occ.Count > cap));
            }
        }
        rows.Sort((a, b) => a.When.CompareTo(b.When));
        // Sorted ascending before the 400-row cap, so the cap drops the latest rows.
        return rows.Take(400).ToList();
    }

    private static List<Row> PastRows(DateTime now)
    {
        var rows = new List<Row>();
        foreach (var e in EventStore.Events)
        {
            if (Countdown.Repeats(e)) continue;
            var m = DateMath.At(e, now);
            if (m.Past) rows.Add(new Row(e, m.Target, true));
        }
        // Newest first, so the 200-row cap keeps the most recent past events.
        rows.Sort((a, b) => b.When.CompareTo(a.When));
        return rows.Take(200).ToList();
    }

    public void Refresh(bool force = false)
    {
        DateTime now = DateTime.Now;
        bool pro = ProManager.IsPro;
        // Both ends are midnight plus one day past the nominal span, so the whole last day is
        // included.
        DateTime until = pro ? now.Date.AddMonths(12).AddDays(1) : now.Date.AddDays(FreeDays + 1);
        var rows = Upcoming(now, until);
        var past = pro ? PastRows(now) : new List<Row>();
        // The key covers the plan, today's date, the language and every row's id and time, so a
        // change in any of them triggers a rebuild.
        string sig = pro + "|" + now.Date.Ticks + "|" + L.Code + "|" +
                     string.Join(",", rows.Select(r => r.E.Id + r.When.Ticks)) + "|" +
                     string.Join(",", past.Select(r => r.E.Id + r.When.Ticks));
        // Distinct events in display order, checked alongside the signature below.
        var shown = rows.Concat(past).Select(r => r.E).Distinct().ToList();
        if (!force && sig == _signature && shown.Count == _shownEvents.Count &&
            shown.Zip(_shownEvents).All(p => ReferenceEquals(p.First, p.Second))) return;
        _signature = sig;
        _shownEvents = shown;
        _subtitle.Text = pro ? L.T("TL_SUB_PRO") : L.P("TL_SUB_FREE", FreeDays);
        _list.Children.Clear();
        int n = 0;
        // The empty card is still followed by the pro button for free users.
        if (rows.Count == 0)
        {
            var none = new VerticalStackLayout { Spacing = 6 };
            none.Children.Add(Ui.Text(L.T("TL_EMPTY_TITLE"), 16, null, true, "Tl_Empty"));
            none.Children.Add(Ui.Styled("MutedLabel", pro ? L.T("TL_EMPTY_TEXT_PRO") : L.P("TL_EMPTY_TEXT", FreeDays)));
            _list.Add(Ui.Card(none, 20));
        }
        var cal = Fmt.Culture.Calendar;
        int month = -1;
        foreach (var row in rows)
        {
            // Year times 100 plus month gives one key per month of the culture's calendar, and a
            // change of key starts a new heading.
            int key = cal.GetYear(row.When) * 100 + cal.GetMonth(row.When);
            if (key != month)
            {
                month = key;
                var h = Ui.Styled("SectionTitle", Cap(Fmt.MonthYear(row.When)));
                // The first heading gets no top margin, and later ones are spaced from the
                // previous month.
                h.Margin = new Thickness(2, _list.Children.Count == 0 ? 0 : 14, 0, 2);
                _list.Add(h);
            }
            // n keeps counting through the past section, so every row gets a distinct automation
            // id.
            _list.Add(BuildRow(row, now, n++));
        }
        if (!pro)
        {
            var more = Ui.WithProBadge(
                Ui.Secondary("Tl_More", L.T("TL_MORE"), () => _host.ShowPro("PRO_REASON_TIMELINE")), out _);
            more.Margin = new Thickness(0, 12, 0, 0);
            _list.Add(more);
        }
        if (pro && past.Count > 0)
        {
            var h = Ui.Styled("SectionTitle", L.T("TL_PAST"));
            h.Margin = new Thickness(2, 20, 0, 2);
            _list.Add(h);
            foreach (var row in past) _list.Add(BuildRow(row, now, n++));
        }
    }

    /// <summary>
    /// Upper-cases only the first character, using the display culture, and returns an empty string
    /// unchanged.
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpper(s[0], Fmt.Culture) + s[1..];

    private View BuildRow(Row r, DateTime now, int index)
    {
        var e = r.E;
        var ink = Ink.ForGradient(e.Gradient);
        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 14, Padding = new Thickness(14, 10), MinimumHeightRequest = 56 };
        var tiny = new Border { WidthRequest = 50, HeightRequest = 50, VerticalOptions = LayoutOptions.Center, StrokeThickness = 0, Background = Palette.Brush(e.Gradient), StrokeShape = Theme.Round(10) };
        var inner = new VerticalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center };
        inner.Children.Add(new Label { Text = r.When.ToString("%d", Fmt.Culture), FontFamily = Theme.NumFont, FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = ink.Text, HorizontalOptions = LayoutOptions.Center });
        inner.Children.Add(new Label { Text = Fmt.WeekdayShort(r.When), FontSize = 11, TextColor = ink.Muted, HorizontalOptions = LayoutOptions.Center });
        tiny.Content = inner;
        grid.Add(tiny, 0, 0);
        grid.Add(new Label { Text = e.Emoji, FontSize = 22, VerticalOptions = LayoutOptions.Center }, 1, 0);
        var text = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center };
        text.Add(new Label { Text = EventText.DisplayTitle(e), FontSize = 15, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.TailTruncation });
        string when = Fmt.DateOf(e, r.When);
        if (r.Continues) when += " · " + L.T("TL_DAILY_ONWARDS");
        else if (Countdown.Repeats(e)) when += " · " + Fmt.RepeatText(e);
        // The anniversary count is appended only when the occurrence year is after SinceYear.
        if (e.SinceYear is int s && r.When.Year - s > 0) when += " · " + Fmt.Turns(e, r.When.Year - s);
        text.Add(new Label { Text = when, Style = Theme.S("CaptionLabel"), LineBreakMode = LineBreakMode.TailTruncation });
        grid.Add(text, 2, 0);
        string rel;
        if (r.Past) rel = Fmt.AgoDays(DateMath.CalendarDays(r.When, now));
        else
        {
            int d = DateMath.CalendarDays(now, r.When);
            // A timed event later today shows its clock time, and every other case shows a day
            // count.
            rel = d == 0 && !e.AllDay && r.When > now ? L.F("REL_AT_TIME", Fmt.Time(r.When)) : Fmt.InDays(d);
        }
        grid.Add(new Label { Text = rel, Style = Theme.S("MutedLabel"), VerticalOptions = LayoutOptions.Center }, 3, 0);
        var card = new Border { Style = Theme.S("RowBorder"), Content = grid };
        // The row's title, date and relative text together form its accessible description.
        return Ui.Hit(card, "Tl_Row_" + index, EventText.DisplayTitle(e) + ", " + Fmt.DateOf(e, r.When) + ", " + rel,
            () => _host.OpenDetail(e), 12);
    }

    /// <summary>On a phone the page is single column and full width; on a desktop
    /// it stays in a 1000pt column so a row is still a row and not a billboard.</summary>
    public void SetWidth(double width)
    {
        // Below 600 points the page uses phone padding.
        bool narrow = width < 600;
        double pad = narrow ? 16 : 32;
        _stack.Padding = new Thickness(pad, narrow ? 16 : 28, pad, 40);
        // Clamped to 200–1000. A width of 1400 gives 1000, and a width of 300 with 16 padding
        // gives 268.
        _list.WidthRequest = Math.Max(200, Math.Min(1000, width - 2 * pad));
    }
}

using Microsoft.Maui.Controls.Shapes;
using Until.Models;
using Until.Services;

namespace Until.Pages;

/// <summary>
/// All the upcoming holidays, soonest first, each showing its emoji, name, date
/// and days away. Holidays not yet added get an add button; added ones show as
/// added and open their event on click. Built once, rebuilt only when something
/// changed.
/// </summary>
public sealed class HolidaysView : ContentView
{
    readonly MainPage _host;
    readonly VerticalStackLayout _stack;
    readonly VerticalStackLayout _list;
    string _signature = ""; // (today, language, the next-date/added-state of each holiday)

    public HolidaysView(MainPage host)
    {
        _host = host;

        _stack = new VerticalStackLayout { Spacing = 18, Padding = new Thickness(32, 28, 32, 40) };

        var head = new VerticalStackLayout { Spacing = 2 };
        head.Add(Ui.Styled("PageTitle", L.T("NAV_HOLIDAYS")));
        head.Add(Ui.Styled("MutedLabel", L.T("HO_SUBTITLE")));
        _stack.Add(head);

        // The rows stack at natural width, capped so a wide window doesn't
        // stretch them.
        _list = new VerticalStackLayout { Spacing = 8, MaximumWidthRequest = 1000, HorizontalOptions = LayoutOptions.Start };
        _stack.Add(_list);

        Content = new ScrollView { Content = _stack };
    }

    /// <summary>The holiday's own event, if one has been added — matched first by
    /// its linked Holiday key, then by being a yearly holiday event with no key
    /// on the same month and day.</summary>
    public static CountEvent Added(Holiday h, DateTime today)
    {
        // A linked key wins over a date match, so an event tied to this holiday is found even if
        // its date was moved.
        foreach (var e in EventStore.Events) if (e.Holiday == h.Key) return e;
        // Only fixed-date holidays fall back to matching by month and day; a floating holiday's
        // day shifts each year, so a plain yearly event on one year's date would match the wrong
        // year.
        if (!h.FixedDate) return null; // floating holidays aren't matched by plain events
        var next = h.Next(today);
        if (next is null) return null;
        return EventStore.Events.FirstOrDefault(e => e.Category == Category.Holiday
            && e.Repeat == Repeat.Yearly && string.IsNullOrEmpty(e.Holiday)
            && e.Date.Month == next.Value.Month && e.Date.Day == next.Value.Day);
    }

    public void Refresh(bool force = false)
    {
        var now = DateTime.Now;
        var today = now.Date;

        // The rows in display order — holidays with a next date, soonest first —
        // with each one's next date and (if added) its own event.
        var rows = Holidays.All
            .Select(h => (holiday: h, next: h.Next(today)))
            .Where(x => x.next is not null)
            .OrderBy(x => x.next!.Value)
            .Select(x => (x.holiday, next: x.next!.Value, added: Added(x.holiday, today)))
            .ToList();

        // Only rebuild when something changed (a new day, a new language, or a
        // holiday added / removed).
        var signature = today.Ticks + "|" + L.Code + "|" +
            string.Join(",", rows.Select(s => s.holiday.Key + (s.added?.Id ?? "-")));
        // The signature covers today, the language and each row's key plus added-event id; a
        // forced refresh rebuilds even when nothing in it changed.
        if (!force && signature == _signature) return;
        _signature = signature;

        // Every row is rebuilt from scratch, so the button handlers pick up the current added
        // state rather than a stale one.
        _list.Children.Clear();
        foreach (var (holiday, next, added) in rows)
            _list.Add(BuildRow(holiday, next, added, today));
    }

    View BuildRow(Holiday h, DateTime next, CountEvent added, DateTime today)
    {
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 14,
            Padding = new Thickness(16, 10, 12, 10),
            // A floor, not a height — with the holiday name wrapping when
            // the width squeezes, a fixed height would clip the date line below.
            MinimumHeightRequest = 60,
        };

        var tile = new Border
        {
            WidthRequest = 46,
            HeightRequest = 46,
            BackgroundColor = Theme.Surface2,
            StrokeThickness = 0,
            StrokeShape = Theme.Round(12),
            VerticalOptions = LayoutOptions.Center,
            Content = new Label
            {
                Text = h.Emoji,
                FontSize = 24,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            },
        };

        var name = new Label
        {
            Text = NameOf(h),
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        // Whole calendar days from today to the next date, so a holiday tomorrow reads as one day
        // away whatever the time of day.
        int days = DateMath.CalendarDays(today, next);
        var meta = new Label
        {
            Text = Fmt.DateText(next) + " · " + Fmt.InDays(days),
            Style = Theme.S("MutedLabel"),
            FontSize = 13,
        };
        var info = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            Children = { name, meta },
        };

        Button act;
        if (added is not null)
        {
            // Only the id is captured, and the event is looked up again on tap, so a row built
            // before the event was deleted opens nothing rather than a removed event.
            var id = added.Id;
            // "In countdown" — tapping it opens that event.
            act = Ui.Ghost("Ho_Added_" + h.Key, L.T("HO_ADDED"),
                () => { var e = EventStore.Find(id); if (e is not null) _host.OpenDetail(e); });
            act.TextColor = Theme.Success;
            ToolTipProperties.SetText(act, L.F("HO_ADDED_DESC", NameOf(h)));
            SemanticProperties.SetDescription(act, L.F("HO_ADDED_DESC", NameOf(h)));
        }
        else
        {
            act = Ui.ActionButton("Ho_Add_" + h.Key, Theme.GAdd, L.T("HO_ADD"),
                () => _host.AddHoliday(h));
            ToolTipProperties.SetText(act, L.F("HO_ADD_DESC", NameOf(h)));
            SemanticProperties.SetDescription(act, L.F("HO_ADD_DESC", NameOf(h)));
        }
        act.VerticalOptions = LayoutOptions.Center;

        row.Add(tile, 0, 0);
        row.Add(info, 1, 0);
        row.Add(act, 2, 0);

        return new Border { Style = Theme.S("RowBorder"), Content = row };
    }

    /// <summary>The holiday's localized name.</summary>
    public static string NameOf(Holiday h) => L.T("HOL_" + h.Key.ToUpperInvariant());

    public void SetWidth(double width)
    {
        // Below 600 wide the side padding drops from 32 to 16 and the top from 28 to 16.
        bool narrow = width < 600;
        double pad = narrow ? 16 : 32;
        _stack.Padding = new Thickness(pad, narrow ? 16 : 28, pad, 40);
        // Between a readable minimum and the column cap.
        _list.WidthRequest = Math.Max(200, Math.Min(1000, width - 2 * pad));
    }
}

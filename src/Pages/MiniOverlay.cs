using Microsoft.Maui.Controls.Shapes;
using Until.Models;
using Until.Services;

namespace Until.Pages;

/// <summary>
/// The main screen reduced to a small widget — the event's background, its
/// emoji and title, and the live countdown (tiles, or “TODAY!”) with its date,
/// updated in real time. A small button closes it.
/// </summary>
public sealed class MiniOverlay : Grid, IModalLayer
{
    const int MinTileCount = 3;

    public bool IsOpen { get; private set; }
    public CountEvent Event => _e;
    /// <summary>Raised whenever the widget opens or closes.</summary>
    public event Action OpenChanged;

    // Focus target when the widget opens.
    public View InitialFocus => _exit;

    readonly Grid _bg;
    readonly Label _emoji, _title, _date, _today;
    readonly TileRow _tiles;
    readonly Button _exit;
    CountEvent _e;
    double _w = 380, _h = 260;
    int _count = -1;

    public MiniOverlay(MainPage host)
    {
        // Invisible until opened.
        IsVisible = false;
        BackgroundColor = Theme.Bg;

        // The event's background behind everything.
        _bg = new Grid();
        Add(_bg);

        // The emoji, the event's name and the close button across the top; the
        // title ellipses when there isn't room.
        var titleRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto), // emoji
                new ColumnDefinition(GridLength.Star), // title
                new ColumnDefinition(GridLength.Auto), // close
            },
            ColumnSpacing = 8,
        };

        _emoji = new Label { FontSize = 22, VerticalOptions = LayoutOptions.Center };
        _title = new Label
        {
            AutomationId = "Mini_Title",
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.OnGradient,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.Center,
        };
        _exit = Ui.Icon("Mini_Exit", Theme.GBackToWindow, L.T("MINI_EXIT"), Close, glass: true);
        _exit.VerticalOptions = LayoutOptions.Center;
        titleRow.Add(_emoji, 0, 0);
        titleRow.Add(_title, 1, 0);
        titleRow.Add(_exit, 2, 0);

        // The countdown (tiles, or TODAY!), then the date text under it.
        var center = new Grid { VerticalOptions = LayoutOptions.Center };
        _tiles = new TileRow("Mini_", 28, 10, 58, true);
        center.Add(_tiles);
        _today = new Label
        {
            Text = L.T("TODAY_BANG"),
            FontSize = 30,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.OnGradient,
            HorizontalOptions = LayoutOptions.Center,
            IsVisible = false,
        };
        center.Add(_today);

        _date = new Label
        {
            AutomationId = "Mini_Date",
            FontSize = 12,
            TextColor = Theme.OnGradientMuted,
            HorizontalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
        };

        // Title, countdown, date, stacked.
        var content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
            },
            Padding = new Thickness(14, 10, 14, 12),
            RowSpacing = 6,
        };
        content.Add(titleRow, 0, 0);
        content.Add(center, 0, 1);
        content.Add(_date, 0, 2);
        Add(content);

    }

    /// <summary>Show this event as the mini widget. A repeated call with the
    /// event already shown does nothing.</summary>
    public void Open(CountEvent e)
    {
        // Reopening the same event would clear and rebuild the background, so it is skipped; a
        // different event while open replaces the shown one.
        if (IsOpen && _e?.Id == e.Id) return;
        _e = e;

        // Ink per event background: light ink on photos and dark backdrops,
        // dark ink on light ones.
        var ink = Ink.For(e);

        _bg.Children.Clear();
        Ui.ApplyEventBackground(_bg, e, out _);
        _emoji.Text = e.Emoji;
        _title.Text = EventText.DisplayTitle(e);
        _title.TextColor = ink.Text;
        _today.TextColor = ink.Text;
        _date.TextColor = ink.Muted;
        _tiles.SetInk(ink);
        _exit.Style = Theme.S(ink.IconButtonStyle);

        IsOpen = true;
        IsVisible = true;
        // Ticks once straight away so the tiles and date are filled before the widget first shows,
        // rather than waiting for the next timer tick.
        Tick(DateTime.Now);
        PlatformBridge.Current.SetMini(true);
        OpenChanged?.Invoke();
    }

    public void Close()
    {
        if (!IsOpen) return;
        IsOpen = false;
        IsVisible = false;
        // The platform is only told to leave mini mode if it is still in it, so a close that
        // follows the platform already leaving doesn't switch it twice.
        if (PlatformBridge.Current.IsMini) PlatformBridge.Current.SetMini(false);
        OpenChanged?.Invoke();
    }

    /// <summary>Refresh the countdown and the date text. Sizes only change when
    /// the tile count changes or the widget size is set (SetSize).</summary>
    public void Tick(DateTime now)
    {
        if (!IsOpen || _e is null) return;
        var m = DateMath.At(_e, now);
        _today.IsVisible = m.IsToday;
        _tiles.IsVisible = !m.IsToday;
        if (!m.IsToday)
        {
            var tiles = Countdown.For(m, now, Settings.Units, Settings.ShowSeconds);
            // The tile count can change as units run out, such as the days tile vanishing; sizes
            // are recomputed only then, not every tick.
            if (tiles.Count != _count) { _count = tiles.Count; ApplySizes(); }
            _tiles.Update(tiles);
        }

        var date = Fmt.DateOf(_e, m.Target);
        // The date text is only reassigned when it differs, avoiding a relayout every tick.
        if (_date.Text != date) _date.Text = date;
    }

    /// <summary>The widget's size; non-positive sizes are ignored.</summary>
    public void SetSize(double width, double height)
    {
        // Layout can report zero or negative sizes before the window is measured; keeping the last
        // good size avoids collapsing the tiles.
        if (width <= 0 || height <= 0) return;
        _w = width; _h = height;
        ApplySizes();
    }

    /// <summary>Scale the tiles to the widget's size, counting at least
    /// <see cref="MinTileCount"/> tiles.</summary>
    void ApplySizes()
    {
        // Counting at least three tiles keeps one or two tiles from being scaled up huge.
        int nt = Math.Max(MinTileCount, _count);
        // Unit is limited by width (each tile takes about 2.25 units, minus 36 of padding) and by
        // height (5.2 units), then held to 16–72. For example 380×260 with three tiles:
        // min(344/6.75≈51, 50) gives 50.
        double unit = Math.Clamp(Math.Min((_w - 36) / (nt * 2.25), _h / 5.2), 16, 72);
        // Label font, tile width and gap follow the unit, with floors of 9 and 6 so small widgets
        // stay legible.
        _tiles.SetSizes(unit, Math.Max(9, unit * 0.36), unit * 1.75, Math.Max(6, unit * 0.22));
    }
}

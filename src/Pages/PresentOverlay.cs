/*
 * Shows one CountEvent full-screen, with its background, emoji and title, then either a row of
 * countdown tiles or a "today" label, and finally a date line. Open fills in the content and ink
 * colours, sizes the layout, ticks once, enters full screen, fades in on the first open and raises
 * OpenChanged. Close and OnWindowModeChanged hide the overlay and also raise OpenChanged. The host
 * is expected to call Tick repeatedly, and Tick does nothing while the overlay is closed. SetSize
 * stores the window dimensions, and ApplySizes derives every tile and font size from them and from
 * the current tile count.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Until.Models;
using Until.Services;

namespace Until.Pages;

/// Presentation mode: event full-bleed + live counter, opened from the event editor. UI only.
public sealed class PresentOverlay : Grid, IModalLayer
{
    public bool IsOpen { get; private set; }
    public CountEvent? Event => _e;
    public event Action? OpenChanged;
    public View? InitialFocus => _exit;

    private CountEvent? _e;
    /// <summary>
    /// These window dimensions are used until SetSize supplies real ones, and _count is the number
    /// of countdown parts last laid out, so ApplySizes can work before the first Tick.
    /// </summary>
    private double _w = 1200, _h = 800;
    private int _count = 4;
    private readonly Grid _bg;
    private readonly Label _emoji, _title, _date, _today;
    private readonly TileRow _tiles;
    private readonly Button _exit;

    public PresentOverlay(MainPage host)
    {
        IsVisible = false;
        BackgroundColor = Theme.Bg;
        _bg = new Grid();
        Add(_bg);

        var mid = new VerticalStackLayout
        {
            Spacing = 18,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Fill,
            Padding = new Thickness(40, 24),
        };
        _emoji = new Label { HorizontalOptions = LayoutOptions.Center };
        _title = new Label
        {
            AutomationId = "Pr_Title", FontAttributes = FontAttributes.Bold, TextColor = Theme.OnGradient,
            HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        _tiles = new TileRow("Pr_", 96, 20, 180);
        _today = new Label
        {
            Text = L.T("TODAY_BANG"), FontAttributes = FontAttributes.Bold, TextColor = Theme.OnGradient,
            HorizontalOptions = LayoutOptions.Center, IsVisible = false,
        };
        _date = new Label
        {
            AutomationId = "Pr_Date", TextColor = Theme.OnGradientMuted,
            HorizontalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center,
        };
        mid.Add(_emoji); mid.Add(_title); mid.Add(_tiles); mid.Add(_today); mid.Add(_date);
        Add(mid);

        _exit = Ui.Icon("Pr_Exit", Theme.GBackToWindow, L.T("PR_EXIT"), Close, glass: true);
        _exit.HorizontalOptions = LayoutOptions.End; _exit.VerticalOptions = LayoutOptions.Start;
        _exit.Margin = new Thickness(0, 18, 18, 0); _exit.WidthRequest = 44; _exit.HeightRequest = 44;
        Add(_exit);
    }

    public void Open(CountEvent e)
    {
        // Reopening the event already shown is a no-op, so it does not fade or re-enter full
        // screen again. Opening a different event while open replaces the content without a fade.
        if (IsOpen && _e?.Id == e.Id) return;
        _e = e;
        var ink = Ink.For(e);
        // The old children are cleared first, so the previous event's background does not stay
        // layered under the new one.
        _bg.Children.Clear();
        Ui.ApplyEventBackground(_bg, e, out _);
        _emoji.Text = e.Emoji;
        _title.Text = EventText.DisplayTitle(e);
        _title.TextColor = ink.Text;
        _today.TextColor = ink.Text;
        _date.TextColor = ink.Muted;
        _tiles.SetInk(ink);
        // Keep the per-event icon button style consistent with the main view.
        _exit.Style = Theme.S(ink.IconButtonStyle);
        _exit.WidthRequest = 44; _exit.HeightRequest = 44;

        // This is captured before IsOpen is set, so the fade-in runs only on the change from
        // closed to open.
        bool first = !IsOpen;
        IsOpen = true;
        IsVisible = true;
        // Sizing uses the last known _count here, and Tick resizes again if the new countdown has
        // a different number of parts.
        ApplySizes();
        Tick(DateTime.Now);
        PlatformBridge.Current.SetFullScreen(true);
        if (first) { Opacity = 0; this.FadeTo(1, 200, Easing.CubicOut); }
        OpenChanged?.Invoke();
    }

    public void Close()
    {
        if (!IsOpen) return;
        IsOpen = false;
        IsVisible = false;
        // Full screen is left only if the window is actually in it.
        if (PlatformBridge.Current.IsFullScreen) PlatformBridge.Current.SetFullScreen(false);
        OpenChanged?.Invoke();
    }

    /// Presentation is a full-screen Window state; leaving it (exit-fullscreen control, Esc on some
    /// OSes) must drop us out too, or the neutralised exit would strand the user. Called by the host
    /// whenever the WINDOW mode changes, which also covers the no-fullscreen platforms correctly.
    public void OnWindowModeChanged()
    {
        // This acts only when the platform has window modes and the window has already left full
        // screen, so it hides the overlay without calling SetFullScreen. Where window modes are
        // unsupported it does nothing.
        if (IsOpen && PlatformBridge.Current.SupportsWindowModes && !PlatformBridge.Current.IsFullScreen)
        { IsOpen = false; IsVisible = false; OpenChanged?.Invoke(); }
    }

    public void Tick(DateTime now)
    {
        if (!IsOpen || _e is null) return;
        var m = DateMath.At(_e, now);
        _today.IsVisible = m.IsToday;
        _tiles.IsVisible = !m.IsToday;
        // On the day itself the tiles are hidden and not updated, and only the today label shows.
        if (!m.IsToday)
        {
            var parts = Countdown.For(m, now, Settings.Units, Settings.ShowSeconds);
            // A change in part count, for example from 4 to 5, changes the column count in
            // ApplySizes, so geometry is recomputed before the tiles receive the new parts.
            if (parts.Count != _count) { _count = parts.Count; ApplySizes(); }
            _tiles.Update(parts);
        }
        string date = Fmt.DateOf(_e, m.Target);
        // Past events get the since-line in front of the date. Upcoming events with a SinceYear
        // and a positive Turns value get the turns text appended.
        if (m.Past)
        {
            date = EventText.SinceLine(m, now) + " · " + date;
        }
        else if (_e.SinceYear is not null && m.Turns is int t && t > 0) date += " · " + Fmt.Turns(_e, t);
        if (_date.Text != date) _date.Text = date;
    }

    /// Called before the first Tick so tiles are sized for the real window, not the 1200x800 defaults.
    public void SetSize(double width, double height)
    {
        // Non-positive sizes are ignored, so the previous dimensions stay in force.
        if (width <= 0 || height <= 0) return;
        _w = width; _h = height;
        if (IsOpen) ApplySizes();
    }

    /// Clamp tile geometry to the window so the row always fits (no clipping, no scrolling).
    private void ApplySizes()
    {
        // At least 3 columns are assumed, so one or two tiles do not grow huge. The 80 subtracted
        // from the width is the 40-per-side padding of the middle stack.
        int cols = Math.Max(3, _count);
        double byWidth = (_w - 80) / (cols * 2.2);
        double byHeight = _h / 5.2;
        // Worked example at 1200x800 with 4 parts: byWidth is 1120/8.8 ≈ 127.3 and byHeight is
        // 800/5.2 ≈ 153.8, so tile ≈ 127.3. That gives a title of ≈ 53.5, an emoji of ≈ 78.9, a
        // date of 28 and a today label of ≈ 114.6.
        double tile = Math.Clamp(Math.Min(byWidth, byHeight), 28, 190);
        _tiles.SetSizes(tile, Math.Max(12, tile * 0.20), tile * 1.7, Math.Max(10, tile * 0.18));
        _title.FontSize = Math.Clamp(tile * 0.42, 20, 72);
        _emoji.FontSize = Math.Clamp(tile * 0.62, 28, 110);
        _date.FontSize = Math.Clamp(tile * 0.22, 14, 34);
        _today.FontSize = Math.Clamp(tile * 0.9, 36, 160);
    }
}

using Microsoft.Maui.Controls.Shapes;
using Until.Models;
using Until.Services;

namespace Until.Pages;

/// <summary>
/// One ink family for content drawn over an event background — text colours,
/// tile/track/fill colours and the button style keys. <see cref="For"/> picks
/// light ink (<see cref="White"/>) for photos and dark gradients, dark ink
/// (<see cref="Dark"/>) for light gradients. Each instance is created once and
/// cached.
/// </summary>
public sealed class Ink
{
    static Ink _white, _dark;

    public required Color Text { get; init; }       // the title tier
    public required Color Muted { get; init; }      // the secondary-text tier
    public required Color Tile { get; init; }       // tile fill
    public required Color Track { get; init; }      // tile track
    public required Color Fill { get; init; }       // fill colour
    public required Color RingInside { get; init; } // wash inside a ring
    public required string IconButtonStyle { get; init; } // style key for an icon button
    public required string ButtonStyle { get; init; } // style key for a button
    public required bool IsDark { get; init; }

    /// <summary>
    /// Both inks are created lazily on first use and then shared; callers must not expect a fresh
    /// instance.
    /// </summary>
    public static Ink White => _white ??= new Ink
    {
        Text = Theme.OnGradient, Muted = Theme.OnGradientMuted,
        Tile = Theme.GlassTile, Track = Theme.GlassTrack, Fill = Theme.OnGradient,
        RingInside = Color.FromArgb("#24000000"),
        IconButtonStyle = "GlassIconButton", ButtonStyle = "GlassButton",
        IsDark = false,
    };

    public static Ink Dark => _dark ??= new Ink
    {
        Text = Theme.InkDark, Muted = Theme.InkDarkMuted,
        Tile = Theme.FrostTile, Track = Theme.FrostTrack, Fill = Theme.InkDark,
        RingInside = Color.FromArgb("#40FFFFFF"),
        IconButtonStyle = "FrostIconButton", ButtonStyle = "FrostButton",
        IsDark = true,
    };

    /// <summary>Ink for a gradient: light → Dark, dark → White.</summary>
    public static Ink ForGradient(int gradient) => Palette.IsLight(gradient) ? Dark : White;

    /// <summary>Ink for an event's background — White over a photo, otherwise
    /// by its gradient.</summary>
    public static Ink For(CountEvent e) => Ui.HasPhoto(e) ? White : ForGradient(e.Gradient);
}

/// <summary>
/// Common behaviour for the overlays: a full-window dim scrim with a centred
/// sheet, opened with a fade and slide, sized to the window and optionally
/// fitted to its content.
/// </summary>
public abstract class Overlay : Grid, IModalLayer
{
    protected readonly MainPage Host;
    protected readonly Border Sheet;
    public bool IsOpen { get; private set; }
    public event Action OpenChanged;

    /// <summary>Where focus lands when an overlay opens; overlays override this
    /// with their first input. The base returns null.</summary>
    public virtual View InitialFocus => null;

    protected Overlay(MainPage host, double maxWidth)
    {
        Host = host;
        _maxWidth = maxWidth;
        IsVisible = false;
        BackgroundColor = Theme.Scrim;
        Padding = new Thickness(24);

        Sheet = new Border
        {
            Style = Theme.S("SheetBorder"),
            MaximumWidthRequest = maxWidth,
            HorizontalOptions = LayoutOptions.Fill, // dialog centres within its Padding
            VerticalOptions = LayoutOptions.Center,
        };
        Add(Sheet);
    }

    double _maxWidth;
    double _width, _height;

    /// <summary>The sheet's current max width, or the overlay's maximum when it
    /// hasn't been sized yet.</summary>
    protected double SheetWidth
        => Sheet.MaximumWidthRequest > 0 ? Sheet.MaximumWidthRequest : _maxWidth;

    ScrollView _fitScroll;
    View _fitContent;
    double _fitExtra; // fixed chrome the subclass keeps outside the scroll (header + actions)

    /// <summary>Fit the sheet to its content: <paramref name="content"/> is measured
    /// at the sheet width and its height applied to <paramref name="scroll"/>,
    /// capped to the available height. <paramref name="extra"/> is the chrome
    /// outside the scroll view (header + action row).</summary>
    protected void FitToContent(ScrollView scroll, View content, double extra = 0)
    {
        _fitScroll = scroll; _fitContent = content; _fitExtra = extra;
        Fit();
    }

    protected void Fit()
    {
        // Does nothing until both a fit target is registered and the window has a positive size
        // from SetSize.
        if (_fitScroll == null || _fitContent == null || _width <= 0 || _height <= 0) return;
        try
        {
            // Two is taken off the sheet's width and height for its border; before any SetSize cap
            // exists the window width less 50 is used.
            double w = Sheet.MaximumWidthRequest > 0 ? Sheet.MaximumWidthRequest - 2 : _width - 50;
            // The scroll view is given at least 120 even when the chrome nearly fills the sheet,
            // so some content stays reachable.
            double avail = Math.Max(120, (Sheet.MaximumHeightRequest > 0 ? Sheet.MaximumHeightRequest : _height - 48) - 2 - _fitExtra);
            var m = _fitContent.Measure(w, double.PositiveInfinity);
            // A zero height means the content hasn't been laid out; HeightRequest −1 leaves the
            // scroll view to size itself.
            if (m.Height <= 0) { _fitScroll.HeightRequest = -1; return; }   // not laid out yet
            // Rounded up and one added so a fractional height doesn't show a needless scrollbar.
            double needed = Math.Ceiling(m.Height) + 1;
            _fitScroll.HeightRequest = needed <= avail ? needed
                : Math.Min(avail, OverflowHeight(avail));
        }
        catch { _fitScroll.HeightRequest = -1; }
    }

    /// <summary>The scroll view's height when the content is taller than the
    /// available height; by default all of it.</summary>
    protected virtual double OverflowHeight(double maxHeight) => maxHeight;

    /// <summary>Reveal the sheet: the first open fades and slides in, an
    /// already-open one just refreshes.</summary>
    protected void ShowSheet()
    {
        // Only a closed-to-open change animates; a repeated ShowSheet refits and raises
        // OpenChanged without replaying the slide.
        var first = !IsOpen;
        IsOpen = true;
        IsVisible = true;
        // Fits before the animation starts so the sheet slides in at its final height.
        Fit();
        if (first)
        {
            // Opacity and offset are set before the animations start, otherwise the first frame
            // would show the sheet at rest.
            Opacity = 0;
            Sheet.TranslationY = 14;
            this.FadeTo(1, 140, Easing.CubicOut);
            Sheet.TranslateTo(0, 0, 180, Easing.CubicOut);
        }
        OpenChanged?.Invoke();
    }

    public virtual void Close()
    {
        if (!IsOpen) return;
        IsOpen = false;
        IsVisible = false;
        OpenChanged?.Invoke();
    }

    public virtual void SetSize(double width, double height)
    {
        _width = width;
        _height = height;
        // Tighter padding on small windows; the sheet is capped by the window.
        double pad = width < 600 || height < 520 ? 8 : 24;
        Padding = new Thickness(pad);
        Sheet.MaximumWidthRequest = Math.Max(240, Math.Min(_maxWidth, width - 2 * pad));
        Sheet.MaximumHeightRequest = Math.Max(200, height - 2 * pad);
        Fit(); // the fit depends on the window too (the sheet's width + height caps)
    }
}

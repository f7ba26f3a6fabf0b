using Until.Models;

namespace Until.Pages;

/// <summary>
/// Static factory for the app's shared controls. Every button built here routes its click through
/// Invoked and Safe, so a failing handler never escapes into the platform event loop.
/// </summary>
public static class Ui
{
    // The control most recently activated through these helpers, and when.
    // Time-bounded so focus moved since the press is never reported as activated.
    private static WeakReference<VisualElement>? _lastInvoked;
    /// <summary>
    /// Only compared against UtcNow in JustInvoked, so it is kept in UTC to stay unaffected by
    /// local clock and zone changes.
    /// </summary>
    private static DateTime _lastInvokedAt;

    public static Label Text(string text, double size = 14, Color? color = null, bool bold = false, string? automationId = null)
    {
        var l = new Label { Text = text, FontSize = size, TextColor = color ?? Theme.Text };
        if (bold) l.FontAttributes = FontAttributes.Bold;
        if (automationId != null) l.AutomationId = automationId;
        return l;
    }

    /// <summary>
    /// The style is resolved by name through Theme.S at construction; changing the resource later
    /// does not reach labels already built.
    /// </summary>
    public static Label Styled(string style, string text = "", string? id = null)
    {
        var l = new Label { Text = text, Style = Theme.S(style) };
        if (id != null) l.AutomationId = id;
        return l;
    }

    // Segoe MDL2 Assets glyph label. Decorative: never accessible.
    public static Label Glyph(string glyph, double size = 16, Color? color = null)
    {
        var l = new Label
        {
            Text = glyph,
            FontFamily = Theme.IconFont,
            FontSize = size,
            TextColor = color ?? Theme.Muted,
            InputTransparent = true,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Center,
        };
        // Glyphs carry no meaning of their own; the owning control supplies the accessible name,
        // so screen readers skip this label.
        AutomationProperties.SetIsInAccessibleTree(l, false);
        return l;
    }

    /// <summary>
    /// Invoked is recorded before the handler runs, so the handler itself can already see this
    /// button through JustInvoked. A null onClick yields a button with no click wiring at all.
    /// </summary>
    private static Button Make(string style, string id, string text, Action? onClick)
    {
        var b = new Button { Style = Theme.S(style), Text = text, AutomationId = id };
        if (onClick != null)
            b.Clicked += (_, _) =>
            {
                // Recorded first so a handler that throws still leaves the press recorded.
                Invoked(b);
                Safe(onClick);
            };
        return b;
    }

    /// <summary>Records that a control was just actuated. Called by every
    /// control constructor here and by callers that build controls directly.</summary>
    public static void Invoked(VisualElement control)
    {
        // A weak reference so a page torn down after the press is not kept alive by this static
        // field.
        _lastInvoked = new WeakReference<VisualElement>(control);
        _lastInvokedAt = DateTime.UtcNow;
    }

    /// <summary>The control invoked within the last second, or null if none.
    /// A dead WeakReference target reads as stale, never as a crash.</summary>
    public static VisualElement? JustInvoked() =>
        _lastInvoked is { } r
            && DateTime.UtcNow - _lastInvokedAt <= TimeSpan.FromSeconds(1)
            && r.TryGetTarget(out var target)
            ? target
            : null;

    // Named, automation-id-first buttons: every action hook
    // sits on a real Button, discoverable in source and in the UI tree alike.
    public static Button Primary(string id, string text, Action onClick) => Make("PrimaryButton", id, text, onClick);
    public static Button Secondary(string id, string text, Action onClick) => Make("SecondaryButton", id, text, onClick);
    public static Button Ghost(string id, string text, Action onClick) => Make("GhostButton", id, text, onClick);
    public static Button Danger(string id, string text, Action onClick) => Make("DangerButton", id, text, onClick);
    public static Button Glass(string id, string text, Action onClick) => Make("GlassButton", id, text, onClick);

    /// <summary>A round icon button: IconButton flat on the app canvas;
    /// GlassIconButton for the same vocabulary on tinted photo backgrounds.
    /// The description is the accessible name; the tooltip defaults to it.</summary>
    public static Button Icon(string id, string glyph, string description, Action onClick, bool glass = false) =>
        Icon(id, glyph, description, onClick, glass ? "GlassIconButton" : "IconButton");

    /// <summary>Round icon button against any named button style: the one
    /// tooltip/description path shared by all icon button variants.</summary>
    public static Button Icon(string id, string glyph, string description, Action onClick, string style, string? tooltip = null)
    {
        // The glyph goes in as the button text, which is why the description and tooltip are set
        // separately for assistive tech and hover.
        var b = Make(style, id, glyph, onClick);
        SemanticProperties.SetDescription(b, description);
        ToolTipProperties.SetText(b, tooltip ?? description);
        return b;
    }

    /// <summary>A small icon+label button for a card action row: the
    /// glyph sits left of the label on one line.</summary>
    public static Button ActionButton(string id, string glyph, string text, Action onClick,
        string style = "SecondaryButton", Color? glyphColor = null)
    {
        var b = Make(style, id, text, onClick);
        // Same icon font as Glyph, so glyph strings are interchangeable between both helpers.
        b.ImageSource = new FontImageSource { Glyph = glyph, FontFamily = Theme.IconFont, Size = 14, Color = glyphColor ?? Theme.Text };
        // Image to the left with 8 of spacing before the label, keeping glyph and text on one
        // line.
        b.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 8);
        return b;
    }

    // Filter chip: on/off style by selection.
    public static Button Chip(string id, string text, bool selected, Action onClick) =>
        Make(selected ? "ChipButtonOn" : "ChipButton", id, text, onClick);

    /// <summary>Re-points a chip between on/off styles; no-op when unchanged,
    /// so the recolor does not invalidate the chip's layout on every sweep.</summary>
    public static void SetChip(Button b, bool selected)
    {
        // Theme.S is assumed to hand back the same Style instance per name, which is what makes
        // the reference comparison below a reliable change test.
        var s = Theme.S(selected ? "ChipButtonOn" : "ChipButton");
        if (!ReferenceEquals(b.Style, s)) b.Style = s;
    }

    // The PRO pill.
    public static Border ProChip() => new()
    {
        Style = Theme.S("ProChipBorder"),
        Content = new Label { Text = "PRO", Style = Theme.S("ProChipText") },
        HorizontalOptions = LayoutOptions.Start,
        VerticalOptions = LayoutOptions.Center,
    };

    /// <summary>Wraps a button with the PRO pill overlaid on its right edge,
    /// inset by the button's own padding. Returns the Grid to embed;
    /// <paramref name="badge"/> comes back as the overlaid pill itself.
    /// The button's right padding reserves room for the pill while it is
    /// visible and follows its measured width.</summary>
    public static Grid WithProBadge(this Button button, out Border badge)
    {
        var chip = ProChip();
        // End alignment places the pill over the button's right edge inside the shared grid cell.
        chip.HorizontalOptions = LayoutOptions.End;
        chip.VerticalOptions = LayoutOptions.Center;
        // Captured once before reserve() runs, so later reserves add to the original padding
        // instead of stacking on top of their own earlier widening.
        var pad = button.Padding;
        // Insets the pill by the button's own right padding so it lines up with where the text
        // area ended.
        chip.Margin = new Thickness(0, 0, pad.Right, 0);
        // Reserve the chip's own footprint (a fallback width until it has been
        // measured) so the text never runs under the pill.
        void reserve() => button.Padding = chip.IsVisible
            ? new Thickness(pad.Left, pad.Top, pad.Right + ((chip.Width > 0 ? chip.Width : 32) + 8), pad.Bottom)
            : pad;
        // Hiding the pill hands its space back to the text; showing it claims the space again.
        chip.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(VisualElement.IsVisible)) reserve(); };
        // Re-reserves once the real width is measured. For example, a 40-wide pill over a right
        // padding of 16 gives 16 + 40 + 8 = 64; before measurement 16 + 32 + 8 = 56.
        chip.SizeChanged += (_, _) => reserve();
        reserve();
        badge = chip;
        // Start alignment keeps the wrapper as wide as the button, so the End-aligned pill lands
        // on the button and not on the far edge of the page.
        var wrap = new Grid { HorizontalOptions = LayoutOptions.Start };
        wrap.Children.Add(button);
        wrap.Children.Add(chip);
        return wrap;
    }

    // Tap region over an already composed visual: the visual owns the
    // appearance, this overlay button only adds the interaction.
    public static Grid Hit(View visual, string id, string description, Action onClick, double corner = 12)
    {
        var g = new Grid();
        // The visual is added first and the button after it, so the button draws on top and
        // receives the taps.
        g.Add(visual);
        // CornerRadius is an int, so a fractional corner is truncated, for example 12.7 becomes
        // 12.
        var b = new Button { Style = Theme.S("OverlayButton"), AutomationId = id, CornerRadius = (int)corner };
        SemanticProperties.SetDescription(b, description);
        b.Clicked += (_, _) =>
        {
            Invoked(b);
            Safe(onClick);
        };
        g.Add(b);
        return g;
    }

    // Standard surface card.
    public static Border Card(View content, double padding = 20) => new()
    {
        Style = Theme.S("CardBorder"),
        Padding = padding,
        Content = content,
    };

    public static Border Panel(string? title, View content, View? trailing = null)
    {
        var stack = new VerticalStackLayout { Spacing = 14 };
        if (title != null)
        {
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            header.Add(Styled("SectionTitle", title));
            // The trailing view takes the auto column, and the title's star column absorbs
            // whatever width remains.
            if (trailing != null) header.Add(trailing, column: 1);
            stack.Add(header);
        }

        stack.Add(content);
        return Card(stack);
    }

    /// <summary>A labeled switch row inside a panel.</summary>
    public static Grid SwitchRow(string id, string title, string? subtitle, bool value,
        Action<bool> onChanged, out Switch sw, View? badge = null)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        g.ColumnSpacing = 12;

        // The row meets the 44pt touch floor; the switch itself stays compact.
        g.MinimumHeightRequest = 44;

        var titleLine = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        // The badge wraps under the title at large text scales rather than
        // crushing the title's own star column.
        var titleRow = new WrapLayout { Spacing = 8, LineSpacing = 4, HorizontalOptions = LayoutOptions.Start };
        var titleLabel = Text(title);
        titleLabel.LineBreakMode = LineBreakMode.WordWrap;
        titleRow.Add(titleLabel);
        // Both sit in a WrapLayout, so a badge too wide for the remaining line drops under the
        // title.
        if (badge != null) titleRow.Add(badge);
        titleLine.Add(titleRow);
        if (!string.IsNullOrEmpty(subtitle)) titleLine.Add(Styled("CaptionLabel", subtitle));
        g.Add(titleLine);

        var s = new Switch { IsToggled = value, AutomationId = id, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.End };
        // The title doubles as the switch's accessible name, since the switch has no text of its
        // own.
        SemanticProperties.SetDescription(s, title);
        // Also fires when IsToggled is set in code, not only on a user flip.
        s.Toggled += (_, e) => Safe(() => onChanged(e.Value));
        g.Add(s, column: 1);
        sw = s;
        return g;
    }

    public static BoxView Divider() => new()
    {
        HeightRequest = 1,
        Color = Theme.Stroke,
        Margin = new Thickness(0, 2),
    };

    /// <summary>Wrapping flow: children that do not fit continue on the next
    /// line instead of overflowing at large text scales.</summary>
    public static WrapLayout Wrap(double spacing = 8, double lineSpacing = 8, bool centered = false) =>
        new() { Spacing = spacing, LineSpacing = lineSpacing, Center = centered };

    /// <summary>Horizontal flow that wraps for text-scale safety yet sizes to
    /// its own content, so a row of fixed-size chips stays hugging instead of
    /// stretching across the page.</summary>
    public static WrapLayout Row(double spacing = 8, double lineSpacing = 8)
    {
        var w = Wrap(spacing, lineSpacing);
        w.HorizontalOptions = LayoutOptions.Start;
        return w;
    }

    /// <summary>
    /// Returns the view it adds so a caller can add and keep a reference in one expression.
    /// </summary>
    public static T AddTo<T>(this WrapLayout wrap, T view) where T : View
    {
        wrap.Add(view);
        return view;
    }

    // Photo on disk only.
    public static bool HasPhoto(CountEvent e)
    {
        // A null or empty path reads as no photo, without touching the file system.
        if (string.IsNullOrEmpty(e.Image)) return false;
        // Any failure while probing the path reads as no photo, never as an exception.
        try { return File.Exists(e.Image); } catch { return false; }
    }

    /// <summary>Gradient plus optional photo behind an event tile: the
    /// photo fills the tile with a dim so text stays legible. The photo
    /// Image is returned inserted at 0 and the dim just above it
    /// (rgba 0,0,0,.35 at the top fading to rgba 0,0,0,.70).</summary>
    public static void ApplyEventBackground(Grid host, CountEvent e, out Image? photo)
    {
        photo = null;
        // The gradient is always applied, so it still shows if the photo cannot be drawn.
        host.Background = Services.Palette.Brush(e.Gradient);
        if (HasPhoto(e))
        {
            photo = new Image
            {
                Source = ImageSource.FromFile(e.Image),
                Aspect = Aspect.AspectFill,
                InputTransparent = true,
            };
            // Index 0 places the photo beneath any content the host already holds; the dim at
            // index 1 sits between the photo and that content.
            host.Children.Insert(0, photo);

            // Vertical dim above the photo, darkest at the bottom.
            host.Children.Insert(1, new BoxView
            {
                InputTransparent = true,
                Background = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(0, 1),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb("#59000000"), 0f),
                        new GradientStop(Color.FromArgb("#B3000000"), 1f),
                    },
                },
            });
        }
    }

    /// <summary>Runs <paramref name="action"/> on the object and returns it, for fluent setup.</summary>
    public static T Tap<T>(this T target, Action<T> action)
    {
        action(target);
        return target;
    }

    /// <summary>Centers the view horizontally and returns it.</summary>
    public static T Center<T>(this T view) where T : View
    {
        view.HorizontalOptions = LayoutOptions.Center;
        return view;
    }

    /// <summary>Runs a UI action and swallows any exception.</summary>
    public static void Safe(Action a)
    {
        // Errors are dropped silently, so a handler that needs to report a failure has to catch it
        // itself.
        try { a(); } catch { }
    }

    /// <summary>Fire-and-forget async UI handler with the same guarantee.</summary>
    public static async void SafeAsync(Func<Task> a)
    {
        // async void so it can be attached directly as an event handler. Every exception,
        // including ones after the first await, stops here, because nothing can await this method.
        try { await a(); } catch { }
    }
}

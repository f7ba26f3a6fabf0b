/*
 * Builds the navigation column as a three-row grid: a brand header, a scrollable list of
 * destination items, and a Pro item pinned to the bottom. Each item is a single-cell grid that
 * stacks a background, an accent bar, a glyph-and-label row and, on top, a button that takes the
 * click. Destination items are kept in a dictionary by key, so SetActive restyles only those. The
 * Pro item is held separately, so SetActive never highlights it, while SetCompact reshapes it with
 * the rest.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Until.Services;

namespace Until.Pages;

/// <summary>
/// The left rail: brand, primary navigation, and Pro. Width is owned by
/// <see cref="AppShell"/>; this only adapts presentation inside that width.
/// </summary>
public sealed class Rail : Grid
{
    /// <summary>
    /// A repeated key in the nav table would replace the earlier dictionary entry, but both rows
    /// would still be added to the column.
    /// </summary>
    private readonly Dictionary<string, Item> _items = [];
    private readonly Item _pro;
    private readonly Label _name;
    private readonly Border _mark;
    private readonly HorizontalStackLayout _header;

    /// <summary>Nav destinations in IA order; data-driven so adding one is one line.</summary>
    public Rail(Action<string> navigate, Action openPro)
    {
        BackgroundColor = Theme.RailBg;
        // The header and Pro rows size to their content, and the middle nav row takes all the
        // remaining height.
        RowDefinitions = [new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto)];
        Padding = new(12, 16, 12, 14);

        _mark = new Border
        {
            WidthRequest = 34,
            HeightRequest = 34,
            StrokeThickness = 0,
            StrokeShape = Theme.Round(10),
            Background = Palette.Brush(1),
            Content = Ui.Glyph(Theme.GClock, 16, Colors.White),
            VerticalOptions = LayoutOptions.Center,
        };

        _name = new Label
        {
            Text = "Until",
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Text,
            VerticalOptions = LayoutOptions.Center,
        };

        _header = new HorizontalStackLayout
        {
            Spacing = 10,
            Padding = new(4, 0, 0, 18),
            Children = { _mark, _name },
        };
        this.Add(_header, 0, 0);

        VerticalStackLayout column = new() { Spacing = 4 };
        (string Key, string Glyph, string Tag)[] nav =
        [
            ("countdowns", Theme.GClock, "NAV_COUNTDOWNS"),
            ("timeline", Theme.GHistory, "NAV_TIMELINE"),
            ("holidays", Theme.GCalendar, "NAV_HOLIDAYS"),
            ("settings", Theme.GSettings, "NAV_SETTINGS"),
        ];
        // Each iteration deconstructs a new key variable, so every navigate lambda captures its
        // own destination rather than the last one.
        foreach ((string key, string glyph, string tag) in nav)
        {
            // The automation id is built from the key, e.g. "timeline" becomes "Nav_Timeline".
            Item item = MakeItem("Nav_" + Cap(key), glyph, L.T(tag), () => navigate(key));
            item.Key = key;
            _items[key] = item;
            column.Add(item.Root);
        }
        this.Add(new ScrollView { Content = column, VerticalScrollBarVisibility = ScrollBarVisibility.Never }, 0, 1);

        // The label text is read from the Pro state once here; RefreshPro must be called to pick
        // up later changes.
        _pro = MakeItem("Nav_Pro", Theme.GStarFill, ProText(), openPro);
        _pro.Key = "pro";
        _pro.Glyph.TextColor = Theme.ProGold;
        this.Add(_pro.Root, 0, 2);
        _pro.Root.Margin = new(0, 8, 0, 0);
    }

    /// <summary>
    /// Upper-cases only the first character, e.g. "holidays" becomes "Holidays"; an empty string
    /// would throw on k[0].
    /// </summary>
    private static string Cap(string k) => char.ToUpperInvariant(k[0]) + k[1..];

    /// <summary>
    /// Reads ProManager.IsPro at call time, so the result can change between calls.
    /// </summary>
    private static string ProText() => L.T(ProManager.IsPro ? "NAV_PRO_ACTIVE" : "NAV_GET_PRO");

    private Item MakeItem(string id, string glyph, string text, Action onClick)
    {
        // The background, indicator and row are all input-transparent, so clicks fall through to
        // the button added last.
        Border bg = new()
        {
            StrokeThickness = 0,
            StrokeShape = Theme.Round(10),
            BackgroundColor = Colors.Transparent,
            InputTransparent = true,
        };
        BoxView indicator = new()
        {
            WidthRequest = 3,
            HeightRequest = 18,
            CornerRadius = 2,
            Color = Theme.Accent,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false,
            InputTransparent = true,
        };
        Label g = Ui.Glyph(glyph, 16, Theme.Muted);
        g.WidthRequest = 22;
        Label t = new()
        {
            Text = text,
            FontSize = 14,
            TextColor = Theme.Muted,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
            InputTransparent = true,
        };

        Grid row = new()
        {
            ColumnDefinitions = { new ColumnDefinition(new(22)), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12,
            Padding = new(13, 0, 8, 0),
            InputTransparent = true,
        };
        row.Add(g, 0, 0);
        row.Add(t, 1, 0);

        // All four children share the single cell and are layered in the order they are added,
        // with the button on top.
        Grid root = new() { HeightRequest = 44 };
        root.Add(bg);
        root.Add(indicator);
        root.Add(row);

        Button hit = new() { AutomationId = id, Style = Theme.S("OverlayButton"), CornerRadius = 10 };
        // The screen-reader description and the tooltip repeat the visible label text.
        SemanticProperties.SetDescription(hit, text);
        ToolTipProperties.SetText(hit, text);
        hit.Clicked += (_, _) =>
        {
            Ui.Invoked(hit);
            Ui.Safe(onClick);
        };
        root.Add(hit);

        // Key starts empty, and each caller sets it right after this returns.
        return new Item
        {
            Key = "",
            Root = root,
            Bg = bg,
            Indicator = indicator,
            Glyph = g,
            Text = t,
            Hit = hit,
            Row = row,
        };
    }

    private sealed class Item
    {
        public required string Key;
        public required Grid Root;
        public required Border Bg;
        public required BoxView Indicator;
        public required Label Glyph;
        public required Label Text;
        public required Button Hit;
        public required Grid Row;
    }

    public bool IsCompact => _compact;

    public string Active => _active;
    private bool _compact;
    private string _active = "";

    /// <summary>
    /// Any key that matches no item turns every item off, but it is still stored in Active.
    /// </summary>
    public void SetActive(string key)
    {
        _active = key;
        foreach (Item i in _items.Values)
        {
            // Only the matching item gets the surface background, the visible indicator, the
            // accent glyph and bold text; all the others are reset, so calls do not need to undo
            // the previous one.
            bool on = i.Key == key;
            i.Bg.BackgroundColor = on ? Theme.Surface2 : Colors.Transparent;
            i.Indicator.IsVisible = on;
            i.Glyph.TextColor = on ? Theme.Accent : Theme.Muted;
            i.Text.TextColor = on ? Theme.Text : Theme.Muted;
            i.Text.FontAttributes = on ? FontAttributes.Bold : FontAttributes.None;
        }
    }

    /// <summary>
    /// Updates the visible label, the description and the tooltip together, so all three stay in
    /// step with the Pro state.
    /// </summary>
    public void RefreshPro()
    {
        string text = ProText();
        _pro.Text.Text = text;
        SemanticProperties.SetDescription(_pro.Hit, text);
        ToolTipProperties.SetText(_pro.Hit, text);
    }

    /// <summary>
    /// Compact hides the brand text and collapses each item to its glyph; a short window hides the header.
    /// </summary>
    public void SetCompact(bool compact, bool shortWindow)
    {
        // The shortWindow flag hides the header regardless of compact, and compact only changes
        // what the header shows.
        _header.IsVisible = !shortWindow;
        _compact = compact;
        _name.IsVisible = !compact;
        _header.Padding = compact ? new(0, 0, 0, 14) : new(4, 0, 0, 18);
        _header.HorizontalOptions = compact ? LayoutOptions.Center : LayoutOptions.Start;
        Padding = compact ? new(10, 16, 10, 14) : new(12, 16, 12, 14);
        // Append adds the Pro item, so it collapses along with the nav items.
        foreach (Item i in _items.Values.Append(_pro))
        {
            i.Text.IsVisible = !compact;
            i.Row.Padding = compact ? new(0) : new(13, 0, 8, 0);
            i.Row.ColumnSpacing = compact ? 0 : 12;
            // With zero padding and spacing and the label column set to zero width, only the fixed
            // 22-unit glyph column is left, and it is centered in the rail.
            i.Row.ColumnDefinitions[1].Width = compact ? new(0) : GridLength.Star;
            i.Row.HorizontalOptions = compact ? LayoutOptions.Center : LayoutOptions.Fill;
        }
    }
}

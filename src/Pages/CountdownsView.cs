/*
 * Builds and keeps up to date the countdown home page: a header with the saved count and a new
 * button, a toolbar for search, sort and showing past events, category chips, a hero band and a
 * paged flex grid of event cards. Every control change (debounced search, sort, filter, the past
 * switch, show more) resets or grows _limit and then calls Refresh. Refresh reads Settings and
 * EventStore through Displayed, binds the hero through PickHero, and reconciles _cardViews with
 * the visible page by keeping the unchanged leading cards. SetWidth adapts padding, the header
 * arrangement, the hero width and the card sizes through LayoutCards, while Tick forwards the
 * clock to the hero and cards and collects milestone crossings. _cardViews and _cards.Children are
 * kept in step index for index, because Refresh removes from both by the same index.
 */
using System.Globalization;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using Until.Models;
using Until.Services;

namespace Until.Pages;

/// <summary>The home page: the hero countdown, categories, and the grid of events.</summary>
public sealed class CountdownsView : ContentView
{
    /// <summary>
    /// Used as the right margin between columns, as the bottom margin under every card, and in the
    /// column-count arithmetic of LayoutCards.
    /// </summary>
    const double CardGap = 14;

    /// <summary>Cards rendered per page before the user opts into more.</summary>
    const int PageSize = 60;

    readonly MainPage _host;

    // Toolbar
    readonly Entry _search;
    /// <summary>
    /// Keyed by sort key ("soon", "name", "new"), so SetSort can restyle every chip with the
    /// selected one on.
    /// </summary>
    readonly Dictionary<string, Button> _sortChips = new();
    /// <summary>
    /// Keyed by "all" plus each category key, so SetFilter can mark exactly one chip as selected.
    /// </summary>
    readonly Dictionary<string, Button> _catChips = new();
    readonly Switch _showPast;
    readonly Label _count;
    readonly Label _listTitle;

    // Content
    readonly HeroCard _hero;
    readonly FlexLayout _cards;
    readonly View _empty;
    readonly View _noMatch;
    readonly View _toolbar;
    readonly View _categories;
    /// <summary>
    /// Parallel to _cards.Children: entry i here is child i there, which lets Refresh trim both
    /// lists by index.
    /// </summary>
    readonly List<EventCard> _cardViews = new();
    readonly Grid _header;
    readonly Button _newButton;
    readonly Button _more;
    readonly VerticalStackLayout _stack;

    /// <summary>
    /// Width assumed before the first SetWidth call; 900 selects the wide layout with 32 side
    /// padding.
    /// </summary>
    double _width = 900;
    /// <summary>
    /// Last trimmed query seen by Refresh; a change resets paging to the first page.
    /// </summary>
    string _query = "";
    /// <summary>
    /// Bumped on every keystroke; a pending debounced callback only runs if its captured value is
    /// still current.
    /// </summary>
    int _searchGeneration;
    /// <summary>
    /// Number of cards rendered; grows by PageSize on show more and returns to PageSize on any
    /// filter, sort or query change.
    /// </summary>
    int _limit = PageSize;

    public CountdownsView(MainPage host)
    {
        _host = host;

        // Title column stretches and the button column sizes to content; the second row is only
        // used when SetWidth moves the button under the title.
        _header = new Grid
        {
            ColumnSpacing = 12,
            RowSpacing = 12,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
        };

        var pageTitle = new VerticalStackLayout { Spacing = 2 };
        var titleLabel = Ui.Styled("PageTitle", L.T("NAV_COUNTDOWNS"));
        titleLabel.LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation;
        pageTitle.Add(titleLabel);
        _count = Ui.Styled("MutedLabel", "", "Cd_Count");
        pageTitle.Add(_count);
        // Added without a position, so the title sits in row 0, column 0.
        _header.Add(pageTitle);

        _newButton = Ui.ActionButton("Cd_New", Theme.GAdd, L.T("NEW_COUNTDOWN"), () => _host.RequestNew(), "PrimaryButton", Colors.White).Tap(b =>
        {
            ToolTipProperties.SetText(b, L.T("NEW_COUNTDOWN") + " (Ctrl+N)");
            b.VerticalOptions = LayoutOptions.Center;
        });
        _header.Add(_newButton, 1, 0);

        // ---- Toolbar -------------------------------------------------------

        var toolbar = Ui.Wrap(16, 10);
        _search = new Entry
        {
            AutomationId = "Cd_Search",
            Placeholder = L.T("SEARCH_PLACEHOLDER"),
            WidthRequest = 260,
            ClearButtonVisibility = ClearButtonVisibility.WhileEditing,
        };
        SemanticProperties.SetDescription(_search, L.T("SEARCH_PLACEHOLDER"));
        _search.TextChanged += OnSearchChanged;
        toolbar.Add(_search);

        var sortRow = new WrapLayout { Spacing = 6, LineSpacing = 8 }.Tap(w =>
        {
            w.VerticalOptions = LayoutOptions.Center;
            w.Add(new Label { Text = L.T("SORT_BY"), Style = Theme.S("CaptionLabel"), VerticalOptions = LayoutOptions.Center, Margin = new Thickness(0, 0, 4, 0) });
            // Each chip starts selected when it matches the persisted Settings.Sort; k is a fresh
            // loop variable, so each lambda sets its own key.
            foreach (var (k, key) in new[] { ("soon", "SORT_SOON"), ("name", "SORT_NAME"), ("new", "SORT_NEW") })
            {
                var chip = Ui.Chip("Cd_Sort_" + k, L.T(key), Settings.Sort == k, () => SetSort(k));
                _sortChips[k] = chip;
                w.Add(chip);
            }
        });
        toolbar.Add(sortRow);

        var pastRow = new HorizontalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
        pastRow.Add(new Label { Text = L.T("SHOW_PAST"), Style = Theme.S("MutedLabel"), VerticalOptions = LayoutOptions.Center });
        _showPast = new Switch { AutomationId = "Cd_ShowPast", IsToggled = Settings.ShowPast, VerticalOptions = LayoutOptions.Center };
        SemanticProperties.SetDescription(_showPast, L.T("SHOW_PAST"));
        _showPast.Toggled += OnShowPastToggled;
        pastRow.Add(_showPast);
        toolbar.Add(pastRow);
        _toolbar = toolbar;

        // ---- Category chips ------------------------------------------------

        _categories = Ui.Wrap(8, 8).Tap(w =>
        {
            {
                // The "all" chip comes first, before the per-category chips, and is selected when
                // the persisted filter is "all".
                var chip = Ui.Chip("Cd_Cat_all", L.T("CAT_ALL"), Settings.Filter == "all", () => SetFilter("all"));
                _catChips["all"] = chip;
                w.Add(chip);
            }
            foreach (var cat in Models.Categories.All)
            {
                // Copied into a local so each chip's lambda captures this category's key.
                string k = cat.Key;
                var chip = Ui.Chip("Cd_Cat_" + k, cat.Emoji + "  " + L.T(cat.NameKey), Settings.Filter == k, () => SetFilter(k));
                _catChips[k] = chip;
                w.Add(chip);
            }
        });

        _hero = new HeroCard(e => _host.OpenDetail(e));

        _listTitle = Ui.Styled("SectionTitle", "");
        _listTitle.Margin = new Thickness(0, 6, 0, 0);

        _cards = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            Direction = FlexDirection.Row,
            JustifyContent = FlexJustify.Start,
            AlignItems = FlexAlignItems.Start,
            AlignContent = FlexAlignContent.Start,
        };

        _empty = BuildEmpty();
        _noMatch = BuildNoMatch();

        // Its label is filled in by Refresh, which also shows it only when more results remain
        // beyond _limit.
        _more = Ui.Secondary("Cd_More", "", ShowMore);
        _more.HorizontalOptions = LayoutOptions.Center;
        _more.IsVisible = false;

        _stack = new VerticalStackLayout
        {
            Spacing = 18,
            Padding = new Thickness(32, 28, 32, 40),
        };
        // Stack order is the visual order; Refresh toggles _empty, _noMatch, the toolbar and
        // categories instead of removing them.
        _stack.Add(_header);
        _stack.Add(_toolbar);
        _stack.Add(_categories);
        _stack.Add(_empty);
        _stack.Add(_hero);
        _stack.Add(_listTitle);
        _stack.Add(_cards);
        _stack.Add(_more);
        _stack.Add(_noMatch);
        Content = new ScrollView { Content = _stack };

        // Forced because no cards exist yet; this fills the page from the persisted settings
        // before any width is known.
        Refresh(force: true);
    }

    // ----- Sub-views ---------------------------------------------------------

    View BuildEmpty()
    {
        var stack = new VerticalStackLayout
        {
            Spacing = 12,
            HorizontalOptions = LayoutOptions.Center,
            Padding = new Thickness(8, 24),
            Children =
            {
                new Label { Text = "⏳", FontSize = 56, HorizontalOptions = LayoutOptions.Center },
                Ui.Text(L.T("EMPTY_TITLE"), 22, bold: true, automationId: "Cd_Empty")
                    .Tap(l => l.HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center)
                    .Center(),
                Ui.Styled("MutedLabel", L.T("EMPTY_TEXT"))
                    .Tap(l => { l.HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center; l.MaximumWidthRequest = 460; })
                    .Center(),
                Ui.Wrap(10, 10, centered: true).Tap(w =>
                {
                    w.Margin = new Thickness(0, 8, 0, 0);
                    w.Add(Ui.Primary("Cd_EmptyNew", L.T("EMPTY_NEW"), () => _host.RequestNew()));
                    w.Add(Ui.Secondary("Cd_EmptyHolidays", L.T("EMPTY_HOLIDAYS"), () => _host.Navigate("holidays")));
                }),
            },
        };
        return new Border { Style = Theme.S("CardBorder"), Padding = new Thickness(24, 24), Content = stack };
    }

    View BuildNoMatch()
    {
        var stack = new VerticalStackLayout
        {
            Spacing = 10,
            HorizontalOptions = LayoutOptions.Center,
            Padding = new Thickness(8, 16),
            Children =
            {
                Ui.Text(L.T("NO_MATCH_TITLE"), 17, bold: true, automationId: "Cd_NoMatch").Center(),
                Ui.Styled("MutedLabel", L.T("NO_MATCH_TEXT"))
                    .Tap(l => l.HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center)
                    .Center(),
                Ui.Secondary("Cd_ClearFilters", L.T("CLEAR_FILTERS"), ClearFilters).Center(),
            },
        };
        return new Border { Style = Theme.S("CardBorder"), Content = stack };
    }

    /// <summary>
    /// Example: typing "abc" quickly gives generations 1, 2 and 3; the first two callbacks see
    /// _searchGeneration at 3 and return, so only one refresh runs, 140 ms after the last key.
    /// </summary>
    void OnSearchChanged(object? sender, TextChangedEventArgs e)
    {
        // Debounce typing: only the last keystroke within the delay triggers a refresh.
        int gen = ++_searchGeneration;
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(140), () =>
        {
            if (gen != _searchGeneration) return;
            Ui.Safe(() =>
            {
                // Results change with the query, so paging restarts from the first page.
                _limit = PageSize;
                Refresh(force: false);
            });
        });
    }

    void OnShowPastToggled(object? sender, ToggledEventArgs e)
    {
        Ui.Safe(() =>
        {
            // Persisted first because Displayed reads Settings.ShowPast rather than the switch.
            Settings.ShowPast = e.Value;
            _limit = PageSize;
            Refresh(force: false);
        });
    }

    /// <summary>
    /// Example: with 150 matches and _limit 60, one click makes it 120; Refresh keeps the first 60
    /// cards by prefix match and creates only 60 new ones.
    /// </summary>
    void ShowMore()
    {
        _limit += PageSize;
        Refresh(force: false);
    }

    void ClearFilters()
    {
        // Setting Text raises TextChanged, so a debounced refresh follows in addition to the one
        // from SetFilter.
        _search.Text = "";
        // Only assigned when off, since toggling raises OnShowPastToggled, which writes Settings
        // and refreshes again.
        if (!_showPast.IsToggled) _showPast.IsToggled = true;
        SetFilter("all");
    }

    void SetSort(string key)
    {
        Settings.Sort = key;
        // Every chip is restyled so the previous selection turns off.
        foreach (var (k, b) in _sortChips) Ui.SetChip(b, k == key);
        _limit = PageSize;
        Refresh(force: false);
    }

    void SetFilter(string key)
    {
        Settings.Filter = key;
        foreach (var (k, b) in _catChips) Ui.SetChip(b, k == key);
        _limit = PageSize;
        Refresh(force: false);
    }

    /// <summary>Moves focus to the search box (⌘F / Ctrl+F).</summary>
    public void FocusSearch() => _search.Focus();

    // ----- Filtering & sorting ------------------------------------------------

    /// <summary>Everything the user should currently see: active category, past shelf, search query, and the chosen sort.</summary>
    List<CountEvent> Displayed(DateTime now)
    {
        // Snapshots the three inputs once so the whole pass uses one consistent filter, past
        // setting and culture.
        string filter = Settings.Filter;
        bool showPast = Settings.ShowPast;
        string q = _search.Text?.Trim() ?? "";
        var cmp = Fmt.Culture.CompareInfo;

        var rows = new List<(CountEvent Ev, Moment M)>();
        foreach (var e in EventStore.Events)
        {
            // Categories are compared by the key Categories.Of returns for the event's stored
            // category.
            if (filter != "all" && Models.Categories.Of(e.Category).Key != filter) continue;
            // The Moment gives Past and Target, which drive both the past filter here and the sort
            // below.
            var m = DateMath.At(e, now);
            if (!showPast && m.Past) continue;
            // An event matches when the trimmed query occurs in its title or its note, ignoring
            // case and diacritics through the culture's CompareInfo, so "cafe" finds "Café"; a
            // null title or note counts as empty.
            if (q.Length > 0 &&
                cmp.IndexOf(e.Title ?? "", q, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) < 0 &&
                cmp.IndexOf(e.Note ?? "", q, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) < 0)
            {
                continue;
            }
            rows.Add((e, m));
        }

        // Pinned entries always float to the front of the grid and the hero slot.
        string sort = Settings.Sort;
        // Pinned rows come before unpinned ones under every sort; the chosen sort only orders
        // within each group.
        rows.Sort((a, b) =>
        {
            if (a.Ev.Pinned != b.Ev.Pinned) return a.Ev.Pinned ? -1 : 1;
            switch (sort)
            {
                case "name":
                {
                    // Equal names, ignoring case, fall back to the earlier target first.
                    int byName = string.Compare(a.Ev.Title, b.Ev.Title, Fmt.Culture, CompareOptions.IgnoreCase);
                    return byName != 0 ? byName : a.M.Target.CompareTo(b.M.Target);
                }
                case "new":
                    // Arguments reversed so the most recently created event comes first.
                    return b.Ev.Created.CompareTo(a.Ev.Created);
                default:
                    // Upcoming by soonest, then finished by most recent.
                    if (a.M.Past != b.M.Past) return a.M.Past ? 1 : -1;
                    // Upcoming events go earliest target first; past events go latest target
                    // first, so the most recently finished leads.
                    return a.M.Past ? b.M.Target.CompareTo(a.M.Target) : a.M.Target.CompareTo(b.M.Target);
            }
        });

        return rows.Select(x => x.Ev).ToList();
    }

    /// <summary>The event that deserves the spotlight band: a pinned one first, otherwise the next event to occur.</summary>
    static CountEvent? PickHero(List<CountEvent> shown, DateTime now)
    {
        // Displayed already puts pinned events first, so this is the first pinned event in the
        // current sort.
        var pinned = shown.FirstOrDefault(e => e.Pinned);
        if (pinned != null) return pinned;
        // Otherwise scans for the earliest upcoming target; on equal targets the earlier event in
        // the list keeps the spot.
        CountEvent? soonest = null;
        var soonestAt = DateTime.MaxValue;
        foreach (var e in shown)
        {
            var m = DateMath.At(e, now);
            if (m.Past) continue;
            if (m.Target < soonestAt) { soonestAt = m.Target; soonest = e; }
        }
        // When every shown event is past, the first shown one is used; an empty list yields null.
        return soonest ?? shown.FirstOrDefault();
    }

    // ----- Rendering ----------------------------------------------------------

    /// <param name="force">Rebuild every card (a layout change, not just a data change).</param>
    public void Refresh(bool force = false)
    {
        // One timestamp is used for filtering, the hero and every new card, so they agree on what
        // is past.
        var now = DateTime.Now;
        var q = _search.Text?.Trim() ?? "";
        // Catches query changes even when Refresh is called from outside the search handler.
        if (q != _query) { _query = q; _limit = PageSize; }
        var shown = Displayed(now);

        // The count reflects all saved events, not the filtered list; free users see it against
        // the free limit.
        int saved = EventStore.Count;
        _count.Text = ProManager.IsPro
            ? L.P("N_COUNTDOWNS", saved)
            : L.F("COUNT_OF_LIMIT", Fmt.Number(saved), Fmt.Number(EventStore.FreeLimit));

        // "Empty" means nothing is saved at all; saved events filtered down to zero show the
        // no-match panel instead.
        bool empty = saved == 0;
        _empty.IsVisible = empty;
        _toolbar.IsVisible = !empty;
        _categories.IsVisible = !empty;
        _noMatch.IsVisible = !empty && shown.Count == 0;
        _listTitle.IsVisible = shown.Count > 0;
        // The plain heading appears only with the "all" filter and no query; otherwise the heading
        // counts all matches, not just the rendered page.
        _listTitle.Text = (Settings.Filter == "all" && q.Length == 0)
            ? L.T("ALL_COUNTDOWNS")
            : L.P("N_RESULTS", shown.Count);

        // Hero band: the one pinned event, else the next-soonest.
        _hero.Bind(PickHero(shown, now), now, HeroWidth);

        // Never render an unbounded list: a user with tens of thousands of events would pay a
        // widget per card every refresh. Show a page at a time, with an explicit "show more".
        var page = shown.Count > _limit ? shown.GetRange(0, _limit) : shown;

        // Recreate from the first changed card on. A forced refresh (layout change) rebuilds all.
        int match = 0;
        // Example: current cards [A, B, C] and new page [A, B, D, E] give match 2, so C is removed
        // and D and E are created while A and B stay.
        if (!force)
        {
            while (match < _cardViews.Count && match < page.Count && _cardViews[match].Event == page[match]) match++;
        }
        // A re-layout is needed only when cards were removed or added; an identical page leaves
        // sizes and margins untouched.
        bool reflow = match < _cardViews.Count || match != page.Count;

        // Removes from the end backwards so the remaining indices stay valid in both parallel
        // lists.
        for (int i = _cardViews.Count - 1; i >= match; i--)
        {
            _cards.Children.RemoveAt(i);
            _cardViews.RemoveAt(i);
        }
        for (int i = match; i < page.Count; i++)
        {
            // The index passed in stays correct for kept cards, since only cards from match onward
            // are rebuilt.
            var card = MakeCard(page[i], i, now);
            _cardViews.Add(card);
            _cards.Children.Add(card);
        }
        if (reflow) LayoutCards();

        // Example: 130 matches with _limit 60 leaves 70 extra, and the button offers min(70, 60) =
        // 60 more.
        int extra = shown.Count - page.Count;
        _more.IsVisible = extra > 0;
        if (extra > 0) _more.Text = L.P("CD_SHOW_MORE", Math.Min(extra, PageSize));
    }

    EventCard MakeCard(CountEvent e, int index, DateTime now)
    {
        var card = new EventCard(e, index, now,
            () => _host.OpenDetail(e),
            () => _host.OpenEditor(e),
            () => _host.ConfirmDelete(e));
        // No shrink or grow, so each card keeps exactly the WidthRequest that LayoutCards assigns.
        FlexLayout.SetShrink(card, 0f);
        FlexLayout.SetGrow(card, 0f);
        return card;
    }

    /// <summary>Live tick: returns cards whose progress crossed a milestone.</summary>
    public List<CountEvent> Tick(DateTime now)
    {
        var crossed = new List<CountEvent>();
        // A hidden page neither advances its cards nor reports crossings.
        if (!IsVisible) return crossed;

        _hero.Tick(now);

        foreach (var card in _cardViews)
        {
            // A card reports true from its own Tick when it crosses a milestone; its event is
            // returned to the caller.
            if (card.Tick(now)) crossed.Add(card.Event);
        }
        return crossed;
    }

    // ----- Layout -------------------------------------------------------------

    public void SetWidth(double width)
    {
        // Non-positive widths are ignored, leaving the previous layout in place.
        if (width <= 0) return;
        _width = width;
        // Below 600 the page uses 16 side padding, matching HeroWidth and LayoutCards.
        bool narrow = width < 600;
        double side = narrow ? 16 : 32;
        _stack.Padding = new Thickness(side, narrow ? 16 : 28, side, 40);

        // Example: width 400 gives side 16 and a search box of 400 - 32 - 12 = 356; wide layouts
        // keep 260.
        _search.WidthRequest = narrow ? Math.Max(160, width - 2 * side - 12) : 260;

        // When the header can't fit its title and big button in one row, stack the button below.
        bool stackHeader = width - 2 * side < 440;
        // Example: width 470 has side 16 and 438 of content, under 440, so the button moves to row
        // 1, column 0; width 700 leaves 636 and keeps it beside the title.
        _header.RowSpacing = stackHeader ? 12 : 0;
        Grid.SetRow(_newButton, stackHeader ? 1 : 0);
        Grid.SetColumn(_newButton, stackHeader ? 0 : 1);
        _newButton.HorizontalOptions = stackHeader ? LayoutOptions.Start : LayoutOptions.End;

        // Rebinds the current hero at the new width; nothing is bound when there is no hero event.
        if (_hero.Event != null) _hero.Bind(_hero.Event, DateTime.Now, HeroWidth);

        // Card sizes depend on _width, so they are recomputed on every width change.
        LayoutCards();
    }

    /// <summary>
    /// Content width inside the stack's side padding, e.g. 900 - 64 = 836.
    /// </summary>
    double HeroWidth => _width - 2 * (_width < 600 ? 16 : 32);

    void LayoutCards()
    {
        double side = _width < 600 ? 16 : 32;
        // Subtracts 2 more than the padding and never goes below 200.
        double available = Math.Max(200, _width - 2 * side - 2);
        const double min = 250;
        // Example: width 900 gives available 834, columns floor((834 + 14) / 264) = 3, and card
        // width floor((834 - 28) / 3) - 0.5 = 267.5.
        int columns = Math.Max(1, (int)Math.Floor((available + CardGap) / (min + CardGap)));
        // -0.5 keeps the row comfortably inside its container on odd widths.
        double width = Math.Floor((available - CardGap * (columns - 1)) / columns) - 0.5;

        for (int i = 0; i < _cardViews.Count; i++)
        {
            // Widths within 0.5 of the target are left alone to avoid needless re-measures.
            if (Math.Abs(_cardViews[i].WidthRequest - width) > 0.5) _cardViews[i].WidthRequest = width;
            // The right-most column has no gap. Only touch the margin when it changes: rebinding it
            // re-arranges the card and thrashes the flex layout on every resize tick.
            bool lastInRow = i % columns == columns - 1;
            // With 3 columns, cards at indices 2, 5, 8 and so on get no right margin; every card
            // keeps a bottom gap.
            var margin = new Thickness(0, 0, lastInRow ? 0 : CardGap, CardGap);
            if (_cardViews[i].Margin != margin) _cardViews[i].Margin = margin;
        }
    }

}

/*
 * Shows one event's live countdown in a sheet. Open stores the event, Build creates every control
 * from scratch, ShowSheet shows the sheet, Tick fills the controls from a single Moment computed
 * by DateMath.At, and Fit sizes the sheet. Tick runs again with each new time. It writes a control
 * only when its value differs, and it caches the breakdown and milestone strings so that unchanged
 * frames cost little. Rebind and SetSize repeat Build, then a forced Tick, then Fit, because Build
 * leaves the time-dependent labels empty. Build replaces the control fields each time, so handlers
 * read fields at click time rather than capturing controls.
 */
namespace Until.Pages;

using System;
using System.Collections.Generic;
using System.Linq;
using global::Microsoft.Maui;
using global::Microsoft.Maui.ApplicationModel.DataTransfer;
using global::Microsoft.Maui.Controls;
using global::Microsoft.Maui.Dispatching;
using global::Microsoft.Maui.Graphics;
using global::Microsoft.Maui.Layouts;
using Until.Models;
using Until.Services;
using L = Until.L;

/// <summary>
/// Counting view of one event: banner, tiles, figures, history and quick actions. Every value is
/// recomputed on each tick from DateMath.At, so the countdown can never disagree with the event's
/// status.
/// </summary>
public sealed class DetailOverlay : Overlay
{
    /// <summary>
    /// Null until Open. Rebind swaps it for the store's current instance, and every action handler
    /// reads it when it runs.
    /// </summary>
    private CountEvent? _e;
    private Grid _banner = new();
    private Border? _noteCard;
    private VerticalStackLayout? _body;

    /// <summary>
    /// These starting instances only keep the fields non-null before the first Open; each Build
    /// replaces them.
    /// </summary>
    private Label _title = new(), _date = new(), _rel = new(), _repeat = new(), _turns = new();
    private Label _percent = new(), _today = new(), _breakdown = new(), _note = new();
    private Label _milestones = new(), _breakdownTitle = new(), _emoji = new();
    private ProgressBar _bar = new();
    /// <summary>
    /// Build replaces this placeholder with a row sized for compact or regular mode.
    /// </summary>
    private TileRow _tiles = new("Dt_", 40, 12, 80, true, false, 10);
    /// <summary>
    /// Null for Pro users, so Tick has nothing to toggle for them.
    /// </summary>
    private View? _workLocked;
    private GraphicsView _ring = new();
    /// <summary>
    /// Kept across builds: Build recolours it and attaches it to each new GraphicsView, so its
    /// Progress carries over.
    /// </summary>
    private readonly RingDrawable _ringDrawable = new();
    private Button _pin = new(), _close = new();
    /// <summary>
    /// Holds the current build's action buttons so Rebind can find the focused one by AutomationId
    /// and refocus its replacement.
    /// </summary>
    private readonly List<Button> _actions = new();
    /// <summary>
    /// Caches that let Tick and RenderMilestones skip writing unchanged text; Build resets both to
    /// "" so the fresh labels get filled on the first Tick.
    /// </summary>
    private string _lastMilestones = "", _lastBreakdown = "";
    private bool _compact;
    /// <summary>
    /// SetSize overwrites this with the base class's SheetWidth; SizeTilesFor reads it.
    /// </summary>
    private double _sheetWidth = 780;
    /// <summary>
    /// A value of -1 means no tile count is sized yet, so the next Tick sizes the tiles whatever
    /// count it gets.
    /// </summary>
    private int _tileCount = -1;

    public DetailOverlay(MainPage host) : base(host, 780) { }

    public CountEvent? Event => _e;
    public override View? InitialFocus => _close;

    // ---------------------------------------------------------------------
    // Lifecycle
    // ---------------------------------------------------------------------

    public void Open(CountEvent e)
    {
        // Build needs the event, and Tick does nothing unless IsOpen holds, so the steps run in
        // this order, and Fit comes last so it measures filled-in text.
        _e = e;
        Build();
        ShowSheet();
        Tick(DateTime.Now, true);
        Fit();
    }

    /// <summary>Data changed beneath us (pin from card, bulk action, count step). Cheap no-op otherwise.</summary>
    public void Rebind(bool force = false)
    {
        if (!IsOpen || _e == null)
            return;
        // Re-reads from the store; if the event is gone, the sheet closes instead of showing stale
        // data.
        var fresh = EventStore.Find(_e.Id);
        if (fresh == null) { Close(); return; }
        // The same instance counts as unchanged unless the caller forces a rebuild; TogglePin
        // stores a modified clone, so its change arrives here as a different instance.
        if (!force && ReferenceEquals(fresh, _e)) return;

        // Rebuild destroys focus with its controls; remember and restore it so keyboard users
        // don't fall through to the page behind when, say, a right-click pin rebinds the open sheet.
        var focused = _close.IsFocused ? _close.AutomationId
            : _actions.FirstOrDefault(b => b.IsFocused)?.AutomationId;
        _e = fresh;
        Build();
        Tick(DateTime.Now, true);
        Fit();
        if (focused is not null)
        {
            // The old buttons are gone after Build, so the new one is found by its AutomationId;
            // focusing is dispatched to run after the current work.
            var target = focused == _close.AutomationId ? _close : _actions.FirstOrDefault(b => b.AutomationId == focused);
            if (target is not null)
                Dispatcher.Dispatch(() => target.Focus());
        }
    }

    // ---------------------------------------------------------------------
    // Layout — a banner above a scrolling body
    // ---------------------------------------------------------------------

    private void Build()
    {
        // Callers set _e before calling Build, so the null-forgiving read holds.
        var e = _e!;
        var ink = Ink.For(e);
        _lastMilestones = _lastBreakdown = "";

        // Cleared so the list only ever holds the buttons of the current build.
        _actions.Clear();
        // Registers a button for focus restoration and returns it, so it can wrap the ActionButton
        // calls inline.
        Button Act(Button b) { _actions.Add(b); return b; }

        // Banner: the event's background behind the header.
        _banner = new Grid();
        Ui.ApplyEventBackground(_banner, e, out _);
        // This padding must match the one in SizeTilesFor, or the tiles would be fitted to the
        // wrong width.
        var pad = _compact ? 18 : 28;

        // Ring badge with the title and date beside it.
        var head = new VerticalStackLayout { Spacing = 16, Padding = new Thickness(pad, pad, pad, pad - 4) };
        // The right margin keeps the header clear of the close button.
        var headGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 16,
            Margin = new Thickness(0, 0, 44, 0),
        };
        _ringDrawable.Accent = ink.Fill;
        _ringDrawable.Track = ink.Track;
        _ringDrawable.Fill = ink.RingInside;
        _ring = new GraphicsView
        {
            Drawable = _ringDrawable,
            WidthRequest = 78,
            HeightRequest = 78,
            InputTransparent = true,
        };
        _emoji = new Label
        {
            AutomationId = "Dt_Emoji", Text = e.Emoji, FontSize = 34,
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
        };
        var badge = new Grid
        {
            WidthRequest = 78, HeightRequest = 78,
            VerticalOptions = LayoutOptions.Center,
        };
        badge.Add(_ring);
        badge.Add(_emoji);
        headGrid.Add(badge, 0, 0);

        var copy = new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
        _title = new Label
        {
            AutomationId = "Dt_Title", Text = EventText.DisplayTitle(e),
            FontSize = _compact ? 22 : 28,
            FontAttributes = FontAttributes.Bold, TextColor = ink.Text,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        // Weekday + date read as one line; the relative age sits beside it, quieter.
        _date = new Label
        {
            AutomationId = "Dt_Date", FontSize = 15,
            TextColor = ink.Muted, LineBreakMode = LineBreakMode.WordWrap,
        };
        _rel = new Label
        {
            AutomationId = "Dt_InDays", FontSize = 15,
            TextColor = ink.Muted, IsVisible = false,
        };
        copy.Add(_title);
        var dline = Ui.Row(6, 2);
        dline.Add(_date);
        dline.Add(_rel);
        copy.Add(dline);
        headGrid.Add(copy, 1, 0);
        head.Add(headGrid);

        // The tiles share one row with the "today" label that replaces them on the day.
        var tilesRow = new Grid();
        // Compact mode uses smaller sizes: 30 against 40 and 62 against 80.
        _tiles = new TileRow("Dt_", _compact ? 30 : 40, 12, _compact ? 62 : 80, true, false, 10);
        _tiles.SetInk(ink);
        // Forces the next Tick to size the new row, since it starts unsized.
        _tileCount = -1;
        tilesRow.Add(_tiles);
        // Shares the grid cell with the tiles; Tick shows exactly one of the two, depending on
        // IsToday.
        _today = new Label { Text = L.T("TODAY_BANG"), FontSize = 36, FontAttributes = FontAttributes.Bold, TextColor = ink.Text, IsVisible = false };
        tilesRow.Add(_today);
        head.Add(tilesRow);

        // Repeat and anniversary tags under the tiles.
        var meta = Ui.Wrap(8, 8, false);
        var repeatChip = new HorizontalStackLayout { Spacing = 6, VerticalOptions = LayoutOptions.Center };
        repeatChip.Add(Ui.Glyph(Theme.GRepeat, 13, ink.Muted));
        _repeat = new Label
        {
            AutomationId = "Dt_Repeat", FontSize = 13,
            TextColor = ink.Text, VerticalOptions = LayoutOptions.Center,
        };
        repeatChip.Add(_repeat);
        Ui.AddTo(meta, new Border
        {
            BackgroundColor = ink.Tile,
            StrokeThickness = 0,
            StrokeShape = Theme.Round(12),
            Padding = new Thickness(10, 4),
            Content = repeatChip,
        });
        // Sits inside a Border chip; Tick hides the whole chip through _turns.Parent when there is
        // no line to show.
        _turns = new Label { AutomationId = "Dt_Turns", FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = ink.Text, VerticalOptions = LayoutOptions.Center };
        Ui.AddTo(meta, new Border
        {
            BackgroundColor = ink.Tile,
            StrokeThickness = 0,
            StrokeShape = Theme.Round(12),
            Padding = new Thickness(10, 4),
            Content = _turns,
        });
        head.Add(meta);

        var percentRow = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 12 };
        _bar = new ProgressBar { AutomationId = "Dt_Progress", ProgressColor = ink.Fill, BackgroundColor = ink.Track, HeightRequest = 6, VerticalOptions = LayoutOptions.Center };
        _percent = new Label { AutomationId = "Dt_Percent", FontSize = 13, TextColor = ink.Muted, VerticalOptions = LayoutOptions.Center };
        percentRow.Add(_bar, 0, 0);
        percentRow.Add(_percent, 1, 0);
        head.Add(percentRow);

        _banner.Add(head);

        // Body
        var body = new VerticalStackLayout { Spacing = 16, Padding = new Thickness(_compact ? 16 : 24, 20, _compact ? 16 : 24, 24) };
        _body = body;

        var bar = Ui.Row(8, 8);
        // The handlers check and read _e when clicked rather than capturing e, so after a Rebind
        // they act on the fresh instance.
        Ui.AddTo(bar, Act(Ui.ActionButton("Dt_Edit", Theme.GEdit, L.T("ACT_EDIT"), () => { if (_e != null) Host.OpenEditor(_e); }, "SecondaryButton")));
        // The icon and label reflect Pinned as it was at build time; only a rebuild changes them.
        _pin = Act(Ui.ActionButton("Dt_Pin", e.Pinned ? Theme.GUnpin : Theme.GPin, e.Pinned ? L.T("ACT_UNPIN") : L.T("ACT_PIN"), TogglePin, "SecondaryButton"));
        Ui.AddTo(bar, _pin);
        Ui.AddTo(bar, Act(Ui.ActionButton("Dt_Dup", Theme.GDuplicate, L.T("ACT_DUPLICATE"), () => { if (_e != null) Host.Duplicate(_e); }, "SecondaryButton")));
        Ui.AddTo(bar, Act(Ui.ActionButton("Dt_Copy", Theme.GCopy, L.T("ACT_COPY"), CopyText, "SecondaryButton")));
        Ui.AddTo(bar, Act(Ui.ActionButton("Dt_Present", Theme.GFullScreen, L.T("ACT_PRESENT"), () => { if (_e != null) Host.Present(_e); }, "SecondaryButton")));
        // The mini view carries a Pro badge for free users.
        var miniCell = Ui.WithProBadge(Act(Ui.ActionButton("Dt_Mini", Theme.GMini, L.T("ACT_MINI"), () => { if (_e != null) Host.Mini(_e); }, "SecondaryButton")), out var miniBadge);
        // Read once per Build, so a change in Pro status shows only after the next rebuild.
        miniBadge.IsVisible = !ProManager.IsPro;
        Ui.AddTo(bar, miniCell);
        Ui.AddTo(bar, Act(Ui.ActionButton("Dt_Delete", Theme.GDelete, L.T("ACT_DELETE"), () => { if (_e != null) Host.ConfirmDelete(_e); }, "DangerButton", Theme.Danger)));
        body.Add(bar);

        var breakdownStack = new VerticalStackLayout { Spacing = 10 };
        _breakdownTitle = Ui.Styled("SectionTitle");
        breakdownStack.Add(_breakdownTitle);
        _breakdown = new Label { AutomationId = "Dt_Breakdown", FontSize = 15, LineHeight = 1.35, TextColor = Theme.Text };
        breakdownStack.Add(_breakdown);

        // The locked workdays row appears only for non-Pro users, while Breakdown adds the
        // workdays line only for Pro users, so the two never show together.
        if (!ProManager.IsPro)
        {
            var workBtn = Ui.Ghost("Dt_WorkPro", L.T("DT_WORKDAYS_LOCKED"), () => Host.ShowPro("PRO_REASON_WORKDAYS"));
            workBtn.Padding = new Thickness(0, 4); workBtn.HorizontalOptions = LayoutOptions.Start;
            var row = Ui.Row(8, 4);
            row.Add(workBtn);
            row.Add(Ui.ProChip());
            _workLocked = row;
            breakdownStack.Add(row);
        }
        else
        {
            _workLocked = null;
        }
        body.Add(Ui.Card(breakdownStack, 20));

        // Note
        _note = new Label { AutomationId = "Dt_Note", FontSize = 14, TextColor = Theme.Text, LineBreakMode = LineBreakMode.WordWrap };
        var noteStack = new VerticalStackLayout { Spacing = 8 };
        noteStack.Children.Add(Ui.Styled("SectionTitle", L.T("DT_NOTE")));
        noteStack.Children.Add(_note);
        _noteCard = Ui.Card(noteStack, 20);
        body.Add(_noteCard);

        // Milestones
        var mileStack = new VerticalStackLayout { Spacing = 10 };
        mileStack.Children.Add(Ui.Styled("SectionTitle", L.T("DT_MILESTONES")));
        _milestones = new Label { AutomationId = "Dt_Milestones", FontSize = 14, LineHeight = 1.5 };
        mileStack.Children.Add(_milestones);
        body.Add(Ui.Card(mileStack, 20));

        // Re-fit once the width settles, so the banner and panel share one width.
        var content = new VerticalStackLayout { Spacing = 0 };
        content.Children.Add(_banner);
        content.Children.Add(body);
        // Each size change schedules another Fit while the sheet is open, so the height follows
        // the width once layout settles.
        content.SizeChanged += (_, _) => { if (IsOpen) Dispatcher.Dispatch(Fit); };

        var stackGrid = new Grid();
        var scroll = new ScrollView { Content = content };
        stackGrid.Add(scroll);
        // The tooltip text appends the Esc hint to the localized close label.
        _close = Ui.Icon("Dt_Close", Theme.GClose, L.T("ACT_CLOSE") + " (Esc)", Close,
            ink.IconButtonStyle);
        _close.HorizontalOptions = LayoutOptions.End;
        _close.VerticalOptions = LayoutOptions.Start;
        _close.Margin = new Thickness(0, 14, 14, 0);
        stackGrid.Add(_close);

        Sheet.Content = stackGrid;

        _note.Text = e.Note ?? "";
        // Null, empty and whitespace-only notes all hide the card, even though the label text is
        // still assigned.
        _noteCard!.IsVisible = !string.IsNullOrWhiteSpace(e.Note);
        _repeat.Text = Fmt.RepeatText(e);

        // Initial height uses the banner's width; re-fit once the width settles.
        FitToContent(scroll, content, 0);
    }

    private void TogglePin()
    {
        // Toggles against the store's latest copy rather than _e, so the flip starts from current
        // data; a deleted event does nothing.
        var cur = _e == null ? null : EventStore.Find(_e.Id);
        if (cur == null) return;
        // The stored instance is left unmodified; a clone with the flipped flag is written back
        // through Update.
        var next = cur.Clone(fresh: false); next.Pinned = !cur.Pinned;
        EventStore.Update(next);
        Host.Toast(next.Pinned ? L.T("TOAST_PINNED") : L.T("TOAST_UNPINNED"));
    }

    private void CopyText()
    {
        if (_e == null) return;
        // The text is built with the current time before the async hop, so it matches the moment
        // of the click.
        var text = EventText.CopyText(_e, DateTime.Now);
        Ui.SafeAsync(async () =>
        {
            // The toast follows the await, so it appears only after the clipboard write has
            // completed.
            await Clipboard.Default.SetTextAsync(text);
            Host.Toast(L.T("TOAST_COPIED"));
        });
    }

    // ---------------------------------------------------------------------
    // Live counting
    // ---------------------------------------------------------------------

    public void Tick(DateTime now, bool force = false)
    {
        if (!IsOpen || _e == null)
            return;
        var e = _e;
        // One Moment drives every value below, keeping tiles, bar, ring and text consistent within
        // a tick.
        var m = DateMath.At(e, now);

        var date = Fmt.DateOf(e, m.Target);
        if (_date.Text != date)
            _date.Text = date;
        // A null distance hides the relative label; otherwise it shows the distance prefixed with
        // a middle dot.
        var age = EventText.DateDistance(m, now);
        _rel.IsVisible = age != null;
        if (age != null && _rel.Text != "· " + age)
            _rel.Text = "· " + age;

        _today.IsVisible = m.IsToday;
        _tiles.IsVisible = !m.IsToday;
        if (!m.IsToday)
        {
            // Resize the tiles only when their count changes (or when forced).
            var span = Countdown.For(m, now, Settings.Units, Settings.ShowSeconds);
            // Resizing is skipped while the count of tile units stays the same, so widths stay
            // stable between ticks; force re-sizes after a rebuild.
            if (span.Count != _tileCount || force)
                SizeTilesFor(span.Count);
            _tiles.Update(span);
        }

        // Anniversary count when a starting year is known; past events show the time since instead.
        string? sinceLine = e.SinceYear != null && m.Turns is int turns && turns > 0 ? Fmt.Turns(e, turns) : null;
        if (m.Past) sinceLine = EventText.SinceLine(m, now);
        if (_turns.Parent is View turnsTag) turnsTag.IsVisible = sinceLine != null;
        if (sinceLine != null && _turns.Text != sinceLine)
            _turns.Text = sinceLine;

        // Past and today pin the fraction at 1.0, so only an upcoming event shows partial
        // progress.
        var fraction = m.Past || m.IsToday ? 1.0 : m.Progress;
        // Tiny changes are ignored: a move from 0.40000 to 0.40010 differs by 0.0001, below
        // 0.0002, so the bar is not written.
        if (Math.Abs(_bar.Progress - fraction) > 0.0002)
            _bar.Progress = fraction;
        // Text is semantic: a screen reader announces "40% of the wait", not "4-0-%".
        var pct = m.IsToday ? L.T("CAP_ITS_THE_DAY")
            : m.Past ? L.T("CAP_COUNTING_UP")
            : L.F("PERCENT_OF_WAIT", Fmt.Percent(fraction));
        if (_percent.Text != pct)
            _percent.Text = pct;

        // Past and today leave the ring full; only the Remaining state drains it.
        if (Math.Abs(_ringDrawable.Progress - fraction) > 0.001 || force)
        {
            _ringDrawable.Progress = fraction;
            _ring.Invalidate();
        }

        // Written every tick without comparison; the three titles match the past, today and
        // upcoming states.
        _breakdownTitle.Text = m.Past ? L.T("DT_TIME_SINCE") : m.IsToday ? L.T("DT_TODAY_TITLE") : L.T("DT_TIME_LEFT");
        var breakdown = Breakdown(m, now);
        if (breakdown != _lastBreakdown)
        {
            _lastBreakdown = breakdown;
            _breakdown.Text = breakdown;
        }
        if (_workLocked != null)
            _workLocked.IsVisible = !m.Past && !m.IsToday;

        // Milestones refresh once a minute; actions force it.
        if (force || now.Second == 0)
            RenderMilestones(e, m, now);
    }

    /// <summary>
    /// Builds the breakdown as lines of the same span in different units. For a 10-day span: the
    /// Duration line, then weeks 1 with rest 3, joined as a weeks-plus-days line, then no calendar
    /// line because years and months are zero, then 240 hours, then 14400 minutes.
    /// </summary>
    private static string Breakdown(Moment m, DateTime now)
    {
        if (m.IsToday)
            return L.T("DT_TODAY_TEXT");

        var (from, to) = Countdown.Span(m, now);
        var span = to - from;
        var lines = new List<string> { Fmt.Duration(span, true) };

        long days = (long)Math.Floor(span.TotalDays);
        if (days >= 7)
        {
            var w = days / 7L;
            var rest = days % 7L;
            lines.Add(rest > 0 ? L.P("N_WEEKS", w) + " " + L.P("N_DAYS", rest) : L.P("N_WEEKS", w));
        }

        // The calendar line is added only when years or months are non-zero; below a month, the
        // weeks line already covers it.
        var (y, mo, dd, _) = DateMath.Calendar(from, to);
        if (y > 0 || mo > 0)
        {
            var parts = new List<string>();
            if (y > 0) parts.Add(L.P("N_YEARS", y));
            if (mo > 0) parts.Add(L.P("N_MONTHS", mo));
            if (dd > 0) parts.Add(L.P("N_DAYS", dd));
            lines.Add(string.Join(" ", parts));
        }

        var hours = (long)Math.Floor(span.TotalHours);
        if (hours >= 24)
            lines.Add(L.P("N_HOURS", hours));
        // Clamped to at least 1, so a span of 30 seconds, which floors to 0, still reads as one
        // minute.
        lines.Add(L.P("N_MINUTES", Math.Max(1, (long)Math.Floor(span.TotalMinutes))));

        // Working days from now to the target are listed only for upcoming events and Pro users.
        if (!m.Past && ProManager.IsPro)
            lines.Add(L.P("N_WORKDAYS", DateMath.WorkingDays(now, m.Target)));

        // Distinct drops exact repeats and keeps the first occurrence of each, so the line order
        // holds.
        return string.Join("\n", lines.Distinct());
    }

    private void RenderMilestones(CountEvent e, Moment m, DateTime now)
    {
        var marks = Milestones.For(e, m, now, Settings.DayOne);
        // The key covers each mark's kind, number and date plus today's date and the today flag,
        // so the text is rebuilt when the marks change or the day rolls over and the relative day
        // counts shift.
        var key = string.Join(",", marks.Select(x => x.Kind.ToString() + x.N + x.Date.Ticks)) + "|" + now.Date.Ticks + "|" + m.IsToday;
        if (key == _lastMilestones) return;
        _lastMilestones = key;

        var doc = new FormattedString();
        // With no marks, a single muted line replaces the list, and its text differs on the
        // event's day.
        if (marks.Count == 0)
        {
            doc.Spans.Add(new Span { Text = m.IsToday ? L.T("MS_TODAY") : L.T("MS_NONE"), TextColor = Theme.Muted });
            _milestones.FormattedText = doc;
            return;
        }

        var today = now.Date;
        for (int i = 0; i < marks.Count; i++)
        {
            var x = marks[i];
            var name = x.Kind switch
            {
                MilestoneKind.DMinus => L.F("MS_DMINUS", x.N),
                MilestoneKind.Halfway => L.T("MS_HALFWAY"),
                _ => L.F("MS_NTH_DAY", Fmt.Ordinal(x.N)),
            };
            // Only dates strictly before today count as past; a mark dated today gets the star and
            // accent colour instead.
            var past = x.Date < today;
            var inDays = past
                ? Fmt.AgoDays(DateMath.CalendarDays(x.Date, today))
                : Fmt.InDays(DateMath.CalendarDays(today, x.Date));
            var marker = past ? "✓" : x.Date == today ? "★" : "○";
            var color = past ? Theme.Faint : x.Date == today ? Theme.Accent : Theme.Text;

            doc.Spans.Add(new Span { Text = marker + "  ", TextColor = past ? Theme.Success : Theme.Accent });
            doc.Spans.Add(new Span { Text = name, TextColor = color, FontAttributes = FontAttributes.Bold });
            doc.Spans.Add(new Span { Text = "  ·  " + Fmt.DateText(x.Date) + "  ·  " + inDays, TextColor = past ? Theme.Faint : Theme.Muted });
            // A newline separates entries, with none after the last one.
            if (i < marks.Count - 1)
                doc.Spans.Add(new Span { Text = "\n" });
        }
        _milestones.FormattedText = doc;
    }

    // Always scroll, but only reveal a sliver past the content: the body's bottom padding is enough
    // breathing room, and the clip stays rounded off by the overlay's corner radius.
    protected override double OverflowHeight(double maxHeight)
    {
        // Before the first Build there is no body to measure, so the full height is allowed.
        if (_body == null) return maxHeight;
        // Adds visible body children in order until one no longer fits. With maxHeight 600, total
        // 500 and a 200-high card, 514 fits and the leftover 86 is within a third of 600, so it
        // returns 514; with total 300, the leftover 286 exceeds 200, so it returns 600.
        var total = _banner.DesiredSize.Height + _body.Padding.Top;
        foreach (var child in _body.Children.OfType<View>())
        {
            if (!child.IsVisible) continue;
            var h = child.DesiredSize.Height;
            if (total + h > maxHeight)
                return child is Border && total + 14 <= maxHeight && maxHeight - (total + 14) <= maxHeight / 3
                    ? total + 14
                    : maxHeight;
            total += h + _body.Spacing;
        }
        // When every visible child fits, the full height is returned.
        return maxHeight;
    }

    private void SizeTilesFor(int count)
    {
        // Recording the count lets Tick skip resizing until the count of units changes.
        _tileCount = count;
        // The tiles span the banner's width, less its padding on both sides.
        var pad = _compact ? 18 : 28;
        // For the default width of 780 in regular mode: 780 - 56 - 2 = 722.
        var avail = _sheetWidth - 2 * pad - 2;
        _tiles.FitTo(avail, count, 42, 92);
    }

    public override void SetSize(double width, double height)
    {
        base.SetSize(width, height);
        // Read from the base class after it has applied the new size.
        _sheetWidth = SheetWidth;
        // Invalidated so the next Tick refits the tiles to the new width even when their count is
        // unchanged.
        _tileCount = -1;

        // Compact: tiles shrink and the banner's chrome tightens.
        var compact = width < 640;
        if (compact != _compact)
        {
            _compact = compact;
            // A rebuild happens only when the mode actually flips while an event is open; a closed
            // sheet picks up the mode at its next Open.
            if (IsOpen && _e != null) { Build(); Tick(DateTime.Now, true); Fit(); }
        }
    }
}

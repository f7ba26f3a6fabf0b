/*
 * Hosts the app's main window: a navigation rail, four section views that are created on first
 * visit and swapped inside ContentHost, and overlay sheets that are created on first use and
 * stacked over both columns by ZIndex. The page subscribes to static services (EventStore,
 * ProManager, ReminderPlanner, PlatformBridge, Activation) and forwards their changes to whichever
 * views exist. Detach removes those subscriptions when a newer page takes over the static _live
 * slot. A 250 ms dispatcher timer drives per-second ticks, per-minute badge refreshes, day
 * rollovers and arrival toasts. Every sheet's open or close passes through OnLayerChanged, which
 * disables everything below the top open sheet and moves focus into that sheet, or back to the
 * control that opened the first one.
 */
using Until.Models;
using Until.Pages;
using Until.Services;

namespace Until;

public partial class MainPage : Microsoft.Maui.Controls.ContentPage
{
    /// <summary>
    /// The most recently constructed page. A new page detaches the previous one, so only this
    /// instance reacts to the static events.
    /// </summary>
    static MainPage? _live;
    /// <summary>
    /// Section key that the next constructed page opens on. ApplyLanguage sets it, and the
    /// constructor reads it and then clears it.
    /// </summary>
    internal static string? PendingSection;

    readonly Rail _rail;
    /// <summary>
    /// Section views keyed by section key. Each is built on its first Navigate and kept; switching
    /// sections only toggles IsVisible.
    /// </summary>
    readonly Dictionary<string, View> _sections = new();
    /// <summary>
    /// Section and overlay fields stay null until first used, so every caller reaches them with ?.
    /// and skips them while they are absent.
    /// </summary>
    CountdownsView? _countdowns;
    TimelineView? _timeline;
    HolidaysView? _holidays;
    SettingsView? _settings;
    DetailOverlay? _detail;
    EditorOverlay? _editor;
    ConfirmOverlay? _confirm;
    ProSheet? _pro;
    PresentOverlay? _present;
    MiniOverlay? _mini;

    readonly Border _toast;
    readonly Border _undo;
    readonly Label _toastText;
    readonly Label _undoText;
    /// <summary>
    /// A new source replaces each of these on every show, so cancelling the old one stops an
    /// earlier pending hide from closing a newer message.
    /// </summary>
    CancellationTokenSource? _toastCts;
    CancellationTokenSource? _undoCts;
    /// <summary>
    /// Restore step for the latest deletion. It is cleared on timeout and when used, so it runs at
    /// most once.
    /// </summary>
    Action? _undoAction;

    IDispatcherTimer? _timer;
    /// <summary>
    /// Whole seconds (Ticks / TicksPerSecond) and whole minutes of the last handled tick. The timer
    /// fires about four times a second; these let the tick work run once per second and the badge
    /// refresh once per minute.
    /// </summary>
    long _lastSecond;
    long _lastMinute;
    /// <summary>
    /// Date seen at the last handled tick; when the date changes, sections are refreshed with
    /// force.
    /// </summary>
    DateTime _day = DateTime.Today;
    /// <summary>
    /// For each event id, whether that event fell on today at the last check. CheckArrivals raises
    /// a toast only on a false-to-true change.
    /// </summary>
    readonly Dictionary<string, bool> _wasToday = new();
    /// <summary>
    /// Guards launch-only work in OnLoadedOnce, which may run on every Loaded.
    /// </summary>
    bool _started;
    /// <summary>
    /// Set once by Detach. Every event handler checks it first and returns, because a replaced page
    /// can still receive queued callbacks.
    /// </summary>
    bool _detached;
    string _section = "countdowns";
    double _width;
    double _height;
    /// <summary>
    /// Control that opened the first sheet over the base UI, held weakly so a removed view is not
    /// kept alive. _openerId is the fallback lookup when that control is gone.
    /// </summary>
    WeakReference<VisualElement>? _opener;
    string? _openerId;

    public MainPage()
    {
        // Forces the dark theme; any failure here is ignored so construction continues.
        try
        {
            if (Application.Current != null)
                Application.Current.UserAppTheme = AppTheme.Dark;
        }
        catch { }

        InitializeComponent();

        // Unhooks the previous page before this one becomes live, so the two never handle the same
        // event.
        _live?.Detach();
        _live = this;

        FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // Events must be loaded before the first Navigate builds a section that reads them.
        EventStore.EnsureLoaded();

        // The rail's second callback opens the Pro sheet with no reason key.
        _rail = new Rail(Navigate, () => ShowPro(null));
        RailHost.Add(_rail);

        // Toast: input-transparent so it never swallows taps on the controls below.
        _toastText = new Label
        {
            AutomationId = "Toast_Text",
            TextColor = Theme.Text,
            FontSize = 14,
            LineBreakMode = LineBreakMode.WordWrap,
            VerticalOptions = LayoutOptions.Center,
        };
        // ZIndex 60 puts the toast above the detail, editor, confirm and Pro sheets (10 to 40) but
        // below presentation (70) and mini (80).
        _toast = new Border
        {
            Style = Theme.S("NoticeBorder"),
            Content = _toastText,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(16, 0, 16, 24),
            MaximumWidthRequest = 560,
            IsVisible = false,
            InputTransparent = true,
            ZIndex = 60,
        };
        // Spanning both columns centres the notice across rail and content.
        Microsoft.Maui.Controls.Grid.SetColumnSpan(_toast, 2);
        Root.Add(_toast);

        _undoText = new Label
        {
            AutomationId = "Undo_Text",
            TextColor = Theme.Text,
            FontSize = 14,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        var undoBtn = Ui.Primary("Undo_Btn", L.T("ACT_UNDO"), DoUndo);
        undoBtn.VerticalOptions = LayoutOptions.Center;
        var undoRow = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 16,
        };
        undoRow.Add(_undoText);
        undoRow.Add(undoBtn, 1, 0);
        // ZIndex 5 keeps the undo banner under every sheet. OnLayerChanged disables it while a
        // sheet is open, so its button cannot be tapped from beneath one.
        _undo = new Border
        {
            Style = Theme.S("NoticeBorder"),
            Padding = new Thickness(18, 8, 8, 8),
            Content = undoRow,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(16, 0, 16, 24),
            MinimumWidthRequest = 300,
            MaximumWidthRequest = 560,
            IsVisible = false,
            ZIndex = 5,
        };
        Microsoft.Maui.Controls.Grid.SetColumnSpan(_undo, 2);
        Root.Add(_undo);

        // Defaults to countdowns when no pending section was set; Navigate also maps unknown keys
        // to countdowns.
        var initial = PendingSection ?? "countdowns";
        PendingSection = null;
        // The first section appears without a fade.
        Navigate(initial, animate: false);

        SizeChanged += (_, _) => OnSize();
        Loaded += (_, _) => OnLoadedOnce();

        // This subscription list must stay mirrored in Detach, or a replaced page keeps reacting
        // to global events.
        EventStore.Changed += OnEventsChanged;
        EventStore.SaveFailed += OnSaveFailed;
        ProManager.Changed += OnProChanged;
        ReminderPlanner.Applied += OnRemindersApplied;
        PlatformBridge.Current.Hotkey += OnHotkey;
        PlatformBridge.Current.ModeChanged += OnModeChanged;
        Activation.OpenRequested += OnOpenRequested;
    }

    /// <summary>
    /// May run on every Loaded. The timer is restarted each time, but the service startup below the
    /// _started check runs only once per page.
    /// </summary>
    void OnLoadedOnce()
    {
        if (_detached)
            return;

        _timer ??= Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(250);
        // Removing before adding keeps a single OnTimer handler, even when Loaded fires more than
        // once.
        _timer.Tick -= OnTimer;
        _timer.Tick += OnTimer;
        _timer.Start();

        if (_started)
            return;
        _started = true;

        // Launch refresh of Pro state runs on the thread pool; any failure is swallowed.
        _ = Task.Run(async () =>
        {
            try { await ProManager.RefreshAtLaunchAsync(); } catch { }
        });
        ReminderPlanner.Schedule(1200);
        BadgeService.Refresh(DateTime.Now, allowDialog: false);
        _ = SoundService.PreloadAsync(new[] { "celebrate.wav" });

        // Seeds the arrival state, so events that are already today at launch do not toast as new
        // arrivals.
        foreach (var e in EventStore.Events)
            _wasToday[e.Id] = e.At(DateTime.Now).IsToday;

        if (ShotMode.Active)
            Dispatcher.Dispatch(ApplyShotPage);

        // Opens an activation that arrived before this page subscribed, one dispatcher turn after
        // load.
        var pending = Activation.TakePending();
        if (pending != null)
            Dispatcher.Dispatch(() => OnOpenRequested(pending));

        // Pre-realize the heavier sheets after launch.
        Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(1.5), () =>
        {
            if (_detached)
                return;
            // Builds the detail, editor and confirm overlays early. Their accessors use ??=, so
            // any that failed here are built again on first use.
            try { Detail(); Editor(); Confirm(); } catch { /* next tap retries */ }
        });
    }

    /// <summary>
    /// Idempotent: a second call returns at once.
    /// </summary>
    void Detach()
    {
        if (_detached)
            return;
        _detached = true;
        try { _timer?.Stop(); } catch { }

        EventStore.Changed -= OnEventsChanged;
        EventStore.SaveFailed -= OnSaveFailed;
        ProManager.Changed -= OnProChanged;
        ReminderPlanner.Applied -= OnRemindersApplied;
        PlatformBridge.Current.Hotkey -= OnHotkey;
        PlatformBridge.Current.ModeChanged -= OnModeChanged;
        Activation.OpenRequested -= OnOpenRequested;

        // Clears the static slot only if it still points here; a newer page may already own it.
        if (ReferenceEquals(_live, this))
            _live = null;
    }

    /// <summary>
    /// Screenshot mode picks a start screen from ShotMode.Page, by name or digit (case and
    /// surrounding spaces ignored). Unknown values leave the initial section. Sheet cases need a
    /// hero event, except "editor", which falls back to a new event when the store is empty.
    /// </summary>
    void ApplyShotPage()
    {
        var e = HeroEvent();
        switch (ShotMode.Page.Trim().ToLowerInvariant())
        {
            case "timeline":
            case "1":
                Navigate("timeline");
                break;
            case "holidays":
            case "2":
                Navigate("holidays");
                break;
            case "settings":
            case "3":
                Navigate("settings");
                break;
            case "detail":
                if (e != null) OpenDetail(e);
                break;
            case "editor":
                if (e != null) OpenEditor(e);
                else RequestNew();
                break;
            case "new":
                RequestNew();
                break;
            case "present":
                if (e != null) Present(e);
                break;
            case "mini":
                if (e != null) Mini(e);
                break;
            case "pro":
                ShowPro(null);
                break;
        }
    }

    /// <summary>
    /// Chooses the first pinned event; else the upcoming event with the earliest target; else the
    /// first event. It returns null only when the store is empty. Example: no pins, targets
    /// tomorrow and next week, one past event gives tomorrow's event.
    /// </summary>
    CountEvent? HeroEvent()
    {
        var now = DateTime.Now;
        var events = EventStore.Events;
        return events.FirstOrDefault(e => e.Pinned)
               ?? events.Where(e => !e.At(now).Past).OrderBy(e => e.At(now).Target).FirstOrDefault()
               ?? events.FirstOrDefault();
    }

    // Layout

    void OnSize()
    {
        var w = Width;
        var h = Height;
        if (w <= 0 || h <= 0)
            return;
        _width = w;
        _height = h;
        // Below 760 wide, the rail shrinks from 200 to 72. Example: width 700 is compact, rail 72,
        // sections get 628.
        bool compact = w < 760;
        RailColumn.Width = new GridLength(compact ? 72 : 200);
        // The second flag tells the rail the height is under 420.
        _rail.SetCompact(compact, h < 420);
        double contentW = w - (compact ? 72 : 200);
        _countdowns?.SetWidth(contentW);
        _timeline?.SetWidth(contentW);
        _holidays?.SetWidth(contentW);
        _settings?.SetWidth(contentW);
        // Overlays span both columns, so they get the full page size rather than the content
        // width.
        _detail?.SetSize(w, h);
        _editor?.SetSize(w, h);
        _confirm?.SetSize(w, h);
        _pro?.SetSize(w, h);
        _present?.SetSize(w, h);
        _mini?.SetSize(w, h);
    }

    /// <summary>
    /// Same rail deduction as OnSize, using the last measured width; 900 before the first
    /// measurement.
    /// </summary>
    double ContentWidth => _width > 0 ? _width - (_width < 760 ? 72 : 200) : 900;

    public void Navigate(string key)
    {
        Navigate(key, animate: true);
    }

    void Navigate(string key, bool animate)
    {
        // Any unknown key falls back to countdowns.
        if (key is not ("countdowns" or "timeline" or "holidays" or "settings"))
            key = "countdowns";
        // Fades only when switching to a different section or creating its view, so re-selecting
        // the current section does not flash.
        animate = animate && (key != _section || !_sections.ContainsKey(key));
        _section = key;

        if (!_sections.TryGetValue(key, out var view))
        {
            view = key switch
            {
                "timeline" => (_timeline = new TimelineView(this)),
                "holidays" => (_holidays = new HolidaysView(this)),
                "settings" => (_settings = new SettingsView(this)),
                _ => (_countdowns = new CountdownsView(this)),
            };
            _sections[key] = view;
            ContentHost.Add(view);
            // A view created after the first layout is sized at once. Before that, the next OnSize
            // sizes it.
            if (_width > 0)
            {
                double cw = ContentWidth;
                switch (view)
                {
                    case CountdownsView c: c.SetWidth(cw); break;
                    case TimelineView t: t.SetWidth(cw); break;
                    case HolidaysView hd: hd.SetWidth(cw); break;
                    case SettingsView s: s.SetWidth(cw); break;
                }
            }
        }

        // Exactly one section is visible: the one just selected.
        foreach (var kv in _sections)
            kv.Value.IsVisible = kv.Key == key;
        // Non-forced refresh on every visit. Only the day rollover in OnTimer forces it.
        RefreshSection(key, false);
        _rail.SetActive(key);

        if (animate)
        {
            view.Opacity = 0;
            view.FadeTo(1, 140, Easing.CubicOut);
        }
    }

    void RefreshSection(string key, bool force)
    {
        switch (key)
        {
            case "countdowns": _countdowns?.Refresh(force); break;
            case "timeline": _timeline?.Refresh(force); break;
            case "holidays": _holidays?.Refresh(force); break;
            case "settings": _settings?.Refresh(); break;
        }
    }

    // Overlays

    T AddOverlay<T>(T overlay, int z) where T : View
    {
        // Places the overlay above both columns at the given z, sizes it if the page is already
        // measured, and routes its OpenChanged to OnLayerChanged. Each accessor below calls it
        // once.
        overlay.ZIndex = z;
        Microsoft.Maui.Controls.Grid.SetColumnSpan(overlay, 2);
        Root.Add(overlay);
        if (_width > 0)
        {
            switch (overlay)
            {
                // PresentOverlay and MiniOverlay are matched by their own cases; all other
                // overlays are matched through the Overlay type.
                case Overlay o: o.SetSize(_width, _height); break;
                case PresentOverlay po: po.SetSize(_width, _height); break;
                case MiniOverlay mo: mo.SetSize(_width, _height); break;
            }
        }
        if (overlay is IModalLayer layer)
            layer.OpenChanged += () => OnLayerChanged(layer);
        return overlay;
    }

    // Every sheet that exists, paired with its overlay host for z-ordering.
    IEnumerable<(IModalLayer Layer, View Overlay)> Layers()
    {
        // Yields only the sheets already created, in ascending z order.
        if (_detail != null) yield return (_detail, _detail);
        if (_editor != null) yield return (_editor, _editor);
        if (_confirm != null) yield return (_confirm, _confirm);
        if (_pro != null) yield return (_pro, _pro);
        if (_present != null) yield return (_present, _present);
        if (_mini != null) yield return (_mini, _mini);
    }

    /// <summary>
    /// Returns the open layer with the highest ZIndex, or null when none is open. Because the
    /// comparison is strict, a tie keeps the earlier layer from Layers.
    /// </summary>
    IModalLayer? TopLayer()
    {
        IModalLayer? top = null;
        int best = int.MinValue;
        foreach (var (layer, overlay) in Layers())
        {
            if (!layer.IsOpen)
                continue;
            if (overlay.ZIndex > best)
            {
                top = layer;
                best = overlay.ZIndex;
            }
        }
        return top;
    }

    /// <summary>
    /// Runs on every open or close: it saves the opener, sets which hosts and sheets take input,
    /// then moves focus.
    /// </summary>
    void OnLayerChanged(IModalLayer changed)
    {
        if (_detached)
            return;

        // The rail is enabled only while no sheet is open. So a true value here means this change
        // is the first sheet opening over the base UI.
        bool wasEnabled = RailHost.IsEnabled;
        if (changed.IsOpen && wasEnabled)
        {
            // The opener is recorded only on that first opening, and only if it lies in the rail
            // or content. A sheet stacked on another keeps the original opener.
            var opener = Ui.JustInvoked();
            bool insideHosts = opener is not null && IsInside(opener);
            _opener = insideHosts && opener is not null ? new WeakReference<VisualElement>(opener) : null;
            _openerId = insideHosts ? opener!.AutomationId : null;
        }

        var top = TopLayer();
        // modal is true when no sheet is open; the hosts and undo banner take input exactly then.
        bool modal = top == null;

        // Hard input lock: the rail and content host stop hit-testing whenever a
        // sheet is up.
        if (RailHost.IsEnabled != modal)
            RailHost.IsEnabled = modal;
        if (ContentHost.IsEnabled != modal)
            ContentHost.IsEnabled = modal;
        if (_undo.IsEnabled != modal)
            _undo.IsEnabled = modal;

        foreach (var (layer, overlay) in Layers())
        {
            // Open sheets below the top one are disabled; closed sheets and the top sheet stay
            // enabled.
            var enabled = !layer.IsOpen || ReferenceEquals(layer, top);
            if (overlay.IsEnabled != enabled)
                overlay.IsEnabled = enabled;
        }

        // Focuses the sheet that just opened if it is now top, or the sheet revealed by a close.
        // The dispatched check runs again, because another sheet may open or close before it
        // executes.
        var focusLayer = changed.IsOpen ? changed : top;
        if (focusLayer != null && ReferenceEquals(focusLayer, top) && !ShotMode.Active)
        {
            Dispatcher.Dispatch(() =>
            {
                try
                {
                    if (focusLayer.IsOpen && ReferenceEquals(TopLayer(), focusLayer))
                        focusLayer.InitialFocus?.Focus();
                }
                catch { }
            });
        }
        else if (modal && !wasEnabled)
            RestoreOpenerFocus();
    }

    bool IsInside(Element view)
    {
        // Walks the Parent chain; true when the element sits under ContentHost or RailHost.
        for (Element? e = view; e != null; e = e.Parent)
            if (ReferenceEquals(e, ContentHost) || ReferenceEquals(e, RailHost))
                return true;
        return false;
    }

    void RestoreOpenerFocus()
    {
        // The saved opener is taken and cleared first, so one close restores focus once.
        var opener = _opener;
        var openerId = _openerId;
        _opener = null;
        _openerId = null;
        // && binds tighter than ||, so this returns in shot mode or when neither a reference nor
        // an id was saved.
        if (opener == null && string.IsNullOrEmpty(openerId) || ShotMode.Active)
            return;
        // Runs two dispatcher turns later, then rechecks that the page is still attached and no
        // sheet has reopened.
        Dispatcher.Dispatch(() => Dispatcher.Dispatch(() =>
        {
            try
            {
                if (_detached || TopLayer() != null)
                    return;
                VisualElement? target = null;
                // Prefers the original control if it is still loaded, visible and inside the
                // hosts. Otherwise it looks for a visible control with the same AutomationId,
                // which covers a control replaced by a refresh.
                if (opener != null && opener.TryGetTarget(out var live) && live.IsLoaded && live.IsVisible && IsInside(live))
                    target = live;
                else if (!string.IsNullOrEmpty(openerId))
                    target = ContentHost.GetVisualTreeDescendants().Concat(RailHost.GetVisualTreeDescendants())
                        .OfType<VisualElement>().FirstOrDefault(x =>
                            x.AutomationId == openerId && x.IsVisible);
                target?.Focus();
            }
            catch { }
        }));
    }

    /// <summary>
    /// Each sheet is built on first request with a fixed z. CloseTop and the toast's z depend on
    /// this order: detail &lt; editor &lt; confirm &lt; Pro &lt; presentation &lt; mini.
    /// </summary>
    DetailOverlay Detail() => _detail ??= AddOverlay(new DetailOverlay(this), 10);
    EditorOverlay Editor() => _editor ??= AddOverlay(new EditorOverlay(this), 20);
    ConfirmOverlay Confirm() => _confirm ??= AddOverlay(new ConfirmOverlay(this), 30);
    ProSheet Pro() => _pro ??= AddOverlay(new ProSheet(this), 40);
    PresentOverlay PresentView() => _present ??= AddOverlay(new PresentOverlay(this), 70);
    MiniOverlay MiniView() => _mini ??= AddOverlay(new MiniOverlay(this), 80);

    bool AnySheetOpen =>
        _detail?.IsOpen == true || _editor?.IsOpen == true ||
        _confirm?.IsOpen == true || _pro?.IsOpen == true ||
        _present?.IsOpen == true || _mini?.IsOpen == true;

    /// <summary>
    /// Closes only the highest open sheet, checking in descending z order. Returns false when none
    /// was open, so Escape is left unhandled.
    /// </summary>
    bool CloseTop()
    {
        if (_mini?.IsOpen == true) { _mini.Close(); return true; }
        if (_present?.IsOpen == true) { _present.Close(); return true; }
        if (_pro?.IsOpen == true) { _pro.Close(); return true; }
        if (_confirm?.IsOpen == true) { _confirm.Close(); return true; }
        if (_editor?.IsOpen == true) { _editor.Close(); return true; }
        if (_detail?.IsOpen == true) { _detail.Close(); return true; }
        return false;
    }

    // Always act on the live copy so a stale closure cannot save an old object.
    static CountEvent Live(CountEvent e) => EventStore.Find(e.Id) ?? e;

    /// <summary>
    /// Sheets receive the store's current instance for the id; the caller's copy is used only if
    /// the event is no longer stored.
    /// </summary>
    public void OpenDetail(CountEvent e) => Detail().Open(Live(e));

    public void OpenEditor(CountEvent e) => Editor().OpenEdit(Live(e));

    /// <summary>
    /// When EventStore reports the limit reached, the Pro sheet opens with the limit reason instead
    /// of the editor.
    /// </summary>
    public void RequestNew()
    {
        if (!EventStore.CanAdd)
        {
            ShowPro("PRO_REASON_LIMIT");
            return;
        }
        Editor().OpenNew(null);
    }

    public void Duplicate(CountEvent e)
    {
        if (!EventStore.CanAdd)
        {
            ShowPro("PRO_REASON_LIMIT");
            return;
        }
        var src = Live(e);
        // The copy opens in the editor as a new event. Its localized "copy of" title is cut to 60
        // characters through DataPorter.Clip.
        var copy = src.Clone(fresh: true);
        copy.Title = DataPorter.Clip(L.F("COPY_OF", src.Title), 60);
        Editor().OpenNew(copy);
    }

    public void ShowPro(string? reasonKey) => Pro().Open(reasonKey);

    public void Present(CountEvent e) => PresentView().Open(Live(e));

    // The mini view is Pro, but a shot run opens it freely.
    public void Mini(CountEvent e)
    {
        // Shows the Pro sheet instead unless the user is Pro.
        if (!ProManager.IsPro && !ShotMode.Active)
        {
            ShowPro("PRO_REASON_MINI");
            return;
        }
        MiniView().Open(Live(e));
    }

    public void ConfirmDelete(CountEvent e)
    {
        // Only the id is captured. DeleteNow looks the event up again when confirmed, so edits
        // made meanwhile are not lost and an already removed event is ignored.
        var id = e.Id;
        var current = Live(e);
        Confirm().Ask(
            L.T("CF_DELETE_TITLE"),
            L.F("CF_DELETE_TEXT", EventText.DisplayTitle(current)),
            L.T("ACT_DELETE"), () => DeleteNow(id));
    }

    void DeleteNow(string id)
    {
        var e = EventStore.Find(id);
        if (e == null)
            return;
        // Remove returns the former position, or a negative value when nothing was removed.
        var index = EventStore.Remove(e);
        if (index < 0)
            return; // nothing removed, nothing to restore

        // Any open editor is closed whichever event it holds; other sheets close only when they
        // show the deleted event.
        if (_editor?.IsOpen == true)
            _editor.Close();
        if (_detail?.IsOpen == true && _detail.Event?.Id == id)
            _detail.Close();
        if (_present?.IsOpen == true && _present.Event?.Id == id)
            _present.Close();
        if (_mini?.IsOpen == true && _mini.Event?.Id == id)
            _mini.Close();

        // Undo reinserts the same removed object at its former index.
        ShowUndo(L.F("UNDO_DELETED", EventText.DisplayTitle(e)),
            () => EventStore.Restore(e, index));
    }

    public void AddHoliday(Holiday h)
    {
        if (!EventStore.CanAdd)
        {
            ShowPro("PRO_REASON_LIMIT");
            return;
        }
        // The event dates from the holiday's next occurrence from today; when there is none,
        // nothing is added.
        var when = h.Next(DateTime.Today);
        if (when == null)
            return;
        // Hashes the holiday key (seed 17, times 31 plus each char) so the same holiday always
        // gets the same palette entry. Example: "ab" gives 17*31+97=624, then 624*31+98=19442.
        // With 8 palette entries that is 19442 % 8 = 2.
        int gradient = Math.Abs(h.Key.Aggregate(17, (acc, c) => acc * 31 + c)) % Palette.Count;
        // Yearly all-day event with a reminder value of 0. Holiday keeps the key only when the
        // holiday is not on a fixed date.
        var ev = new CountEvent
        {
            Title = HolidaysView.NameOf(h),
            Emoji = h.Emoji,
            Category = Category.Holiday,
            Gradient = gradient,
            Date = when.Value,
            AllDay = true,
            Repeat = Repeat.Yearly,
            Holiday = h.FixedDate ? null : h.Key,
            Reminders = new List<int> { 0 },
            Created = DateTime.Now,
        };
        EventStore.Add(ev);
        ProManager.OnHappyMoment();
        Toast(L.F("TOAST_HOLIDAY_ADDED", ev.Title));
    }

    public void Toast(string text, int milliseconds = 2600)
    {
        // A new toast replaces the current one and cancels its pending hide.
        _toastCts?.Cancel();
        var cts = _toastCts = new CancellationTokenSource();
        _toastText.Text = text;
        _toast.IsVisible = true;
        _toast.Opacity = 0;
        _toast.FadeTo(1, 140);
        // Keep the toast clear of the banner when both are up.
        _toast.Margin = new Thickness(16, 0, 16, _undo.IsVisible ? 92 : 24);
        Hide(cts.Token, milliseconds, () => _toast.IsVisible = false);
    }

    void ShowUndo(string text, Action undo)
    {
        // A new deletion replaces the previous undo action, so only the latest deletion can be
        // undone; the banner hides after 8 seconds.
        _undoCts?.Cancel();
        var cts = _undoCts = new CancellationTokenSource();
        _undoAction = undo;
        _undoText.Text = text;
        _undo.IsVisible = true;
        _undo.Opacity = 0;
        _undo.FadeTo(1, 140);
        Hide(cts.Token, 8000, () =>
        {
            _undo.IsVisible = false;
            _undoAction = null;
        });
    }

    void DoUndo()
    {
        // The action is taken and cleared before running, the timer is cancelled, and the banner
        // hides, so a second tap does nothing.
        var undo = _undoAction;
        _undoAction = null;
        _undoCts?.Cancel();
        _undo.IsVisible = false;
        if (undo != null)
        {
            // Only an action that had not expired is run, and the restored toast follows it.
            Ui.Safe(undo);
            Toast(L.T("TOAST_RESTORED"));
        }
    }

    /// <summary>
    /// Callers do not await this. Cancellation makes Task.Delay throw TaskCanceledException, which
    /// is caught. The token is checked again after the delay, and the hide runs on the main thread.
    /// </summary>
    async Task Hide(CancellationToken token, int ms, Action hide)
    {
        try
        {
            await Task.Delay(ms, token);
            if (!token.IsCancellationRequested)
                MainThread.BeginInvokeOnMainThread(hide);
        }
        catch (TaskCanceledException) { }
    }

    // Backup / iCalendar files

    // iOS and Mac Catalyst are only offered the generic data type.
    static FilePickerFileType Types(string ext, string mime) => new(new Dictionary<DevicePlatform, IEnumerable<string>>
    {
        [DevicePlatform.WinUI] = new[] { ext },
        [DevicePlatform.Android] = new[] { mime, "text/plain", "application/octet-stream" },
        [DevicePlatform.iOS] = new[] { "public.data" },
        [DevicePlatform.MacCatalyst] = new[] { "public.data" },
    });

    // Desktop shows a save dialog; elsewhere the export is written directly and
    // its path is shown.
    async Task<bool> SaveFile(string name, string ext, string typeLabel, string content)
    {
        // Returns true only when the desktop save dialog reports a save. The direct-write path
        // shows its own path toast and returns false, so callers do not add a second toast.
        if (PlatformBridge.Current.SupportsWindowModes)
            return await PlatformBridge.Current.SaveTextFileAsync(name, ext, typeLabel, content);
        var path = JsonStore.WriteExport(name + ext, content);
        Toast(L.F("TOAST_SAVED_TO", path));
        return false;
    }

    static async Task<string?> PickText(string ext, string mime, string title)
    {
        // Returns null when the user cancels the picker; otherwise it reads the whole file as
        // text.
        var result = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = title,
            FileTypes = Types(ext, mime),
        });
        if (result == null)
            return null;
        await using var s = await result.OpenReadAsync();
        using var reader = new StreamReader(s);
        return await reader.ReadToEndAsync();
    }

    /// <summary>
    /// Invariant culture keeps export file names in yyyy-MM-dd with the same digits in every
    /// language.
    /// </summary>
    static string Stamp() => DateTime.Now.ToString("yyyy-MM-dd", global::System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Backup and iCalendar import and export are Pro only; others get the Pro sheet with a reason
    /// key.
    /// </summary>
    public void ExportBackup()
    {
        if (!ProManager.IsPro)
        {
            ShowPro("PRO_REASON_BACKUP");
            return;
        }
        Ui.SafeAsync(async () =>
        {
            var text = DataPorter.ExportJson(EventStore.Events);
            var saved = await SaveFile("Until backup " + Stamp(), ".json",
                L.T("FILETYPE_BACKUP"), text);
            if (saved)
                Toast(L.P("TOAST_BACKUP_SAVED", EventStore.Count));
        });
    }

    public void ImportBackup()
    {
        if (!ProManager.IsPro)
        {
            ShowPro("PRO_REASON_BACKUP");
            return;
        }
        Ui.SafeAsync(async () =>
        {
            string? text;
            // Only picking and reading sit in this try; a read failure shows the import-failed
            // toast.
            try
            {
                text = await PickText(".json", "application/json", L.T("ST_IMPORT"));
            }
            catch
            {
                Toast(L.T("TOAST_IMPORT_FAILED"));
                return;
            }
            if (text == null)
                return;

            var incoming = DataPorter.ImportJson(text);
            // An empty parse result gets the "none" toast, and nothing is merged.
            if (incoming.Count == 0)
            {
                Toast(L.T("TOAST_IMPORT_NONE"));
                return;
            }
            // Merge returns how many events it added, which is the count the toast reports.
            int added = EventStore.Merge(incoming);
            Toast(L.P("TOAST_IMPORTED_N", added));
        });
    }

    public void ExportIcs()
    {
        if (!ProManager.IsPro)
        {
            ShowPro("PRO_REASON_ICS");
            return;
        }
        Ui.SafeAsync(async () =>
        {
            var text = DataPorter.ExportIcs(EventStore.Events, DateTime.Now);
            var saved = await SaveFile("Until countdowns " + Stamp(), ".ics",
                L.T("FILETYPE_ICS"), text);
            if (saved)
                Toast(L.P("TOAST_ICS_SAVED", EventStore.Count));
        });
    }

    public void ImportIcs()
    {
        if (!ProManager.IsPro)
        {
            ShowPro("PRO_REASON_ICS");
            return;
        }
        Ui.SafeAsync(async () =>
        {
            string? text;
            try
            {
                text = await PickText(".ics", "text/calendar", L.T("ST_IMPORT_ICS"));
            }
            catch
            {
                Toast(L.T("TOAST_IMPORT_FAILED"));
                return;
            }
            if (text == null)
                return;

            // Unlike the JSON import, the calendar parser also receives the current events.
            var incoming = DataPorter.ImportIcs(text, EventStore.Events);
            if (incoming.Count == 0)
            {
                Toast(L.T("TOAST_IMPORT_NONE"));
                return;
            }
            int added = EventStore.Merge(incoming);
            Toast(L.P("TOAST_IMPORTED_N", added));
        });
    }

    public void RestorePurchase()
    {
        Ui.SafeAsync(async () =>
        {
            var pro = await ProManager.RestoreAsync();
            Toast(pro ? L.T("PRO_RESTORED") : L.T("PRO_RESTORE_NONE"));
        });
    }

    // Settings hooks

    public void OnDisplaySettingsChanged()
    {
        // Countdowns are refreshed with force, and open sheets tick at once so the new display
        // settings appear without waiting.
        _countdowns?.Refresh(true);
        _detail?.Tick(DateTime.Now, force: true);
        _present?.Tick(DateTime.Now);
        _mini?.Tick(DateTime.Now);
    }

    public void ApplyLanguage(string? code)
    {
        // The language is stored and applied, then the first window's page is replaced with a new
        // AppShell on the next dispatcher turn. If that rebuild creates a new MainPage, its
        // constructor detaches this one and opens settings from PendingSection.
        Settings.UiLanguage = code;
        L.SetLanguage(code);
        PendingSection = "settings";
        Dispatcher.Dispatch(() =>
        {
            try
            {
                var first = Application.Current?.Windows.FirstOrDefault();
                if (first != null)
                    first.Page = new AppShell();
            }
            catch { }
        });
    }

    // Event sources

    void OnEventsChanged()
    {
        if (_detached)
            return;
        // Only the visible section is refreshed; hidden ones refresh on their next Navigate.
        RefreshSection(_section, false);
        _detail?.Rebind(false);
        // Presentation and mini close once their event is no longer in the store.
        if (_present?.IsOpen == true && EventStore.Find(_present.Event?.Id) == null)
            _present.Close();
        if (_mini?.IsOpen == true && EventStore.Find(_mini.Event?.Id) == null)
            _mini.Close();
        // New ids are seeded with their current state, so an event added for today does not toast
        // as an arrival.
        foreach (var e in EventStore.Events)
            if (!_wasToday.ContainsKey(e.Id))
                _wasToday[e.Id] = e.At(DateTime.Now).IsToday;
        ReminderPlanner.Schedule(700);
        BadgeService.Refresh(DateTime.Now, allowDialog: false);
    }

    void OnProChanged()
    {
        if (_detached)
            return;
        // Every Pro-dependent view that exists is refreshed, and reminders are rescheduled.
        _rail.RefreshPro();
        _countdowns?.Refresh(false);
        _timeline?.Refresh(force: true);
        _settings?.Refresh();
        _detail?.Rebind(true);
        _editor?.RefreshPro();
        if (_pro?.IsOpen == true)
            _pro.Refresh();
        ReminderPlanner.Schedule(700);
    }

    void OnSaveFailed()
    {
        if (_detached)
            return;
        // Save failures stay up for 6 seconds instead of the default 2.6.
        Toast(L.T("TOAST_SAVE_FAILED"), 6000);
    }

    // An activation has handed us an event to open.
    void OnOpenRequested(string id)
    {
        // Presentation and mini are closed to reveal the detail. An open editor, confirm or Pro
        // sheet is not interrupted; the request is dropped instead.
        if (_detached)
            return;
        var e = EventStore.Find(id);
        if (e == null)
            return;
        if (_mini?.IsOpen == true)
            _mini.Close();
        if (_present?.IsOpen == true)
            _present.Close();
        if (_editor?.IsOpen == true || _confirm?.IsOpen == true || _pro?.IsOpen == true)
            return;
        OpenDetail(e);
    }

    void OnRemindersApplied()
    {
        if (_detached)
            return;
        // Only the settings view reacts, by refreshing its notifications.
        _settings?.RefreshNotifications();
    }

    // The presentation reacts to window mode changes on the UI thread.
    void OnModeChanged()
    {
        if (_detached)
            return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _present?.OnWindowModeChanged();
        });
    }

    void OnTimer(object? sender, EventArgs e)
    {
        if (_detached)
            return;
        var now = DateTime.Now;
        // Example: two ticks 250 ms apart within the same second give equal values, so the second
        // tick returns here.
        long second = now.Ticks / TimeSpan.TicksPerSecond;
        if (second == _lastSecond)
            return;
        _lastSecond = second;

        // At the first tick of a new day, the visible section and the detail are refreshed with
        // force, and reminders are rescheduled.
        if (now.Date != _day)
        {
            _day = now.Date;
            RefreshSection(_section, true);
            _detail?.Tick(now, force: true);
            ReminderPlanner.Schedule(700);
        }

        // Example: second 3600 and second 3659 both give minute 60, so the badge refreshes once
        // for that minute.
        long minute = second / 60;
        if (minute != _lastMinute)
        {
            _lastMinute = minute;
            BadgeService.Refresh(now, allowDialog: false);
        }

        // Exceptions from ticking views or arrival checks are swallowed inside the handler.
        try
        {
            _countdowns?.Tick(now);
            _detail?.Tick(now, false);
            _present?.Tick(now);
            _mini?.Tick(now);
            CheckArrivals(now);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Toasts, with an optional chime, when an event turns today at this tick and its target is
    /// less than two minutes past. That includes a later target today, since the difference is then
    /// negative. Example: an all-day event targeting 00:00 toasts at 00:00:01.
    /// </summary>
    void CheckArrivals(DateTime now)
    {
        foreach (var e in EventStore.Events)
        {
            var moment = e.At(now);
            bool was = _wasToday.TryGetValue(e.Id, out var w) && w;
            // The state is written before the test, so each change toasts only once.
            _wasToday[e.Id] = moment.IsToday;
            if (moment.IsToday && !was && _started
                && _wasToday.Count > 0
                && now - moment.Target < TimeSpan.FromMinutes(2))
            {
                if (Settings.ChimeOn)
                    SoundService.Play("celebrate.wav", true);
                Toast(L.F("TOAST_ARRIVED", (e.Emoji + " " + EventText.DisplayTitle(e)).Trim()));
            }
        }
    }

    void OnHotkey(object? sender, HotkeyEventArgs e)
    {
        if (_detached)
            return;
        try
        {
            // While typing, only Escape and Ctrl+S get through.
            if (e.InTextBox && e.Key != "Escape" && !(e.Ctrl && e.Key == "S"))
                return;

            switch (e.Key)
            {
                case "Escape":
                    // Escape is marked handled only when a sheet actually closed.
                    if (CloseTop())
                        e.Handled = true;
                    break;
                case "Space":
                case "Enter":
                case "Left":
                case "Right":
                case "PageUp":
                case "PageDown":
                case "Up":
                case "Down":
                    // The presentation claims these keys while it is the top sheet.
                    if (_present != null && ReferenceEquals(TopLayer(), _present))
                        e.Handled = true;
                    break;
                // F11 closes the presentation, or opens it for the open detail's event or the hero
                // event. It never opens over the mini view, and the key is always marked handled.
                case "F11":
                    if (_present?.IsOpen == true)
                        _present.Close();
                    else if (_mini?.IsOpen != true)
                    {
                        var target = _detail?.IsOpen == true ? _detail.Event : HeroEvent();
                        if (target != null)
                            Present(target);
                    }
                    e.Handled = true;
                    break;
                case "N":
                    if (!e.Ctrl)
                        break;
                    // The Ctrl shortcuts below are marked handled even when an open sheet blocks
                    // their action.
                    if (!AnySheetOpen)
                        RequestNew();
                    e.Handled = true;
                    break;
                case "F":
                    if (!e.Ctrl)
                        break;
                    if (!AnySheetOpen)
                    {
                        Navigate("countdowns");
                        _countdowns?.FocusSearch();
                    }
                    e.Handled = true;
                    break;
                case "S":
                    if (!e.Ctrl)
                        break;
                    // Save only when the editor is the top sheet.
                    if (_editor != null && ReferenceEquals(TopLayer(), _editor))
                        _editor.Save();
                    e.Handled = true;
                    break;
                // Ctrl+1 to Ctrl+4 select the sections in rail order.
                case "Number1":
                    if (!e.Ctrl)
                        break;
                    if (!AnySheetOpen)
                        Navigate("countdowns");
                    e.Handled = true;
                    break;
                case "Number2":
                    if (!e.Ctrl)
                        break;
                    if (!AnySheetOpen)
                        Navigate("timeline");
                    e.Handled = true;
                    break;
                case "Number3":
                    if (!e.Ctrl)
                        break;
                    if (!AnySheetOpen)
                        Navigate("holidays");
                    e.Handled = true;
                    break;
                case "Number4":
                    if (!e.Ctrl)
                        break;
                    if (!AnySheetOpen)
                        Navigate("settings");
                    e.Handled = true;
                    break;
            }
        }
        catch (Exception)
        {
        }
    }
}

// Stand-in for the Windows (WinUI) platform that hosts the app, which these machines lack: it
// starts the app through MauiProgram as a platform would, lays out its window, and lets a person
// or a test use the screens by AutomationId. The app's own code does all the work.
using System.Globalization;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;
using Until;
using Until.Pages;
using Until.Services;

namespace HeadlessHost;

public sealed class HostException : Exception
{
    public HostException(string message) : base(message) { }
}

public sealed class HeadlessApp
{
    readonly string _dataDir;
    readonly HeadlessDispatcher _dispatcher;
    string? _file;
    Window? _window;
    Page? _page;
    IDispatcherTimer? _notifier;

    public HeadlessApp(string dataDir)
    {
        _dataDir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(_dataDir);
        _dispatcher = new HeadlessDispatcher();
        Bridge = new HeadlessBridge(this);
    }

    public HeadlessBridge Bridge { get; }
    public HeadlessReminders Notifications { get; } = new();
    public HeadlessClipboard Clipboard { get; } = new();
    public Window Window => _window ?? throw new HostException("the app is not started");
    public MainPage Page => _page as MainPage ?? throw new HostException("no page");

    /// Starts the app as the platform does: services first, then MauiProgram, the window and
    /// its page.
    public void Start()
    {
        SynchronizationContext.SetSynchronizationContext(new HeadlessSynchronizationContext(_dispatcher));
        DispatcherProvider.SetCurrent(_dispatcher);
        Essentials.Install(this, _dataDir);
        // MauiProgram assigns these only in a Windows build; here the host's desktop stands in.
        PlatformBridge.Current = Bridge;
        Reminders.Current = Notifications;

        var maui = MauiProgram.CreateMauiApp();
        var context = new MauiContext(new HostServices(maui.Services, _dispatcher));
        var app = maui.Services.GetRequiredService<IApplication>();
        _window = (Window)app.CreateWindow(new ActivationState(context));
        _window.Handler = new WindowHandler(context);
        _window.PropertyChanged += (_, e) =>
        {
            // A new page is realized once the window has taken it as its child.
            if (e.PropertyName == nameof(Window.Page)) _dispatcher.Dispatch(Realize);
        };
        Realize();
        ((IWindow)_window).Created();
        ((IWindow)_window).Activated();

        _notifier = _dispatcher.CreateTimer();
        // Due reminders are shown on a one-second tick and only while the host's dispatcher runs
        // (in Settle and Wait), where Windows delivers a scheduled toast at its time even with the
        // app closed.
        _notifier.Interval = TimeSpan.FromSeconds(1);
        _notifier.Tick += (_, _) => Notifications.Fire(DateTimeOffset.Now);
        _notifier.Start();
        Settle();
    }

    /// The window stops and closes, as when the user quits.
    public void Stop()
    {
        if (_window is null) return;
        ((IWindow)_window).Stopped();
        ((IWindow)_window).Destroying();
        _notifier?.Stop();
        _dispatcher.RunPending();
        _window = null;
    }

    /// Creates the shell's page, lays it out at the window's size and raises Loaded.
    void Realize()
    {
        if (_window?.Page is not Shell shell) return;
        var content = shell.CurrentItem?.CurrentItem?.CurrentItem as IShellContentController
            ?? throw new HostException("the shell has no content");
        _page = content.GetOrCreateContent();
        Layout();
        typeof(VisualElement).GetMethod("SendLoaded", BindingFlags.Instance | BindingFlags.NonPublic, System.Type.EmptyTypes)!
            .Invoke(_page, null);
    }

    void Layout()
    {
        if (_page is null || _window is null) return;
        // A window with no size set is laid out at 1180 by 800, where on WinUI the system gives
        // the window its size.
        var size = new Size(_window.Width > 0 ? _window.Width : 1180, _window.Height > 0 ? _window.Height : 800);
        ((IView)_page).Measure(size.Width, size.Height);
        ((IView)_page).Arrange(new Rect(Point.Zero, size));
    }

    /// Runs the app's queued work, then lays the page out again.
    void Settle(int milliseconds = 200)
    {
        _dispatcher.Run(TimeSpan.FromMilliseconds(milliseconds));
        Layout();
        _dispatcher.RunPending();
    }

    public void Wait(int milliseconds) => Settle(milliseconds);

    public void Resize(double width, double height)
    {
        ((IWindow)Window).FrameChanged(new Rect(Window.X, Window.Y, width, height));
        Settle();
    }

    /// The path that the next file picker or save dialog answers with.
    public void File(string path) => _file = Path.GetFullPath(path);

    internal string? TakeFile()
    {
        var path = _file;
        _file = null;
        return path;
    }

    // ---- finding controls ----

    static bool Shown(Element e)
    {
        for (var x = e; x != null; x = x.Parent)
            if (x is VisualElement v && !v.IsVisible) return false;
        return true;
    }

    IEnumerable<VisualElement> Visible() =>
        ((IVisualTreeElement)Page).GetVisualTreeDescendants().OfType<VisualElement>().Where(Shown);

    public T Find<T>(string id) where T : VisualElement
    {
        var all = Visible().Where(v => v.AutomationId == id).ToList();
        if (all.Count == 0) throw new HostException("no visible control " + id);
        return all.OfType<T>().FirstOrDefault() ?? throw new HostException(id + " is not a " + typeof(T).Name);
    }

    public bool Has(string id) => Visible().Any(v => v.AutomationId == id);

    T Usable<T>(string id) where T : VisualElement
    {
        var c = Find<T>(id);
        if (!c.IsEnabled) throw new HostException(id + " is disabled");
        return c;
    }

    // ---- input ----

    public void Click(string id)
    {
        ((IButton)Usable<Button>(id)).Clicked();
        Settle();
    }

    public void Type(string id, string text)
    {
        // Sets the whole text in one step, so TextChanged fires once and Completed is not raised,
        // unlike typing into a WinUI text box, which changes the text per keystroke.
        Usable<InputView>(id).Text = text;
        Settle();
    }

    public void Toggle(string id)
    {
        var s = Usable<Switch>(id);
        s.IsToggled = !s.IsToggled;
        Settle();
    }

    public void Select(string id, int index)
    {
        var p = Usable<Picker>(id);
        if (index < 0 || index >= p.Items.Count) throw new HostException("no item " + index + " in " + id);
        p.SelectedIndex = index;
        Settle();
    }

    public void Date(string id, DateTime date)
    {
        Usable<DatePicker>(id).Date = date;
        Settle();
    }

    public void Time(string id, TimeSpan time)
    {
        Usable<TimePicker>(id).Time = time;
        Settle();
    }

    /// A key chord on the window; returns whether the app handled it.
    public bool Key(string key, bool ctrl = false, bool shift = false, bool alt = false, bool typing = false)
    {
        // The typing flag comes from the caller, where WindowsPlatformBridge sets it from whether
        // a TextBox has focus.
        var handled = Bridge.Press(key, ctrl, shift, alt, typing);
        Settle();
        return handled;
    }

    /// Activates the Nth notification shown (from 1), as the user's click on it would.
    public void Activate(int n)
    {
        if (n < 1 || n > Notifications.Shown.Count) throw new HostException("no notification " + n);
        var id = Notifications.Shown[n - 1].EventId ?? throw new HostException("notification " + n + " opens no countdown");
        // Passes the kept id straight to Activation.Request, without the toast launch arguments
        // that App.Open reads on Windows.
        Activation.Request(id);
        Settle();
    }

    // ---- the screen as text ----

    static readonly Dictionary<Type, string> Sheets = new()
    {
        [typeof(DetailOverlay)] = "detail", [typeof(EditorOverlay)] = "editor", [typeof(ConfirmOverlay)] = "confirm",
        [typeof(ProSheet)] = "pro", [typeof(PresentOverlay)] = "present", [typeof(MiniOverlay)] = "mini",
    };

    static readonly Dictionary<Type, string> Sections = new()
    {
        [typeof(CountdownsView)] = "countdowns", [typeof(TimelineView)] = "timeline",
        [typeof(HolidaysView)] = "holidays", [typeof(SettingsView)] = "settings",
    };

    public string Section =>
        Page.FindByName<Grid>("ContentHost").Children.OfType<View>()
            .Where(v => v.IsVisible).Select(v => Sections.GetValueOrDefault(v.GetType())).FirstOrDefault() ?? "";

    /// The open sheets, lowest first; the last is on top.
    public IReadOnlyList<string> OpenSheets =>
        Page.FindByName<Grid>("Root").Children.OfType<View>()
            .Where(v => v is IModalLayer { IsOpen: true }).OrderBy(v => v.ZIndex)
            .Select(v => Sheets.GetValueOrDefault(v.GetType(), v.GetType().Name)).ToList();

    public string Screen()
    {
        var sb = new StringBuilder();
        sb.AppendLine("section: " + Section);
        var sheets = OpenSheets;
        foreach (var s in sheets) sb.AppendLine("sheet: " + s);
        // An open sheet's scrim covers the rail and the section below it.
        var covered = sheets.Count > 0 ? new[] { Page.FindByName<Grid>("RailHost"), Page.FindByName<Grid>("ContentHost") } : Array.Empty<Grid>();
        foreach (var v in Visible())
        {
            if (covered.Any(c => Inside(v, c))) continue;
            var line = Describe(v);
            if (!string.IsNullOrWhiteSpace(line)) sb.AppendLine(line);
        }
        return sb.ToString();
    }

    static bool Inside(Element e, Element host)
    {
        for (var x = e; x != null; x = x.Parent)
            if (ReferenceEquals(x, host)) return true;
        return false;
    }

    static bool IsGlyph(string? s) => !string.IsNullOrEmpty(s) && s.All(c => c is >= '\uE000' and <= '\uF8FF');

    static string? Describe(VisualElement v)
    {
        var id = string.IsNullOrEmpty(v.AutomationId) ? "" : v.AutomationId;
        string Named(string text) => id.Length > 0 ? id + ": " + text : text;
        switch (v)
        {
            case Label l:
                var text = l.FormattedText is { } f ? string.Concat(f.Spans.Select(s => s.Text)) : l.Text;
                return string.IsNullOrWhiteSpace(text) || IsGlyph(text) ? null : Named(text);
            case Button b:
                var caption = IsGlyph(b.Text) || string.IsNullOrEmpty(b.Text) ? SemanticProperties.GetDescription(b) : b.Text;
                return $"[{id}] {caption}".TrimEnd() + (b.IsEnabled ? "" : " (disabled)");
            case InputView i:
                return $"{id} = \"{i.Text}\"";
            case Switch s:
                return $"{id} ({(s.IsToggled ? "on" : "off")})";
            case Picker p:
                return $"{id} <{p.SelectedItem}>";
            case DatePicker d:
                return $"{id} <{d.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}>";
            case TimePicker t:
                return $"{id} <{t.Time?.ToString(@"hh\:mm", CultureInfo.InvariantCulture)}>";
            default:
                return null;
        }
    }

    /// The app's services, with the host's UI thread and animation clock, as a platform's
    /// MauiContext would hold them.
    sealed class HostServices : IServiceProvider
    {
        readonly IServiceProvider _inner;
        readonly HeadlessDispatcher _dispatcher;
        readonly IAnimationManager _animations;

        public HostServices(IServiceProvider inner, HeadlessDispatcher dispatcher)
        {
            _inner = inner;
            _dispatcher = dispatcher;
            _animations = new AnimationManager(new HeadlessTicker(dispatcher));
        }

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IAnimationManager) ? _animations
            : serviceType == typeof(IDispatcher) ? _dispatcher
            : _inner.GetService(serviceType);
    }

    /// Holds the window's MauiContext, as the platform's window handler does.
    sealed class WindowHandler : IElementHandler
    {
        public WindowHandler(IMauiContext context) => MauiContext = context;

        public IMauiContext? MauiContext { get; private set; }
        /// <summary>
        /// Null here, where MAUI's WinUI window handler gives the native Window; UpdateValue and
        /// Invoke below also do nothing, so no window property or command reaches a native window.
        /// </summary>
        public object? PlatformView => null;
        public IElement? VirtualView { get; private set; }
        public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void Invoke(string command, object? args = null) { }
        public void DisconnectHandler() => VirtualView = null;
    }
}

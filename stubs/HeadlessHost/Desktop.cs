// Stand-in for the Windows desktop that the app's Windows code talks to, which these machines
// lack: window modes, badge, save dialog, clock setting, hotkeys and notifications, printed.
using System.Globalization;
using Microsoft.Maui.Controls;
using Until.Services;

namespace HeadlessHost;

public sealed class HeadlessBridge : IPlatformBridge
{
    readonly HeadlessApp _host;

    public HeadlessBridge(HeadlessApp host) => _host = host;

    public bool SupportsWindowModes => true;
    public bool IsFullScreen { get; private set; }
    public bool IsMini { get; private set; }
    public event EventHandler<HotkeyEventArgs>? Hotkey;
    public event Action? ModeChanged;

    /// <summary>
    /// Does nothing, unlike WindowsPlatformBridge.Attach, which follows the window's handler,
    /// raises ModeChanged on presenter changes and hooks keys; here modes change only through
    /// SetFullScreen and SetMini.
    /// </summary>
    public void Attach(Window window) { }

    public void SetFullScreen(bool on) => SetMode(on, false);

    public void SetMini(bool on) => SetMode(false, on);

    void SetMode(bool fullScreen, bool mini)
    {
        IsFullScreen = fullScreen;
        IsMini = mini;
        Console.WriteLine("window: " + (fullScreen ? "full screen" : mini ? "mini" : "normal"));
        ModeChanged?.Invoke();
    }

    public void BringToFront() => Console.WriteLine("window: to front");

    public void SetBadge(int? value) => Console.WriteLine("badge: " + (value?.ToString(CultureInfo.InvariantCulture) ?? "none"));

    public async Task<bool> SaveTextFileAsync(string suggestedName, string extension, string typeLabel, string content)
    {
        var path = _host.TakeFile();
        if (path is null) return false;
        await File.WriteAllTextAsync(path, content);
        Console.WriteLine("saved: " + path);
        return true;
    }

    public bool HasAmPm => CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('t');

    /// A key press on the window; returns whether the app handled it.
    public bool Press(string key, bool ctrl, bool shift, bool alt, bool typing)
    {
        var args = new HotkeyEventArgs(key, ctrl, shift, alt, typing);
        Hotkey?.Invoke(this, args);
        return args.Handled;
    }
}

public sealed class HeadlessReminders : IReminderService
{
    readonly object _gate = new();
    List<ReminderItem> _scheduled = new();

    /// Notifications shown so far, in order; `activate N` opens the Nth.
    public List<(string Title, string Body, string? EventId)> Shown { get; } = new();

    public bool IsSupported => true;
    public bool IsEnabled => true;

    public int ScheduledCount
    {
        get { lock (_gate) return _scheduled.Count; }
    }

    public IReadOnlyList<ReminderItem> Scheduled
    {
        get { lock (_gate) return _scheduled.ToList(); }
    }

    public int ReplaceAll(IReadOnlyList<ReminderItem> items)
    {
        // Keeps every item and returns their count, unlike WindowsReminderService, which skips
        // times already passed and counts only the ones it scheduled.
        lock (_gate) _scheduled = items.ToList();
        return items.Count;
    }

    public bool ShowNow(string title, string body)
    {
        Show(title, body, null);
        return true;
    }

    void Show(string title, string body, string? eventId)
    {
        lock (_gate) Shown.Add((title, body, eventId));
        Console.WriteLine($"notification: {title} | {body}");
    }

    /// Shows the kept items whose time has passed, as the system would.
    public void Fire(DateTimeOffset now)
    {
        List<ReminderItem> due;
        lock (_gate)
        {
            due = _scheduled.Where(r => r.When <= now).ToList();
            _scheduled.RemoveAll(due.Contains);
        }
        foreach (var r in due) Show(r.Title, r.Body, r.EventId);
    }
}

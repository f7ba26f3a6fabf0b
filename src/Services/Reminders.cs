namespace Until.Services;

/// <summary>
/// A local reminder service — OS-scheduled notifications. Replace-all semantics:
/// the planner hands over the whole desired state and the service keeps its
/// pending requests in agreement with it.
/// </summary>
public interface IReminderService
{
    /// <summary>Replaces every pending reminder. Returns scheduled count.</summary>
    int ReplaceAll(IReadOnlyList<ReminderItem> items);
    bool IsSupported { get; }
    /// <summary>Whether notifications are currently allowed for the app.</summary>
    bool IsEnabled { get; }
    int ScheduledCount { get; }

    /// <summary>
    /// Shows a notification right now (test button).
    /// </summary>
    bool ShowNow(string title, string body);
}

public interface IPlatformBridge
{
    bool SupportsWindowModes { get; }
    bool IsFullScreen { get; }
    bool IsMini { get; }

    void Attach(Window window);
    void SetFullScreen(bool on);
    void SetMini(bool on);

    /// <summary>Raises this app's own window.</summary>
    void BringToFront();

    /// <summary>Fired when a hotkey is pressed on this platform.</summary>
    event EventHandler<HotkeyEventArgs>? Hotkey;
    /// <summary>Fires when the window mode changes from outside a menu/keyboard action.</summary>
    event Action? ModeChanged;

    /// <summary>
    /// Sets the app's badge count; null clears it.
    /// </summary>
    void SetBadge(int? value);

    /// <summary>Native save panel writing the string's UTF-8 bytes.
    /// Returns whether the user saved; false = cancelled.</summary>
    Task<bool> SaveTextFileAsync(string suggestedName, string extension, string typeLabel, string content);

    /// <summary>Whether AM/PM markers are part of the hour:minute mark on this platform.</summary>
    bool HasAmPm => true;
}

/// <summary>No-op bridge for platforms without window integration.</summary>
internal sealed class NullPlatformBridge : IPlatformBridge
{
    public bool SupportsWindowModes => false;
    public bool IsFullScreen => false;
    public bool IsMini => false;
    public void Attach(Window window) { }
    public void SetFullScreen(bool on) { }
    public void SetMini(bool on) { }
    public void BringToFront() { }
    public event EventHandler<HotkeyEventArgs>? Hotkey;
    public event Action? ModeChanged;
    public void SetBadge(int? value) { }
    public Task<bool> SaveTextFileAsync(string suggestedName, string extension,
        string typeLabel, string content) => Task.FromResult(false);
    public bool HasAmPm => true;
}

public static class PlatformBridge
{
    public static IPlatformBridge Current { get; set; } = new NullPlatformBridge();
}

public static class Reminders
{
    public static IReminderService Current { get; set; } = new NullReminderService();
}

internal sealed class NullReminderService : IReminderService
{
    public bool IsSupported => false;
    public bool IsEnabled => false;
    public int ScheduledCount => 0;
    public int ReplaceAll(IReadOnlyList<ReminderItem> items) => 0;
    public bool ShowNow(string title, string body) => false;
}

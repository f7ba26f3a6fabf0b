/*
 * Supplies do-nothing defaults for the platform bridge and the reminder service, each held in a
 * settable static Current that another implementation can replace. With the null reminder service,
 * IsSupported is false, so ReminderPlanner.Schedule returns before planning unless screenshot mode
 * is active.
 */
namespace Until.Services;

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
    /// <summary>
    /// These events are declared but never raised here, so subscribers receive no hotkeys or mode
    /// changes.
    /// </summary>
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
    /// <summary>
    /// Reports zero scheduled items; ReminderPlanner stores this return value as LastCount.
    /// </summary>
    public int ReplaceAll(IReadOnlyList<ReminderItem> items) => 0;
    public bool ShowNow(string title, string body) => false;
}

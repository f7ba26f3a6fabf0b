using Microsoft.Maui.ApplicationModel;
using Until.Models;

namespace Until.Services;

/// <summary>
/// The taskbar badge: how many saved countdowns fall on today. Sent to the platform only when
/// the number changes, or when the caller forces it (the window came back to the front).
/// </summary>
public static class BadgeService
{
    static int? _last;

    /// <summary>
    /// Counts today's occurrences; null when there are none or the badge setting is off.
    /// </summary>
    public static void Refresh(DateTime now, bool allowDialog = true, bool forceNotify = false)
    {
        int count = Settings.BadgeOn ? EventStore.Events.Count(e => e.At(now).IsToday) : 0;
        int? value = count > 0 ? count : null;
        if (value == _last && !forceNotify) return;
        _last = value;
        PlatformBridge.Current.SetBadge(value);
    }

    /// <summary>Clears the badge and forgets the last value sent.</summary>
    public static void Clear()
    {
        _last = null;
        PlatformBridge.Current.SetBadge(null);
    }
}

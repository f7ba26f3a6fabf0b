using Microsoft.Maui.ApplicationModel;

namespace Until.Services;

/// <summary>
/// A reminder notification the user activated: the platform hands over its event id, the window
/// comes to the front, and the page opens that countdown. An id that arrives before a page
/// listens waits for TakePending.
/// </summary>
public static class Activation
{
    static string? _pending;

    public static event Action<string>? OpenRequested;

    /// <summary>Called by the platform with the activated notification's event id.</summary>
    public static void Request(string eventId)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            PlatformBridge.Current.BringToFront();
            if (OpenRequested is { } open) open(eventId);
            else _pending = eventId;
        });
    }

    /// <summary>The id kept for a page that was not listening yet; returned once.</summary>
    public static string? TakePending()
    {
        var id = _pending;
        _pending = null;
        return id;
    }
}

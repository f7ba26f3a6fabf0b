using System.Security;
using Microsoft.Windows.AppNotifications;
using Until.Services;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Until.WinUI;

/// <summary>
/// Reminders as Windows notifications: one scheduled toast per planned item, launched with the
/// countdown's id so that a click opens it (see App.OnLaunched).
/// </summary>
public sealed class WindowsReminderService : IReminderService
{
    public const string EventArgument = "event";

    ToastNotifier? _notifier;
    ToastNotifier Notifier => _notifier ??= ToastNotificationManager.CreateToastNotifier();

    public bool IsSupported => AppNotificationManager.IsSupported();
    public bool IsEnabled => Notifier.Setting == NotificationSetting.Enabled;
    public int ScheduledCount => Notifier.GetScheduledToastNotifications().Count;

    public int ReplaceAll(IReadOnlyList<ReminderItem> items)
    {
        foreach (var old in Notifier.GetScheduledToastNotifications())
            Notifier.RemoveFromSchedule(old);
        int count = 0;
        foreach (var item in items)
        {
            // The system refuses a delivery time that has already passed.
            if (item.When <= DateTimeOffset.Now) continue;
            Notifier.AddToSchedule(new ScheduledToastNotification(Toast(item.Title, item.Body, item.EventId, item.Alarm), item.When));
            count++;
        }
        return count;
    }

    public bool ShowNow(string title, string body)
    {
        try
        {
            Notifier.Show(new ToastNotification(Toast(title, body, null, false)));
            return true;
        }
        catch
        {
            return false;
        }
    }

    static XmlDocument Toast(string title, string body, string? eventId, bool alarm)
    {
        var launch = eventId is null ? "" : $" launch=\"{EventArgument}={SecurityElement.Escape(eventId)}\"";
        // The alarm scenario keeps the toast on screen with a looping alarm sound; it needs a
        // button, here the system's own dismiss.
        var (scenario, extra) = alarm
            ? (" scenario=\"alarm\"", "<audio src=\"ms-winsoundevent:Notification.Looping.Alarm\" loop=\"true\"/>"
                + "<actions><action activationType=\"system\" arguments=\"dismiss\" content=\"\"/></actions>")
            : ("", "");
        var xml = new XmlDocument();
        xml.LoadXml($"<toast{launch}{scenario}><visual><binding template=\"ToastGeneric\"><text>{SecurityElement.Escape(title)}</text>"
            + $"<text>{SecurityElement.Escape(body)}</text></binding></visual>{extra}</toast>");
        return xml;
    }
}

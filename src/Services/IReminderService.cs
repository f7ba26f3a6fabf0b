using System.Collections.Generic;

namespace Until.Services
{
    /// <summary>
    /// ReplaceAll is a full replacement, not a merge: reminders left out of the list are no longer
    /// scheduled.
    /// </summary>
    public interface IReminderService
    {
        /// <summary>
        /// IsSupported tells whether the platform can notify; IsEnabled tells whether notifications
        /// are currently allowed.
        /// </summary>
        bool IsSupported { get; }
        bool IsEnabled { get; }

        /// <summary>Replace every scheduled reminder with <paramref name="items"/>.
        /// Returns the scheduled count.</summary>
        int ReplaceAll(IReadOnlyList<ReminderItem> items);

        /// <summary>Reminders armed by the last <see cref="ReplaceAll"/>.</summary>
        int ScheduledCount { get; }

        /// <summary>Fire one notification now.</summary>
        bool ShowNow(string title, string body);
    }
}

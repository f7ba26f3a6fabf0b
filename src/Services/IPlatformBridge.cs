using Microsoft.Maui.Controls;
using System;
using System.Threading.Tasks;

namespace Until.Services
{
    /// <summary>
    /// Platform seams: desktop window modes (full screen / mini) and global hotkeys.
    /// </summary>
    public interface IPlatformBridge
    {
        /// <summary>
        /// Whether full-screen and mini modes exist on this platform at all.
        /// </summary>
        bool SupportsWindowModes { get; }
        bool IsFullScreen { get; }
        bool IsMini { get; }

        /// <summary>Raised when a registered global hotkey fires.</summary>
        event EventHandler<HotkeyEventArgs> Hotkey;
        /// <summary>Raised when full-screen / mini state changes.</summary>
        event Action ModeChanged;

        /// <summary>Late wiring once the MAUI window exists.</summary>
        void Attach(Window window);

        /// <summary>
        /// Watch ModeChanged and then read IsFullScreen and IsMini for the actual state, rather
        /// than assuming the requested one took effect.
        /// </summary>
        void SetFullScreen(bool on);
        void SetMini(bool on);
        void BringToFront();

        /// <summary>Set (or clear, with null) the badge number.</summary>
        void SetBadge(int? value);

        /// <summary>
        /// Show the platform's save dialog and write <paramref name="content"/> as text
        /// if the user confirms.
        /// </summary>
        Task<bool> SaveTextFileAsync(string suggestedName, string extension, string typeLabel, string content);

        /// <summary>
        /// True when times should show in 12-hour form with an AM/PM marker.
        /// </summary>
        bool HasAmPm { get; }
    }
}

/*
 * Sets up the app and its one window. The constructor first applies a fixed culture when
 * ShotMode.Active is on, then starts localization from that culture or from the saved
 * "ui_language" preference. CreateWindow sizes and centers the window on the main display and
 * attaches it to PlatformBridge. It also wires lifecycle events: activation and resume call
 * BadgeService.Refresh, and stopping or destroying the window flushes EventStore.
 */
using Microsoft.Maui.Storage;
using Until.Models;
using Until.Services;

namespace Until;

public partial class App : Application
{
    public const string ProductName = "Until: Countdown";

    public App()
    {
        // ShotModeCulture must run before L.Init, because an empty override makes L.Resolve fall
        // back to CultureInfo.CurrentUICulture, which this call may have just replaced.
        ShotModeCulture();
        InitializeComponent();
        L.Init(ShotMode.Active ? "" : Preferences.Default.Get("ui_language", ""));
    }

    private static void ShotModeCulture()
    {
        try
        {
            if (!ShotMode.Active)
            {
                return;
            }
            // If ShotMode.Lang is a neutral name such as "fr", RegionInfo throws after the four
            // culture assignments. The culture change then stays and only the holiday region
            // override is skipped.
            var ci = new System.Globalization.CultureInfo(ShotMode.Lang);
            global::System.Globalization.CultureInfo.DefaultThreadCurrentCulture = ci;
            global::System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ci;
            global::System.Globalization.CultureInfo.CurrentCulture = ci;
            global::System.Globalization.CultureInfo.CurrentUICulture = ci;
            Holidays.RegionOverride = new System.Globalization.RegionInfo(ci.Name)
                .TwoLetterISORegionName.ToUpperInvariant();
        }
        catch
        {
        }
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new AppShell())
        {
            Title = WindowTitle(),
            MinimumWidth = 360,
            MinimumHeight = 260,
        };
        // Generous size, centered on the display the window opens on so it fills the
        // screen comfortably but never overfills it.
        try
        {
            // Example: a 1920x1080 display at density 1.5 gives 1280x720 units, so the window is
            // 1100.8 by 590.4, placed at X 89.6 and Y 54; dividing the spare height by 2.4 places
            // it above center.
            var d = DeviceDisplay.Current.MainDisplayInfo;
            var scale = d.Density > 0 ? d.Density : 1;
            var dw = d.Width / scale;
            var dh = d.Height / scale;
            if (dw > 0 && dh > 0)
            {
                window.Width = Math.Min(1180, Math.Max(640, dw * 0.86));
                window.Height = Math.Min(800, Math.Max(480, dh * 0.82));
                window.X = Math.Max(0, (dw - window.Width) / 2);
                window.Y = Math.Max(0, (dh - window.Height) / 2.4);
            }
        }
        catch
        {
        }
        PlatformBridge.Current.Attach(window);
        // Activated and Resumed both pass the current local time with forceNotify set, so
        // returning to the window always re-runs the badge refresh.
        window.Activated += (_, _) => BadgeService.Refresh(DateTime.Now, forceNotify: true);
        window.Resumed += (_, _) => BadgeService.Refresh(DateTime.Now, forceNotify: true);
        window.Stopped += (_, _) => EventStore.Flush();
        // Destroying flushes the event store before clearing the badge, repeating the flush done
        // on Stopped.
        window.Destroying += (_, _) =>
        {
            EventStore.Flush();
            BadgeService.Clear();
        };
        return window;
    }

    /// Uses the installed app name, falling back to the product name when it is missing
    /// or is the legacy "FocusFlow" brand.
    private static string WindowTitle()
    {
        try
        {
            var name = AppInfo.Current.Name;
            if (!string.IsNullOrWhiteSpace(name) && !name.Contains("FocusFlow", StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }
        }
        catch
        {
        }
        return ProductName;
    }
}

using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;
using Until.Services;
#if WINDOWS
using Until.WinUI;
#endif

namespace Until;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>();

        // Assigned before Build so the platform bridge and reminder service are in place before
        // the app resolves or starts anything.
#if WINDOWS
        PlatformBridge.Current = new WindowsPlatformBridge();
        Reminders.Current = new WindowsReminderService();
#endif

        return builder.Build();
    }
}

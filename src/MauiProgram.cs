using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;
using Until.Services;
using Until.WinUI;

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
        PlatformBridge.Current = new WindowsPlatformBridge();
        Reminders.Current = new WindowsReminderService();

        return builder.Build();
    }
}

using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Until.Services;

namespace Until.WinUI;

/// <summary>The Windows (WinUI) application that starts the MAUI app.</summary>
public partial class App : MauiWinUIApplication
{
    public App()
    {
        InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The handler goes on before Register, so a reminder clicked while the app runs is
        // delivered to this process.
        AppNotificationManager.Default.NotificationInvoked += (_, e) => Open(e.Arguments);
        AppNotificationManager.Default.Register();
        base.OnLaunched(args);
        // Launched by a click on one of the app's reminders.
        if (AppInstance.GetCurrent().GetActivatedEventArgs() is { Kind: ExtendedActivationKind.AppNotification, Data: AppNotificationActivatedEventArgs n })
            Open(n.Arguments);
    }

    static void Open(IDictionary<string, string> arguments)
    {
        if (arguments.TryGetValue(WindowsReminderService.EventArgument, out var id))
            Activation.Request(id);
    }
}

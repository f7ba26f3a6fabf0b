/*
 * Gives the shared app code its desktop window. Attach records the MAUI Window, and on every
 * handler change Connect picks up the native WinUI window and its AppWindow, whose presenter kind
 * means full screen, compact overlay (mini) or default. Key presses on the window's content become
 * HotkeyEventArgs raised through Hotkey, and a subscriber that sets Handled marks the WinUI key
 * event handled. SetBadge, SaveTextFileAsync and HasAmPm call Windows APIs directly. The badge
 * works without a window, but the save dialog needs Connect to have found one first.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Input;
using Until.Services;
using Windows.Globalization;
using Windows.Globalization.DateTimeFormatting;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Notifications;

namespace Until.WinUI;

/// <summary>The desktop window of the Windows app: presenters, keys, badge and save dialog.</summary>
public sealed class WindowsPlatformBridge : IPlatformBridge
{
    Window? _window;
    Microsoft.UI.Xaml.Window? _native;
    AppWindow? _appWindow;
    bool _keysHooked;

    public bool SupportsWindowModes => true;
    public bool IsFullScreen => _appWindow?.Presenter.Kind == AppWindowPresenterKind.FullScreen;
    public bool IsMini => _appWindow?.Presenter.Kind == AppWindowPresenterKind.CompactOverlay;
    public event EventHandler<HotkeyEventArgs>? Hotkey;
    public event Action? ModeChanged;

    public void Attach(Window window)
    {
        _window = window;
        window.HandlerChanged += (_, _) => Connect();
        Connect();
    }

    void Connect()
    {
        // Returns early when the handler has no WinUI window yet, or when that same native window
        // is already connected, so repeated HandlerChanged events don't add the Changed and
        // Activated handlers twice.
        if (_window?.Handler?.PlatformView is not Microsoft.UI.Xaml.Window native || ReferenceEquals(native, _native)) return;
        _native = native;
        _appWindow = native.AppWindow;
        // Also raised when the user leaves full screen by other means.
        _appWindow.Changed += (_, e) => { if (e.DidPresenterChange) ModeChanged?.Invoke(); };
        native.Activated += (_, _) => HookKeys();
        HookKeys();
    }

    void HookKeys()
    {
        // Content can still be null on the first Connect, which is why Activated calls this again;
        // _keysHooked keeps the key handler to a single registration.
        if (_keysHooked || _native?.Content is not Microsoft.UI.Xaml.UIElement content) return;
        _keysHooked = true;
        // handledEventsToo: a key that a text box consumed still reaches the app's shortcuts.
        content.AddHandler(Microsoft.UI.Xaml.UIElement.KeyDownEvent, new KeyEventHandler((_, e) =>
        {
            // Modifiers are read from the thread's current keyboard state rather than from the
            // event, with Menu being the Alt key; typing is true only while a TextBox has focus.
            var args = new HotkeyEventArgs(e.Key.ToString(), Down(VirtualKey.Control), Down(VirtualKey.Shift), Down(VirtualKey.Menu),
                Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(content.XamlRoot) is Microsoft.UI.Xaml.Controls.TextBox);
            Hotkey?.Invoke(this, args);
            if (args.Handled) e.Handled = true;
        }), true);
    }

    static bool Down(VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    public void SetFullScreen(bool on) =>
        _appWindow?.SetPresenter(on ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Default);

    public void SetMini(bool on) =>
        _appWindow?.SetPresenter(on ? AppWindowPresenterKind.CompactOverlay : AppWindowPresenterKind.Default);

    public void BringToFront() => _native?.Activate();

    public void SetBadge(int? value)
    {
        var updater = BadgeUpdateManager.CreateBadgeUpdaterForApplication();
        if (value is not int n)
        {
            updater.Clear();
            return;
        }
        // The BadgeNumber template's badge element gets the count as invariant digits, so 3
        // becomes value="3".
        var xml = BadgeUpdateManager.GetTemplateContent(BadgeTemplateType.BadgeNumber);
        ((Windows.Data.Xml.Dom.XmlElement)xml.SelectSingleNode("/badge")).SetAttribute("value", n.ToString(System.Globalization.CultureInfo.InvariantCulture));
        updater.Update(new BadgeNotification(xml));
    }

    public async Task<bool> SaveTextFileAsync(string suggestedName, string extension, string typeLabel, string content)
    {
        if (_native is null) return false;
        var picker = new FileSavePicker { SuggestedFileName = suggestedName };
        picker.FileTypeChoices.Add(typeLabel, new List<string> { extension });
        // A desktop WinUI app must tie the picker to its window handle before showing it, which is
        // why a null _native returns false above.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(_native));
        var file = await picker.PickSaveFileAsync();
        if (file is null) return false;
        await FileIO.WriteTextAsync(file, content, Windows.Storage.Streams.UnicodeEncoding.Utf8);
        return true;
    }

    public bool HasAmPm => new DateTimeFormatter("shorttime").Clock == ClockIdentifiers.TwelveHour;
}

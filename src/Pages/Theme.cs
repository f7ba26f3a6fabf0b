using Microsoft.Maui.Controls.Shapes;
using Until.Services;

namespace Until.Pages;

/// <summary>
/// Ресурсная обвязка единого дизайна: цвета и стили берём из Resources/Styles/Colors.xaml,
/// чтобы макет оставался «чистым XAML».
/// </summary>
public static class Theme
{
    /// <summary>
    /// Only colours actually found in resources are cached; a fallback is never stored, so a key
    /// looked up before resources load is retried on later calls. Cached entries are never
    /// refreshed.
    /// </summary>
    static readonly Dictionary<string, Color> ColorCache = new();

    /// <summary>Цвет из ресурса; если ресурса нет — запасное значение.</summary>
    public static Color C(string key, string fallback)
    {
        if (ColorCache.TryGetValue(key, out var cached)) return cached;

        // Reading resources can throw while the application is still starting; the fallback covers
        // that case.
        try
        {
            if (Application.Current?.Resources.TryGetValue(key, out var v) == true
                && v is Color col)
            {
                ColorCache[key] = col;
                return col;
            }
        }
        catch { /* ресурсов ещё нет — берём запасное */ }

        // The fallback is parsed as a hex string in ARGB order, so a colour with eight digits puts
        // alpha first, as in "#B8070910".
        return Color.FromArgb(fallback);
    }

    /// <summary>Стиль из ResourceDictionary или null, если его нет.</summary>
    public static Style? S(string key)
    {
        // Styles are not cached, so every call looks the key up again.
        try
        {
            // A resource stored under this key that is not a Style yields null.
            if (Application.Current?.Resources.TryGetValue(key, out var v) == true)
                return v as Style;
        }
        catch { /* ресурсов ещё нет */ }

        return null;
    }

    // Палитра - точь-в-точь токены макета (Colors.xaml). Все - вычисляемые свойства,
    // чтобы не дублировать значения, раз ресурс уже знает палитру.
    public static Color Bg          => C("Bg", "#0E1014");
    /// <summary>
    /// Each access goes through C, so a resource added after the first miss still wins over the
    /// fallback.
    /// </summary>
    public static Color RailBg      => C("RailBg", "#12151B");
    public static Color Surface     => C("Surface", "#181B22");
    public static Color Surface2    => C("Surface2", "#1F232C");
    public static Color Surface3    => C("Surface3", "#282D38");
    public static Color Stroke      => C("Stroke", "#262B35");
    public static Color StrokeStrong => C("StrokeStrong", "#363D4B");
    public static Color Text        => C("TextPrimary", "#F2F4F8");
    public static Color Muted       => C("TextMuted", "#A4ACBB");
    public static Color Faint       => C("TextFaint", "#8A93A3");
    public static Color Accent      => C("Accent", "#8494FF");
    public static Color AccentStrong => C("AccentStrong", "#5C6DF2");
    public static Color AccentSoft  => C("AccentSoft", "#252B52");
    public static Color Danger      => C("Danger", "#FF6B7A");
    public static Color Success     => C("Success", "#43D9A0");
    public static Color ProGold     => C("ProGold", "#FFB547");
    public static Color Scrim       => C("Scrim", "#B8070910");

    // Цвета для содержимого поверх градиента.
    public static Color OnGradient          => C("OnGradient", "#FFFFFF");
    /// <summary>
    /// Translucent entries carry their alpha in the first two hex digits.
    /// </summary>
    public static Color OnGradientMuted     => C("OnGradientMuted", "#F2FFFFFF");
    public static Color GlassTile           => C("GlassTile", "#2E000000");
    public static Color GlassTrack          => C("GlassTrack", "#38000000");
    public static Color InkDark             => C("InkDark", "#15171C");
    public static Color InkDarkMuted        => C("InkDarkMuted", "#DB15171C");
    public static Color FrostTile           => C("FrostTile", "#4DFFFFFF");
    public static Color FrostTrack          => C("FrostTrack", "#29000000");

    // Шрифт цифр: Bahnschrift на Windows, на остальных платформах — системный (null).
    public static string? NumFont
    {
        get
        {
            // Every platform other than WinUI gets null, which leaves the label on the default
            // font.
            if (DeviceInfo.Current.Platform != DevicePlatform.WinUI) return null;
            return "Bahnschrift";
        }
    }

    // Иконочный шрифт и коды его глифов.
    public const string IconFont = "Segoe MDL2 Assets";

    /// <summary>Часы.</summary>
    public const string GClock = "\uE916";
    /// <summary>
    /// These codes only show the intended icons when the label's font is IconFont.
    /// </summary>
    public const string GCalendar = "\uE787"; public const string GHistory = "\uE81C"; public const string GSettings = "\uE713";
    public const string GStar = "\uE734"; public const string GStarFill = "\uE735";
    public const string GAdd = "\uE710"; public const string GDelete = "\uE74D"; public const string GEdit = "\uE70F";
    public const string GFullScreen = "\uE740"; public const string GBackToWindow = "\uE73F";
    public const string GPin = "\uE718"; public const string GUnpin = "\uE77A"; public const string GCopy = "\uE77F";
    public const string GGlobe = "\uE774"; public const string GClose = "\uE711"; public const string GRepeat = "\uE8EE";
    public const string GSearch = "\uE721"; public const string GCheck = "\uE73E";
    public const string GPhoto = "\uE91B"; public const string GMini = "\uE8A7"; public const string GDuplicate = "\uE8C8";
    public const string GOpen = "\uE8A7";
    public const string GChevronRight = "\uE76C"; public const string GChevronLeft = "\uE76B";
    public const string GLock = "\uE72E";
    public const string GInfo = "\uE946";

    // Скругление - единый набор из 4-5 видов, чтобы казалось связанным,
    // а не четырьмя разными карточками.
    public static RoundRectangle Round(double r) => new() { CornerRadius = new CornerRadius(r) };
}

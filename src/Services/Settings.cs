using Until.Models;
using Microsoft.Maui.Storage;

namespace Until.Services;

/// <summary>
/// All settings at once, kept in preferences; in screenshot mode an in-memory
/// store is used instead.
/// </summary>
public static class Settings
{
    /// <summary>
    /// Shot-mode values last only for the process and never reach preferences.
    /// </summary>
    static readonly Dictionary<string, object> Shot = new();
    static IPreferences P => Preferences.Default;
    static T Get<T>(string key, T fallback)
    {
        // Shot mode: reads from its own dictionary only, never the shared store.
        if (ShotMode.Active)
            return Shot.TryGetValue(key, out var v) && v is T t ? t : fallback;
        // A failed preference read yields the fallback instead of throwing.
        try { return P.Get(key, fallback); } catch { return fallback; }
    }

    static void Set<T>(string key, T value)
    {
        // Values are stored boxed. Get returns the fallback when the stored type is not T, for
        // example an int written and a long read.
        if (ShotMode.Active) { Shot[key] = value!; return; }
        // A failed write is dropped silently, and the next read returns the old value or the
        // fallback.
        try { P.Set(key, value); } catch { }
    }

    public static UnitsMode Units
    {
        // Unknown stored strings map to Auto, so an unexpected key never throws.
        get => Get("units", "auto") switch
        {
            "days" => UnitsMode.Days,
            "weeks" => UnitsMode.WeeksDays,
            "months" => UnitsMode.MonthsDays,
            "ymd" => UnitsMode.YearsMonthsDays,
            "hours" => UnitsMode.Hours,
            _ => UnitsMode.Auto,
        };
        set => Set("units", UnitKey(value));
    }

    /// <summary>
    /// UnitKey, UnitFromKey, UnitKeys and the Units getter must use the same strings. Auto is
    /// stored as "auto".
    /// </summary>
    public static string UnitKey(UnitsMode m) => m switch
    {
        UnitsMode.Days => "days",
        UnitsMode.WeeksDays => "weeks",
        UnitsMode.MonthsDays => "months",
        UnitsMode.YearsMonthsDays => "ymd",
        UnitsMode.Hours => "hours",
        _ => "auto",
    };

    /// <summary>
    /// The inverse of UnitKey. Any unknown key gives Auto.
    /// </summary>
    public static UnitsMode UnitFromKey(string key) => key switch
    {
        "days" => UnitsMode.Days,
        "weeks" => UnitsMode.WeeksDays,
        "months" => UnitsMode.MonthsDays,
        "ymd" => UnitsMode.YearsMonthsDays,
        "hours" => UnitsMode.Hours,
        _ => UnitsMode.Auto,
    };

    public static readonly string[] UnitKeys = { "auto", "days", "weeks", "months", "ymd", "hours" };

    public static bool ShowSeconds { get => Get("show_seconds", true); set => Set("show_seconds", value); }
    public static bool DayOne { get => Get("day_one", false); set => Set("day_one", value); }
    public static bool BadgeOn { get => Get("badge_on", true); set => Set("badge_on", value); }
    public static bool ChimeOn { get => Get("chime_on", true); set => Set("chime_on", value); }
    /// <summary>
    /// Remind time for all-day events (minutes past midnight), one value for all events.
    /// </summary>
    public static int RemTime { get => Math.Clamp(Get("rem_time", 540), 0, 1439); set => Set("rem_time", Math.Clamp(value, 0, 1439)); }

    /// <summary>
    /// Alarm-sound wish. Default OFF. Read AlarmEffective where it matters, because
    /// the flag can still be ON without Pro.
    /// </summary>
    public static bool AlarmSound { get => Get("alarm_sound", false); set => Set("alarm_sound", value); }

    /// <summary>
    /// What's actually in effect right now — alarm-sound AND Pro.
    /// </summary>
    public static bool AlarmEffective => AlarmSound && ProManager.IsPro;
    public static string Sort
    {
        // An unknown stored value reads as "soon", but the setter stores whatever it is given.
        get { var v = Get("sort", "soon"); return v is "soon" or "name" or "new" ? v : "soon"; }
        set => Set("sort", value);
    }
    public static bool ShowPast { get => Get("show_past", true); set => Set("show_past", value); }
    public static string Filter
    {
        get
        {
            var v = Get("filter", "all");
            // Falls back to "all" when the stored key no longer names a category.
            return v == "all" || Models.Categories.FromKey(v) is not null ? v : "all";
        }
        set => Set("filter", value);
    }

    /// <summary>
    /// The user's own language pick: "" = follow the device (the fresh-install default).
    /// </summary>
    public static string UiLanguage
    {
        get => Get("ui_language", "");
        set => Set("ui_language", value);
    }
}

namespace Until.Services;

/// <summary>
/// Screenshot fixture gate: flag files in a fixed directory switch the app into
/// capture mode, optionally with Pro surfaces shown without a real entitlement.
/// </summary>
public static class ShotMode
{
    /// <summary>
    /// The fixed directory the capture rig writes its flag files to.
    /// </summary>
    const string Dir = @"C:\caps\";

    /// <summary>
    /// Evaluated once at type initialization, so the flag file must exist before first access.
    /// Active then stays fixed for the process.
    /// </summary>
    public static readonly bool Active = Exists("shotmode.flag");
    /// <summary>
    /// Unlike Active, this touches the disk on every access.
    /// </summary>
    public static bool Pro => Active && Exists("shotpro.txt");

    /// <summary>
    /// The capture language, read from the fixture file (default "en-US").
    /// </summary>
    public static string Lang => Active ? (ReadFile("shotlang.txt") ?? "en-US") : "";

    /// <summary>
    /// The surface to capture: "" = Home (default).
    /// </summary>
    public static string Page => Active ? (ReadFile("shotpage.txt") ?? "") : "";

    static bool Exists(string name)
    {
        // Any non-Windows platform, or an IO error, counts as absent.
        try { return OperatingSystem.IsWindows() && File.Exists(Dir + name); }
        catch { return false; }
    }

    static string? ReadFile(string name)
    {
        string s;
        try { if (!OperatingSystem.IsWindows() || !File.Exists(Dir + name)) return null;
            s = File.ReadAllText(Dir + name).Trim(); }
        catch { return null; }
        // An empty or blank file counts as missing, so callers use their defaults.
        return s.Length == 0 ? null : s;
    }
}

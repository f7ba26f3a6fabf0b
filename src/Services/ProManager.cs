namespace Until.Services;

/// <summary>
/// Pro status, persisted in preferences. Unlocks come from a store purchase,
/// a web license key, or the screenshot fixture.
/// </summary>
public static class ProManager
{
    const string Key = "is_pro";
    /// <summary>
    /// Process-wide, so it resets on every launch.
    /// </summary>
    static bool _happyDone;

    public static event Action? Changed;

    /// <summary>
    /// ShotMode.Pro never writes the preference, so forced Pro ends when screenshot mode is off.
    /// </summary>
    public static bool IsPro =>
        // Screenshot mode can force Pro through its fixture file.
        ShotMode.Pro || Preferences.Default.Get(Key, false);

    static void Set(bool value)
    {
        // An unchanged value means no write and no Changed event, so repeated unlocks raise
        // nothing.
        if (Preferences.Default.Get(Key, false) == value) return;
        Preferences.Default.Set(Key, value);
        // Changed is always raised on the main thread, whichever thread called Set.
        MainThread.BeginInvokeOnMainThread(() => Changed?.Invoke());
    }

    /// <summary>Launch-time settlement: applies the license probe's answer, then
    /// loads the price text. Skipped in screenshot mode.</summary>
    public static async Task RefreshAtLaunchAsync()
    {
        if (ShotMode.Active) return;
        // A null answer leaves the stored flag alone. True or false overwrites it, so a probe
        // answering false relocks Pro.
        if (await LicenseProbe.HasActiveAddOnAsync().ConfigureAwait(false) is { } owned) Set(owned);

        var price = await LicenseProbe.GetProPriceAsync().ConfigureAwait(false);
        if (!string.IsNullOrEmpty(price))
        {
            PriceText = price;
            // Raised even when Pro status is unchanged, so listeners pick up the new price.
            MainThread.BeginInvokeOnMainThread(() => Changed?.Invoke());
        }
    }

    /// <summary>Store purchase of Pro; a successful purchase unlocks immediately.</summary>
    public static async Task<(bool ok, string message)> PurchaseAsync()
    {
        try
        {
            var (ok, message) = await Store.Service.PurchaseProAsync();
            if (ok) Set(true);
            return (ok, message);
        }
        catch (Exception ex)
        {
            // Exceptions become a failed result and never reach the caller.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Restore: the store's ownership first; if not owned there, the license probe decides.
    /// </summary>
    public static async Task<bool> RestoreAsync()
    {
        bool owned;
        // A store failure counts as not owned and falls through to the license probe.
        try { owned = await Store.Service.IsProOwnedAsync(); }
        catch { owned = false; }

        if (owned) { Set(true); return true; }
        // Unlike the store path, this can set Pro to false.
        if (await LicenseProbe.HasActiveAddOnAsync() is { } keyed) Set(keyed);
        return IsPro;
    }

    public static string PriceText { get; private set; } = "";

    /// <summary>
    /// At most once per launch: after a short delay, silently confirms a store
    /// owner and unlocks Pro.
    /// </summary>
    public static void OnHappyMoment()
    {
        if (_happyDone || ShotMode.Active) return;
        _happyDone = true;
        // Fire-and-forget. Any failure is swallowed and Pro stays as it was.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(1500); // let the sheet/return animation settle
                if (await MainThread.InvokeOnMainThreadAsync(() =>
                        Store.Service.IsProOwnedAsync())) Set(true);
            }
            catch { }
        });
    }

    /// <summary>Activates a web license key; a valid key unlocks Pro.</summary>
    public static bool ActivateKey(string key)
    {
        if (!WebLicense.Activate(key)) return false;
        Set(true);
        return true;
    }
}

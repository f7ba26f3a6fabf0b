namespace Until.Services;
/// <summary>
/// The app's boolean Pro probe: a valid web license key, or the stored
/// certificate unlock flag.
/// </summary>
public static class LicenseProbe
{
    /// <summary>
    /// As written this never returns null, so ProManager always applies its answer.
    /// </summary>
    public static async Task<bool?> HasActiveAddOnAsync()
    {
        await Task.CompletedTask;
        return WebLicense.HasValidKey
               || Preferences.Default.Get("bp_cert_unlock", "0") == "1";
    }

    /// Price text for the Pro purchase; empty when none is available.
    public static async Task<string> GetProPriceAsync()
    {
        // An empty price makes ProManager leave PriceText unchanged.
        await Task.CompletedTask;
        return "";
    }
}

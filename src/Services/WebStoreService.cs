using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace Until.Services;

/// <summary>Web channel: Pro via a signed license key (or the legacy
/// cert unlock) and "purchase" routed to the product web page.</summary>
public sealed class WebStoreService : IStoreService
{
    /// <summary>
    /// Either a valid saved key or the "bp_cert_unlock" preference set to "1" unlocks Pro.
    /// </summary>
    public Task<bool> IsProOwnedAsync() =>
        Task.FromResult(WebLicense.HasValidKey
            || Preferences.Default.Get<string>(
                "bp_cert_unlock", "0") == "1");

    /// <summary>
    /// Never reports ok, since payment happens on the web; the user activates a key afterwards.
    /// </summary>
    public async Task<(bool ok, string message)> PurchaseProAsync()
    {
        try
        {
            await Launcher.Default.OpenAsync(new Uri(
                "https://shop.example/windows/until-countdown/"));
            return (false, L.T("PRO_WEB_OPENED"));
        }
        catch
        {
            // When the browser cannot be opened, the info carries the page address so it can be
            // shown to the user.
            return (false,
                "https://shop.example/windows/until-countdown/");
        }
    }
}

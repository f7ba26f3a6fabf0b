using System.Threading.Tasks;

namespace Until.Services
{
    /// <summary>
    /// The in-app purchase seam.
    /// </summary>
    public interface IStoreService
    {
        /// <summary>Whether the upgrade is purchased.</summary>
        Task<bool> IsProOwnedAsync();

        /// <summary>Launch the purchase dialog.</summary>
        Task<(bool ok, string message)> PurchaseProAsync();
    }

    /// <summary>
    /// Store product identifiers used when checking ownership of or buying each add-on.
    /// </summary>
    public static class LifetimeAddOn
    {
        public const string StoreId = "LIFETIME_ADDON_STOREID";
    }

    public static class ProAddOn
    {
        public const string StoreId = "YOUR_STORE_PRODUCT_ID";
    }
}

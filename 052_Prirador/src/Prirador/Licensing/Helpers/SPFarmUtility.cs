using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    /// <summary>
    /// Exposes the property bag of the local farm as string settings.
    /// </summary>
    public static class SPFarmUtility
    {
        /// <summary>
        /// Gets the sp farm property.
        /// </summary>
        /// <param name="key">The key.</param>
        public static string GetSPFarmProperty(string key)
        {
            // Returns an empty string for a key that has never been set.
            return PersistedStorage.GetStringFromProperty(SPFarm.Local, key);
        }

        /// <summary>
        /// Adds or updates the SP farm property.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public static void AddSPFarmProperty(string key, string value)
        {
            // Any failure is logged and rethrown by CreateOrUpdateProperty.
            PersistedStorage.CreateOrUpdateProperty(SPFarm.Local, key, value);
        }
    }
}

using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    /// <summary>
    /// SPFarm helper class
    /// </summary>
    public static class SPFarmUtility
    {
        /// <summary>
        /// Method to get property from SPFarm
        /// </summary>
        /// <param name="key">SPFarm property key</param>
        public static string GetSPFarmProperty(string key)
        {
            // Reads from the local farm object; a missing key returns an empty string.
            return PersistedStorage.GetStringFromProperty(SPFarm.Local, key);
        }

        /// <summary>
        /// Method to add or update property in SPFarm
        /// </summary>
        /// <param name="key">SPFarm property key</param>
        /// <param name="value">SPFarm property value</param>
        public static void AddSPFarmProperty(string key, string value)
        {
            // Creates or overwrites the key and persists the farm object. On failure the key is
            // removed from the in-memory bag and the exception is rethrown.
            PersistedStorage.CreateOrUpdateProperty(SPFarm.Local, key, value);
        }
    }
}

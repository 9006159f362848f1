/*
 * Stores and reads string settings in the local farm's property bag through PersistedStorage, so a
 * missing key reads as an empty string and a failed write is rolled back and rethrown.
 */
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    public static class SPFarmUtility
    {
        public static string GetSPFarmProperty(string key)
        {
            return PersistedStorage.GetStringFromProperty(SPFarm.Local, key);
        }

        public static void AddSPFarmProperty(string key, string value)
        {
            PersistedStorage.CreateOrUpdateProperty(SPFarm.Local, key, value);
        }
    }
}

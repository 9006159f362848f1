/*
 * Reads and creates or updates string properties, by key, on the local SharePoint farm object;
 * PersistedStorage does the actual storing.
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

/*
 * Routes property reads and writes to the local SharePoint farm's persisted property bag through
 * PersistedStorage, so stored values apply farm-wide rather than to one site.
 */
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    public static class SPFarmUtility
    {
        internal static string GetProperty(string key)
        {
            SPFarm farm = SPFarm.Local;
            return PersistedStorage.GetProperty(farm, key);
        }

        internal static void CreateOrUpdateProperty(string key, string value)
        {
            var farm = SPFarm.Local;
             PersistedStorage.CreateOrUpdateProperty(farm, key, value);
        }
    }
}

/*
 * Reads and writes named string settings on the local SharePoint farm object, passing storage to
 * PersistedStorage; each call looks up SPFarm.Local again instead of keeping a reference.
 */
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    public static class SPFarmUtility
    {
        internal static string GetFarmSetting(string propertyName)
        {
            var spFarm = SPFarm.Local;
            return PersistedStorage.GetProperty(spFarm, propertyName);
        }

        internal static void SetFarmSetting(string propertyName, string propertyValue)
        {
            var spFarm = SPFarm.Local;
            PersistedStorage.CreateOrUpdateProperty(spFarm, propertyName, propertyValue);
        }
    }
}

/*
 * Reads and writes named string properties on the local SharePoint farm by passing SPFarm.Local to
 * PersistedStorage, which keeps the values in the farm's property bag.
 */
namespace Prirador.Licensing.Helpers

{
    using Microsoft.SharePoint.Administration;

    public static class SPFarmUtility
    {
        internal static string GetPropertyValue(string propertyName)
        {
            SPFarm farm = SPFarm.Local;
            return PersistedStorage.GetPropertyValue(farm, propertyName);
        }

        internal static void EnsureProperty(string propertyName, string value)
        {
            SPFarm farm = SPFarm.Local;
            PersistedStorage.CreateOrUpdateProperty(farm, propertyName, value);
        }
    }
}

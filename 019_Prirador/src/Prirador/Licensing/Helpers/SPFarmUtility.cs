/*
 * Reads and writes string properties stored on the local farm object through PersistedStorage, so
 * a key written here is shared across the whole farm rather than held per site.
 */
using System.Configuration.Provider;
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    public static class SPFarmUtility
    {
        internal static string GetSPFarmProperty(string key)
        {               
            SPFarm farm = SPFarm.Local;

            return PersistedStorage.GetStringFromProperty(farm, key);            
        }

        internal static void AddSPFarmProperty(string key, string value)
        {            
            SPFarm farm = SPFarm.Local;

            PersistedStorage.CreateOrUpdateProperty(farm, key, value);          
        }
    }
}

/*
 * Reads and writes named string properties on the local farm object by passing SPFarm.Local to
 * PersistedStorage, so unset keys read back as empty.
 */
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
	public static class SPFarmUtility
	{
		public static string GetSPFarmProperty(string key)
		{
			SPFarm local = SPFarm.Local;
			return PersistedStorage.GetStringFromProperty(local, key);
		}

		public static void AddSPFarmProperty(string key, string value)
		{
			SPFarm local = SPFarm.Local;
			PersistedStorage.CreateOrUpdateProperty(local, key, value);
		}
	}
}

namespace Prirador.Licensing.Helpers
{
	using Microsoft.SharePoint.Administration;

	/// <summary>
	/// Получение состояния лицензии для решения
	/// </summary>
	public static class SPFarmUtility
	{
		/// <summary>
		/// Конфигурируем имя лицензии
		/// </summary>
		internal static string LoadLicenseName(string solId)
		{
			// The value is stored in farm storage, so every server in the farm sees the same
			// license name.
			SPFarm Farm = SPFarm.Local;
			return PersistedStorage.RetrieveValue(Farm, solId);
		}

		/// <summary>
		/// Конфигурируем имя лицензии
		/// </summary>
		internal static void SaveLicenseName(string solId, string name)
		{
			SPFarm Farm = SPFarm.Local;
			// Writes to the local farm; a name saved earlier under the same solId is replaced.
			PersistedStorage.StoreValue(Farm, solId, name);
		}
	}
}

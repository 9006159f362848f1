using Microsoft.SharePoint;

namespace Prirador.SharePoint.WorkflowMonitor
{
	/// <summary>
	/// Stores settings strings in the web property bags. Each write is saved at once.
	/// </summary>
	public static class WebSettingsManager
	{
		/// <summary>
		/// Removes the settings.
		/// </summary>
		/// <param name="web">The WEB.</param>
		/// <param name="propertyKey">The property key.</param>
		public static void RemoveSettings(SPWeb web, string propertyKey)
		{
			// The key is cleared in both AllProperties and the legacy Properties bag, so neither
			// one keeps a stale copy.
			web.AllProperties.Remove(propertyKey);
			web.Properties[propertyKey] = null;
			web.Update();
			// Properties needs its own Update call. web.Update alone does not persist that bag.
			web.Properties.Update();
		}

		/// <summary>
		/// Adds the settings.
		/// </summary>
		/// <param name="web">The WEB.</param>
		/// <param name="propertyKey">The property key.</param>
		/// <param name="settingsString">The settings string.</param>
		public static void AddSettings(SPWeb web, string propertyKey, string settingsString)
		{
			// Written to both bags so that code reading either one sees the same value.
			web.Properties[propertyKey] = settingsString;
			web.AllProperties[propertyKey] = settingsString;
			web.Update();
			web.Properties.Update();
		}
	}
}

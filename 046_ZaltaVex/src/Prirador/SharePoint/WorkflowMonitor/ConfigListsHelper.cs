using Microsoft.SharePoint;

namespace Prirador.SharePoint.WorkflowMonitor
{
    using System;

    /// <summary>
	/// Class that helps to work with lists
	/// </summary>
	internal static class ConfigListsHelper
	{
		/// <summary>
		/// Gets all list items. If BaseTemplate is DocumentLibrary (108) then gets folders, else - items
		/// </summary>
		/// <param name="list">List from which to get items</param>
		/// <returns>
		/// List items
		/// </returns>
		internal static SPListItemCollection GetAllListItems(SPList list)
		{
			// A null list is rejected up front instead of failing later on the BaseTemplate read.
			if (null == list)
				throw new ArgumentNullException("list");

			// Document libraries are read through Folders rather than Items, so callers get folder
			// entries there and list items elsewhere.
			if (list.BaseTemplate == SPListTemplateType.DocumentLibrary)
			{
				return list.Folders;
			}

			return list.Items;
		}
	}
}

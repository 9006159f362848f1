/*
 * Holds per-list user preferences for the Gantt view in the application's isolated storage
 * settings. Init must run first: it creates the single instance exposed by Instance, stores the
 * list id and loads a saved ViewId; if anything throws, Instance is null. Every key is built by
 * GenerateSettingName from a fixed prefix, the list id, the option name and optional parameters.
 * Setters write and save at once and swallow errors, while ViewId is persisted only when Save is
 * called.
 */
using System;
using System.Linq;
using System.IO.IsolatedStorage;
using Prirador.SharePoint.GanttView.Json;
using System.Windows;

namespace Prirador.SharePoint.GanttView
{
	class ClientConfig
	{
		private const string CONFIGURATION_PREFIX = "GanttView-ClientConfig-";

		private static ClientConfig clientConfig;

		private static IsolatedStorageSettings ApplicationSettings { get { return IsolatedStorageSettings.ApplicationSettings; } }

		private string ListId;
		public string ViewId { get; set; }

		private ClientConfig() { }

		public static ClientConfig Instance { get { return clientConfig; } }

		public static void Init(string listId)
		{
			if (listId == null)
				throw new ArgumentNullException("listId");

			try	
			{
				clientConfig = new ClientConfig();
				clientConfig.ListId = listId;
				string viewId;
				if (ApplicationSettings.TryGetValue(GenerateSettingName(listId, "ViewId"), out viewId))
					clientConfig.ViewId = viewId;
			}
			catch (Exception)
			{
				clientConfig = null;
			}
		}

		/// <summary>
		/// Joins parts with dashes and always follows the option name with a dash: list "L" and
		/// option "ViewId" give "GanttView-ClientConfig-L-ViewId-", and TaskIsExpanded for task 5
		/// gives "GanttView-ClientConfig-L-TaskIsExpanded-5".
		/// </summary>
		private static string GenerateSettingName(string listId, string optionName, params object[] param)
		{
			return CONFIGURATION_PREFIX + listId + "-" + optionName + "-" + string.Join("-", param);
		}
		/// <summary>
		/// Persists ViewId, including null, and flushes the settings; errors are swallowed.
		/// </summary>
		public void Save()
		{
			try
			{
				ApplicationSettings[GenerateSettingName(ListId, "ViewId")] = ViewId;
				ApplicationSettings.Save();
			}
			catch (Exception) { }
		}

		#region TaskIsExpanded
		/// <summary>
		/// Null means nothing is stored for this task, leaving the default to the caller; each task
		/// id has its own key.
		/// </summary>
		public Nullable<bool> GetTaskIsExpanded(int taskId)
		{
			bool result;
			if (ApplicationSettings.TryGetValue(GenerateSettingName(ListId, "TaskIsExpanded", taskId), out result))
				return result;
			return null;
		}

		public void SetTaskIsExpanded(int taskId, bool isExpanded)
		{
			try
			{
			    ApplicationSettings[GenerateSettingName(ListId, "TaskIsExpanded", taskId)] = isExpanded;
				ApplicationSettings.Save();
			}
			catch (Exception) { }
		}
		#endregion

		public Nullable<bool> GetShowAdvancedFilter()
		{
			bool result;
			if (ApplicationSettings.TryGetValue(GenerateSettingName(ListId, "ShowAdvancedFilter"), out result))
				return result;
			return null;
		}

		public void SetShowAdvancedFilter(bool isShow)
		{
			try
			{
                ApplicationSettings[GenerateSettingName(ListId, "ShowAdvancedFilter")] = isShow;
				ApplicationSettings.Save();
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Returns the raw stored filter text, or null when none was saved for this list.
		/// </summary>
		public string GetCustomFilter()
		{
			string result;
			if (ApplicationSettings.TryGetValue(GenerateSettingName(ListId, "CustomFilter"), out result))
				return result;
			return null;
		}

		public void SetCustomFilter(string customFilter)
		{
			try
			{
                ApplicationSettings[GenerateSettingName(ListId, "CustomFilter")] = customFilter;
				ApplicationSettings.Save();
			}
			catch (Exception) { }
		}

		public Nullable<bool> GetEnableCustomFilter()
		{
			bool result;
			if (ApplicationSettings.TryGetValue(GenerateSettingName(ListId, "EnableCustomFilter"), out result))
				return result;
			return null;
		}

		public void SetEnableCustomFilter(bool isEnabled)
		{
			try
			{
                ApplicationSettings[GenerateSettingName(ListId, "EnableCustomFilter")] = isEnabled;
				ApplicationSettings.Save();
			}
			catch (Exception) { }
		}

		public Nullable<int> GetSplitterPosition()
		{
			int result;
			if (ApplicationSettings.TryGetValue(GenerateSettingName(ListId, "SplitterPosition"), out result))
				return result;
			return null;
		}

		public void SetSplitterPosition(int position)
		{
			try
			{
                ApplicationSettings[GenerateSettingName(ListId, "SplitterPosition")] = position;
				ApplicationSettings.Save();
			}
			catch (Exception) { }
		}
	}
}

/*
 * Keeps per-list view preferences in application-scoped isolated storage so they carry over
 * between sessions. Initialize must run first: it creates the shared instance behind Current for
 * one list ID and loads the saved view ID. Current is null before that call, and also after a
 * failed read. Each setting is stored under a key built from a fixed prefix, the list ID and the
 * setting name, so each list keeps its own values. Getters return null when nothing is stored, and
 * setters write the value and save the store at once, ignoring storage errors.
 */
using System;
using System.IO.IsolatedStorage;

namespace Prirador.SharePoint.ResourceUtilizationView
{
    internal class ClientViewSettings
    {
        /// <summary>
        /// Changing this prefix orphans every value saved under the old one, because lookups would
        /// no longer find them.
        /// </summary>
        private const string KeyPrefix = "ResourceUtilizationView-ClientConfig-";

        /// <summary>
        /// Shared instance for one list at a time; each call to Initialize replaces it.
        /// </summary>
        private static ClientViewSettings current;

        private ClientViewSettings()
        {
        }

        public static ClientViewSettings Current
        {
            get { return current; }
        }

        public string ViewId { get; set; }

        /// <summary>
        /// A null list ID throws before the previous instance is touched; any other call replaces
        /// Current, even when storage can't be read.
        /// </summary>
        public static void Initialize(string listId)
        {
            if (listId == null)
            {
                throw new ArgumentNullException("listId");
            }
            try
            {
                current = new ClientViewSettings();
                current.ListId = listId;
                string viewId;
                // A missing key leaves ViewId null rather than failing.
                if (IsolatedStorageSettings.ApplicationSettings.TryGetValue<string>(BuildKey(listId, "ViewId"), out viewId))
                {
                    current.ViewId = viewId;
                }
            }
            catch (Exception)
            {
                // Callers must handle a null Current after a failed read, not only before
                // Initialize.
                current = null;
            }
        }

        private string ListId { get; set; }

        /// <summary>
        /// Joins the extra parts with dashes after the setting name. For example, list ID "L1",
        /// setting "TaskIsExpanded" and task 7 give KeyPrefix + "L1-TaskIsExpanded-7", while a call
        /// with no parts ends in a trailing dash, as in KeyPrefix + "L1-ViewId-". The getter and
        /// setter of a setting must build the same key.
        /// </summary>
        private static string BuildKey(string listId, string setting, params object[] parts)
        {
            return KeyPrefix + listId + "-" + setting + "-" + string.Join("-", parts);
        }

        /// <summary>
        /// ViewId is persisted only here, not when the property is set; a storage failure is
        /// swallowed and never reaches the caller.
        /// </summary>
        public void Save()
        {
            try
            {
                IsolatedStorageSettings.ApplicationSettings[BuildKey(ListId, "ViewId")] = ViewId;
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Expansion state has its own key per task ID; null means nothing is stored for that task.
        /// </summary>
        public bool? GetTaskIsExpanded(int taskId)
        {
            bool isExpanded;
            if (IsolatedStorageSettings.ApplicationSettings.TryGetValue<bool>(BuildKey(ListId, "TaskIsExpanded", taskId), out isExpanded))
            {
                return isExpanded;
            }
            return null;
        }

        public void SetTaskIsExpanded(int taskId, bool isExpanded)
        {
            try
            {
                // Save persists the whole settings store, not just this key.
                IsolatedStorageSettings.ApplicationSettings[BuildKey(ListId, "TaskIsExpanded", taskId)] = isExpanded;
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
            catch (Exception)
            {
            }
        }

        public bool? GetShowAdvancedFilter()
        {
            bool show;
            if (IsolatedStorageSettings.ApplicationSettings.TryGetValue<bool>(BuildKey(ListId, "ShowAdvancedFilter"), out show))
            {
                return show;
            }
            return null;
        }

        public void SetShowAdvancedFilter(bool show)
        {
            try
            {
                IsolatedStorageSettings.ApplicationSettings[BuildKey(ListId, "ShowAdvancedFilter")] = show;
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unlike the boolean getters, a stored null filter and a missing one both come back as
        /// null.
        /// </summary>
        public string GetCustomFilter()
        {
            string filter;
            if (IsolatedStorageSettings.ApplicationSettings.TryGetValue<string>(BuildKey(ListId, "CustomFilter"), out filter))
            {
                return filter;
            }
            return null;
        }

        public void SetCustomFilter(string filter)
        {
            try
            {
                IsolatedStorageSettings.ApplicationSettings[BuildKey(ListId, "CustomFilter")] = filter;
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
            catch (Exception)
            {
            }
        }

        public bool? GetEnableCustomFilter()
        {
            bool enable;
            if (IsolatedStorageSettings.ApplicationSettings.TryGetValue<bool>(BuildKey(ListId, "EnableCustomFilter"), out enable))
            {
                return enable;
            }
            return null;
        }

        public void SetEnableCustomFilter(bool enable)
        {
            try
            {
                IsolatedStorageSettings.ApplicationSettings[BuildKey(ListId, "EnableCustomFilter")] = enable;
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Null means no position has been stored for this list.
        /// </summary>
        public int? GetSplitterPosition()
        {
            int position;
            if (IsolatedStorageSettings.ApplicationSettings.TryGetValue<int>(BuildKey(ListId, "SplitterPosition"), out position))
            {
                return position;
            }
            return null;
        }

        public void SetSplitterPosition(int position)
        {
            try
            {
                IsolatedStorageSettings.ApplicationSettings[BuildKey(ListId, "SplitterPosition")] = position;
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
            catch (Exception)
            {
            }
        }

        public DateTime? GetAnchorTime()
        {
            DateTime anchorTime;
            if (IsolatedStorageSettings.ApplicationSettings.TryGetValue<DateTime>(BuildKey(ListId, "AnchorTime"), out anchorTime))
            {
                return anchorTime;
            }
            return null;
        }

        /// <summary>
        /// As with the other setters, any failure to write or save is silently dropped.
        /// </summary>
        public void SetAnchorTime(DateTime anchorTime)
        {
            try
            {
                IsolatedStorageSettings.ApplicationSettings[BuildKey(ListId, "AnchorTime")] = anchorTime;
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
            catch (Exception)
            {
            }
        }
    }
}

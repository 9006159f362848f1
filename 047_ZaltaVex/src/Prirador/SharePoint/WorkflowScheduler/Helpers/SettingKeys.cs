/*
 * Central names for settings and list fields, so every piece of code that reads or writes the same
 * stored value uses one spelling. The integer MaxRowLimit (1000) is the row cap that GetListItems
 * applies when it is asked to limit results.
 */
using System;

namespace Prirador.SharePoint.WorkflowScheduler.Helpers
{
    /// <summary>
    /// Holds only values, no logic. Changing a string here changes the key or field name looked up
    /// at runtime, so values saved under the old name are no longer found.
    /// </summary>
    internal static class SettingKeys
    {
        #region [Pre-defined Constants]

        //String Constants

        internal static readonly string WorkflowSchedulerSettingsName = "PriradorWorkflowSchedulerSettings";
        /// <summary>
        /// Used as the timer job name. Feature1EventReceiver creates the job under this name and
        /// deletes every job definition whose Name equals it, so a job created under a different
        /// value would not be removed.
        /// </summary>
        internal static readonly string MasterJobSettingsIdKey = "PriradorMasterJobSettingsId";
        internal static readonly string EnableJobKey = "EnableJob";
        internal static readonly string WebIdField = "WebId";
        internal static readonly string ListIdField = "ListId";
        internal static readonly string ListNameField = "ListName";
        internal static readonly string ListUrlField = "ListUrl";
        internal static readonly string ListViewIdField = "ListViewId";
        internal static readonly string ItemsTypeField = "ItemsType";
        internal static readonly string SingleListItemIdField = "SingleListItemId";
        internal static readonly string CamlQueryField = "CAMLQuery";
        internal static readonly string WorkflowIdField = "WorkflowId";
        internal static readonly string WorkflowNameField = "WorkflowName";
        internal static readonly string EventDataField = "EventData";
        internal static readonly string TimerSettingsField = "TimerSettings";
        internal static readonly string SpecificAccountEnableField = "SpecificAccountEnable";
        internal static readonly string SpecificAccountIdField = "SpecificAccountId";
        internal static readonly string LastRuntimeField = "LastRuntime";
        internal static readonly string NextRuntimeField = "NextRuntime";
        internal static readonly string LastResolvedField = "LastResolved";
        internal static readonly string NameField = "Name";
        internal static readonly string IncludeFoldersField = "IncludeFolders";
        internal static readonly string OverwriteWorkflowField = "OverwriteWorkflow";
        internal static readonly string FieldNameAsyncField = "FieldNameAsync";
        internal static readonly string UseListViewItemsLimitField = "UseListViewItemsLimit";
        internal static readonly string ContentTypeNameField = "ContentTypeName";

        //int Constants
        internal static readonly int MaxRowLimit = 1000;

        //Special Constants
        internal static string ScheduledWorkflowVersion = "ScheduledWorkflowVersion";
        #endregion
    }
}

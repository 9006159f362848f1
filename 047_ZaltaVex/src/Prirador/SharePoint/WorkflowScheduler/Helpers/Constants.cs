/*
 * Holds the shared names of the scheduler's settings list, its fields and its master timer job,
 * plus an item-count limit and two enums: one for schedule status and one for how items are
 * chosen. The feature receiver finds the timer job by MasterJobSettingsId when the feature is
 * activated or deactivated.
 */
namespace Prirador.SharePoint.WorkflowScheduler.Helpers
{
	public static class Constants
	{
		public static readonly string SettingsListName = "PriradorWorkflowSchedulerSettings";
		/// <summary>
		/// This value is the master timer job's name. Activation deletes every job with this name
		/// in the web application before it creates a fresh one, and deactivation deletes them all.
		/// If the value changes, jobs created under the old name are no longer matched and stay
		/// behind.
		/// </summary>
		public static readonly string MasterJobSettingsId = "PriradorMasterJobSettingsId";
		public static readonly string FieldNameEnableJob = "EnableJob";
		public static readonly string FieldNameWebId = "WebId";
		public static readonly string FieldNameListId = "ListId";
		public static readonly string FieldNameListName = "ListName";
		public static readonly string FieldNameListUrl = "ListUrl";
		public static readonly string FieldNameListViewId = "ListViewId";
		public static readonly string FieldNameItemsType = "ItemsType";
		public static readonly string FieldNameSingleListItemId = "SingleListItemId";
		public static readonly string FieldNameCAMLQuery = "CAMLQuery";
		public static readonly string FieldNameWorkflowId = "WorkflowId";
		public static readonly string FieldNameWorkflowName = "WorkflowName";
		public static readonly string FieldNameEventData = "EventData";
		public static readonly string FieldNameTimerSettings = "TimerSettings";
		public static readonly string FieldNameSpecificAccountEnable = "SpecificAccountEnable";
		public static readonly string FieldNameSpecificAccountId = "SpecificAccountId";
		public static readonly string FieldNameLastRuntime = "LastRuntime";
		public static readonly string FieldNameNextRuntime = "NextRuntime";
		public static readonly string FieldNameLastResolved = "LastResolved";
		public static readonly string FieldNameName = "Name";
		public static readonly string FieldIncludeFolders = "IncludeFolders";
		public static readonly string FieldCancelWorkflow = "OverwriteWorkflow";

		public static readonly int LimitItemsCount = 1000;
	}
}

namespace Prirador.SharePoint.WorkflowScheduler
{
	public enum ScheduleStatusEnum
	{
		Enable,
		Disable
	}

	public enum WorkflowItemsType
	{
		AllItems,
		ItemsFromListView,
		SingleListItem,
		CAMLQueryItems
	}
}

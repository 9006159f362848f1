using System;
using Microsoft.SharePoint;
using Prirador.SharePoint.WorkflowScheduler.Helpers;
using Prirador.SharePoint.WorkflowScheduler.Schedules;
using Prirador.SharePoint.WorkflowScheduler.Schedules.Base;
using Prirador.SharePoint.WorkflowScheduler.Schedules.Enums;

namespace Prirador.SharePoint.WorkflowScheduler.Model
{
    /// <summary>
    /// Class - workflow schedule SharePoint list item object
    /// </summary>
    internal class WorkflowSchedule
    {
#region Properties
        private int itemId;
        internal int ItemId
        {
            get
            {
                return itemId;
            }
            set
            {
                itemId = value;
            }
        }
        private string scheduleName;
        internal string ScheduleName
        {
            get
            {
                return scheduleName;
            }
            set
            {
                scheduleName = value;
            }
        }
        private bool isEnabled;
        internal bool IsEnabled
        {
            get
            {
                return isEnabled;
            }
            set
            {
                isEnabled = value;
            }
        }
        private bool isAutoStarted;
        internal bool IsAutoStarted
        {
            get
            {
                return isAutoStarted;
            }
            set
            {
                isAutoStarted = value;
            }
        }
        private bool isStartImmediately;
        internal bool IsStartImmediately
        {
            get
            {
                return isStartImmediately;
            }
            set
            {
                isStartImmediately = value;
            }
        }
        private Guid webId;
        internal Guid WebId
        {
            get
            {
                return webId;
            }
            set
            {
                webId = value;
            }
        }
        private Guid listId;
        internal Guid ListId
        {
            get
            {
                return listId;
            }
            set
            {
                listId = value;
            }
        }
        /// <summary>
        /// Set only by the item constructor: true when none of the workflow id, CAML query or list
        /// view is in use. In CreateSchedule it selects a RecursiveQueryJob.
        /// </summary>
        private bool isDefaultSource;
        internal bool IsDefaultSource
        {
            get
            {
                return isDefaultSource;
            }
            set
            {
                isDefaultSource = value;
            }
        }
        /// <summary>
        /// Passed to RecursiveQueryJob.IsRecursive; it has no effect for the other job types.
        /// </summary>
        private bool usesCurrentItem;
        internal bool UsesCurrentItem
        {
            get
            {
                return usesCurrentItem;
            }
            set
            {
                usesCurrentItem = value;
            }
        }
        private bool usesListView;
        internal bool UsesListView
        {
            get
            {
                return usesListView;
            }
            set
            {
                usesListView = value;
            }
        }
        private Guid listViewId;
        internal Guid ListViewId
        {
            get
            {
                return listViewId;
            }
            set
            {
                listViewId = value;
            }
        }
        /// <summary>
        /// Passed to SiteItemQueryJob.ApplyViewRowLimit, so it matters only for schedules that use
        /// a list view.
        /// </summary>
        private bool forceRestart;
        internal bool ForceRestart
        {
            get
            {
                return forceRestart;
            }
            set
            {
                forceRestart = value;
            }
        }
        private bool usesWorkflowId;
        internal bool UsesWorkflowId
        {
            get
            {
                return usesWorkflowId;
            }
            set
            {
                usesWorkflowId = value;
            }
        }
        /// <summary>
        /// A non-empty value turns on UsesWorkflowId and becomes SingleItemJob.ItemUniqueId.
        /// </summary>
        private Guid workflowId;
        internal Guid WorkflowId
        {
            get
            {
                return workflowId;
            }
            set
            {
                workflowId = value;
            }
        }
        private bool usesCamlQuery;
        internal bool UsesCamlQuery
        {
            get
            {
                return usesCamlQuery;
            }
            set
            {
                usesCamlQuery = value;
            }
        }
        private string camlQuery;
        internal string CamlQuery
        {
            get
            {
                return camlQuery;
            }
            set
            {
                camlQuery = value;
            }
        }
        private string workflowName;
        internal string WorkflowName
        {
            get
            {
                return workflowName;
            }
            set
            {
                workflowName = value;
            }
        }
        private string workflowArguments;
        internal string WorkflowArguments
        {
            get
            {
                return workflowArguments;
            }
            set
            {
                workflowArguments = value;
            }
        }
        private string workflowData;
        internal string WorkflowData
        {
            get
            {
                return workflowData;
            }
            set
            {
                workflowData = value;
            }
        }
        private bool hasScheduleCondition;
        internal bool HasScheduleCondition
        {
            get
            {
                return hasScheduleCondition;
            }
            set
            {
                hasScheduleCondition = value;
            }
        }
        private string scheduleCondition;
        internal string ScheduleCondition
        {
            get
            {
                return scheduleCondition;
            }
            set
            {
                scheduleCondition = value;
            }
        }
        /// <summary>
        /// Required both when reading and when saving; it is stored as its ToString() text and read
        /// back through TimerSettings.CreateFromString.
        /// </summary>
        private TimerSettings timer;
        internal TimerSettings Timer
        {
            get
            {
                return timer;
            }
            set
            {
                timer = value;
            }
        }
        private string linkedFieldName;
        internal string LinkedFieldName
        {
            get
            {
                return linkedFieldName;
            }
            set
            {
                linkedFieldName = value;
            }
        }
        private DateTime startDate;
        internal DateTime StartDate
        {
            get
            {
                return startDate;
            }
            set
            {
                startDate = value;
            }
        }
        private DateTime endDate;
        internal DateTime EndDate
        {
            get
            {
                return endDate;
            }
            set
            {
                endDate = value;
            }
        }
        private string recurrenceRule;
        internal string RecurrenceRule
        {
            get
            {
                return recurrenceRule;
            }
            set
            {
                recurrenceRule = value;
            }
        }
        /// <summary>
        /// An item with no stored version text is read as v3.
        /// </summary>
        private WorkflowVersion version;
        internal WorkflowVersion Version
        {
            get
            {
                return version;
            }
            set
            {
                version = value;
            }
        }
#endregion

        /// <summary>
        /// Leaves every field at its default: empty Guids, false flags, null strings and a null
        /// Timer. The caller must set ScheduleName and Timer before SaveToItem, and must set the
        /// source flags itself, because only the item constructor works them out.
        /// </summary>
        internal WorkflowSchedule()
        {
        }

        internal WorkflowSchedule(SPListItem item)
        {
            ArgumentChecks.ThrowIfNull(item, "ScheduleSPItem");
            ItemId = item.ID;
            ScheduleName = SharePointExtensions.GetStringField(item, SettingKeys.NameField);
            ArgumentChecks.ThrowIfNullOrEmpty(ScheduleName, "Schedule Name");
            // These direct (bool) casts throw if the field holds null or a value that is not a
            // bool, so such items cannot be loaded.
            IsEnabled = (bool)item[SettingKeys.EnableJobKey];
            IsAutoStarted = (bool)item[SettingKeys.FieldNameAsyncField];
            IsStartImmediately = (bool)item[SettingKeys.OverwriteWorkflowField];
            WebId = SharePointExtensions.GetGuidField(item, SettingKeys.WebIdField);
            // WebId is required, but ListId may be empty; an empty ListId marks a site-level
            // schedule.
            ArgumentChecks.ThrowIfEmptyGuid(WebId, "WebID");
            ListId = SharePointExtensions.GetGuidField(item, SettingKeys.ListIdField);
            UsesCurrentItem = (bool)item[SettingKeys.IncludeFoldersField];
            ListViewId = SharePointExtensions.GetGuidField(item, SettingKeys.ListViewIdField);
            ForceRestart = (bool)item[SettingKeys.UseListViewItemsLimitField];
            WorkflowId = SharePointExtensions.GetGuidField(item, SettingKeys.SingleListItemIdField);
            CamlQuery = SharePointExtensions.GetStringField(item, SettingKeys.CamlQueryField);
            WorkflowName = SharePointExtensions.GetStringField(item, SettingKeys.WorkflowNameField);
            ArgumentChecks.ThrowIfNullOrEmpty(WorkflowName, "Workflow Name");
            WorkflowArguments = SharePointExtensions.GetStringField(item, SettingKeys.WorkflowIdField);
            string versionText = SharePointExtensions.GetStringField(item, SettingKeys.ScheduledWorkflowVersion);
            // Enum.Parse matches names case-sensitively and throws ArgumentException for text that
            // is not a WorkflowVersion name.
            if (string.IsNullOrEmpty(versionText))
            {
                Version = WorkflowVersion.v3;
            }
            else
            {
                Version = (WorkflowVersion)Enum.Parse(typeof(WorkflowVersion), versionText);
            }
            WorkflowData = SharePointExtensions.GetStringField(item, SettingKeys.EventDataField);
            ArgumentChecks.ThrowIfNullOrEmpty(WorkflowData, "Workflow Data");
            ScheduleCondition = SharePointExtensions.GetStringField(item, SettingKeys.SpecificAccountIdField);
            Timer = TimerSettings.CreateFromString(SharePointExtensions.GetStringField(item, SettingKeys.TimerSettingsField));
            // Checked after parsing, so a timer string that CreateFromString cannot turn into
            // settings rejects the whole item.
            ArgumentChecks.ThrowIfNull(Timer, "TimerTriggerSettings");
            LinkedFieldName = SharePointExtensions.GetStringField(item, SettingKeys.ContentTypeNameField);
            StartDate = SharePointExtensions.GetDateField(item, SettingKeys.NextRuntimeField);
            EndDate = SharePointExtensions.GetDateField(item, SettingKeys.LastRuntimeField);
            RecurrenceRule = SharePointExtensions.GetStringField(item, SettingKeys.LastResolvedField);
            // The derived flags must come after all fields are read. For example, a CAML query
            // with an empty view id and an empty workflow id gives UsesCamlQuery true and
            // IsDefaultSource false; if all three are empty, IsDefaultSource is true. So exactly
            // one path is always marked.
            HasScheduleCondition = !string.IsNullOrEmpty(ScheduleCondition);
            UsesWorkflowId = ArgumentChecks.IsNotEmptyGuid(WorkflowId);
            UsesCamlQuery = !string.IsNullOrEmpty(CamlQuery);
            UsesListView = ArgumentChecks.IsNotEmptyGuid(ListViewId);
            IsDefaultSource = !UsesWorkflowId && !UsesCamlQuery && !UsesListView;
        }

        /// <summary>
        /// Save schedule item in SharePoint list
        /// </summary>
        internal void SaveToItem(SPListItem item)
        {
            // Only the name is checked before anything is written. A null Timer fails at the later
            // check after three fields have already been set on the item.
            ArgumentChecks.ThrowIfNullOrEmpty(ScheduleName, "Schedule name");
            // This only assigns field values; the item is saved to SharePoint only when the caller
            // calls item.Update().
            item[SettingKeys.NameField] = ScheduleName;
            item[SettingKeys.EnableJobKey] = IsEnabled;
            item[SettingKeys.SpecificAccountIdField] = ScheduleCondition;
            ArgumentChecks.ThrowIfNull(Timer, "Timer Settings");
            item[SettingKeys.TimerSettingsField] = Timer.ToString();
            // When a date fails ArgumentChecks.IsValidDate, the field is not written and keeps its
            // earlier value instead of being cleared.
            if (ArgumentChecks.IsValidDate(StartDate))
            {
                item[SettingKeys.NextRuntimeField] = StartDate;
            }
            if (ArgumentChecks.IsValidDate(EndDate))
            {
                item[SettingKeys.LastRuntimeField] = EndDate;
            }
            item[SettingKeys.LastResolvedField] = RecurrenceRule;
            item[SettingKeys.WebIdField] = WebId;
            item[SettingKeys.WorkflowNameField] = WorkflowName;
            item[SettingKeys.EventDataField] = WorkflowData;
            item[SettingKeys.OverwriteWorkflowField] = IsStartImmediately;
            item[SettingKeys.FieldNameAsyncField] = IsAutoStarted;
            // The derived flags are not stored; they come back from these CAML, workflow id and
            // view id values when the item is read again.
            item[SettingKeys.CamlQueryField] = CamlQuery;
            item[SettingKeys.SingleListItemIdField] = WorkflowId;
            item[SettingKeys.IncludeFoldersField] = UsesCurrentItem;
            item[SettingKeys.ListIdField] = ListId;
            item[SettingKeys.ContentTypeNameField] = LinkedFieldName;
            item[SettingKeys.ListViewIdField] = ListViewId;
            item[SettingKeys.UseListViewItemsLimitField] = ForceRestart;
            item[SettingKeys.WorkflowIdField] = WorkflowArguments;
            // Stored by enum name, which matches the Enum.Parse in the item constructor.
            item[SettingKeys.ScheduledWorkflowVersion] = Version.ToString();
        }

        internal TimerJobBase CreateSchedule()
        {
            // Creating schedule object
            SiteJobBase job;
            // An empty ListId gives a site job, and none of the list item-source settings apply to
            // it.
            if (ListId == Guid.Empty)
            {
                job = new SiteScheduleJob();
            }
            else
            {
                WorkflowJobBase workflowJob = null;
                // The checks go in a fixed order: default, list view, workflow id, CAML. If both a
                // view id and a CAML query are set, a SiteItemQueryJob is built and the query is
                // ignored. If no flag is true, as can happen after the parameterless constructor,
                // workflowJob stays null and the ListId assignment below throws
                // NullReferenceException.
                if (IsDefaultSource)
                {
                    RecursiveQueryJob recursiveJob = new RecursiveQueryJob();
                    recursiveJob.IsRecursive = UsesCurrentItem;
                    workflowJob = recursiveJob;
                }
                else if (UsesListView)
                {
                    SiteItemQueryJob viewJob = new SiteItemQueryJob();
                    viewJob.ApplyViewRowLimit = ForceRestart;
                    viewJob.ViewId = ListViewId;
                    workflowJob = viewJob;
                }
                else if (UsesWorkflowId)
                {
                    SingleItemJob singleItemJob = new SingleItemJob();
                    singleItemJob.ItemUniqueId = WorkflowId;
                    workflowJob = singleItemJob;
                }
                else if (UsesCamlQuery)
                {
                    ListQueryJob queryJob = new ListQueryJob();
                    queryJob.CamlQuery = CamlQuery;
                    workflowJob = queryJob;
                }
                // LinkedFieldName, not WorkflowName, becomes the job's WorkflowName.
                workflowJob.ListId = ListId;
                workflowJob.WorkflowName = LinkedFieldName;
                job = workflowJob;
            }
            // The copy follows these fixed pairs, not matching names: WorkflowName goes to
            // ListName, WorkflowArguments to WebName, WorkflowData to FolderPath,
            // IsStartImmediately to NotifyUsers, IsAutoStarted to AbortOnError and
            // ScheduleCondition to RunAsUser.
            job.WebId = WebId;
            job.ListName = WorkflowName;
            job.WebName = WorkflowArguments;
            job.FolderPath = WorkflowData;
            job.Version = Version;
            job.NotifyUsers = IsStartImmediately;
            job.AbortOnError = IsAutoStarted;
            // The list item ID becomes the job's TimerId, which links the job back to the schedule
            // item it came from.
            job.TimerId = ItemId;
            job.IsEnabled = IsEnabled;
            job.RunAsUser = ScheduleCondition;
            // Only StartDate reaches the job; EndDate and RecurrenceRule are not used here.
            job.NextRunTime = StartDate;
            return job;
        }

        /// <summary>
        /// Determine schedule type
        /// </summary>
        internal ScheduleOptions GetWorkflowSource()
        {
            // A schedule with a list is reported as None and one without a list as Site, so None
            // here means list scope.
            if (ArgumentChecks.IsNotEmptyGuid(ListId))
            {
                return ScheduleOptions.None;
            }
            return ScheduleOptions.Site;
        }


        /// <summary>
        /// Determine what items should be observed by workflow
        /// </summary>
        internal WorkflowItemsType GetItemsType()
        {
            // Site schedules always give AllItems. For list schedules the order is default, view,
            // then CAML; a schedule that uses only a workflow id falls through to the break and
            // also gives AllItems.
            switch (GetWorkflowSource())
            {
                case ScheduleOptions.None:
                    {
                        if (IsDefaultSource)
                        {
                            return WorkflowItemsType.AllItems;
                        }

                        if (UsesListView)
                        {
                            return WorkflowItemsType.ItemsFromListView;
                        }

                        if (UsesCamlQuery)
                        {
                            return WorkflowItemsType.CAMLQueryItems;
                        }

                        break;
                    }
            }
            return WorkflowItemsType.AllItems;
        }
    }
}

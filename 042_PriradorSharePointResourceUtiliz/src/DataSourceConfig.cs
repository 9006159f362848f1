/*
 * Holds the settings for a task view's data source. They cover the view's identity and
 * permissions, the names of the fields that supply start, end, percent complete, task name,
 * description and resource, and the selected, frozen and grouping columns. They also cover form
 * modes and URLs, the default task duration, display options and the additional task sources.
 * Apart from the constructor defaults, every member is a plain auto-property.
 */
using System;
using System.Collections.Generic;

namespace Prirador.SharePoint.ResourceUtilizationView
{
    public class DataSourceConfig
    {
        /// <summary>
        /// Only SelectedColumns is created here; Views, AdditionalTasks and both grouping columns
        /// stay null until they are assigned.
        /// </summary>
        public DataSourceConfig()
        {
            SelectedColumns = new List<TaskColumnInfo>();
            // By default the first two columns are frozen.
            this.FrozenColumnCount = 2;

        }
        public string ViewId
        {
            get;
            set;
        }
        public string ViewName
        {
            get;
            set;
        }
        public bool UserCanChangeView
        {
            get;
            set;
        }
        public int Permissions
        {
            get;
            set;
        }
        public bool IsReadOnly
        {
            get;
            set;
        }
        public string StartDateFieldName
        {
            get;
            set;
        }
        public string EndDateFieldName
        {
            get;
            set;
        }
        public string PercentCompletedFieldName
        {
            get;
            set;
        }
        public string TaskNameFieldName
        {
            get;
            set;
        }
        public string TaksDescriptionFieldName
        {
            get;
            set;
        }
        public string ResourceFieldName
        {
            get;
            set;
        }
        public int FrozenColumnCount { get; set; }
        public List<TaskColumnInfo> SelectedColumns { get; set; }
        public List<ViewInfo> Views { get; set; }
        public GroupColumnInfo GroupBy1 { get; set; }
        public GroupColumnInfo GroupBy2 { get; set; }
        public string AttachmentsFieldName { get; set; }
        public int NewFormMode { get; set; }
        public string NewFormSchema { get; set; }
        public string DefaultValues { get; set; }
        public int Version { get; set; }
        public bool TitleAsLink { get; set; }
        public string DispFormUrl { get; set; }
        public string EditFormUrl { get; set; }
        /// <summary>
        /// These are the AdditionalDataSource items whose TaskColor the colour converter turns into
        /// bar fills.
        /// </summary>
        public List<AdditionalDataSource> AdditionalTasks { get; set; }
        public string Name { get; set; }
        public int DefaultTaskDuration { get; set; }
        public string NewFormUrl { get; set; }
        public bool CreateTaskUsingMouse { get; set; }
        public bool SingleTaskIntervalAsLink { get; set; }
        public string TitleDisplayFormat { get; set; }
    }

}

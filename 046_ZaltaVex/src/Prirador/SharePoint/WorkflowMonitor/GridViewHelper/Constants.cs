/*
 * Gathers the fixed strings used by the workflow monitor grid. These cover toolbar button text,
 * IDs and images, and the confirmation and alert messages. They also cover the paths of the user
 * controls it loads, the sort arrow images and the column names of its data. Titles and
 * identifiers for the all-lists, all-sites and site-workflow entries are here too. Paths starting
 * with ~/ are application-relative and resolved by ASP.NET, while those starting with /_layouts/
 * are server-relative URLs.
 */
using System;

namespace Prirador.SharePoint.WorkflowMonitor.GridViewHelper
{
	public static class Constants
  {
    public const string AllStatusesKey = "All statuses";

    // Control Elements
    public const string ToolBarID = "toolBar";

    /// <summary>
    /// Button template path, paired with the Text, ID and ImageUrl constants below that describe
    /// the Refresh, Terminate, Settings and Restart buttons.
    /// </summary>
    public const string ToolBarButtonControlPath =
        "~/_controltemplates/15/ToolBarButton.ascx";
    public const string ToolBarButtonRefreshText = "Refresh";
    public const string ToolBarButtonRefreshImageUrl =
        "/_layouts/15/images/Prirador.WorkflowMonitor/REFRESH.gif";
    public const string ToolBarButtonTerminateText = "Terminate";
    public const string ToolBarButtonTerminateID = "toolbuttonTerminate";
    public const string ToolBarButtonTerminateImageUrl =
        "/_layouts/15/images/Prirador.WorkflowMonitor/DELETE.gif";
    public const string ToolBarButtonSettingsText = "Settings";
    public const string ToolBarButtonRestartText = "Restart";
    public const string ToolBarButtonRestartID = "toolbuttonRestart";
    public const string ToolBarButtonRestartImageUrl = "";


    /// <summary>
    /// TerminateConfirmMsg asks for confirmation before terminating, and TermitateEmptyAlertMsg
    /// reports that nothing is selected.
    /// </summary>
    public const string TerminateConfirmMsg =
        "Are you sure want to terminate selected workflows? This will delete any previously created tasks.";
    public const string TermitateEmptyAlertMsg = "No items selected.";

    public const string ToolBarControlPath =
        "~/_controltemplates/15/ToolBar.ascx";

    public const string ToolBarControlWFSource =
      "~/_controltemplates/15/Prirador.WorkflowMonitor/WorkflowsSourceControl.ascx";
    

    public const string SortUpImagePath = "/_layouts/15/images/Prirador.WorkflowMonitor/SORTUP.gif";
    public const string SortDownImagePath = "/_layouts/15/images/Prirador.WorkflowMonitor/SORTDOWN.gif";
    // Required

    public const string WorkflowUrlColumnName = "WorkflowUrl";
    /// <summary>
    /// WorkflowUrl and InstanceId are grouped as required columns, and the names below are grouped
    /// as display columns.
    /// </summary>
    public const string InstanceIdColumnName = "InstanceId";

    // Display

    public const string ParentAssociationNameColumnName = "ParentAssociationName";
    public const string ItemUrlColumnName = "ItemUrl";
    public const string ItemIdColumnName = "ItemId";
    public const string ItemNameColumnName = "ItemName";
    public const string ListUrlColumnName = "ListUrl";
    public const string ListIdColumnName = "ListId";
    public const string ListTitleColumnName = "ListTitle";
    public const string StatusColumnName = "Status";
    public const string StartedColumnName = "Started";
    public const string InitiatorUrlColumnName = "InitiatorUrl";
    public const string InitiatorNameColumnName = "InitiatorName";

    // Select
    // Items only in Lists

    public const string WebIdColumnName = "WebId";


    // Items only in Sites
    public const string WfIdColumnName = "wfid";
    public const string WorkflowVersionColumnName = "workflowVersion";

    /// <summary>
    /// Each aggregate entry pairs a bracketed title with a fixed GUID string: [All lists] with
    /// AllListId, [All sites] with AllWebId, [Site Workflow] with SiteWorkflowsId.
    /// </summary>
    internal const string ListsWorkflowTitle = "[All lists]";
    /// <summary>
    /// All lists Guid
    /// </summary>
    internal const string AllListId = "16F26198-BA95-4B6A-8B2F-6FDC87903341";
    internal const string WebsWorkflowTitle = "[All sites]";
    internal const string AllWebId = "7DE1B83E-5684-4099-87C5-F63864761F59";
    internal const string SiteWorkflowTitle = "[Site Workflow]";
    internal const string SiteWorkflowsId = "B48B97CD-9499-4A0F-9712-1E4A288602B8";
    /// <summary>
    /// Names the stored workflow limit setting, paired with DefaultLimit of 1000.
    /// </summary>
    internal const string LimitPropertyKey = "PriradorMonitorLimitWorkflow";
    internal const int DefaultLimit = 1000;
  }
}

// Stand-in for the SharePoint members that part 019 (Bulk Check-In / Bulk Approve) calls and the other
// stand-in files lack: the list view web part, content approval and its workflow, check-out state and
// folders by id. In memory, as the rest of this stand-in. Not SharePoint.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    public enum SPModerationStatusType { Approved = 0, Denied = 1, Pending = 2, Draft = 3, Scheduled = 4 }

    /// <summary>An item's approval status and comment.</summary>
    public partial class SPModerationInformation
    {
        public SPModerationStatusType Status { get; set; } = SPModerationStatusType.Pending;
        public string Comment { get; set; }
    }

    public partial class SPList
    {
        public bool EnableModeration { get; set; }
        public bool EnableMinorVersions { get; set; }
        public Guid DefaultContentApprovalWorkflowId { get; set; }
    }

    public partial class SPListItem
    {
        public SPModerationInformation ModerationInformation { get; } = new SPModerationInformation();
        /// <summary>The workflows running on the item.</summary>
        public SPWorkflowCollection Workflows { get; } = new SPWorkflowCollection();
    }

    public partial class SPFile
    {
        public enum SPCheckOutType { Online = 0, Offline = 1, None = 2 }
        public SPCheckOutType CheckOutType { get { return CheckedOutByUser == null ? SPCheckOutType.None : SPCheckOutType.Online; } }
        public int MinorVersion { get; set; }
        public void CheckIn(string comment) { CheckIn(comment, SPCheckinType.MinorCheckIn); }
        public void UndoCheckOut() { CheckedOutByUser = null; }
    }

    public partial class SPFolderCollection : List<SPFolder>
    {
        /// <summary>The folder whose sub-folders these are.</summary>
        internal SPFolder Parent { get; set; }
    }

    public partial class SPFolder
    {
        public SPWeb ParentWeb { get { return ParentList.ParentWeb; } }
        /// <summary>The folder items directly in this folder.</summary>
        public SPFolderCollection SubFolders
        {
            get
            {
                var folders = new SPFolderCollection { Parent = this };
                folders.AddRange(ParentList.Items.Where(i => i.Folder != null && i.Folder.ParentFolder != null && i.Folder.ParentFolder.Url == Url).Select(i => i.Folder));
                return folders;
            }
        }
    }

    public partial class SPWeb
    {
        /// <summary>The list folder with this id; a list's root folder lies in the web's root folder (no list). None found: a folder that does not exist.</summary>
        public SPFolder GetFolder(Guid uniqueId)
        {
            var folder = Lists.SelectMany(l => new[] { l.RootFolder }.Concat(l.Items.Where(i => i.Folder != null).Select(i => i.Folder))).FirstOrDefault(f => f.UniqueId == uniqueId);
            if (folder != null && folder == folder.ParentList.RootFolder && folder.ParentFolder == null) folder.ParentFolder = new SPFolder(null, "");
            return folder ?? new SPFolder(null, "");
        }
    }
}

namespace Microsoft.SharePoint.Workflow
{
    public partial class SPWorkflowAssociation
    {
        public Guid Id { get; set; } = Guid.NewGuid();
    }

    public partial class SPWorkflow
    {
        public SPWorkflow(SPListItem item, SPWorkflowAssociation association) { ParentItem = item; ParentAssociation = association; }
        public SPListItem ParentItem { get; }
        public SPWorkflowAssociation ParentAssociation { get; }
    }

    public partial class SPWorkflowCollection : List<SPWorkflow> { }

    public partial class SPWorkflowManager
    {
        /// <summary>Stops the workflow: it no longer runs on its item.</summary>
        public static void CancelWorkflow(SPWorkflow workflow) { workflow.ParentItem.Workflows.Remove(workflow); }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>The web part that shows a list's view: its list id and view id, as GUID strings.</summary>
    public partial class ListViewWebPart : WebPart
    {
        public string ListName { get; set; }
        public string ViewGuid { get; set; }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    using System.Web;
    using System.Web.UI;

    /// <summary>A menu item that opens a page: a link to its address (~site is the current web), with its description as the tip;
    /// or one that runs its script on click, with SharePoint's client script (sp.js) and the page's list.</summary>
    public partial class MenuItemTemplate
    {
        public string Description { get; set; }
        public string ClientOnClickNavigateUrl { get; set; }
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (string.IsNullOrEmpty(ClientOnClickScript) || Page == null) return;
            Page.ClientScript.RegisterClientScriptInclude(typeof(MenuItemTemplate), "sp.js", "/_layouts/15/sp.js");
            if (SPContext.Current.List != null)
                Page.ClientScript.RegisterStartupScript(typeof(MenuItemTemplate), "pageListId", "var _spPageContextInfo = { pageListId: '" + SPContext.Current.List.ID.ToString("B") + "' };", true);
        }
        protected override void Render(HtmlTextWriter writer)
        {
            var url = (ClientOnClickNavigateUrl ?? "").Replace("~site", SPContext.Current.Web.Url);
            var onClick = string.IsNullOrEmpty(ClientOnClickScript) ? "" : string.Format(" onclick=\"{0}; return false;\"", HttpUtility.HtmlAttributeEncode(ClientOnClickScript));
            writer.Write("<a href='{0}' title='{1}'{3}>{2}</a>", HttpUtility.HtmlAttributeEncode(url.Length == 0 && onClick.Length > 0 ? "#" : url), HttpUtility.HtmlAttributeEncode(Description), HttpUtility.HtmlEncode(Text), onClick);
        }
    }

    public partial class LayoutsPageBase
    {
        /// <summary>The page is shown in a dialog: its query has IsDlg=1.</summary>
        protected internal bool IsDialogMode { get { return Request.QueryString["IsDlg"] == "1"; } }
    }
}

// Stand-in for the SharePoint members that part 046 (Workflow Monitor) calls: workflow status values, a workflow
// instance's place (web, list, item), author, creation time and status, instances of a list or web, 2013 instances
// of a list item and their termination. Nothing runs a workflow here. Not SharePoint.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Workflow
{
    public enum SPWorkflowStatus
    {
        NotStarted = 0, FailedOnStart = 1, InProgress = 2, ErrorOccurred = 3, StoppedByUser = 4, Completed = 5,
        FailedOnStartRetrying = 6, ErrorOccurredRetrying = 7, ViewQueryOverflow = 8, Canceled = 15, Max = 15, Approved = 16, Rejected = 17
    }

    public partial class SPWorkflow
    {
        internal SPWeb web;
        private SPUser author;

        /// <summary>The web's instance of this id (on an item of one of its lists, or a site workflow); none: one without an association.</summary>
        public SPWorkflow(SPWeb web, Guid instanceId)
        {
            var found = web.Workflows.Concat(web.Lists.SelectMany(l => l.Items).SelectMany(i => i.Workflows)).FirstOrDefault(w => w.InstanceId == instanceId);
            InstanceId = instanceId; this.web = web;
            if (found == null) return;
            ParentItem = found.ParentItem; ParentAssociation = found.ParentAssociation; InstanceId = instanceId; this.web = web;
            Created = found.Created; StatusValue = found.StatusValue; author = found.author; InternalState = found.InternalState;
        }

        public Guid InstanceId { get; private set; } = Guid.NewGuid();
        public DateTime Created { get; set; } = DateTime.Now;
        /// <summary>The status column's value (SPWorkflowStatus).</summary>
        public int StatusValue { get; set; } = (int)SPWorkflowStatus.InProgress;
        // SharePoint's internal status readers (the Workflow Monitor calls them by reflection): the status text and value.
        internal string GetIStatusAsHtml() { return System.Text.RegularExpressions.Regex.Replace(((SPWorkflowStatus)StatusValue).ToString(), "(?<=[a-z])(?=[A-Z])", " "); }
        internal int GetIStatus(int column) { return StatusValue; }
        public SPList ParentList { get { return ParentItem == null ? null : ParentItem.ParentList; } }
        public SPWeb ParentWeb { get { return ParentList != null ? ParentList.ParentWeb : web; } }
        public Guid ListId { get { return ParentList == null ? Guid.Empty : ParentList.ID; } }
        public int ItemId { get { return ParentItem == null ? 0 : ParentItem.ID; } }
        public SPUser AuthorUser { get { return author ?? (author = ParentWeb.CurrentUser); } set { author = value; } }

        /// <summary>One instance, however it was reached.</summary>
        public override bool Equals(object obj) { return obj is SPWorkflow && ((SPWorkflow)obj).InstanceId == InstanceId; }
        public override int GetHashCode() { return InstanceId.GetHashCode(); }
    }

    public partial class SPWorkflowCollection
    {
        public SPWorkflowCollection() { }
        /// <summary>The workflows on the list's items.</summary>
        public SPWorkflowCollection(SPList list) { AddRange(list.Items.SelectMany(i => i.Workflows)); }
        /// <summary>The web's site workflows.</summary>
        public SPWorkflowCollection(SPWeb web) { foreach (var workflow in web.Workflows) { workflow.web = web; Add(workflow); } }
    }

    public partial class SPWorkflowAssociation
    {
        public string StatusUrl { get; set; } = "_layouts/15/WrkStat.aspx";
    }

    public partial class SPWorkflowAssociationCollection
    {
        public SPWorkflowAssociation this[Guid id] { get { return Find(a => a.Id == id); } }
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>A list's workflow status column.</summary>
    public partial class SPFieldWorkflowStatus : SPField
    {
        public SPFieldWorkflowStatus(SPFieldCollection fields, string name) : base(fields, SPFieldType.WorkflowStatus, name) { }
    }

    public partial class SPField
    {
        public bool? ShowInViewForms { get; set; }
    }

    public static partial class SPSecurity
    {
        /// <summary>Inside it an access denied error is thrown, not redirected: the stand-in never redirects.</summary>
        public sealed class SuppressAccessDeniedRedirectInScope : IDisposable { public void Dispose() { } }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>A tool bar button (SharePoint's is a user control, ToolBarButton.ascx): a link to NavigateUrl, else one that posts back and raises Click.</summary>
    public partial class ToolBarButton : System.Web.UI.UserControl, System.Web.UI.IPostBackEventHandler
    {
        /// <summary>The button's icon, shown before its text.</summary>
        public string ImageUrl { get; set; }
        public string Text { get { return (string)ViewState["Text"] ?? ""; } set { ViewState["Text"] = value; } }
        public string ToolTip { get; set; }
        public string OnClientClick { get; set; }
        public event EventHandler Click;

        public void RaisePostBackEvent(string eventArgument) { if (Click != null) Click(this, EventArgs.Empty); }

        protected override void Render(System.Web.UI.HtmlTextWriter writer)
        {
            writer.AddAttribute("id", ClientID);
            writer.AddAttribute("href", string.IsNullOrEmpty(NavigateUrl) ? "javascript:" + Page.ClientScript.GetPostBackEventReference(this, "") : ResolveClientUrl(NavigateUrl));
            if (!string.IsNullOrEmpty(OnClientClick)) writer.AddAttribute("onclick", OnClientClick);
            if (!string.IsNullOrEmpty(ToolTip)) writer.AddAttribute("title", ToolTip);
            Attributes.AddAttributes(writer);
            writer.RenderBeginTag("a");
            if (!string.IsNullOrEmpty(ImageUrl)) writer.Write("<img src=\"{0}\" alt=\"\" /> ", ResolveClientUrl(ImageUrl));
            writer.Write(Text);
            writer.RenderEndTag();
        }
    }

    /// <summary>Controls rendered one after another with SeparatorHtml between them (a tool bar's button rows).</summary>
    public partial class RepeatedControls : System.Web.UI.Control
    {
        public string SeparatorHtml { get; set; }

        protected override void Render(System.Web.UI.HtmlTextWriter writer)
        {
            for (var i = 0; i < Controls.Count; i++)
            {
                if (i > 0) writer.Write(SeparatorHtml);
                Controls[i].RenderControl(writer);
            }
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public partial class SPWebService
    {
        /// <summary>Copies the setup folder's application content to this server: the host serves it from there already.</summary>
        public void ApplyApplicationContentToLocalServer() { }
    }
}

namespace Microsoft.SharePoint.WorkflowServices
{
    public partial class WorkflowInstance
    {
        public DateTime InstanceCreated { get; internal set; } = DateTime.UtcNow;
        /// <summary>The activation properties: the item id (-1 for a site workflow) and the list id.</summary>
        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }

    public partial class WorkflowInstanceService
    {
        public Guid StartWorkflowOnListItem(WorkflowSubscription subscription, int itemId, IDictionary<string, object> payload)
        {
            var id = StartWorkflowOnListItem(subscription.Id, itemId, payload);
            GetInstance(id).Properties["Microsoft.SharePoint.ActivationProperties.ItemId"] = itemId.ToString();
            GetInstance(id).Properties["Microsoft.SharePoint.ActivationProperties.ContextListId"] = subscription.EventSourceId.ToString();
            return id;
        }

        public WorkflowInstanceCollection EnumerateInstancesForListItem(Guid listId, int itemId)
        {
            return new WorkflowInstanceCollection(manager.Instances.Where(i => i.ItemId == itemId && manager.Subscriptions.Any(s => s.Id == i.WorkflowSubscriptionId && s.EventSourceId == listId)));
        }

        public void TerminateWorkflow(WorkflowInstance instance) { instance.Status = WorkflowStatus.Terminated; }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public partial class ToolBar
    {
        private RepeatedControls rightButtons;
        /// <summary>The buttons on the tool bar's right, after its Buttons.</summary>
        public RepeatedControls RightButtons { get { if (rightButtons == null) { EnsureChildControls(); Controls.Add(rightButtons = new RepeatedControls()); } return rightButtons; } }
    }
}

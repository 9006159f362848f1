/*
 * Renames a document and sets its Title to the same new name as a workflow step. Execute runs the
 * license check and then works with elevated privileges. It takes the document's URL from
 * ListItemUrl, or builds it from the current web's URL and the item found by __ListId and
 * __ListItem. It opens a site through SetUserToken.OpenSiteAsUser for that URL and fetches the
 * item by URL. It then writes both fields and saves with SystemUpdate while unsafe updates are
 * allowed. Failures are logged and rethrown.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using System.Security.Permissions;
using System.Diagnostics;
using System.Web;
using Microsoft.SharePoint.Utilities;

namespace Prirador.Sharepoint.Activities
{
    /// <summary>
    /// Activity that accepts either a direct document URL or a list and item pair, and prefers the
    /// URL when one is given.
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class RenameDocument : BaseSharepointActivity
    {
        public RenameDocument()
        {
            this.InitializeComponent();
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "RenameDocument";
        }

        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.RenameDocument));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        public WorkflowContext __Context
        {
            get { return ((WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.RenameDocument.__ContextProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.RenameDocument.__ContextProperty, value); }
        }

        /// <summary>
        /// Must be a GUID string when ListItemUrl is empty, because Execute passes it to the Guid
        /// constructor.
        /// </summary>
        public static readonly DependencyProperty __ListIdProperty = DependencyProperty.Register("__ListId", typeof(System.String), typeof(Prirador.Sharepoint.Activities.RenameDocument));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("ID of the list we are working with")]
        public string __ListId
        {
            get { return ((string)(base.GetValue(Prirador.Sharepoint.Activities.RenameDocument.__ListIdProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.RenameDocument.__ListIdProperty, value); }
        }

        /// <summary>
        /// Item ID used only when ListItemUrl is empty; an unbound int reads as 0.
        /// </summary>
        public static readonly DependencyProperty __ListItemProperty = DependencyProperty.Register("__ListItem", typeof(System.Int32), typeof(Prirador.Sharepoint.Activities.RenameDocument));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("ID of the list item we are working with")]
        public int __ListItem
        {
            get { return ((int)(base.GetValue(Prirador.Sharepoint.Activities.RenameDocument.__ListItemProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.RenameDocument.__ListItemProperty, value); }
        }

        /// <summary>
        /// When set, this URL is used as is, and __ListId and __ListItem are ignored.
        /// </summary>
        public static readonly DependencyProperty ListItemUrlProperty = DependencyProperty.Register("ListItemUrl", typeof(System.String), typeof(Prirador.Sharepoint.Activities.RenameDocument));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("URL of the list item")]
        public string ListItemUrl
        {
            get { return ((string)(base.GetValue(Prirador.Sharepoint.Activities.RenameDocument.ListItemUrlProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.RenameDocument.ListItemUrlProperty, value); }
        }

        /// <summary>
        /// Written to both Title and FileLeafRef, so the item's title and its file name end up the
        /// same.
        /// </summary>
        public static readonly DependencyProperty NewFileNameProperty = DependencyProperty.Register("NewFileName", typeof(string), typeof(Prirador.Sharepoint.Activities.RenameDocument));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("New file name")]
        public string NewFileName
        {
            get { return ((string)(base.GetValue(Prirador.Sharepoint.Activities.RenameDocument.NewFileNameProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.RenameDocument.NewFileNameProperty, value); }
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense checker = new VLicense();

            // When the license check fails, the activity closes and the document keeps its name.
            if (!checker.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;
            try
            {
                this.ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // An empty or null value leads to the lookup through the list and item ID
                    // below.
                    string docUrl = this.ListItemUrl;

                    if (string.IsNullOrEmpty(docUrl))
                    {
                        // This lookup runs on the workflow's own web object, not on the site
                        // opened afterwards, and it throws if the list or item is not found.
                        SPListItem item = this.__Context.Web.Lists[new Guid(this.__ListId)].GetItemById(this.__ListItem);
                        // Item.Url is relative to the web, so joining it gives a full address: a
                        // web URL ending in /sites/team plus Docs/a.docx gives
                        // .../sites/team/Docs/a.docx.
                        docUrl = this.__Context.Web.Url + "/" + item.Url;
                    }

                    using (SPSite site = SetUserToken.OpenSiteAsUser(this.__Context.Web, this, docUrl))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            // Allows the save below, and is switched back off in finally even when
                            // the update throws.
                            web.AllowUnsafeUpdates = true;
                            try
                            {
                                // Resolves the item from the full document URL, whichever way that
                                // URL was obtained.
                                SPListItem doc = web.GetListItem(docUrl);

                                doc[SPBuiltInFieldId.Title] = this.NewFileName;
                                // Setting FileLeafRef changes the stored file name and therefore
                                // the document's URL.
                                doc[SPBuiltInFieldId.FileLeafRef] = this.NewFileName;
                                // SystemUpdate saves the change without updating the Modified and
                                // Editor fields.
                                doc.SystemUpdate();
                            }
                            finally
                            {
                                web.AllowUnsafeUpdates = false;
                            }
                        }
                    }

                });

            }
            catch (Exception ex)
            {
                this.LogException(ex);
                // Logged and rethrown with the original stack trace, so the workflow sees the same
                // failure.
                throw;
            }
            finally
            {
                this.ExecutionContext = null;
            }

            // Reports Closed directly once the rename has been saved.
            return ActivityExecutionStatus.Closed;
        }
    }
}

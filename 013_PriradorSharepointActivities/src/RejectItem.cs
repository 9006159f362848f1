/*
 * Rejects one SharePoint list item or document as a workflow step. Execute first runs the license
 * check. It then runs with elevated privileges and opens the current web's site through
 * SetUserToken.OpenSiteAsUser. It finds the item from the bound ListId and ListItem and denies it
 * with Comment. Documents are denied through their file, and other items through their moderation
 * fields followed by a save. Any failure is traced, logged through LogException and rethrown, and
 * the stored execution context is cleared on every path.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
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

namespace Prirador.Sharepoint.Activities
{
    /// <summary>
    /// Workflow activity whose inputs are dependency properties, so the workflow designer can bind
    /// them to workflow data before Execute reads them.
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class RejectItem : BaseSharepointActivity
    {
        public RejectItem()
        {
            this.InitializeComponent();
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "RejectItem";
        }

        /// <summary>
        /// Each getter and setter below only reads or writes the value held in the activity's
        /// dependency property store for this registration.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.RejectItem));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        public WorkflowContext __Context
        {
            get { return ((WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.RejectItem.__ContextProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.RejectItem.__ContextProperty, value); }
        }

        /// <summary>
        /// Must hold a GUID string, because Execute passes it to the Guid constructor, which throws
        /// FormatException for any other text.
        /// </summary>
        public static readonly DependencyProperty ListIdProperty = DependencyProperty.Register("ListId", typeof(string), typeof(Prirador.Sharepoint.Activities.RejectItem));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("ID of the list we are working with")]
        public string ListId
        {
            get { return ((string)(base.GetValue(Prirador.Sharepoint.Activities.RejectItem.ListIdProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.RejectItem.ListIdProperty, value); }
        }

        /// <summary>
        /// Item ID within that list; when nothing is bound, an int property reads as 0.
        /// </summary>
        public static readonly DependencyProperty ListItemProperty = DependencyProperty.Register("ListItem", typeof(int), typeof(Prirador.Sharepoint.Activities.RejectItem));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("ID of the list item we are working with")]
        public int ListItem
        {
            get { return ((int)(base.GetValue(Prirador.Sharepoint.Activities.RejectItem.ListItemProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.RejectItem.ListItemProperty, value); }
        }

        /// <summary>
        /// Defaults to an empty string instead of null, though a bound null can still reach
        /// Execute, which is why the file branch applies ?? before calling Deny.
        /// </summary>
        public static readonly DependencyProperty CommentProperty = DependencyProperty.Register("Comment", typeof(string), typeof(Prirador.Sharepoint.Activities.RejectItem),
                    new PropertyMetadata(string.Empty));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Comment")]
        public string Comment
        {
            get { return ((string)(base.GetValue(Prirador.Sharepoint.Activities.RejectItem.CommentProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.RejectItem.CommentProperty, value); }
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense checker = new VLicense();

            // When the license check fails, the activity reports Closed at once and touches no
            // SharePoint data.
            if (!checker.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;
            try
            {
                // Stored before any work and cleared in the finally block, so it never outlives
                // this call, whether the call succeeds or throws.
                this.ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(delegate()
            {

                using (SPSite site = SetUserToken.OpenSiteAsUser(this.__Context.Web, this, this.__Context.Web.Url))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        // Both lookups throw when the list or the item does not exist, and that
                        // exception leaves through the outer catch.
                        SPList targetList = web.Lists[new Guid(this.ListId)];
                        SPListItem listItem = targetList.GetItemById(this.ListItem);
                        // A non-null File means the item is a document, so the file's own Deny
                        // records the rejection together with its comment. Items without a file
                        // fall through to the moderation fields instead.
                        if(listItem.File != null)
                            listItem.File.Deny(this.Comment ?? string.Empty);
                        else
                        {
                            listItem.ModerationInformation.Status = SPModerationStatusType.Denied;
                            listItem.ModerationInformation.Comment = this.Comment;
                            // This save is needed here, or the moderation change is not kept; the
                            // file's deny call saves its own change.
                            listItem.Update();
                        }
                        // Written only after the denial has succeeded, so a failure in either
                        // branch skips this entry.
                        this.LogComment("Item '" + listItem.Url + "' has been denied with comment '" + this.Comment + "'");
                    }
                }
            });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                this.LogException(ex);
                // A bare throw keeps the original stack trace, so the workflow receives the same
                // exception after it has been traced and logged.
                throw;
            }
            finally
            {
                this.ExecutionContext = null;
            }

            // The item has been denied by this point, and the base Activity implementation reports
            // the activity as Closed.
            return base.Execute(executionContext);
        }
    }
}

/*
 * Workflow activity that, when run, fills a PermissionRequest from its bound properties (list
 * GUID, item ID and user, plus the site and web IDs from the workflow context) and adds it to the
 * workflow's current work batch, with PermissionRequestCommitter.Instance as the handler. Execute
 * itself changes nothing in SharePoint; the queued item is handed to the committer when the
 * runtime commits the batch. Execute keeps the execution context in ExecutionContext only while it
 * runs, logs and rethrows any failure, and clears that context in its finally block.
 */
namespace Prirador.Sharepoint.Activities {
    using Prirador.Sharepoint.Activities.Permissions; 
    using System;
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Linq;
    using System.Workflow.Runtime;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Workflow;
    using Microsoft.SharePoint.WorkflowActions;
    using System.Collections;
    using System.Diagnostics;
    using System.ComponentModel.DataAnnotations;
    using System.Web.UI;
    using System.Workflow.ComponentModel;
    using System.Workflow.ComponentModel.Compiler;
    using System.Workflow.ComponentModel.Serialization;
    using Prirador.Sharepoint;

    /// <summary>
    /// Deletes user permission assignment. This allows you to easily delete a user's permissions to individual list items.
    /// </summary>
    public class DeleteUserPermissionAssignment : BaseSharepointActivity {
        /// <summary>
        /// Execute reads only Site.ID and Web.ID from this context, so an unbound context makes
        /// Execute throw, and that exception is logged and rethrown.
        /// </summary>
        public static DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.DeleteUserPermissionAssignment));

        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context {
            get {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(this.GetValue(Prirador.Sharepoint.Activities.DeleteUserPermissionAssignment.__ContextProperty)));
            }
            set {
                this.SetValue(Prirador.Sharepoint.Activities.DeleteUserPermissionAssignment.__ContextProperty, value);
            }
        }
        
        /// <summary>
        /// Kept as text and turned into a Guid only in Execute, so a null value or one not in Guid
        /// format throws there and the activity faults.
        /// </summary>
        public static DependencyProperty ListIdProperty = System.Workflow.ComponentModel.DependencyProperty.Register("ListId", typeof(System.String), typeof(Prirador.Sharepoint.Activities.DeleteUserPermissionAssignment));

        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("ID of the list we are working with")]
        [ValidationOption(ValidationOption.Required)]
        public string ListId {
            get {
                return ((string)(GetValue(Prirador.Sharepoint.Activities.DeleteUserPermissionAssignment.ListIdProperty)));
            }
            set {
                SetValue(Prirador.Sharepoint.Activities.DeleteUserPermissionAssignment.ListIdProperty, value);
            }
        }
        
        public static DependencyProperty ListItemProperty = System.Workflow.ComponentModel.DependencyProperty.Register("ListItem", typeof(int), typeof(Prirador.Sharepoint.Activities.DeleteUserPermissionAssignment));

        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("ID of the list item we are working with")]
        [ValidationOption(ValidationOption.Required)]
        public int ListItem {
            get {
                return ((int)(GetValue(Prirador.Sharepoint.Activities.DeleteUserPermissionAssignment.ListItemProperty)));
            }
            set {
                SetValue(Prirador.Sharepoint.Activities.DeleteUserPermissionAssignment.ListItemProperty, value);
            }
        }
        
        /// <summary>
        /// Execute rejects only null, so an empty string is still copied into the request.
        /// </summary>
        public static DependencyProperty UserProperty = System.Workflow.ComponentModel.DependencyProperty.Register("User", typeof(string), typeof(Prirador.Sharepoint.Activities.DeleteUserPermissionAssignment));

        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("User from which we need to remove the permission")]
        [ValidationOption(ValidationOption.Required)]
        public string User {
            get {
                return ((string)(GetValue(Prirador.Sharepoint.Activities.DeleteUserPermissionAssignment.UserProperty)));
            }
            set {
                SetValue(Prirador.Sharepoint.Activities.DeleteUserPermissionAssignment.UserProperty, value);
            }
        }
        
        public DeleteUserPermissionAssignment() {
            this.InitializeComponent();
        }
        
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext) {
            try {
                this.ExecutionContext = executionContext;
                // Checked before the request is built, so no request is queued without a user.
                if( this.User == null ){
                    throw new ArgumentNullException("UserName");
                }
                
                // Create the work to be done
                PermissionRequest workItem = new PermissionRequest();
                // This is the only operation value this activity ever sets; the committer receives
                // it with the request.
                workItem.Operation = PermissionLevel.Level3;
                workItem.ItemId = this.ListItem;
                // Parsed before anything is queued, so a bad list ID fails the activity at once
                // rather than at batch commit.
                workItem.ListId = new Guid(this.ListId);
                // Only IDs are stored, not SPSite or SPWeb objects, so the request holds plain
                // values until the batch is committed.
                workItem.SiteId = this.__Context.Site.ID;
                workItem.WebId = this.__Context.Web.ID;
                workItem.User = this.User;

                // Queue this work
                WorkflowEnvironment.WorkBatch.Add(PermissionRequestCommitter.Instance, workItem);
            }
            catch (Exception ex) {
                // Logged, then rethrown with its original stack trace, so the workflow sees the
                // fault instead of a silent success.
                this.LogException(ex);
                throw;
            }
            finally {
                // Runs on both the success and failure paths, so the activity never keeps the
                // context after Execute returns.
                this.ExecutionContext = null;
            }
            // Closed is returned at once; the queued change runs later, at batch commit, and a
            // failure there does not reach this method.
            return ActivityExecutionStatus.Closed;
        }

        [DebuggerNonUserCode]
        private void InitializeComponent() {
            this.Name = "DeleteUserPermissionAssignment";
        }
}
}

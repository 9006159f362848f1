/*
 * Cancels running instances of a named workflow on one list item from inside another workflow.
 * Execute checks the license, stores the execution context, calls StartWorkflow with elevated
 * privileges, and clears the context in finally. StartWorkflow opens the current web through
 * SetUserToken.OpenSiteAsUser, resolves the list from the GUID string in ListId and the item from
 * ListItem. It then looks for the association named by WorkflowIdentifier, first on the list and
 * then on the item's content type. Every instance on that item that belongs to the association and
 * has the Running state flag is cancelled, with one log comment per instance.
 */
namespace Prirador.Sharepoint.Activities
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebPartPages;
    using Microsoft.SharePoint.Workflow;
    using Microsoft.SharePoint.WorkflowActions;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Security.Permissions;
    using System.Security.Principal;
    using System.Threading;
    using System.Web;
    using System.Web.UI;
    using System.Workflow.ComponentModel;
    using System.Workflow.ComponentModel.Compiler;
    using System.Workflow.ComponentModel.Serialization;
    using System.Workflow.Runtime;

    /// <summary>
    /// This activity helps to terminate another workflow attached to the SPListItem
    /// </summary>
    public class TerminateAnotherWorkflow : BaseSharepointActivity
    {
        /// <summary>
        /// Workflow Context
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.TerminateAnotherWorkflow));

        /// <summary>
        /// Workflow Context
        /// </summary>
        [Description("Current SharePoint Site")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.TerminateAnotherWorkflow.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.TerminateAnotherWorkflow.__ContextProperty, value);
            }
        }

        /// <summary>
        /// List GUID
        /// </summary>
        public static readonly DependencyProperty ListIdProperty = DependencyProperty.Register("ListId", typeof(string), typeof(Prirador.Sharepoint.Activities.TerminateAnotherWorkflow));

        /// <summary>
        /// ID of the list we are working with
        /// </summary>
        [Description("ID of the list we are working with")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public string ListId
        {
            get
            {
                // Must be a GUID string, because StartWorkflow passes it to new Guid, which throws
                // FormatException for other text and ArgumentNullException for null.
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.TerminateAnotherWorkflow.ListIdProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.TerminateAnotherWorkflow.ListIdProperty, value);
            }
        }

        /// <summary>
        /// List Item ID
        /// </summary>
        public static readonly DependencyProperty ListItemProperty = DependencyProperty.Register("ListItem", typeof(int), typeof(Prirador.Sharepoint.Activities.TerminateAnotherWorkflow));

        /// <summary>
        /// ID of the list item we are working with
        /// </summary>
        [Description("ID of the list item we are working with")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public int ListItem
        {
            get
            {
                // Item id inside the list named by ListId, passed straight to GetItemById.
                return ((int)(base.GetValue(Prirador.Sharepoint.Activities.TerminateAnotherWorkflow.ListItemProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.TerminateAnotherWorkflow.ListItemProperty, value);
            }
        }

        /// <summary>
        /// Workflow Identifier
        /// </summary>
        public static readonly DependencyProperty WorkflowIdentifierProperty = DependencyProperty.Register("WorkflowIdentifier", typeof(string), typeof(Prirador.Sharepoint.Activities.TerminateAnotherWorkflow));

        /// <summary>
        /// Workflow name or template base id
        /// </summary>
        [Description("Workflow name or template base id")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public string WorkflowIdentifier
        {
            get
            {
                // StartWorkflow only passes this value to GetAssociationByName, so it is matched
                // as an association name using the current thread culture.
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.TerminateAnotherWorkflow.WorkflowIdentifierProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.TerminateAnotherWorkflow.WorkflowIdentifierProperty, value);
            }
        }

        /// <summary>
        /// Initializes a new instance of the activity.
        /// </summary>
        public TerminateAnotherWorkflow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initializes the workflow component.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        private void InitializeComponent()
        {
            this.Name = "TerminateAnotherWorkflow";
        }

        /// <summary>
        /// Execute giving workflow activity
        /// </summary>
        /// <param name="executionContext">workflow activity context</param>
        /// <returns>result of execution</returns>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            Prirador.Sharepoint.Activities.VLicense license = new Prirador.Sharepoint.Activities.VLicense();
            // A failed license check closes the activity without cancelling anything or logging.
            if (!license.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }

            try
            {
                this.ExecutionContext = executionContext;
                // The cancellation work runs with elevated privileges while ExecutionContext is
                // set.
                SPSecurity.RunWithElevatedPrivileges(this.StartWorkflow);
            }
            catch (Exception ex)
            {
                // The failure goes to trace output and LogException, then is rethrown with its
                // original stack.
                Trace.WriteLine(ex.ToString());
                this.LogException(ex);
                throw;
            }
            finally
            {
                this.ExecutionContext = null;
            }

            // Success always reports Closed, whether zero, one or several instances were
            // cancelled.
            return ActivityExecutionStatus.Closed;
        }

        /// <summary>
        /// Cancel the running instances of the destination workflow
        /// </summary>
        protected virtual void StartWorkflow()
        {
            // Unlike a site URL override, this always opens the current workflow web's own
            // address.
            using (SPSite site = SetUserToken.OpenSiteAsUser(this.__Context.Web, this, this.__Context.Web.Url))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // The indexer is given the parsed GUID, so ListId must name a list in this
                    // web.
                    SPList list = web.Lists[new Guid(this.ListId)];
                    SPListItem listItem = list.GetItemById(this.ListItem);
                    string workflowName = this.WorkflowIdentifier;

                    // find association
                    SPWorkflowAssociation association = list.WorkflowAssociations.GetAssociationByName(workflowName, Thread.CurrentThread.CurrentCulture);
                    // List associations take priority; the content type's associations are
                    // searched only when the list has none with this name and the item has a
                    // content type.
                    if (association == null && listItem.ContentType != null)
                    {
                        association = listItem.ContentType.WorkflowAssociations.GetAssociationByName(workflowName, Thread.CurrentThread.CurrentCulture);
                    }

                    if (association == null)
                    {
                        // No association on the list or content type raises a plain Exception with
                        // the name and item title, before any instance is touched.
                        throw new Exception(string.Format("Couldn't find SPWorkflowAssociation by '{0}' in list '{1}'", workflowName, listItem.Title));
                    }

                    // The item's workflow collection can include instances of other associations
                    // and finished ones, which the check below filters out.
                    foreach (SPWorkflow workflow in listItem.Workflows)
                    {
                        // InternalState is a flag set, so the bit test keeps any instance whose
                        // state includes Running even when other flags are also set; instances of
                        // a different association are skipped.
                        if (workflow.AssociationId != association.Id || (workflow.InternalState & SPWorkflowState.Running) != SPWorkflowState.Running)
                        {
                            continue;
                        }

                        // Each matching instance is cancelled separately, so two running instances
                        // of the association lead to two cancellations.
                        SPWorkflowManager.CancelWorkflow(workflow);
                        // The message uses the association name rather than an instance id, so
                        // several cancellations log identical text.
                        this.LogComment(string.Format("The workflow '{0}' has been terminated.", workflowName));
                    }
                }
            }
        }
    }
}

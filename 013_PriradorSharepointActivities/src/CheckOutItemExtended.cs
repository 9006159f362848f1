/*
 * Checks out the file behind a SharePoint list item from a workflow step. Execute runs the license
 * check, keeps the execution context set for the duration of an elevated call to CheckOutItem and
 * clears it in finally. CheckOutItem resolves ListItemUrl against the web of __Context, checks the
 * item's file out through a lambda and then logs a comment.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using Microsoft.SharePoint.WorkflowActions;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using Microsoft.SharePoint;
using ZaltaVex.Licensing.v3;

namespace Prirador.Sharepoint.Activities
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class CheckOutItemExtended : BaseSharepointActivity
    {

        /// <summary>
        /// Bound by the designer to the workflow context; its Web is the site in which ListItemUrl
        /// is resolved.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(CheckOutItemExtended));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(CheckOutItemExtended.__ContextProperty)));
            }
            set
            {
                base.SetValue(CheckOutItemExtended.__ContextProperty, value);
            }
        }


        public static readonly DependencyProperty ListItemUrlProperty = DependencyProperty.Register("ListItemUrl", typeof(string), typeof(CheckOutItemExtended));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("URL of the list item")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]
        public string ListItemUrl
        {
            get
            {
                return ((string)(base.GetValue(CheckOutItemExtended.ListItemUrlProperty)));
            }
            set
            {
                base.SetValue(CheckOutItemExtended.ListItemUrlProperty, value);
            }
        }

        public CheckOutItemExtended()
        {
            InitializeComponent();
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense objVLicense = new VLicense();

            // Without a valid license the activity closes straight away and the item is left as it
            // was.
            if (!objVLicense.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }

            try
            {
                // Stored before the elevated call and reset in finally, which runs after the catch
                // block has logged any exception.
                ExecutionContext = executionContext;

                SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(this.CheckOutItem));
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                LogException(ex);
                // Rethrows unchanged so the exception reaches the workflow runtime after being
                // traced and logged.
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }

            return base.Execute(executionContext);
        }
    
        private void CheckOutItem()
        {
            // The lambda matches the helper's item callback. CheckOut is called with no arguments,
            // and the log line below runs only if this did not throw.
            SharePointWorkflowHelpers.InvokeWithResolvedListItem(__Context.Web, this, ListItemUrl, spListItem => spListItem.File.CheckOut());
            this.LogComment("Item '" + ListItemUrl + "' has been checked out");
        }

        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "CheckOutItemExtended";
        }
    }
}

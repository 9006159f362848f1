/*
 * Removes the element at a given zero-based position from an ArrayList that the workflow holds.
 * Execute runs the license check and then calls ArrayList.RemoveAt on the bound Array with Index.
 * Every later element moves down by one place. The list is changed in place, so other activities
 * bound to it see the shorter list. An index out of range or a null Array throws, and the error is
 * traced, logged and rethrown.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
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

namespace Prirador.Sharepoint.Activities
{
    /// <summary>
    /// Activity that edits the bound list directly and does not replace the Array value.
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class RemoveArrayItemAt : BaseSharepointActivity
    {
        public RemoveArrayItemAt()
        {
            this.InitializeComponent();
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "RemoveArrayItemAt";
        }

        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.RemoveArrayItemAt));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        public WorkflowContext __Context
        {
            get { return ((WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.RemoveArrayItemAt.__ContextProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.RemoveArrayItemAt.__ContextProperty, value); }
        }

        /// <summary>
        /// The list to change; this instance is edited in place.
        /// </summary>
        public static readonly DependencyProperty ArrayProperty = DependencyProperty.Register("Array", typeof(System.Collections.ArrayList), typeof(Prirador.Sharepoint.Activities.RemoveArrayItemAt));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("The array variable")]
        public System.Collections.ArrayList Array
        {
            get { return ((System.Collections.ArrayList)(base.GetValue(Prirador.Sharepoint.Activities.RemoveArrayItemAt.ArrayProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.RemoveArrayItemAt.ArrayProperty, value); }
        }

        /// <summary>
        /// Defaults to 0, so when nothing is bound the first element is removed.
        /// </summary>
        public static readonly DependencyProperty IndexProperty = DependencyProperty.Register("Index", typeof(System.Int32), typeof(Prirador.Sharepoint.Activities.RemoveArrayItemAt),
            new PropertyMetadata(0));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("The zero-based index at which value should be removed")]
        public int Index
        {
            get { return ((int)(base.GetValue(Prirador.Sharepoint.Activities.RemoveArrayItemAt.IndexProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.RemoveArrayItemAt.IndexProperty, value); }
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense checker = new VLicense();

            // When the license check fails, the activity reports Closed and the list is left
            // untouched.
            if (!checker.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;
            try
            {
                // Set before the change and cleared in finally, so the context is held only while
                // this call runs.
                this.ExecutionContext = executionContext;
                // With [a, b, c] and Index 1 the list becomes [a, c]. An Index below 0, or one not
                // less than Count, throws ArgumentOutOfRangeException, and so does any index on an
                // empty list.
                this.Array.RemoveAt(this.Index);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                this.LogException(ex);
                // The exception reaches the workflow unchanged after it has been traced and
                // logged.
                throw;
            }
            finally
            {
                this.ExecutionContext = null;
            }

            // Reached only after a successful removal; the base implementation reports Closed.
            return base.Execute(executionContext);
        }
    }
}

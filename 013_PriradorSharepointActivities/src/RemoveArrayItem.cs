/*
 * Removes one value from an ArrayList that the workflow holds. Execute runs the license check and
 * then calls ArrayList.Remove on the bound Array with ArrayItem. Remove deletes only the first
 * element equal to that value and leaves the list unchanged when nothing matches. The list is
 * changed in place, so any other activity bound to the same ArrayList sees the result. A null
 * Array throws, and the error is traced, logged and rethrown.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Collections.Generic;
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
    /// Activity that changes the bound list object itself and never assigns a new list back to
    /// Array.
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class RemoveArrayItem : BaseSharepointActivity
    {
        public RemoveArrayItem()
        {
            this.InitializeComponent();
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "RemoveArrayItem";
        }

        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.RemoveArrayItem));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        public WorkflowContext __Context
        {
            get { return ((WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.RemoveArrayItem.__ContextProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.RemoveArrayItem.__ContextProperty, value); }
        }

        /// <summary>
        /// The list to change; this instance is edited directly, not copied.
        /// </summary>
        public static readonly DependencyProperty ArrayProperty = DependencyProperty.Register("Array", typeof(System.Collections.ArrayList), typeof(Prirador.Sharepoint.Activities.RemoveArrayItem));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("The array list")]
        public System.Collections.ArrayList Array
        {
            get { return ((System.Collections.ArrayList)(base.GetValue(Prirador.Sharepoint.Activities.RemoveArrayItem.ArrayProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.RemoveArrayItem.ArrayProperty, value); }
        }

        /// <summary>
        /// Compared with Equals, so a boxed 5 matches another boxed 5, while a reference type
        /// without an Equals override matches only the same instance.
        /// </summary>
        public static readonly DependencyProperty ArrayItemProperty = DependencyProperty.Register("ArrayItem", typeof(System.Object), typeof(Prirador.Sharepoint.Activities.RemoveArrayItem));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("The Object to be added to the end of the ArrayList. ")]
        public object ArrayItem
        {
            get { return (base.GetValue(Prirador.Sharepoint.Activities.RemoveArrayItem.ArrayItemProperty)); }
            set { base.SetValue(Prirador.Sharepoint.Activities.RemoveArrayItem.ArrayItemProperty, value); }
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense checker = new VLicense();

            // When the license check fails, the activity closes without touching the list.
            if (!checker.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;
            try
            {
                // Stored before the change and cleared in finally, so the context is never left on
                // the activity after this call.
                this.ExecutionContext = executionContext;
                // Example: with Array [a, b, a] and ArrayItem a, the list becomes [b, a]. A value
                // that is not present causes no error and no change.
                this.Array.Remove(ArrayItem);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                this.LogException(ex);
                // Rethrown with its original stack trace after being traced and logged.
                throw;
            }
            finally
            {
                this.ExecutionContext = null;
            }

            // The base Activity implementation reports Closed once the removal has run.
            return base.Execute(executionContext);
        }
    }
}

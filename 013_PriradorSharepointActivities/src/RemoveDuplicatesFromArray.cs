/*
 * Removes repeated values from an ArrayList that the workflow holds. Execute runs the license
 * check and hands the bound Array to RemoveDuplicatesF, which edits that same list in place.
 * Values are compared with Equals through ArrayList.Contains. Only the last occurrence of each
 * value is kept, and those survivors stay in their original relative order. A null Array throws
 * inside the helper, and the error is traced, logged and rethrown.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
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
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class RemoveDuplicatesFromArray : BaseSharepointActivity
    {
        public RemoveDuplicatesFromArray()
        {
            this.InitializeComponent();
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "RemoveDuplicatesFromArray";
        }

        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.RemoveDuplicatesFromArray));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        public WorkflowContext __Context
        {
            get { return ((WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.RemoveDuplicatesFromArray.__ContextProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.RemoveDuplicatesFromArray.__ContextProperty, value); }
        }

        /// <summary>
        /// The list that is deduplicated in place; no new list is assigned back.
        /// </summary>
        public static readonly DependencyProperty ArrayProperty = DependencyProperty.Register("Array", typeof(System.Collections.ArrayList), typeof(Prirador.Sharepoint.Activities.RemoveDuplicatesFromArray));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("The array")]
        public System.Collections.ArrayList Array
        {
            get { return ((System.Collections.ArrayList)(base.GetValue(Prirador.Sharepoint.Activities.RemoveDuplicatesFromArray.ArrayProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.RemoveDuplicatesFromArray.ArrayProperty, value); }
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense checker = new VLicense();

            // When the license check fails, the activity closes and the list is unchanged.
            if (!checker.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;
            try
            {
                // Set before the work and cleared in finally, so the context is held only during
                // this call.
                this.ExecutionContext = executionContext;
                RemoveDuplicatesF(this.Array);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                this.LogException(ex);
                throw;
            }
            finally
            {
                this.ExecutionContext = null;
            }

            // Reached only after deduplication completes; the base implementation reports Closed.
            return base.Execute(executionContext);
        }

        /// <summary>
        /// Walks from the end and records each value it has already seen. Removing an earlier copy
        /// never shifts the indexes still to be visited.
        /// </summary>
        private void RemoveDuplicatesF(ArrayList list)
        {
            // Holds one copy of each distinct value met so far. Contains scans it in a straight
            // line, so the total work grows with the square of the list length.
            ArrayList lst = new ArrayList();

            // Example: [a, b, a, c, b] keeps b at index 4, c, and a at index 2, then removes index
            // 1 (b) and index 0 (a), leaving [a, c, b]. An empty list skips the loop.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                object item = list[i];

                if (lst.Contains(item))
                {
                    // The current element already appears later in the list, so this earlier copy
                    // is dropped.
                    list.RemoveAt(i);
                }
                else lst.Add(item);
            }
        }
    }
}

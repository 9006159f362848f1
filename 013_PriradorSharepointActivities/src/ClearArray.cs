/*
 * Empties an ArrayList held in a workflow property. After the license check, Execute clears the
 * bound list in place, and it traces, logs and rethrows any exception. It clears the stored
 * execution context in finally.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Collections;
using Microsoft.SharePoint.WorkflowActions;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using ZaltaVex.Licensing.v3;

namespace Prirador.Sharepoint.Activities
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class ClearArray : BaseSharepointActivity
    {
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(ClearArray));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(ClearArray.__ContextProperty)));
            }
            set
            {
                base.SetValue(ClearArray.__ContextProperty, value);
            }
        }

        /// <summary>
        /// Bound to a workflow variable. Because Clear empties this same instance, every other
        /// binding to that list sees it empty too.
        /// </summary>
        public static readonly DependencyProperty ArrayProperty = DependencyProperty.Register("Array", typeof(ArrayList), typeof(ClearArray));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("The array")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]
        public System.Collections.ArrayList Array
        {
            get
            {
                return ((System.Collections.ArrayList)(base.GetValue(ClearArray.ArrayProperty)));
            }
            set
            {
                base.SetValue(ClearArray.ArrayProperty, value);
            }
        }

        public ClearArray()
        {
            InitializeComponent();
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense objVLicense = new VLicense();

            // When the license check fails the activity closes and the list keeps its contents.
            if (!objVLicense.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }

            try
            {
                ExecutionContext = executionContext;

                // Inside this class Array names the property, not System.Array, so this calls
                // ArrayList.Clear: Count drops to 0, for example from 5, while capacity is kept.
                // An unbound property is null here, and the resulting exception goes through the
                // catch below.
                Array.Clear();
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                LogException(ex);
                // Rethrows after logging so the failure still reaches the workflow runtime.
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }

            // Only reached after the list was cleared.
            return base.Execute(executionContext);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "ClearArray";
        }
    }
}

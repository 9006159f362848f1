/*
 * Builds the set difference of two ArrayLists: the distinct items of FirstArray that do not occur
 * in SecondArray. The result is written to OutputResult. Execute checks the license, runs
 * ExecuteInternal in the workflow's own security context, logs any exception and rethrows it. It
 * then hands the final status to the base class's Execute.
 */
using ZaltaVex.Licensing.v3;
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Collections;
using System.Linq;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowActions;


namespace Prirador.Sharepoint.Activities
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class ExceptArray : Prirador.Sharepoint.Activities.BaseSharepointActivity
    {
        #region WorkflowContext

        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(ExceptArray));

        [Description("Current SharePoint Site")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(ExceptArray.__ContextProperty)));
            }
            set
            {
                base.SetValue(ExceptArray.__ContextProperty, value);
            }
        }

        #endregion

        #region FirstArray

        /// <summary>
        /// Source list; the order of its items decides the output order.
        /// </summary>
        public static readonly DependencyProperty FirstArrayProperty = DependencyProperty.Register("FirstArray", typeof(ArrayList), typeof(ExceptArray));

        [Description("The first array")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public ArrayList FirstArray
        {
            get
            {
                return ((ArrayList)(base.GetValue(ExceptArray.FirstArrayProperty)));
            }
            set
            {
                base.SetValue(ExceptArray.FirstArrayProperty, value);
            }
        }
        #endregion

        #region SecondArray

        /// <summary>
        /// Items found here are removed from the output; only its contents matter, not its order.
        /// </summary>
        public static readonly DependencyProperty SecondArrayProperty = DependencyProperty.Register("SecondArray", typeof(ArrayList), typeof(ExceptArray));

        [Description("The second array")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public ArrayList SecondArray
        {
            get
            {
                return (ArrayList)(base.GetValue(ExceptArray.SecondArrayProperty));
            }
            set
            {
                base.SetValue(ExceptArray.SecondArrayProperty, value);
            }
        }

        #endregion

        #region OutputResult

        /// <summary>
        /// Replaced with a fresh list on every run, so results from an earlier run never add up.
        /// </summary>
        public static readonly DependencyProperty OutputResultProperty = DependencyProperty.Register("OutputResult", typeof(ArrayList), typeof(ExceptArray));

        [Description("The output result")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public ArrayList OutputResult
        {
            get
            {
                return ((ArrayList)(base.GetValue(ExceptArray.OutputResultProperty)));
            }
            set
            {
                base.SetValue(ExceptArray.OutputResultProperty, value);
            }
        }

        #endregion

        public ExceptArray()
        {
            InitializeComponent();
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense l = new VLicense();
            // When the license check fails, the activity closes at once and leaves OutputResult as
            // it was.
            if (!l.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }
            try
            {
                ExecutionContext = executionContext;
                ExecuteInternal();
            }
            catch (Exception ex)
            {
                // The full exception text goes to the trace listeners and then to LogException
                // before the rethrow.
                Trace.WriteLine(ex.ToString());
                LogException(ex);
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }


            // Unlike the image activities, the status comes from the base class's Execute rather
            // than a fixed Closed.
            return base.Execute(executionContext);
        }

        private void ExecuteInternal()
        {
            this.OutputResult = new ArrayList();
            // ToArray gives object[], so LINQ Except compares items with their Equals and
            // GetHashCode and drops duplicates. For example, First [1,2,2,3] minus Second [2]
            // gives [1,3]. A null FirstArray or SecondArray throws here, and the catch in Execute
            // logs it.
            this.OutputResult.AddRange(this.FirstArray.ToArray().Except(this.SecondArray.ToArray()).ToArray());
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "ExceptArray";
        }
    }
}

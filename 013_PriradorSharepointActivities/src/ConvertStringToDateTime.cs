/*
 * Parses text from the workflow into a DateTime and stores it in OutputDateTime. Execute performs
 * a license check and returns at once if it fails. It then sets the base-class ExecutionContext
 * and runs the parse inside SPSecurity.RunWithElevatedPrivileges. The text first passes through
 * ProcessStringField before DateTime.Parse reads it. Errors are logged and rethrown, and the
 * context is cleared afterwards.
 */
using System;
using System.Web;
using System.Web.Services;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;

namespace Prirador.Sharepoint.Activities
{
    [System.ComponentModel.LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class ConvertStringToDateTime : BaseSharepointActivity
    {
        public ConvertStringToDateTime()
        {
            this.InitializeComponent();
        }

        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "ConvertStringToDateTime";
        }

        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.ConvertStringToDateTime));
        [ValidationOption(ValidationOption.Required), BrowsableAttribute(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), DescriptionAttribute("Current SharePoint Site")]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.ConvertStringToDateTime.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ConvertStringToDateTime.__ContextProperty, value);
            }
        }

        /// <summary>
        /// Defaults to an empty string rather than null. Left unset, it reaches DateTime.Parse as
        /// empty text, which throws a FormatException.
        /// </summary>
        public static readonly DependencyProperty InputTextProperty = DependencyProperty.Register("InputText", typeof(string), typeof(ConvertStringToDateTime), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Input Text
        /// </summary>
        [ValidationOption(ValidationOption.Required),
        Browsable(true),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
        Description("Format Text")]
        public string InputText
        {
            get
            {
                return ((string)(base.GetValue(ConvertStringToDateTime.InputTextProperty)));
            }
            set
            {
                base.SetValue(ConvertStringToDateTime.InputTextProperty, value);
            }
        }

        /// <summary>
        /// Written only inside the elevated delegate. If parsing fails, it keeps its earlier value.
        /// </summary>
        public static readonly DependencyProperty OutputDateTimeProperty = DependencyProperty.Register("OutputDateTime", typeof(DateTime), typeof(ConvertStringToDateTime));

        /// <summary>
        /// Output DateTime
        /// </summary>
        [ValidationOption(ValidationOption.Required),
        Browsable(true),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
        Description("Output DateTime")]
        public DateTime OutputDateTime
        {
            get
            {
                return ((DateTime)(base.GetValue(ConvertStringToDateTime.OutputDateTimeProperty)));
            }
            set
            {
                base.SetValue(ConvertStringToDateTime.OutputDateTimeProperty, value);
            }
        }

        /// <summary>
        /// Runs in one pass and returns Closed both on success and when the license check fails.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense lic = new VLicense();
            if (!lic.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }

            try
            {
                // Set before the elevated delegate runs, so base-class helpers called inside the
                // delegate execute while it is in place.
                this.ExecutionContext = executionContext;
                //... The Activity Logic ... 
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // The delegate runs synchronously inside RunWithElevatedPrivileges. Any
                    // exception it throws leaves that call and reaches the catch below.
                    string inText = this.ProcessStringField(InputText);
                    // DateTime.Parse follows the current thread culture, so the order of day and
                    // month in numeric input depends on that culture. Text it cannot read throws a
                    // FormatException.
                    this.OutputDateTime = DateTime.Parse(inText);
                });
            }
            catch (Exception ex)
            {
                this.LogException(ex);
                // Rethrown after logging, so the workflow faults instead of continuing with a
                // stale OutputDateTime.
                throw;
            }
            finally
            {
                this.ExecutionContext = null;
            }

            return ActivityExecutionStatus.Closed;
        }
    }
}

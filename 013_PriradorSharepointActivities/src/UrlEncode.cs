/*
 * Encodes InputText into OutputText as a workflow activity, picking the encoder from the Mode
 * string. Execute first checks a license and closes without touching the output if that check
 * fails. Otherwise it stores the execution context, resolves InputText through ProcessStringField,
 * and applies URL path, HTML, HTML attribute or full URL encoding. The context is cleared in a
 * finally block, so it is set only while Execute runs. Inputs and outputs are dependency
 * properties so the workflow designer can bind them.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using System.Diagnostics;
using System.Web;
using Microsoft.SharePoint.WorkflowActions;

namespace Prirador.Sharepoint.Activities
{
    /// <summary>
    /// HTML encode/non-HTML encode or URL encode
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class UrlEncode : BaseSharepointActivity
    {
        public UrlEncode()
        {
            this.InitializeComponent();
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "UrlEncode";
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            var lic = new VLicense();
            // A failed license check still returns Closed, so the workflow continues normally and
            // OutputText keeps its previous value.
            if (!lic.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;
            try
            {
                // The context is held only for this call, so base-class helpers called below, such
                // as ProcessStringField and LogException, run while it is set.
                this.ExecutionContext = executionContext;
                // Null or empty input skips encoding entirely, and OutputText is left unchanged
                // rather than set to empty.
                if (!string.IsNullOrEmpty(InputText))
                {
                    string textToEncode = this.ProcessStringField(InputText);
                    // Mode is compared as a string, so null or any value other than "1", "2" or
                    // "3" falls to the default full URL encoding.
                    switch (Mode)
                    {
                        case "1":
                            // Path encoding turns spaces into %20, for example "a b" becomes
                            // "a%20b".
                            OutputText = HttpUtility.UrlPathEncode(textToEncode);
                            break;
                        case "2":
                            // "<b>" becomes "&lt;b&gt;".
                            OutputText = HttpUtility.HtmlEncode(textToEncode);
                            break;
                        case "3":
                            // Attribute encoding escapes quotes, ampersands and "<", for example
                            // a"b becomes a&quot;b.
                            OutputText = HttpUtility.HtmlAttributeEncode(textToEncode);
                            break;
                        default:
                            // Full URL encoding writes a space as "+" and escapes reserved
                            // characters, for example "a b&c" becomes "a+b%26c".
                            OutputText = HttpUtility.UrlEncode(textToEncode);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                // The exception is logged first and then rethrown, so the activity still faults
                // instead of reporting success.
                throw;
            }
            finally
            {
                this.ExecutionContext = null;
            }
            return ActivityExecutionStatus.Closed;
        }

        #region Dependency properties
        /// <summary>
        /// Each property is registered against UrlEncode, so every activity instance stores its own
        /// value in the workflow's dependency property store.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.UrlEncode));
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), Description("Current SharePoint Site"), Browsable(true), ValidationOption(ValidationOption.Required)]
        public WorkflowContext __Context
        {
            get { return ((WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.UrlEncode.__ContextProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.UrlEncode.__ContextProperty, value); }
        }

        public static readonly DependencyProperty InputTextProperty = DependencyProperty.Register("InputText", typeof(string), typeof(Prirador.Sharepoint.Activities.UrlEncode));
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), Description("Input Text"), ValidationOption(ValidationOption.Required), Browsable(true)]
        public string InputText
        {
            get { return ((string)(base.GetValue(Prirador.Sharepoint.Activities.UrlEncode.InputTextProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.UrlEncode.InputTextProperty, value); }
        }

        public static readonly DependencyProperty OutputTextProperty = DependencyProperty.Register("OutputText", typeof(string), typeof(Prirador.Sharepoint.Activities.UrlEncode));
        [ValidationOption(ValidationOption.Required), Browsable(true), Description("Output Text"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string OutputText
        {
            get { return ((string)(base.GetValue(Prirador.Sharepoint.Activities.UrlEncode.OutputTextProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.UrlEncode.OutputTextProperty, value); }
        }

        /// <summary>
        /// Mode drives the switch in Execute, and Required validation makes the designer demand a
        /// value.
        /// </summary>
        public static readonly DependencyProperty ModeProperty = DependencyProperty.Register("Mode", typeof(string), typeof(Prirador.Sharepoint.Activities.UrlEncode));
        [ValidationOption(ValidationOption.Required), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), Browsable(true), Description("Encode Mode")]
        public string Mode
        {
            get { return ((string)(base.GetValue(Prirador.Sharepoint.Activities.UrlEncode.ModeProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.UrlEncode.ModeProperty, value); }
        }
        #endregion
    }
}

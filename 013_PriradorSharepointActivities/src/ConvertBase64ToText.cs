/*
 * Decodes a Base64 string from the workflow into text and writes the result to OutputText. Each
 * input is a dependency property bound by the workflow. Execute first runs a license check and
 * does nothing further if it fails. It then picks a character encoding, passes InputText through
 * ProcessStringField, decodes it and stores the string. The base-class ExecutionContext is set
 * only while this work runs. Any failure is logged and rethrown.
 */
using System;
using System.Text;
using System.Web;
using System.Web.Services;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;

namespace Prirador.Sharepoint.Activities
{
    [System.ComponentModel.LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class ConvertBase64ToText : BaseSharepointActivity
    {
        public ConvertBase64ToText()
        {
            this.InitializeComponent();
        }

        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "ConvertBase64ToText";
        }

        /// <summary>
        /// The name given to Register must match the CLR property name so that workflow bindings on
        /// "__Context" resolve to this property; the other registrations in this class follow the
        /// same pattern.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.ConvertBase64ToText));
        [ValidationOption(ValidationOption.Required), BrowsableAttribute(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), DescriptionAttribute("Current SharePoint Site")]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.ConvertBase64ToText.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ConvertBase64ToText.__ContextProperty, value);
            }
        }
        public static readonly DependencyProperty InputTextProperty = DependencyProperty.Register("InputText", typeof(string), typeof(Prirador.Sharepoint.Activities.ConvertBase64ToText));
        [ValidationOption(ValidationOption.Required), BrowsableAttribute(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), DescriptionAttribute("Input Text")]
        public string InputText
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ConvertBase64ToText.InputTextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ConvertBase64ToText.InputTextProperty, value);
            }
        }
        /// <summary>
        /// Holds an encoding name such as "utf-8" that Execute passes to Encoding.GetEncoding; a
        /// null or empty value keeps the default encoding.
        /// </summary>
        public static readonly DependencyProperty EncodingProperty = DependencyProperty.Register("Encoding", typeof(string), typeof(Prirador.Sharepoint.Activities.ConvertBase64ToText));
        [ValidationOption(ValidationOption.Required), BrowsableAttribute(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), DescriptionAttribute("Encoding")]
        public string Encoding
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ConvertBase64ToText.EncodingProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ConvertBase64ToText.EncodingProperty, value);
            }
        }
        public static readonly DependencyProperty OutputTextProperty = DependencyProperty.Register("OutputText", typeof(string), typeof(Prirador.Sharepoint.Activities.ConvertBase64ToText));
        [ValidationOption(ValidationOption.Required), BrowsableAttribute(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), DescriptionAttribute("Output Text")]
        public string OutputText
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ConvertBase64ToText.OutputTextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ConvertBase64ToText.OutputTextProperty, value);
            }
        }

        /// <summary>
        /// Runs in one synchronous pass and always returns Closed, so the activity never waits for
        /// later events.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense lic = new VLicense();
            // When the check returns false, the method returns Closed before touching any
            // property, so OutputText keeps whatever value it had.
            if (!lic.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }

            try
            {
                // Set before any base-class helper such as ProcessStringField or LogException is
                // called, and cleared in the finally block even when an exception escapes.
                this.ExecutionContext = executionContext;
                //... The Activity Logic ... 

                System.Text.Encoding enc = System.Text.Encoding.Default;
                if (!string.IsNullOrEmpty(this.Encoding))
                {
                    // An unknown encoding name makes GetEncoding throw; the exception is only
                    // logged and decoding goes on with Encoding.Default, so a bad name does not
                    // fail the activity.
                    try
                    {
                        enc = System.Text.Encoding.GetEncoding(this.Encoding);
                    }
                    catch (Exception ex)
                    {
                        this.LogException(ex);
                    }
                }

                // FromBase64String throws a FormatException on input that is not valid Base64,
                // which reaches the outer catch. For example "SGk=" yields bytes 0x48 0x69, which
                // read as "Hi" in UTF-8.
                byte[] decodedBytes = Convert.FromBase64String(ProcessStringField(InputText));
                OutputText = enc.GetString(decodedBytes);
            }
            catch (Exception ex)
            {
                this.LogException(ex);
                // A bare throw keeps the original stack trace, so the workflow runtime sees the
                // fault after it has been logged.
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

/*
 * Workflow activity that extracts the first regular-expression match from a text. After a license
 * check, Execute applies Pattern with Regex.Match to the result of ProcessStringField(InputText)
 * and puts the matched value in OutputText. Any path that finds no value sets OutputText to an
 * empty string, never null; this covers an empty input, an empty pattern and no match. Exceptions,
 * for example from an invalid pattern, are logged and rethrown.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Text.RegularExpressions;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;

namespace Prirador.Sharepoint.Activities
{
    /// <summary>
    /// Extract text by regular expression
    /// </summary>
    [System.ComponentModel.LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]

    public class CaptureText : BaseSharepointActivity
    {
        #region Dependency Properties decl


        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.CaptureText));


        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]

        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.CaptureText.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CaptureText.__ContextProperty, value);
            }
        }

        /// <summary>
        /// Raw source text; matching runs on ProcessStringField's result for it, not on this value
        /// directly.
        /// </summary>
        public static readonly DependencyProperty InputTextProperty = DependencyProperty.Register("InputText", typeof(System.String), typeof(Prirador.Sharepoint.Activities.CaptureText));
        
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Input Text")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]

        public System.String InputText
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.CaptureText.InputTextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CaptureText.InputTextProperty, value);
            }
        }

        /// <summary>
        /// After a completed run this holds either the first match or an empty string.
        /// </summary>
        public static readonly DependencyProperty OutputTextProperty = DependencyProperty.Register("OutputText", typeof(System.String), typeof(Prirador.Sharepoint.Activities.CaptureText));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Output Text")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]

        public System.String OutputText
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.CaptureText.OutputTextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CaptureText.OutputTextProperty, value);
            }
        }

        /// <summary>
        /// Passed to Regex.Match without options; an invalid pattern throws ArgumentException,
        /// which the catch block logs and rethrows.
        /// </summary>
        public static readonly DependencyProperty PatternProperty = DependencyProperty.Register("Pattern", typeof(System.String), typeof(Prirador.Sharepoint.Activities.CaptureText));
        
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Pattern")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]

        public System.String Pattern
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.CaptureText.PatternProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CaptureText.PatternProperty, value);
            }
        }

        #endregion



        public CaptureText()
        {
            InitializeComponent();
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense vl = new VLicense();

            // A failed license check closes the activity without assigning OutputText, so any
            // earlier value stays.
            if (!vl.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }
            
            try
            {
                ExecutionContext = executionContext;

                // A null or empty input or pattern skips matching entirely.
                if (!string.IsNullOrEmpty(InputText) && !string.IsNullOrEmpty(Pattern))
                {
                    // Regex.Match scans left to right and stops at the first match; input Order 42
                    // and 7 with pattern \d+ gives 42, and the later 7 is ignored.
                    Match match = Regex.Match(ProcessStringField(InputText), Pattern);

                    if (match.Success)
                    {
                        OutputText = match.Value;
                    }
                    else
                    {
                        // A failed Match already has an empty Value; assigning string.Empty
                        // explicitly makes the no-match result plain.
                        OutputText = string.Empty;
                    }
                }
                else
                {
                    OutputText = string.Empty;
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw;
            }
            finally
            {
                ExecutionContext = null;

            }

            // Returns Closed directly, so the activity completes within this Execute call.
            return ActivityExecutionStatus.Closed;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "CaptureText";
        }
    }
}

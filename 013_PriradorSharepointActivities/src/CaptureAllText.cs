/*
 * Workflow activity that collects every regular-expression match from a text. Execute passes a
 * license check, then runs Pattern over the result of ProcessStringField(InputText). It stores
 * each match's full value, in order of appearance, in a new ArrayList that it assigns to
 * OutputResult. A null or empty input or pattern leaves OutputResult as an empty list rather than
 * null. Exceptions, such as one from an invalid pattern, are logged and rethrown.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Collections;
using System.Text.RegularExpressions;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;

namespace Prirador.Sharepoint.Activities
{
    /// <summary>
    /// Extrac text by regular expression 
    /// </summary>
    [System.ComponentModel.LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]

    public class CaptureAllText : BaseSharepointActivity
    {
        #region Dependency Properties decl



        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.CaptureAllText));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.CaptureAllText.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CaptureAllText.__ContextProperty, value);
            }
        }

        /// <summary>
        /// Raw source text; the pattern is applied to what ProcessStringField returns for it, not
        /// to this value directly.
        /// </summary>
        public static readonly DependencyProperty InputTextProperty = DependencyProperty.Register("InputText", typeof(System.String), typeof(Prirador.Sharepoint.Activities.CaptureAllText));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Input Text")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]

        public System.String InputText
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.CaptureAllText.InputTextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CaptureAllText.InputTextProperty, value);
            }
        }

        /// <summary>
        /// Receives a fresh ArrayList on every completed run, so matches from an earlier run never
        /// carry over.
        /// </summary>
        public static readonly DependencyProperty OutputResultProperty = DependencyProperty.Register("OutputResult", typeof(System.Collections.ArrayList), typeof(Prirador.Sharepoint.Activities.CaptureAllText));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Output Result")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]

        public System.Collections.ArrayList OutputResult
        {
            get
            {
                return ((System.Collections.ArrayList)(base.GetValue(Prirador.Sharepoint.Activities.CaptureAllText.OutputResultProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CaptureAllText.OutputResultProperty, value);
            }
        }

        /// <summary>
        /// Regular expression used with Regex.Matches and no RegexOptions, so matching is
        /// case-sensitive.
        /// </summary>
        public static readonly DependencyProperty PatternProperty = DependencyProperty.Register("Pattern", typeof(System.String), typeof(Prirador.Sharepoint.Activities.CaptureAllText));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Pattern")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]
        public System.String Pattern
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.CaptureAllText.PatternProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CaptureAllText.PatternProperty, value);
            }
        }

        #endregion



        public CaptureAllText()
        {
            InitializeComponent();
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense vl = new VLicense();

            if (!vl.CheckLicense(this,executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }
            
            try
            {
                // Set only for the duration of Execute; the finally block clears it whether or not
                // matching throws.
                ExecutionContext = executionContext;
              
                ArrayList result = new ArrayList();

                // A null or empty value on either side skips matching and leaves result empty,
                // which also keeps null arguments away from Regex.Matches.
                if (!string.IsNullOrEmpty(InputText) && !string.IsNullOrEmpty(Pattern))
                {
                    // Only match.Value, the whole match, is kept, and capture groups are dropped;
                    // input a1b22c with pattern \d+ yields the list 1, 22.
                    MatchCollection matches = Regex.Matches(ProcessStringField(InputText), Pattern);
                    foreach (Match match in matches)
                    {
                        result.Add(match.Value);
                    }
                }

                // Assigned only after matching finishes, so an exception from Regex leaves
                // OutputResult as it was.
                OutputResult = result;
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

            // Returns Closed directly, so the activity completes within this single Execute call.
            return ActivityExecutionStatus.Closed;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "CaptureAllText";
        }
    }
}

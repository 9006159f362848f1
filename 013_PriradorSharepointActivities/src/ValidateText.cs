/*
 * Workflow activity that checks, after a license check, whether the whole of InputText, once
 * passed through ProcessStringField, is matched by Pattern, and stores the answer in
 * ValidationResult. A failed license check returns Closed before any work. When InputText or
 * Pattern is null or empty, ValidationResult is not assigned, so it keeps its earlier value, which
 * defaults to false. Regex errors are logged and rethrown, and ExecutionContext is set only while
 * the check runs.
 */
namespace Prirador.Sharepoint.Activities {
    using Prirador.Sharepoint.Activities.Permissions; 
    using System;
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Workflow.ComponentModel;
    using System.Workflow.ComponentModel.Compiler;
    using System.Workflow.ComponentModel.Serialization;
    using System.Workflow.Runtime;
    using Microsoft.SharePoint.WorkflowActions;
    using System.Diagnostics;
    using System.ComponentModel.DataAnnotations;
    using System.Text.RegularExpressions;
    using ZaltaVex.Licensing.v3;
    using Prirador.Sharepoint;
    /// <summary>
    /// Names SecureLicenseManager as the license provider for this type; Execute makes its own
    /// VLicense check before doing any work.
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public class ValidateText : Prirador.Sharepoint.Activities.BaseSharepointActivity {
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.ValidateText));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context {
            get {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(this.GetValue(Prirador.Sharepoint.Activities.ValidateText.__ContextProperty)));
            }
            set {
                this.SetValue(Prirador.Sharepoint.Activities.ValidateText.__ContextProperty, value);
            }
        }
        
        public static readonly DependencyProperty InputTextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("InputText", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ValidateText));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Input Text")]
        public string InputText {
            get
            {
                return ((string)(GetValue(Prirador.Sharepoint.Activities.ValidateText.InputTextProperty)));
            }
            set
            {
                SetValue(Prirador.Sharepoint.Activities.ValidateText.InputTextProperty, value);
            }
        }
        
        /// <summary>
        /// Defaults to false, which is what a workflow reads if the check is skipped for empty
        /// input or pattern.
        /// </summary>
        public static readonly DependencyProperty ValidationResultProperty = System.Workflow.ComponentModel.DependencyProperty.Register("ValidationResult", typeof(System.Boolean), typeof(Prirador.Sharepoint.Activities.ValidateText), new PropertyMetadata(false));

        [ValidationOption(ValidationOption.Required)]
        [DefaultValue(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        [Description("Validation Result")]
        public bool ValidationResult {
            get
            {
                return ((bool)(GetValue(Prirador.Sharepoint.Activities.ValidateText.ValidationResultProperty)));
            }
            set
            {
                SetValue(Prirador.Sharepoint.Activities.ValidateText.ValidationResultProperty, value);
            }
        }
        
        public static readonly DependencyProperty PatternProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Pattern", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ValidateText));
        
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        [Description("Pattern")]
        [Browsable(true)]
        public string Pattern
        {
            get
            {
                return ((string)(GetValue(Prirador.Sharepoint.Activities.ValidateText.PatternProperty)));
            }
            set
            {
                SetValue(Prirador.Sharepoint.Activities.ValidateText.PatternProperty, value);
            }
        }
        
        public ValidateText() {
            this.InitializeComponent();
        }
        
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext) {
            VLicense tLicenseManager = new VLicense();
            // Runs before ExecutionContext is set and outside the try block; on failure the method
            // returns Closed, leaving ValidationResult as it was, and logs nothing here.
            if (!tLicenseManager.CheckLicense(this, executionContext, true)) {
                return ActivityExecutionStatus.Closed;
            }
            try {
                this.ExecutionContext = executionContext;
                // An empty input is never tested, so even a pattern such as "^$" cannot set the
                // result to true.
                if (!String.IsNullOrEmpty(this.InputText) && !String.IsNullOrEmpty(this.Pattern)) {
                    // Only the input is processed; Pattern is used exactly as bound.
                    var text = this.ProcessStringField(this.InputText);
                    var match = Regex.Match(text, this.Pattern);
                    // Only the first, leftmost match is checked, and it must start at 0 and cover
                    // the whole text. With pattern "\d+", "123" gives true, while "123a" (match
                    // length 3, text length 4) and "a123" (match index 1) give false. With pattern
                    // "a|ab" on "ab", the first match is "a", so the result is false.
                    this.ValidationResult = match.Success && match.Index == 0 && match.Length == text.Length;
                }
            }
            catch (Exception ex) {
                this.LogException(ex);
                // Rethrown after logging, so an invalid pattern faults the workflow instead of
                // leaving a stale ValidationResult.
                throw;
            }
            finally {
                // Cleared on every path so the context is not kept after Execute returns.
                this.ExecutionContext = null;
            }
            return ActivityExecutionStatus.Closed;
        }

        [DebuggerNonUserCode]
        private void InitializeComponent() {
            this.Name = "ValidateText";
        }
    }
}

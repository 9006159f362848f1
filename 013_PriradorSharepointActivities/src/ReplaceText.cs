/*
 * Workflow activity that runs a regular-expression replacement: after a license check, it passes
 * InputText through ProcessStringField, replaces every match of Pattern with ReplacementText, and
 * stores the result in OutputText. A failed license check returns Closed before any work is done.
 * When InputText or Pattern is null or empty, OutputText is not assigned and keeps its earlier
 * value. Any other exception is logged and rethrown, and ExecutionContext is set only while the
 * work runs.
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
    /// Names SecureLicenseManager as the license provider for this activity type; Execute performs
    /// its own check through VLicense before any other work.
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public class ReplaceText : Prirador.Sharepoint.Activities.BaseSharepointActivity {
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.ReplaceText));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context {
            get {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(this.GetValue(Prirador.Sharepoint.Activities.ReplaceText.__ContextProperty)));
            }
            set {
                this.SetValue(Prirador.Sharepoint.Activities.ReplaceText.__ContextProperty, value);
            }
        }
        
        public static readonly DependencyProperty InputTextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("InputText", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ReplaceText));

        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Input Text")]
        [ValidationOption(ValidationOption.Required)]
        public string InputText {
            get
            {
                return ((string)(GetValue(Prirador.Sharepoint.Activities.ReplaceText.InputTextProperty)));
            }
            set
            {
                SetValue(Prirador.Sharepoint.Activities.ReplaceText.InputTextProperty, value);
            }
        }
        
        public static readonly DependencyProperty OutputTextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("OutputText", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ReplaceText));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Output Text")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string OutputText {
            get
            {
                return ((string)(GetValue(Prirador.Sharepoint.Activities.ReplaceText.OutputTextProperty)));
            }
            set
            {
                SetValue(Prirador.Sharepoint.Activities.ReplaceText.OutputTextProperty, value);
            }
        }
        
        public static readonly DependencyProperty PatternProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Pattern", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ReplaceText));

        [ValidationOption(ValidationOption.Required)]
        [Description("Pattern")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string Pattern {
            get
            {
                return ((string)(GetValue(Prirador.Sharepoint.Activities.ReplaceText.PatternProperty)));
            }
            set
            {
                SetValue(Prirador.Sharepoint.Activities.ReplaceText.PatternProperty, value);
            }
        }
        
        /// <summary>
        /// The metadata default is String.Empty, so an unset replacement deletes each match:
        /// pattern "\d" turns "a1b2" into "ab".
        /// </summary>
        public static readonly DependencyProperty ReplacementTextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("ReplacementText", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ReplaceText), new PropertyMetadata(String.Empty));

        [Description("Pattern")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue("")]
        public string ReplacementText {
            get
            {
                return ((string)(GetValue(Prirador.Sharepoint.Activities.ReplaceText.ReplacementTextProperty)));
            }
            set
            {
                SetValue(Prirador.Sharepoint.Activities.ReplaceText.ReplacementTextProperty, value);
            }
        }
		
		public ReplaceText() {
            this.InitializeComponent();
        }
        
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext) {
            VLicense tLicenseManager = new VLicense();
            // Checked before ExecutionContext is set and outside the try block. On failure the
            // method returns Closed at once, so OutputText stays unchanged and nothing is logged
            // here.
            if (!tLicenseManager.CheckLicense(this, executionContext, true)) {
                return ActivityExecutionStatus.Closed;
            }
            try {
                this.ExecutionContext = executionContext;
                // Only the input and the pattern are required; an empty ReplacementText is allowed
                // and simply removes the matches.
                if (!String.IsNullOrEmpty(this.InputText) && !String.IsNullOrEmpty(this.Pattern)) {
                    // Only the input goes through ProcessStringField; Pattern and ReplacementText
                    // are used exactly as bound.
                    var input = this.ProcessStringField(this.InputText);
                    // Regex.Replace replaces every match, and the replacement may use group
                    // references: pattern "(\w+)-(\w+)" with "$2-$1" turns "ab-cd" into "cd-ab".
                    // An invalid pattern throws ArgumentException, which is logged and rethrown
                    // below.
                    this.OutputText = Regex.Replace(input, this.Pattern, this.ReplacementText);
                }
            }
            catch (Exception ex) {
                this.LogException(ex);
                // Rethrown after logging, so a bad pattern faults the workflow rather than leaving
                // OutputText silently unchanged.
                throw;
            }
            finally {
                // Clears the context on every path so the activity does not keep it after
                // returning.
                this.ExecutionContext = null;
            }
            return ActivityExecutionStatus.Closed;
        }

        [DebuggerNonUserCode]
        private void InitializeComponent() {
            this.Name = "ReplaceText";
        }
    }
}

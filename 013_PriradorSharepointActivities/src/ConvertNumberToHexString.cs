/*
 * Converts a number to an uppercase hexadecimal string in OutputText. Execute runs a license check
 * and stops early if it fails. It then sets the base-class ExecutionContext, truncates InputNumber
 * to an int and formats it with the "X" specifier. Exceptions are logged and rethrown, and the
 * context is cleared in every case.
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
    public class ConvertNumberToHexString : BaseSharepointActivity
    {
        public ConvertNumberToHexString()
        {
            this.InitializeComponent();
        }

        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "ConvertNumberToHexString";
        }

        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.ConvertNumberToHexString));
        [ValidationOption(ValidationOption.Required), BrowsableAttribute(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), DescriptionAttribute("Current SharePoint Site")]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.ConvertNumberToHexString.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ConvertNumberToHexString.__ContextProperty, value);
            }
        }

        /// <summary>
        /// The value is stored as a double, but only its integer part reaches the output.
        /// </summary>
        public static readonly DependencyProperty InputNumberProperty = DependencyProperty.Register("InputNumber", typeof(double), typeof(ConvertNumberToHexString));

        /// <summary>
        /// Input Number
        /// </summary>
        [ValidationOption(ValidationOption.Required),
        Browsable(true),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
        Description("The input number")]
        public double InputNumber
        {
            get
            {
                return ((double)(base.GetValue(ConvertNumberToHexString.InputNumberProperty)));
            }
            set
            {
                base.SetValue(ConvertNumberToHexString.InputNumberProperty, value);
            }
        }

        public static readonly DependencyProperty OutputTextProperty = DependencyProperty.Register("OutputText", typeof(string), typeof(ConvertNumberToHexString));

        /// <summary>
        /// OutputText
        /// </summary>
        [ValidationOption(ValidationOption.Required),
        Browsable(true),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
        Description("Output Text")]
        public string OutputText
        {
            get
            {
                return ((string)(base.GetValue(ConvertNumberToHexString.OutputTextProperty)));
            }
            set
            {
                base.SetValue(ConvertNumberToHexString.OutputTextProperty, value);
            }
        }

        /// <summary>
        /// Always returns Closed. It returns early without setting OutputText when the license
        /// check fails.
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
                // The cast to int drops the fraction toward zero, and "X" adds no prefix or
                // padding: 255.9 becomes 255 and then "FF", 10 becomes "A", and -1 becomes
                // "FFFFFFFF" because negative ints are formatted as their 32-bit two's-complement
                // bits.
                this.ExecutionContext = executionContext;
                //... The Activity Logic ... 
                OutputText = ((int)InputNumber).ToString("X");
            }
            catch (Exception ex)
            {
                // Logged while ExecutionContext is still set; the finally block that clears it
                // runs afterwards.
                this.LogException(ex);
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

/*
 * Workflow activity that runs a PowerShell script supplied in the designer and copies a string the
 * script leaves behind into OutputResult. The script is wrapped between a statement that creates
 * $context as a PowerShellContext and a statement that emits $context. The script therefore
 * reports back by setting $context.Result. Execute checks the license and runs
 * RunWithElevatedPrivileges under SPSecurity elevation. That method invokes the wrapped script in
 * a new PowerShell instance and scans the output for the context object.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Runtime;
using System.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using Microsoft.SharePoint.Utilities;
using System.Data;
using Microsoft.SharePoint.Taxonomy;
using System.ServiceModel.Channels;
using ZaltaVex.Licensing.v3;
using System.Management.Automation;
using System.IO;

namespace Prirador.Sharepoint.Activities
{
	[LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class ExecutePowerShellScript: BaseSharepointActivity
    {
		/// <summary>
		/// Placed before every script. Its trailing semicolon ends the statement, so the user
		/// script can begin directly after it.
		/// </summary>
		private static string CREATE_CONTEXT_OBJECT_SCRIPT =
@"$context = new-object Prirador.Sharepoint.Activities.PowerShellContext;";

		/// <summary>
		/// Appended last so that the context object is the final item written to the pipeline.
		/// </summary>
		private static string RETURN_CONTEXT_OBJECT_SCRIPT =
@"$context;";

	    #region Dependency Properties
	    public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.ExecutePowerShellScript));

	     [ValidationOption(ValidationOption.Required)]
	    [Description("Current SharePoint Site")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		
	    public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
		{
			get
			{
				return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.ExecutePowerShellScript.__ContextProperty)));
			}
			set
			{
				base.SetValue(Prirador.Sharepoint.Activities.ExecutePowerShellScript.__ContextProperty, value);
			}
		}

		public static readonly DependencyProperty __ListIdProperty = DependencyProperty.Register("__ListId", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ExecutePowerShellScript));

		 [ValidationOption(ValidationOption.Required)]
		[Description("ID of the list we are working with")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		
		public System.String __ListId
		{
			get
			{
				return ((System.String)(base.GetValue(Prirador.Sharepoint.Activities.ExecutePowerShellScript.__ListIdProperty)));
			}
			set
			{
				base.SetValue(Prirador.Sharepoint.Activities.ExecutePowerShellScript.__ListIdProperty, value);
			}
		}

		public static readonly DependencyProperty __ListItemProperty = DependencyProperty.Register("__ListItem", typeof(System.Int32), typeof(Prirador.Sharepoint.Activities.ExecutePowerShellScript));

		 [ValidationOption(ValidationOption.Required)]
		[Description("ID of the list item we are working with")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		
		public System.Int32 __ListItem
		{
			get
			{
				return ((System.Int32)(base.GetValue(Prirador.Sharepoint.Activities.ExecutePowerShellScript.__ListItemProperty)));
			}
			set
			{
				base.SetValue(Prirador.Sharepoint.Activities.ExecutePowerShellScript.__ListItemProperty, value);
			}
		}

		/// <summary>
		/// Inserted verbatim between the two fixed snippets. Nothing separates it from the appended
		/// "$context;", so a last statement that doesn't end in a newline or semicolon is joined to
		/// that text.
		/// </summary>
		public static readonly DependencyProperty PowerShellScriptProperty = DependencyProperty.Register("PowerShellScript", typeof(string), typeof(Prirador.Sharepoint.Activities.ExecutePowerShellScript));

		 [ValidationOption(ValidationOption.Required)]
		[Description("PowerShell Script")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		
		public string PowerShellScript
		{
			get
			{
				return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ExecutePowerShellScript.PowerShellScriptProperty)));
			}
			set
			{
				base.SetValue(Prirador.Sharepoint.Activities.ExecutePowerShellScript.PowerShellScriptProperty, value);
			}
		}

		/// <summary>
		/// Set from the last PowerShellContext found in the script output. It is left unchanged
		/// when none appears, for example when the script assigns something else to $context.
		/// </summary>
		public static readonly DependencyProperty OutputResultProperty = DependencyProperty.Register("OutputResult", typeof(string), typeof(Prirador.Sharepoint.Activities.ExecutePowerShellScript));

		 [ValidationOption(ValidationOption.Required)]
		[Description("The output result")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		
		public string OutputResult
		{
			get
			{
				return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ExecutePowerShellScript.OutputResultProperty)));
			}
			set
			{
				base.SetValue(Prirador.Sharepoint.Activities.ExecutePowerShellScript.OutputResultProperty, value);
			}
		}

		
        #endregion

        public ExecutePowerShellScript()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Follows the same sequence as the conversion activity: license check, context handed
        /// over, elevated run, and context cleared in finally. Failures are traced, passed to
        /// LogException and rethrown.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense license = new VLicense();
            if (!license.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }

            try
            {
                ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(RunWithElevatedPrivileges);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                LogException(ex);
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }

            return base.Execute(executionContext);
        }

        /// <summary>
        /// Invoke returns everything the script writes to the pipeline, not only $context. Null
        /// entries and objects of other types are skipped, and when several PowerShellContext
        /// objects appear, each overwrites OutputResult, so the last one wins.
        /// </summary>
        private void RunWithElevatedPrivileges()
        {
			using (PowerShell script = PowerShell.Create())
			{
				script.AddScript(CREATE_CONTEXT_OBJECT_SCRIPT + PowerShellScript + RETURN_CONTEXT_OBJECT_SCRIPT);
				var results = script.Invoke();

				foreach (var result in results)
				{
					if (result != null)
					{
						if (result.BaseObject is Prirador.Sharepoint.Activities.PowerShellContext)
						{
							var powerShellContext = result.BaseObject as Prirador.Sharepoint.Activities.PowerShellContext;
							OutputResult = powerShellContext.Result;
						}
					}
				}
			}
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "ExecutePowerShellScript";
        }
    }

}

/*
 * Workflow activity that reads one public property of the current SPSite by name, through
 * reflection, and returns its text in PropertyValueVariable. UserProperty names the property, and
 * DoWork looks it up on the SPSite type and reads it from __Context.Site. The lookup throws when
 * no property has that name. The dependency properties are declared in this class itself, and
 * Execute performs the same license check before any work.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using ZaltaVex.Licensing.v3;

namespace Prirador.Sharepoint.Activities
{
	public class GetCurrentSiteInfo : BaseSharepointActivity
	{

		#region Constructors

		public GetCurrentSiteInfo()
		{
			InitializeComponent();
		}

        /// <summary>
        /// Current SharePoint Site
        /// </summary>
        public static System.Workflow.ComponentModel.DependencyProperty __ContextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(GetCurrentSiteInfo));
		/// <summary>
		/// __Context supplies the site that DoWork reads from, and validation marks it as required.
		/// </summary>
		[System.ComponentModel.Description("Context")]
		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(GetCurrentSiteInfo.__ContextProperty)));
            }
            set
            {
                base.SetValue(GetCurrentSiteInfo.__ContextProperty, value);
            }
        }

		/// <summary>
		/// Names a public instance property of SPSite, such as Url. Type.GetProperty matches this
		/// name case-sensitively.
		/// </summary>
		public static System.Workflow.ComponentModel.DependencyProperty UserPropertyProperty = System.Workflow.ComponentModel.DependencyProperty.Register("UserProperty", typeof(string), typeof(GetCurrentSiteInfo));
		[System.ComponentModel.Description("UserProperty")]
		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
		public string UserProperty
		{
			get
			{
				return ((string)(base.GetValue(GetCurrentSiteInfo.UserPropertyProperty)));
			}
			set
			{
				base.SetValue(GetCurrentSiteInfo.UserPropertyProperty, value);
			}
		}

		/// <summary>
		/// Receives the property value's ToString text, or an empty string when the value is null.
		/// </summary>
		public static System.Workflow.ComponentModel.DependencyProperty PropertyValueVariableProperty = System.Workflow.ComponentModel.DependencyProperty.Register("PropertyValueVariable", typeof(string), typeof(GetCurrentSiteInfo));
		[System.ComponentModel.Description("PropertyValueVariable")]
		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
		public string PropertyValueVariable
		{
			get
			{
				return ((string)(base.GetValue(GetCurrentSiteInfo.PropertyValueVariableProperty)));
			}
			set
			{
				base.SetValue(GetCurrentSiteInfo.PropertyValueVariableProperty, value);
			}
		}

		#endregion

		/// <summary>
		/// Unlike the URL and group activities, DoWork is called directly here rather than through
		/// SPSecurity.RunWithElevatedPrivileges.
		/// </summary>
		protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{

            VLicense license = new VLicense();
            if (!license.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;

			try
			{
				ExecutionContext = executionContext;
				DoWork();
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

		void DoWork()
		{

			// GetProperty returns null for an unknown name and throws ArgumentNullException when
			// UserProperty is null.
			PropertyInfo pi = typeof(SPSite).GetProperty(UserProperty);

			if (pi != null)
			{
				// The second argument is null because only non-indexed properties are read; an
				// indexed property would need index values.
				object value = pi.GetValue(__Context.Site, null);
				PropertyValueVariable = (value != null) ? value.ToString() : "";
			}
			else
			{
				// This exception reaches Execute's catch, which traces, logs and rethrows it, so a
				// misspelt property name fails the activity.
				throw new Exception(string.Format("Could not find property named \"{0}\"", UserProperty));
			}
		}

		/// <summary>
		/// Sets the activity's Name to WorkflowContextInfo. DebuggerNonUserCode makes the debugger
		/// step over this method.
		/// </summary>
		[DebuggerNonUserCode]
		private void InitializeComponent()
		{
			this.Name = "WorkflowContextInfo";
		}
	}
}

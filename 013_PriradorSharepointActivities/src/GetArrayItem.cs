/*
 * Workflow activity that copies the element at position Index of the ArrayList Array into
 * OutputValue. Execute checks the license first and keeps ExecutionContext set only while the
 * lookup runs.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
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
	[LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public partial class GetArrayItem : BaseSharepointActivity
	{

		#region Constructors

		public GetArrayItem()
		{
			InitializeComponent();
		}

		#endregion

		protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{
            VLicense license = new VLicense();
            if (!license.CheckLicense(this, executionContext, true)) 
                return ActivityExecutionStatus.Closed;
			
			try
			{
				ExecutionContext = executionContext;
                // A null Array, or an Index outside 0 to Count-1, throws here. The exception is
                // traced, logged and rethrown, so OutputValue keeps its previous value.
                OutputValue = Array[Index];
				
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
	}
}

/*
 * Workflow activity that turns the numeric Value into text with the .NET format string FormatText
 * and stores it in OutputText. Execute checks the license first, then sets ExecutionContext only
 * while DoWork runs and clears it in finally, even when formatting throws.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Compiler;
using ZaltaVex.Licensing.v3;


namespace Prirador.Sharepoint.Activities
{
	[LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public partial class FormatNumber : BaseSharepointActivity
	{

		public FormatNumber()
		{
			InitializeComponent();
		}

		protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{
            VLicense license = new VLicense();
            // A failed license check closes the activity without touching OutputText.
            if (!license.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;

			try
			{
				ExecutionContext = executionContext;
				DoWork();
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

			return ActivityExecutionStatus.Closed;
		}

		void DoWork()
		{

            // With NumberFormat 0 the double is cast to int first, which truncates toward zero:
            // Value 3.7 with FormatText "N0" gives "3". Any other NumberFormat formats the double
            // itself, so the same input gives "4".
            if (NumberFormat == 0)
            {
                OutputText = ((int)Value).ToString(FormatText);
            }
            else
            {
                OutputText = Value.ToString(FormatText);
            }
		}
	}
}

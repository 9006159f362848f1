/*
 * Checks the product license through LicenseManager and reports trial or expired status into a
 * running workflow. All three CheckLicense overloads share the same validation step: any exception
 * from Validate is traced and treated as having no license. When withAdd is false, the overloads
 * only return the validation result. When it is true, they also log trial or expiry messages,
 * either to the activity or to the workflow instance. Only the activity overload grants unlicensed
 * use until a fixed cutoff.
 */
using System;
using System.ComponentModel;
using System.Web;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowActions;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using ZaltaVex.Licensing.v3;
using System.Threading;
using System.Globalization;

namespace Prirador.Sharepoint.Activities
{
	/// <summary>
	/// This attribute tells LicenseManager.Validate which provider to consult when it is called
	/// with typeof(VLicense).
	/// </summary>
	[global::System.ComponentModel.LicenseProviderAttribute(typeof(global::ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public class VLicense
	{
		private readonly string product = "Prirador Workflow Activities Kit";
		private readonly string img = "/_layouts/images/Prirador.Calendar/attention.gif";
		private readonly string trialmessage = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to http://www.vendor.example.";
		private readonly string expiredmessage = "Your License of {0} is expired on the server {1}. Please visit http://www.vendor.example for product support and purchasing information. If you have a valid license and your system configuration has changed, please refer to the support section at http://www.vendor.example/blogs/support/pages/default.aspx. For the latest news and updates please go to http://www.vendor.example/blogs/updates/default.aspx.";

		/// <summary>
		/// Returns true for any license, or, when withAdd is set and no license is found, while the
		/// current time is before trialEnd. The context is stored on the activity first so that the
		/// LogInfoMessage calls below have it.
		/// </summary>
		public bool CheckLicense(BaseSharepointActivity activity, ActivityExecutionContext executionContext, bool withAdd)
		{
			if (activity == null)
				throw new ArgumentNullException("activity");
			activity.ExecutionContext = executionContext;

			SecureLicense license = null;
			try
			{
				// Because of the as cast, a validated license that is not a SecureLicense counts
				// the same as no license.
				license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
			}
			catch (Exception ex)
			{
				global::Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(ex.Message);
			}

			DateTime trialEnd = new DateTime(2015, 3, 9);
			bool notLicensed = license == null;
			// Without withAdd, no message is logged and the trialEnd grace period does not apply.
			if (!withAdd)
				return !notLicensed;

			if (notLicensed || license.IsTrial)
			{
				if (DateTime.Now < trialEnd)
				{
					// TimeSpan.Days truncates, so 10.9 days left is reported as "10 days".
					string daysLeft = (trialEnd - DateTime.Now).Days.ToString() + " days";
					activity.LogInfoMessage(string.Format(trialmessage, product, daysLeft));
				}
				else if (notLicensed)
				{
					// Reached only when there is no license after the cutoff; the local server
					// name goes into the message.
					activity.LogInfoMessage(string.Format(expiredmessage, product, SPServer.Local.Name));
				}
				else
				{
					// After the cutoff, a trial license reports the days left on its own first
					// time limit.
					string daysLeft = license.GetFirstTimeLimit().RemainingTime.Days.ToString() + " days";
					activity.LogInfoMessage(string.Format(trialmessage, product, daysLeft));
				}
			}
			// A trial license passes here even after the cutoff; an unlicensed install passes only
			// before it.
			return !notLicensed || DateTime.Now < trialEnd;
		}

		/// <summary>
		/// This overload has no cutoff grace period, and it logs its messages as errors against the
		/// workflow instance instead of against an activity.
		/// </summary>
		public bool CheckLicense(ActivityExecutionContext context, Guid workflowInstanceId, SequenceActivity activity, bool withAdd)
		{
			if (activity == null)
				throw new ArgumentNullException("activity");

			SecureLicense license = null;
			try
			{
				license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
			}
			catch (Exception ex)
			{
				global::Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(ex.Message);
			}

			bool notLicensed = license == null;
			if (!withAdd)
				return !notLicensed;

			if (notLicensed || license.IsTrial)
			{
				if (notLicensed)
				{
					string message = string.Format(expiredmessage, product, SPServer.Local.Name);
					BaseSharepointActivity.LogErrorToInstance(context, workflowInstanceId, message);
				}
				else
				{
					string daysLeft = license.GetFirstTimeLimit().RemainingTime.Days.ToString() + " days";
					string message = string.Format(trialmessage, product, daysLeft);
					BaseSharepointActivity.LogErrorToInstance(context, workflowInstanceId, message);
				}
			}
			return !notLicensed;
		}

		/// <summary>
		/// A quiet check that logs nothing beyond the trace written on a validation failure.
		/// </summary>
		public bool CheckLicense()
		{
			SecureLicense license = null;
			try
			{
				license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
			}
			catch (Exception ex)
			{
				global::Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(ex.Message);
			}
			return license != null;
		}
	}
}

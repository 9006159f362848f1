/*
 * Checks this component's license through the .NET LicenseManager, using the provider named in the
 * class attribute. CheckLicense() reports only whether validation returned a SecureLicense.
 * CheckLicense(PlaceHolder) returns true at once for an activated or unlocked license. Otherwise
 * it writes an HTML notice into a div at the top of the given placeholder: remaining time for a
 * trial, or an expiry text when validation failed. Exceptions thrown during validation are traced
 * and counted as no license.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using ZaltaVex.Licensing.v3;
using Prirador.Licensing.Helpers;

namespace Prirador.SharePoint.WorkflowScheduler
{
	/// <summary>
	/// LicenseManager.Validate reads this attribute to choose the provider that issues the license.
	/// </summary>
	[LicenseProvider(typeof(SecureLicenseManager))]
	public class VLicense
	{
		private readonly string product_name = "Prirador Workflow Scheduler";
		private readonly string _imagePath = "~/_layouts/15/images/Prirador.SharePoint.WorkflowScheduler/attention.gif";

		public bool CheckLicense(PlaceHolder ph)
		{
			SecureLicense secureLicense = null;

			try
			{
				// Validate throws LicenseException when no license can be granted. The catch turns
				// that, like any other failure, into a null license.
				secureLicense = (LicenseManager.Validate(typeof(VLicense), this)) as SecureLicense;
			}
			catch (Exception e)
			{
				PriradorTraceProvider.WriteLicensingTrace(e.Message);
			}

			bool isValid = (secureLicense != null);

			string message = String.Empty;

			// A license that is neither activated, unlocked nor trial keeps an empty message. The
			// notice box is still rendered and true is returned.
			if (isValid)
			{
				// Returns before any notice is rendered, so a fully licensed product shows
				// nothing.
				if (secureLicense.IsActivated || secureLicense.IsUnlocked)
				{
					return true;
				}
				else if (secureLicense.IsTrial)
				{
					//Evaluation mode
					TimeSpan evaluation = secureLicense.GetFirstTimeLimit().RemainingTime;

					// Under one full day, hours are shown instead: 0 days 5 hours gives "5 hours",
					// while 2 days 3 hours gives "2 days".
					string remTime = evaluation.Days == 0 ? evaluation.Hours + " hours" : evaluation.Days + " days";

					message = string.Format(evaluationNoticeFormat, product_name, remTime);
				}
			}
			else
			{
				message = string.Format(exprationNoticeFormat, product_name);
				isValid = false;
			}

			if (ph != null)
			{
				HtmlGenericControl divLicense;
				// An existing div is reused, so repeated calls on one placeholder replace the
				// notice rather than add a second one. A new div goes in at index 0 so it renders
				// first.
				if (ph.FindControl("divLicense") == null)
				{
					divLicense = new HtmlGenericControl("div");

					divLicense.ID = "divLicense";
					ph.Controls.AddAt(0, divLicense);
				}
				else
					divLicense = ph.FindControl("divLicense") as HtmlGenericControl;


				// The message is inserted as raw HTML because both notice formats contain anchors.
				// {1} is the attention image resolved to an app-relative URL.
				divLicense.InnerHtml = String.Format(
				   "<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>",
				   message, ph.Page.ResolveUrl(_imagePath));

			}

			return isValid;
		}

		public bool CheckLicense()
		{
			SecureLicense secureLicense = null;

			try
			{
				secureLicense = (LicenseManager.Validate(typeof(VLicense), this)) as SecureLicense;
			}
			catch (Exception e)
			{
				PriradorTraceProvider.WriteLicensingTrace(e.Message);
			}

			// Trial state and remaining time are not checked here, so a trial license also returns
			// true.
			return (secureLicense != null);
		}

		/// <summary>
		/// {0} receives the product name and {1} the remaining-time text built above.
		/// </summary>
		private readonly string evaluationNoticeFormat =
	 "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>http://www.vendor.example</a>.";
		private readonly string exprationNoticeFormat =
				"Your License of {0} is expired." +
				"<br />" +
				"Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/</a>" +
				"for product support and purchasing information." +
				"If you have a valid license and your system configuration has" +
				" changed,please refer to the support section at <a href='http://www.vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/support/pages/default.aspx</a>." +
				"<br />For the latest news and updates please go to <a href='http://www.vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/updates/default.aspx</a>.";
	}
}

/*
 * Decides whether the file downloader may run and builds the notice shown to users. A license is
 * looked up through LicenseManager, which uses the provider named in the LicenseProvider
 * attribute; without one, a fixed trial end date decides between a trial warning and an expiry
 * message. CheckLicense(PlaceHolder) also writes that notice into the page, while the
 * parameterless CheckLicense returns the same verdict and message as a tuple.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using ZaltaVex.Licensing.v3;
using Microsoft.SharePoint;
using Prirador.Licensing.Helpers;

namespace Prirador.SharePoint.FileDownloader
{
	[LicenseProvider(typeof(SecureLicenseManager))]
	public class VLicense
	{
		#region License Validation

		readonly string dy = "Prirador Bulk File Download";

		readonly string errorImageUrl = @"/_layouts/15/images/Prirador.SharePoint.FileDownloader/attention.gif";
		readonly string trialWarning = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='https://www.vendor.example'>https://www.vendor.example</a>.";
		readonly string licenseErrorMsg = @"Your License of {0} is expired.<br />Please visit <a href='https://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>https://www.vendor.example/</a>for product support and purchasing information.If you have a valid license and your system configuration has changed,please refer to the support section at <a href='https://blog.vendor.example' target='_blank' style='color:red;font-weight:bold;'>https://blog.vendor.example</a>.<br />For the latest news and updates please go to <a href='https://blog.vendor.example' target='_blank' style='color:red;font-weight:bold;'>https://blog.vendor.example</a>.";

		/// <summary>
		/// Both dates are fixed when the instance is created, so the trial check uses construction
		/// time, not call time.
		/// </summary>
		DateTime currentDate = DateTime.Now;
		DateTime trialEndDate = new DateTime(2023, 12, 19);

		public bool CheckLicense(PlaceHolder ph)
		{
			//This actually validates the license
			SecureLicense lic = null;
			try
			{
				// Validate throws when no license can be granted; the exception is only traced,
				// leaving lic null.
				lic = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
			}
			catch (System.Exception ex)
			{
				PriradorTraceProvider.WriteLicensingTrace(ex.Message);
			}
			bool upgrade = (lic != null);
			String licErrorMsg = String.Empty;

			if (!upgrade)
			{
				if (trialEndDate > currentDate)
				{
					TimeSpan remaining = trialEndDate - currentDate;
					// Days is truncated, so 2 days 5 hours shows as "2 days", while 0 days 7 hours
					// shows as "7 hours".
					string period = (remaining.Days == 0 ? remaining.Hours.ToString() + " hours" : remaining.Days.ToString() + " days");
					licErrorMsg = string.Format(trialWarning, dy, period);
					// Before the trial end the part stays usable, so the result is true along with
					// the warning.
					upgrade = true;
				}
				else
				{
					licErrorMsg = string.Format(licenseErrorMsg, dy);
				}
			}
			else
			{
				// Activated or unlocked licenses return at once, without writing any notice. A
				// license that is neither of these nor a trial still returns true, with an empty
				// message.
				if (lic.IsActivated || lic.IsUnlocked)
					return true;
				else if (lic.IsTrial)
				{
					TimeSpan ts = lic.GetFirstTimeLimit().RemainingTime;
					string s3 = ((int)ts.Days == 0 ? ((int)ts.Hours).ToString() + " hours" : ((int)ts.Days).ToString() + " days");
					licErrorMsg = string.Format(trialWarning, dy, s3);
				}

			}
			// A null placeholder skips the notice, and only the verdict is returned.
			if (ph != null)
			{

				HtmlGenericControl div = ph.FindControl("divLicense") as HtmlGenericControl;
				// Reusing the divLicense element keeps repeated calls from stacking notices; a new
				// one goes first in the placeholder.
				if (div == null)
				{
					div = new HtmlGenericControl("div");
					div.ID = "divLicense";
					ph.Controls.AddAt(0, div);
				}

				div.InnerHtml = String.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", licErrorMsg, ph.Page.ResolveUrl(errorImageUrl));
			}

			return upgrade;
		}

		internal SecureLicense ValidateLicense()
		{
			SecureLicense lic = null;
			try
			{
				lic = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
			}
			catch (System.Exception ex)
			{
				PriradorTraceProvider.WriteLicensingTrace(ex.Message);
			}
			return lic;
		}

		/// <summary>
		/// Same rules as the placeholder overload, using ValidateLicense, but the message is
		/// returned instead of rendered; activated or unlocked gives (true, "").
		/// </summary>
		public Tuple<bool, string> CheckLicense()
		{
			var lic = ValidateLicense();
			bool upgrade = (lic != null);
			string licErrorMsg = string.Empty;

			if (!upgrade)
			{
				if (trialEndDate > currentDate)
				{
					TimeSpan remaining = trialEndDate - currentDate;
					string period = (remaining.Days == 0 ? remaining.Hours.ToString() + " hours" : remaining.Days.ToString() + " days");
					licErrorMsg = string.Format(trialWarning, dy, period);
					upgrade = true;
				}
				else
				{
					licErrorMsg = string.Format(licenseErrorMsg, dy);
				}
			}
			else
			{
				if (lic.IsActivated || lic.IsUnlocked)
					return Tuple.Create(true, "");
				else if (lic.IsTrial)
				{
					TimeSpan ts = lic.GetFirstTimeLimit().RemainingTime;
					string s3 = ((int)ts.Days == 0 ? ((int)ts.Hours).ToString() + " hours" : ((int)ts.Days).ToString() + " days");
					licErrorMsg = string.Format(trialWarning, dy, s3);
				}
			}

			return Tuple.Create(upgrade, licErrorMsg);
		}

		#endregion
	}
}

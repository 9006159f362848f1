/*
 * Validates the product license through the .NET LicenseManager, using the provider named in the
 * class attribute. On request, it also injects an HTML notice into a web control when the license
 * is expired or a trial. Both CheckLicense overloads treat a validation exception as no license,
 * and they log only its message. The notice goes into a div with ID divLicense. That div is
 * inserted first inside a nested divLicCont control if one is found, or else first in the given
 * control. If lcb.FindControl already finds a divLicense, it is reused and its markup replaced.
 */
using System;
using System.ComponentModel;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.Gantt
{
	/// <summary>
	/// LicenseManager.Validate reads this attribute to choose the provider used to validate
	/// VLicense.
	/// </summary>
	[LicenseProvider(typeof(SecureLicenseManager))]
	public class VLicense
	{
		private readonly string ProductName = "Prirador HTML5 Gantt Chart";
		private readonly string ucNoLicense = "/_layouts/15/images/Prirador.SharePoint.Gantt/attention.gif";
		private readonly string strTrial = @"You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>http://www.vendor.example</a>.";
		private readonly string strNoLicense = @"Your License of {0} is expired.<br />Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/</a>" +
						 @"for product support and purchasing information." +
						 @"If you have a valid license and your system configuration has changed," +
						 @"please refer to the support section at <a href='http://www.vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>" +
						 @"http://www.vendor.example/blogs/support/pages/default.aspx</a>." +
						 @"<br />" +
						 "For the latest news and updates please go to " +
						 "<a href='http://www.vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>" +
						 "http://www.vendor.example/blogs/updates/default.aspx</a>.";

		/// <summary>
		/// Returns true whenever a license object was obtained, trial or not. withAdd only decides
		/// whether notice markup is written; with false, the control tree is left untouched.
		/// </summary>
		public bool CheckLicense(WebControl lcb, bool withAdd)
		{
			if (lcb == null)
				throw new ArgumentNullException("lcb");
			SecureLicense license = null;
			try
			{
				license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
			}
			catch (Exception ex)
			{
				Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(ex.Message);
			}
			bool licenseExpired = false;
			// A thrown validation and a result that is not a SecureLicense both leave license
			// null, and both count as expired.
			licenseExpired = license == null;

			if (!withAdd)
				return !licenseExpired;

			// The || short-circuits, so license is non-null whenever IsTrial is read.
			if (licenseExpired || license.IsTrial)
			{
				if (lcb != null)
				{
					HtmlGenericControl divLicense;
					Control divLicCont = null;
					// The search starts from each direct child rather than from lcb itself, and
					// the first match in child order wins.
					foreach (Control ctrl in lcb.Controls)
					{
						divLicCont = FindControlRecursive("divLicCont", ctrl);
						if (divLicCont != null)
							break;
					}
					if (lcb.FindControl("divLicense") == null)
					{
						divLicense = new HtmlGenericControl("div");
						divLicense.ID = "divLicense";
						if (divLicCont != null)
							divLicCont.Controls.AddAt(0, divLicense);
						else
							lcb.Controls.AddAt(0, divLicense);
					}
					else
						divLicense = lcb.FindControl("divLicense") as HtmlGenericControl;
					if (licenseExpired)
					{
						string strLicense = strNoLicense;
						strLicense = string.Format(strLicense, ProductName);
						divLicense.InnerHtml = string.Format("<div id='spanPriradorLicense'>" +
							"<div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'>" +
							"<table width='90%' style='background-color:#ffffe1;'><tr>" +
							"<td style='padding:3px;'><img alt='' border='0' src='{1}' />" +
							"</td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", strLicense, ucNoLicense);
					}
					else
					{
						// Only whole days are shown: 2 days 23 hours prints "2 days", and anything
						// under a day prints "0 days".
						TimeSpan timeLeft = license.GetFirstTimeLimit().RemainingTime;
						string timeString = timeLeft.Days.ToString() + " days";
						string strLicense = strTrial;
						strLicense = string.Format(strLicense, ProductName, timeString);
						divLicense.InnerHtml = string.Format("<div id='spanPriradorLicense'>" +
							"<div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'>" +
							"<table width='90%' style='background-color:#ffffe1;'><tr>" +
							"<td style='padding:3px;'><img alt='' border='0' src='{1}' />" +
							"</td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", strLicense, ucNoLicense);
					}
				}
			}
			// A trial still counts as valid, so the caller keeps its UI visible beside the trial
			// notice.
			return !licenseExpired;
		}

		public bool CheckLicense()
		{
			SecureLicense license = null;
			try
			{
				license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
			}
			catch (Exception ex)
			{
				Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(ex.Message);
			}
			return license != null;
		}

		/// <summary>
		/// Depth-first: it first tries parent's own FindControl, then recurses into each child in
		/// order. It returns the first hit, or null if nothing matches.
		/// </summary>
		internal Control FindControlRecursive(string controlID, Control parent)
		{
			Control fnd = parent.FindControl(controlID);
			if (fnd == null)
			{
				foreach (Control ctrl in parent.Controls)
				{
					fnd = FindControlRecursive(controlID, ctrl);
					if (fnd != null)
						break;
				}
			}
			return fnd;
		}
	}
}

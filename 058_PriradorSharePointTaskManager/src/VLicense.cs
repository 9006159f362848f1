/*
 * Checks the component's license through the .NET LicenseManager and reports whether a license
 * object came back. LicenseManager uses the provider named on the class. The placeholder overload
 * also formats a trial or expiry message from the template fields below. It writes that message
 * into a single div placed first in the placeholder, and later calls reuse the same div. The
 * parameterless overload returns only the validation result and builds no markup.
 */
using System;
using System.ComponentModel;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.TaskManager
{
	/// <summary>
	/// LicenseManager.Validate reads this attribute to choose the provider that grants or refuses
	/// the license.
	/// </summary>
	[LicenseProvider(typeof (SecureLicenseManager))]
	public class VLicense
	{
		private readonly string componentName = "Prirador Silverlight Gantt View";
		private readonly string expiredImg = "~/_layouts/15/images/Prirador.SharePoint.TaskManager/attention.gif";
		/// <summary>
		/// Template takes the component name as {0} and the remaining time text as {1}.
		/// </summary>
		private readonly string htmlTrial = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.productvendor.example'>http://www.productvendor.example</a>.";
		/// <summary>
		/// Template takes only the component name as {0}.
		/// </summary>
		private readonly string htmlWrong = "Your License of {0} is expired.<br />Please visit <a href='http://www.productvendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.productvendor.example/</a>for product support and purchasing information.If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.productvendor.example/getsupport' target='_blank' style='color:red;font-weight:bold;'>http://www.productvendor.example/getsupport</a>.<br />For the latest news and updates please go to <a href='http://www.productvendor.example/news' target='_blank' style='color:red;font-weight:bold;'>http://www.productvendor.example/news</a>.";
	

		#region public methods
		public bool CheckLicense(System.Web.UI.WebControls.PlaceHolder ph)
		{
			SecureLicense license = null;
			try
			{
				// A failed validation is caught and traced, leaving license null, so the method
				// reports unlicensed instead of throwing.
				license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
			}
			catch (Exception ex)
			{
				Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(ex.Message);
			}

			bool isLicensed = license != null;
			string htmlContent = string.Empty;

			if (!isLicensed)
			{
				htmlContent = string.Format(htmlWrong, componentName);
				isLicensed = false;
			}
			else if (license.IsUnlocked || license.IsActivated)
			{
				// An unlocked or activated license returns here, before the placeholder is
				// touched, so no banner is shown.
				return true;
			}
			else if (license.IsTrial)
			{
				// Remaining trial time shows as whole days, falling back to hours under one day: 2
				// days 5 hours prints "2 days", and 0 days 7 hours prints "7 hours".
				TimeSpan validTime = license.GetFirstTimeLimit().RemainingTime;
				string timeString = validTime.Days != 0
										? (validTime.Days + " days")
										: validTime.Hours + " hours";
				htmlContent = string.Format(htmlTrial, componentName, timeString);
			}

			if (ph != null)
			{
				System.Web.UI.HtmlControls.HtmlGenericControl spanPriradorLicense = null;
				// The fixed ID divLicense lets repeated calls on one placeholder update a single
				// banner instead of stacking new ones; AddAt(0) puts a new banner first.
				if (ph.FindControl("divLicense") == null)
				{
					spanPriradorLicense = new System.Web.UI.HtmlControls.HtmlGenericControl("div");
					spanPriradorLicense.ID = "divLicense";
					ph.Controls.AddAt(0, spanPriradorLicense);
				}
				else
				{
					spanPriradorLicense = ph.FindControl("divLicense") as System.Web.UI.HtmlControls.HtmlGenericControl;
				}

				// The message fills {0} and the icon path fills {1}; ResolveUrl turns the ~
				// app-relative path into one the browser can load.
				spanPriradorLicense.InnerHtml = string.Format(@"<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", htmlContent, ph.Page.ResolveUrl(expiredImg));
			}

			// A trial license still returns true here, after its banner is written; a failed
			// validation returns false.
			return isLicensed;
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
		#endregion
	}
}

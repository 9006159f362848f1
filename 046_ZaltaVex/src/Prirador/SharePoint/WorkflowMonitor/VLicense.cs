/*
 * Checks the product licence through LicenseManager.Validate, using the provider type named in the
 * attribute, and can render a notice into a placeholder. The parameterless check only reports
 * whether validation returned a SecureLicense. The placeholder overload accepts a missing licence
 * while a fixed cutoff date is still ahead and shows the remaining time, shows an expiry message
 * after that, and shows the remaining trial time for trial licences.
 */
using System;
using System.ComponentModel;
using ZaltaVex.Licensing.v3;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using Prirador.Licensing.Helpers;

namespace Prirador.SharePoint.WorkflowMonitor
{
	/// <summary>
	/// Validation goes through the ZaltaVex SecureLicenseManager, registered as this type's licence
	/// provider.
	/// </summary>
	[LicenseProvider(typeof(SecureLicenseManager))]
	public class VLicense
	{
		#region Constants
		private readonly string ProductName = "Prirador Workflow Monitor";
		private readonly string AttentionIcoPath = "~/_layouts/15/images/Prirador.WorkflowMonitor/attention.gif";
		private readonly string TrialMessage = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>http://www.vendor.example</a>.";
		private readonly string ExpiredMessage = "Your License of {0} is expired.<br />Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/</a>for product support and purchasing information.If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/support/pages/default.aspx</a>.<br />For the latest news and updates please go to <a href='http://www.vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/updates/default.aspx</a>."; 
		#endregion

		/// <summary>
		/// Both dates are fixed when the instance is created, so a long-lived instance keeps
		/// comparing against its creation time.
		/// </summary>
		DateTime dateNow = DateTime.Now;
		DateTime dateExpired = new DateTime(2016, 12, 14);

		public bool CheckLicense()
		{
			SecureLicense lic = null;
			try
			{
				// Exceptions from validation are traced and treated as no licence, so the method
				// returns false instead of throwing.
				lic = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
			}
			catch (Exception ex)
			{
				PriradorTraceProvider.WriteLicensingTrace(ex.Message);
			}

			return (lic != null);
		}

		public bool CheckLicense(PlaceHolder ph)
		{
			SecureLicense lic = null;
			try
			{
				lic = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
			}
			catch (Exception ex)
			{
				PriradorTraceProvider.WriteLicensingTrace(ex.Message);
			}

			bool valid = (lic != null);
			string message = string.Empty;
			if (!valid)
			{
				if (dateExpired > dateNow)
				{
					TimeSpan tspan = dateExpired - dateNow;
					// Example: 3 days 5 hours left gives "3 days", while 0 days 5 hours gives "5
					// hours".
					string timeLeft = tspan.Days != 0 ? tspan.Days + " days" : tspan.Hours + " hours";
					message = string.Format(TrialMessage, ProductName, timeLeft);
					valid = true;
				}
				else
				{
					message = string.Format(ExpiredMessage, ProductName);
					valid = false;
				}
			}
			else
			{
				// Activated or unlocked licences return true here, before the placeholder code, so
				// no notice is written for them.
				if (lic.IsActivated || lic.IsUnlocked)
					return true;
				// A licence that is neither activated, unlocked nor trial keeps an empty message,
				// and the empty notice box is still written below.
				if (lic.IsTrial)
				{
					TimeSpan tspan = lic.GetFirstTimeLimit().RemainingTime;
					string timeLeft = tspan.Days != 0 ? tspan.Days + " days" : tspan.Hours + " hours";
					message = string.Format(TrialMessage, ProductName, timeLeft);
				}
			}

			if (ph != null)
			{
				HtmlGenericControl div;
				// An existing divLicense is reused, so repeated calls replace its content instead
				// of adding another box; a new div goes in at index 0 so it shows first.
				if(ph.FindControl("divLicense") == null)
				{
					div = new HtmlGenericControl("div");
					div.ID = "divLicense";
					ph.Controls.AddAt(0, div);
				}
				else
				{
					div = ph.FindControl("divLicense") as HtmlGenericControl;
				}
				
				// {0} takes the message as raw HTML, because it contains links, and {1} takes the
				// icon URL resolved against the page.
				div.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'>" +
					"<blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'>" +
					"<table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td>" +
					"<td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table>" +
                    "</blockquote></div></div>", message, ph.Page.ResolveUrl(AttentionIcoPath));
			}

			return valid;
		}
	}
}

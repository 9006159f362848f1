/*
 * Validates the product license through LicenseManager with the provider named in the attribute,
 * and can add a banner to a layouts page about a trial or missing license. Both CheckLicense
 * overloads return true exactly when validation yields a SecureLicense. Validation exceptions are
 * traced and not rethrown. FindControlRecursive finds the container the banner goes into.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using ZaltaVex.Licensing.v3;
using Microsoft.SharePoint;
using System.ComponentModel;
using Microsoft.SharePoint.WebControls;
using Prirador.Licensing.Helpers;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;


namespace Prirador.SharePoint.UserRedirect
{
	[LicenseProviderAttribute(typeof(SecureLicenseManager))]
	public class VLicense
	{
		readonly string productName = "Prirador User Redirect";
		readonly string attentionIcon = "/_layouts/15/images/PriradorUserRedirect/attention.gif";
		readonly string expirationMessageTemplate = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.product-vendor.example'>http://www.product-vendor.example</a>.";
		readonly string invalidMessageTemplate = "Your License of {0} is expired.<br />Please visit <a href='http://www.product-vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/</a>for product support and purchasing information.If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.product-vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/blogs/support/pages/default.aspx</a>.<br />For the latest news and updates please go to <a href='http://www.product-vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/blogs/updates/default.aspx</a>.";

		public bool CheckLicense(LayoutsPageBase lcb, bool withAdd)
		{
			if(lcb == null)
				throw new ArgumentNullException("lcb");
			// Create instance for check license
			// and any class instance checking for licence
			// It must be done in each page load

			SecureLicense secureLicense = null;
			try
			{
				// If Validate throws, the catch leaves secureLicense null, which counts as no
				// license.
				secureLicense =
					LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;

			}
			catch(Exception ex)
			{
				PriradorTraceProvider.WriteLicensingTrace(ex.Message);
			}

			bool noLicense = secureLicense == null;
			// Without withAdd, only the result is returned and the page is left unchanged.
			if(!withAdd)
				return !noLicense;


			// A banner is shown for a missing or trial license. A full license adds nothing to the
			// page.
			if(noLicense || secureLicense.IsTrial == true)
			{

				if(lcb != null)
				{
					HtmlGenericControl hgControl;
					Control divLicenseContainer = null;
					// The subtree of each top-level control is searched for "divLicCont", and the
					// first hit is used. With no hit, the banner goes first in the page's own
					// controls.
					foreach(Control ctrl in lcb.Controls)
					{
						divLicenseContainer = FindControlRecursive("divLicCont", ctrl);
						if(divLicenseContainer != null)
							break;
					}
					// An existing "divLicense" is reused, so a repeated call on the same page
					// replaces its HTML rather than adding a second banner.
					if(lcb.FindControl("divLicense") == null)
					{
						hgControl = new HtmlGenericControl("div");
						hgControl.ID = "divLicense";
						if(divLicenseContainer != null)
							divLicenseContainer.Controls.AddAt(0, hgControl);
						else
							lcb.Controls.AddAt(0, hgControl);
					}
					else
					{
						hgControl = lcb.FindControl("divLicense") as HtmlGenericControl;
					}
					{
						string innerHtml;
						if(noLicense)
						{
							innerHtml = String.Format(invalidMessageTemplate, productName);
						}
						else
						{
							// Days come from the remaining time of the first time limit and are
							// truncated: 2 days 20 hours shows as "2 days".
							var daysLeft = secureLicense.GetFirstTimeLimit().RemainingTime;
							var trialMessageHead = daysLeft.Days + " days";
							string trialMessage = String.Format(expirationMessageTemplate, productName, trialMessageHead);
							innerHtml = trialMessage;
						}
						hgControl.InnerHtml = "<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'>" +
											  "<blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='" +
											  attentionIcon +
											  "' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>" +
											  innerHtml + "</td></tr></table></blockquote>" +
											  "</div></div>";
					}
				}
			}
			return !noLicense;
		}

		public bool CheckLicense()
		{
			SecureLicense secureLicense = null;
			try
			{
				secureLicense =
					LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;

			}
			catch(Exception ex)
			{
				TraceHelper.TraceMessage(ex.Message);
			}

			return !(secureLicense == null);

		}

		/// <summary>
		/// Depth-first search: FindControl on ctrl runs first, then each child is searched in
		/// order. Returns the first match, or null.
		/// </summary>
		internal Control FindControlRecursive(string id, Control ctrl)
		{
			Control res = ctrl.FindControl(id);
			if(res == null)
				foreach(Control ctrl2 in ctrl.Controls)
				{
					res = FindControlRecursive(id, ctrl2);
					if(res != null)
						break;
				}
			return res;
		}
	}
}

/*
 * Validates the product license through System.ComponentModel.LicenseManager, which uses the
 * provider from the licensing library named in the attribute on VLicense. CheckLicense(lcb,
 * withAdd) stores the validated license on the web part and, when withAdd is true and the license
 * is missing or a trial, puts a notice in a "divLicense" div at the top of the part. The
 * parameterless overload only reports whether a license was decoded. Validation exceptions are
 * traced and treated as no license.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.ADConfigFeature
{
	[LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public class VLicense
	{
		/// <summary>
		/// Returns false whenever withAdd is false. Otherwise it returns true only when the part
		/// has no license and the trial period has ended; a trial or a full license gives false.
		/// </summary>
		public bool CheckLicense(BaseWebPart lcb, bool withAdd)
		{
            if (lcb == null)
                throw new ArgumentNullException("lcb");

            ZaltaVex.Licensing.v3.SecureLicense decoded_ = null;
            try
            {
                // The as-cast gives null for a license of another type. If validation throws,
                // lcb.License is not assigned and keeps its earlier value, and isTrial below is
                // computed from that value.
                decoded_ = (LicenseManager.Validate(typeof(VLicense), this) as ZaltaVex.Licensing.v3.SecureLicense);
                lcb.License = decoded_;
            }
            catch (Exception ex)
            {
                TraceHelper.TraceMessage(ex.Message);
            }

			bool isTrial=(lcb.License==null);
            if (withAdd == false)
            {
                return false;
            }
            if (isTrial || ((ZaltaVex.Licensing.v3.SecureLicense)lcb.License).IsTrial)				
			{
                HtmlGenericControl div;
                // An existing div is reused so repeated calls do not add a second notice; a new
                // one goes in at index 0 so it renders first.
                if (lcb.FindControl("divLicense") == null)
                {
                    div = new HtmlGenericControl("div");
                    div.ID = "divLicense";
                    lcb.Controls.AddAt(0, div);
                }
                else
                    div = lcb.FindControl("divLicense") as HtmlGenericControl;



                // startDate is captured when this VLicense is constructed. With 3 days 5 hours
                // left the text says "3 days"; with 0 days 7 hours it says "7 hours".
                if (endDate > startDate)
                {
                    TimeSpan left = endDate - startDate;

                    string str = left.Days == 0 ? left.Hours.ToString() + " hours" : left.Days.ToString() + " days";
                    div.InnerHtml = String.Format(strTrialLicensed, "Prirador Active Directory User Service for SharePoint 2016", str);

                    // Reset so the caller treats the part as usable while the trial period lasts.
                    isTrial = false;
                }
                else
                {

                    // After the period, a missing license shows LicenseNotFound and returns true,
                    // while a trial license shows TrialWarning and returns false.
                    if (isTrial)
                    {
                        // {0} is the localized message and {1} the warning image URL, resolved
                        // against the application root.
                        div.InnerHtml =
                    String.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>",
                    LicenseHelper.GetLocalizedResource("LicenseNotFound"), lcb.Page.ResolveUrl("~/_layouts/15/images/ADConfigFeature/attention.gif"));
                    }
                    else
                    {
                        div.InnerHtml =
                    String.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>",
                    LicenseHelper.GetLocalizedResource("TrialWarning"), lcb.Page.ResolveUrl("~/_layouts/15/images/ADConfigFeature/attention.gif"));
                    }
                }

			}
			return isTrial;
		}

        /// <summary>
        /// Set per instance, so each new VLicense, such as the one LicenseHelper.CheckLicense
        /// creates, compares against the current time.
        /// </summary>
        private DateTime startDate = DateTime.Now;
        private DateTime endDate = new DateTime(2023, 12, 15);
        private readonly string strTrialLicensed = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='https://www.product-vendor.example'>https://www.product-vendor.example</a>.";

        public bool CheckLicense()
        {
            ZaltaVex.Licensing.v3.SecureLicense decoded_ = null;
            try
            {
                // Gives true for any decoded SecureLicense, trial ones included; exceptions are
                // traced and give false.
                decoded_ = (LicenseManager.Validate(typeof(VLicense), this) as ZaltaVex.Licensing.v3.SecureLicense);
            }
            catch (Exception ex)
            {
                TraceHelper.TraceMessage(ex.Message);
            }
            return decoded_ != null;
        }
	}
}

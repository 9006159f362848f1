/*
 * Validates a product license through the .NET LicenseManager with a secure license provider, and
 * can render a notice into a page placeholder. CheckLicense with a placeholder returns whether a
 * license was obtained. When a placeholder is given, it writes or replaces a single "divLicense"
 * block at the top of that placeholder with an expiry or remaining-time message. The parameterless
 * overload only reports whether validation produced a license. In both overloads, validation
 * exceptions are logged and count as having no license.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using ZaltaVex.Licensing.v3;


namespace Prirador.ImageGallery
{
    /// <summary>
    /// LicenseManager.Validate reads this attribute to pick the provider that checks licenses for
    /// this type.
    /// </summary>
    [LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense
    {
        public bool CheckLicense(PlaceHolder ph)
        {
            SecureLicense license = null;
            try
            {
                // Validate throws when no valid license is granted, and the as cast yields null
                // when the provider returns another License type; both paths lead to result being
                // false.
                license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception exc)
            {
                DiagnosticsLogger.Log(exc.Message);
            }
            bool result = license != null;
            string TrialMessage = String.Empty;
            if (!result)
            {
                TrialMessage = string.Format(IsExpireMsg, LicenseFor);
                result = false;
            }
            else
            {
                // Trial licenses return true at once, before the placeholder is touched, so no
                // notice is drawn for them.
                if (license.IsTrial)
                {
                    return true;
                }
                // Shows days when at least one remaining day is reported, otherwise hours: 3 days
                // 5 hours gives "3 days", and 0 days 7 hours gives "7 hours". A license that is
                // neither trial nor activated leaves the message empty, but an empty notice is
                // still rendered when a placeholder is given.
                if (license.IsActivated)
                {
                    TimeSpan timeLeft = license.GetFirstTimeLimit().RemainingTime;
                    string span = (timeLeft.Days != 0) ? timeLeft.Days.ToString() + " days" : timeLeft.Hours.ToString() + " hours";
                    TrialMessage = string.Format(TrialLabel, LicenseFor, span);
                }
            }

            if (ph != null)
            {
                HtmlGenericControl divcontainer;
                // Reusing an existing div keeps repeated calls on the same page to one notice
                // instead of stacking them; AddAt(0) places a new one first in the placeholder.
                if (ph.FindControl("divLicense") == null)
                {
                    divcontainer = new HtmlGenericControl("div");
                    divcontainer.ID = "divLicense";
                    ph.Controls.AddAt(0, divcontainer);
                }
                else
                {
                    divcontainer = ph.FindControl("divLicense") as HtmlGenericControl;
                }
                // The message goes in as raw HTML because the format strings carry anchor markup;
                // the icon path is resolved from "~" against the application root.
                divcontainer.InnerHtml = "<div id='spanPriradorLicense'>" +
                        "<div style='background-color:#ffffe1;padding:5px;'>" +
                            "<blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'>" +
                                "<table width='90%' style='background-color:#ffffe1;'>" +
                                "<tr>" +
                                "<td style='padding:3px;'><img alt='' border='0' src='" + ph.Page.ResolveUrl(AlertIconUrl) + "' /></td>" +
                                "<td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>" +
                                    TrialMessage +
                                "</td>" +
                                "</tr>" +
                                "</table>" +
                            "</blockquote>" +
                        "</div>" +
                    "</div>";
            }
            return result;
        }

        public bool CheckLicense()
        {
            SecureLicense license = null;
            try
            {
                license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception exc)
            {
                DiagnosticsLogger.Log(exc.Message);
            }
            bool result = license != null;
            return result;

        }

        /// <summary>
        /// IsExpireMsg takes the product name as {0}; TrialLabel takes the product name as {0} and
        /// the day or hour text as {1}.
        /// </summary>
        readonly string LicenseFor = "Prirador Thumbnail View";
        readonly string AlertIconUrl = "~/_layouts/15/images/Prirador.ImageGallery/attention.gif";
        readonly string TrialLabel = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>http://www.vendor.example</a>.";
        readonly string IsExpireMsg = "Your License of {0} is expired." +
                    "<br />Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/</a>for product support and purchasing information." +
                    "If you have a valid license and your system configuration has changed,please refer to the support section at " +
                    "<a href='http://www.vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/support/pages/default.aspx</a>." +
                    "<br />For the latest news and updates please go to " +
                    "<a href='http://www.vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/updates/default.aspx</a>.";
    }
}

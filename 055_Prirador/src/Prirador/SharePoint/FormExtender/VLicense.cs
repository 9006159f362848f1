using System;
using System.ComponentModel;
using System.Web.UI.WebControls;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.FormExtender
{
    /// <summary>
    /// The Form Extender's licence check (in no folder; written as 058's): validates, keeps the licence on the user control
    /// (a null licence turns the client extender off) and puts the trial or expired notice into the literal.
    /// </summary>
    [LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense
    {
        private readonly string componentName = "Prirador List Form Extender";
        private readonly string expiredImg = "~/_layouts/15/images/PriradorFormExtender/attention.gif";
        private readonly string htmlTrial = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.productvendor.example'>http://www.productvendor.example</a>.";
        private readonly string htmlWrong = "Your License of {0} is expired.<br />Please visit <a href='http://www.productvendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.productvendor.example/</a> for product support and purchasing information.";

        /// <summary>
        /// The check the licence manager (051) runs by reflection when it registers the product
        /// (its Products.xml names this class): the result only, no control touched.
        /// </summary>
        public bool CheckLicense()
        {
            try
            {
                return LicenseManager.Validate(typeof(VLicense), this) is SecureLicense;
            }
            catch (Exception ex)
            {
                Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(ex.Message);
                return false;
            }
        }

        public bool CheckLicense(PriradorFormExtenderUserControl control, Literal message)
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
            control.License = license;
            string html;
            if (license == null)
                html = string.Format(htmlWrong, componentName);
            else if (license.IsUnlocked || license.IsActivated)
                return true;
            else
            {
                TimeSpan left = license.GetFirstTimeLimit().RemainingTime;
                html = string.Format(htmlTrial, componentName, left.Days != 0 ? left.Days + " days" : left.Hours + " hours");
            }
            message.Text = string.Format(@"<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", html, control.ResolveUrl(expiredImg));
            return license != null;
        }
    }
}

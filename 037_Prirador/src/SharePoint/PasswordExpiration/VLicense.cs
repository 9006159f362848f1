/*
 * Checks the product licence through the .NET LicenseManager, which the LicenseProvider attribute
 * routes to SecureLicenseManager. The result becomes either a red notice in a page placeholder or
 * a LicenseDto. Any exception during validation is traced and then treated as having no licence.
 */
using System;
using System.ComponentModel;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Prirador.Licensing.Helpers;
using Prirador.SharePoint.PasswordExpiration.Dto;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.PasswordExpiration
{
    /// <summary>
    /// Password Expiration's licence check, written after 020's VLicense: LicenseManager.Validate for this
    /// type goes through the ZaltaVex SecureLicenseManager. Unlicensed, the notice goes into the placeholder.
    /// </summary>
    [LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense
    {
        readonly string ProductName = "Prirador Password Expiration";
        readonly string TrialMessage = "You are using Trial Version of {0}. It's valid within {1}.";
        readonly string ExpiredMessage = "Your License of {0} is expired.";

        SecureLicense Validate()
        {
            try
            {
                // Gives null both when validation throws and when the licence returned is not a
                // SecureLicense.
                return LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
                return null;
            }
        }

        public bool CheckLicense(PlaceHolder ph)
        {
            // Activated or unlocked returns true and adds nothing. Otherwise a notice is added,
            // and the result is true only for a trial. No licence and a non-trial licence both
            // show the expired text and return false.
            SecureLicense lic = Validate();
            string messages;
            if (lic == null)
                messages = string.Format(ExpiredMessage, ProductName);
            else if (lic.IsActivated || lic.IsUnlocked)
                return true;
            else if (lic.IsTrial)
            {
                TimeSpan left = lic.GetFirstTimeLimit().RemainingTime;
                // Whole days are shown when there are any, otherwise hours: 3 days 5 hours shows
                // "3 days", and 0 days 7 hours shows "7 hours".
                messages = string.Format(TrialMessage, ProductName, left.Days != 0 ? left.Days + " days" : left.Hours + " hours");
            }
            else
                messages = string.Format(ExpiredMessage, ProductName);
            ph.Controls.Add(new HtmlGenericControl("div") { ID = "divLicense", InnerHtml = "<div id='spanPriradorLicense' style='color:red'>" + messages + "</div>" });
            return lic != null && lic.IsTrial;
        }

        public LicenseDto GetLicense()
        {
            SecureLicense lic = Validate();
            // Message is empty for any licence that validated. The flags are copied only when a
            // licence exists, and Ticks only for a trial, so otherwise they keep their defaults.
            var dto = new LicenseDto { Message = lic == null ? string.Format(ExpiredMessage, ProductName) : string.Empty };
            if (lic != null)
            {
                dto.IsActivated = lic.IsActivated;
                dto.IsUnlocked = lic.IsUnlocked;
                dto.IsTrial = lic.IsTrial;
                if (lic.IsTrial)
                    dto.Ticks = lic.GetFirstTimeLimit().RemainingTime.Ticks;
            }
            return dto;
        }
    }
}

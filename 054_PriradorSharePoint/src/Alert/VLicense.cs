using System;
using System.ComponentModel;
using Microsoft.SharePoint;
using Prirador.SharePoint.AlertWebPart.Services;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.Alert
{
    /// <summary>
    /// The licence check of the SPFx service, as 058's VLicense makes it (nowhere for this product): the
    /// runtime validates this type; a refusal leaves Validate false with the reason in Message.
    /// </summary>
    [LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense
    {
        /// <summary>
        /// The check the licence manager (051) runs by reflection when it registers the product
        /// (its Products.xml names this class): the result only.
        /// </summary>
        public bool CheckLicense()
        {
            return GetLicenseDto().Validate;
        }

        public LicenseDto GetLicenseDto()
        {
            var dto = new LicenseDto();
            try
            {
                SecureLicense license = null;
                SPSecurity.RunWithElevatedPrivileges(delegate { license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense; });
                dto.Validate = license != null;
                dto.IsActivated = license.IsActivated;
                dto.IsUnlocked = license.IsUnlocked;
                dto.IsTrial = license.IsTrial;
                var limit = license.GetFirstTimeLimit();
                dto.Ticks = limit == null ? 0 : limit.RemainingTime.Ticks;
            }
            catch (Exception ex)
            {
                dto.Message = ex.Message;
            }
            return dto;
        }
    }
}

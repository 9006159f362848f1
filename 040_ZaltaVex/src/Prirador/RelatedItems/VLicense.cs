/*
 * Validates the license for VLicense through the component-model LicenseManager, using the
 * provider named in the attribute. Failures are only written to the licensing trace, so callers
 * carry on either way.
 */
using Prirador.Licensing.Helpers;
using System.ComponentModel;
using System;

namespace Prirador.RelatedItems
{
    [global::System.ComponentModel.LicenseProviderAttribute(typeof(global::ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class VLicense
    {
        public void CheckLicense()
        {
            try
            {
                //license checking.
                LicenseManager.Validate(typeof(VLicense), this);
            }
            catch (Exception ex) { PriradorTraceProvider.WriteLicensingTrace(ex.Message); }
        }
    }
}

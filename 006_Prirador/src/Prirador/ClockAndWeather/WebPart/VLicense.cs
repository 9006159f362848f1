/*
 * Asks the licence framework, through the LicenseProvider attribute on the class, to validate a
 * licence for VLicense and reports whether a SecureLicense came back. Any exception is traced to
 * the developer log and counts as unlicensed.
 */
using System;
using System.ComponentModel;
using ZaltaVex.Licensing.v3;
using Prirador.Licensing.Helpers;
using System.Security.Cryptography;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Web.UI;

namespace Prirador.ClockAndWeather.WebPart
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class VLicense
    {
        public bool CheckLicense()
        {
            SecureLicense license = null;
            try
            {
                license = System.ComponentModel.LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.TraceToDeveloper(ex.Message);
            }
            return license != null;
        }

    }
}

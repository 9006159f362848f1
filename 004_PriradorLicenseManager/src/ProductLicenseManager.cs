using System;
using System.Collections;
using System.Drawing;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing;
using ZaltaVex.Licensing.v3;

namespace Prirador.LicenseManager
{
    /// <summary>
    /// The licence's details that the snap-in shows, read from the licence (a ZaltaVex SecureLicense) as the older
    /// ProductManager read them (044: GetLicenseCommonInfo, GetLicenseRegistrationInfo, GetLicenseLimits).
    /// </summary>
    internal static class ProductLicenseManager
    {
        /// <summary>Organisation, user name and serial number.</summary>
        internal static string[] GetLicenseCommonInfo(Type activatorType, object license)
        {
            var secureLicense = (SecureLicense)license;
            return new[] { secureLicense.Organization ?? string.Empty, secureLicense.Username ?? string.Empty, secureLicense.SerialNumber ?? string.Empty };
        }

        internal static Hashtable GetLicenseRegistrationInfo(Type activatorType, object license)
        {
            var info = new Hashtable();
            foreach (string key in ((SecureLicense)license).RegistrationInfo.Keys)
                info.Add(key, ((SecureLicense)license).RegistrationInfo[key]);
            return info;
        }

        internal static Hashtable GetLicenseLimits(Type activatorType, object license)
        {
            var limits = new Hashtable();
            foreach (Limit limit in ((SecureLicense)license).Limits)
                limits.Add(limit.Name, limit.SummaryText);
            return limits;
        }
    }

    /// <summary>The product's licence status on this server (ServiceProxy: the product's ProductManager), as text and colour.</summary>
    internal static class LicenseStatus
    {
        internal static string GetText(Type activatorType, object license) { return Status(activatorType).ToString(); }

        internal static Color GetColor(Type activatorType, object license)
        {
            var status = Status(activatorType);
            return status == LicenseStatusType.Activated ? Color.Green : status == LicenseStatusType.Unlocked ? Color.Orange : status == LicenseStatusType.Trial ? Color.DarkGreen : Color.Red;
        }

        private static LicenseStatusType Status(Type activatorType)
        {
            return (LicenseStatusType)ServiceProxy.ServiceGetLicenseStatus(activatorType, SPServer.Local.Id.ToString());
        }
    }
}

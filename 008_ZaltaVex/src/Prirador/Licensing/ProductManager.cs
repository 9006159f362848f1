using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing
{
    /// <summary>
    /// Provides licensing support.
    /// </summary>
    /// <remarks>
    /// This class is for the internal use only. Accessing/calling the methods in user code is not
    /// recommended. 
    /// </remarks>
    public static class ProductManager
    {
        #region Private methods
        /// <summary>
        /// Revalidates an existing license with the registration check on. Both arguments are
        /// required.
        /// </summary>
        private static ZaltaVex.Licensing.Ui.SecureLicense GetSecureLicense(Type activatorType, ZaltaVex.Licensing.Ui.SecureLicense license)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            else if (license == null)
                throw new ArgumentNullException("license");

            var args = new ZaltaVex.Licensing.Ui.LicenseValidationOptions();
            args.CheckRegistration = true;
            return license.Revalidate(null, activatorType, args);
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Gets the license common info.
        /// </summary>
        /// <param name="license">The license.</param>
        /// <returns></returns>
        /// <remarks>
        /// This method is for the internal use only. Accessing/calling the methods in user code is not
        /// recommended. 
        /// </remarks>
        public static string[] GetLicenseCommonInfo(object license)
        {
            if (license == null)
                throw new ArgumentNullException("license");

            // Always returns five entries in this order: subscriber name, email, subscription ID,
            // total days, remaining days. Any entry that throws or is missing becomes an empty
            // string.
            List<string> rez = new List<string>();
            try
            {
                rez.Add(((ZaltaVex.Licensing.Ui.SecureLicense)license).SubscriberName);
            }
            catch
            {
                rez.Add("");
            }
            try
            {
                rez.Add(((ZaltaVex.Licensing.Ui.SecureLicense)license).SubscriptionEmail);
            }
            catch
            {
                rez.Add("");
            }
            try
            {
                rez.Add(((ZaltaVex.Licensing.Ui.SecureLicense)license).SubscriptionId);
            }
            catch
            {
                rez.Add("");
            }
            ZaltaVex.Licensing.Ui.TimeLimitMonitor licT;
            try
            {
                licT = ((ZaltaVex.Licensing.Ui.SecureLicense)license).GetTimeMonitor();
                if (licT != null)
                    rez.Add(licT.TotalTime.Days.ToString());
                else
                    rez.Add("");
            }
            catch
            {

                rez.Add("");
            }

            ZaltaVex.Licensing.Ui.TimeLimitMonitor licLastS;
            try
            {
                licLastS = ((ZaltaVex.Licensing.Ui.SecureLicense)license).GetTimeMonitor();
                if (licLastS != null)
                    rez.Add(licLastS.RemainingTime.Days.ToString());
                else
                    rez.Add("");
            }
            catch
            {

                rez.Add("");
            }
            // Replaces null values returned by the license properties, so callers never see null
            // entries.
            for (int i = 0; i < rez.Count; i++)
            {
                if (rez[i] == null)
                    rez[i] = string.Empty;
            }
            return rez.ToArray();
        }

        /// <summary>
        /// Gets the license registration info.
        /// </summary>
        /// <param name="license">The license.</param>
        /// <returns></returns>
        /// <remarks>
        /// This method is for the internal use only. Accessing/calling the methods in user code is not
        /// recommended. 
        /// </remarks>
        public static System.Collections.Hashtable GetLicenseRegistrationInfo(object license)
        {
            if (license == null)
                throw new ArgumentNullException("license");

            var rez = new System.Collections.Hashtable();
            // Copies the registration info into a Hashtable. A key that appears twice makes
            // Hashtable.Add throw.
            foreach (string str in ((ZaltaVex.Licensing.Ui.SecureLicense)license).RegistrationInfo.Keys)
                rez.Add(str, ((ZaltaVex.Licensing.Ui.SecureLicense)license).RegistrationInfo[str]);

            return rez;
        }

        /// <summary>
        /// Gets the license limits.
        /// </summary>
        /// <param name="license">The license.</param>
        /// <returns></returns>
        /// <remarks>
        ///  This method is for the internal use only. Accessing/calling the methods in user code is not
        /// recommended. 
        /// </remarks>
        public static System.Collections.Hashtable GetLicenseLimits(object license)
        {
            if (license == null)
                throw new ArgumentNullException("license");

            var rez = new System.Collections.Hashtable();
            // Maps each limit name to its summary text. Two limits with the same name make Add
            // throw.
            foreach (ZaltaVex.Licensing.Ui.Limit lim in ((ZaltaVex.Licensing.Ui.SecureLicense)license).Limits)
                rez.Add(lim.Name, lim.SummaryText);
            return rez;
        }

        /// <summary>
        /// Gets the license.
        /// </summary>
        /// <param name="activatorType">Type of the activator.</param>
        /// <returns></returns>
        /// <remarks>
        /// This method is for the internal use only. Accessing/calling the methods in user code is not
        /// recommended. 
        /// </remarks>
        public static object GetLicense(Type activatorType)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            // DontShowForms stops validation from showing any UI forms, which matters because this
            // runs inside a server request.
            var args = new ZaltaVex.Licensing.Ui.LicenseValidationOptions();
            args.DontShowForms = true;
            args.CheckRegistration = true;
            return ZaltaVex.Licensing.Ui.LicenseValidator.Validate(null, activatorType, args);
        }

        /// <summary>
        /// Gets the licenses.
        /// </summary>
        /// <param name="activatorType">Type of the activator.</param>
        /// <returns></returns>
        /// <remarks>
        /// This method is for the internal use only. Accessing/calling the methods in user code is not
        /// recommended. 
        /// </remarks>
        public static object[] GetLicenses(Type activatorType)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            // Validates first, then returns every license in the same license file.
            return ((ZaltaVex.Licensing.Ui.SecureLicense)GetLicense(activatorType)).LicenseFile.Licenses.ToArray();
        }

        /// <summary>
        /// Gets the license status.
        /// </summary>
        /// <param name="license">The license.</param>
        /// <returns>Integer code</returns>
        /// <remarks>
        /// This method is for the internal use only. Accessing/calling the methods in user code is not
        /// recommended. 
        /// </remarks>
        public static int GetLicenseStatus(object license)
        {
            if (license == null)
                return 0;

            var lic = (ZaltaVex.Licensing.Ui.SecureLicense)license;
            if (lic == null)
                return 0;

            if (lic.IsExpired)
                return 2;

            if (!lic.IsTrial)
            {
                if (lic.IsSubscription)
                    if (lic.CanRenew)
                        return 4;
                    else
                        return 3;
                else
                    return 2;
            }

            return 1;
        }

        /// <summary>
        /// Deactivates the specified activator type.
        /// </summary>
        /// <param name="activatorType">Type of the activator.</param>
        /// <remarks>
        /// This method is for the internal use only. Accessing/calling the methods in user code is not
        /// recommended. 
        /// </remarks>
        public static void Deactivate(Type activatorType)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            var lic = (ZaltaVex.Licensing.Ui.SecureLicense)GetLicense(activatorType);

            // Both branches release the license file the same way, so the result of ValidateUsage
            // does not change what happens here.
            var admin = ZaltaVex.Licensing.Ui.LicenseValidator.ValidateUsage(lic, null, activatorType, null);
            if (admin)
                lic.LicenseFile.Release(false, true);
            else
            {
                lic.LicenseFile.Release(false, true);
            }
        }

        /// <summary>
        /// Registers the specified activator type.
        /// </summary>
        /// <param name="activatorType">Type of the activator.</param>
        /// <returns>License object</returns>
        /// <remarks>
        /// This method is for the internal use only. Accessing/calling the methods in user code is not
        /// recommended. 
        /// </remarks>
        public static object Register(Type activatorType)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            // If validation or revalidation throws, falls back to a validation that may show
            // forms, because DontShowForms is not set in this path.
            try
            {
                ZaltaVex.Licensing.Ui.SecureLicense lic = (ZaltaVex.Licensing.Ui.SecureLicense)GetLicense(activatorType);
                return GetSecureLicense(activatorType, lic);
            }
            catch (Exception)
            {
                var args = new ZaltaVex.Licensing.Ui.LicenseValidationOptions();
                args.CheckRegistration = true;
                return ZaltaVex.Licensing.Ui.LicenseValidator.Validate(null, activatorType, args);
            }
        }
        #endregion
    }

}

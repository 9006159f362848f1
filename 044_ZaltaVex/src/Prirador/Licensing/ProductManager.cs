/*
 * Wraps a licensing library's license and manager API in static helpers that take and return plain
 * objects, strings, ints and Hashtables. Callers pass an activator type. GetLicense validates with
 * caching disabled and forms suppressed, and the lookups, status, deactivation and registration
 * helpers build on it. License-taking helpers cast the object to SecureLicense, so any other type
 * makes them throw. Registration shows the library's form for the current license, and if anything
 * fails it falls back to a validation that may show forms.
 */
using System;
using ZaltaVex.Licensing.v3;
using System.Collections;

namespace Prirador.Licensing
{
    public static class ProductManager
    {
        /// <summary>
        /// Shows the registration form for an existing license with caching disabled, so the form
        /// works on freshly read license state; it returns whatever license the form returns.
        /// </summary>
        private static SecureLicense Register(Type activatorType, SecureLicense license)
        {
            if (activatorType == null) throw new ArgumentNullException("activatorType");
            if (license == null) throw new ArgumentNullException("license");

            LicenseValidationRequestInfo validationInfo = new LicenseValidationRequestInfo();
            validationInfo.DisableCache = true;

            return license.ShowRegistrationForm(null, activatorType, validationInfo);

        }

        /// <summary>
        /// Always returns three entries, in the order organization, user name, serial number. A
        /// failed cast or property read yields an empty string for that slot instead of an
        /// exception, so a non-license object gives three empty strings.
        /// </summary>
        public static string[] GetLicenseCommonInfo(object license)
        {
            if (license == null) throw new ArgumentNullException("license");
            System.Collections.Generic.List<string> info = new System.Collections.Generic.List<string>();
            try { info.Add(((SecureLicense)license).Organization); }
            catch { info.Add(""); }
            try { info.Add(((SecureLicense)license).Username); }
            catch { info.Add(""); }
            try { info.Add(((SecureLicense)license).SerialNumber); }
            catch { info.Add(""); }

            // Turns null property values into empty strings, so every slot holds a non-null
            // string.
            for (int i = 0; i < info.Count; i++)
            {
                if (info[i] == null) info[i] = string.Empty;
            }
            return info.ToArray();
        }

        public static Hashtable GetLicenseRegistrationInfo(object license)
        {
            if (license == null) throw new ArgumentNullException("license");
            Hashtable hash = new Hashtable();
            // Copies each registration key and value into a new Hashtable, so callers receive a
            // copy of the entries.
            foreach (string key in ((SecureLicense)license).RegistrationInfo.Keys)
            {
                hash.Add(key, ((SecureLicense)license).RegistrationInfo[key]);
            }
            return hash;
        }

        public static Hashtable GetLicenseLimits(object license)
        {
            if (license == null) throw new ArgumentNullException("license");
            Hashtable hash = new Hashtable();
            // Maps each limit's name to its summary text; Hashtable.Add throws if two limits share
            // a name or a name is null.
            foreach (Limit limit in ((SecureLicense)license).Limits)
            {
                hash.Add(limit.Name, limit.SummaryText);
            }
            return hash;
        }

        /// <summary>
        /// Validation never shows forms and bypasses the cache, so each call rereads the license
        /// from its source.
        /// </summary>
        public static object GetLicense(Type activatorType)
        {
            if (activatorType == null) throw new ArgumentNullException("activatorType");
            LicenseValidationRequestInfo validationInfo = new LicenseValidationRequestInfo();
            validationInfo.DontShowForms = true;
            validationInfo.DisableCache = true;
            return SecureLicenseManager.Validate(null, activatorType, validationInfo);
        }

        public static object[] GetLicenses(Type activatorType)
        {
            if (activatorType == null) throw new ArgumentNullException("activatorType");
            // Returns every license held in the same license file as the validated license.
            return ((SecureLicense)GetLicense(activatorType)).LicenseFile.Licenses.ToArray();
        }

        /// <summary>
        /// Checks run in a fixed order: still encrypted means NotLicensed, then trial means Trial,
        /// then unlocked and activated means Activated, unlocked alone means Unlocked, and anything
        /// else means NotLicensed.
        /// </summary>
        public static int GetLicenseStatus(object license)
        {
            if (license == null) return (int)LicenseStatusTypes.Unknown;

            SecureLicense sl = (SecureLicense)license;

            if (sl == null) return (int)LicenseStatusTypes.Unknown;

            if (sl.IsStillEncrypted)
                return (int)LicenseStatusTypes.NotLicensed;

            if (!sl.IsTrial)
            {
                if (sl.IsUnlocked)
                {
                    if (sl.IsActivated)
                    {
                        return (int)LicenseStatusTypes.Activated;
                    }
                    else
                    {
                        return (int)LicenseStatusTypes.Unlocked;
                    }
                }
                else
                {
                    return (int)LicenseStatusTypes.NotLicensed;
                }
            }
            else
            {
                return (int)LicenseStatusTypes.Trial;
            }
        }

        public static void Deactivate(Type activatorType)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            SecureLicense license = (SecureLicense)GetLicense(activatorType);
            // The license file is deleted on both outcomes of Deactivate, so the local license is
            // removed even if the deactivation call returns false.
            bool result = SecureLicenseManager.Deactivate(license, null, activatorType, null);
            if (result)
            {
                license.LicenseFile.Delete(false, true);
            }
            else
            {
                license.LicenseFile.Delete(false, true);
            }
        }

        public static object Register(Type activatorType)
        {
            if (activatorType == null) throw new ArgumentNullException("activatorType");

            //get current license
            try
            {
                SecureLicense license = (SecureLicense)ProductManager.GetLicense(activatorType);
                return ProductManager.Register(activatorType, license);
            }
            catch (Exception)
            {
                LicenseValidationRequestInfo validationInfo = new LicenseValidationRequestInfo();
                validationInfo.DisableCache = true;
                return SecureLicenseManager.Validate(null, activatorType, validationInfo);
            }
        }
    }
}

/*
 * Wraps a licensing library's SecureLicense behind methods that take and return plain objects,
 * hashtables and string arrays. A license is obtained by validating against an activator type with
 * offline use allowed. The other methods cast that object back to SecureLicense to read its
 * fields, compute a numeric status, register it, or return it to the pool and delete it. Passing
 * any other object type makes the casts throw, except in GetLicenseCommonInfo.
 */
using ZaltaVex.Licensing.v3;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Prirador.Licensing
{
    public static class ProductManager
    {
        private static SecureLicense Register(SecureLicense license, Type activatorType)
        {
            if (activatorType == null) throw new ArgumentNullException("activatorType");
            if (license == null) throw new ArgumentNullException("license");

            ActivationOptions ops = new ActivationOptions();
            ops.AllowOffline = true;

            return license.Register(null, activatorType, ops);
        }

        /// <summary>
        /// Always returns five strings in a fixed order. Each is read in its own try block, so a
        /// failing property or a wrong object type leaves an empty string in that slot without
        /// shifting later indexes.
        /// </summary>
        public static string[] GetLicenseCommonInfo(object license)
        {
            if (license == null) throw new ArgumentNullException("license");

            List<string> ret = new List<string>();

            // 0
            try { ret.Add(((SecureLicense)license).Name); }
            catch { ret.Add(""); }
            // 1
            try { ret.Add(((SecureLicense)license).Description); }
            catch { ret.Add(""); }
            // 2
            try { ret.Add(((SecureLicense)license).LicenseType); }
            catch { ret.Add(""); }
            // 3
            try
            {
                // Only the Days part is written, as a whole number; with no expiration the slot is
                // empty.
                if (((SecureLicense)license).Expiration != null)
                    ret.Add(((SecureLicense)license).Expiration.TimeLeft.Days.ToString());
                else
                    ret.Add("");
            }
            catch { ret.Add(""); }
            // 4
            try
            {
                if (((SecureLicense)license).Expiration != null)
                    ret.Add(((SecureLicense)license).Expiration.UsedTime.Days.ToString());
                else
                    ret.Add("");
            }
            catch { ret.Add(""); }
            // Properties that returned null become empty strings, so no entry of the array is
            // null.
            for (int i = 0; i < ret.Count; i++)
                if (ret[i] == null) ret[i] = string.Empty;
            return ret.ToArray();
        }

        public static Hashtable GetLicenseRegistrationInfo(object license)
        {
            if (license == null) throw new ArgumentNullException("license");

            Hashtable ret = new Hashtable();
            // Copies every registration field into a new Hashtable under the same key.
            foreach (string key in ((SecureLicense)license).RegistrationFields.Keys)
            {
                ret.Add(key, ((SecureLicense)license).RegistrationFields[key]);
            }
            return ret;
        }

        public static Hashtable GetLicenseLimits(object license)
        {
            if (license == null) throw new ArgumentNullException("license");

            Hashtable ret = new Hashtable();
            // Maps each limit's name to its summary text; Hashtable.Add throws if two limits share
            // a name.
            foreach (ZaltaVex.Licensing.v3.Limit limit in ((SecureLicense)license).Limits)
            {
                ret.Add(limit.Name, limit.SummaryText);
            }
            return ret;
        }

        /// <summary>
        /// Validates rather than registers, with an identity descriptor requested and offline use
        /// allowed, and returns the result typed as object.
        /// </summary>
        public static object GetLicense(Type activatorType)
        {
            if (activatorType == null) throw new ArgumentNullException("activatorType");

            ActivationOptions ops = new ActivationOptions();
            ops.IdentityDescriptor = true;
            ops.AllowOffline = true;

            return LicenseRegistrar.Validate(null, activatorType, ops);
        }

        public static object[] GetLicenses(Type activatorType)
        {
            if (activatorType == null) throw new ArgumentNullException("activatorType");

            // Validates again through GetLicense and returns the entries of that license key's
            // data as an array.
            return ((SecureLicense)GetLicense(activatorType)).Key.LicenseData.ToArray();
        }

        /// <summary>
        /// Returns 0 for null, 2 when expired, 1 when registered, 4 when usage exists and is valid,
        /// 3 when usage exists but is invalid, and 2 otherwise. Expiry is checked first, so an
        /// expired registered license gives 2.
        /// </summary>
        public static int GetLicenseStatus(object license)
        {
            if (license == null) return 0;
            SecureLicense l = (SecureLicense)license;
            if (l == null) return 0;

            if (l.ExpirationExpired) return 2;
            if (l.Registered)
            {
                return 1;
            }
            else if (l.UsageExists)
            {
                if (l.UsageValid)
                    return 4;
                else
                    return 3;
            }
            return 2;
        }

        public static void Deactivate(Type activatorType)
        {
            if (activatorType == null) throw new ArgumentNullException("activatorType");

            SecureLicense license = (SecureLicense)GetLicense(activatorType);

            // Both branches delete the key's license with the same arguments, so deletion happens
            // whatever ReturnToPool reports.
            bool hasLicense = LicenseRegistrar.ReturnToPool(license, null, activatorType, null);
            if (hasLicense)
            {
                license.Key.DeleteLicense(false, true);
            }
            else
            {
                license.Key.DeleteLicense(false, true);
            }
        }

        /// <summary>
        /// Gets the license and registers it. If either step throws, it falls back to a plain
        /// validation without the identity descriptor option and returns that result instead.
        /// </summary>
        public static object Register(Type activatorType)
        {
            if (activatorType == null) throw new ArgumentNullException("activatorType");

            try
            {
                SecureLicense lic = (SecureLicense)GetLicense(activatorType);

                return Register(lic, activatorType);
            }
            catch
            {
                ActivationOptions ops = new ActivationOptions();
                ops.AllowOffline = true;

                return LicenseRegistrar.Validate(null, activatorType, ops);
            }

        }
    }
}

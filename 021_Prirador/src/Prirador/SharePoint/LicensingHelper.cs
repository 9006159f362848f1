/*
 * Decides which license tier applies and checks for SharePoint features. The four tier checks
 * share one per-request label, stored in HttpContext.Current.Items under "LicUid". Whichever check
 * runs first in a request validates the license through ValidateSecureLicense. It then maps the
 * serial-number prefix to Trial, Standard, Pro or ProExch and stores that label, so later checks
 * in the same request only compare strings. HasFeatureActivated and ValidateSecureLicense make
 * their calls with elevated privileges, and IsMOSS caches its farm lookup in VCalendarCache.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ZaltaVex.Licensing.v3;
using Prirador.SharePoint;
using Prirador.SharePoint.Calendar.Templates;
using Prirador.SharePoint.Calendar;

namespace Prirador.SharePoint
{
    /// <summary>
    /// Licensing helper.
    /// </summary>
    public class LicensingHelper
    {
        /// <summary>
        /// Returns true when no license validates or the validated license is flagged as trial. On
        /// the first tier check in a request it also stores the label the other checks read.
        /// </summary>
        internal static bool IsTrialLicense()
        {
            // A label already stored in this request decides the answer without revalidating; any
            // label other than Trial gives false.
            if (System.Web.HttpContext.Current.Items.Contains("LicUid"))
                return System.Web.HttpContext.Current.Items["LicUid"].ToString() == "Trial";
            var validator = new ZaltaVex.Licensing.v3.LicenseValidationRequestInfo();
            ZaltaVex.Licensing.v3.SecureLicense validatedLicense = null;
            try
            {
                // Any exception from validation is swallowed, so a failed or missing license
                // leaves validatedLicense null and is labeled Trial below.
                validatedLicense = LicensingHelper.ValidateSecureLicense(null, typeof(LicenseControlBase), validator);
            }
            catch { 
            }
            // Branches are tested in order, so a license flagged IsTrial is labeled Trial whatever
            // its prefix. Prefixes are upper-cased before matching, so a prefix such as abc19p-
            // ends with 19P- and is labeled Pro. A prefix that matches none of the listed endings
            // falls back to Trial.
            if (validatedLicense == null)
                System.Web.HttpContext.Current.Items.Add("LicUid", "Trial");
            else
                if (validatedLicense.IsTrial || validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19T-"))
                    System.Web.HttpContext.Current.Items.Add("LicUid", "Trial");
                else
                    if (validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19S-"))
                        System.Web.HttpContext.Current.Items.Add("LicUid", "Standard");
                    else
                        if (validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19P-"))
                            System.Web.HttpContext.Current.Items.Add("LicUid", "Pro");
                        else
                            if (validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19E-") || validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19D-") || validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("SENT-") || validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("DENT-"))
                                System.Web.HttpContext.Current.Items.Add("LicUid", "ProExch");
                            else
                                System.Web.HttpContext.Current.Items.Add("LicUid", "Trial");
            // The answer comes from the license object itself, not from the label just stored.
            return (validatedLicense == null) || (validatedLicense.IsTrial);
        }

        /// <summary>
        /// Follows the same validate-and-label sequence as IsTrialLicense and returns true only for
        /// a validated license whose upper-cased prefix ends with 19S-.
        /// </summary>
        internal static bool IsStandardLicense()
        {
            if (System.Web.HttpContext.Current.Items.Contains("LicUid"))
                return System.Web.HttpContext.Current.Items["LicUid"].ToString() == "Standard";
            var validator = new ZaltaVex.Licensing.v3.LicenseValidationRequestInfo();
            ZaltaVex.Licensing.v3.SecureLicense validatedLicense = null;
            try
            {
                validatedLicense = LicensingHelper.ValidateSecureLicense(null, typeof(LicenseControlBase), validator);
            }
            catch
            {
            }
            // This stores the same label IsTrialLicense would, so whichever check runs first
            // records an identical value for the request.
            if (validatedLicense == null)
                System.Web.HttpContext.Current.Items.Add("LicUid", "Trial");
            else
                if (validatedLicense.IsTrial || validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19T-"))
                    System.Web.HttpContext.Current.Items.Add("LicUid", "Trial");
                else
                    if (validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19S-"))
                        System.Web.HttpContext.Current.Items.Add("LicUid", "Standard");
                    else
                        if (validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19P-"))
                            System.Web.HttpContext.Current.Items.Add("LicUid", "Pro");
                        else
                            if (validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19E-") || validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19D-") || validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("SENT-") || validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("DENT-"))
                                System.Web.HttpContext.Current.Items.Add("LicUid", "ProExch");
                            else
                                System.Web.HttpContext.Current.Items.Add("LicUid", "Trial");
            // The null test comes first, so a failed validation returns false without reading
            // SerialNumberInfo.
            return (validatedLicense != null) && (validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19S-"));
        }

        /// <summary>
        /// The Pro counterpart returns true only for a validated license whose upper-cased prefix
        /// ends with 19P-.
        /// </summary>
        internal static bool IsProLicense()
        {
            if (System.Web.HttpContext.Current.Items.Contains("LicUid"))
                return System.Web.HttpContext.Current.Items["LicUid"].ToString() == "Pro";
            var validator = new ZaltaVex.Licensing.v3.LicenseValidationRequestInfo();
            ZaltaVex.Licensing.v3.SecureLicense validatedLicense = null;
            try
            {
                validatedLicense = LicensingHelper.ValidateSecureLicense(null, typeof(LicenseControlBase), validator);
            }
            catch
            {
            }
            if (validatedLicense == null)
                System.Web.HttpContext.Current.Items.Add("LicUid", "Trial");
            else
                if (validatedLicense.IsTrial || validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19T-"))
                    System.Web.HttpContext.Current.Items.Add("LicUid", "Trial");
                else
                    if (validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19S-"))
                        System.Web.HttpContext.Current.Items.Add("LicUid", "Standard");
                    else
                        if (validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19P-"))
                            System.Web.HttpContext.Current.Items.Add("LicUid", "Pro");
                        else
                            if (validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19E-") || validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19D-") || validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("SENT-") || validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("DENT-"))
                                System.Web.HttpContext.Current.Items.Add("LicUid", "ProExch");
                            else
                                System.Web.HttpContext.Current.Items.Add("LicUid", "Trial");
            return (validatedLicense != null) && (validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19P-"));
        }

        /// <summary>
        /// The ProExch counterpart maps four prefix endings, 19E-, 19D-, SENT- and DENT-, to the
        /// same ProExch label.
        /// </summary>
        internal static bool IsProExchangeLicense()
        {
            if (System.Web.HttpContext.Current.Items.Contains("LicUid"))
                return System.Web.HttpContext.Current.Items["LicUid"].ToString() == "ProExch";
            var validator = new ZaltaVex.Licensing.v3.LicenseValidationRequestInfo();
            ZaltaVex.Licensing.v3.SecureLicense validatedLicense = null;
            try
            {
                validatedLicense = LicensingHelper.ValidateSecureLicense(null, typeof(LicenseControlBase), validator);
            }
            catch
            {
            }
            if (validatedLicense == null)
                System.Web.HttpContext.Current.Items.Add("LicUid", "Trial");
            else
                if (validatedLicense.IsTrial || validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19T-"))
                    System.Web.HttpContext.Current.Items.Add("LicUid", "Trial");
                else
                    if (validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19S-"))
                        System.Web.HttpContext.Current.Items.Add("LicUid", "Standard");
                    else
                        if (validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19P-"))
                            System.Web.HttpContext.Current.Items.Add("LicUid", "Pro");
                        else
                            if (validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19E-") || validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19D-") || validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("SENT-") || validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("DENT-"))
                                System.Web.HttpContext.Current.Items.Add("LicUid", "ProExch");
                            else
                                System.Web.HttpContext.Current.Items.Add("LicUid", "Trial");
            // These are the same four endings as the labeling branch, so a prefix such as XDENT-
            // ends with DENT- and returns true.
            return (validatedLicense != null) && (validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19E-") || validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("19D-") || validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("SENT-") || validatedLicense.SerialNumberInfo.Prefix.ToUpper().EndsWith("DENT-"));
        }

        /// <summary>
        /// Builds a new VLicense on each call and returns its CheckLicense result, passing the
        /// control and the withAdd flag through unchanged.
        /// </summary>
        internal static bool CheckLicense(LicenseControlBase lcb, bool withAdd)
        {
            var lic = new VLicense();
            return lic.CheckLicense(lcb, withAdd);
        }

        /// <summary>
        /// Runs the library validation inside RunWithElevatedPrivileges and passes the result out
        /// through a captured local, because the delegate cannot return a value. Exceptions from
        /// Validate reach the caller, where the tier checks swallow them.
        /// </summary>
        private static ZaltaVex.Licensing.v3.SecureLicense ValidateSecureLicense(object productToken, Type productType, ZaltaVex.Licensing.v3.LicenseValidationRequestInfo validator)
        {
            ZaltaVex.Licensing.v3.SecureLicense validatedLicense = null;
            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate()
            {

                validatedLicense = ZaltaVex.Licensing.v3.SecureLicenseManager.Validate(productToken, productType, validator);

            });
            return validatedLicense;
        }

        /// <summary>
        /// Returns true only when a feature with the given definition ID is active on the current
        /// site collection and its definition is not hidden.
        /// </summary>
        internal static bool HasFeatureActivated(Guid featureIs)
        {

            bool res = false;

            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // A new SPSite is opened from the current site's ID so the features are read under
                // the elevated identity; the SPContext objects keep the caller's rights. The using
                // block disposes the new site.
                using (SPSite oSite = new SPSite(SPContext.Current.Site.ID))
                {
                    foreach (SPFeature feature in oSite.Features)
                    {
                        if (feature.DefinitionId == featureIs && !feature.Definition.Hidden)
                        {
                            res = true;
                            // Scanning stops at the first match, and res stays false when nothing
                            // matches.
                            break;
                        }
                    }
                }

            });
            return res;
        }

        /// <summary>
        /// Is MOSS.
        /// </summary>
        /// <returns><c>true</c>, If Moss was ised, <c>false</c> otherwise.</returns>
        public static bool IsMOSS()
        {
            string key = "IsMossFlag";
            // A cached flag under this key answers directly, so the farm feature definitions are
            // read only when the key has no entry.
            object flagMOSSFeature = VCalendarCache.Current.Get(key);
            if (flagMOSSFeature != null)
            {
                return (bool)flagMOSSFeature;
            }

            bool isMOSSFeature = false;
            var farmFeatures = SPContext.Current.Site.WebApplication.Farm.FeatureDefinitions;
            // The farm counts as MOSS only when both the OssNavigation and Publishing feature
            // definitions exist; if either is missing the result is false.
            if (farmFeatures["OssNavigation"] != null && farmFeatures["Publishing"] != null)
            {
                isMOSSFeature = true;
            }

            // The result is cached whether true or false, so a false answer is not recomputed
            // while the entry remains.
            VCalendarCache.Current.Set(key, isMOSSFeature);

            return isMOSSFeature;
        }
    }
}

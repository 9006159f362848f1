/*
 * Works out the license tier of the calendar web part and shows license and feature warnings on
 * the page. IsTrial, IsStandard and IsExchange validate the license once per request, sort its
 * serial-number prefix into the label "Trial", "Standard" or "Exch", and store that label under
 * the "LicUid" key of HttpContext.Current.Items. Later calls in the same request read the label
 * instead of validating again. CheckLicense validates for one web part, stores the result on it
 * and inserts a warning div when the license is missing or a trial, or when a site feature is
 * inactive. Validation and the feature lookup run under elevated SharePoint privileges, and small
 * helper objects carry their inputs and results.
 */
using System;
using System.Linq;
using System.Web;
using System.Xml.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;

using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using System.Security.Principal;

using ZaltaVex.Licensing.v3;


namespace Prirador.SharePoint
{
    /// <summary>
    /// Holds only static members and keeps no state of its own; the per-request state is the LicUid
    /// entry in HttpContext.Current.Items.
    /// </summary>
    public class LicensingHelper
    {
        /// <summary>
        /// Returns true when validation yields no license or a license whose IsTrial flag is set.
        /// Once the label is cached, it returns true only when that label is "Trial".
        /// </summary>
        internal static bool IsTrial()
        {

            // Whichever of IsTrial, IsStandard or IsExchange runs first in a request sets the
            // label that all three read afterwards.
            if (HttpContext.Current.Items.Contains("LicUid"))
                return HttpContext.Current.Items["LicUid"].ToString() == "Trial";

            LicenseValidationRequestInfo options = new LicenseValidationRequestInfo();

            SecureLicense license = null;

            // Any exception from validation is swallowed, so license stays null and the request is
            // labelled Trial.
            try
            {
                // The null instance means validation is not tied to a particular web part, and the
                // options are left at their defaults.
                license = ValidateLicense(null, typeof(MiniCalendar.BaseWebPart), options);
            }
            catch
            {
            }

            if (license == null)
            {
                HttpContext.Current.Items.Add("LicUid", "Trial");
                return license == null || license.IsTrial;
            }

            // The order of checks matters: a trial flag or a prefix ending in "T-" wins before the
            // Standard and Exch tests. For example, prefix "abt-" upper-cases to "ABT-" and is
            // labelled Trial.
            if (license.IsTrial || license.SerialNumberInfo.Prefix.ToUpper().EndsWith("T-"))
            {
                HttpContext.Current.Items.Add("LicUid", "Trial");
                return license == null || license.IsTrial;
            }

            // The prefix is compared after ToUpper, so "xs-" and "XS-" both count as Standard.
            if (license.SerialNumberInfo.Prefix.ToUpper().EndsWith("S-"))
            {
                HttpContext.Current.Items.Add("LicUid", "Standard");
                return license == null || license.IsTrial;
            }

            // Exch covers prefixes ending in "E-" or "D-", or starting with "SENT-" or "DENT-".
            if (license.SerialNumberInfo.Prefix.ToUpper().EndsWith("E-") || license.SerialNumberInfo.Prefix.ToUpper().EndsWith("D-") || license.SerialNumberInfo.Prefix.ToUpper().StartsWith("SENT-") || license.SerialNumberInfo.Prefix.ToUpper().StartsWith("DENT-"))
            {
                HttpContext.Current.Items.Add("LicUid", "Exch");
                return license == null || license.IsTrial;
            }

            // A prefix that matches none of the patterns above falls back to the Trial label.
            HttpContext.Current.Items.Add("LicUid", "Trial");
            return license == null || license.IsTrial;

        }

        /// <summary>
        /// Uses the same validation and labelling as IsTrial, but returns true only for a license
        /// whose upper-cased prefix ends in "S-". Once the label is cached, it returns true only
        /// when that label is "Standard".
        /// </summary>
        internal static bool IsStandard()
        {

            if (HttpContext.Current.Items.Contains("LicUid"))
                return HttpContext.Current.Items["LicUid"].ToString() == "Standard";

            LicenseValidationRequestInfo options = new LicenseValidationRequestInfo();

            SecureLicense license = null;

            try
            {
                license = ValidateLicense(null, typeof(MiniCalendar.BaseWebPart), options);
            }
            catch
            {
            }

            if (license == null)
            {
                HttpContext.Current.Items.Add("LicUid", "Trial");
                // license is null in this branch, so this returns false.
                return license != null && license.SerialNumberInfo.Prefix.ToUpper().EndsWith("S-");
            }

            if (license.IsTrial || license.SerialNumberInfo.Prefix.ToUpper().EndsWith("T-"))
            {
                HttpContext.Current.Items.Add("LicUid", "Trial");
                return license != null && license.SerialNumberInfo.Prefix.ToUpper().EndsWith("S-");
            }

            if (license.SerialNumberInfo.Prefix.ToUpper().EndsWith("S-"))
            {
                HttpContext.Current.Items.Add("LicUid", "Standard");
                return license != null && license.SerialNumberInfo.Prefix.ToUpper().EndsWith("S-");
            }

            if (license.SerialNumberInfo.Prefix.ToUpper().EndsWith("E-") || license.SerialNumberInfo.Prefix.ToUpper().EndsWith("D-") || license.SerialNumberInfo.Prefix.ToUpper().StartsWith("SENT-") || license.SerialNumberInfo.Prefix.ToUpper().StartsWith("DENT-"))
            {
                HttpContext.Current.Items.Add("LicUid", "Exch");
                return license != null && license.SerialNumberInfo.Prefix.ToUpper().EndsWith("S-");
            }

            HttpContext.Current.Items.Add("LicUid", "Trial");
            return license != null && license.SerialNumberInfo.Prefix.ToUpper().EndsWith("S-");

        }

        /// <summary>
        /// Uses the same validation and labelling as IsTrial, but returns true only for a prefix
        /// that matches the Exch patterns. Once the label is cached, it returns true only when that
        /// label is "Exch".
        /// </summary>
        internal static bool IsExchange()
        {

            if (HttpContext.Current.Items.Contains("LicUid"))
                return HttpContext.Current.Items["LicUid"].ToString() == "Exch";

            LicenseValidationRequestInfo options = new LicenseValidationRequestInfo();

            SecureLicense license = null;

            try
            {
                license = ValidateLicense(null, typeof(MiniCalendar.BaseWebPart), options);
            }
            catch
            {
            }

            if (license == null)
            {
                HttpContext.Current.Items.Add("LicUid", "Trial");
                // license is null in this branch, so this returns false.
                return license != null && (license.SerialNumberInfo.Prefix.ToUpper().EndsWith("E-") || license.SerialNumberInfo.Prefix.ToUpper().EndsWith("D-") || license.SerialNumberInfo.Prefix.ToUpper().StartsWith("SENT-") || license.SerialNumberInfo.Prefix.ToUpper().StartsWith("DENT-"));
            }

            if (license.IsTrial || license.SerialNumberInfo.Prefix.ToUpper().EndsWith("T-"))
            {
                HttpContext.Current.Items.Add("LicUid", "Trial");
                return license != null && (license.SerialNumberInfo.Prefix.ToUpper().EndsWith("E-") || license.SerialNumberInfo.Prefix.ToUpper().EndsWith("D-") || license.SerialNumberInfo.Prefix.ToUpper().StartsWith("SENT-") || license.SerialNumberInfo.Prefix.ToUpper().StartsWith("DENT-"));
            }

            if (license.SerialNumberInfo.Prefix.ToUpper().EndsWith("S-"))
            {
                HttpContext.Current.Items.Add("LicUid", "Standard");
                return license != null && (license.SerialNumberInfo.Prefix.ToUpper().EndsWith("E-") || license.SerialNumberInfo.Prefix.ToUpper().EndsWith("D-") || license.SerialNumberInfo.Prefix.ToUpper().StartsWith("SENT-") || license.SerialNumberInfo.Prefix.ToUpper().StartsWith("DENT-"));
            }

            if (license.SerialNumberInfo.Prefix.ToUpper().EndsWith("E-") || license.SerialNumberInfo.Prefix.ToUpper().EndsWith("D-") || license.SerialNumberInfo.Prefix.ToUpper().StartsWith("SENT-") || license.SerialNumberInfo.Prefix.ToUpper().StartsWith("DENT-"))
            {
                HttpContext.Current.Items.Add("LicUid", "Exch");
                return license != null && (license.SerialNumberInfo.Prefix.ToUpper().EndsWith("E-") || license.SerialNumberInfo.Prefix.ToUpper().EndsWith("D-") || license.SerialNumberInfo.Prefix.ToUpper().StartsWith("SENT-") || license.SerialNumberInfo.Prefix.ToUpper().StartsWith("DENT-"));
            }

            HttpContext.Current.Items.Add("LicUid", "Trial");
            return license != null && (license.SerialNumberInfo.Prefix.ToUpper().EndsWith("E-") || license.SerialNumberInfo.Prefix.ToUpper().EndsWith("D-") || license.SerialNumberInfo.Prefix.ToUpper().StartsWith("SENT-") || license.SerialNumberInfo.Prefix.ToUpper().StartsWith("DENT-"));

        }

        /// <summary>
        /// Creates a VLicense and returns the result of its CheckLicense for the web part.
        /// </summary>
        internal static bool CheckLicense(MiniCalendar.BaseWebPart lcb, bool withAdd)
        {
            Prirador.SharePoint.MiniCalendar.VLicense vl = new MiniCalendar.VLicense();
            return vl.CheckLicense(lcb);
        }

        /// <summary>
        /// Validates for this web part with forms suppressed, stores the license in lcb.License and
        /// returns true when no license was obtained. Unlike the Is* methods, it neither reads nor
        /// writes the LicUid cache.
        /// </summary>
        internal static bool CheckLicense(MiniCalendar.BaseWebPart lcb)
        {

            LicenseValidationRequestInfo options = new LicenseValidationRequestInfo();
            options.DontShowForms = true;

            try
            {
                lcb.License = ValidateLicense(lcb, typeof(MiniCalendar.BaseWebPart), options);
            }
            catch
            {
            }

            bool licenseMissing = lcb.License == null;

            // The feature check only changes which message is shown; it does not affect the return
            // value.
            bool featureActivated = IsFeatureActivated(new Guid("BCBE7F74-0703-4669-B129-F30AFFBF098E"));
            string featureMessage = MiniCalendar.CalendarUtils.GetLocalizedString("Feature_Not_Activated");

            // The short-circuiting || keeps the cast from running when License is null.
            if (licenseMissing || ((SecureLicense)lcb.License).IsTrial)
            {

                HtmlGenericControl licenseDiv;

                // An existing divLicense child is reused, so repeated calls overwrite its HTML
                // instead of adding a second banner. A new one goes in at index 0 so it renders
                // above the web part's other controls.
                if (lcb.FindControl("divLicense") == null)
                {
                    licenseDiv = new HtmlGenericControl("div");
                    licenseDiv.ID = "divLicense";
                    lcb.Controls.AddAt(0, licenseDiv);
                }
                else
                    licenseDiv = lcb.FindControl("divLicense") as HtmlGenericControl;

                // A missing license shows LicenseNotFound2 and a trial shows TrialWarning.
                // Placeholder {0} is the message, {1} is the resolved icon URL, and {2} adds the
                // feature message after two line breaks when the feature is inactive.
                if (licenseMissing)
                    licenseDiv.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}{2}</td></tr></table></blockquote></div></div>", MiniCalendar.CalendarUtils.GetLocalizedString("LicenseNotFound2"), lcb.Page.ResolveUrl("/_layouts/15/images/PriradorMiniCalendar/attention.gif"), (featureActivated ? "" : "<br /><br />" + featureMessage));
                else
                    licenseDiv.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}{2}</td></tr></table></blockquote></div></div>", MiniCalendar.CalendarUtils.GetLocalizedString("TrialWarning"), lcb.Page.ResolveUrl("/_layouts/15/images/PriradorMiniCalendar/attention.gif"), (featureActivated ? "" : "<br /><br />" + featureMessage));

            }
            else
            {

                // A non-trial license gets a banner only when the feature is inactive; otherwise
                // no div is created or changed.
                if (!featureActivated)
                {

                    HtmlGenericControl licenseDiv;
                    
                    if (lcb.FindControl("divLicense") == null)
                    {
                        licenseDiv = new HtmlGenericControl("div");
                        licenseDiv.ID = "divLicense";
                        lcb.Controls.AddAt(0, licenseDiv);
                    }
                    else
                        licenseDiv = lcb.FindControl("divLicense") as HtmlGenericControl;

                    licenseDiv.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", featureMessage, lcb.Page.ResolveUrl("/_layouts/15/images/PriradorMiniCalendar/attention.gif"));

                }

            }

            // A trial license returns false here even though a warning banner was added.
            return licenseMissing;

        }

        /// <summary>
        /// RunWithElevatedPrivileges takes a delegate with no arguments and no return value, so the
        /// inputs and the result travel through an ElevatedLicenseRequest instance. Exceptions from
        /// the validator reach the caller.
        /// </summary>
        private static SecureLicense ValidateLicense(object instance, Type type, ZaltaVex.Licensing.v3.LicenseValidationRequestInfo options)
        {

            ElevatedLicenseRequest request = new ElevatedLicenseRequest();
            
            request.Context = instance;
            request.Options = options;
            request.Result = null;
            SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(request.RunValidation));
            return request.Result;

        }

        /// <summary>
        /// Scans the features of the current site collection for an activated, non-hidden feature
        /// with the given definition id. The scan runs under elevated privileges, and the answer
        /// comes back through the FeatureLookup field.
        /// </summary>
        internal static bool IsFeatureActivated(Guid featureId)
        {

            FeatureLookup lookup = new FeatureLookup();

            lookup.FeatureId = featureId;
            lookup.Found = false;
            SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(lookup.ScanSiteFeatures));
            return lookup.Found;

        }

        private sealed class ElevatedLicenseRequest
        {
            /// <summary>
            /// Stays null until SecureLicenseManager.Validate returns; ValidateLicense reads it
            /// after the elevated call finishes.
            /// </summary>
            public SecureLicense Result;
            public object Context;
            public ZaltaVex.Licensing.v3.LicenseValidationRequestInfo Options;

            public void RunValidation()
            {
                Result = ZaltaVex.Licensing.v3.SecureLicenseManager.Validate(Context, typeof(Prirador.SharePoint.MiniCalendar.BaseWebPart), Options);
            }
        }

        private sealed class FeatureLookup
        {
            public bool Found;
            public System.Guid FeatureId;

            /// <summary>
            /// Opens a new SPSite by id inside the elevated delegate so it runs under the elevated
            /// account rather than the context site's user. The using block disposes it, and the
            /// scan stops at the first match.
            /// </summary>
            public void ScanSiteFeatures()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                    foreach (SPFeature feature in site.Features)
                        if (feature.DefinitionId == FeatureId && !feature.Definition.Hidden)
                        {
                            Found = true;
                            break;
                        }
            }
        }

        /// <summary>
        /// Reports whether the farm has both the OssNavigation and Publishing feature definitions.
        /// The answer is cached in ItemStore under "IsMossFlag", and a cached false is reused too,
        /// because the boxed bool is not null.
        /// </summary>
        public static bool IsMOSS()
        {
            string cacheKey = "IsMossFlag";

            object cached = Prirador.SharePoint.MiniCalendar.ItemStore.Instance.Get(cacheKey);
            if (cached != null)
                return (bool)cached;

            bool isMoss = false;

            SPFeatureDefinitionCollection definitions = SPContext.Current.Site.WebApplication.Farm.FeatureDefinitions;
            if (definitions["OssNavigation"] != null && definitions["Publishing"] != null)
            {
                isMoss = true;
            }

            Prirador.SharePoint.MiniCalendar.ItemStore.Instance.Set(cacheKey, isMoss);
            return isMoss;

        }
    }
}

/*
 * Holds the fixed strings and numbers shared by the central administration code: keys and relative
 * paths for registering page scripts, a farm feature identifier, the names, display names and
 * descriptions of five timer jobs, and two process names. All are compile-time constants, so each
 * value is copied into the calling code when it compiles.
 */
namespace Prirador.CA.WLM.Helpers
{
    static class Constants
    {
        /// <summary>
        /// Names ending in JS are script registration keys. Those with a FileName partner give the
        /// relative script path for that key, as ProductListJS does with productsList.js.
        /// </summary>
        internal const string AdminContactsJS = "PriradorAdminContacts";
        internal const string ContactInfoJS = "PriradorContactInfoScriptNameDialog";
        internal const string ProductListJS = "PriradorProductListJS";
        internal const string ProductListFileName = "Scripts/productsList.js";
        internal const string DisplayMachineCodeJS = "PriradorDisplayMachineCode";
        internal const string ShowOfflineFormJS = "PriradorShowOfflineForm";
        internal const string ShowStatusBarJS = "PriradorShowStatusBar";
        internal const string RegisterPageJS = "PriradorRegisterPageJS";
        /// <summary>
        /// The v=2 query string gives this script a different URL from the bare file, so a browser
        /// holding an older cached copy fetches it again.
        /// </summary>
        internal const string RegisterPageJSFileName = "Scripts/register.js?v=2";
        internal const string PriradorFarmFeatureId = "053d6e16-08c0-49f7-bc22-84885c96a62f";
        internal const int NewBuildFeatureId = 1022;
        internal const string SubscriptionPageJS = "PriradorSubscriptionPageJS";
        internal const string SubscriptionPageJSFileName = "Scripts/subscription.js";
        internal const string TimerJobName = "PriradorSubscriptionJob";
        internal const string TimerJobDescription = "This timer job updates information about Prirador products subscription statuses, based on sales records. Need Internet connection.";
        internal const string TimerJobDisplayName = "Prirador Subscription Timer Job";
        internal const string PriradorProcessName = "Prirador ONE";
        internal const string RegularProcessName = "Regular";
        /*
         * Event management
         */
        internal const string TimerJobNotificationName = "PriradorNotificationJob";
        /// <summary>
        /// This value and the other two Description constants are the same string, so they cannot
        /// tell the jobs apart.
        /// </summary>
        internal const string DescriptionESM = "Description";
        internal const string TimerJobNotificationDisplayName = "Prirador Notification Timer Job";

        /*
         * Reporting
         */
        internal const string TimerJobReportingName = "PriradorReportingJob";
        internal const string DescriptionReporting = "Description";
        internal const string TimerJobReportingDisplayName = "Prirador Reporting Job";

        internal const string SupportMail = "support@virtosoftware.com";

        internal const string TimerJobProviderLicensingDisplayName = "Prirador ONE License Timer Job";
        internal const string DescriptionProviderLicensing = "Description";
        internal const string TimerJobLicensingName = "PriradorOneLicenseJob";

        internal const string TimerJobNewBuildName = "PriradorNewVersionNotificationJob";
        internal const string TimerJobNewBuildDescription = "Checks availability of new versions of installed Prirador products on PriradorSoftware website";
        internal const string TimerJobNewBuildDisplayName = "Prirador New Version Notification Job";
    }
}

/*
 * Registers or withdraws web.config entries for the web application that hosts the feature, driven
 * by SharePoint feature activation and deactivation. Both events call Configure, which finds the
 * web application through the feature's site or web parent. It then passes that application to
 * three Process methods, which build SPWebConfigModification entries under one owner and add them
 * on activation or remove them on deactivation. Those methods only change the application's
 * modification list, so Configure saves the list and asks the farm web service to apply it. The
 * entries cover a script resource handler, a license section with its declaration, and a compiled
 * assembly reference.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.Config {
    [CLSCompliant(false), Guid("bf5d389d-c215-4a3e-8a1a-c62547e2e95e")]
    public class FeatureReceiver : SPFeatureReceiver {
        /// <summary>
        /// Handler entry used as the Value of the first modification; its path attribute matches
        /// the Name XPath that looks the node up again.
        /// </summary>
        private const string ScriptResourceHandlerWebConfig = @"<add verb=""GET,HEAD"" path=""ScriptResource.axd"" type=""System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35"" validate=""false""/>";
        /// <summary>
        /// This declares the prirador.license section group. Without the declaration, ASP.NET
        /// cannot parse the prirador.license element placed under configuration.
        /// </summary>
        private const string LicenseSectionGroupWebConfig = @"<sectionGroup name=""prirador.license"">" +
                                                            @"<section name=""licenseProvider"" type=""Prirador.Licensing.LicenseStorageSection, Prirador.Licensing, Version=1.0.0.0, Culture=neutral, PublicKeyToken=e5ce58b869e7e615""/></sectionGroup>"
            ;
        /// <summary>
        /// Format template whose {0} receives the ISAPI subfolder setup path; the backslash after
        /// it makes the storage path end with a separator.
        /// </summary>
        private const string LicenseWebConfig = @"<prirador.license>" +
                                                @"<licenseProvider defaultProvider=""fileProvider"" allowUpload=""True"" licenseServerUri="""">" +
                                                @"<providers><add name=""fileProvider"" type=""Prirador.Licensing.FileStorageProvider, Prirador.Licensing, Version=1.0.0.0, Culture=neutral, PublicKeyToken=e5ce58b869e7e615"" storagePath=""{0}\""/></providers>" +
                                                @"</licenseProvider></prirador.license>"
            ;

        /// <summary>
        /// The assembly string here must match the one in the Name XPath of
        /// ProcessAjaxControlToolkitWebConfigModifications, or the node check would not match the
        /// element this value creates.
        /// </summary>
        private const string AjaxControlToolkitWebConfig = "<add assembly=\"AjaxControlToolkit, Version=3.0.20820.28486, Culture=neutral, PublicKeyToken=28f01b0e84b6d53e\" />";
        /// <summary>
        /// Install and uninstall do nothing, so web.config changes follow only activation and
        /// deactivation, where the feature's parent scope is known.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties) {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties) {
        }

        public override void FeatureActivated(SPFeatureReceiverProperties properties) {
            Configure(properties, false);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties) {
            Configure(properties, true);
        }

        /// <summary>
        /// isUninstalling selects removal instead of addition in every Process call.
        /// </summary>
        private void Configure(SPFeatureReceiverProperties properties, bool isUninstalling) {
            if (properties == null)
                throw new ArgumentNullException("properties");

            SPWebApplication webApplication = null;
            // A site-scoped feature has an SPSite parent and a web-scoped one an SPWeb; both lead
            // to the same web application. Any other parent leaves webApplication null, and the
            // method throws before changing any configuration.
            var site = properties.Feature.Parent as SPSite;
            if (site == null) {
                var web = properties.Feature.Parent as SPWeb;
                if (web != null)
                    webApplication = web.Site.WebApplication;
            } else
                webApplication = site.WebApplication;
            if (webApplication == null) {
                throw new FileNotFoundException();
            }

            ProcessWebConfigModifications(webApplication, isUninstalling);
            ProcessLicenseWebConfigModifications(webApplication, isUninstalling);
            ProcessAjaxControlToolkitWebConfigModifications(webApplication, isUninstalling);

            // Update saves the changed modification list. Registered changes reach the web.config
            // files only then, where every server in the farm applies them, so all three Process
            // calls must run first.
            webApplication.Update();
            webApplication.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
        }

        private static void ProcessWebConfigModifications(SPWebApplication webApplication, bool isUninstalling) {
            // EnsureChildNode treats Name as an XPath relative to Path and adds Value only when no
            // node matches, so activating again does not duplicate the handler. The same Owner
            // value is used by all three methods.
            var spWebConfigModification = new SPWebConfigModification {
                Owner = "Prirador.Calendar",
                Path = "configuration/system.web/httpHandlers",
                Name = "add[@path='ScriptResource.axd']",
                Sequence = 0, 
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Value = ScriptResourceHandlerWebConfig
            };
            // Remove runs only when Contains reports a match, so deactivating without an earlier
            // activation leaves the list unchanged.
            if (isUninstalling) {
                if (webApplication.WebConfigModifications.Contains(spWebConfigModification))
                    webApplication.WebConfigModifications.Remove(spWebConfigModification);
            } else webApplication.WebConfigModifications.Add(spWebConfigModification);
        }
        /// <summary>
        /// Builds the section declaration under configSections first, then the element at the
        /// configuration root that the declaration lets ASP.NET parse.
        /// </summary>
        private static void ProcessLicenseWebConfigModifications(SPWebApplication webApplication, bool isUninstalling) {
            var spWebConfigModification = new SPWebConfigModification {
                Owner = "Prirador.Calendar",
                Path = "configuration/configSections",
                Name = "sectionGroup[@name='prirador.license']",
                Sequence = 0,
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Value = LicenseSectionGroupWebConfig
            };
            if (isUninstalling) {
                if (webApplication.WebConfigModifications.Contains(spWebConfigModification))
                    webApplication.WebConfigModifications.Remove(spWebConfigModification);
            } else webApplication.WebConfigModifications.Add(spWebConfigModification);
            // This element sits directly under configuration, next to configSections. Its name
            // must equal the declared section group name, prirador.license.
            spWebConfigModification = new SPWebConfigModification {
                Owner = "Prirador.Calendar",
                Path = "configuration",
                Name = "prirador.license",
                Sequence = 0, 
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Value = string.Format(LicenseWebConfig, SPUtility.GetGenericSetupPath(@"ISAPI\Prirador.Calendar"))
            };
            // Same add-or-remove rule as for the declaration entry above.
            if (isUninstalling) {
                if (webApplication.WebConfigModifications.Contains(spWebConfigModification))
                    webApplication.WebConfigModifications.Remove(spWebConfigModification);
            } else webApplication.WebConfigModifications.Add(spWebConfigModification);
        }

        /// <summary>
        /// Adds the toolkit assembly under compilation/assemblies so pages can compile against it;
        /// the Name XPath selects the add element by its full assembly string.
        /// </summary>
        private static void ProcessAjaxControlToolkitWebConfigModifications(SPWebApplication webApplication, bool isUninstalling) {
            var spWebConfigModification = new SPWebConfigModification {
                Owner = "Prirador.Calendar",
                Path = "configuration/system.web/compilation/assemblies",
                Name = "add[@assembly='AjaxControlToolkit, Version=3.0.20820.28486, Culture=neutral, PublicKeyToken=28f01b0e84b6d53e']",
                Sequence = 0,
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Value = AjaxControlToolkitWebConfig
            };
            if (isUninstalling) {
                if (webApplication.WebConfigModifications.Contains(spWebConfigModification))
                    webApplication.WebConfigModifications.Remove(spWebConfigModification);
            } else webApplication.WebConfigModifications.Add(spWebConfigModification);
        }
    }
}

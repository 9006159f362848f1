/*
 * Sets up and tears down an email timer job and license settings for the web application that owns
 * a site- or web-scoped SharePoint feature. On activation it deletes every job named
 * "Prirador_Alerts_Customizer_Job", registers a new SendEmailJob on a one-minute schedule, then
 * adds two web.config modifications. On deactivation it deletes jobs with that name and removes
 * the same two modifications. Both paths end in ConfigureWebApp, which finds the web application
 * again, has ApplyConfigModification edit its modification collection, saves it, and pushes the
 * changes to the farm. Install and uninstall do nothing.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Prirador.SharePoint.AlertSendJob;

namespace Prirador.SharePoint.Alert.Config
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>
    [Guid("bf5d389d-c215-4a3e-8a1a-c62547e2e99e")]
    [CLSCompliant(false)]
    public class FeatureReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// This is inserted under configSections so that the prirador.license.alerts element in
        /// LicenseConfig can be parsed.
        /// </summary>
        private const string SectionGroup = "<sectionGroup name=\"prirador.license.alerts\"><section name=\"licenseProvider\" type=\"Prirador.Licensing.LicenseStorageSection, Prirador.SharePoint.AlertsReceivers, Version=14.0.0.0, Culture=neutral, PublicKeyToken=1b614c8841aa5f16\"/></sectionGroup>";
        /// <summary>
        /// {0} is filled with a path under the SharePoint setup folder, and the escaped \\ appends
        /// a trailing backslash. For example, "...\TEMPLATE\CONTROLTEMPLATES\Prirador.Alert"
        /// becomes storagePath="...\Prirador.Alert\".
        /// </summary>
        private const string LicenseConfig = "<prirador.license.alerts><licenseProvider defaultProvider=\"fileProvider\" allowUpload=\"True\" licenseServerUri=\"\"><providers><add name=\"fileProvider\" type=\"Prirador.Licensing.FileStorageProvider, Prirador.SharePoint.AlertsReceivers, Version=14.0.0.0, Culture=neutral, PublicKeyToken=1b614c8841aa5f16\" storagePath=\"{0}\\\"/></providers></licenseProvider></prirador.license.alerts>";
        
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            if (properties == null)
            {
                throw new ArgumentNullException("properties");
            }

            // Get parent web application
            SPWebApplication parentApp = null;
            // The parent is tried as a site first and then as a web; any other parent type leaves
            // parentApp null and leads to the exception below.
            var parentSite = properties.Feature.Parent as SPSite;
            if (parentSite == null)
            {
                var parentWeb = properties.Feature.Parent as SPWeb;
                if (parentWeb != null)
                {
                    parentApp = parentWeb.Site.WebApplication;
                }
            }
            else
            {
                parentApp = parentSite.WebApplication;
            }

            if (parentApp == null)
            {
                throw new ArgumentNullException("Parent is not Web, Site or WebApplication");
            }

            // Every job whose name matches exactly is deleted, so duplicates left by earlier
            // activations are all cleared.
            foreach (var job in parentApp.JobDefinitions)
            {
                if (job.Name == "Prirador_Alerts_Customizer_Job")
                {
                    job.Delete();
                }
            }

            // Passing true makes ConfigureWebApp remove the web.config entries after the job is
            // gone.
            ConfigureWebApp(properties, true);
        }

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            if (properties == null)
            {
                throw new ArgumentNullException("properties");
            }

            // Get parent web application
            SPWebApplication parentApp = null;
            var parentSite = properties.Feature.Parent as SPSite;
            if (parentSite == null)
            {
                var parentWeb = properties.Feature.Parent as SPWeb;
                if (parentWeb != null)
                {
                    parentApp = parentWeb.Site.WebApplication;
                }
            }
            else
            {
                parentApp = parentSite.WebApplication;
            }

            if (parentApp == null)
            {
                throw new ArgumentNullException("Parent is not Web, Site or WebApplication");
            }

            // Delete existing send email job
            foreach (var job in parentApp.JobDefinitions)
            {
                // Clearing jobs with this name before creating a new one keeps repeated
                // activations from piling up extra definitions.
                if (job.Name == "Prirador_Alerts_Customizer_Job")
                {
                    job.Delete();
                }
            }

            var jobDef = new SendEmailJob(parentApp);
            // With Interval 1 and a window from second 0 to 59, the job runs once every minute at
            // some second inside that window.
            var everyMinute = new SPMinuteSchedule { BeginSecond = 0, EndSecond = 59, Interval = 1 };
            jobDef.Schedule = everyMinute;
            // The job definition is only persisted and picked up by the timer service once Update
            // is called.
            jobDef.Update();
            // Passing false makes ConfigureWebApp add the modifications rather than remove them.
            ConfigureWebApp(properties, false);
        }

        private void ConfigureWebApp(SPFeatureReceiverProperties properties, bool remove)
        {
            if (properties == null)
            {
                throw new ArgumentNullException("properties");
            }

            SPWebApplication parentApp = null;
            var parentSite = properties.Feature.Parent as SPSite;
            if (parentSite == null)
            {
                var parentWeb = properties.Feature.Parent as SPWeb;
                if (parentWeb != null)
                {
                    parentApp = parentWeb.Site.WebApplication;
                }
            }
            else
            {
                parentApp = parentSite.WebApplication;
            }

            if (parentApp == null)
            {
                // Unlike the two public handlers, an unresolved parent here raises
                // FileNotFoundException rather than ArgumentNullException.
                throw new System.IO.FileNotFoundException();
            }

            // Edits only change the stored collection; Update saves it, and
            // ApplyWebConfigModifications then writes the changes into web.config across the
            // farm's web service.
            ApplyConfigModification(parentApp, remove);
            parentApp.Update();
            SPWebService webService = parentApp.Farm.Services.GetValue<SPWebService>();
            webService.ApplyWebConfigModifications();
        }

        private static void ApplyConfigModification(SPWebApplication parentApp, bool remove)
        {
            // For EnsureChildNode the name is an XPath that finds the node under configSections,
            // so the sectionGroup is added only if it is missing and can be matched again for
            // removal.
            var sectionModification = new SPWebConfigModification(
                "sectionGroup[@name='prirador.license.alerts']",
                "configuration/configSections")
            {
                Owner = "Prirador.Alerts",
                Sequence = 0,
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Value = SectionGroup
            };
            if (remove)
            {
                // Removal happens only when the collection reports a matching entry, so
                // deactivating without a previous activation leaves the collection unchanged.
                if (parentApp.WebConfigModifications.Contains(sectionModification))
                {
                    parentApp.WebConfigModifications.Remove(sectionModification);
                }
            }
            else
            {
                parentApp.WebConfigModifications.Add(sectionModification);
            }

            // The element goes directly under configuration; the sectionGroup added above declares
            // it, so web.config can parse it.
            var licConfigModification = new SPWebConfigModification("prirador.license.alerts", "configuration")
            {
                Owner = "Prirador.Alerts",
                Sequence = 0,
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Value = string.Format(LicenseConfig, SPUtility.GetGenericSetupPath(@"TEMPLATE\CONTROLTEMPLATES\Prirador.Alert"))
            };
            if (remove)
            {
                if (parentApp.WebConfigModifications.Contains(licConfigModification))
                {
                    parentApp.WebConfigModifications.Remove(licConfigModification);
                }
            }
            else
            {
                parentApp.WebConfigModifications.Add(licConfigModification);
            }
        }

        /// <summary>
        /// Nothing happens at install; the job and web.config entries are created only at
        /// activation.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        /// <summary>
        /// Uninstalling does no cleanup; the job and web.config entries are removed only in
        /// FeatureDeactivating.
        /// </summary>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}

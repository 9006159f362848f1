/*
 * Tests the product registration done by the licensing feature receivers on a stub SharePoint
 * host. One test checks that a feature install registers a product in the farm property
 * TORBEREL_LICENSED_PRODUCTS and that uninstalling removes it. Another re-registers every
 * Products.xml and checks that no trial-licence failure is logged, and a third checks that
 * installing again keeps a single entry. Each test first starts the host from the stubs folder,
 * and all of them share that farm property.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.EventHandlers.Features;
using Prirador.Licensing.Registration;
using SharePointHost;
using Xunit;

namespace Prirador.Licensing.Tests
{
    public class RegistrationReceiverTests
    {
        /// <summary>
        /// The path climbs four levels from the test output directory, so it only finds stubs/Host
        /// while the build output sits at that depth.
        /// </summary>
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");

        /// <summary>
        /// Every test calls this before it reads HostRuntime.Features, HostRuntime.Errors or
        /// SPFarm.Local.
        /// </summary>
        internal static void StartHost() { HostRuntime.Start(HostRoot, "http://127.0.0.1:8080"); }

        private static SPFeatureDefinition BulkCheckInRegistration()
        {
            // Single throws unless exactly one feature both uses PriradorRegReceiver and has a
            // root folder ending in that name.
            return HostRuntime.Features.Single(f => f.ReceiverType == typeof(PriradorRegReceiver) && f.RootDirectory.EndsWith("PriradorBulkCheckInReg"));
        }

        [Fact]
        public void FeatureInstallRegistersTheProductAndUninstallRemovesIt()
        {
            StartHost();
            var feature = BulkCheckInRegistration();
            // The install already happened when the host started, so an error prefixed with the
            // feature's display name would mean registration failed there.
            Assert.DoesNotContain(HostRuntime.Errors, e => e.StartsWith(feature.DisplayName));
            Assert.Contains("Prirador.SharePoint.BulkCheckIn.wsp", (string)SPFarm.Local.Properties["TORBEREL_LICENSED_PRODUCTS"]);
            var product = new ProductRegistration().GetProduct("Prirador.SharePoint.BulkCheckIn.wsp");
            Assert.Equal("Prirador Bulk Check In", product.Name);

            // The uninstall is called directly, with null as the second argument of the
            // properties.
            new PriradorRegReceiver().FeatureUninstalling(new SPFeatureReceiverProperties(feature, null));
            Assert.DoesNotContain("Prirador.SharePoint.BulkCheckIn.wsp", (string)SPFarm.Local.Properties["TORBEREL_LICENSED_PRODUCTS"]);
        }

        /// <summary>Registered anew, each part's product runs the licence check that its own Products.xml names, by reflection
        /// (as in the host, whose bin holds every part).</summary>
        [Fact]
        public void EachPartsProductFindsTheLicenceCheckItNames()
        {
            StartHost();
            // Feature code is loaded by reflection, so a missing assembly is looked up as
            // bin/<simple name>.dll under the host root; returning null lets the load fail as
            // usual.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                var file = Path.Combine(HostRoot, "bin", new AssemblyName(args.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
            var log = new StringWriter();
            var host = SPDiagnosticsService.Log;
            // Failures are only logged, so the log is swapped for a writer that the assertion can
            // read; the finally block restores the host's log even if registration throws.
            SPDiagnosticsService.Log = log;
            try
            {
                foreach (var products in Directory.GetFiles(Path.Combine(HostRoot, "14", "TEMPLATE", "FEATURES"), "Products.xml", SearchOption.AllDirectories).Select(File.ReadAllText))
                {
                    // Removing first makes each Products.xml register as new rather than meet an
                    // entry that is already there.
                    new ProductRegistration().RemoveProducts(products);
                    new ProductRegistration().AddProducts(products);
                }
            }
            finally { SPDiagnosticsService.Log = host; }
            Assert.DoesNotContain("RegisterTrialLicenses failed", log.ToString());
        }

        [Fact]
        public void InstallingTwiceKeepsOneEntry()
        {
            StartHost();
            var feature = BulkCheckInRegistration();
            // The host start has already installed the feature, so this is the second install,
            // done through PriradorFeatureRegReceiver; Single fails if a second entry with that
            // name was appended.
            new PriradorFeatureRegReceiver().FeatureInstalled(new SPFeatureReceiverProperties(feature, null));
            Assert.Single(new ProductRegistration().GetProductsFromFarm(), p => p.Name == "Prirador Bulk Check In");
        }
    }
}

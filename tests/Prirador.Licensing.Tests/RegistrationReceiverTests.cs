using System;
using System.IO;
using System.Linq;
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
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");

        internal static void StartHost() { HostRuntime.Start(HostRoot, "http://127.0.0.1:8080"); }

        private static SPFeatureDefinition BulkCheckInRegistration()
        {
            return HostRuntime.Features.Single(f => f.ReceiverType == typeof(PriradorRegReceiver) && f.RootDirectory.EndsWith("PriradorBulkCheckInReg"));
        }

        [Fact]
        public void FeatureInstallRegistersTheProductAndUninstallRemovesIt()
        {
            StartHost();
            var feature = BulkCheckInRegistration();
            Assert.DoesNotContain(HostRuntime.Errors, e => e.StartsWith(feature.DisplayName));
            Assert.Contains("Prirador.SharePoint.BulkCheckIn.wsp", (string)SPFarm.Local.Properties["TORBEREL_LICENSED_PRODUCTS"]);
            var product = new ProductRegistration().GetProduct("Prirador.SharePoint.BulkCheckIn.wsp");
            Assert.Equal("Prirador Bulk Check In", product.Name);

            new PriradorRegReceiver().FeatureUninstalling(new SPFeatureReceiverProperties(feature, null));
            Assert.DoesNotContain("Prirador.SharePoint.BulkCheckIn.wsp", (string)SPFarm.Local.Properties["TORBEREL_LICENSED_PRODUCTS"]);
        }

        [Fact]
        public void InstallingTwiceKeepsOneEntry()
        {
            StartHost();
            var feature = BulkCheckInRegistration();
            new PriradorFeatureRegReceiver().FeatureInstalled(new SPFeatureReceiverProperties(feature, null));
            Assert.Single(new ProductRegistration().GetProductsFromFarm(), p => p.Name == "Prirador Bulk Check In");
        }
    }
}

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

        /// <summary>Starts the host with 019's registration feature under 14\TEMPLATE, where SharePoint's setup puts it.</summary>
        internal static void StartHost()
        {
            var source = Path.GetFullPath(Path.Combine(HostRoot, "..", "..", "019_Prirador", "TEMPLATE"));
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(HostRoot, "14", "TEMPLATE", file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
        }

        [Fact]
        public void FeatureInstallRegistersTheProductAndUninstallRemovesIt()
        {
            StartHost();
            var feature = HostRuntime.Features.Single(f => f.ReceiverType == typeof(PriradorRegReceiver));
            Assert.DoesNotContain(HostRuntime.Errors, e => e.StartsWith(feature.DisplayName));
            Assert.Contains("Prirador.SharePoint.BulkCheckIn.wsp", (string)SPFarm.Local.Properties["TORBEREL_LICENSED_PRODUCTS"]);
            var product = new ProductRegistration().GetProduct("Prirador.SharePoint.BulkCheckIn.wsp");
            Assert.Equal("Prirador Bulk Check In", product.Name);

            new PriradorRegReceiver().FeatureUninstalling(new SPFeatureReceiverProperties(feature, null));
            Assert.Empty(new ProductRegistration().GetProductsFromFarm());
        }

        [Fact]
        public void InstallingTwiceKeepsOneEntry()
        {
            StartHost();
            var feature = HostRuntime.Features.Single(f => f.ReceiverType == typeof(PriradorRegReceiver));
            new PriradorFeatureRegReceiver().FeatureInstalled(new SPFeatureReceiverProperties(feature, null));
            Assert.Single(new ProductRegistration().GetProductsFromFarm());
        }
    }
}

using System;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Prirador.Licensing.Tests
{
    /// <summary>ProductManager as 051's licence manager calls it: no licence is found and the licence server refuses.</summary>
    public class ProductManagerTests
    {
        private static string StartHost()
        {
            RegistrationReceiverTests.StartHost();
            // The refusing licence server's fixed port may be held by another host on this machine (it refuses as well).
            try { LicenseServer.RefusingLicenseServer.Start(); } catch (System.Net.Sockets.SocketException) { }
            return SPServer.Local.Id.ToString();
        }

        [Fact]
        public void UnlicensedProductReportsError()
        {
            Assert.Equal((int)LicenseStatusType.Error, ProductManager.GetLicenseStatus(typeof(ProductManagerTests), StartHost()));
        }

        [Fact]
        public void OnlineActivationAndActivationCodeAreRefused()
        {
            var server = StartHost();
            Assert.ThrowsAny<Exception>(() => ProductManager.ActivateOnline(typeof(ProductManagerTests), server));
            Assert.ThrowsAny<Exception>(() => ProductManager.ActivateByCode(typeof(ProductManagerTests), "SENT-0000-0000", server));
        }

        [Fact]
        public void MissingServerIsRejected()
        {
            Assert.Throws<ArgumentNullException>(() => ProductManager.GetLicenseStatus(typeof(ProductManagerTests), ""));
        }
    }
}

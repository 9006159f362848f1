/*
 * VLicense validates through the provider its attribute names. The tests check that, with no
 * licence or product key, validation fails with error E_MissingPublicKey whether it goes through
 * LicenseManager or through SecureLicenseManager.Validate directly.
 */
using System;
using System.ComponentModel;
using Xunit;

namespace ZaltaVex.Licensing.v3.Tests
{
    /// <summary>A product's licence class, as the parts write it: validation through the runtime's provider.</summary>
    [LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense
    {
        /// <summary>
        /// Returns true only when validation returns a SecureLicense, and any exception counts as
        /// false.
        /// </summary>
        public bool CheckLicense()
        {
            try
            {
                return LicenseManager.Validate(typeof(VLicense), this) is SecureLicense;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class ChainTests
    {
        [Fact]
        public void ProductWithoutLicenceIsRefused()
        {
            Assert.False(new VLicense().CheckLicense());
        }

        [Fact]
        public void RefusalNamesTheMissingProductKey()
        {
            var ex = Assert.Throws<SecureLicenseException>(() => LicenseManager.Validate(typeof(VLicense), new VLicense()));
            Assert.Equal("E_MissingPublicKey", ex.ErrorId);
        }

        [Fact]
        public void DirectValidateRefusesAsTheAttributeDoes()
        {
            var ex = Assert.Throws<SecureLicenseException>(() => SecureLicenseManager.Validate(new VLicense(), null, new LicenseValidationRequestInfo()));
            Assert.Equal("E_MissingPublicKey", ex.ErrorId);
        }
    }
}

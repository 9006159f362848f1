/*
 * Extends the base licence validator with two extra checks that bind a licence to one machine code
 * and one serial number.
 */
using System;

namespace Rhino.Licensing
{
    internal class ProductLicenseValidator : AbstractLicenseValidator
    {
        /// <summary>
        /// Holds the licence XML text passed to the constructor and exposed to the base class
        /// through the overridden License.
        /// </summary>
        private string _license;
        protected override string License
        {
            get { return _license; }
            set { _license = value; }
        }

        private string _userName;
        private string _userName_Property
        {
            get { return _userName; }
            set { _userName = value; }
        }

        private string _serialNumber;
        private string _serialNumber_Property
        {
            get { return _serialNumber; }
            set { _serialNumber = value; }
        }

        /// <summary>
        /// userName is the ZaltaVex machine code. It and serialNumber are compared with the
        /// licence's mc and sn attributes.
        /// </summary>
        public ProductLicenseValidator(string publicKey, string license, string userName, string serialNumber)
            : base(publicKey)
        {
            License = license;
            _userName_Property = userName;
            _serialNumber_Property = serialNumber;
        }

        /// <summary>
        /// Base validation runs first. Then the licence's mc and sn attributes must equal the
        /// values given to the constructor, compared with object Equals, and either mismatch throws
        /// LicenseFileNotFoundException.
        /// </summary>
        public override void AssertValidLicense()
        {
            base.AssertValidLicense();

            if (!LicenseAttributes["mc"].Equals(_userName_Property))
                throw new LicenseFileNotFoundException();

            if (!LicenseAttributes["sn"].Equals(_serialNumber_Property))
                throw new LicenseFileNotFoundException();
        }
    }
}

/*
 * Checks a subscription license against the machine it runs on. After the base validator's checks
 * pass, the license's "mc" attribute must equal the machine code and its "sn" attribute must equal
 * the serial number given to the constructor. Otherwise LicenseFileNotFoundException is thrown.
 */
using System;
using System.Security.Cryptography;

namespace Rhino.Licensing
{
    internal class SubscriptionLicenseValidator : AbstractLicenseValidator
    {
        private string serialNumber;
        private string machineCode;

        protected override string License 
        {
            get;
            set;
        }

        private string MachineCode 
        {
            get { return machineCode; }
            set { machineCode = value; }
        }

        private string SerialNumber
        {
            get { return serialNumber; }
            set { serialNumber = value; }
        }

        public SubscriptionLicenseValidator(string publicKey, string license, string machineCode, string serialNumber)
            : base(publicKey)
        {
            this.License = license;
            this.machineCode = machineCode;
            this.serialNumber = serialNumber;
        }
        public override void AssertValidLicense()
        {
            base.AssertValidLicense();

            // The machine check runs first, so a license issued for another machine fails here
            // even if its serial number matches.
            if (!LicenseAttributes["mc"].Equals(machineCode))
            {
                throw new LicenseFileNotFoundException();
            }

            if (!LicenseAttributes["sn"].Equals(serialNumber))
            {
                throw new LicenseFileNotFoundException();
            }
        }
    }
}

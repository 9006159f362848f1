/*
 * License validator bound to one license text. On top of the base class's checks, it requires the
 * license's mc and sn attributes to match a given machine code and serial number.
 */
using System;

namespace Rhino.Licensing
{
    class SubscriptionLicenseValidator : AbstractLicenseValidator
    {
        private string license;
        private string machineCode;
        private string serialNumber;
        protected override string License
        {
            get { return license; }
            set { license = value; }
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
            this.MachineCode = machineCode;
            this.SerialNumber = serialNumber;
        }
        /// <summary>
        /// Asserts the valid license.
        /// </summary>
        public override void AssertValidLicense()
        {
            // The base check runs first. A machine code or serial number mismatch then throws
            // LicenseFileNotFoundException, so a license issued for another server or subscription
            // is rejected even when the base check passes.
            base.AssertValidLicense();            
            if (!this.LicenseAttributes["mc"].Equals(this.MachineCode))
            {
                throw new LicenseFileNotFoundException();
            }
            if (!this.LicenseAttributes["sn"].Equals(this.SerialNumber))
            {
                throw new LicenseFileNotFoundException();
            }
        }

    }
}

/*
 * Validates a subscription license in two stages. The base class checks the license with the
 * public key given to it, then the license's "mc" and "sn" attributes must equal the machine code
 * and serial number passed to the constructor.
 */
namespace Rhino.Licensing
{
	class SubscriptionLicenseValidator : AbstractLicenseValidator
	{
		protected override string License { get; set; }

		string MachineCode { get; set; }

		string SerialNumber { get; set; }

		/// <summary>
		/// Sets the machine code and serial number to validate the license with.
		/// </summary>
		/// <param name="publicKey">RSAKeyValue XML public key.</param>
		/// <param name="license">Signed License to verify.</param>
		/// <param name="machineCode">Machine code to verify license against.</param>
		/// <param name="serialNumber">Serial number to verify license against.</param>
        public SubscriptionLicenseValidator(string publicKey, string license, string machineCode, string serialNumber) : base(publicKey)
        {
            License = license;
            MachineCode = machineCode;
            this.SerialNumber = serialNumber;
        }

		public override void AssertValidLicense()
		{
			base.AssertValidLicense();

            // A license issued for another machine or serial fails here even when the base check
            // has passed.
            if (!LicenseAttributes["mc"].Equals(MachineCode))
                throw new LicenseFileNotFoundException();

            if (!LicenseAttributes["sn"].Equals(SerialNumber))
                throw new LicenseFileNotFoundException();
		}
    }
}

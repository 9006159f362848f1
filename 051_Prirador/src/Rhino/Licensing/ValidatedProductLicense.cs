/*
 * Validator that adds a match on the license's mc and sn attributes to the base license check. The
 * constructor stores the license text, the expected machine code and the expected serial number.
 * AssertValidLicense runs the base check first, so LicenseAttributes is read only after that check
 * succeeds. It then throws LicenseFileNotFoundException on any mismatch.
 */
using System;

namespace Rhino.Licensing
{
	internal class ValidatedProductLicense : AbstractLicenseValidator
	{
		private string _license;
		private string _machineCode;
		private string _serialNumber;

		protected override string License
		{
			get { return _license; }
			set { _license = value; }
		}

		private string MachineCode
		{
			get { return _machineCode; }
			set { _machineCode = value; }
		}

		private string SerialNumber
		{
			get { return _serialNumber; }
			set { _serialNumber = value; }
		}



		/// <summary>
		/// SubscriptionManager passes decoded license XML text here as licenseFilePath, and it is
		/// stored as License.
		/// </summary>
		public ValidatedProductLicense(string premadePublicKeyXml, string licenseFilePath, string premadeMachineCode,
			string premadeSerialNumber) : base(premadePublicKeyXml)
		{
			License = licenseFilePath;
			MachineCode = premadeMachineCode;
			SerialNumber = premadeSerialNumber;
		}

		public override void AssertValidLicense()
		{
			base.AssertValidLicense();

			if (LicenseAttributes["mc"].Equals(MachineCode) == false)
				throw new LicenseFileNotFoundException();

			if (LicenseAttributes["sn"].Equals(SerialNumber) == false)
				throw new LicenseFileNotFoundException();
		}
	}
}

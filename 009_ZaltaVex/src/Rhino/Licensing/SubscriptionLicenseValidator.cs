/*
 * Validates a subscription license by running the base validation of AbstractLicenseValidator and
 * then requiring the license's "mc" and "sn" attributes to match the machine code and serial given
 * to the constructor. SubscriptionLicense creates one for each check, passing its public key and
 * the decoded license XML.
 */
using System;

namespace Rhino.Licensing
{
	internal class SubscriptionLicenseValidator : AbstractLicenseValidator
	{
		private string _license;
		private string _machineCodeStored;
		private string _serialNumber;

		protected override string License
		{
			get { return _license; }
			set { _license = value; }
		}
		private string MachineCode
		{
			get { return _machineCodeStored; }
			set { _machineCodeStored = value; }
		}
		private string Serial
		{
			get { return _serialNumber; }
			set { _serialNumber = value; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SubscriptionLicenseValidator"/> class.
		/// </summary>
		/// <param name="key">The license public key</param>
		/// <param name="license">License XML</param>
		/// <param name="macId">Machine code</param>
		/// <param name="sn">Serial number</param>
		public SubscriptionLicenseValidator(string key, string license, string macId, string sn)
			: base(key)
		{
			License = license;
			MachineCode = macId;
			Serial = sn;
		}

		/// <summary>
		/// Assert that the license is valid and current
		/// </summary>
		public override void AssertValidLicense()
		{
			base.AssertValidLicense();
			// These checks run only after the base assertion returns without throwing. Both
			// require an exact match, and both throw the same LicenseFileNotFoundException, so
			// callers cannot tell which value differed.
			if (!LicenseAttributes["mc"].Equals(MachineCode))
			{
				throw new LicenseFileNotFoundException();
			}

			if (!LicenseAttributes["sn"].Equals(Serial))
			{
				throw new LicenseFileNotFoundException();
			}
		}
	}
}

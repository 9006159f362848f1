/*
 * Binds a license to one machine and one serial number. After the base validator's check passes,
 * it also requires the license attributes mc and sn to equal the values given to the constructor,
 * and it throws LicenseFileNotFoundException on either mismatch.
 */
using System;
using System.Security.Cryptography;
using ZaltaVex.Licensing.v3;

namespace Rhino.Licensing
{
	internal class RsaLicenseValidator : AbstractLicenseValidator
	{
		public RsaLicenseValidator(string publicKey, string license, string macAddress, string sn)
			: base(publicKey)
		{
			License = license;
			MacAddressId = macAddress;
			SerialNo = sn;
		}

		private string _license;
		protected override string License { get { return _license; } set { _license = value; } }

		private string _machineId;
		private string MacAddressId { get { return _machineId; } set { _machineId = value; } }

		private string _serialNo;
		private string SerialNo { get { return _serialNo; } set {  _serialNo = value; } }

		public override void AssertValidLicense()
		{
			base.AssertValidLicense();
			// mc is compared with the MachineIdentity value that SubscriptionManager passes in.
			if (!LicenseAttributes["mc"].Equals(MacAddressId))
			{
				throw new LicenseFileNotFoundException();
			}
			if (!LicenseAttributes["sn"].Equals(SerialNo))
			{
				throw new LicenseFileNotFoundException();
			}
		}
	}
}

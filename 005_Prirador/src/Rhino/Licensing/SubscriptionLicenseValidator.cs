/*
 * Validates a subscription license and binds it to one machine and one serial number. After the
 * base validation passes, the license's mc and sn attributes must equal the constructor's values,
 * and any mismatch is thrown as LicenseFileNotFoundException.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Rhino.Licensing
{
	internal class SubscriptionLicenseValidator : AbstractLicenseValidator
	{
		private string license;
        private string mc;
        private string snNumber;
        protected override string License
        {
			get { return license; }
			set { license = value; }
		}
		private string Mc
		{
			get { return mc; }
			set { mc = value; }
		}
		private string SnNumber
		{
			get { return snNumber; }
			set { snNumber = value; }
		}

		public SubscriptionLicenseValidator(string publicKey, string license, string mc, string snNumber)
			: base(publicKey)
		{
			License = license;
			Mc = mc;
			SnNumber = snNumber;
		}

		public override void AssertValidLicense()
		{
			base.AssertValidLicense();
			if (!LicenseAttributes["mc"].Equals(Mc))
			{
				throw new LicenseFileNotFoundException();
			}
			if (!LicenseAttributes["sn"].Equals(SnNumber))
			{
				throw new LicenseFileNotFoundException();
			}
		}
		
	}
}

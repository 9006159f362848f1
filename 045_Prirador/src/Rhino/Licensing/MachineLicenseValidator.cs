/*
 * Runs the base validator's checks and then ties the license to one machine and one serial number.
 * The constructor passes the modulus to the base class and stores the license text, machine code
 * and serial number for AssertValidLicense.
 */
using System;

namespace Rhino.Licensing
{
	/// <summary>
	/// Summary description for MachineLicenseValidator.
	/// </summary>
	class MachineLicenseValidator : AbstractLicenseValidator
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
		


		public MachineLicenseValidator(string modulus, string license, string machineCode, string serialNumber)
			: base(modulus)
		{
			License = license;
			MachineCode = machineCode;
			SerialNumber = serialNumber;
		}



		public override void AssertValidLicense()
		{
			base.AssertValidLicense();

			// Compared after the base check. A mismatch in either the mc or the sn attribute
			// throws LicenseFileNotFoundException.
			if(!LicenseAttributes["mc"].Equals(MachineCode))
				throw new LicenseFileNotFoundException();

			if(!LicenseAttributes["sn"].Equals(SerialNumber))
				throw new LicenseFileNotFoundException();
		}
	}
}

/*
 * Checks a signed XML license and then ties it to one machine and one serial number. The
 * constructor stores the license text, machine code and serial. AssertValidLicense runs the base
 * class's signature check first, then compares the license's mc and sn attributes with the stored
 * values. A mismatch on either throws LicenseFileNotFoundException.
 */
using Microsoft.SharePoint.Administration;

namespace Rhino.Licensing
{
	/// <summary>For internal use only</summary>
	class XmlLicenseValidator : AbstractLicenseValidator
	{
		string _license;
		string _id;

		string cs;
		string hwid;

		#region Properties
		/// <summary>
		/// License file data
		/// </summary>
		protected override string License
		{
			set { _license = value; }
			get { return _license; }
		}
		/// <summary>
		/// Serial number the license must be issued for
		/// </summary>
		string _csn
		{
			set { cs = value; }
			get { return cs; }
		}

		string Machinecode
		{
			set { hwid = value; }
			get { return hwid; }
		}
		#endregion

		/// <summary>
		/// Constructor
		/// </summary>
		public XmlLicenseValidator(string publicKey, string licenseXml, string machineCode, string csn)
			: base(publicKey)
		{
			License = licenseXml;
			Machinecode = machineCode;
			// The base constructor receives only the public key; the license, machine code and
			// serial are set afterwards through these properties.
			_csn = csn;
		}

		/// <summary>
		/// Throws when license is invalid
		/// </summary>
		public override void AssertValidLicense()
		{
			// Verify that the license file is valid given a key file and public key file.
            base.AssertValidLicense();

			// Verify that the machine code is valid.
			if (!LicenseAttributes["mc"].Equals(Machinecode))
				throw new LicenseFileNotFoundException();

			// Verify that the site code is valid.
			if (!LicenseAttributes["sn"].Equals(_csn))
				throw new LicenseFileNotFoundException();
		}
	}
}

/*
 * Exception for a missing license file. ValidatedProductLicense.AssertValidLicense also throws it
 * when a license's mc or sn attribute does not match the expected value.
 */
using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
	/// <summary>
	/// Exception for a missing license file
	/// </summary>
	[Serializable]
	public class LicenseFileNotFoundException : RhinoLicensingException
	{
		public LicenseFileNotFoundException() {}

		public LicenseFileNotFoundException(string message) : base(message) {}

		public LicenseFileNotFoundException(string message, Exception inner) : base(message, inner) {}

		protected LicenseFileNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}
}

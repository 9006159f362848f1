/*
 * Serializable license exception whose constructors only forward to RhinoLicensingException.
 * MachineLicenseValidator throws it when the license's machine code or serial number differs from
 * the expected one.
 */
using System;

namespace Rhino.Licensing {
	/// <summary>
	/// Summary description for LicenseFileNotFoundException.
	/// </summary>
	[Serializable]
	public class LicenseFileNotFoundException : RhinoLicensingException {
		public LicenseFileNotFoundException() {}

		public LicenseFileNotFoundException(string message) : base(message) {}
		
		public LicenseFileNotFoundException(string message, Exception inner) : base(message, inner) {}

		protected LicenseFileNotFoundException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {}
	}
}

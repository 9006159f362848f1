/*
 * Serializable license exception whose constructors only forward to the base. SharePointLicense
 * throws it when no subscription key is stored for the server, or when the service replies that
 * the subscription is not found or has expired.
 */
using System;

namespace Rhino.Licensing {
	/// <summary>
	/// Summary description for LicenseNotFoundException. This exception is thrown when the license key for a application
	/// can't be found.
	/// </summary>
	[Serializable]
	public class LicenseNotFoundException : RhinoLicensingException {
		public LicenseNotFoundException() {}

		public LicenseNotFoundException(string message) : base(message) {}
		
		public LicenseNotFoundException(string message, Exception inner) : base(message, inner) {}

		protected LicenseNotFoundException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {}
	}
}

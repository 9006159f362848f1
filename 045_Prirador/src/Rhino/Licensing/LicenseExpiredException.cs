/*
 * Exception type for an expired license. It derives from RhinoLicensingException, and each
 * constructor passes its message, inner exception or serialization data straight to the base.
 */
using System;

namespace Rhino.Licensing {
	/// <summary>
	/// Summary description for LicenseExpiredException.
	/// </summary>
	public class LicenseExpiredException : RhinoLicensingException {
		public LicenseExpiredException() {}

		public LicenseExpiredException(string message) : base(message) {}
		
		public LicenseExpiredException(string message, Exception inner) : base(message, inner) {}

		public LicenseExpiredException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {}
	}
}

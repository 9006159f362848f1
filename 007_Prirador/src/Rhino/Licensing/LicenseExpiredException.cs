using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
	/// <summary>
	/// Thrown when Rhino Licensing has sensed a license file that has expired.
	/// </summary>
	public class LicenseExpiredException : RhinoLicensingException
	{
		/// <summary>
		/// Initializes a new instance of LicenseExpiredException class.
		/// </summary>
	    public LicenseExpiredException() { }
		/// <summary>
		/// Initializes a new instance of LicenseExpiredException class.
		/// </summary>
		public LicenseExpiredException(string message) : base(message) { }
		/// <summary>
		/// Initializes a new instance of LicenseExpiredException class.
		/// </summary>
		public LicenseExpiredException(string message, Exception inner) : base(message, inner) { }
		/// <summary>
		/// Initializes a new instance of LicenseExpiredException class.
		/// </summary>
		public LicenseExpiredException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}

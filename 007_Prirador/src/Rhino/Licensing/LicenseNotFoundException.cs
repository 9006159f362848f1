using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
	/// <summary>
	/// Thrown when Rhino Licensing cannot find a valid license file.
	/// </summary>
	[Serializable]
	public class LicenseNotFoundException : RhinoLicensingException
	{
		/// <summary>
		/// Initializes a new instance of LicenseNotFoundException class.
		/// </summary>
		public LicenseNotFoundException() { }
		/// <summary>
		/// Initializes a new instance of LicenseNotFoundException class.
		/// </summary>
		public LicenseNotFoundException(string message) : base(message) { }
		/// <summary>
		/// Initializes a new instance of LicenseNotFoundException class.
		/// </summary>
		public LicenseNotFoundException(string message, Exception inner) : base(message, inner) { }
		/// <summary>
		/// Initializes a new instance of LicenseNotFoundException class.
		/// </summary>
		protected LicenseNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}

using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
	/// <summary>
	/// Thrown when a license file does not match the machine code or serial number.
	/// </summary>
	[Serializable]
	public class LicenseFileNotFoundException : RhinoLicensingException
	{
		/// <summary>
		/// Initializes a new instance of LicenseFileNotFoundException class.
		/// </summary>
		public LicenseFileNotFoundException() { }
		/// <summary>
		/// Initializes a new instance of LicenseFileNotFoundException class.
		/// </summary>
		public LicenseFileNotFoundException(string message) : base(message) { }
		/// <summary>
		/// Initializes a new instance of LicenseFileNotFoundException class.
		/// </summary>
		public LicenseFileNotFoundException(string message, Exception inner) : base(message, inner) { }
		/// <summary>
		/// Initializes a new instance of LicenseFileNotFoundException class.
		/// </summary>
		protected LicenseFileNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}

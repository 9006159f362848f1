/*
 * Thrown by RsaLicenseValidator when the license's machine id or serial number does not match; it
 * derives from RhinoLicensingException and offers the standard constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
	/// <summary>
	/// This exception is strictly for API purposes,
	/// This exception should NOT escape the API barriers
	/// </summary>
	[Serializable]
	public class LicenseFileNotFoundException : RhinoLicensingException
	{
		public LicenseFileNotFoundException()
		{
		}

		public LicenseFileNotFoundException(string message) : base(message)
		{
		}

		public LicenseFileNotFoundException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected LicenseFileNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}

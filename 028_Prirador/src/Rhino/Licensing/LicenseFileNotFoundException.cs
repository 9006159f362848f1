/*
 * Serializable exception for a missing license file; every constructor forwards to
 * RhinoLicensingException, and the protected one rebuilds the exception during deserialization.
 */
namespace Rhino.Licensing
{
	using System;
	using System.Runtime.Serialization;

	[Serializable]
	public class LicenseFileNotFoundException : RhinoLicensingException
	{
		public LicenseFileNotFoundException()
		{
		}

		public LicenseFileNotFoundException(string message) : base(message)
		{
		}

		public LicenseFileNotFoundException(string message, Exception inner) : base(message, inner)
		{
		}

		protected LicenseFileNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}

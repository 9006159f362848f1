/*
 * Serializable exception for a license that cannot be found; constructors forward to
 * RhinoLicensingException, the protected one serving deserialization.
 */
namespace Rhino.Licensing
{
	using System;
	using System.Runtime.Serialization;

	[Serializable]
	public class LicenseNotFoundException : RhinoLicensingException
	{
		public LicenseNotFoundException()
		{
		}

		public LicenseNotFoundException(string message) : base(message)
		{
		}

		public LicenseNotFoundException(string message, Exception inner) : base(message, inner)
		{
		}

		protected LicenseNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}

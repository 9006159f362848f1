/*
 * Licensing exception for a missing license file; each constructor forwards to
 * RhinoLicensingException, and the serialization constructor is protected.
 */
using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
	[Serializable]
    public class LicenseFileNotFoundException : RhinoLicensingException
	{
		public LicenseFileNotFoundException()
		{
		}

		public LicenseFileNotFoundException(string message) : base(message)
		{
		}

		public LicenseFileNotFoundException(string message, Exception exception) : base(message, exception)
		{
		}

		protected LicenseFileNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}

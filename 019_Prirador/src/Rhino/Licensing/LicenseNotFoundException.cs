/*
 * Licensing exception for a license that cannot be found, distinct from the missing-file type;
 * each constructor only forwards to RhinoLicensingException.
 */
using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
	[Serializable]
    public class LicenseNotFoundException : RhinoLicensingException
	{
		public LicenseNotFoundException()
		{
		}

		public LicenseNotFoundException(string message) : base(message)
		{
		}

		public LicenseNotFoundException(string message, Exception exception) : base(message, exception)
		{
		}

		protected LicenseNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}

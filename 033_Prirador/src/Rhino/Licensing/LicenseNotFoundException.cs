/*
 * Serializable licensing exception, thrown when no stored subscription key exists or when the
 * service replies that the subscription is not found or expired.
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

		public LicenseNotFoundException(string message)
			:base(message)
		{
		}

		public LicenseNotFoundException(string message, Exception inner)
			:base(message, inner)
		{
		}

		protected LicenseNotFoundException(SerializationInfo info, StreamingContext context)
			:base(info, context)
		{
		}
	}
}

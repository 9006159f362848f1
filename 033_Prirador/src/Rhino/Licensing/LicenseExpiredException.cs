/*
 * Licensing exception for an expired license; its four constructors only pass their arguments to
 * the licensing base exception.
 */
namespace Rhino.Licensing
{
	using System;
	using System.Runtime.Serialization;

	public class LicenseExpiredException : RhinoLicensingException
	{
		public LicenseExpiredException()
		{
		}

		public LicenseExpiredException(string message)
			:base(message)
		{
		}

		public LicenseExpiredException(string message, Exception inner)
			:base(message, inner)
		{
		}

		public LicenseExpiredException(SerializationInfo info, StreamingContext context)
			:base(info, context)
		{
		}
	}
}

/*
 * Base exception for the licensing exceptions; every constructor is protected, so it is only
 * created through a derived type such as LicenseNotFoundException.
 */
namespace Rhino.Licensing
{
	using System;
	using System.Runtime.Serialization;

	[Serializable]
	public class RhinoLicensingException : Exception
	{
		protected RhinoLicensingException()
		{
		}

		protected RhinoLicensingException(string message) : base(message)
		{
		}

		protected RhinoLicensingException(string message, Exception inner) : base(message, inner)
		{
		}

		protected RhinoLicensingException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}

/*
 * Common base for the licensing exceptions; every constructor is protected, so only subclasses are
 * thrown, and catching this type catches all of them.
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
	public class RhinoLicensingException : Exception
	{
		protected RhinoLicensingException()
		{
		}

		protected RhinoLicensingException(string message) : base(message)
		{
		}

		protected RhinoLicensingException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected RhinoLicensingException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}

/*
 * Thrown by SubscriptionManager when no subscription key is stored or the activation service
 * replies NOT FOUND or EXPIRED; it derives from RhinoLicensingException.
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
	public class LicenseNotFoundException : RhinoLicensingException
	{
		public LicenseNotFoundException()
		{
		}

		public LicenseNotFoundException(string message) : base(message)
		{
		}

		public LicenseNotFoundException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected LicenseNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}

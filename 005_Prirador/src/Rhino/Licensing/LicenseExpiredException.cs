using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
	/// <summary>
	/// The license is expired
	/// </summary>
	public class LicenseExpiredException : RhinoLicensingException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseExpiredException"/> class.
		/// </summary>
		public LicenseExpiredException()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseExpiredException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		public LicenseExpiredException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseExpiredException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="innerException">The inner exception.</param>
		public LicenseExpiredException(string message, Exception innerException)
			: base(message, innerException)
		{}

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseExpiredException"/> class.
		/// </summary>
		/// <param name="info">The info.</param>
		/// <param name="context">The context.</param>
		public LicenseExpiredException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}

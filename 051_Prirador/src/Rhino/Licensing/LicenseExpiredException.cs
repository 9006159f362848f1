/*
 * Exception for an expired license, deriving from the shared licensing exception base. It adds no
 * members of its own. Its four constructors forward to the base for the empty, message,
 * message-with-inner and serialization cases. The serialization constructor passes
 * SerializationInfo and StreamingContext on so the base can restore its state.
 */
using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
	public class LicenseExpiredException : RhinoLicensingException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseExpiredException"/> class.
		/// </summary>
		public LicenseExpiredException() {}

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseExpiredException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		public LicenseExpiredException(string message) : base(message) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseExpiredException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="inner">The inner.</param>
		public LicenseExpiredException(string message, Exception inner) : base(message, inner) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseExpiredException"/> class.
		/// </summary>
		/// <param name="info">The info.</param>
		/// <param name="context">The context.</param>
		public LicenseExpiredException(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}
}

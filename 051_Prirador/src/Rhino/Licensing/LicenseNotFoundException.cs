using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
	/// <summary>
	/// Exception for a non-existent license (that was not a file)
	/// </summary>
	[Serializable]
	public class LicenseNotFoundException : RhinoLicensingException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseNotFoundException"/> class.
		/// </summary>
		public LicenseNotFoundException() {}

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseNotFoundException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		public LicenseNotFoundException(string message) : base(message) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseNotFoundException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="inner">The inner.</param>
		public LicenseNotFoundException(string message, Exception inner) : base(message, inner) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseNotFoundException"/> class.
		/// </summary>
		/// <param name="info">The info.</param>
		/// <param name="context">The context.</param>
		protected LicenseNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}
}

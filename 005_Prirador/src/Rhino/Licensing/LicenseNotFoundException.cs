using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
	/// <summary>
	/// The license file is not found in the proper directory, or is unreadable
	/// </summary>
    [Serializable]
    public class LicenseNotFoundException : RhinoLicensingException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseNotFoundException"/> class.
		/// </summary>
		public LicenseNotFoundException()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseNotFoundException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		public LicenseNotFoundException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseNotFoundException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="innerException">The inner exception.</param>
		public LicenseNotFoundException(string message, Exception innerException)
			: base(message, innerException)
		{}

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseNotFoundException"/> class.
		/// </summary>
		/// <param name="info">The info.</param>
		/// <param name="context">The context.</param>
		protected LicenseNotFoundException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}

using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
	/// <summary>
	/// The license file was not found in the application base directory
	/// </summary>
	[Serializable]
	public class LicenseFileNotFoundException : RhinoLicensingException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseFileNotFoundException"/> class.
		/// </summary>
		public LicenseFileNotFoundException()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseFileNotFoundException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		public LicenseFileNotFoundException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseFileNotFoundException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="innerException">The inner exception.</param>
		public LicenseFileNotFoundException(string message, Exception innerException)
			: base(message, innerException)
		{}

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseFileNotFoundException"/> class.
		/// </summary>
		/// <param name="info">The info.</param>
		/// <param name="context">The context.</param>
		protected LicenseFileNotFoundException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}

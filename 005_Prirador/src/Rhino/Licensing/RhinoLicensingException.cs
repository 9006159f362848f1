using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
	/// <summary>
	/// Base class for any of the errors present in licensing
	/// </summary>
    [Serializable]
    public class RhinoLicensingException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="RhinoLicensingException"/> class.
		/// </summary>
		protected RhinoLicensingException()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RhinoLicensingException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		protected RhinoLicensingException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RhinoLicensingException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="innerException">The inner exception.</param>
		protected RhinoLicensingException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RhinoLicensingException"/> class.
		/// </summary>
		/// <param name="info">The info.</param>
		/// <param name="context">The context.</param>
		protected RhinoLicensingException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}

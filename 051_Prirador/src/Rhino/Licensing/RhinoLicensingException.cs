/*
 * Common base for the licensing exceptions. All its constructors are protected, so only derived
 * types such as the not-found and expired exceptions are ever thrown.
 */
using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
	/// <summary>
	/// License Exception
	/// </summary>
	[Serializable]
	public class RhinoLicensingException : Exception
	{
		protected RhinoLicensingException() {}

		protected RhinoLicensingException(string message) : base(message) {}

		protected RhinoLicensingException(string message, Exception inner) : base(message, inner) {}

		protected RhinoLicensingException(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}
}

/*
 * Defines a serializable exception base; every constructor is protected, so instances are created
 * only through subclasses.
 */
using System;

namespace Rhino.Licensing {
	/// <summary>
	/// Summary description for RhinoLicensingException.
	/// </summary>
	[Serializable]
	public class RhinoLicensingException : Exception {
		protected RhinoLicensingException() {}
		protected RhinoLicensingException(string message) : base(message) {}
		protected RhinoLicensingException(string message, Exception inner) : base(message, inner) {}
		/// <summary>
		/// Used when a serialized instance is deserialized, letting the base Exception restore its
		/// stored state.
		/// </summary>
		protected RhinoLicensingException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {}
	}
}

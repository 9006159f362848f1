using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
    /// <summary>
    /// Base class for licensing exceptions.
    /// </summary>
    [Serializable]
    public class RhinoLicensingException : Exception
    {
        /// <summary>
        /// Initializes a new instance of RhinoLicensingException class.
        /// </summary>
        protected RhinoLicensingException() { }
        /// <summary>
        /// Initializes a new instance of RhinoLicensingException class.
        /// </summary>
        protected RhinoLicensingException(string message) : base(message) { }
        /// <summary>
        /// Initializes a new instance of RhinoLicensingException class.
        /// </summary>
        protected RhinoLicensingException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Initializes a new instance of RhinoLicensingException class.
        /// </summary>
        protected RhinoLicensingException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}

using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
    /// <summary>
    /// Base exception class used by Rhino Licensing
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
        protected RhinoLicensingException(string message) : base(message)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="RhinoLicensingException"/> class.
        /// </summary>
        protected RhinoLicensingException(string message, Exception inner)
            : base(message, inner)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="RhinoLicensingException"/> class.
        /// </summary>
        protected RhinoLicensingException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}

using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
    /// <summary>
    /// Exception thrown when no license at all is found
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
        public LicenseNotFoundException(string message) : base(message)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseNotFoundException"/> class.
        /// </summary>
        public LicenseNotFoundException(string message, Exception inner)
            : base(message, inner)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseNotFoundException"/> class.
        /// </summary>
        protected LicenseNotFoundException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}

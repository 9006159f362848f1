using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
    /// <summary>
    /// Exception thrown when the license file is missing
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
        public LicenseFileNotFoundException(string message) : base(message)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseFileNotFoundException"/> class.
        /// </summary>
        public LicenseFileNotFoundException(string message, Exception inner) : base(message, inner)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseFileNotFoundException"/> class.
        /// </summary>
        protected LicenseFileNotFoundException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}

/*
 * Exception type for a license whose expiration date has passed, derived from the library's base
 * licensing exception.
 */
using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
    /// <summary>
    /// Exception throw when a license expiration date is reached.
    /// </summary>
    public class LicenseExpiredException : RhinoLicensingException
    {

        public LicenseExpiredException()
        {
        }


        public LicenseExpiredException(string message) : base(message)
        {
        }


        public LicenseExpiredException(string message, Exception innerException) : base(message, innerException)
        {
        }


        /// <summary>
        /// Rebuilds the exception from serialized data through the base class constructor.
        /// </summary>
        public LicenseExpiredException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

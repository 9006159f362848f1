/*
 * Exception for an expired licence, with the usual constructors passing through to
 * RhinoLicensingException.
 */
using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
    public class LicenseExpiredException : RhinoLicensingException
    {
        public LicenseExpiredException()
        {}

        public LicenseExpiredException(string message ) : base( message )
        {}

        public LicenseExpiredException(string message , Exception exception ) : base( message, exception )
        {}

        /// <summary>
        /// Serialization constructor, public here unlike in the sibling exceptions.
        /// </summary>
        public LicenseExpiredException(SerializationInfo info , StreamingContext context ) : base( info, context )
        {}
    }
}

/*
 * Exception for a licence that fails to match or verify. ProductLicenseValidator throws it on a
 * machine code or serial mismatch, and SubscriptionManager throws it on an invalid XML signature.
 */
using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
    [Serializable]
    public class LicenseFileNotFoundException : RhinoLicensingException
    {
        #region Constructors
        public LicenseFileNotFoundException()
        {
        }

        public LicenseFileNotFoundException(string message) : base(message)
        {
        }

        public LicenseFileNotFoundException(string message, Exception exception) : base(message, exception)
        {
        }

        protected LicenseFileNotFoundException( SerializationInfo info , StreamingContext context ) : base( info, context )
        {
        }
        #endregion
    }
}

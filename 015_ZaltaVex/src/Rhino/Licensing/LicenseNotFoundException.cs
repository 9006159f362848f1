/*
 * Exception for a missing subscription; SubscriptionManager throws it when no key is stored or
 * when the service answers NOT FOUND or EXPIRED.
 */
using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
    [Serializable]
    public class LicenseNotFoundException : RhinoLicensingException
    {
        #region Constructors
        public LicenseNotFoundException()
        {
        }

        public LicenseNotFoundException(string message) : base(message)
        {
        }

        public LicenseNotFoundException(string message, Exception exception) : base(message, exception)
        {
        }

        protected LicenseNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
        #endregion
    }
}

/*
 * Defines the licensing exception hierarchy. RhinoLicensingException is the common base, so one
 * catch on it handles every license failure. The three subclasses only forward the standard
 * Exception constructors, including the serialization ones used when an exception is serialized.
 */
using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
    public class LicenseExpiredException : RhinoLicensingException
    {
        public LicenseExpiredException()
        {
        }

        public LicenseExpiredException(string message) : base(message)
        {
        }

        public LicenseExpiredException(string message, Exception inner) : base(message, inner)
        {
        }

        public LicenseExpiredException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// SubscriptionLicenseValidator throws this when the license's "mc" or "sn" attribute does not
    /// match the expected machine code or serial number.
    /// </summary>
    [Serializable]
    public class LicenseFileNotFoundException : RhinoLicensingException
    {
        public LicenseFileNotFoundException()
        {
        }

        public LicenseFileNotFoundException(string message)
            : base(message)
        {
        }

        public LicenseFileNotFoundException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected LicenseFileNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// SubscriptionManager throws this when no stored key exists, or when the service answers "NOT
    /// FOUND" or "EXPIRED".
    /// </summary>
    [Serializable]
    public class LicenseNotFoundException : RhinoLicensingException
    {
        public LicenseNotFoundException()
        {
        }

        public LicenseNotFoundException(string message)
            : base(message)
        {
        }

        public LicenseNotFoundException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected LicenseNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// The constructors are protected, so only derived types can be created, and code throws one of
    /// the subclasses above.
    /// </summary>
    [Serializable]
    public class RhinoLicensingException : Exception
    {
        /// <summary>
        /// 	Error
        /// </summary>
        protected RhinoLicensingException()
        {
        }

        /// <summary>
        /// 	Error with a message
        /// </summary>
        /// <param name = "message">The message.</param>
        protected RhinoLicensingException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// 	Error with a message and inner exception
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="inner">The inner.</param>
        protected RhinoLicensingException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// 	Serialization error
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        protected RhinoLicensingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

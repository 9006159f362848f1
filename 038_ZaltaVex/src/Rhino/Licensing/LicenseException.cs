/*
 * Defines the licensing exceptions: a serializable base type that only subclasses can create, and
 * three public exceptions for an expired license, a missing license file and a missing license.
 * Each offers the usual empty, message and message-with-inner constructors, plus the serialization
 * constructor that restores state from SerializationInfo.
 */
using System;
namespace Rhino.Licensing
{
    [Serializable]
    public class  RhinoLicensingException : Exception
    {
        /// <summary>
        /// Because the constructors are protected, this type cannot be created directly. Only the
        /// derived types are thrown, and a catch of this type covers all three.
        /// </summary>
        protected RhinoLicensingException()
        {

        }
        protected RhinoLicensingException(string message) : base(message)
        {

        }
        protected RhinoLicensingException(string message, Exception inner) : base(message, inner)
        {

        }

        /// <summary>
        /// Restores the message and inner exception that the base Exception saved, when the object
        /// is deserialized.
        /// </summary>
        protected RhinoLicensingException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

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

        public LicenseExpiredException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class LicenseFileNotFoundException : RhinoLicensingException
    {
        public LicenseFileNotFoundException()
        {

        }
        public LicenseFileNotFoundException(string message) : base(message)
        {

        }
        public LicenseFileNotFoundException(string message, Exception inner) : base(message, inner)
        {

        }
        /// <summary>
        /// This serialization constructor is protected, so it is reached only through
        /// deserialization or from a subclass.
        /// </summary>
        protected LicenseFileNotFoundException(
              System.Runtime.Serialization.SerializationInfo info,
              System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class LicenseNotFoundException : RhinoLicensingException
    {
        public LicenseNotFoundException()
        {

        }
        public LicenseNotFoundException(string message) : base(message)
        {

        }
        public LicenseNotFoundException(string message, Exception inner) : base(message, inner)
        {

        }
        protected LicenseNotFoundException(
               System.Runtime.Serialization.SerializationInfo info,
               System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}

/*
 * Root of the licensing exceptions; its constructors are protected, so it is only created through
 * subclasses.
 */
using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
    [Serializable]
    public class RhinoLicensingException : Exception
    {
        protected RhinoLicensingException()
        {
        }

        protected RhinoLicensingException(string message) : base(message)
        {
        }

        protected RhinoLicensingException(string message, Exception exception) : base(message, exception)
        {
        }

        /// <summary>
        /// Serialization constructor used when a derived exception is deserialized.
        /// </summary>
        protected RhinoLicensingException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

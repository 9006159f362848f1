/*
 * Defines RhinoLicensingException, the serializable base for licensing errors, and
 * LicenseExpiredException, a subclass whose constructors only forward their arguments to the
 * matching base constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
    /// <summary>
    /// Every constructor is protected, so only subclasses such as the one below can be created and
    /// thrown.
    /// </summary>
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

        protected RhinoLicensingException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

	public class LicenseExpiredException : RhinoLicensingException
	{
		public LicenseExpiredException()
		{
		}

		public LicenseExpiredException(string message) : base(message)
		{
		}

		public LicenseExpiredException(string message, Exception exception) : base(message, exception)
		{
		}

		public LicenseExpiredException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}

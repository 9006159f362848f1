using System;
using System.Runtime.Serialization;

namespace Rhino.Licensing
{
    /// <summary>
    /// Exception throw when the license file is not found.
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
        /// <param name="message">The message.</param>
        public LicenseFileNotFoundException(string message)
            : base(message)
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseFileNotFoundException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public LicenseFileNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="T:System.Exception"/> class with serialized data.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
        /// <exception cref="T:System.ArgumentNullException">The <paramref name="info"/> parameter is null.</exception>
        /// <exception cref="T:System.Runtime.Serialization.SerializationException">The class name is null or <see cref="P:System.Exception.HResult"/> is zero (0).</exception>
        protected LicenseFileNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

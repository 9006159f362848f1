/*
 * Exception type with the usual four constructors: none, a message, a message plus inner
 * exception, and the protected serialization constructor that deserialization of a Serializable
 * type needs.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Dns
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class InvalidResponseException : Exception
    {

        public InvalidResponseException()
        {
        }

        public InvalidResponseException(string message)
            : base(message)
        {
        }

        public InvalidResponseException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected InvalidResponseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

    }

}

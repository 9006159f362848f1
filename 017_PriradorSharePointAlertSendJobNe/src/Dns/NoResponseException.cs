/*
 * Thrown by Resolver.SocketLookup when every allowed UDP attempt times out without a matching
 * reply. It has the standard four constructors, including the protected one used for
 * deserialization.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Dns
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class NoResponseException : Exception
    {

        public NoResponseException()
        {
        }

        public NoResponseException(string message)
            : base(message)
        {
        }

        public NoResponseException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected NoResponseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

    }

}

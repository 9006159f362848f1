/*
 * Exception raised by ClickatellApiRest.SendMessage when the reply body does not begin with "ID:
 * ". Its message is that whole body. The protected constructor supports deserialization, which the
 * Serializable attribute needs.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Clickatell
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class ClickatellApiException : Exception
    {

        public ClickatellApiException()
        {
        }

        public ClickatellApiException(string message)
            : base(message)
        {
        }

        public ClickatellApiException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected ClickatellApiException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

    }

}

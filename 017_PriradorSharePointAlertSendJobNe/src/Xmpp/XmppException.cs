using System;
using System.Runtime.Serialization;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    /// <summary>
    /// Base exception for XMPP errors.
    /// </summary>
    public class XmppException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="XmppException"/> class.
        /// </summary>
        public XmppException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="XmppException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public XmppException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="XmppException"/> class.
        /// </summary>
        /// <param name="info">The serialization info.</param>
        /// <param name="context">The streaming context.</param>
        protected XmppException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="XmppException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public XmppException(string message, Exception innerException) : base(message, innerException) { }
    }
}

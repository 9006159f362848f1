using System;
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    /// <summary>
    /// Exception describing a stanza error.
    /// </summary>
    public class StanzaErrorException : XmppException
    {
        /// <summary>
        /// Optional XML attached to the error; it may be null.
        /// </summary>
        private XmlNode userData;
        /// <summary>
        /// These defaults are overwritten by every constructor, since all constructors chain to the
        /// full one.
        /// </summary>
        private StanzaErrorType errorType = StanzaErrorType.Continue;
        private StanzaErrorCondition condition = StanzaErrorCondition.UndefinedCondition;

        /// <summary>
        /// Initializes a new instance of the <see cref="StanzaErrorException"/> class.
        /// </summary>
        /// <param name="condition">The condition.</param>
        public StanzaErrorException(StanzaErrorCondition condition)
            : this(XmppElementUtil.GetStanzaErrorType(condition), condition, string.Empty, null) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="StanzaErrorException"/> class.
        /// </summary>
        /// <param name="errorType">The error type.</param>
        /// <param name="condition">The condition.</param>
        public StanzaErrorException(StanzaErrorType errorType, StanzaErrorCondition condition)
            : this(errorType, condition, string.Empty, null) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="StanzaErrorException"/> class.
        /// </summary>
        /// <param name="condition">The condition.</param>
        /// <param name="message">The message.</param>
        public StanzaErrorException(StanzaErrorCondition condition, string message)
            : this(XmppElementUtil.GetStanzaErrorType(condition), condition, message, null) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="StanzaErrorException"/> class.
        /// </summary>
        /// <param name="errorType">The error type.</param>
        /// <param name="condition">The condition.</param>
        /// <param name="message">The message.</param>
        public StanzaErrorException(StanzaErrorType errorType, StanzaErrorCondition condition, string message)
            : this(errorType, condition, message, null) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="StanzaErrorException"/> class.
        /// </summary>
        /// <param name="condition">The condition.</param>
        /// <param name="message">The message.</param>
        /// <param name="userData">The user data.</param>
        public StanzaErrorException(StanzaErrorCondition condition, string message, XmlNode userData)
            : this(XmppElementUtil.GetStanzaErrorType(condition), condition, message, userData) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="StanzaErrorException"/> class.
        /// </summary>
        /// <param name="errorType">The error type.</param>
        /// <param name="condition">The condition.</param>
        /// <param name="message">The message.</param>
        /// <param name="userData">The user data.</param>
        public StanzaErrorException(StanzaErrorType errorType, StanzaErrorCondition condition, string message, XmlNode userData)
            : base(message)
        {
            // The error type is stored as given, even if it disagrees with the condition's usual
            // type.
            this.errorType = errorType;
            this.condition = condition;
            this.userData = userData;
        }

        /// <summary>
        /// Gets the condition.
        /// </summary>
        /// <value>The condition.</value>
        public StanzaErrorCondition Condition
        {
            get { return condition; }
        }

        /// <summary>
        /// Gets the user data.
        /// </summary>
        /// <value>The user data.</value>
        public XmlNode UserData
        {
            get { return userData; }
        }

        /// <summary>
        /// Gets the type of the error.
        /// </summary>
        /// <value>The type of the error.</value>
        public StanzaErrorType ErrorType
        {
            get { return errorType; }
        }
    }
}

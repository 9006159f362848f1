namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The exception that is thrown when the OMS response document contains error node.
    /// </summary>
    [Serializable()]
    public class OmsErrorException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OmsErrorException"/> class with code, severity and error XML of OMS.
        /// </summary>
        /// <param name="code">The OMS error code.</param>
        /// <param name="serverity">The OMS error severity.</param>
        /// <param name="errorXml">The OMS error XML.</param>
        public OmsErrorException(string code, string serverity, string errorXml)
            : base(string.Format("Oms Error. Code = '{0}', Severity='{1}', Error Xml = '{2}'", code, serverity, errorXml)) {
            // These values are kept as raw strings, so callers compare the code and severity text
            // exactly as the response gave them.
            Code = code;
            Severity = serverity;
            ErrorXml = errorXml;
        } // OmsErrorException()
        /// <summary>
        /// Initializes a new instance of the <see cref="OmsErrorException"/> class with code, severity, error XML and
        /// a specified error message.
        /// </summary>
        /// <param name="code">The OMS error code.</param>
        /// <param name="serverity">The OMS error severity.</param>
        /// <param name="errorXml">The OMS error XML.</param>
        /// <param name="message">The message that describes the error.</param>
        public OmsErrorException(string code, string serverity, string errorXml, string message)
            : base(message) {
            Code = code;
            Severity = serverity;
            ErrorXml = errorXml;
        } // OmsErrorException()
        /// <summary>
        /// Initializes a new instance of the <see cref="OmsErrorException"/> class with code, severity, error XML and
        /// a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="code">The OMS error code.</param>
        /// <param name="serverity">The OMS error severity.</param>
        /// <param name="errorXml">The OMS error XML.</param>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="inner">The exception that is the cause of the current exception.</param>
        public OmsErrorException(string code, string serverity, string errorXml, string message, Exception inner)
            : base(message, inner) {
            Code = code;
            Severity = serverity;
            ErrorXml = errorXml;
        } // OmsErrorException()
        /// <summary>
        /// Initializes a new instance of the <see cref="OmsErrorException"/> class with serialized data.
        /// </summary>
        /// <param name="info">The object that holds the serialized object data.</param>
        /// <param name="context">The contextual information about the source or destination.</param>
        protected OmsErrorException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        /// <summary>
        /// Gets the OMS error code.
        /// </summary>
        public string Code { get; protected set; }
        /// <summary>
        /// Gets the OMS error severity.
        /// </summary>
        public string Severity { get; protected set; }
        /// <summary>
        /// Gets the OMS error XML.
        /// </summary>
        public string ErrorXml { get; protected set; }
    }
}

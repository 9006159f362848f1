/*
 * Exception types for SMPP errors. A base class records which command and parameter failed, and
 * three subclasses build their message text from those ids. A separate type carries the
 * command_status of a failed response. Every type here derives from SmppException, directly or
 * through the base, and is marked Serializable. Their state is read-only and is set only in
 * constructors.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    #region BaseCmdPrmSmppException
    [Serializable]
    public class BaseCmdPrmSmppException : SmppException
    {
        /// <summary>
        /// Only the constructors assign these fields. The parameterless constructor leaves both at
        /// the enum default of 0.
        /// </summary>
        private SmppCommandId m_CommandId;
        private SmppParameterId m_ParameterId;
        public BaseCmdPrmSmppException() : base() { }
        /// <summary>
        /// The message goes to the base unchanged, and the subclasses compose it from cmd and
        /// paramId.
        /// </summary>
        public BaseCmdPrmSmppException(SmppCommandId cmd, SmppParameterId paramId, string message) : base(message)
        {
            m_CommandId = cmd;
            m_ParameterId = paramId;
        }
        public BaseCmdPrmSmppException(SmppCommandId cmd, SmppParameterId paramId, string message, System.Exception innerException) : base(message, innerException)
        {
            m_CommandId = cmd;
            m_ParameterId = paramId;
        }
        
        public SmppCommandId CommandId
        {
            get { return m_CommandId; }
        }

        public SmppParameterId ParameterId
        {
            get { return m_ParameterId; }
        }
    }
    #endregion

    #region NotSupportedParameterException
    [Serializable()]
    public class NotSupportedParameterException : BaseCmdPrmSmppException
    {
        public NotSupportedParameterException() : base(){}
        /// <summary>
        /// string.Format prints each enum as its member name, or as its number when no member
        /// matches, so the message names both the command and the parameter.
        /// </summary>
        public NotSupportedParameterException(SmppCommandId cmd, SmppParameterId paramId) : base(cmd, paramId, string.Format("The ({0}) command doesn't support the ({1}) parameter.", cmd, paramId)) { }
        public NotSupportedParameterException(SmppCommandId cmd, SmppParameterId paramId, System.Exception innerException) : base(cmd, paramId, string.Format("The ({0}) command doesn't support the ({1}) parameter.", cmd, paramId), innerException) { }
    }
    #endregion

    #region ParameterIsMandatoryException
    [Serializable()]
    public class ParameterIsMandatoryException : BaseCmdPrmSmppException
    {
        public ParameterIsMandatoryException() : base() { }
        /// <summary>
        /// Only paramId appears in the text. cmd is still kept and can be read from CommandId.
        /// </summary>
        public ParameterIsMandatoryException(SmppCommandId cmd, SmppParameterId paramId) : base(cmd, paramId, string.Format("The parameter {0} is mandatory.", paramId)) { }
        public ParameterIsMandatoryException(SmppCommandId cmd, SmppParameterId paramId, System.Exception innerException) : base(cmd, paramId, string.Format("The parameter {0} is mandatory.", paramId), innerException) { }
    }
    #endregion

    #region ConnectionStatesNotSupportCommand
    [Serializable()]
    public class ConnectionStatesNotSupportCommand : BaseCmdPrmSmppException
    {
        public ConnectionStatesNotSupportCommand() : base() { }
        /// <summary>
        /// No parameter is involved, so ParameterId is NotSpecified and the message is empty.
        /// CommandId is the only detail this exception carries.
        /// </summary>
        public ConnectionStatesNotSupportCommand(SmppCommandId cmd) : base(cmd, SmppParameterId.NotSpecified, "") { }
        public ConnectionStatesNotSupportCommand(SmppCommandId cmd, System.Exception innerException) : base(cmd, SmppParameterId.NotSpecified, "", innerException) { }

    }
    #endregion

    #region SmppErrorCommandStatusException
    [Serializable()]
    public class SmppErrorCommandStatusException : SmppException
    {
        private SmppCommandStatus m_CommandStatus;
        /// <summary>
        /// No message is passed to the base here, so the status code is the only detail this
        /// overload records.
        /// </summary>
        public SmppErrorCommandStatusException(SmppCommandStatus CommandStatus)
        {
            m_CommandStatus = CommandStatus;
        }

        /// <summary>
        /// The status comes from the failing response, and message can explain it in words.
        /// </summary>
        public SmppErrorCommandStatusException(SmppCommandStatus CommandStatus, string message) : base(message)
        {
            m_CommandStatus = CommandStatus;
        }

        public SmppErrorCommandStatusException(SmppCommandStatus CommandStatus, string message, System.Exception innerException) : base(message, innerException)
        {
            m_CommandStatus = CommandStatus;
        }

        /// <summary>
        /// The command_status field of an SMPP response indicates the success or failure of an SMPP request. 
        /// General errors which are applicable when any SMPP response can be returned.
        /// </summary>
        public SmppCommandStatus CommandStatus
        {
            get { return m_CommandStatus; }
        }
    }
    #endregion
}

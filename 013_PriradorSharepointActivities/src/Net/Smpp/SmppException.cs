/*
 * Gives the SMPP layer an exception family rooted in SmppException, so a caller can catch every
 * SMPP failure at once. BaseCmdPrmSmppException adds the command and parameter ids involved, and
 * BaseParserException is a shared base for four exceptions. SmppErrorCommandStatusException
 * carries a command status. Most classes only pass a message and inner exception to their base,
 * while the ones that take ids build their own message text.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Smpp
{
    [Serializable]
    public class SmppException : Exception
    {
        /// <summary>
        /// The base of every exception here; its three constructors mirror those of Exception.
        /// </summary>
        public SmppException()
        {
        }

        public SmppException( string message ) : base( message )
		{
        }

        public SmppException( string message, Exception inner ) : base( message, inner )
		{
		}
    }

    [Serializable]
    public class BaseCmdPrmSmppException : SmppException
    {
        /// <summary>
        /// Both ids keep their default enum values when the parameterless constructor is used.
        /// </summary>
        private SmppCommandId _commandId;
        private SmppParameterId _parameterId;

        public BaseCmdPrmSmppException()
            : base( )
        {
        }

        /// <summary>
        /// The message goes to Exception as given, and the ids are stored for CommandId and
        /// ParameterId.
        /// </summary>
        public BaseCmdPrmSmppException( SmppCommandId commandId, SmppParameterId parameterId, string message )
            : base( message )
        {
            _commandId = commandId;
            _parameterId = parameterId;
        }

        public BaseCmdPrmSmppException( SmppCommandId commandId, SmppParameterId parameterId, string message, Exception inner )
            : base( message, inner )
        {
            _commandId = commandId;
            _parameterId = parameterId;
        }

        public SmppCommandId CommandId
        {
            get { return _commandId; }
        }

        public SmppParameterId ParameterId
        {
            get { return _parameterId; }
        }
    }

    /// <summary>
    /// Catching this type also catches NeedMoreDataException, UnknownSmppCommandException,
    /// WrongMandatoryParameterException and WrongOptionalParameterException, which derive from it.
    /// </summary>
    [Serializable]
    public class BaseParserException : SmppException
    {
        public BaseParserException()
        {
        }

        public BaseParserException( string message )
            : base( message )
		{
        }

        public BaseParserException( string message, Exception inner )
            : base( message, inner )
		{
		}
    }

    [Serializable]
    public class CommandAlreadyProcessedException : SmppException
    {
        public CommandAlreadyProcessedException()
        {
        }

        public CommandAlreadyProcessedException( string message ) : base( message )
		{
        }

        public CommandAlreadyProcessedException( string message, Exception inner )
            : base( message, inner )
		{
		}
    }

    [Serializable]
    public class ConnectionStatesNotSupportCommand : BaseCmdPrmSmppException
    {
        public ConnectionStatesNotSupportCommand()
        {
        }
        
        /// <summary>
        /// Records the command with SmppParameterId.NotSpecified as the parameter and an empty
        /// string as the message, so CommandId is the main detail a handler gets.
        /// </summary>
        public ConnectionStatesNotSupportCommand(SmppCommandId commandId)
			: base(commandId, SmppParameterId.NotSpecified, "")
		{
		}
        
        /// <summary>
        /// Like the one-argument form, but keeps inner as InnerException; the message stays empty.
        /// </summary>
        public ConnectionStatesNotSupportCommand(SmppCommandId commandId, Exception inner) 
			: base(commandId, SmppParameterId.NotSpecified, "", inner)
		{
		}
    }

    [Serializable]
    public class NeedMoreDataException : BaseParserException
    {
        public NeedMoreDataException()
        {
        }

        public NeedMoreDataException(string message)
            : base(message)
        {
        }

        public NeedMoreDataException(string message, Exception inner )
            : base(message, inner )
		{
        }

    }

    [Serializable]
    public class NotSupportedParameterException : BaseCmdPrmSmppException
    {
        public NotSupportedParameterException()
        {
        }
        
        /// <summary>
        /// Formats both ids into the message by their enum names. For example, DataSm with
        /// ServiceType gives "The (DataSm) command doesn't support the (ServiceType) parameter."
        /// </summary>
        public NotSupportedParameterException(SmppCommandId commandId, SmppParameterId parameterId) :
            base(commandId, parameterId, String.Format("The ({0}) command doesn't support the ({1}) parameter.", commandId, parameterId ))
		{
		}
        
        /// <summary>
        /// Uses the same message as the two-argument form and keeps the causing exception as
        /// InnerException.
        /// </summary>
        public NotSupportedParameterException(SmppCommandId commandId, SmppParameterId parameterId, Exception inner) : 
            base( commandId, parameterId, String.Format("The ({0}) command doesn't support the ({1}) parameter.", commandId, parameterId ), inner )
		{
		}
    }

    [Serializable]
    public class ParameterIsMandatoryException : BaseCmdPrmSmppException
    {

        public ParameterIsMandatoryException()
        {
        }

        /// <summary>
        /// The message names only the parameter, as in "The parameter ServiceType is mandatory.",
        /// while CommandId still records the command.
        /// </summary>
        public ParameterIsMandatoryException(SmppCommandId commandId, SmppParameterId parameterId)
            : base(commandId, parameterId, String.Format("The parameter {0} is mandatory.", parameterId ) )
		{
		}

        public ParameterIsMandatoryException(SmppCommandId commandId, SmppParameterId parameterId, Exception inner) 
            : base( commandId, parameterId, String.Format("The parameter {0} is mandatory.", parameterId ), inner )
		{
		}
    }

    [Serializable]
    public class ReadOnlyException : SmppException
    {
        public ReadOnlyException()
        {
        }

        public ReadOnlyException( string message ) : base( message )
		{
        }

        public ReadOnlyException( string message, Exception inner )
            : base( message, inner )
		{
		}
    }

    /// <summary>
    /// ResponseTimeoutException and SessionInitTimeoutException share no timeout base, so each must
    /// be caught by its own type or as SmppException.
    /// </summary>
    [Serializable]
    public class ResponseTimeoutException : SmppException
    {
        public ResponseTimeoutException()
        {
        }

        public ResponseTimeoutException( string message ) : base( message )
		{
        }

        public ResponseTimeoutException( string message, Exception inner )
            : base( message, inner )
		{
		}
    }

    [Serializable]
    public class SessionInitTimeoutException : SmppException
    {
        public SessionInitTimeoutException()
        {
        }

        public SessionInitTimeoutException( string message ) : base( message )
		{
        }

        public SessionInitTimeoutException( string message, Exception inner )
            : base( message, inner )
		{
		}
    }

    [Serializable]
    public class SmppErrorCommandStatusException : SmppException
    {
        /// <summary>
        /// This constructor passes no message, so Message falls back to the default text of
        /// Exception. The status is still available through CommandStatus.
        /// </summary>
        public SmppErrorCommandStatusException(SmppCommandStatus status)
        {
            this._CommandStatus = status;
        }

        public SmppErrorCommandStatusException(SmppCommandStatus status, string message) : base( message )
        {
            this._CommandStatus = status;
        }

        public SmppErrorCommandStatusException(SmppCommandStatus status, string message, Exception inner )
            : base( message, inner )
		{
            this._CommandStatus = status;
		}

        public SmppCommandStatus CommandStatus
        {
            get { return _CommandStatus; }
        }

        /// <summary>
        /// Every constructor sets this field, so CommandStatus always reflects the status given at
        /// construction.
        /// </summary>
        private SmppCommandStatus _CommandStatus;
    }

    [Serializable]
    public class UnknownSmppCommandException : BaseParserException
    {
        public UnknownSmppCommandException()
        {
        }

        public UnknownSmppCommandException( string message ) : base( message )
		{
        }

        public UnknownSmppCommandException( string message, Exception inner )
            : base( message, inner )
		{
		}
    }

    /// <summary>
    /// Derives directly from SmppException and not from the parser base, so a catch of
    /// BaseParserException does not include it.
    /// </summary>
    [Serializable]
    public class WrongDataTypeException : SmppException
    {
        public WrongDataTypeException()
        {
        }

        public WrongDataTypeException( string message ) : base( message )
		{
        }

        public WrongDataTypeException( string message, Exception inner )
            : base( message, inner )
		{
		}
    }

    [Serializable]
    public class WrongMandatoryParameterException : BaseParserException
    {
        public WrongMandatoryParameterException()
        {
        }

        public WrongMandatoryParameterException( string message ) : base( message )
		{
        }

        public WrongMandatoryParameterException( string message, Exception inner )
            : base( message, inner )
		{
		}
    }

    /// <summary>
    /// Adds nothing beyond its type, which alone tells it apart from
    /// WrongMandatoryParameterException when both are caught as BaseParserException.
    /// </summary>
    [Serializable]
    public class WrongOptionalParameterException : BaseParserException
    {
        public WrongOptionalParameterException()
        {
        }

        public WrongOptionalParameterException( string message ) : base( message )
		{
        }

        public WrongOptionalParameterException( string message, Exception inner )
            : base( message, inner )
		{
		}
    }
}

using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// Base class for all exceptions that are fired by the SMPP library.
	/// </summary>
	[Serializable]
	public class SmppException : Exception
	{
		/// <summary>
		/// Creates <b>SmppException</b> instance.
		/// </summary>
		public SmppException()
		{
		}
		/// <summary>
		/// Creates <b>SmppException</b> initializing instance message to specified value.
		/// </summary>
		public SmppException(string message) : base(message)
		{

		}
		/// <summary>
		/// Creates <b>SmppException</b> initializing instance message to specified value.
		/// </summary>
		public SmppException(string message, Exception ex) : base(message, ex)
		{

		}
	}

	/// <summary>
	/// Base for errors tied to one command and one parameter; both ids are kept for the handler to
	/// read.
	/// </summary>
	[Serializable]
	public class BaseCmdPrmSmppException : SmppException
	{
		private SmppCommandId _commandId;
		private SmppParameterId _parameterId;

		/// <summary>
		/// With no arguments, both ids stay at their enum default.
		/// </summary>
		public BaseCmdPrmSmppException()
		{}
		public BaseCmdPrmSmppException(SmppCommandId commandId, SmppParameterId parameterId, string message):base(message)
		{
			this._commandId = commandId;
			this._parameterId = parameterId;
		}
		public BaseCmdPrmSmppException(SmppCommandId commandId, SmppParameterId parameterId, string message, Exception ex) : base(message, ex)
		{
			this._commandId = commandId;
			this._parameterId = parameterId;
		}
		/// <summary>
		/// The command whose handling raised the error.
		/// </summary>
		public SmppCommandId CommandId
		{
			get
			{
				return this._commandId;
			}
		}
		/// <summary>
		/// The parameter involved, or NotSpecified when no single parameter applies.
		/// </summary>
		public SmppParameterId ParameterId
		{
			get
			{
				return this._parameterId;
			}
		}
	}

	/// <summary>
	/// Base class for all exceptions that are fired by parsers of the SMPP library.
	/// </summary>
	[Serializable]
	public class BaseParserException : SmppException
	{
		/// <summary>
		/// Creates <b>BaseParserException</b> instance.
		/// </summary>
		public BaseParserException()
		{
		}
		/// <summary>
		/// Creates <b>BaseParserException</b> initializing message.
		/// </summary>
		public BaseParserException(string message) : base(message)
		{

		}
		/// <summary>
		/// Creates <b>BaseParserException</b> initializing message.
		/// </summary>
		public BaseParserException(string message, Exception ex) : base(message, ex)
		{
		}
	}

	/// <summary>
	/// Throwed when someone try to process twice or more time the same command (command execution is completed).
	/// </summary>
	[Serializable]
	public class CommandAlreadyProcessedException : SmppException
	{
		/// <summary>
		/// Creates <b>CommandAlreadyProcessedException</b> instance.
		/// </summary>
		public CommandAlreadyProcessedException()
		{
		}
		/// <summary>
		/// Creates <b>CommandAlreadyProcessedException</b> initializing message.
		/// </summary>
		public CommandAlreadyProcessedException(string message) : base(message)
		{

		}
		/// <summary>
		/// Creates <b>CommandAlreadyProcessedException</b> initializing message.
		/// </summary>
		public CommandAlreadyProcessedException(string message, Exception ex) : base(message, ex)
		{

		}
	}

	/// <summary>
	/// Raised when the command is not allowed in the current connection state. The message is
	/// always an empty string.
	/// </summary>
	[Serializable]
	public class ConnectionStatesNotSupportCommand : BaseCmdPrmSmppException
	{
		public ConnectionStatesNotSupportCommand(){}
		/// <summary>
		/// No parameter applies, so NotSpecified is recorded.
		/// </summary>
		public ConnectionStatesNotSupportCommand(SmppCommandId commandId):base(commandId, SmppParameterId.NotSpecified, ""){}
		public ConnectionStatesNotSupportCommand(SmppCommandId commandId, Exception ex):base(commandId, SmppParameterId.NotSpecified, "", ex){}
	}

	/// <summary>
	/// Fired when parser need more data to  decode a PDU.
	/// </summary>
	[Serializable]
	public class NeedMoreDataException : BaseParserException
	{
		/// <summary>
		/// Creates <b>NeedMoreDataException</b> instance.
		/// </summary>
		public NeedMoreDataException()
		{
		}
		/// <summary>
		/// Creates <b>NeedMoreDataException</b> initializing message.
		/// </summary>
		public NeedMoreDataException(string message) : base(message)
		{

		}
		/// <summary>
		/// Creates <b>NeedMoreDataException</b> initializing message.
		/// </summary>
		public NeedMoreDataException(string message, Exception ex) : base(message, ex)
		{
		}
	}

	/// <summary>
	/// Fired when a command doesn't support a parameter.
	/// </summary>
	[Serializable]
	public class NotSupportedParameterException : BaseCmdPrmSmppException
	{
		/// <summary>
		/// With no arguments, no message is built and both ids stay at default.
		/// </summary>
		public NotSupportedParameterException(){}
		/// <param name="commandId">Command which has <b>parameterId</b></param>
		public NotSupportedParameterException(SmppCommandId commandId, SmppParameterId parameterId ):base(commandId, parameterId, 
			string.Format("The ({0}) command doesn't support the ({1}) parameter.", commandId, parameterId)){}
		/// <param name="commandId">Command which has <b>parameterId</b></param>
		public NotSupportedParameterException(SmppCommandId commandId, SmppParameterId parameterId, Exception ex ):base(commandId, parameterId, 
			string.Format("The ({0}) command doesn't support the ({1}) parameter.", commandId, parameterId), ex){}
	}
	/// <summary>
	/// Raised when a required parameter has no value; the message names only the parameter, not the
	/// command.
	/// </summary>
	[Serializable]
	public class ParameterIsMandatoryException : BaseCmdPrmSmppException
	{
		public ParameterIsMandatoryException(){}
		public ParameterIsMandatoryException(SmppCommandId commandId, SmppParameterId parameterId):base(commandId, parameterId, string.Format("The parameter {0} is mandatory.", parameterId)){}
		public ParameterIsMandatoryException(SmppCommandId commandId, SmppParameterId parameterId, Exception ex):base(commandId, parameterId, string.Format("The parameter {0} is mandatory.", parameterId), ex){}
	}
	/// <summary>
	/// Thrown when someone want to change property (command Id) that can be changed only for PDU item.
	/// </summary>
	[Serializable]
	public class ReadOnlyException : SmppException
	{
		/// <summary>
		/// Creates <b>ReadOnlyException</b> instance.
		/// </summary>
		public ReadOnlyException()
		{
		}
		/// <summary>
		/// Creates <b>ReadOnlyException</b> instance initializing message.
		/// </summary>
		public ReadOnlyException(string message) : base(message)
		{

		}
		/// <summary>
		/// Creates <b>ReadOnlyException</b> instance initializing message.
		/// </summary>
		public ReadOnlyException(string message, Exception ex) : base(message, ex)
		{
		}
	}
	/// <summary>
	/// Raised when a request gets no answer in time.
	/// </summary>
	[Serializable]
	public class ResponseTimeoutException : SmppException
	{
		public ResponseTimeoutException()
		{
		}
		public ResponseTimeoutException(string message) : base(message)
		{

		}
		public ResponseTimeoutException(string message, Exception ex) : base(message, ex)
		{
		}
	}
	/// <summary>
	/// Raised when session setup does not finish in time.
	/// </summary>
	[Serializable]
	public class SessionInitTimeoutException : SmppException
	{
		public SessionInitTimeoutException()
		{
		}
		public SessionInitTimeoutException(string message) : base(message)
		{

		}
		public SessionInitTimeoutException(string message, Exception ex) : base(message, ex)
		{
		}
	}
	/// <summary>
	/// Raised when the peer returns an error command status; the status is kept so handlers can
	/// tell failures apart.
	/// </summary>
	[Serializable]
	public class SmppErrorCommandStatusException : SmppException
	{
		private SmppCommandStatus  _CommandStatus;
		/// <summary>
		/// This constructor leaves the base message at its default.
		/// </summary>
		public SmppErrorCommandStatusException(SmppCommandStatus commandStatus)
		{
			_CommandStatus = commandStatus;
		}
		public SmppErrorCommandStatusException(SmppCommandStatus commandStatus, string message) : base(message)
		{
			_CommandStatus = commandStatus;
		}
		public SmppErrorCommandStatusException(SmppCommandStatus commandStatus, string message, Exception ex) : base(message, ex)
		{
			_CommandStatus = commandStatus;
		}
		/// <summary>
		/// The status the peer returned.
		/// </summary>
		public SmppCommandStatus CommandStatus
		{
			get
			{
				return this._CommandStatus;
			}
		}
	}
	/// <summary>
	/// Thrown when parser can't defined commnad id.
	/// </summary>
	[Serializable]
	public class UnknownSmppCommandException : BaseParserException
	{
		/// <summary>
		/// Creates <b>UnknownSmppCommandException</b> instance.
		/// </summary>
		public UnknownSmppCommandException()
		{
		}
		/// <summary>
		/// Creates <b>UnknownSmppCommandException</b> instance initializing message.
		/// </summary>
		public UnknownSmppCommandException(string message) : base(message)
		{

		}
		/// <summary>
		/// Creates <b>UnknownSmppCommandException</b> instance initializing message.
		/// </summary>
		public UnknownSmppCommandException(string message, Exception ex) : base(message, ex)
		{
		}
	}
	/// <summary>
	/// Raised when a value of the wrong type is used.
	/// </summary>
	[Serializable]
	public class WrongDataTypeException : SmppException
	{
		public WrongDataTypeException()
		{
		}
		public WrongDataTypeException(string message) : base(message)
		{
		}
		public WrongDataTypeException(string message, Exception ex) : base(message, ex)
		{
		}
	}
	/// <summary>
	/// Fired when parser have an incorrect parameter in the <i>body section</i>.
	/// </summary>
	[Serializable]
	public class WrongMandatoryParameterException : BaseParserException
	{
		/// <summary>
		/// Creates <b>WrongMandatoryParameterException</b> instance.
		/// </summary>
		public WrongMandatoryParameterException()
		{
		}
		/// <summary>
		/// Creates <b>WrongMandatoryParameterException</b> instance.
		/// </summary>
		public WrongMandatoryParameterException(string message) : base(message)
		{

		}
		/// <summary>
		/// Creates <b>WrongMandatoryParameterException</b> instance.
		/// </summary>
		public WrongMandatoryParameterException(string message, Exception ex) : base(message, ex)
		{
		}
	}
	/// <summary>
	/// Fired when a parser have an incorrect <b>optional parameter</b> in the <i>body section</i>.
	/// </summary>
	[Serializable]
	public class WrongOptionalParameterException : BaseParserException
	{
		/// <summary>
		/// Creates <b>WrongOptionalParameterException</b> instance.
		/// </summary>
		public WrongOptionalParameterException()
		{
		}
		/// <summary>
		/// Creates <b>WrongOptionalParameterException</b> instance.
		/// </summary>
		public WrongOptionalParameterException(string message) : base(message)
		{

		}
		/// <summary>
		/// Creates <b>WrongOptionalParameterException</b> instance.
		/// </summary>
		/// <param name="ex">Fired when a parser have an incorrect <b>optional parameter</b> in the <i>body section</i>.</param>
		public WrongOptionalParameterException(string message, Exception ex) : base(message, ex)
		{
		}
	}
}

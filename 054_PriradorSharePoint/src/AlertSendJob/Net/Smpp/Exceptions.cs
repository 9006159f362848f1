/*
 * Defines the SMPP exception hierarchy. SmppException derives from System.Exception and is the
 * common root. BaseParserException sits beneath it and groups four parser failures, and the other
 * five types derive from SmppException directly. Each type has only the three usual constructors
 * and forwards each to its base without adding state. Callers can catch SmppException for every
 * type, or BaseParserException for just the parser group.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    using System;

    /// <summary>
    /// Catching this type handles the four subtypes that derive from it, but none of the SMPP
    /// exceptions that derive from SmppException directly.
    /// </summary>
    [Serializable()]
    public class BaseParserException : SmppException
    {
        public BaseParserException()
            : base()
        { }

        public BaseParserException(string message)
            : base(message)
        { }

        /// <summary>
        /// Passing the caught exception here keeps it reachable through InnerException, so the
        /// original stack trace survives the wrapping.
        /// </summary>
        public BaseParserException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }


    [Serializable()]
    public class CommandAlreadyProcessedException : SmppException
    {
        public CommandAlreadyProcessedException()
            : base()
        { }

        public CommandAlreadyProcessedException(string message)
            : base(message)
        { }

        public CommandAlreadyProcessedException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }


    /// <summary>
    /// Since this derives from BaseParserException, a handler that wants to treat it apart from
    /// other parser errors must place its catch first; C# rejects a catch clause that follows a
    /// catch of its base type.
    /// </summary>
    [Serializable()]
    public class NeedMoreDataException : BaseParserException
    {
        public NeedMoreDataException()
            : base()
        { }

        public NeedMoreDataException(string message)
            : base(message)
        { }

        public NeedMoreDataException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }


    /// <summary>
    /// This derives from SmppException directly, so a catch of BaseParserException does not
    /// intercept it.
    /// </summary>
    [Serializable()]
    public class ReadOnlyException : SmppException
    {
        public ReadOnlyException()
            : base()
        { }

        public ReadOnlyException(string message)
            : base(message)
        { }

        public ReadOnlyException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }


    [Serializable()]
    public class ResponseTimeoutException : SmppException
    {
        public ResponseTimeoutException()
            : base()
        { }

        public ResponseTimeoutException(string message)
            : base(message)
        { }

        public ResponseTimeoutException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }


    [Serializable()]
    public class SessionInitTimeoutException : SmppException
    {
        public SessionInitTimeoutException()
            : base()
        { }

        public SessionInitTimeoutException(string message)
            : base(message)
        { }

        public SessionInitTimeoutException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }


    /// <summary>
    /// This is the root of every exception in the file; declaring it after its subclasses is
    /// allowed, because C# does not depend on declaration order.
    /// </summary>
    [Serializable()]
    public class SmppException : Exception
    {
        public SmppException() : base()
        { }

        public SmppException(string message) : base(message)
        { }

        /// <summary>
        /// Every derived type's message-and-inner constructor chains down to this one and then to
        /// System.Exception.
        /// </summary>
        public SmppException(string message, Exception innerException) : base(message, innerException)
        { }
    }


    /// <summary>
    /// A parser subtype, so it is caught by handlers for BaseParserException as well as for
    /// SmppException.
    /// </summary>
    [Serializable()]
    public class UnknownSmppCommandException : BaseParserException
    {
        public UnknownSmppCommandException()
            : base()
        { }

        public UnknownSmppCommandException(string message)
            : base(message)
        { }

        public UnknownSmppCommandException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }


    /// <summary>
    /// This derives from SmppException rather than BaseParserException, so it falls outside the
    /// parser group even though its name resembles the parameter errors.
    /// </summary>
    [Serializable()]
    public class WrongDataTypeException : SmppException
    {
        public WrongDataTypeException()
            : base()
        { }

        public WrongDataTypeException(string message)
            : base(message)
        { }

        public WrongDataTypeException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }


    /// <summary>
    /// This is the parser-group counterpart of WrongOptionalParameterException; code that catches
    /// one type does not catch the other.
    /// </summary>
    [Serializable()]
    public class WrongMandatoryParameterException : BaseParserException
    {
        public WrongMandatoryParameterException()
            : base()
        { }

        public WrongMandatoryParameterException(string message)
            : base(message)
        { }

        public WrongMandatoryParameterException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }


    [Serializable()]
    public class WrongOptionalParameterException : BaseParserException
    {
        public WrongOptionalParameterException()
            : base()
        { }

        public WrongOptionalParameterException(string message)
            : base(message)
        { }

        public WrongOptionalParameterException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}

using System;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Services
{
    /// <summary>
    /// Convert exception to json string.
    /// </summary>
    [DataContract]
    class JsonException : JsonObject
    {
        #region Public Property

        /// <summary>
        /// Exception message.
        /// </summary>
        [DataMember]
        internal string Message { get; set; }

        /// <summary>
        /// Exception stack track.
        /// </summary>
        [DataMember]
        internal string StackTrace { get; set; }

        /// <summary>
        /// Inner exception
        /// </summary>
        [DataMember]
        internal JsonException InnerException { get; set; }

        #endregion

        #region Method

        /// <summary>
        /// Initial the class.
        /// </summary>
        internal JsonException(Exception exception)
        {
            // Message and stack trace are copied so the failure can be sent to the client as JSON.
            this.Message = exception.Message;
            this.StackTrace = exception.StackTrace;
            // Inner exceptions are converted recursively, so the JSON nests to the same depth as
            // the exception chain.
            this.InnerException = exception.InnerException != null ?
                new JsonException(exception.InnerException) : null;
        }
        #endregion
    }
}

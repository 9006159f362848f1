/*
 * Exception type signalling a missing script manager, with the standard constructor set and no
 * extra state.
 */
using System;
using System.Runtime.Serialization;

namespace Prirador.SharePoint.Calendar
{
    [Serializable]
    public class MissingScriptManagerException : Exception
    {
        public MissingScriptManagerException() : base()
        {
        }
        public MissingScriptManagerException(string message) : base(message)
        {
        }
        public MissingScriptManagerException(string message, Exception innerException) : base(message, innerException)
        {
        }
        /// <summary>
        /// Restores a serialized instance; it goes with the [Serializable] attribute.
        /// </summary>
        protected MissingScriptManagerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

/*
 * Exception type for an invalid multi-day time scale, offering the standard constructor set and no
 * state of its own.
 */
using System;
using System.Runtime.Serialization;

namespace Prirador.SharePoint.Calendar
{
    [Serializable]
    public class InvalidMultidayTimeScaleException : Exception
    {
        public InvalidMultidayTimeScaleException() :
            base()
        {
        }
        public InvalidMultidayTimeScaleException(string message) :
            base(message)
        {
        }
        public InvalidMultidayTimeScaleException(string message, Exception innerException) :
            base(message, innerException)
        {
        }
        /// <summary>
        /// Used when a serialized instance is rebuilt; the base class restores all state.
        /// </summary>
        protected InvalidMultidayTimeScaleException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}

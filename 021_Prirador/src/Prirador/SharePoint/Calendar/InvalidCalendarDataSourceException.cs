/*
 * Exception type for an invalid calendar data source, offering the standard constructor set and no
 * state beyond the base exception.
 */
using System;
using System.Runtime.Serialization;

namespace Prirador.SharePoint.Calendar
{
    [Serializable]
    public class InvalidCalendarDataSourceException : Exception
    {
        public InvalidCalendarDataSourceException()
            : base()
        {
        }
        public InvalidCalendarDataSourceException(string message)
            : base(message)
        {
        }
        public InvalidCalendarDataSourceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
        /// <summary>
        /// Deserialization constructor paired with the [Serializable] attribute; the base class
        /// restores all state.
        /// </summary>
        protected InvalidCalendarDataSourceException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

/*
 * Carries error details for a failed API call as a data contract. The serialized field names are
 * message, exception, log and commandSteps. Connect builds it from the caught exception and the
 * request's trace and command logs.
 */
using System;
using System.Runtime.Serialization;

namespace Prirador.ResourceManager.Api
{
    [DataContract]
    public class Fault
    {
        private string message;
        private string exception;
        private string logInfo;
        private string logCommandSteps;

        #region Properties

        [DataMember(Name = "message")]
        public string Message { get => message; set => message = value; }

        [DataMember(Name = "exception")]
        public string Exception { get => exception; set => exception = value; }

        [DataMember(Name = "log")]
        public string LogInfo { get => logInfo; set => logInfo = value; }

        [DataMember(Name = "commandSteps")]
        public string LogCommandSteps { get => logCommandSteps; set => logCommandSteps = value; }

        #endregion

        #region C-tor

        public Fault()
        {

        }

        public Fault(Exception ex)
        {
            Message = ex.Message;
            // Exception.ToString() includes the type, the message and the stack trace, so Message
            // holds a short form and Exception holds the full detail.
            Exception = ex.ToString();
            LogInfo = string.Empty;
            LogCommandSteps = string.Empty;
        }

        public Fault(Exception ex, string logInfo, string logSteps)
        {
            Message = ex.Message;
            Exception = ex.ToString();
            LogInfo = logInfo;
            var logLen = logSteps.Length;
            // Only the last 1000 characters are kept. For example, a 2500-character log starts at
            // index 1500, and a log of 1000 characters or fewer is kept whole.
            LogCommandSteps = logSteps.Substring(Math.Max(logLen - 1000, 0));
        }

        #endregion

    }
}

/*
 * Carries the error text that ErrorHandler serializes to JSON. The setter caps the stored stack
 * trace length, and an unset stack trace reads as an empty string.
 */
using System.Runtime.Serialization;


namespace Prirador.SharePoint.Activities.v4.ServiceModel.Services.Base
{
    [DataContract]
    public class ServiceFault
    {
        [DataMember]
        public string Message { get; set; }

        private string _stackTrace = string.Empty;

        [DataMember]
        public string StackTrace
        {
            get
            {
                return _stackTrace;
            }
            set
            {
                // A 300-character value is stored as its first 254 characters. A null value passes
                // through and is stored as null.
                if (value != null && value.Length > 255)
                {
                    value = value.Substring(0, 254);
                }
                _stackTrace = value;
            }
        }
    }
}

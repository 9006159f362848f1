/*
 * Data contract for a license check result, serialized as JSON under the lower-case keys status
 * and message, and filled by VLicense.CheckLicense.
 */
using System.Runtime.Serialization;

namespace Prirador.ResourceManager.Model
{
    [DataContract]
    public class LicenseStatus
    {
        private bool _status;
        [DataMember(Name = "status")]
        public bool Status {
            get { return _status; }
            set { _status = value; }
        }
        private string _message;
        [DataMember(Name = "message")]
        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }
    }
}

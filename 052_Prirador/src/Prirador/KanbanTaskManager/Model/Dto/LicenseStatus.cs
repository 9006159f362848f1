/*
 * Data contract that reports a license check as a boolean status plus a message, serialized as
 * status and message.
 */
using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Model.Dto
{
    [DataContract]
    public class LicenseStatus
    {
        [DataMember(Name = "status")]
        public bool Status { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}

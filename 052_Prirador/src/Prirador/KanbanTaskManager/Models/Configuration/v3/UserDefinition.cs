/*
 * Describes how a user field is shown: the field name, a display mode and an avatar type. It is
 * serialized by data contract under the names fieldName, showAs and avatarType, with both enums
 * declared as known types.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml.Serialization;
using Prirador.KanbanTaskManager.Configuration.v3.Enums;

namespace Prirador.KanbanTaskManager.Models.Configuration.v3
{
    [Serializable]
    [DataContract]
    [KnownType(typeof(ShowUserAs))]
    [KnownType(typeof(AvatarType))]
    [ServiceKnownType(typeof(ShowUserAs))]
    [ServiceKnownType(typeof(AvatarType))]
    public class UserDefinition
    {
        [DataMember(Name = "fieldName")]
        public string FieldName { get; set; }
        [DataMember(Name = "showAs")]
        public ShowUserAs ShowAs { get; set; }
        [DataMember(Name = "avatarType")]
        public AvatarType AvatarType { get; set; }
    }
}

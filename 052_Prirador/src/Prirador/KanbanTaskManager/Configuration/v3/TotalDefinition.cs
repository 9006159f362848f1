/*
 * Configures one total: a display name, the field named by FieldName, the aggregate chosen from
 * TotalFuncEnum, an IsGlobal flag and the number of decimal places, each under a camel-case data
 * contract member name.
 */
using System.Runtime.Serialization;
using Prirador.KanbanTaskManager.Configuration.v3.Enums;
namespace Prirador.KanbanTaskManager.Configuration.v3
{
    [DataContract]
    public class TotalDefinition
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "fieldName")]
        public string FieldName { get; set; }

        [DataMember(Name = "func")]
        public TotalFuncEnum Func { get; set; }

        [DataMember(Name = "isGlobal")]
        public bool IsGlobal { get; set; }

        [DataMember(Name = "decimalPlaces")]
        public int DecimalPlaces { get; set; }

    }
}

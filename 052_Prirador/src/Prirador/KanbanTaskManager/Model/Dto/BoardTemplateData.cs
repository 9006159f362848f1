/*
 * Serializable data contract that packages a board template: list data, template field
 * definitions, a flag and map for item content with its length, the board configuration and a
 * version number.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Entities;

namespace Prirador.KanbanTaskManager.Model.Dto
{
    /// <summary>
    /// TemplateFields is a list of object, so DataContractSerializer can only read back the
    /// field-data types declared here with KnownType. A field type missing from these attributes
    /// cannot be deserialized.
    /// </summary>
    [Serializable]
    [DataContract(), KnownType(typeof(ListData))]
    [KnownType(typeof(BoardConfig)), KnownType(typeof(CurrencyFieldData)), KnownType(typeof(TextFieldData)),
     KnownType(typeof(BoolFieldData)), KnownType(typeof(FieldData)), KnownType(typeof(DateTimeFieldData)),
     KnownType(typeof(ChoiceFieldData)), KnownType(typeof(LookupFieldData)), KnownType(typeof(NumberFieldData)),
     KnownType(typeof(UserFieldData)), KnownType(typeof(MultiLineFieldData))]
    public class BoardTemplateData
    {
        [DataMember(Name = "listData")]
        public ListData Data { get; set; }
        [DataMember(Name = "templateFields")]
        public List<object> TemplateFields { get; set; }
        [DataMember(Name = "includeContent")]
        public bool IncludeContent { get; set; }
        [DataMember(Name = "content")]
        public Dictionary<int, Dictionary<string, string>> Content { get; set; }
        [DataMember(Name = "contentLength")]
        public int? ContentLength { get; set; }
        [DataMember(Name = "board")]
        public BoardConfig Board { get; set; }
        [DataMember(Name = "version")]
        public int Version { get; set; }
        /// <summary>
        /// DataContractSerializer does not run constructors, so this empty Content map exists only
        /// for instances created in code.
        /// </summary>
        public BoardTemplateData()
        {
            Content = new Dictionary<int, Dictionary<string, string>>();
        }
    }
}

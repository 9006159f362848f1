/*
 * Holds the web part's whole board setup as one data contract, serialized and restored through
 * SerializeHelper. WebPartConfig carries the list URL and view name, the internal names of the
 * choice, title, user and description fields, the feature flags, and nested definitions for
 * columns, filter, body colors, overdue and task permissions. KanbanConfig pairs a WebPartConfig
 * with site, list and view identifiers so they travel as one object.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using Prirador.KanbanTaskManager.Helpers;

namespace Prirador.KanbanTaskManager.Model
{
    [DataContract]
    [KnownType(typeof(BodyColorDefinition))]
    [KnownType(typeof(ColumnDefinition))]
    [KnownType(typeof(TaskPermissionDefinition))]
    [KnownType(typeof(DoubleClickBehaviour))]
    [KnownType(typeof(FilterDefinition))]
    [KnownType(typeof(OverdueDefinition))]
    public class WebPartConfig
    {
        /// <summary>
        /// ListUrl and ViewName have no Name, so they serialize as "ListUrl" and "ViewName" rather
        /// than in camelCase like the rest, and renaming these properties changes the stored keys.
        /// </summary>
        [DataMember]
        public string ListUrl { get; set; }

        [DataMember]
        public string ViewName { get; set; }

        /// <summary>
        /// The C# name can change freely because the stored key is fixed as "choiceFieldName".
        /// </summary>
        [DataMember(Name = "choiceFieldName")]
        public string ChoiceFieldInternalName { get; set; }

        [DataMember(Name = "columnDefinitions")]
        public List<ColumnDefinition> ColumnDefinitions { get; set; }

        [DataMember(Name = "titleFieldName")]
        public string TitleFieldInternalName { get; set; }

        [DataMember(Name = "userFieldName")]
        public string UserFieldInternalName { get; set; }

        [DataMember(Name = "descFieldName")]
        public string DescriptionFieldInternalName { get; set; }

        [DataMember(Name = "allowFilterByUser")]
        public bool AllowFilterByUser { get; set; }

        [DataMember(Name = "allowChangeView")]
        public bool AllowChangeView { get; set; }

        [DataMember(Name = "includeFolder")]
        public bool IncludeFolder { get; set; }

        [DataMember(Name = "allowCreateNewItem")]
        public bool AllowCreateNewItem { get; set; }

        /// <summary>
        /// Unset, it takes the enum's zero value, None.
        /// </summary>
        [DataMember(Name = "doubleClickBeh")]
        public DoubleClickBehaviour DoubleClickBehaviour { get; set; }

        [DataMember(Name = "filterDefinition")]
        public FilterDefinition FilterDefinition { get; set; }

        [DataMember(Name = "bodyColorDefinitions")]
        public List<BodyColorDefinition> BodyColorDefinitions { get; set; }

        [DataMember(Name = "overdueDefinition")]
        public OverdueDefinition OverdueDefinition { get; set; }

        [DataMember(Name = "taskPermissionDefinition")]
        public TaskPermissionDefinition TaskPermissionDefinition { get; set; }

        /// <summary>
        /// Internal, unlike ScriptConfig.FromJSON, so only this assembly can restore a config.
        /// </summary>
        internal static WebPartConfig FromJSON(string json)
        {
            return SerializeHelper.Deserialize<WebPartConfig>(json);
        }

        internal string ToJSON()
        {
            return SerializeHelper.Serialize(this);
        }
    }

    [DataContract]
    [KnownType(typeof(WebPartConfig))]
    public class KanbanConfig
    {
        /// <summary>
        /// All identifiers are plain strings, and the list and view ids are not parsed or checked
        /// here.
        /// </summary>
        [DataMember(Name = "siteUrl")]
        public string SiteUrl { get; set; }

        [DataMember(Name = "listId")]
        public string ListId { get; set; }

        [DataMember(Name = "viewId")]
        public string ViewID { get; set; }

        /// <summary>
        /// Holds the nested WebPartConfig, written under "config".
        /// </summary>
        [DataMember(Name = "config")]
        public WebPartConfig Config { get; set; }

        internal string ToJSON()
        {
            return SerializeHelper.Serialize(this);
        }

        internal static KanbanConfig FromJSON(string json)
        {
            return SerializeHelper.Deserialize<KanbanConfig>(json);
        }
    }
}

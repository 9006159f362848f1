/*
 * Holds the board's settings as data contracts and converts them to and from a JSON string.
 * ParseBoardJson turns stored text into a WebPartConfig through SerializeHelper, and ToBoardJson
 * writes one back the same way. For members with an explicit Name, the JSON key is that Name, so
 * renaming such a property leaves stored boards readable but changing the Name does not.
 * SwimlaneDefinition and TaskPermissionDefinition are nested settings types. The KnownType list on
 * WebPartConfig names the types the serializer may meet inside a board.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Helpers;

namespace Prirador.KanbanTaskManager.Configuration.v2
{
    [DataContract]
    public class SwimlaneDefinition
    {
        [DataMember(Name = "value")]
        public string Value { get; set; }
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "isDefault")]
        public bool IsDefault { get; set; }
        /// <summary>
        /// Nullable, so a board that omits the row count keeps null here rather than 0, and null
        /// can be told apart from an explicit 0.
        /// </summary>
        [DataMember(Name = "rowCount")]
        public int? RowCount { get; set; }
    }

    [DataContract]
    public class TaskPermissionDefinition
    {
        [DataMember(Name = "isOwnTasksMode")]
        public bool IsOwnTasksMode { get; set; }

        [DataMember(Name = "managerLoginNames")]
        public List<string> ManagerLoginNames { get; set; }
    }

    [DataContract]
    [KnownType(typeof(ColumnDefinition))]
    [KnownType(typeof(FilterDefinition))]
    [KnownType(typeof(DoubleClickBehaviour))]
    [KnownType(typeof(BodyColorDefinition))]
    [KnownType(typeof(OverdueDefinition))]
    [KnownType(typeof(ItemColor))]
    [KnownType(typeof(TaskPermissionDefinition))]
    public class WebPartConfig
    {
        /// <summary>
        /// No Name is given, so the key is the property name itself, ListUrl, and renaming this
        /// property changes the stored JSON key.
        /// </summary>
        [DataMember()]
        public string ListUrl { get; set; }

        /// <summary>
        /// Same as ListUrl: with no Name, the key is ViewName.
        /// </summary>
        [DataMember()]
        public string ViewName { get; set; }

        [DataMember(Name = "choiceFieldName")]
        public string ChoiceFieldInternalName { get; set; }

        [DataMember(Name = "columnDefinitions")]
        public List<ColumnDefinition> ColumnDefinitions { get; set; }

        [DataMember(Name = "titleFieldName")]
        public string[] TitleFieldInternalName { get; set; }

        [DataMember(Name = "userFieldName")]
        public string UserFieldInternalName { get; set; }

        [DataMember(Name = "avatarUrlFormat")]
        public string AvatarUrlFormat { get; set; }

        [DataMember(Name = "descFieldName")]
        public string DescriptionFieldInternalName { get; set; }

        [DataMember(Name = "showUserAs")]
        public ShowUserOptions ShowUserAs { get; set; }

        [DataMember(Name = "allowFilterByUser")]
        public bool AllowFilterByUser { get; set; }

        [DataMember(Name = "allowChangeView")]
        public bool AllowChangeView { get; set; }

        [DataMember(Name = "includeFolder")]
        public bool IncludeFolder { get; set; }

        [DataMember(Name = "allowCreateNewItem")]
        public bool AllowCreateNewItem { get; set; }

        [DataMember(Name = "allowFastCreateNewItem")]
        public bool AllowFastCreateNewItem { get; set; }

        [DataMember(Name = "fastCreateNewItemContenType")]
        public string FastCreateNewItemContenType { get; set; }

        [DataMember(Name = "doubleClickBeh")]
        public DoubleClickBehaviour DoubleClickBehaviour { get; set; }

        [DataMember(Name = "filterDefinitions")]
        public List<FilterDefinition> FilterDefinitions { get; set; }

        [DataMember(Name = "filterDefinition")]
        public FilterDefinition FilterDefinition { get; set; }

        [DataMember(Name = "bodyColorDefinitions")]
        public List<BodyColorDefinition> BodyColorDefinitions { get; set; }

        [DataMember(Name = "overdueDefinition")]
        public OverdueDefinition OverdueDefinition { get; set; }

        [DataMember(Name = "taskPermissionDefinition")]
        public TaskPermissionDefinition TaskPermissionDefinition { get; set; }

        [DataMember(Name = "allowSorting")]
        public bool AllowSorting { get; set; }

        [DataMember(Name = "additionalFields")]
        public List<string> AdditionalFields { get; set; }

        [DataMember(Name = "swimlanes")]
        public SwimlaneCollection Swimlanes { get; set; }

        [DataMember(Name = "defaultColor")]
        public ItemColor DefaultColor { get; set; }

        [DataMember(Name = "amountFirstAndLastColumn")]
        public bool AmountFirstAndLastColumn { get; set; }

        /// <summary>
        /// Any exception thrown while deserializing is traced and turned into a null result, so
        /// callers must check for null. The Guard call sits outside the try, so whatever it raises
        /// for a null or empty string reaches the caller instead of becoming null.
        /// </summary>
        internal static WebPartConfig ParseBoardJson(string BoardJson)
        {
            Guard.ThrowIfNullOrEmpty(BoardJson, "BoardJson");
            try
            {
                return SerializeHelper.Deserialize<WebPartConfig>(BoardJson);
            }
            catch (System.Exception exc)
            {
                TraceProvider.WriteTrace(exc);
                return null;
            }
        }

        /// <summary>
        /// Produces the text ParseBoardJson reads back, through the same SerializeHelper, so the
        /// keys match the DataMember names above.
        /// </summary>
        internal string ToBoardJson()
        {
            return SerializeHelper.Serialize(this);
        }
    }
}

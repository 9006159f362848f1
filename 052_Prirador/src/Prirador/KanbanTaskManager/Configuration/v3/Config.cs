/*
 * Defines the data contracts for the v3 board settings. These cover labels, automatic actions
 * built from condition and effector fields, data sources that point at lists within webs, a site
 * tree for picking webs, and descriptors for views and fields. The types contain no I/O. Their
 * logic is limited to constructors that pre-create collections and child objects, and to the small
 * queries on ActionData and ActionField that sort fields by role and by which value they carry.
 * The JSON keys come from the DataMember names, so changing a Name changes the stored format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Entities;
using System.ServiceModel;
using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Configuration.v3
{
    [Serializable]
    [DataContract]
    public class LabelDefinition
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "color")]
        public string Color { get; set; }
        [DataMember(Name = "hidden")]
        public bool Hidden { get; set; }
        [DataMember(Name = "listID")]
        public string ListID { get; set; }
    }

    [Serializable]
    [DataContract]
    public class ActionDefinition
    {
        [DataMember(Name = "addLocale")]
        public string AddLocale { get; set; }
        [DataMember(Name = "tipLocale")]
        public string TipLocale { get; set; }
        [DataMember(Name = "addAvailable")]
        public bool AddAvailable { get; set; }
        /// <summary>
        /// Starts as an empty list for objects built with new, so Add works without a null check.
        /// </summary>
        [DataMember(Name = "data")]
        public List<ActionData> Data { get; set; }

        public ActionDefinition()
        {
            this.Data = new List<ActionData>();
        }
    }

  
    /// <summary>
    /// One action rule: Fields mixes condition fields with the effector field, and IsEffector tells
    /// them apart.
    /// </summary>
    [DataContract]
    [KnownType(typeof(ActionField))]
    [KnownType(typeof(CamlCondition))]    
    public class ActionData
    {
        [DataMember(Name = "nameLocale")]
        public string NameLocale { get; set; }
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "isEnable")]
        public bool IsEnable { get; set; }
        [DataMember(Name = "availableAuto")]
        public bool AvailableAuto { get; set; }
        [DataMember(Name = "isSystem")]
        public bool isSystem { get; set; }
        [DataMember(Name = "fields")]
        public ActionField[] Fields { get; set; }

        /// <summary>
        /// Returns the first field flagged IsEffector, or null when there is none. Fields must be
        /// set, because LINQ throws on a null source. For fields [condition A, effector B, effector
        /// C] this returns B.
        /// </summary>
        public ActionField EffectorField
        {
            get { return this.Fields.FirstOrDefault(a => a.IsEffector); }
        }

        /// <summary>
        /// Builds a new array on each read holding every field not flagged IsEffector, in their
        /// original order. With the example above it is [A], and a second effector such as C
        /// appears in neither property.
        /// </summary>
        public ActionField[] ConditionFields
        {
            get { return this.Fields.Where(a => !a.IsEffector).ToArray(); }
        }
    }

    [DataContract]
    public class ActionField
    {
        [DataMember(Name = "conditionOperator")]
        public string ConditionOperator { get; set; }
        [DataMember(Name = "conditionField")]
        public string ConditionField { get; set; }
        [DataMember(Name = "stringValue")]
        public string StringValue { get; set; }
        [DataMember(Name = "userValue")]
        public UserData[] UserValue { get; set; }
        [DataMember(Name = "lookupValue")]
        public string LookupValue { get; set; }
        [DataMember(Name = "isEffector")]
        public bool IsEffector { get; set; }

        /// <summary>
        /// The three checks are mutually exclusive: each needs exactly one of StringValue,
        /// LookupValue and UserValue set, with empty strings counting as unset. A null UserValue
        /// counts as unset, but an empty array counts as set. A field with both StringValue "x" and
        /// LookupValue "y", or with none of the three, makes all three checks return false.
        /// </summary>
        public bool IsUserValue()
        {
            return string.IsNullOrEmpty(this.StringValue) && string.IsNullOrEmpty(this.LookupValue) && this.UserValue != null;
        }

        public bool IsLookupValue()
        {
            return string.IsNullOrEmpty(this.StringValue) && !string.IsNullOrEmpty(this.LookupValue) && this.UserValue == null;
        }

        public bool IsStringValue()
        {
            return !string.IsNullOrEmpty(this.StringValue) && string.IsNullOrEmpty(this.LookupValue) && this.UserValue == null;
        }

        /// <summary>
        /// Sets IsEffector explicitly, so a field built with new is a condition field until the
        /// caller marks it.
        /// </summary>
        public ActionField()
        {
            this.IsEffector = false;
        }
    }
    
    [DataContract()]
    [ServiceKnownType(typeof(DSData))]
    [ServiceKnownType(typeof(DSContentType))]
    [KnownType(typeof(DSData))]
    [KnownType(typeof(DSContentType))]
    public class DataSourceExt
    {
        [DataMember(Name = "data")]
        public List<DSData> Data { get; set; }
        [DataMember(Name = "contentType")]
        public DSContentType ContentType { get; set; }
        [DataMember(Name = "showDefaultDroppingDialog")]
        public bool ShowDefaultDroppingDialog { get; set; }

        /// <summary>
        /// Seeds an empty data list and an empty content type. On a new instance, reading Data
        /// gives an empty list and reading ContentType.Name gives null, instead of failing on a
        /// null container.
        /// </summary>
        public DataSourceExt()
        {
            this.Data = new List<DSData>();
            this.ContentType = new DSContentType();
        }
    }

    [Serializable]
    [DataContract()]
    [ServiceKnownType(typeof(SourceListData))]
    [KnownType(typeof(SourceListData))]
    public class DataSource
    {
        [DataMember(Name = "lists")]
        public List<SourceListData> Lists { get; set; }
        [DataMember(Name = "contentTypeID")]
        public string ContentTypeID { get; set; }
        [DataMember(Name = "showDefaultDroppingDialog")]
        public bool ShowDefaultDroppingDialog { get; set; }

        /// <summary>
        /// A new data source has no lists and the dropping dialog switched off.
        /// </summary>
        public DataSource()
        {
            this.Lists = new List<SourceListData>();
            this.ShowDefaultDroppingDialog = false;
        }
    }

    [DataContract()]
    public class SourceListData
    {
        [DataMember(Name = "url")]
        public string URL { get; set; }
        [DataMember(Name = "listID")]
        public string ListID { get; set; }
    }

    [Serializable]
    [DataContract()]
    [ServiceKnownType(typeof(WebData))]
    [ServiceKnownType(typeof(ListData))]
    [KnownType(typeof(WebData))]
    [KnownType(typeof(ListData))]
    public class DSData
    {
        [DataMember(Name = "web")]
        public WebData Web { get; set; }
        [DataMember(Name = "list")]
        public ListData List { get; set; }

        /// <summary>
        /// Creates empty Web and List parts up front so callers can set their members directly
        /// without allocating them first.
        /// </summary>
        public DSData()
        {
            this.List = new ListData();
            this.Web = new WebData();
        }
    }

    [DataContract()]
    public class DSContentType
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "id")]
        public string Id { get; set; }
    }

    [DataContract()]
    [KnownType(typeof(DSData))]
    [KnownType(typeof(DataSource))]
    public class WebData
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "description")]
        public string Description { get; set; }
        [DataMember(Name = "url")]
        public string Url { get; set; }
    }

    [DataContract()]
    [KnownType(typeof(DSData))]
    [KnownType(typeof(DataSource))]
    public class WebTreeData
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "url")]
        public string Url { get; set; }
        /// <summary>
        /// Children of the same type form the site tree. The constructor leaves this null, so a
        /// node may have no child list at all.
        /// </summary>
        [DataMember(Name = "subWebs")]
        public List<WebTreeData> SubWebs { get; set; }
        [DataMember(Name = "selected")]
        public bool Selected { get; set; }
        [DataMember(Name = "collapsed")]
        public bool Collapsed { get; set; }
        /// <summary>
        /// New nodes start unselected and collapsed.
        /// </summary>
        public WebTreeData()
        {
            this.Selected = false;
            this.Collapsed = true;
        }
    }

    [DataContract()]
    public class ViewData
    {
        [DataMember(Name = "name")]
        public string name { get; set; }
        [DataMember(Name = "id")]
        public string id { get; set; }
    }

    [Serializable]
    [DataContract()]
    [ServiceKnownType(typeof(FieldData))]
    [KnownType(typeof(FieldData))]
    public class FieldData
    {
        [DataMember(Name = "name")]
        public string name { get; set; }
        [DataMember(Name = "internalName")]
        public string internalName { get; set; }
        /// <summary>
        /// Uses the SharePoint field type enumeration, so the serialized value follows that enum's
        /// members.
        /// </summary>
        [DataMember(Name = "type")]
        public SPFieldType type { get; set; }
        [DataMember(Name = "description")]
        public string description { get; set; }
        [DataMember(Name = "isRequired")]
        public bool isRequired { get; set; }
        [DataMember(Name = "isReadOnly")]
        public bool isReadOnly { get; set; }
        [DataMember(Name = "isMulti")]
        public bool isMulti { get; set; }
        [DataMember(Name = "unique")]
        public bool unique { get; set; }
        /// <summary>
        /// Marked as not required, so input without an id still deserializes and leaves this null.
        /// </summary>
        [DataMember(Name = "id", IsRequired = false)]
        public string id { get; set; }
        [DataMember(Name = "defaultValue")]
        public string defaultValue { get; set; }
    }

    [Serializable]
    [DataContract()]
    [ServiceKnownType(typeof(TextFieldData))]
    [KnownType(typeof(TextFieldData))]
    [KnownType(typeof(FieldData))]
    [ServiceKnownType(typeof(FieldData))]
    public class TextFieldData : FieldData
    {
    }

    [Serializable]
    [DataContract()]
    [ServiceKnownType(typeof(BoolFieldData))]
    [KnownType(typeof(BoolFieldData))]
    [KnownType(typeof(FieldData))]
    [ServiceKnownType(typeof(FieldData))]
    public class BoolFieldData : FieldData
    {
    }
}

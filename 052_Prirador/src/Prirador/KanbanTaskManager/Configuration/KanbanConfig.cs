/*
 * Defines the JSON data contract for a kanban web part and the text repairs that let mis-shaped
 * JSON load. Parse edits the raw string in order. It turns title-field strings into one-element
 * arrays, cuts out a Key/Value-array views block, and has FixDefaultView turn a Key/Value-array
 * defaultView into an object. It then deserializes with DataContractJsonSerializer and restores
 * the cut views through WrongKanbanConfig. WrongKanbanConfig, WrongDictionary and WrongDict serve
 * as shapes for those Key/Value arrays. ApplyGlobalConfig overlays flagged global settings on a
 * loaded instance, and ScriptConfig holds separate script flags with their own JSON round trip.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.SharePoint;
using System.Xml.Serialization;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Helpers;

namespace Prirador.KanbanTaskManager.Configuration
{
    /// <summary>
    /// Top-level envelope holding the web part id, a list of view names and the board
    /// configuration, under the JSON names id, views and configuration.
    /// </summary>
    [DataContract]
    public class KanbanConfig
    {
        private string m_ID;
        private List<string> m_Views;
        private BoardConfig m_Configuration;
        
        [DataMember(Name = "id")]
        public string ID
        {
            get 
            {
                return m_ID; 
            }
            set 
            {
                m_ID = value; 
            }
        }

        [DataMember(Name = "views", IsRequired = false)]
        public List<string> Views
        {
            get
            {
                return m_Views;
            }
            set 
            {
                m_Views = value;
            }
        }

        [DataMember(Name = "configuration")]
        public BoardConfig Configuration
        {
            get
            {
                return m_Configuration;
            }
            set
            {
                m_Configuration = value;
            }
        }

        /// <summary>
        /// These defaults apply only to instances built in code. DataContractJsonSerializer doesn't
        /// run constructors, so a parsed instance keeps Views or Configuration null when the JSON
        /// omits them.
        /// </summary>
        public KanbanConfig()
        {
            this.Views = new List<string>();
            this.Configuration = new BoardConfig();
        }

        /// <summary>
        /// Simple dictionary format writes dictionaries as objects such as {"a":"b"} instead of
        /// Key/Value arrays.
        /// </summary>
        internal string ToJson()
        {
            return SerializeHelper.Serialize(this, new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });            
        }

        /// <summary>
        /// Repairs are text edits made before deserialization, each searching the string as left by
        /// the previous one. Matching uses lower-cased copies, so property names match in any
        /// casing.
        /// </summary>
        internal static KanbanConfig Parse(string serialized)
        {
            Guard.ThrowIfNull(serialized, "KanbanConfigJson");

            // Turns a string title field into a one-element array, so
            // "displayTitleFieldName":"Title" becomes "displayTitleFieldName":["Title"]. Only the
            // first occurrence changes. Nothing happens when a string value after the name already
            // begins with '['.
            var quotesStringT = "\"displayTitleFieldName\":\"";
            var quotesStringF = "\"displayTitleFieldName\":\"[";
            if (serialized.ToLower().IndexOf(quotesStringF.ToLower()) == -1 && serialized.ToLower().IndexOf(quotesStringT.ToLower()) > -1)
            {
                // idxS lands on the value's first character. Inserting '[' before the opening
                // quote shifts the text by one, so searching from idxS + 1 starts past that quote
                // and finds the closing one, even for an empty value.
                var idxS = serialized.ToLower().IndexOf(quotesStringT.ToLower()) + quotesStringT.Length;
                serialized = serialized.Insert(idxS - 1, "[");
                var idxE = serialized.ToLower().IndexOf("\"", idxS + 1);
                serialized = serialized.Insert(idxE + 1, "]");
            }
            // Same repair for titleFieldName; the leading quote in the pattern keeps it from
            // matching inside displayTitleFieldName.
            quotesStringT = "\"titleFieldName\":\"";
            quotesStringF = "\"titleFieldName\":\"[";
            if (serialized.ToLower().IndexOf(quotesStringF.ToLower()) == -1 && serialized.ToLower().IndexOf(quotesStringT.ToLower()) > -1)
            {
                var idxS = serialized.ToLower().IndexOf(quotesStringT.ToLower()) + quotesStringT.Length;
                serialized = serialized.Insert(idxS - 1, "[");
                var idxE = serialized.ToLower().IndexOf("\"", idxS + 1);
                serialized = serialized.Insert(idxE + 1, "]");
            }

            // A views block written as Key/Value pairs is detected by a first entry with key item
            // and an empty list. It is cut out up to the first "}]" after that entry and replaced
            // with an empty array. For example,
            // "views":[{"Key":"item","Value":[]},{"Key":"b","Value":["x"]}] becomes "views":[],
            // with the cut text kept in incorrectViews.
            var incorrectString = "\"views\":[{\"Key\":\"item\",\"Value\":[]}";
            var incorrectViews = string.Empty;
            bool hasIncorrect = serialized.ToLower().IndexOf(incorrectString.ToLower()) > 0;
            if (hasIncorrect)
            {
                int start = serialized.ToLower().IndexOf(incorrectString.ToLower());
                var end = serialized.ToLower().IndexOf("}]", start + incorrectString.Length - 1) + 2;
                incorrectViews = serialized.Substring(start, end - start);
                serialized = serialized.Replace(incorrectViews, "\"views\":[]");
            }
            // FixDefaultView runs outside the try block, so its exceptions reach the caller
            // unwrapped.
            FixDefaultView(ref serialized);
            KanbanConfig configuration = null;
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(KanbanConfig), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(serialized)))
                    configuration = (KanbanConfig)serializer.ReadObject(ms);

                // The kept text is wrapped in braces and read as WrongKanbanConfig. Each key and
                // its string list is then added to the board configuration's Views.
                if (hasIncorrect && !string.IsNullOrWhiteSpace(incorrectViews))
                {
                    var tempDict = SerializeHelper.Deserialize<WrongKanbanConfig>("{" + incorrectViews + "}", new DataContractJsonSerializerSettings());
                    foreach (var keyValue in tempDict.Views)
                    {
                        configuration.Configuration.Views.Add(keyValue.Key, keyValue.Value);
                    }
                }
                // Every parsed configuration gets the same fixed WPVersion, whatever the JSON
                // held.
                configuration.Configuration.WPVersion = "5.3.4.4";
                return configuration;
            }
            catch(Exception ex)
            {
                // Deserialization errors are rethrown as a plain Exception whose message joins the
                // original message, its stack trace and the repaired JSON.
                throw new Exception(ex.Message + " " + ex.StackTrace + " " + serialized);
            }
        }

        /// <summary>
        /// Converts a defaultView written as a Key/Value array into an object, so
        /// "defaultView":[{"Key":"k","Value":"v"}] becomes "defaultView":{"k":"v"}. Only the first
        /// occurrence is handled, and only when the match starts after position 13.
        /// </summary>
        private static void FixDefaultView(ref string configJson)
        {
            var favoriteJson = "defaultView\":[{\"Key\"";
            var favoriteIndex = configJson.IndexOf(favoriteJson);
            if (favoriteIndex > 13)
            {
                // The matched text begins with defaultView": (13 characters), so this lands on
                // '['. The slice ends at the first ']' after it.
                favoriteIndex += 13;
                var favoriteLastIndex = configJson.IndexOf("]", favoriteIndex) + 1;
                var favoriteSubString = configJson.Substring(favoriteIndex, favoriteLastIndex - favoriteIndex);
                Console.Write(favoriteSubString);
                List<WrongDict> wrongList = SerializeHelper.Deserialize<List<WrongDict>>(favoriteSubString, null);
                Dictionary<string, string> dict = new Dictionary<string, string>();
                foreach (var item in wrongList)
                {
                    // Dictionary.Add throws ArgumentException on a repeated key, so duplicate Key
                    // entries make the parse fail.
                    dict.Add(item.Key, item.Value);
                }

                string first = configJson.Substring(0, favoriteIndex);
                // Simple dictionary format writes the pairs as an object, which replaces the array
                // slice in place.
                string mid = SerializeHelper.Serialize(dict, new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                string last = configJson.Substring(favoriteLastIndex);
                configJson = first + mid + last;                
                Console.WriteLine(last);
            }
        }

        /// <summary>
        /// Copies each global value only when its O-prefixed flag is set: the same eighteen
        /// settings as the non-forced branch of KanbanConfigLoader.ApplyGlobalDefaults, but from a
        /// supplied GlobalConfig. A SortType of 0 turns sorting off; any other value turns it on.
        /// Configuration and its nested definitions must be non-null.
        /// </summary>
        internal void ApplyGlobalConfig(GlobalConfig globalConfiguration)
        {            
            if (globalConfiguration.OAvatarUrlFormat)
                this.Configuration.AvatarUrlFormat = globalConfiguration.AvatarUrlFormat;

            if (globalConfiguration.OAssignNotify)
                this.Configuration.NotificationsDefinition.AssignNotify = globalConfiguration.AssignNotify;

            if (globalConfiguration.OOpenByDbClick)
                this.Configuration.FormDefinition.OpenByDbClick = globalConfiguration.OpenByDbClick;

            if (globalConfiguration.OUseSPForm)
                this.Configuration.FormDefinition.UseSPForm = globalConfiguration.UseSPForm;


            if (globalConfiguration.OAllowFastCreateNewItem)
                this.Configuration.AllowFastCreateNewItem = globalConfiguration.AllowFastCreateNewItem;

            if (globalConfiguration.OAllowCreateNewItem)
                this.Configuration.AllowCreateNewItem = globalConfiguration.AllowCreateNewItem;

            if (globalConfiguration.OAllowEditFromCard)
                this.Configuration.AllowEditFromCard = globalConfiguration.AllowEditFromCard;

            if (globalConfiguration.OUseHorizontalScroll)
                this.Configuration.UseHorizontalScroll = globalConfiguration.UseHorizontalScroll;

            if (globalConfiguration.OUseColumnScroll)
                this.Configuration.Swimlanes.useColumnScroll = globalConfiguration.UseColumnScroll;

            if (globalConfiguration.ODisableDragDrop)
                this.Configuration.DisableDragDrop = globalConfiguration.DisableDragDrop;

            if (globalConfiguration.OAllowDrag)
                this.Configuration.Swimlanes.AllowDrag = globalConfiguration.AllowDrag;

            if (globalConfiguration.OShowDefaultDroppingDialog)
                this.Configuration.Swimlanes.ShowDefaultDroppingDialog = globalConfiguration.ShowDefaultDroppingDialog;

            if (globalConfiguration.OHideEmpty)
                this.Configuration.Swimlanes.HideEmpty = globalConfiguration.HideEmpty;

            if (globalConfiguration.OCalculateTotal)
                this.Configuration.Swimlanes.CalculateTotal = globalConfiguration.CalculateTotal;

            if (globalConfiguration.OSortType)
                this.Configuration.AllowSorting = globalConfiguration.SortType != 0;

            if (globalConfiguration.OCardFieldsHideEmpty)
                this.Configuration.CardFieldsHideEmpty = globalConfiguration.CardFieldsHideEmpty;

            if (globalConfiguration.OCalloutFieldsHideEmpty)
                this.Configuration.CalloutFieldsHideEmpty = globalConfiguration.CalloutFieldsHideEmpty;

            if (globalConfiguration.OFirstDayOfWeek)
                this.Configuration.FirstDayOfWeek = globalConfiguration.FirstDayOfWeek;
        }
    }    

    /// <summary>
    /// Shape for reading the cut-out views block, {"views":[{"Key":...,"Value":[...]}]}, where each
    /// entry carries a list of strings.
    /// </summary>
    [KnownType(typeof(WrongDictionary))]
    [DataContract]
    public class WrongKanbanConfig
    {
        private List<WrongDictionary> views;
        [DataMember(Name = "views")]
        public List<WrongDictionary> Views
        {
            get
            {
                return views;
            }
            set
            {
                views = value;
            }
        }
    }

    /// <summary>
    /// One views entry: a key and its list of strings.
    /// </summary>
    public class WrongDictionary 
    { 
         private string key;
         [DataMember(Name = "Key")]
         public string Key
         {
             get
             {
                 return key;
             }
             set
             {
                 key = value;
             }
         }

         private List<string> value;
         [DataMember(Name = "Value")]
         public List<string> Value
         {
             get
             {
                 return value;
             }
             set
             {
                 this.value = value;
             }
         }
    }

    /// <summary>
    /// One defaultView entry with a single string value; FixDefaultView folds a list of these into
    /// a dictionary.
    /// </summary>
    public class WrongDict
    {
        private string key;
        [DataMember(Name = "Key")]
        public string Key
        {
            get
            {
                return key;
            }
            set
            {
                key = value;
            }
        }

        private string value;
        [DataMember(Name = "Value")]
        public string Value
        {
            get
            {
                return value;
            }
            set
            {
                this.value = value;
            }
        }
    }

    /// <summary>
    /// Four script-inclusion switches, false unless set, serialized under their property names
    /// since the DataMember attributes give none.
    /// </summary>
    [DataContract]
    public class ScriptConfig
    {
        private bool addjQuery = false;
        [DataMember]
        public bool AddjQuery
        {
            get
            {
                return addjQuery;
            }
            set
            {
                addjQuery = value;
            }
        }

        private bool addjQueryUI = false;
        [DataMember]
        public bool AddjQueryUI
        {
            get
            {
                return addjQueryUI;
            }
            set
            {
                addjQueryUI = value;
            }
        }

        private bool addjQueryMigrate = false;
        [DataMember]
        public bool AddjQueryMigrate
        {
            get
            {
                return addjQueryMigrate;
            }
            set
            {
                addjQueryMigrate = value;
            }
        }

        private bool addAngularJS = false;
        [DataMember]
        public bool AddAngularJS
        {
            get
            {
                return addAngularJS;
            }
            set
            {
                addAngularJS = value;
            }
        }

        /// <summary>
        /// FromJSON and ToJson pass null settings to SerializeHelper, unlike KanbanConfig's
        /// simple-dictionary settings.
        /// </summary>
        public static ScriptConfig FromJSON(string json)
        {
            return SerializeHelper.Deserialize<ScriptConfig>(json, null);
        }

        internal string ToJson()
        {
            return SerializeHelper.Serialize(this, null);
        }
    }
}

/*
 * Shared helpers for the mask feature. They cover the configuration list name; icon, user control
 * path and display name for each editor type; XML round-tripping through XmlSerializer; filtering
 * the list fields a mask may reference; and per-scope counters. IncrementSympols and
 * ReadIncrementCharParam share one dictionary, stored as XML in a root-web property under
 * IncrementProperty and keyed by a string built from the scope. The first advances and saves a
 * counter; the second only reads it. Both open the site collection with elevated privileges.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using System.Collections.Generic;
using System.Web.UI;
using System.Web;
using System.IO;
using System.Xml.Serialization;

namespace Prirador.SharePoint.CustomMask
{
    public static class Extensions
    {
        /// <summary>
        /// Title of the configuration list in the root web that CustomMaskEventReceiver queries.
        /// </summary>
        public const string ConfigListName = "Prirador Custom Identifier Storage list";      
        /// <summary>
        /// Root-web property key that holds the serialized counter dictionary.
        /// </summary>
        public const string IncrementProperty = "_PriradorIncrementProperty";
        /// <summary>
        /// Serializes the counters' read-modify-write within this application domain only; it does
        /// not coordinate other processes or servers.
        /// </summary>
        private static readonly object incrementLock = new object();

        public static bool ListExists(this SPWeb web, string listName)
        {
            // Compares titles case-insensitively and enumerates every list in the web.
            return web.Lists.Cast<SPList>().Any(l => string.Compare(l.Title, listName, true) == 0);
        }

        /// <summary>
        /// 'Capital' lower-cases the whole string, then upper-cases the first character ('hELLO'
        /// becomes 'Hello'); an empty p throws there because res[0] is read. 'UPPER' and 'lower'
        /// convert the whole string. Any other value, including differently cased option names,
        /// returns p unchanged.
        /// </summary>
        public static string SetFieldCase(string p, string fieldCase)
        {
            string res = p;
            string fl;
            switch (fieldCase)
            {
                case "Capital":
                    res = res.ToLower();
                    fl = res[0].ToString().ToUpper();
                    if (res.Length > 1)
                    {
                        res = fl + res.Substring(1);
                        break;
                    }
                    res = fl;
                    break;
                case "UPPER":
					res = res.ToUpper();
					break;
                case "lower":
                    res = res.ToLower();
                    break;
                default:
					//none
                    break;
            }
            return res;
        }
        
        /// <summary>
        /// An editor type that is not listed returns an empty string. FindFieldEditorPath and
        /// FindFieldEditorName behave the same way.
        /// </summary>
        internal static string FindFieldEditorIconUrl(FieldEditorTypeEnum fe)
        {
            string iconUrl = string.Empty;
            switch (fe)
            {
                case FieldEditorTypeEnum.Text:
                    iconUrl = "~/_layouts/images/Prirador.SharePoint.CustomMask/text.ico";
                    break;
                case FieldEditorTypeEnum.DateTime:
                    iconUrl = "~/_layouts/images/Prirador.SharePoint.CustomMask/datetime.ico";
                    break;
                case FieldEditorTypeEnum.ExistingColumnValue:
                    iconUrl = "~/_layouts/images/Prirador.SharePoint.CustomMask/column.png";
                    break;
                case FieldEditorTypeEnum.SiteName:
                    iconUrl = "~/_layouts/images/Prirador.SharePoint.CustomMask/site.gif";
                    break;
                case FieldEditorTypeEnum.ListName:
                    iconUrl = "~/_layouts/images/Prirador.SharePoint.CustomMask/list.gif";
                    break;
                case FieldEditorTypeEnum.Number:
                    iconUrl = "~/_layouts/images/Prirador.SharePoint.CustomMask/number.ico";
                    break;
            }
            return iconUrl;
        }
        /// <summary>
        /// Maps an editor type to the app-relative path of its user control.
        /// </summary>
        internal static string FindFieldEditorPath(FieldEditorTypeEnum fe)
        {
            string editorPath = string.Empty;
            switch (fe)
            {
                case FieldEditorTypeEnum.Text:
                    editorPath = "~/_controltemplates/Prirador.SharePoint.CustomMask/FieldTextEditor.ascx";
                    break;
                case FieldEditorTypeEnum.DateTime:
                    editorPath = "~/_controltemplates/Prirador.SharePoint.CustomMask/FieldDateTimeEditor.ascx";
                    break;
                case FieldEditorTypeEnum.ExistingColumnValue:
                    editorPath = "~/_controltemplates/Prirador.SharePoint.CustomMask/FieldColumnValueEditor.ascx";
                    break;
                case FieldEditorTypeEnum.SiteName:
                    editorPath = "~/_controltemplates/Prirador.SharePoint.CustomMask/FieldSiteNameEditor.ascx";
                    break;
                case FieldEditorTypeEnum.ListName:
                    editorPath = "~/_controltemplates/Prirador.SharePoint.CustomMask/FieldListNameEditor.ascx";
                    break;
                case FieldEditorTypeEnum.Number:
                    editorPath = "~/_controltemplates/Prirador.SharePoint.CustomMask/FieldNumberEditor.ascx";
                    break;
            }
            return editorPath;
        }
        /// <summary>
        /// Maps an editor type to its display name.
        /// </summary>
        internal static string FindFieldEditorName(FieldEditorTypeEnum fe)
        {
            string editorName = string.Empty;
            switch (fe)
            {
                case FieldEditorTypeEnum.Text:
                    editorName = "Text";
                    break;
                case FieldEditorTypeEnum.DateTime:
                    editorName = "Date/Time";
                    break;
                case FieldEditorTypeEnum.ExistingColumnValue:
                    editorName = "Existing column value";
                    break;
                case FieldEditorTypeEnum.SiteName:
                    editorName = "Site name";
                    break;
                case FieldEditorTypeEnum.ListName:
                    editorName = "List name";
                    break;
                case FieldEditorTypeEnum.Number:
                    editorName = "Number";
                    break;
            }
            return editorName;
        }

        /// <summary>
        /// Serializes using the runtime type of obj, so the output reads back with
        /// SerializeFromString of that same type. obj must not be null.
        /// </summary>
        public static string SerializeToString(object obj)
        {
            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, obj);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Throws if xml is null or does not deserialize to T.
        /// </summary>
        public static T SerializeFromString<T>(string xml)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringReader reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Returns the fields of list that can be picked. It drops computed, file, integer,
        /// recurrence, cross-project-link and all-day-event fields. It also drops custom mask
        /// fields (matched by type display name) unless fromFunctionEdit is true, fields hidden
        /// from list settings, hidden fields, and the field whose internal name equals
        /// currentField.
        /// </summary>
        internal static List<SPField> GetAvailableFields(SPList list, string currentField, bool fromFunctionEdit)
        {
            List<SPField> listFields = new List<SPField>();
            foreach (SPField fl in list.Fields)
            {
                switch (fl.Type)
                {
                    case SPFieldType.Computed:
                        continue;
                    case SPFieldType.File:
                        continue;
                    default:
                        break;
                }
                switch (fl.Type)
                {
                    case SPFieldType.Integer:
                        continue;
                    case SPFieldType.Recurrence:
                        continue;
                    default:
                        break;
                }
                switch (fl.Type)
                {
                    case SPFieldType.CrossProjectLink:
                        continue;
					case SPFieldType.AllDayEvent:
						continue;
                }
                if (!fromFunctionEdit && fl.TypeDisplayName.Equals("Prirador Custom Mask"))
                    continue;
                // ShowInListSettings is nullable, and null counts as shown.
                if (fl.ShowInListSettings != null && !(bool)fl.ShowInListSettings)
                    continue;
                if (fl.Hidden)
                    continue;
                if (!String.IsNullOrEmpty(currentField))
                    if (fl.InternalName.Equals(currentField))
                        continue;
                listFields.Add(fl);
            }
            return listFields;
        }

        /// <summary>
        /// Advances the counter for the key chosen by scope and returns the new value: 1 if the key
        /// is absent, otherwise the stored value plus one. The whole dictionary is read, the
        /// property removed, and the dictionary written back, so the other keys keep their values.
        /// </summary>
        internal static int IncrementSympols(Guid siteGuid, Guid listID, string list, string web, string scope)
        {
            int incrementValue = 1;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                lock (incrementLock)
                using (SPSite elS = new SPSite(siteGuid))
                using (SPWeb elW = elS.RootWeb)
                {
                    elW.AllowUnsafeUpdates = true;
                    SerializableDictionary<string, int> listIncrements = new SerializableDictionary<string, int>();
                    // The default key is web plus the list GUID. 'Current List' uses the list GUID
                    // alone, 'Current Site' uses web plus the root web's ID, and 'Current Site
                    // Collection' uses web plus list. Example: web '/a' with list 'Docs' under
                    // 'Current Site Collection' gives key '/aDocs'.
                    string fieldsKey = web + listID.ToString();
                    switch (scope)
                    {
                        case "Current List":
                            fieldsKey = listID.ToString();
                            break;
                        case "Current Site":
                            // elW is the root web, so this key appends the root web's ID, not the
                            // ID of the web named by web.
                            fieldsKey = web + elW.ID.ToString();
                            break;
                        case "Current Site Collection":
							fieldsKey = web + list;
                            break;
                    }

                    // Example: a stored {K:4} returns 5 and stores {K:5}; with no property yet, it
                    // returns 1 and stores {K:1}.
                    if (elW.Properties[IncrementProperty] != null)
                    {
                        listIncrements = SerializeFromString<SerializableDictionary<string, int>>(elW.Properties[IncrementProperty]);
                        if (listIncrements.ContainsKey(fieldsKey))
                            incrementValue = listIncrements[fieldsKey] + 1;

                        // Removing and then re-adding the property updates the web twice for each
                        // increment.
                        WebSettingsManager.RemoveSettings(elW, IncrementProperty);
                    }
                    listIncrements[fieldsKey] = incrementValue;

                    string settingsString = SerializeToString(listIncrements);
                    WebSettingsManager.AddSettings(elW, IncrementProperty, settingsString);
                    elW.AllowUnsafeUpdates = false;
                }
            }
            );
            return incrementValue;
        }
        /// <summary>
        /// Reads the counter using the same key rules as IncrementSympols, without changing it. It
        /// returns 0 when the property or the key is missing, which matches the value the next
        /// IncrementSympols call will have incremented from.
        /// </summary>
        internal static int ReadIncrementCharParam(Guid siteGuid, Guid listID, string list, string web, string scope)
        {
            int incrementValue = 0;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite elS = new SPSite(siteGuid))
                using (SPWeb elW = elS.RootWeb)
                {
                    elW.AllowUnsafeUpdates = true;
                    if (elW.Properties[IncrementProperty] == null)
                        incrementValue = 0;
                    else
                    {
                        SerializableDictionary<string, int> listIncrements = SerializeFromString<SerializableDictionary<string, int>>(elW.Properties[IncrementProperty]);
                        string fieldsKey = web + listID.ToString();
                        switch (scope)
                        {
                            case "Current List":
                                fieldsKey = listID.ToString();
                                break;
                            case "Current Site":
                                fieldsKey = web + elW.ID.ToString();
                                break;
                            case "Current Site Collection":
                                fieldsKey = web + list;
                                break;
                        }
                        incrementValue = listIncrements.ContainsKey(fieldsKey) ? listIncrements[fieldsKey] : 0;
                    }
                    elW.AllowUnsafeUpdates = false;
                }
            }
            );
            return incrementValue;
        }
    }
}

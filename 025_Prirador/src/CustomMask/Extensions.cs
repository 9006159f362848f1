/*
 * Static helpers for a SharePoint custom mask field. They look up a list by title, apply a case
 * style to text, and map each editor kind to its icon, control template and display name. They
 * also turn objects into XML strings and back, and pick which fields of a list an editor may
 * offer. The three editor lookups switch over the same six kinds and return an empty string for
 * any other value. SerializeToString and SerializeFromString<T> work as a pair: text written by
 * the first for a type is what the second reads back as that type, which is how the counter code
 * in the other part of this partial class stores its dictionary.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using System.Collections.Generic;

namespace Prirador.CustomMask
{
    public static partial class Extensions
    {
        /// <summary>
        /// Returns true as soon as one list title matches; the third argument of string.Compare
        /// makes the match ignore case, so "tasks" finds "Tasks". A web with no lists returns
        /// false.
        /// </summary>
        public static bool ListExists(this SPWeb web, string listName)
        {
            return web.Lists.Cast<SPList>().Any(list => string.Compare(list.Title, listName, true) == 0);
        }

        /// <summary>
        /// Only the exact, case-sensitive values "Capital", "UPPER" and "lower" change the text;
        /// any other fieldCase returns the input as it came in.
        /// </summary>
        public static string SetFieldCase(this string p, string fieldCase)
        {
            string tempValue = p;
            switch (fieldCase)
            {
                // The whole string is lowered first and then only its very first character is
                // raised, so "hELLO wORLD" becomes "Hello world", not "Hello World". An empty
                // string is left empty.
                case "Capital":
                    tempValue = tempValue.ToLower();
                    if (tempValue.Length > 0)
                    {
                        string tmp = tempValue[0].ToString().ToUpper();
                        // A one-character string has no remainder to append, so it becomes just
                        // that raised character.
                        if (tempValue.Length > 1) { tempValue = tmp + tempValue.Substring(1); } else { tempValue = tmp; }
                    }
                    break;
                case "UPPER":
                    tempValue = tempValue.ToUpper();
                    break;
                case "lower":
                    tempValue = tempValue.ToLower();
                    break;
            }
            return tempValue;
        }

        /// <summary>
        /// Gives the app-relative (~) path of the icon image shown for an editor kind.
        /// </summary>
        internal static string GetEditorIconPath(FieldEditorTypeEnum maskType)
        {
            string componentUrl = string.Empty;
            switch (maskType)
            {
                case FieldEditorTypeEnum.Text:
                    componentUrl = "~/_layouts/15/images/Prirador.CustomMask/text.ico";
                    break;
                case FieldEditorTypeEnum.DateTime:
                    componentUrl = "~/_layouts/15/images/Prirador.CustomMask/datetime.ico";
                    break;
                case FieldEditorTypeEnum.ExistingColumnValue:
                    componentUrl = "~/_layouts/15/images/Prirador.CustomMask/column.png";
                    break;
                case FieldEditorTypeEnum.SiteName:
                    componentUrl = "~/_layouts/15/images/Prirador.CustomMask/site.gif";
                    break;
                case FieldEditorTypeEnum.ListName:
                    componentUrl = "~/_layouts/15/images/Prirador.CustomMask/list.gif";
                    break;
                case FieldEditorTypeEnum.Number:
                    componentUrl = "~/_layouts/15/images/Prirador.CustomMask/number.ico";
                    break;
            }
            return componentUrl;
        }

        /// <summary>
        /// Gives the app-relative path of the user control (.ascx) that edits one part of the mask
        /// for the given kind.
        /// </summary>
        internal static string GetEditorTemplatePath(FieldEditorTypeEnum maskType)
        {
            string componentUrl = string.Empty;
            switch (maskType)
            {
                case FieldEditorTypeEnum.Text:
                    componentUrl = "~/_controltemplates/15/Prirador.CustomMask/FieldTextEditor.ascx";
                    break;
                case FieldEditorTypeEnum.DateTime:
                    componentUrl = "~/_controltemplates/15/Prirador.CustomMask/FieldDateTimeEditor.ascx";
                    break;
                case FieldEditorTypeEnum.ExistingColumnValue:
                    componentUrl = "~/_controltemplates/15/Prirador.CustomMask/FieldColumnValueEditor.ascx";
                    break;
                case FieldEditorTypeEnum.SiteName:
                    componentUrl = "~/_controltemplates/15/Prirador.CustomMask/FieldSiteNameEditor.ascx";
                    break;
                case FieldEditorTypeEnum.ListName:
                    componentUrl = "~/_controltemplates/15/Prirador.CustomMask/FieldListNameEditor.ascx";
                    break;
                case FieldEditorTypeEnum.Number:
                    componentUrl = "~/_controltemplates/15/Prirador.CustomMask/FieldNumberEditor.ascx";
                    break;
            }
            return componentUrl;
        }

        /// <summary>
        /// Gives the label shown to users for an editor kind.
        /// </summary>
        internal static string GetEditorDisplayName(FieldEditorTypeEnum maskType)
        {
            string maskTitle = string.Empty;
            switch (maskType)
            {
                case FieldEditorTypeEnum.Text:
                    maskTitle = "Text";
                    break;
                case FieldEditorTypeEnum.DateTime:
                    maskTitle = "Date/Time";
                    break;
                case FieldEditorTypeEnum.ExistingColumnValue:
                    maskTitle = "Existing column value";
                    break;
                case FieldEditorTypeEnum.SiteName:
                    maskTitle = "Site name";
                    break;
                case FieldEditorTypeEnum.ListName:
                    maskTitle = "List name";
                    break;
                case FieldEditorTypeEnum.Number:
                    maskTitle = "Number";
                    break;
            }
            return maskTitle;
        }

        /// <summary>
        /// Uses the runtime type of obj, so members of a derived type are written too. The result
        /// is the whole XML document as text, and it declares utf-16 because a StringWriter reports
        /// that encoding.
        /// </summary>
        public static string SerializeToString(this object obj)
        {
            var serializer = new XmlSerializer(obj.GetType());
            using (var reader = new StringWriter())
            {
                serializer.Serialize(reader, obj);
                return reader.ToString();
            }
        }

        /// <summary>
        /// The XML must match what XmlSerializer produces for T. Malformed text or text for another
        /// type makes Deserialize throw InvalidOperationException.
        /// </summary>
        public static T SerializeFromString<T>(this string xml)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Builds the fields an editor may choose from, in the order of list.Fields. Some field
        /// types are dropped, custom mask fields are dropped unless isAdmin is set, hidden fields
        /// and fields kept out of list settings are dropped, and so is the field whose internal
        /// name equals fieldName.
        /// </summary>
        internal static List<SPField> GetVisibleFields(this SPList list, string fieldName, bool isAdmin)
        {
            List<SPField> fieldList = new List<SPField>();
            foreach (SPField field in list.Fields)
            {
                var currentType = field.Type;
                // A continue inside this switch moves the foreach on to the next field, so these
                // six types never reach the checks below.
                switch (currentType)
                {
                    case SPFieldType.Computed:
                        continue;
                    case SPFieldType.File:
                        continue;
                    case SPFieldType.Integer:
                        continue;
                    case SPFieldType.Recurrence:
                        continue;
                    case SPFieldType.CrossProjectLink:
                        continue;
                    case SPFieldType.AllDayEvent:
                        continue;
                }

                // The type name is compared exactly and with case. Admin callers skip this test,
                // so they also see custom mask fields.
                if (isAdmin || !field.TypeDisplayName.Equals("Prirador Custom Mask"))
                {
                    if (field.ShowInListSettings == false || field.Hidden)
                        continue;
                    // The match on InternalName is case-sensitive. A null or empty fieldName
                    // excludes nothing, so every remaining field is kept.
                    if (string.IsNullOrEmpty(fieldName) || !field.InternalName.Equals(fieldName))
                    {
                        fieldList.Add(field);
                    }
                }
            }
            return fieldList;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.FileUploaderWeb
{
    /// <summary>
    /// The uploaded files' metadata (written from its callers: the web part's default values and UploadPoint.ashx).
    /// The client sends it after the last chunk as &lt;metaInfo&gt;&lt;mi id="{field id}|vti_title" t="S|B|I"&gt;value&lt;/mi&gt;...
    /// (029's MetaInfo.Serialize).
    /// </summary>
    internal static class MetaInfoUtility
    {
        /// <summary>The key under which the client sends the title.</summary>
        internal const string TitleKey = "vti_title";

        /// <summary>Whether the uploader shows (and sets) the field: one of the fields a file upload supports.</summary>
        public static bool ShowField(SPField field)
        {
            return SPExtensions.SPWebExtensions.GetListSPFields(field.ParentList).Contains(field);
        }

        /// <summary>The values sent by the client, by key; empty for no metadata.</summary>
        public static Dictionary<string, string> Parse(string metaInfo)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(metaInfo) || metaInfo.Trim().Length == 0)
            {
                return result;
            }
            foreach (var mi in XElement.Parse(metaInfo).Elements("mi"))
            {
                result[(string)mi.Attribute("id")] = mi.Value;
            }
            return result;
        }

        /// <summary>
        /// Writes the values into the item's fields (the title, and each field by its id); keys of no field (the
        /// unzip options) are skipped. The caller updates the item.
        /// </summary>
        public static void Apply(SPListItem item, Dictionary<string, string> values)
        {
            foreach (var pair in values)
            {
                SPField field = null;
                Guid id;
                if (string.Equals(pair.Key, TitleKey, StringComparison.OrdinalIgnoreCase))
                {
                    field = item.ParentList.Fields.TryGetFieldByStaticName("Title");
                }
                else if (Guid.TryParse(pair.Key, out id))
                {
                    foreach (SPField f in item.ParentList.Fields)
                    {
                        if (f.Id == id) field = f;
                    }
                }
                if (field == null || !ShowField(field))
                {
                    continue;
                }
                item[field.InternalName] = ToFieldValue(field, pair.Value);
            }
        }

        private static object ToFieldValue(SPField field, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            switch (field.Type)
            {
                case SPFieldType.Boolean:
                    return bool.Parse(value);
                case SPFieldType.Integer:
                    return int.Parse(value, CultureInfo.InvariantCulture);
                case SPFieldType.Number:
                case SPFieldType.Currency:
                    return double.Parse(value, CultureInfo.InvariantCulture);
                case SPFieldType.DateTime:
                    return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                default:
                    return value;
            }
        }
    }
}

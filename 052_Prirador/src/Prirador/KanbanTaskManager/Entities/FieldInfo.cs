/*
 * Describes one list column for JSON transfer by its name, internal name and type string, and
 * answers type questions by searching for substrings in that type string. The parameterized
 * constructors reject empty values and then rename two specific type strings to Lookup and
 * LookupMulti before storing them. BuildFieldXml turns the stored values into a Field element
 * string with a new ID.
 */
using System;
using Microsoft.SharePoint;
using System.Runtime.Serialization;
using Prirador.KanbanTaskManager.Helpers;
using System.Xml;
using Microsoft.SharePoint.Taxonomy;
using System.Linq;
using System.Xml.Serialization;

namespace Prirador.KanbanTaskManager.Entities
{
    /// <summary>
    /// Information about field
    /// </summary>
    [DataContract]
    public class FieldInfo
    {
        /// <summary>
        /// Text of the column title displayed on its name tile.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }
        /// <summary>
        /// Internal name of the column.
        /// </summary>
        [DataMember(Name = "internalName")]
        public string InternalName { get; set; }
        /// <summary>
        /// Type of information in column.
        /// </summary>
        [DataMember(Name = "type")]
        public string Type { get; set; }
        /// <summary>
        /// Multi-value flag.
        /// </summary>
        [DataMember(Name = "isMulti")]
        public bool IsMulti { get; set; }
        /// <summary>
        /// Available pseudo-types
        /// </summary>
        internal bool IsUserField
        {
            get
            {
                return this.In("20", "user");
            }
        }
        internal bool IsLookupField
        {
            get
            {
                return this.In("7", "lookup");
            }
        }
        internal bool IsDateTimeField
        {
            get
            {
                return this.In("4", "datetime");
            }
        }
        internal bool IsNumberField
        {
            get
            {
                return this.In("9", "number");
            }
        }
        internal bool IsChoiceField
        {
            get
            {
                return this.In("6", "choice");
            }
        }
        internal bool IsBooleanField
        {
            get
            {
                return this.In("8", "boolean");
            }
        }
        internal bool IsMultiChoiceField
        {
            get
            {
                return this.In("15", "multichoice");
            }
        }
        internal bool IsUnclassifiedField
        {
            get
            {
                return this.In("9999");
            }
        }

        /// <summary>
        /// Lower-cases Type and returns true if it contains any argument as a substring, so matches
        /// are loose: "MultiChoice" makes both IsChoiceField and IsMultiChoiceField true,
        /// "LookupMulti" counts as a lookup and "UserMulti" as a user. A null or empty Type gives
        /// false for every check.
        /// </summary>
        private bool In(params string[] v)
        {
            if (!string.IsNullOrEmpty(this.Type))
            {
                string type = this.Type.ToLower();
                foreach (string s in v)
                {
                    if (type.Contains(s))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Init
        /// </summary>
        public FieldInfo() { }

        /// <summary>
        /// FieldInfo
        /// </summary>
        /// <param name="f"></param>
        public FieldInfo(SPField f) : this(f.Title, f.InternalName, f.TypeAsString)
        {
        }

        /// <summary>
        /// Init
        /// </summary>
        /// <param name="displayName"></param>
        /// <param name="internalName"></param>
        /// <param name="type"></param>
        public FieldInfo(string displayName, string internalName, string type)
        {
            // All three values must be non-empty. The SPField constructor passes Title,
            // InternalName and TypeAsString through here, so it is checked the same way.
            Guard.ThrowIfNullOrEmpty(displayName, "DisplayName");
            Guard.ThrowIfNullOrEmpty(internalName, "InternalName");
            Guard.ThrowIfNullOrEmpty(type, "Type");

            this.Name = displayName;
            this.InternalName = internalName;
            this.Type = type;

            // This runs after Type is stored because it rewrites Type in place, and other type
            // strings are left unchanged.
            this.NormalizeSparqubeTypes();
        }

        /// <summary>
        /// The comparison is exact and case-sensitive, and each of the two strings maps to one
        /// built-in lookup type name.
        /// </summary>
        internal void NormalizeSparqubeTypes()
        {
            if (Type == "Sparqube.LookupColumn")
            {
                Type = "Lookup";
            }
            else if (Type == "Sparqube.LookupColumnMulti")
            {
                Type = "LookupMulti";
            }
        }

        internal string BuildFieldXml(bool required=true)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement xel = doc.CreateElement("Field");
            // A fresh GUID is made on each call, so two calls for the same FieldInfo give XML with
            // different IDs.
            xel.SetAttribute("ID", Guid.NewGuid().ToString());
            xel.SetAttribute("Type", Type);
            xel.SetAttribute("Name", InternalName);
            xel.SetAttribute("StaticName", InternalName);
            xel.SetAttribute("DisplayName", Name);
            // bool.ToString writes "True" or "False", and with the default argument the field is
            // marked required.
            xel.SetAttribute("Required", required.ToString());
            return xel.OuterXml;
        }
    }
}

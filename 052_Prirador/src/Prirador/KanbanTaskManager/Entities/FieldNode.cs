/*
 * Maps the Type, ReadOnly and Hidden attributes of one Field XML element to strings, and derives a
 * field type and two flags from them when they are read.
 */
using System;
using System.Xml.Serialization;
using Microsoft.SharePoint;

namespace Prirador.KanbanTaskManager.Entities
{
    [XmlRoot("Field")]
    public class FieldNode
    {
        [XmlAttribute]
        public string Type { get; set; }

        [XmlAttribute]
        public string ReadOnly { get; set; }

        [XmlAttribute]
        public string Hidden { get; set; }

        internal SPFieldType FieldType
        {
            get
            {
                // When the parse fails, TryParse resets the out value to the enum default.
                // "UserMulti" has no enum member, so it is mapped to User explicitly.
                SPFieldType type = SPFieldType.Invalid;
                Enum.TryParse(Type, out type);
                if (Type == "UserMulti")
                {
                    type = SPFieldType.User;
                }

                return type;
            }
        }
        internal bool IsHidden
        {
            get
            {
                // A missing or empty Hidden value means false. Any other text must parse as a
                // boolean, or bool.Parse throws FormatException.
                bool value = true;
                if (string.IsNullOrEmpty(Hidden))
                {
                    value = false;
                }
                else
                {
                    value = bool.Parse(Hidden.ToLower());
                }

                return value;
            }
        }
        internal bool IsReadOnly
        {
            get
            {
                bool value = true;
                if (string.IsNullOrEmpty(ReadOnly))
                {
                    value = false;
                }
                else
                {
                    value = bool.Parse(ReadOnly.ToLower());
                }

                return value;
            }
        }
    }
}

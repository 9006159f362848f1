/*
 * Holds settings for one column as a plain data object: a Guid ID, display and internal names, a
 * type string, schema XML and the bool Asc, each behind a get/set property with no checks.
 */
using System;

namespace Prirador.SharePoint.GanttView
{
    public class GroupColumnInfo
    {
        Guid _id;
        string _displayName;
        string _internalName;
        string _type;
        string _schemaXml;
        bool _asc;

        /// <summary>
        /// Until set, ID is Guid.Empty, the strings are null and Asc is false.
        /// </summary>
        public Guid ID
        {
            get { return this._id; }
            set { this._id = value; }
        }

        public string DisplayName
        {
            get { return this._displayName; }
            set { this._displayName = value; }
        }

        public string InternalName
        {
            get { return this._internalName; }
            set { this._internalName = value; }
        }

        public string Type
        {
            get { return this._type; }
            set { this._type = value; }
        }

        public string SchemaXml
        {
            get { return this._schemaXml; }
            set { this._schemaXml = value; }
        }

        public bool Asc
        {
            get { return this._asc; }
            set { this._asc = value; }
        }
    }
}

using System;

namespace Prirador.ResourceUtilization.View
{
    /// <summary>
    /// GroupInfo contain info about group column
    /// </summary>
    public class GroupColumnInfo
    {
        /// <summary>
        /// Id of group
        /// </summary>
        private Guid id;

        /// <summary>
        /// Property wrapper for id
        /// </summary>
        public Guid ID
        {
            // Plain field wrapper with no validation, so Guid.Empty is accepted.
            get
            {
                return id;
            }

            set
            {
                id = value;
            }
        }

        /// <summary>
        /// Name of field which will be dispaly user
        /// </summary>
        private string displayName;

        /// <summary>
        /// DisplayName field property wrapper
        /// </summary>
        public string DisplayName
        {
            get
            {
                return displayName;
            }
            
            set
            {
                displayName = value;
            }
        }

        /// <summary>
        /// InternalName is real name of field
        /// </summary>
        private string internalName;

        /// <summary>
        /// InternalName field property wrapper
        /// </summary>
        public string InternalName
        {
            // The field's real name, as against DisplayName, which is only shown to the user.
            get
            {
                return internalName;
            }
            
            set
            {
                internalName = value;
            }
        }

        /// <summary>
        /// Type of field
        /// </summary>
        private string type;

        /// <summary>
        /// Type field property wrapper
        /// </summary>
        public string Type
        {
            get
            {
                return type;
            }
            
            set
            {
                type = value;
            }
        }

        /// <summary>
        /// Schema of field
        /// </summary>
        private string schemaXml;

        /// <summary>
        ///  Property warpper for schema XML of list filed
        /// </summary>
        public string SchemaXml
        {
            // Schema XML is stored as raw text and is never parsed here.
            get
            {
                return schemaXml;
            }

            set
            {
                schemaXml = value;
            }
        }

        // Asc filed is for set of sorting
        private bool asc;

        /// <summary>
        /// Sorting direction for the group column, where true means ascending.
        /// </summary>
        public bool Asc
        {
            get
            {
                return asc; 
            }
            
            set
            {
                asc = value; 
            }
        }
    }
}

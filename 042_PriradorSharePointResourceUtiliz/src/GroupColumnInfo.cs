 /*
  * A plain data holder in which each property reads and writes its own backing field. There is no
  * validation or change notification, so the values are exactly what callers assign.
  */
 namespace Prirador.SharePoint.ResourceUtilizationView {
    using System;
    
    /// <summary>
    /// Describes a group by SPColumn and ASC or DESC
    /// </summary>
    public class GroupColumnInfo {
        
        /// <summary>
        /// Stays Guid.Empty until ID is assigned.
        /// </summary>
        private System.Guid iDField;
        
        private string displayNameField;
        
        private string internalNameField;
        
        /// <summary>
        /// Type and SchemaXml are kept as raw strings, and nothing here parses or checks them.
        /// </summary>
        private string typeField;
        
        private string schemaXmlField;
        
        /// <summary>
        /// Like every bool field it starts as false, so Asc reads false until set.
        /// </summary>
        private bool ascField;
        
        public System.Guid ID {
            get {
                return this.iDField;
            }
            set {
                this.iDField = value;
            }
        }
        
        /// <summary>
        /// DisplayName and InternalName are independent, and setting one does not fill the other.
        /// </summary>
        public string DisplayName {
            get {
                return this.displayNameField;
            }
            set {
                this.displayNameField = value;
            }
        }
        
        public string InternalName {
            get {
                return this.internalNameField;
            }
            set {
                this.internalNameField = value;
            }
        }
        
        public string Type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }
        
        public string SchemaXml {
            get {
                return this.schemaXmlField;
            }
            set {
                this.schemaXmlField = value;
            }
        }
        
        public bool Asc {
            get {
                return this.ascField;
            }
            set {
                this.ascField = value;
            }
        }
    }
}

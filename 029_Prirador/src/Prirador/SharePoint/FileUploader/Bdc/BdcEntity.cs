namespace Prirador.SharePoint.FileUploader.Bdc
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Xml.Linq;
    using System.Xml.XPath;

    /// <summary>
    /// Represents a business data entity to pick from.
    /// </summary>
    /// <remarks>
    /// <c>BdcEntity</c> represents meta data describing a BDC entity and how it should be serialized/deserialized when reading 
    /// from and writing to SharePoint. 
    /// </remarks>
    public class BdcEntity {

        private string identity;
        private string displayName;

        private Dictionary<string, string> crawledProperties = new Dictionary<string, string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="BdcEntity"/> class.
        /// </summary>
        public BdcEntity() { }

        /// <summary>
        /// Gets or sets the identity of an entity, typically the ID from an underlying system.
        /// </summary>
        /// <value>A string containing the identity of the entity.</value>
        public string Identity {
            get {
                return identity;
            }
            set {
                this.identity = value;
            }
        }

        /// <summary>
        /// Gets or sets the display name of of an entity.
        /// </summary>
        /// <value>A string containing the display name to show the user.</value>
        public string DisplayName {
            get {
                return this.displayName;
            }
            set {
                this.displayName = value;
            }
        }

        /// <summary>
        /// Gets or sets the crawled properties for the current entity.
        /// </summary>
        /// <param name="propertyName">The name of the crawled property to return</param>
        /// <remarks>
        /// Crawled properties included with the lookup datasource can be accessed directly using this
        /// property.
        /// </remarks>
        public string this[string propertyName] {
            get {
                string value;

                // A missing property returns an empty string instead of null.
                if (this.crawledProperties.TryGetValue(propertyName, out value)) {
                    return value;
                }
                return String.Empty;
            }
            set {
                this.crawledProperties[propertyName] = value;
            }
        }


        /// <summary>
        /// Parses the raw data XML containing column data in a XmlDataStore and converts it to a BdcEntityData
        /// object.
        /// </summary>
        /// <param name="bdcField">The BDC field containing the 'friendly name'</param>
        /// <param name="dataSetXml">The Data retrieved from a WebService call using a <c>BdcService.LookupService</c></param>
        /// <param name="result">Resulting entity</param>
        /// <returns>XElement</returns>
        public static bool TryParse(string bdcField, string dataSetXml, out BdcEntity result) {
            // A null bdcField is not checked here, and XPathSelectElement throws on it. That
            // exception is caught below, so the call returns false.
            if (dataSetXml == null) {
                throw new ArgumentNullException("dataSetXml");
            }

            result = null;

            try {
                XDocument data = XDocument.Parse(dataSetXml);
                XElement xEntity = data.XPathSelectElement("//Entity");

                if (xEntity != null) {

                    // A missing BdcIdentity or display-name element causes a
                    // NullReferenceException, which the catch below turns into a false result.
                    string identity = xEntity.XPathSelectElement("BdcIdentity").Value;
                    string displayName = xEntity.XPathSelectElement(bdcField).Value;

                    BdcEntity entityData = new BdcEntity() { Identity = identity, DisplayName = displayName };
                    // Every element child, including BdcIdentity, is copied into the crawled
                    // properties. A non-element child node makes the cast throw, which ends
                    // parsing with false.
                    foreach (XElement element in xEntity.Nodes()) {
                        entityData[element.Name.LocalName] = element.Value;
                    }
                    result = entityData;
                    return true;
                }
            } catch (Exception) { }

            return false;
        }
        /// <summary>
        /// Parses the raw data XML containing column data in a XmlDataStore and converts it to a collection of 
        /// <c>BdcEntityData</c> objects.
        /// </summary>
        /// <param name="bdcField">The BDC field containing the 'friendly name'</param>
        /// <param name="text">The Data retrieved from a WebService call using a <c>BdcService.LookupService</c></param>
        /// <returns>XElement</returns>
        public static BdcEntity Parse(string bdcField, string text) {
            BdcEntity result;
            
            if (TryParse(bdcField, text, out result)) {
                return result;
            }

            throw new FormatException("Couldn't parse string '" + text + "'.");
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current object.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents the current object.
        /// </returns>
        public override string ToString() {
            return this.DisplayName;
        }

        /// <summary>
        /// Creates a string representing the SharePoint value for the item.
        /// </summary>
        /// <value>The SharePoint value.</value>
        public string SharePointValue {
            // The value is rebuilt from the crawled properties only, so Identity and DisplayName
            // appear only if they were parsed as child elements.
            get {
                XElement entity = new XElement("Entity");

                foreach (string fieldName in this.crawledProperties.Keys) {
                    entity.Add(new XElement(fieldName, this.crawledProperties[fieldName]));
                }

                return entity.ToString();
            }
        }

        public static string SplitToString(params BdcEntity[] resources) {
            StringBuilder buffer = new StringBuilder();
            bool first = true;
            foreach (var item in resources) {
                if (!first) {
                    buffer.Append(", ");
                }
                buffer.Append(item.DisplayName);
                first = false;
            }

            return buffer.ToString();
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>
        /// true if the specified object  is equal to the current object; otherwise, false.
        /// </returns>
        public override bool Equals(object obj) {
            // Equality and the hash both follow Identity alone, so an entity with a null Identity
            // throws in GetHashCode.
            return this == obj as BdcEntity;
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode() {
            return this.Identity.GetHashCode();
        }

        public static bool operator == (BdcEntity x, BdcEntity y) {
            // Equal only when both sides are null, or both are non-null with the same Identity
            // under ordinal string comparison.
            if (object.ReferenceEquals(x, null) != object.ReferenceEquals(y, null)) {
                return false;
            }

            if (object.ReferenceEquals(x, null)) {
                return true;
            }

            if (x.Identity == y.Identity) return true;
            return false;
        }

        public static bool operator != (BdcEntity x, BdcEntity y) {
            return !(x == y);
        }

        internal BdcEntity Clone() {
            // The shallow copy shares the crawledProperties dictionary, so changing a property on
            // the clone changes the original as well.
            return (BdcEntity)this.MemberwiseClone();
        }

        /// <summary>
        /// Compares the current instance with another object of the same type and returns an integer that indicates whether the current instance precedes, follows, or occurs in the same position in the sort order as the other object.
        /// </summary>
        /// <param name="obj">An object to compare with this instance.</param>
        /// <returns>
        /// A value that indicates the relative order of the objects being compared. The return value has these meanings: Value Meaning Less than zero This instance is less than obj. Zero This instance is equal to obj. Greater than zero This instance is greater than obj.
        /// </returns>
        public int CompareTo(object obj) {
            BdcEntity other = obj as BdcEntity;

            if (other == null) return 1;
            
            // Entities sort by DisplayName first and then by Identity in descending order. A null
            // DisplayName on this instance throws.
            int result = this.DisplayName.CompareTo(other.DisplayName);
            
            if (result != 0) return result;

            return -1 * this.Identity.CompareTo(other.Identity);

        }
    }
}

namespace Prirador.SharePoint.FileUploader.Bdc
{
    using System;
    using System.Collections.ObjectModel;
    using System.Xml.Linq;
    using System.Xml.XPath;

    /// <summary>
    /// Observable collection, so list controls bound to it update when entities are added.
    /// </summary>
    public class BdcEntityCollection : ObservableCollection<BdcEntity>
    {
        /// <summary>
        /// Parses the raw data XML containing column data in a XmlDataStore and converts it to a collection of 
        /// <c>BdcEntityData</c> objects.
        /// </summary>
        /// <param name="bdcField">The BDC field containing the 'friendly name'</param>
        /// <param name="dataSetXml">The Data retrieved from a WebService call using a <c>LookupService</c></param>
        /// <returns>XElement</returns>
        public static BdcEntityCollection ParseFromXml(string bdcField, string dataSetXml) {
            if (dataSetXml == null) {
                throw new ArgumentNullException("dataSetXml");
            }

            if (bdcField == null) {
                throw new ArgumentNullException("bdcField");
            }

            BdcEntityCollection result = new BdcEntityCollection();

            try {
                XDocument data = XDocument.Parse(dataSetXml);

                // The entities are added in document order.
                foreach (XElement xEntity in data.XPathSelectElements("//Entity")) {
                    string identity = xEntity.XPathSelectElement("BdcIdentity").Value;
                    string displayName = xEntity.XPathSelectElement(bdcField).Value;

                    BdcEntity entityData = new BdcEntity() { Identity = identity, DisplayName = displayName };
                    foreach (XElement element in xEntity.Nodes()) {
                        entityData[element.Name.LocalName] = element.Value;
                    }
                    result.Add(entityData);
                }
            } catch (Exception) { }

            return result;
        }

    }
}

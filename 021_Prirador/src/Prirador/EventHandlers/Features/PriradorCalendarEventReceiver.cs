using System;
using System.IO;
using System.Xml;
using Microsoft.SharePoint;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Registration;

namespace Prirador.EventHandlers.Features
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("401e14a8-6694-43ba-a2b1-e8dda09692f2")]
    [CLSCompliant(false)]
    public class PriradorCalendarEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Reads the product list shipped under the feature's own folder, so the
        /// Products\Products.xml file must be deployed with the feature or Load throws and
        /// activation fails.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            var filePath = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");

            var xmlDoc = new XmlDocument();
            xmlDoc.Load(filePath);

            var sg = new ProductRegistration();
            // Register Free Edition or Trial Edition  
            sg.AddProducts(xmlDoc.OuterXml);
        }

        /// <summary>
        /// Mirrors activation: the same Products.xml is read so that exactly the entries registered
        /// on activation are removed.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            var filePath = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");

            var xmlDoc = new XmlDocument();
            xmlDoc.Load(filePath);

            var sg = new ProductRegistration();
            sg.RemoveProducts(xmlDoc.OuterXml);
        }
    }
}

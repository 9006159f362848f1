using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using System.IO;
using System.Xml;

namespace Prirador.EventHandlers.Features
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("6c3bda3b-9e6c-4c17-b0a6-a3cd1b94560e")]
    public class PriradorFeatureRegReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Runs once when the feature definition is installed on the farm, not per site activation;
        /// registers every product listed in the bundled Products.xml.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            string fileName = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities in the file are not fetched while
            // loading.
            doc.XmlResolver = null;
            doc.Load(fileName);

            Prirador.Licensing.Registration.ProductRegistration reg = new Prirador.Licensing.Registration.ProductRegistration();
            reg.AddProducts(doc.OuterXml);
        }

        /// <summary>
        /// Runs before the feature files are removed, so Products.xml is still on disk to read.
        /// </summary>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            string fileName = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(fileName);

            Prirador.Licensing.Registration.ProductRegistration reg = new Prirador.Licensing.Registration.ProductRegistration();
            // Deregisters from the same Products.xml used at install.
            reg.RemoveProducts(doc.OuterXml);
        }
     }
}

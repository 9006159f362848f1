/*
 * Feature receiver that, when the feature is installed or about to be uninstalled, reads
 * Products\Products.xml from the feature definition's root directory and passes the document's
 * full markup to a new ProductRegistrar, through InstallFeature or UnInstallFeature respectively.
 * A missing or malformed file makes Load throw.
 */
using Microsoft.SharePoint;
using System.Xml.XPath;
using System.Xml;
using System.Security.Permissions;
using System.IO;
using Prirador.Licensing.Registration;


namespace Prirador.EventHandlers.Features
{
    public class PriradorFeatureRegReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
                string productXMLPath = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
                XmlDocument doc = new XmlDocument();
                // Clearing the resolver stops external DTDs or entities from being fetched while
                // the file loads.
                doc.XmlResolver = null;
                doc.Load(productXMLPath);
                ProductRegistrar s = new ProductRegistrar();
                s.InstallFeature(doc.OuterXml);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            string productXMLPath = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(productXMLPath);
            ProductRegistrar s = new ProductRegistrar();
            s.UnInstallFeature(doc.OuterXml);
        }
    }
}

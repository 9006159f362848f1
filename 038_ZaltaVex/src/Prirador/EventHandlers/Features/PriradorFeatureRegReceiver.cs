/*
 * Registers products when the feature is installed and removes them when it is being uninstalled.
 * Both steps read the same Products.xml under the feature's root directory and hand its full XML
 * text to ProductRegistrar.
 */
using System.IO;
using System.Xml;

using Microsoft.SharePoint;

using Prirador.Licensing.Registration;

namespace Prirador.EventHandlers.Features
{
    public class PriradorFeatureRegReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            var xmlPath = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            var doc = new XmlDocument();
            doc.Load(xmlPath);

            var reg = new ProductRegistrar();
            reg.RegisterProducts(doc.OuterXml);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            // The file is read again here rather than kept from install time, so it must still
            // exist when the feature is uninstalled.
            var xmlPath = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            var doc = new XmlDocument();
            doc.Load(xmlPath);

            var reg = new ProductRegistrar();
            reg.RemoveProducts(doc.OuterXml);
        }
    }
}

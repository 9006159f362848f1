/*
 * Reads the feature's bundled products XML file and passes its full text to a product inventory.
 * Sales IDs are registered when the feature is installed and removed just before it is
 * uninstalled. Both handlers build the same path from the feature definition's root directory, so
 * the file must ship inside the feature folder.
 */
using System.IO;
using System.Security.Permissions;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Registration;

namespace Prirador.EventHandlers.Features
{
    public class PriradorFeatureRegReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            var productsFilePath = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            var productsDocument = new XmlDocument();
            // A missing or malformed file makes Load throw, which fails the install or uninstall
            // step.
            productsDocument.Load(productsFilePath);
            var prodInventory = new ProductInventory();
            prodInventory.EvaluateSalesIDs(productsDocument.OuterXml);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            var productsFilePath = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            var productsDocument = new XmlDocument();
            productsDocument.Load(productsFilePath);
            var prodInventory = new ProductInventory();
            prodInventory.RemoveSalesIDs(productsDocument.OuterXml);
        }
    }

}

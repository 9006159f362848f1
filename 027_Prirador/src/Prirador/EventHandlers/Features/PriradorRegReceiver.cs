/*
 * Reads the feature's Products.xml and passes its full XML text to a ProductsConnector,
 * registering the products after installation and unregistering them before removal. Both handlers
 * build the same path and load the same file.
 */
using System.IO;
using Microsoft.SharePoint;
using System.Security.Permissions;
using System.Xml;
using Prirador.Licensing.Registration;

namespace Prirador.EventHandlers.Features
{
    /// <summary>
    /// Registers the feature's products on installation and unregisters them before uninstallation.
    /// </summary>

    public class PriradorRegReceiver : SPFeatureReceiver
    {

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            // The path is relative to the feature definition's root folder; if the file is missing
            // or malformed, Load throws and the exception leaves the handler.
            string productsFile = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(productsFile);
            ProductsConnector loader = new ProductsConnector();
            loader.Register(xmlDocument.OuterXml);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            string productsFile = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(productsFile);
            ProductsConnector loader = new ProductsConnector();
            // This runs before uninstallation, while the feature's files still exist.
            loader.UnRegister(xmlDocument.OuterXml);

        }

    }
}

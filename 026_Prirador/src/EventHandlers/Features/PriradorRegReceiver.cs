/*
 * Registers the products listed in the feature's Products.xml when the feature is installed, and
 * unregisters them when it is uninstalled; both paths load the file from the feature's root folder
 * and hand its full XML text to ProductRegistrar.
 */
using Microsoft.SharePoint;
using Prirador.Licensing.Registration;
using System.IO;
using Microsoft.SharePoint.Administration;
using System.Xml;

namespace Prirador.EventHandlers.Features
{
    public class PriradorRegReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Occurs after a Feature is installed.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            // The path is relative to the installed feature definition's folder, so the file must
            // ship under Products in that folder; Load throws if it is missing.
            string productsXMLFile = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument doc = new XmlDocument();
            doc.Load(productsXMLFile);

            ProductRegistrar registrar = new ProductRegistrar();
            registrar.RegisterProducts(doc.OuterXml);
        }


        /// <summary>
        /// Occurs when a Feature is uninstalled.
        /// </summary>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            string productsXMLFile = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument doc = new XmlDocument();
            doc.Load(productsXMLFile);

            ProductRegistrar registrar = new ProductRegistrar();
            registrar.UnregisterProducts(doc.OuterXml);

        }
    }
}

/*
 * When the feature is installed or uninstalled, reads Products\Products.xml under the feature
 * definition's root directory and passes its full XML text to ProductsInfoProcessor.
 * GetProductsInfo runs on install and RemoveProductData on uninstalling.
 */
using System.IO;
using Microsoft.SharePoint;
using System.Xml;
using System.Security.Cryptography;
using Prirador.Licensing.Registration;

namespace Prirador.EventHandlers.Features
{
    /// <summary>
    /// This class handles events raised during feature installation and uninstallation.
    /// </summary>
    public class PriradorFeatureRegReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            
            string productsPath = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");

            XmlDocument doc = new XmlDocument();
            // A missing or malformed file makes Load throw, so the feature event fails before the
            // processor is called.
            doc.Load(productsPath);

            var proc = new ProductsInfoProcessor();
            proc.GetProductsInfo(doc.OuterXml);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {

                       string productsPath = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");

            XmlDocument doc = new XmlDocument();
            doc.Load(productsPath);

            var proc = new ProductsInfoProcessor();
            proc.RemoveProductData(doc.OuterXml);
        }
    }
}

/*
 * Keeps the product registry in step with this feature: on install it loads Products\Products.xml
 * from the feature's folder and hands its XML text to the registration object to add or update.
 * Before uninstall it reads the same file and asks for those products to be removed.
 */
using Microsoft.SharePoint;

using Prirador.Licensing.Registration;
using System.Xml;
using System.IO;

namespace Prirador.EventHandlers.Features
{
    public class PriradorRegReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            string path = System.IO.Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument productsDoc = new XmlDocument();
            productsDoc.Load(path);
            PriradorRegistration reg = new PriradorRegistration();
            reg.AddUpdateProductsList(productsDoc.OuterXml);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            string path = System.IO.Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument productsDoc = new XmlDocument();
            // Load throws when the file is missing or not well-formed, so no removal is requested
            // in that case.
            productsDoc.Load(path);
            PriradorRegistration reg = new PriradorRegistration();
            reg.RemoveProductsList(productsDoc.OuterXml);
        }
    }
}

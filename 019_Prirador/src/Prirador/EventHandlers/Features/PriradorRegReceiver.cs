/*
 * Registers the products listed in the feature's Products\Products.xml when the feature is
 * installed, and removes the same list when the feature is being uninstalled. Both handlers read
 * the file fresh and pass its full XML text to ProductRegistration, so adding and removing work
 * from one file.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.IO;
using System.Xml;

namespace Prirador.EventHandlers.Features
{
    public class PriradorRegReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            string filePath = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");

            XmlDocument productsDoc = new XmlDocument();
            // Clearing the resolver stops Load from fetching external DTDs or entities that the
            // file references.
            productsDoc.XmlResolver = null;
            productsDoc.Load(filePath);

            Licensing.Registration.ProductRegistration pR = new Prirador.Licensing.Registration.ProductRegistration();
            pR.AddProducts(productsDoc.OuterXml);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            string filePath = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            XmlDocument productsDoc = new XmlDocument();
            productsDoc.XmlResolver = null;
            productsDoc.Load(filePath);

            Licensing.Registration.ProductRegistration pR = new Prirador.Licensing.Registration.ProductRegistration();
            pR.RemoveProducts(productsDoc.OuterXml);
        }
    }
}

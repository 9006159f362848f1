/*
 * Registers the products listed in Products\Products.xml when the feature is installed, and
 * removes them when it is uninstalling. Both handlers load that file into an XmlDocument and pass
 * its full markup to ProductRegistration, so the file must exist and be well-formed XML.
 */
namespace Prirador.GridView.EventHandlers.Features
{
    using Microsoft.SharePoint;
    using System.IO;
    using System.Xml;
    using Prirador.Licensing.Registration;

    public class PriradorGridViewRegReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            // The path is relative to the feature definition's root folder, so the Products folder
            // has to ship with the feature.
            string filename = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            XmlDocument onfigDocument = new XmlDocument();
            onfigDocument.Load(filename);
            ProductRegistration registrator = new ProductRegistration();
            registrator.AddProducts(onfigDocument.OuterXml);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            string filename = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            XmlDocument onfigDocument = new XmlDocument();
            onfigDocument.Load(filename);
            ProductRegistration registrator = new ProductRegistration();
            registrator.RemoveProducts(onfigDocument.OuterXml);
        }
    }
}

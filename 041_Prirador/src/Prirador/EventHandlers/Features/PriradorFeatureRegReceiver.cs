/*
 * Registers products with the licensing service when the feature is installed and removes them
 * when it is uninstalling. In both cases it loads Products\Products.xml from the feature's root
 * directory and passes the document's full markup to the service.
 */
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using System.Xml;
using System.IO;

namespace Prirador.EventHandlers.Features
{
    /// <summary>
    /// Registers the products when the feature is installed and removes them when it is uninstalled.
    /// </summary>
    public class PriradorFeatureRegReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            // The path is resolved under the feature definition's own folder, so the file must
            // ship with the feature; Load throws if the file is missing or malformed, and the
            // exception ends this step.
            var pathProducts = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            var xml = new XmlDocument();
            xml.Load(pathProducts);

            var licensing = new Prirador.Licensing.Registration.ProductRegistrationService();
            licensing.RegisterProducts(xml.OuterXml);
        }

       public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
       {
            var pathProducts = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            var xml = new XmlDocument();
            xml.Load(pathProducts);

            var licensing = new Prirador.Licensing.Registration.ProductRegistrationService();
            licensing.RemoveProducts(xml.OuterXml);
         }
    }
}

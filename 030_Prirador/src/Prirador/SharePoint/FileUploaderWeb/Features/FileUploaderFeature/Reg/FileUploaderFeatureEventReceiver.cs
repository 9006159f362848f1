/*
 * Registers and unregisters this feature's products with the licensing component. On activation it
 * loads Products\Products.xml from the feature definition's root directory and passes the whole
 * XML text to ProductRegistration.AddProducts. Just before deactivation it loads the same file and
 * passes it to RemoveProducts.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using Prirador.Licensing.Registration;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.FileUploaderWeb.Features.FileUploaderFeature.Reg
{
    [Guid("1785694f-6832-4f52-a278-13c2dc8930db")]
    public class FileUploaderFeatureEventReceiver : SPFeatureReceiver
    {

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            var productsPath = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            var doc = new XmlDocument();
            doc.Load(productsPath);
            var reg = new ProductRegistration();
            reg.AddProducts(doc.OuterXml);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // This reads the same file as activation, so the products removed are the ones listed
            // in the file the feature ships with.
            var productsPath = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            var doc = new XmlDocument();
            doc.Load(productsPath);
            var reg = new ProductRegistration();
            reg.RemoveProducts(doc.OuterXml);
        }

    }
}

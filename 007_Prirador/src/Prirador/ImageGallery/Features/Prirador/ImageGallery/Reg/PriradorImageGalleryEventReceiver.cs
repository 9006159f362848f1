/*
 * Registers and unregisters licensed products with the feature: on install it reads Products.xml
 * from the feature's folder and passes its XML to ProductRegistration.AddProducts, and on
 * uninstalling it passes the same file's XML to RemoveProducts.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using System.Xml;
using Prirador.Licensing.Registration;

namespace Prirador.ImageGallery.Features.Prirador.ImageGallery.Reg
{
    [Guid("04a3e889-88a5-4943-83af-7304fd47d7a8")]
    public class PriradorImageGalleryEventReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            string products = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument doc = new XmlDocument();
            // Load throws if the file is missing or malformed, so no products are registered.
            doc.Load(products);
            ProductRegistration rc = new ProductRegistration();
            rc.AddProducts(doc.OuterXml);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            // Reads the same file as FeatureInstalled, so the products removed match those that
            // were added.
            string products = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument doc = new XmlDocument();
            doc.Load(products);
            ProductRegistration rc = new ProductRegistration();
            rc.RemoveProducts(doc.OuterXml);
        }
    }
}

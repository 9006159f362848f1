/*
 * Registers the products described in the feature's Products\Products.xml when the feature is
 * installed and removes them when it is uninstalled. Both handlers load the same file from the
 * feature's root directory and pass its full XML text to ProductRegistration. A missing or
 * malformed file makes XmlDocument.Load throw out of the handler.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using System.Xml;
#pragma warning disable 4014

namespace Prirador.SharePoint.FileCopyMove.Features.FileCopyMove.Reg.feature
{
    [Guid("ad6fefc6-c954-41fc-8d29-a6f3f0fa85a7")]
    public class FileCopyMoveRegEventReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            string fileModuleDirectory = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");

            var docXml = new XmlDocument();
            docXml.Load(fileModuleDirectory);

            var reg = new Licensing.Registration.ProductRegistration();
            reg.AddProducts(docXml.OuterXml);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            string fileModuleDirectory = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");

            var docXml = new XmlDocument();
            docXml.Load(fileModuleDirectory);

            var reg = new Licensing.Registration.ProductRegistration();
            reg.RemoveProducts(docXml.OuterXml);
        }
    }
}

/*
 * Registers products with the licensing component when the feature is activated, and unregisters
 * them when it is deactivated. Both handlers load Products\Products.xml from the feature
 * definition's folder and pass the whole document text to ProductRegistration, so that file must
 * be present at both times.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using System.IO;

namespace Prirador.SharePoint.WorkflowMonitor.Features.Prirador.WorkflowMonitor.Reg
{
    [Guid("11e5056c-01d0-4fc2-8209-656443d70ac8")]
    public class PriradorWorkflowMonitorEventReceiver : SPFeatureReceiver {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // Path.Combine joins the feature's folder on disk with the relative path
            // Products\Products.xml.
            var productsXmlFile = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            var productsXmlDoc = new System.Xml.XmlDocument();
            productsXmlDoc.Load(productsXmlFile);
            global::Prirador.Licensing.Registration.ProductRegistration pr = new Licensing.Registration.ProductRegistration();
            pr.AddProducts(productsXmlDoc.OuterXml);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            var productsXmlFile = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            var productsXmlDoc = new System.Xml.XmlDocument();
            productsXmlDoc.Load(productsXmlFile);
            global::Prirador.Licensing.Registration.ProductRegistration pr = new Licensing.Registration.ProductRegistration();
            // Reads the same file as activation, so RemoveProducts gets the product set that
            // AddProducts got, as long as the file has not changed.
            pr.RemoveProducts(productsXmlDoc.OuterXml);
        }
    }
}

/*
 * Reads Products\Products.xml from the feature's root folder and passes its full XML text to
 * ProductRegistration.AddProducts on activation, and the same file's text to RemoveProducts on
 * deactivation.
 */
using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using System.IO;
using Prirador.Licensing.Registration;
using System.Xml;
using Prirador.Licensing;
using System.Security.Policy;
using System.Web.Configuration;
using Microsoft.SharePoint.Administration;


namespace Prirador.SharePoint.PasswordChangeWebpart
{
    [CLSCompliant(false)]
    public class PriradorFeatureRegReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {


            // The path is relative to the feature definition's folder on disk; a missing or
            // malformed file makes Load throw, and the exception leaves this method.
            string ProductsPath = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");

            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.Load(ProductsPath);

            ProductRegistration RV = new ProductRegistration();
            RV.AddProducts(xDoc.OuterXml);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // Reads the same file as activation, so registration and removal receive identical
            // product XML.
            string ProductsPath = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");

            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.Load(ProductsPath);

            ProductRegistration RV = new ProductRegistration();
            RV.RemoveProducts(xDoc.OuterXml);
        }
    }
}

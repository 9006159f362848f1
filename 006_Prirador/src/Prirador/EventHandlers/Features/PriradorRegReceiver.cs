/*
 * Registers and unregisters this solution's products with the licensing store. When the feature is
 * installed, it loads Products\Products.xml from the feature's root folder and passes that XML to
 * SaveProducts. While the feature is uninstalling, it passes the same XML to RemoveProduct.
 */
using Microsoft.SharePoint;
using System.IO;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using System.Security.Permissions;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Administration.Claims;
using System.Xml;
using Prirador.Licensing.Registration;

namespace Prirador.EventHandlers.Features
{
    public class PriradorRegReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            string directory = properties.Definition.RootDirectory;
            string XmlProductsPath = Path.Combine(directory, @"Products\Products.xml");
            XmlDocument xDoc = new XmlDocument();
            // Load throws if the file is missing or malformed, so SaveProducts is never reached.
            xDoc.Load(XmlProductsPath);
            LicensingStorage myLicenseStorage = new LicensingStorage();
            myLicenseStorage.SaveProducts(xDoc.OuterXml);
        }
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            string directory = properties.Definition.RootDirectory;
            string XmlProductsPath = Path.Combine(directory, @"Products\Products.xml");           
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(XmlProductsPath);
            LicensingStorage myLicenseStorage = new LicensingStorage();
            myLicenseStorage.RemoveProduct(xDoc.OuterXml);
        }
    }
}

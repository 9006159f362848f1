/*
 * Reads the Products.xml file stored under the feature's root folder and passes its full markup to
 * a RegisterProduct instance. The listed products are registered when the feature is installed and
 * unregistered when it is uninstalling.
 */
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using System.IO;
using System.Xml;
using Prirador.Licensing.Registration;

namespace Prirador.EventHandlers.Features
{
    /// <summary>
    /// Registers the products on feature installation and unregisters them when the feature is uninstalling.
    /// </summary>

    public class PriradorFeatureRegReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            // The path is built from the feature definition's root folder, so the file must be in
            // its Products subfolder; XmlDocument.Load throws if the file is missing.
            string feature_content_dir = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument doc = new XmlDocument();
            doc.Load(feature_content_dir);

            RegisterProduct reg = new RegisterProduct();
            reg.RegisterProducts(doc.OuterXml);
        }
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            string feature_content_dir = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument doc = new XmlDocument();
            doc.Load(feature_content_dir);

            RegisterProduct reg = new RegisterProduct();
            // Uninstall reloads the same file, so it removes the products listed in Products.xml
            // at that moment.
            reg.UnregisterProductsSrv(doc.OuterXml);

        }
    }
}

/*
 * Registers and unregisters the product definitions shipped with the feature. On install, and
 * again before uninstall, it loads Products\Products.xml from the feature's root directory and
 * passes the whole XML text to Registration.
 */
using Microsoft.SharePoint;
using Prirador.Licensing.Registration;
using System.Xml;
using System.IO;

namespace Prirador.EventHandlers.Features
{
    /// <summary>
    /// Feature install/uninstall class.
    /// </summary>
    public class PriradorFeatureRegReceiver : SPFeatureReceiver
    {

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            string productFile = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument xmlDoc = new XmlDocument();
            // XmlDocument.Load throws if the file is missing or not well-formed, so the feature
            // event fails before Registration is called.
            xmlDoc.Load(productFile);

            Registration lr = new Registration();
            lr.DoRegistration(xmlDoc.OuterXml);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            string productFile = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(productFile);

            Registration lr = new Registration();
            lr.RemoveFromRegistry(xmlDoc.OuterXml);
        }
    }
}

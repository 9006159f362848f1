/*
 * When the feature is installed or is being uninstalled, loads Products\Products.xml from the
 * feature definition's root directory and hands its whole markup to Registration to install or
 * uninstall a license; both handlers read the same file the same way.
 */
using Microsoft.SharePoint;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Prirador.Licensing.Registration;

namespace Prirador.EventHandlers.Features
{
    public class PriradorFeatureRegReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            string wholeXmlFile = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument doc = new XmlDocument();
            // A null resolver keeps Load from fetching external resources the file references.
            doc.XmlResolver = null;
            doc.Load(wholeXmlFile);
            Registration reg = new Registration();
            reg.InstallLicense(doc.OuterXml);
        }

        /// <summary>
        /// Runs before removal, while the feature's root directory, and so Products.xml, still
        /// exists.
        /// </summary>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            string wholeXmlFile = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(wholeXmlFile);
            Registration reg = new Registration();
            reg.UninstallLicense(doc.OuterXml);
        }
    }
}

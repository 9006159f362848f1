/*
 * Registers the product's licence definitions when the feature is installed and removes them
 * before it is uninstalled. Both handlers read Products\Products.xml from the feature's own folder
 * and pass its whole XML text to the registrar. A missing or malformed file throws and fails the
 * operation.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ZaltaVex.Licensing.v3;
using Prirador.Licensing.Registration;

using System.Xml;
using System.IO;

namespace Prirador.EventHandlers.Features
{
    public class PriradorFeatureRegReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            string productsPath = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");

            XmlDocument oXmlConfig = new XmlDocument();
            oXmlConfig.Load(productsPath);

            LicenseRegistrar registrar = new LicenseRegistrar();
            registrar.Register(oXmlConfig.OuterXml);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            string productsPath = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");

            XmlDocument oXmlConfig = new XmlDocument();
            oXmlConfig.Load(productsPath);

            LicenseRegistrar registrar = new LicenseRegistrar();
            registrar.UnRegister(oXmlConfig.OuterXml);
        }
    }
}

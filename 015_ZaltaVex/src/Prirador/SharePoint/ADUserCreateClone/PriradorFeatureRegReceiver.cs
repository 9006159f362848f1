/*
 * Registers the products listed in a Products\Products.xml file under the feature's definition
 * folder. The file's XML text goes to ProductRegistration.AddProducts when the feature is
 * installed and to RemoveProducts when it is uninstalled.
 */
using System;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Xml;
using Prirador.Licensing.Registration;

namespace Prirador.SharePoint.ADUserCreateClone
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>

    [CLSCompliant(false)]
    public class PriradorFeatureRegReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            string rootdir = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            XmlDocument doc = new XmlDocument();
            // With no resolver, the XmlDocument does not fetch any external DTD or entity the file
            // refers to while loading it.
            doc.XmlResolver = null;
            doc.Load(rootdir);

            ProductRegistration lm = new ProductRegistration();
            lm.AddProducts(doc.OuterXml);
        }


        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            string rootdir = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(rootdir);

            ProductRegistration lm = new ProductRegistration();
            lm.RemoveProducts(doc.OuterXml);
        }
    }
}

using Microsoft.SharePoint;
using System.Xml;
using Microsoft.SharePoint.WebControls;
using Prirador.Licensing.Registration;
using System.IO;
using System.Diagnostics;

namespace Prirador.EventHandlers.Features
{
    public class PriradorRegReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
#if DEBUG
			System.Diagnostics.Debugger.Launch();
#endif
            // Reads Products\Products.xml from the feature's root folder.
            string path = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            XmlDocument doc = new XmlDocument();
            // No resolver, so DTDs and external entities in the file are not fetched while
            // loading.
            doc.XmlResolver = null;
            doc.Load(path);
            ProductRegistration reg = new ProductRegistration();
            reg.AddProducts(doc.OuterXml);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            // On uninstall the same file's SolutionNames are removed from the farm list; only that
            // list changes.
            string path = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);
            ProductRegistration reg = new ProductRegistration();
            reg.RemoveProducts(doc.OuterXml);
        }
    }
}

/*
 * Registers the products listed in the feature's Products\Products.xml when the feature is
 * installed, and unregisters them when it is being uninstalled. Both handlers load the same file
 * the same way and hand its whole XML text to a new ProductRegistrar.
 */
using System.IO;
using System.Xml;
using SPF = Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Security;
using Prirador.Licensing.Registration;
using Prirador.SharePoint;

namespace Prirador.EventHandlers.Features
{
    public class PriradorFeatureRegReceiver : SPFeatureReceiver
    {        
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            var path =
                Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            var doc = new XmlDocument();
            // A null resolver stops DTDs and external entities named in the file from being
            // fetched while it loads.
            doc.XmlResolver = null;
            doc.Load(path);
            ProductRegistrar m = new ProductRegistrar();            
            m.RegisterProducts(doc.OuterXml);
        }        

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            var path =
                Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);
            ProductRegistrar m = new ProductRegistrar();
            m.UnregisterProducts(doc.OuterXml);
        }
    }
}

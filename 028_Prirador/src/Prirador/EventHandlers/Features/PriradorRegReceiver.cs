/*
 * Registers and unregisters the product when this SharePoint feature is installed or uninstalled.
 * Both handlers build the path of Products\Products.xml under the feature definition's root
 * directory and load it into an XmlDocument. They pass its full markup text to a new RegManager:
 * RegPrirador on install, UnRegPrirador during uninstall. The handlers share no state.
 */
using System.IO;
using System.Web;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Registration;
using Prirador.Licensing.Products;

namespace Prirador.EventHandlers.Features
{
    /// <summary>
    /// This class handles events raised during feature installation and uninstallation.
    /// </summary>
    public class PriradorRegReceiver : SPFeatureReceiver
    {
         public override void FeatureInstalled(SPFeatureReceiverProperties properties)
         {
             // file addres to register PRIRADOR
             string productsXmlPath = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
             
             // create member for productXml
             var productXml = new XmlDocument();
             // Load throws if the file is missing or malformed, so in that case the registration
             // call is never reached.
             productXml.Load(productsXmlPath);
             
             // call register PRIRADOR
             var manager = new RegManager();
             manager.RegPrirador(productXml.OuterXml);
         }

         public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
         {
             // file addres to un register PRIRADOR
             string productsXmlPath = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
             
             // create member for productXml
             var productXml = new XmlDocument();
             productXml.Load(productsXmlPath);
             
             // call un register PRIRADOR
             var manager = new RegManager();
             manager.UnRegPrirador(productXml.OuterXml);
         }
    }
}

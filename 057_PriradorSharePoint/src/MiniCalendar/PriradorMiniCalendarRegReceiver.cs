/*
 * Registers the product list shipped with the feature when the feature is activated, and removes
 * that list when it is deactivated.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Security.Permissions;
using Prirador.Licensing.Registration;

namespace Prirador.SharePoint.MiniCalendar
{
    /// <summary>
    /// This class handles events raised during feature activation and deactivation.
    /// </summary>
    public class PriradorMiniCalendarRegReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // Loads Products\Products.xml from the feature's install folder and passes its whole
            // markup to ProductRegistration. A missing or malformed file makes XmlDocument.Load
            // throw, which fails the activation.
            string path = System.IO.Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            System.Xml.XmlDocument xdoc = new System.Xml.XmlDocument();
            xdoc.Load(path);
            ProductRegistration registrar = new ProductRegistration();
            registrar.AddProducts(xdoc.OuterXml);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // Reads the same file as FeatureActivated, so removal uses the same product list that
            // activation added.
            string path = System.IO.Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            System.Xml.XmlDocument xdoc = new System.Xml.XmlDocument();
            xdoc.Load(path);
            ProductRegistration registrar = new ProductRegistration();
            registrar.RemoveProducts(xdoc.OuterXml);
        }
    }
}

using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.ZipUtility.Features.ZipUtility.Reg
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("d1533e9d-e28c-48fe-b651-3ae2e370126c")]
    public class ZipUtilityEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // Products.xml is read from the feature's own folder at activation, so it must ship
            // with the feature.
            string productsDocument = System.IO.Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.Load(productsDocument);
            global::Prirador.Licensing.Registration.ProductRegistration reg = new global::Prirador.Licensing.Registration.ProductRegistration();
            // The whole document is passed as XML text to the registrar.
            reg.AddProducts(doc.OuterXml);
        }


        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // Deactivation uses the same file, so it must still exist when the feature is removed,
            // or Load throws and deactivation fails.
            string productsDocument = System.IO.Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.Load(productsDocument);
            global::Prirador.Licensing.Registration.ProductRegistration reg = new global::Prirador.Licensing.Registration.ProductRegistration();
            reg.RemoveProducts(doc.OuterXml);
        }
    }
}

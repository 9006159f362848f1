using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using System.Xml;
using System.IO;

namespace CrossSiteLookup.Features.CrossSiteLookup.Reg.Feature
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("16e0c09d-3ebe-4a61-b5ad-9bc103bd74aa")]
    public class CrossSiteLookupRegEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Registers the products listed in Products\Products.xml, under the feature's root
        /// directory, with licensing when the feature is installed. If the file is missing or
        /// malformed, Load throws and the exception leaves the receiver.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            var productsFilePath = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");

            var productsDocument = new XmlDocument();
            productsDocument.Load(productsFilePath);

            var productRegistration = new Prirador.Licensing.Registration.ProductRegistration();
            productRegistration.AddProducts(productsDocument.OuterXml);
        }
        /// <summary>
        /// Reads the same file as install, so Products.xml must still exist in the feature
        /// directory when the feature is uninstalled.
        /// </summary>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            var productsFilePath = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");

            var productsDocument = new XmlDocument();
            productsDocument.Load(productsFilePath);

            var productRegistration = new Prirador.Licensing.Registration.ProductRegistration();
            productRegistration.RemoveProducts(productsDocument.OuterXml);
        }
    }
}

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using Prirador.Licensing.Registration;

namespace Prirador.SharePoint.FileDeleter.Features.FileDeleterFeatureReg
{
    /// <summary>
    /// This class handles events raised during feature installation and uninstallation.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("7daff3b5-1362-4b7c-9448-ef83ebb73636")]
    public class FileDeleterFeatureRegEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Registers the products listed in Products\Products.xml under the feature folder; a
        /// missing or invalid file makes installation throw.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            string pathProductsXml = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(pathProductsXml);
            var registration = new ProductRegistration();
            registration.AddProducts(xmlDoc.OuterXml);
        }

        /// <summary>
        /// Unregisters the same products file before the feature is removed.
        /// </summary>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            string pathProductsXml = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(pathProductsXml);
            var registration = new ProductRegistration();
            registration.RemoveProducts(xmlDoc.OuterXml);
        }
    }
}

/*
 * Registers the products listed in the feature's Products\Products.xml with the licensing
 * registration when the feature is installed. It removes the same products while the feature is
 * uninstalling. Both handlers load the file from the feature definition's root directory and pass
 * its whole XML text to ProductRegistration.
 */
namespace Prirador.CustomMask.Reg
{
    using Microsoft.SharePoint;
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Xml;

    [Guid("ecdce9d6-3bc6-4f92-b25b-7f644f3efbda")]
    public class PriradorCustomMaskEventReceiver : SPFeatureReceiver
    {
        #region Public Methods

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            string productsFile = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(productsFile);
            Prirador.Licensing.Registration.ProductRegistration reg = new Prirador.Licensing.Registration.ProductRegistration();
            reg.AddProducts(xDoc.OuterXml);
        }

        /// <summary>
        /// Reads the same file as install, so it removes whatever that file lists at uninstall
        /// time.
        /// </summary>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            string productsFile = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(productsFile);
            Prirador.Licensing.Registration.ProductRegistration reg = new Prirador.Licensing.Registration.ProductRegistration();
            reg.RemoveProducts(xDoc.OuterXml);
        }

        #endregion Public Methods
    }
}

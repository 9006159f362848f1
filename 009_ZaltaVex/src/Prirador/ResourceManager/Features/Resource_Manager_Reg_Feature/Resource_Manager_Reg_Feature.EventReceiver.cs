using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Prirador.Licensing.Registration;
using System.IO;
using System.Xml;

namespace Prirador.ResourceManager.Features.Resource_Manager_Reg_Feature
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("bcb5c6e1-69f8-496d-828a-4a989a0c8da2")]
    public class Resource_Manager_Reg_FeatureEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Registers the products listed in Products\Products.xml under the feature folder. A
        /// missing or malformed file throws, and activation fails.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            string filePath = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(filePath);

            //Register Product
            var productRegister = new ProductRegistration();
            productRegister.AddProducts(xmlDocument.OuterXml);
        }

        /// <summary>
        /// Deactivation reads the same file and passes it to UpdateProducts. It does not call
        /// RegisterProducts.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            string filePath = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(filePath);

            //Unregister Product
            var productRegister = new ProductRegistration();
            productRegister.RemoveProducts(xmlDocument.OuterXml);
        }
    }
}

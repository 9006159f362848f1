/*
 * Feature receiver that registers the products listed in the feature's Products.xml when the
 * feature is installed, and unregisters them when it is being uninstalled. Both handlers load the
 * same file and pass its XML to ProductRegistration.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Prirador.Licensing.Registration;

namespace Prirador.RelatedItems.Features.PriradorRelatedItemsFeature
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("3b048f1a-b00c-410a-bc57-cc2e19e9dd81")]
    public class PriradorRelatedItemsFeatureEventReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            string productsXmlPath = System.IO.Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            // No resolver is set, so external entities or DTDs referenced by the file are not
            // fetched during Load.
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(productsXmlPath);
            var productRegistration = new ProductRegistration();
            // Re-installing is harmless for the catalog because AddProducts skips solutions that
            // are already stored.
            productRegistration.AddProducts(xmlDocument.OuterXml);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            string productsXmlPath = System.IO.Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(productsXmlPath);
            var productRegistration = new ProductRegistration();
            // Removal matches on SolutionName only, so the file must list the same solution names
            // that were added.
            productRegistration.RemoveProducts(xmlDocument.OuterXml);
        }
    }
}

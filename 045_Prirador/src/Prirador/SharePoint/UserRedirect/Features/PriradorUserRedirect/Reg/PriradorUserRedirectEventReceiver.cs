/*
 * Registers the feature's products when the feature is installed and unregisters them when it is
 * being uninstalled. Both handlers load the same XML file from the feature definition's root
 * directory and pass its full markup to a new ProductRegistration: AddProducts on install,
 * RemoveProducts on uninstall.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using System.IO;
using System.Xml;

namespace Prirador.SharePoint.UserRedirect.Features.PriradorUserRedirect.Reg
{
    /// <summary>
    /// This class handles events raised during feature installation and uninstallation.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("ea146bae-2ef4-4907-8456-61c05ea3ab22")]
    public class PriradorUserRedirectEventReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            // The path is resolved under the feature definition folder. If the file is missing or
            // malformed, Load throws and the exception leaves the handler.
            string productsFile = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(productsFile);

            Prirador.Licensing.Registration.ProductRegistration reg = new Prirador.Licensing.Registration.ProductRegistration();
            reg.AddProducts(xDoc.OuterXml);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            // This must read the same file as FeatureInstalled, so that RemoveProducts receives
            // the markup that was added.
            string productsFile = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(productsFile);

            Prirador.Licensing.Registration.ProductRegistration reg = new Prirador.Licensing.Registration.ProductRegistration();
            reg.RemoveProducts(xDoc.OuterXml);
        }
    }
}

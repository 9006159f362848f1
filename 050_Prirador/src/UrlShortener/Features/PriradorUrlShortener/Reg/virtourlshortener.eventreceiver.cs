using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Prirador.Licensing.Registration;

namespace Prirador.UrlShortener.Features.PriradorUrlShortener.Reg
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    
    [Guid("683f8043-58a4-481f-a21a-54dc620af999")]
    public class PriradorUrlShortenerEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Registers licensing products from Products\Products.xml in the feature folder; a missing
        /// file throws and activation fails.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
           string productSchemeFile = System.IO.Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
           XmlDocument xdoc = new XmlDocument();
           // A null resolver keeps the loader from fetching external DTDs or entities referenced
           // by the file.
           xdoc.XmlResolver = null;
           xdoc.Load(productSchemeFile);
           ProductRegistration pr = new ProductRegistration();
           pr.AddProducts(xdoc.OuterXml);
        }


        /// <summary>
        /// Reads the same file as activation, so registration is undone for the same product set.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            string productSchemeFile = System.IO.Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
			XmlDocument xdoc = new XmlDocument();
			xdoc.XmlResolver = null;
			xdoc.Load(productSchemeFile);
			ProductRegistration pr = new ProductRegistration();
			pr.RemoveProducts(xdoc.OuterXml);
        }
    }
}

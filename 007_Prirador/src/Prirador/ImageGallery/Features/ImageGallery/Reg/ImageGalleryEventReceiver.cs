/*
 * Registers product definitions when the feature is activated and unregisters them when it is
 * deactivated. Both handlers read the same XML file under the feature definition's root directory
 * and load it into an XmlDocument. Each then passes the full markup to a new ProductRegistration,
 * so activation and deactivation always work on the same product list.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Security.Permissions;
using System.Xml;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Prirador.Licensing.Registration;

namespace Prirador.ImageGallery.Features.ImageGallery.Reg
{
    /// <summary>
    /// This class handles events raised during feature activation and deactivation.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

	[Guid("275c0198-fa3a-49f3-9752-89e550e998c0")]
    public class ImageGalleryEventReceiver : SPFeatureReceiver
    {

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
			// The path is resolved against the feature definition's own folder. If the file is
			// missing, Load throws and the activation does not complete.
			var path=System.IO.Path.Combine(properties.Definition.RootDirectory,@"Products\Products.xml");

			var document= new  XmlDocument();
			document.Load(path);

			var reg = new ProductRegistration();

			reg.AddProducts(document.OuterXml);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
			var path = System.IO.Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");

			var document = new XmlDocument();
			document.Load(path);

			var reg = new ProductRegistration();

			reg.RemoveProducts(document.OuterXml);
        }
    }
}

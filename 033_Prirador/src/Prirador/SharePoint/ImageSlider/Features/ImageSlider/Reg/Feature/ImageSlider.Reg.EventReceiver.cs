using System;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Prirador.Licensing.Registration;

namespace Prirador.SharePoint.ImageSlider.Features.ImageSlider.Reg.Feature
{
	/// <summary>
	/// This class handles events raised during feature activation and deactivation.
	/// </summary>
	/// <remarks>
	/// The GUID attached to this class may be used during packaging and should not be modified.
	/// </remarks>

	[Guid("40392634-cec4-4b7e-9046-74b9dba55dd5")]
	public class ImageSliderRegEventReceiver : SPFeatureReceiver
	{
		public override void FeatureActivated(SPFeatureReceiverProperties properties)
		{
			// The path is relative to the feature folder, so Products.xml must be deployed inside
			// it under Products.
			string filePath = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
			XmlDocument doc = new XmlDocument();
			// With no resolver, the document loads without fetching any external DTD or entity.
			doc.XmlResolver = null;
			doc.Load(filePath);
		    string xmlString = doc.OuterXml;

            ProductRegistration reg = new ProductRegistration();
            // Activation and deactivation send the same serialized XML, so both must read the same
            // file.
            reg.AddProducts(xmlString);

		}

		/// <summary>
		/// Runs before the feature is removed, while the file under the feature folder still
		/// exists.
		/// </summary>
		public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
		{
            string filePath = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(filePath);
            string xmlString = doc.OuterXml;

            ProductRegistration reg = new ProductRegistration();
            reg.RemoveProducts(xmlString);
		}
	}
}

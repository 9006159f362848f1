using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Prirador.Licensing;
using Prirador.Licensing.Registration;

namespace Prirador.SocialAggregator.Features.Prirador.SocialAggregator.Reg
{
	/// <summary>
	/// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
	/// </summary>
	/// <remarks>
	/// The GUID attached to this class may be used during packaging and should not be modified.
	/// </remarks>

	[Guid("0d5d642c-6b70-4913-8201-6ecd80b19c7d")]
	public class PriradorSocialAggregatorEventReceiver : SPFeatureReceiver
	{
		public override void FeatureActivated(SPFeatureReceiverProperties properties)
		{
			// Perform product reg
			string productFile = System.IO.Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
			System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();

			xDoc.Load(productFile);
			
            ProductRegistration licensingService = new ProductRegistration();
            licensingService.AddProducts(xDoc.OuterXml);

		}


		public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
		{
			// Perform product unreg
            string productFile = System.IO.Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
			System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
			xDoc.Load(productFile);
			
            ProductRegistration licensingService = new ProductRegistration();
            licensingService.RemoveProducts(xDoc.OuterXml);


		}
	}
}

using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using System.IO;
using System.Xml;

namespace Prirador.EventHandlers.Features
{
	/// <summary>
	/// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
	/// </summary>
	/// <remarks>
	/// The GUID attached to this class may be used during packaging and should not be modified.
	/// </remarks>

	[Guid("c8b5f6bf-89c4-4891-8fd1-a291e0dc0564")]
	public class PriradorFeatureRegReceiver : SPFeatureReceiver
	{
		/// <summary>
		/// Loads the product definitions that ship under the feature folder and registers them with
		/// the licensing component when the feature is installed.
		/// </summary>
		public override void FeatureInstalled(SPFeatureReceiverProperties properties)
		{
			string fileName = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
			XmlDocument doc = new XmlDocument();
			// Throws if the file is missing or malformed, which makes installation fail.
			doc.Load(fileName);
			var reg = new Licensing.Registration.Registrator();
			reg.RegisterProducts(doc.OuterXml);
		}


		/// <summary>
		/// Reads the same file as installation, so the file must still be present at uninstall time
		/// to unregister the same products.
		/// </summary>
		public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
		{
			string fileName = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
			XmlDocument doc = new XmlDocument();
			doc.Load(fileName);
			var reg = new Licensing.Registration.Registrator();
			reg.UnregisterProducts(doc.OuterXml);
		}
	}
}

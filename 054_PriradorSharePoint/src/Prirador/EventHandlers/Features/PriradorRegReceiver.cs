/*
 * Reads Products\Products.xml from the feature's root directory and passes its XML text to a
 * Registrator. It registers when the feature is installed and unregisters before the feature is
 * uninstalled. Both handlers load the file the same way, so a missing or malformed file makes
 * XmlDocument.Load throw.
 */
using System.Xml;
using System.IO;
using Prirador.Licensing.Registration;

namespace Prirador.EventHandlers.Features {
	public class PriradorRegReceiver : Microsoft.SharePoint.SPFeatureReceiver {
		public override void FeatureInstalled(Microsoft.SharePoint.SPFeatureReceiverProperties properties) {
			string fileName = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
			XmlDocument doc = new XmlDocument();
			doc.Load(fileName);
			Registrator registrator = new Registrator();
			registrator.Register(doc.OuterXml);
		}
		public override void FeatureUninstalling(Microsoft.SharePoint.SPFeatureReceiverProperties properties) {
			string fileName = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
			XmlDocument doc = new XmlDocument();
			doc.Load(fileName);
			Registrator registrator = new Registrator();
			registrator.Unregister(doc.OuterXml);
		}
	}
}

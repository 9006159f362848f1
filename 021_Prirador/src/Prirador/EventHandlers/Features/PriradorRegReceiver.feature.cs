/*
 * Registers the products listed in an XML file shipped with the feature on activation and
 * unregisters them on deactivation, handing the whole file's XML text to a new license manager
 * each time.
 */
using Microsoft.SharePoint;
using System;
using System.Xml;

using Microsoft.SharePoint;
using Prirador.Licensing.Registration;
using System.IO;

namespace Prirador.EventHandlers.Features
{
	/// <summary>
	/// This class handles events raised during feature activation and deactivation.
	/// </summary>

	[CLSCompliant(false)]
	public class PriradorRegReceiver : SPFeatureReceiver
	{
		public override void FeatureActivated(SPFeatureReceiverProperties properties)
		{
			// The path is resolved under the feature definition's root folder; a missing or
			// malformed file makes Load throw.
			var productsfile = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
			var doc = new XmlDocument();
			doc.Load(productsfile);
			PriradorLicenseManager l = new PriradorLicenseManager();
			l.RegisterProductsFromXml(doc.OuterXml);
		}

		/// <summary>
		/// Rereads the same file, so it unregisters exactly what was registered only if the file
		/// hasn't changed since activation.
		/// </summary>
		public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
		{
			var productsfile = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
			var doc = new XmlDocument();
			doc.Load(productsfile);
			PriradorLicenseManager l = new PriradorLicenseManager();
			l.UnregisterProductsFromXml(doc.OuterXml);
		}
	}
}

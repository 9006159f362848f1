/*
 * Registers products with ProductRegistration when the feature is installed and removes them when
 * it is being uninstalled. Both steps read Products\Products.xml from the feature's root directory
 * and pass its whole XML text.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using System.Web;
using Microsoft.SharePoint.Administration;
using System.IO;
using Prirador.Licensing.Registration;
using System.Xml;

namespace Prirador.ClockAndWeather.Features.ClockAndWeather.Reg
{
	[Guid("132dc371-b73e-4e2e-a261-51ab7a1d9c3b")]
	public class ClockAndWeatherEventReceiver : SPFeatureReceiver
	{
		public override void FeatureInstalled(SPFeatureReceiverProperties properties)
		{
			string fn = System.IO.Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
			XmlDocument doc = new XmlDocument();
			// A null resolver stops the loader from fetching any external DTDs or entities that
			// the file refers to.
			doc.XmlResolver = null;
			doc.Load(fn);
			var install = new ProductRegistration();
			install.AddProducts(doc.OuterXml);
		}


		public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
		{
			string fn = System.IO.Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(fn);
			var uninstall = new ProductRegistration();
			uninstall.RemoveProducts(doc.OuterXml);
		}

	}
}

/*
 * Registers the product with the farm when the feature is installed, and removes it while the
 * feature is being uninstalled. Both paths read Products\Products.xml from the feature's root
 * folder and pass the whole XML text to LicenseRegistrar. Installing calls RegisterInFarm, and
 * uninstalling calls RemoveFromFarm, so both calls see the same product data.
 */
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Administration;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using System.Xml;

namespace Prirador.EventHandlers.Features
{
   /// <summary>
   /// Registers the product in the farm when the feature is installed and removes it before uninstall.
   /// </summary>
   public class PriradorFeatureRegReceiver : SPFeatureReceiver
   {
      public override void FeatureInstalled(SPFeatureReceiverProperties properties)
      {
         string prFileName = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
         XmlDocument xd = new XmlDocument();
         // With no resolver, Load does not fetch external DTDs or entities named in the file. A
         // missing or malformed file throws here, so the registrar is never called.
         xd.XmlResolver = null;
         xd.Load(prFileName);
         Prirador.Licensing.Registration.LicenseRegistrar reg = new Prirador.Licensing.Registration.LicenseRegistrar();
         reg.RegisterInFarm(xd.OuterXml);
      }

      /// <summary>
      /// Runs before the uninstall finishes, so the Products folder under the feature root can
      /// still be read.
      /// </summary>
      public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
      {
            string prFileName = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            XmlDocument xd = new XmlDocument();
            xd.XmlResolver = null;
            xd.Load(prFileName);
            Prirador.Licensing.Registration.LicenseRegistrar reg = new Prirador.Licensing.Registration.LicenseRegistrar();
            reg.RemoveFromFarm(xd.OuterXml);
      }
   }
}

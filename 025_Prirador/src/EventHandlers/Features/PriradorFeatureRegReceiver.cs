/*
 * Registers the products listed in the feature's Products\Products.xml file when the feature is
 * installed, and unregisters the same list when it is being uninstalled. Both handlers load that
 * file from the feature definition's root directory and pass its full XML text to
 * RegisterComponents.
 */
#region

using System.Xml;
using Microsoft.SharePoint;
using System.IO;
using Prirador.Licensing.Registration;
using Prirador.SharePoint.CustomMask;
using Prirador.Licensing.Helpers;
#endregion

namespace Prirador.EventHandlers.Features
{
    public class PriradorFeatureRegReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            string productsPageLocation = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            XmlDocument cfgDoc = new XmlDocument();
            // With no resolver set, the loader does not fetch any external DTD or entity that the
            // file references.
            cfgDoc.XmlResolver = null;
            cfgDoc.Load(productsPageLocation);
            var register = new RegisterComponents();
            register.RegisterPriradorProducts(cfgDoc.OuterXml);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            string productsPageLocation = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            XmlDocument cfgDoc = new XmlDocument();
            cfgDoc.XmlResolver = null;
            cfgDoc.Load(productsPageLocation);
            var register = new RegisterComponents();
            register.UnregisterPriradorProducts(cfgDoc.OuterXml);
        }
    }
}

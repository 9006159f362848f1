/*
 * Loads Products.xml from the feature's folder and passes its full XML text to LicenseRegistrar.
 * Activation registers that content and deactivation unregisters the same content.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;

using Prirador.Licensing.Registration;

namespace Prirador.ResourceUtilization.Features.Prirador.ResourceUtilization.Reg
{
    [Guid("31f00b31-e1cc-46c7-a716-146ceaa9bfdb")]
    public class PriradorResourceUtilizationEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The path is relative to the feature definition's root directory. If the file is
            // missing, Load throws, the exception leaves this method, and activation fails.
            var prodPath = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            XmlDocument productsDoc
                = new XmlDocument();
            productsDoc.Load(prodPath);

            var registrar = new LicenseRegistrar();
            registrar.Register(productsDoc.OuterXml);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            var prodPath = Path.Combine(properties.Definition.RootDirectory,@"Products\Products.xml");
            XmlDocument productsDoc
                = new XmlDocument();
            productsDoc.Load(prodPath);


            var registrar = new LicenseRegistrar();
            registrar.Unregister(productsDoc.OuterXml);
        }
    }
}

using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Xml;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;

using Prirador.Licensing.Registration;

namespace Prirador.SharePoint.TaskManager.Features.GanttView.Reg.Feature
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("c91ab282-1948-4d50-a29f-e6ccbd94c684")]
    public class GanttViewRegEventReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            // Products.xml is read from the feature's own folder in the hive, so it has to be
            // deployed with the feature.
            var solutionPath = System.IO.Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            var doc = new XmlDocument();
            // With no resolver, external entities and DTDs referenced by the file are not fetched.
            doc.XmlResolver = null;
            doc.Load(solutionPath);
            var RegistrationService = new ProductRegistration();
            // FeatureInstalled runs once per server farm install; a load or registration failure
            // throws and fails the install.
            RegistrationService.AddProducts(doc.OuterXml);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            // Runs before the files are removed, so Products.xml is still present to be read for
            // unregistration.
            var solutionPath = System.IO.Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(solutionPath);
            ProductRegistration RegistrationService = new ProductRegistration();
            RegistrationService.RemoveProducts(doc.OuterXml);
        }
    }
}

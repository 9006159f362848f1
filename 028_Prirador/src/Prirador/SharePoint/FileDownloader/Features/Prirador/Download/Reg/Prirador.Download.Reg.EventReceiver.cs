using System;
using System.Runtime.InteropServices;
using System.Web;
using System.Xml;
using Microsoft.SharePoint;
namespace Prirador.SharePoint.FileDownloader.Features.Prirador.Download.Reg
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("f58317a4-ec7c-4d95-863d-cff3f7c7eaa1")]
    public class PriradorDownloadEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Registers the product from Products.xml in the feature folder. Load throws if the file
        /// is missing, and activation then fails.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            string p = System.IO.Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            XmlDocument xml = new XmlDocument();
            xml.Load(p);
            global::Prirador.Licensing.Registration.ProductRegistration reg = new global::Prirador.Licensing.Registration.ProductRegistration();
            reg.AddProducts(xml.OuterXml);
            // Runs after registration, so a failed copy throws with the product already
            // registered.
            CopySPCoreLibraryIfNeed();
        }
        /// <summary>
        /// Unregisters using the same Products.xml. The copied script is not removed.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            string p = System.IO.Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            XmlDocument xml = new XmlDocument();
            xml.Load(p);
            global::Prirador.Licensing.Registration.ProductRegistration reg = new global::Prirador.Licensing.Registration.ProductRegistration();
            reg.RemoveProducts(xml.OuterXml);
        }

        private void CopySPCoreLibraryIfNeed()
        {
            var scriptFileName = @"sp-core-library.js";
            // Both paths sit in the version 16 hive. File.Copy throws if the source script is
            // absent and otherwise overwrites the target.
            // The version 16 hive through SharePoint's own call (the Common Files path is Windows-only).
            var sourceScript = System.IO.Path.Combine(Microsoft.SharePoint.Utilities.SPUtility.GetVersionedGenericSetupPath(@"TEMPLATE\LAYOUTS\Prirador.SharePoint.FileDownloader\scripts\spfx", 16), scriptFileName);
            var targetFolder = Microsoft.SharePoint.Utilities.SPUtility.GetVersionedGenericSetupPath(@"TEMPLATE\LAYOUTS\Next\odspnext\@microsoft", 16);

            if (!System.IO.Directory.Exists(targetFolder))
                System.IO.Directory.CreateDirectory(targetFolder);


            System.IO.File.Copy(sourceScript, System.IO.Path.Combine(targetFolder, scriptFileName), true);

        }

        private void EnsureSiteFeatureActivated(SPFeatureReceiverProperties feature)
        {
            try
            {
                using (SPWeb rootWeb = ((SPSite)feature.Feature.Parent).OpenWeb())
                {
                }
            }
            catch
            {
            }
        }
    }
}

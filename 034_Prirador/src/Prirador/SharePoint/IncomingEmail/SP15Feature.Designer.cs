using Prirador.SharePoint.IncomingEmail.Configuration;

namespace Prirador.SharePoint.IncomingEmail
{

    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    public class SP15Feature : SPFeature.SP15Feature
    {
        public override string CertificationKeyFileName
        {
            get { return null; }
        }

        protected override void InitExtensionIDs()
        {
            base.InitExtensionIDs();

            EXTENSION_CONFIGURATION_LISTS = new SP15ConfigurationListFeature().ExtensionId;
            EXTENSION_CONFIGURATION_LIST_ITEMS = new SP15ConfigurationListItemsFeature().ExtensionId;

            EXTENSION_EMAIL_PROCESSORS = new SP15EmailProcessorFeature().ExtensionId;

            EXTENSION_JOB_TYPE = new SP15EmailReceiverJobTypeFeature().ExtensionId;

        }

    }

}

using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Runtime;
using System.Web;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.ResourceUtilization {
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>
    [CLSCompliant( false ), Guid( "13df429a-04f6-4394-bc98-fcfd5a2cc2e0" )]
    public class FeatureReceiver : SPFeatureReceiver {
        /// <summary>
        /// The ScriptResource.axd handler entry that is added on activation and removed on
        /// deactivation, bound to the 3.5 System.Web.Extensions assembly.
        /// </summary>
        const string rs = "<add verb=\"GET,HEAD\" path=\"ScriptResource.axd\" type=\"System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35\" validate=\"false\"/>";
        /// <summary>
        /// Activation and deactivation share one method, and the flag alone picks add or remove.
        /// </summary>
        public override void FeatureActivated( SPFeatureReceiverProperties properties ) {
            bool remove = false;
            ModifyScripResourceHandler( properties, remove );
        }

        public override void FeatureDeactivating( SPFeatureReceiverProperties properties ) {
            bool remove = true;
            ModifyScripResourceHandler( properties, remove );
        }

        public override void FeatureInstalled( SPFeatureReceiverProperties properties ) {
        }

        public override void FeatureUninstalling( SPFeatureReceiverProperties properties ) {
        }

        void ModifyScripResourceHandler( SPFeatureReceiverProperties properties, bool remove ) {

        }

        static void EnsureUpdate( SPWebApplication webApp, bool remove ) {
        }
    }
}

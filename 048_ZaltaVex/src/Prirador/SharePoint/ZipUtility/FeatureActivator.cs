/*
 * Receives the zip utility feature's activation, deactivation, install and uninstall events. Every
 * override has an empty body, so none of these events does any work here.
 */
using System;
using Microsoft.SharePoint;
using System.Security.Permissions;
using System.Web;
using System.Web.Configuration;

namespace Prirador.SharePoint.ZipUtility
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    [CLSCompliant(false)]
    public class FeatureActivator : SPFeatureReceiver
    {
        /// <summary>
        /// Holds an httpHandlers add element that maps GET and HEAD requests for ScriptResource.axd
        /// to ScriptResourceHandler, with validation turned off.
        /// </summary>
        const string HANDLER_ADD = @"<add verb=""GET,HEAD"" path=""ScriptResource.axd"" type=""System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35"" validate=""false""/>";
        #region Constructor
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        #endregion
    }
}

using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Web;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.FormExtender
{
    /// <summary>
    /// Feature receiver that adds the ScriptResource.axd handler entry to the web application's
    /// web.config on activation and removes it on deactivation.
    /// </summary>
    [System.CLSCompliant(false)]
    public class FeatureActivator : SPFeatureReceiver
    {
		#region Constants
		// Web.config ScriptResource.axd handler registration for Ajax Framework
		private const string httpHandlerScriptResourceAxdString = @"<add verb=""GET,HEAD"" path=""ScriptResource.axd"" type=""System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35"" validate=""false""/>";
		#endregion

		#region Constructors
		public FeatureActivator()
        { }
		#endregion

		#region Event handlers
		public override void FeatureActivated(Microsoft.SharePoint.SPFeatureReceiverProperties properties)
        {
			// set everything in elevated privileges block, so we don't have to worry about permission;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				InstallFeature(properties, false);
			});
        }


        public override void FeatureDeactivating(Microsoft.SharePoint.SPFeatureReceiverProperties properties)
        {
			// set everything in elevated privileges block, so we don't have to worry about permission;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				InstallFeature(properties, true);
			});
            // Runs after the elevated block, so the settings cleanup uses the caller's own
            // permissions rather than elevated ones.
            FormExtenderHelper.CleanupOnFeatureDeactivating(properties);
        }


        public override void FeatureInstalled(Microsoft.SharePoint.SPFeatureReceiverProperties properties)
        {
        }


        public override void FeatureUninstalling(Microsoft.SharePoint.SPFeatureReceiverProperties properties)
        {
        }
		#endregion

		#region Configuration manupulation
		/// <summary>
        /// Update the specified web application's web.config for front-end Web servers.
        /// </summary>
        /// <param name="SPWebApplication">An SPWebApplication object that represents the 
        /// Web application that is being modified.</param>
        /// <param name="uninstall">True if the feature is being uninstalled. Otherwise, 
        /// false to indicate it is being installed.</param>
        private static void UpdateWebConfig(SPWebApplication SPWebApplication, bool uninstall)
        {
            // instance of the handler modification we're adding to web.config
			SPWebConfigModification configModHandlerScriptResourceAxd = new SPWebConfigModification(@"add[@path='ScriptResource.axd']", @"configuration/system.web/httpHandlers");
			// Owner, path and value must match what activation added, because removal looks the
			// entry up by equality in WebConfigModifications.
			configModHandlerScriptResourceAxd.Owner = "Prirador.SharePoint.FormExtender";
			configModHandlerScriptResourceAxd.Sequence = 0;
			// EnsureChildNode adds the node only when no node matches the name path, so activating
			// twice does not duplicate the handler.
			configModHandlerScriptResourceAxd.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
			configModHandlerScriptResourceAxd.Value = httpHandlerScriptResourceAxdString;

			if (uninstall)
            {
				// Removal is guarded by Contains so deactivating without a prior activation leaves
				// the collection unchanged.
				if (SPWebApplication.WebConfigModifications.Contains(configModHandlerScriptResourceAxd))
					SPWebApplication.WebConfigModifications.Remove(configModHandlerScriptResourceAxd);
            }
            else
            {
				SPWebApplication.WebConfigModifications.Add(configModHandlerScriptResourceAxd);
            }
		}

		/// <summary>
		/// Applies all modifications made to the <webConfigModifications> property of an SPWebApplication object. 
		/// </summary>
		void InstallFeature(SPFeatureReceiverProperties properties, bool uninstall)
		{
			if (properties == null)
				throw new ArgumentNullException("properties");

			SPWebService contentService = SPWebService.ContentService;
			bool restoreValue = true;

			if (contentService != null)
			{
				// Saves the farm setting so it can be put back after the web.config change is
				// applied.
				restoreValue = contentService.RemoteAdministratorAccessDenied;

				// The web.config modification is considered an unmanaged process and prevented by SharePoint unless we turn this on. 
				contentService.RemoteAdministratorAccessDenied = false;

				// Persist the change. 
				contentService.Update();
			}

			try
			{
			// get the web application
			SPWebApplication targetWebApplication = null;

			// Makes the elevated method call to update the web.config. As you can see we don't do a lot of error checking here,
			// this is generally okay since we're pretty confident we're calling these from a feature receiver but
			// you'll probably want to do more error checking here if you call this from a stsadm operation.
			SPSite parentSite = properties.Feature.Parent as SPSite;

			// A feature scoped to a site collection or a web can both reach a web application; any
			// other scope leaves the target null.
			if (parentSite == null)
			{
				SPWeb parentWeb = properties.Feature.Parent as SPWeb;

				if (parentWeb != null)
					targetWebApplication = parentWeb.Site.WebApplication;
			}
			else
			{
				targetWebApplication = parentSite.WebApplication;
			}

			// Thrown for feature scopes that have no web application, such as a farm or web
			// application scope. No web.config change has been made yet, and the remote
			// administrator setting is restored below.
			if (targetWebApplication == null)
				throw new FileNotFoundException();
		
			// pass in the web application that this feature is being activated/deactivated in
			UpdateWebConfig(targetWebApplication, uninstall);
			// Persists the changed WebConfigModifications collection so the entry survives and can
			// be found again on deactivation.
			targetWebApplication.Update();
			// Commit these changes to the target web application object and all its child objects
			targetWebApplication.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications(); 
			}
			finally
			{
			if (contentService != null)
			{
				// reset the value back to how we found it 
				contentService.RemoteAdministratorAccessDenied = restoreValue;
				// Runs even if an earlier step throws, so the setting is always put back.
				contentService.Update();
			}
			}
		}
		#endregion
	}
}

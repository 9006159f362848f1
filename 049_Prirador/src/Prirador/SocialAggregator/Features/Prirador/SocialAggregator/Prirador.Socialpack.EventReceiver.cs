/*
 * Manages one web.config entry for the web application of the site on which the feature is
 * activated. Activation runs with elevated privileges and registers an EnsureChildNode
 * modification that inserts a ScriptResource.axd handler under system.web/httpHandlers. It
 * persists that modification with Update and pushes it out with ApplyWebConfigModifications.
 * Deactivation, also elevated, collects matching modifications from the web application and from
 * the farm web service. It removes them, saves each collection and applies the changes again so
 * the files on disk are rewritten.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SocialAggregator.Features.Prirador.SocialAggregator
{
	/// <summary>
	/// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
	/// </summary>
	/// <remarks>
	/// The GUID attached to this class may be used during packaging and should not be modified.
	/// </remarks>
	[Guid("32d49eaa-035d-40dc-8611-2facd7c9820b")]
	public class PriradorEventReceiver : SPFeatureReceiver
	{
        /// <summary>
        /// Owner tag stamped on the modification, which sets it apart from other modifications on
        /// the same web application.
        /// </summary>
        const string RequireScriptManagerModuleName = "Prirador.SocialAggregator";
		/// <summary>
		/// XPath relative to the httpHandlers node. EnsureChildNode uses it to test whether the
		/// handler element already exists, and inserts Value only when it does not.
		/// </summary>
		const string _ScriptResourceHanderName = "add[@path='ScriptResource.axd']";
		const string ScriptResourceHandler = @"<add verb=""GET,HEAD"" path=""ScriptResource.axd"" type=""System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35"" validate=""false""/>";
		const string _HttpHandlersPath = "configuration/system.web/httpHandlers";


		public override void FeatureActivated(SPFeatureReceiverProperties properties)
		{
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SetScriptResourceAxdHandler(properties);
			});
		}
        

		public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
		{
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				AddScriptResourceAxdHandler(properties);
			});
		}

		private void SetScriptResourceAxdHandler(SPFeatureReceiverProperties properties)
		{
			if (properties == null) throw new ArgumentNullException("properties");
			// The feature must be site-scoped: any other parent makes the cast yield null, and the
			// method throws.
			SPSite spSite = properties.Feature.Parent as SPSite;
			if (spSite == null) throw new ArgumentNullException("SPSite");
			SPWebApplication webApplication = spSite.WebApplication;
			if (webApplication == null) throw new ArgumentNullException("SPWebApplication");
			SPWebConfigModification modification = AddRequireScriptManagerDependency();
			webApplication.WebConfigModifications.Add(modification);
			// Update persists the modification collection, so the apply call that follows includes
			// the new entry.
			webApplication.Update();
			SPFarm.Local.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
		}

		private SPWebConfigModification AddRequireScriptManagerDependency()
		{
			SPWebConfigModification modification = new SPWebConfigModification(
				_ScriptResourceHanderName,
				_HttpHandlersPath) {
					Owner = RequireScriptManagerModuleName,
					Sequence = 0,
					Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
					Value = ScriptResourceHandler
				};
			return modification;
		}

		private void AddScriptResourceAxdHandler(SPFeatureReceiverProperties properties)
		{
			if (properties == null) throw new ArgumentNullException("properties");
			SPSite spSite = properties.Feature.Parent as SPSite;
			if (spSite == null) throw new ArgumentNullException("SPSite");
			SPWebApplication webApplication = spSite.WebApplication;
			if (webApplication == null) throw new ArgumentNullException("SPWebApplication");
			SPWebService webService = webApplication.Farm.Services.GetValue<SPWebService>();
			var webModificationsByName = new System.Collections.Generic.List<SPWebConfigModification>();
			var webModificationsByOwner = new System.Collections.Generic.List<SPWebConfigModification>();

			// Matches are gathered first and removed afterwards, because removing from a
			// collection while enumerating it throws.
			foreach (SPWebConfigModification modification in webApplication.WebConfigModifications)
			{
				if (modification.Name == _ScriptResourceHanderName)
				{
					webModificationsByName.Add(modification);
				}
			}

			foreach (SPWebConfigModification modification in webService.WebConfigModifications)
			{
				if (modification.Owner == _ScriptResourceHanderName)
				{
					webModificationsByOwner.Add(modification);
				}
			}

			// Each removal is followed by Update, so the shortened collection is stored before the
			// apply call.
			foreach (SPWebConfigModification modificationToRemove in webModificationsByName)
			{
				webApplication.WebConfigModifications.Remove(modificationToRemove);
				webApplication.Update();
			}
			webApplication.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();

			foreach (SPWebConfigModification modificationToRemove in webModificationsByOwner)
			{
				webService.WebConfigModifications.Remove(modificationToRemove);
				webService.Update();
			}

			// Both collections are applied after their removals, so the entries are dropped from
			// web.config.
			webService.ApplyWebConfigModifications();
			webApplication.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
		}
	}
}

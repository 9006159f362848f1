/*
 * Registers an HTTP module in the web application's web.config when the feature is activated, and
 * removes it again on deactivation, through SharePoint's web.config modification store. Both paths
 * call RemoveWebConfigModifications, which finds every entry whose Owner equals HttpModuleName, so
 * activation first clears leftover entries and then adds fresh ones. Every exception is only
 * traced, so activation and deactivation never fail on an exception raised here.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using System.Threading;

namespace Prirador.SharePoint.UserRedirect.Features.PriradorUserRedirectWA
{
    /// <summary>
    /// This class handles events raised during feature activation and deactivation.
    /// </summary>
    [Guid("1d0eaf68-9a2f-40eb-9621-18490f0b8e8f")]
    public class PriradorUserRedirectWAEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPWebApplication parent = (SPWebApplication)properties.Feature.Parent;
                // Clearing the entries owned by the same name first keeps repeated activations
                // from piling up entries. This runs before the null check, but the helper checks
                // for null itself and only traces it.
                RemoveWebConfigModifications(parent);
                if (parent == null)
                {
                    throw new InvalidOperationException("PriradorUserRedirect: SPWebApplication is null");
                }
                // The module is registered twice: under system.web/httpModules for the classic IIS
                // pipeline and under system.webServer/modules for the integrated one.
                // EnsureChildNode uses Name as an XPath relative to Path to find an existing node,
                // so applying again adds no second add element.
                var webModConfig = new SPWebConfigModification();
                webModConfig.Owner = HttpModuleName;
                webModConfig.Name = "add[@name='PriradorUserRedirectModule']";
                webModConfig.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                webModConfig.Path = "configuration/system.web/httpModules";
                webModConfig.Value = String.Format("<add name='PriradorUserRedirectModule' type='{0}' />", typeof(PriradorUserRedirectModule).AssemblyQualifiedName);
                parent.WebConfigModifications.Add(webModConfig);
                SPWebConfigModification webServerModConfig = new SPWebConfigModification();
                webServerModConfig.Owner = HttpModuleName;
                webServerModConfig.Name = "add[@name='PriradorUserRedirectModule']";
                webServerModConfig.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                webServerModConfig.Path = "configuration/system.webServer/modules";
                webServerModConfig.Value = String.Format("<add name='PriradorUserRedirectModule' type='{0}' />", typeof(PriradorUserRedirectModule).AssemblyQualifiedName);
                parent.WebConfigModifications.Add(webServerModConfig);
                // Update stores the entries on the web application, and
                // ApplyWebConfigModifications writes them into the web.config files. Without the
                // apply call the stored entries would not reach the files.
                parent.Update();
                parent.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
            }
            catch (Exception exc)
            {
                TraceHelper.TraceMessage(exc.ToString());
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPWebApplication parent = (SPWebApplication)properties.Feature.Parent;
                if (parent == null)
                {
                    throw new InvalidOperationException("PriradorUserRedirect: SPWebApplication is null");
                }
                RemoveWebConfigModifications(parent);
            }
            catch (Exception exc)
            {
                TraceHelper.TraceMessage("VUR: deactivating feature exception - " + exc.ToString());
            }
        }

        /// <summary>
        /// Removes the entries owned by HttpModuleName from both the web application's collection
        /// and the farm-wide SPWebService collection. Matches are gathered into lists first, so
        /// neither collection is changed while it is being enumerated.
        /// </summary>
        private void RemoveWebConfigModifications(SPWebApplication parent)
        {
            try
            {
                if (parent == null)
                {
                    throw new InvalidOperationException("PriradorUserRedirect: SPWebApplication is null");
                }
                SPWebService webService = parent.Farm.Services.GetValue<SPWebService>();
                List<SPWebConfigModification> modsToDelete = new List<SPWebConfigModification>();
                List<SPWebConfigModification> farmModsToDelete = new List<SPWebConfigModification>();
                foreach (SPWebConfigModification modification in parent.WebConfigModifications)
                {
                    if (modification.Owner == HttpModuleName)
                    {
                        modsToDelete.Add(modification);
                    }
                }
                foreach (SPWebConfigModification modification in webService.WebConfigModifications)
                {
                    if (modification.Owner == HttpModuleName)
                    {
                        farmModsToDelete.Add(modification);
                    }
                }
                foreach (SPWebConfigModification modificationToDelete in modsToDelete)
                {
                    parent.WebConfigModifications.Remove(modificationToDelete);
                }
                // The web application's removals are saved and applied before the farm ones. Each
                // apply is followed by a five-second pause, so this blocks for about ten seconds
                // even when nothing matched.
                parent.Update();
                parent.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
                Thread.Sleep(TimeSpan.FromSeconds(5.0));
                foreach (SPWebConfigModification modificationToDelete in farmModsToDelete)
                {
                    webService.WebConfigModifications.Remove(modificationToDelete);
                }
                webService.Update();
                webService.ApplyWebConfigModifications();
                Thread.Sleep(TimeSpan.FromSeconds(5.0));
            }
            catch (Exception exc)
            {
                TraceHelper.TraceMessage("VUR: removing customization exception - " + exc.ToString());
            }
        }

        /// <summary>
        /// Constant used as the Owner of every entry this receiver adds and as the key for finding
        /// those entries again; the setter discards any value.
        /// </summary>
        public string HttpModuleName
        {
            get { return "PriradorUserRedirectModule"; }
            set { }
        }
    }
}

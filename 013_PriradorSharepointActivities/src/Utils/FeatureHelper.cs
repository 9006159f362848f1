/*
 * Turns a feature given as GUID text or as a name into a feature id, and picks the feature
 * collection that belongs to a given scope. ResolveFeatureId tries GUID parsing first. It then
 * scans the farm's feature definitions, comparing each one's display name and its title in the
 * current thread's culture, and returns Guid.Empty when nothing matches. GetFeatureCollection maps
 * each scope to the features of the farm content service, the site's web application, the site or
 * the web.
 */
using System;
using System.Web;
using System.ServiceModel;
using System.Threading;
using System.Security.Principal;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Prirador.Sharepoint.Activities.Utils;
using Microsoft.SharePoint.WorkflowActions;
using Microsoft.SharePoint.Workflow;

namespace Prirador.Sharepoint.Activities.Utils
{
    internal static class FeatureHelper
    {
        public static Guid ResolveFeatureId(string featureName)
        {
            // Text that the Guid constructor accepts is returned at once. A parse failure,
            // including the ArgumentNullException for null text, is swallowed so that the name
            // lookup runs instead.
            try
            {
                return new Guid(featureName);
            }
            catch (Exception)
            {
            }

            foreach (Microsoft.SharePoint.SPFeatureDefinition featureDefinition in Microsoft.SharePoint.Administration.SPFarm.Local.FeatureDefinitions)
            {
                // The first definition in farm order whose display name or localized title equals
                // the text wins, and the string comparison is case-sensitive.
                if (featureDefinition.DisplayName == featureName || featureDefinition.GetTitle(Thread.CurrentThread.CurrentCulture) == featureName)
                {
                    return featureDefinition.Id;
                }
            }

            return Guid.Empty;
        }

        public static SPFeatureCollection GetFeatureCollection(SPSite site, SPWeb currentWeb, SPFeatureScope scope)
        {
            // currentWeb is required even for the Farm, WebApplication and Site scopes, which
            // never read it; site is not checked, so the WebApplication and Site scopes need a
            // non-null site.
            if (currentWeb == null)
                throw new ArgumentNullException("currentWeb");
            SPWebApplication webApplication;
            SPFeatureScope fs = scope;
            switch (fs)
            {
                case SPFeatureScope.Farm:
                    return SPWebService.ContentService.Features;
                case SPFeatureScope.WebApplication:
                    webApplication = site.WebApplication;
                    return webApplication.Features;
                case SPFeatureScope.Site:
                    return site.Features;
                case SPFeatureScope.Web:
                    return currentWeb.Features;
                default:
                    throw new ArgumentOutOfRangeException("scope");
            }
        }
    }
}

/*
 * Removes the PriradorUrlShortenerModule web.config modifications that activation added. It first
 * gathers matches from the web application's collection and from the farm web service's collection
 * into separate lists, so neither collection changes while it is being enumerated. It then removes
 * the web application entries, saving after each, and applies. Next it removes the web service
 * entries and applies again, so both sets of removals are pushed to the web.config files.
 */
using Microsoft.SharePoint.Administration;
using System.Collections.Generic;

namespace Prirador.UrlShortener.Helpers
{
    public static class FeatureHelper
    {
        public static void RemoveModule(SPWebApplication app)
        {
            SPWebService svc = app.Farm.Services.GetValue<SPWebService>();
            List<SPWebConfigModification> webAppModification = new List<SPWebConfigModification>();
            List<SPWebConfigModification> webServiceModification = new List<SPWebConfigModification>();
            foreach (SPWebConfigModification item in app.WebConfigModifications)
            {
                if (item.Name == "add[@name='PriradorUrlShortenerModule']")
                {
                    webAppModification.Add(item);
                }
            }

            foreach (SPWebConfigModification item in svc.WebConfigModifications)
            {
                if (item.Owner == "add[@name='PriradorUrlShortenerModule']")
                {
                    webServiceModification.Add(item);
                }
            }
            foreach (var item in webAppModification)
            {
                app.WebConfigModifications.Remove(item);
                app.Update();
            }
            app.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();

            foreach (var item in webServiceModification)
            {
                svc.WebConfigModifications.Remove(item);
                svc.Update();
            }
            svc.ApplyWebConfigModifications();
            app.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
        }
    }
}

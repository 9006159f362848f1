/*
 * Builds drop-down entries for every farm server whose role is not Invalid. Each entry has the
 * server Id as its value and a label naming the server, its role and, where present, the status of
 * its SharePoint Foundation web application service instance.
 */
using System.Windows.Forms.VisualStyles;
using Microsoft.SharePoint.Administration;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;

namespace Prirador.CA.WLM.Helpers
{
    internal static class Servers
    {
        internal static List<ListItem> GetListItems()
        {
            List<ListItem> items = new List<ListItem>();

            foreach (SPServer server in SPFarm.Local.Servers.Where(s => (s.Role.ToString() != "Invalid"))) 
            {
                SPWebServiceInstance webApp = (SPWebServiceInstance)server.ServiceInstances.OfType<SPWebServiceInstance>().FirstOrDefault(i => (i.TypeName == "Microsoft SharePoint Foundation Web Application"));
                // For example, server SP01 with role Application gives "SP01 (Application)", or
                // "SP01 (Application, WFE [Online])" when that service instance exists and is
                // online.
                string strValue = string.Format("{0} ({1}", server.DisplayName, server.Role);
                if (webApp != null)
                {
                    strValue += string.Format(", WFE [{0}]", webApp.Status);
                }
                strValue += ")";

                items.Add(new ListItem(strValue, server.Id.ToString()));
            }

            return items;
        }
    }
}

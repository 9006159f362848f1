/*
 * Finds list-displaying web parts under a control and runs a callback for each one.
 * ListViewWebPart and BaseXsltListWebPart go through the same steps: hidden parts are skipped, the
 * part's web is opened from the current site collection (the context web when WebId is empty), and
 * the list and view are found by GUID. These steps run inside TryCatch.RunWithoutException, so a
 * failing part is logged and the loop moves on. DataFormWebPart parts get only their list, and
 * only when the data source is an SPDataSource. The IsInDatabaseMode overloads report grid mode
 * for a part or for a view plus query string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Collections.Specialized;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Prirador.SharePoint.Cross_SiteLookupSelector.Helpers;

namespace Prirador.SharePoint.Cross_SiteLookupSelector.PriradorCustomAction
{
    public static class ListView
    {
        public delegate void DataFormWebPartHandler(DataFormWebPart webpart, SPList list);

        public delegate void ListViewWebPartHandler(ListViewWebPart webpart, SPWeb web, SPList list, SPView view);

        public delegate void XsltListViewWebPartHandler(BaseXsltListWebPart webpart, SPWeb web, SPList list, SPView view);

        /// <summary>
        /// True only when the part's ViewType is Grid.
        /// </summary>
        public static Boolean IsInDatabaseMode(ListViewWebPart webpart)
        {
            return (Microsoft.SharePoint.WebPartPages.ViewType.Grid == webpart.ViewType);
        }

        /// <summary>
        /// Example: "?ShowInGrid=TRUE&amp;View={id}" returns true only when id equals view.ID, and
        /// the ShowInGrid check ignores case. A missing parameter returns false. So does a
        /// malformed View value: it throws in the Guid constructor, and the throw is logged and
        /// swallowed with rta still false.
        /// </summary>
        public static Boolean IsInDatabaseMode(SPView view, NameValueCollection queryString)
        {
            Boolean rta = false;

            string param = queryString["ShowInGrid"];
            if (!string.IsNullOrEmpty(param) && param.Equals("true", StringComparison.InvariantCultureIgnoreCase))
            {
                String viewId = queryString["View"];

                if (!string.IsNullOrEmpty(viewId))
                {
                    TryCatch.RunWithoutException(delegate {
                        Guid id = new Guid(viewId);
                        rta = id.Equals(view.ID);
                    });
                }
            }

            ErrorLogger.TraceError("Prirador ca - IsInDatabaseMode: " + rta.ToString());

            return rta;
        }

        public static void GoToAllListViewWebPart(Control parent, ListViewWebPartHandler handler)
        {
            ErrorLogger.TraceError("prirador ca - GoToAllListViewWebPart ");

            List<ListViewWebPart> webparts = ControlUtilities.GetAllChildControlsForType<ListViewWebPart>(parent);

            ErrorLogger.TraceError("prirador ca - ListViewWebPart count " + webparts.Count);

            for (int x = 0; x < webparts.Count; x++)
            {
                ListViewWebPart webpart = webparts[x];
                RunListViewWebPartHandler(webpart, handler);
            }
        }

        /// <summary>
        /// The web is opened in a using block and disposed when the handler returns, so the handler
        /// must not keep the web, list or view past the call. The context site and web are not
        /// disposed because the context owns them.
        /// </summary>
        private static void RunListViewWebPartHandler(ListViewWebPart  webpart, ListViewWebPartHandler handler)
        {
            TryCatch.RunWithoutException(delegate
             {
                 if (!webpart.Hidden)
                 {
                     SPContext context = SPContext.Current;

                     SPSite site = context.Site;
                     SPWeb web = context.Web;

                     // Empty ids come through as Guid.Empty
                     Guid webId = Guid.Empty.Equals(webpart.WebId) ? web.ID : webpart.WebId;

                     // ListName is parsed as a list GUID and ViewGuid as a view GUID. A part
                     // missing either is skipped silently, and text that is not a GUID throws
                     // FormatException, which TryCatch logs and swallows.
                     if (!string.IsNullOrEmpty(webpart.ListName) && !string.IsNullOrEmpty(webpart.ViewGuid))
                     {
                         // A separate SPWeb is opened even when webId is the context web's ID, so
                         // the handler always receives an instance it can use only inside this
                         // block.
                         using (SPWeb webDeWpt = site.OpenWeb(webId))
                         {
                             SPList list = webDeWpt.Lists[new Guid(webpart.ListName)];
                             SPView view = list.Views[new Guid(webpart.ViewGuid)];

                             handler(webpart, webDeWpt, list, view);
                         }
                     }
                 }
             });
        }

        /// <summary>
        /// Unlike the other two walkers, this has no TryCatch around the handler, so a handler
        /// exception leaves the method and the remaining parts are not visited.
        /// </summary>
        public static void GoToAllDataFormWebPart(Control parent, DataFormWebPartHandler handler)
        {
            List<DataFormWebPart> webparts = ControlUtilities.GetAllChildControlsForType<DataFormWebPart>(parent);

            for (int x = 0; x < webparts.Count; x++)
            {
                DataFormWebPart webpart = webparts[x];
                SPList list = null;

                if (webpart.DataSource is SPDataSource)
                {
                    list = ((SPDataSource)webpart.DataSource).List;
                }

                // Parts whose data source is not an SPDataSource, or whose list is null, are
                // skipped.
                if (list != null)
                {
                    handler(webpart, list);
                }
            }
        }

        public static void GoToAllXsltListViewWebPart(Control parent, XsltListViewWebPartHandler handler)
        {
            ErrorLogger.TraceError("prirador ca - GoToAllXsltListViewWebPart");

            List<BaseXsltListWebPart> webparts = ControlUtilities.GetAllChildControlsForType<BaseXsltListWebPart>(parent);

            ErrorLogger.TraceError("prirador ca - GoToAllXsltListViewWebPart childControlsByType.Count = " + webparts.Count);
            for (int x = 0; x < webparts.Count; x++)
            {
                BaseXsltListWebPart webpart = webparts[x];
                RunXsltListViewWebPartHandler(webpart, handler);
            }
        }

        /// <summary>
        /// Same steps as RunListViewWebPartHandler, except ListId is already a Guid and is compared
        /// with Guid.Empty instead of being parsed from a string.
        /// </summary>
        public static void RunXsltListViewWebPartHandler(BaseXsltListWebPart webpart, XsltListViewWebPartHandler handler)
        {
            ErrorLogger.TraceError("prirador ca - RunXsltListViewWebPartHandler");

            TryCatch.RunWithoutException(delegate
            {
                if (!webpart.Hidden)
                {
                    SPContext context = SPContext.Current;

                    SPSite site = context.Site;
                    SPWeb web = context.Web;

                    // Empty ids come through as Guid.Empty
                    Guid webId = Guid.Empty.Equals(webpart.WebId) ? web.ID : webpart.WebId;

                    if (!Guid.Empty.Equals(webpart.ListId) && !string.IsNullOrEmpty(webpart.ViewGuid))
                    {
                        using (SPWeb webDeWpt = site.OpenWeb(webId))
                        {
                            SPList list = webDeWpt.Lists[webpart.ListId];
                            SPView view = list.Views[new Guid(webpart.ViewGuid)];

                            handler(webpart, webDeWpt, list, view);
                        }
                    }
                }
            });
        }
    }
}

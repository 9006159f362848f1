/*
 * Returns autocomplete suggestions for one list field. A script-callable web method runs a CAML
 * Contains query on that field under elevated privileges. It can drop items the calling user
 * cannot open, and it can keep only values that start with the search text. It then removes
 * duplicate values and sorts the result. The caller's SPContext is captured before elevation, so
 * UserHasItemPermission still tests the original user rather than the elevated account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.Script.Serialization;
using Microsoft.SharePoint;
using System.Resources;
using System.ComponentModel;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.FormExtender
{
    [WebService(Namespace = "http://microsoft.com/webservices/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class VFEAutocomplete : System.Web.Services.WebService
    {

        /// <summary>
        /// Search the field values by string
        /// </summary>
        /// <param name="searchString">Search string</param>
        /// <param name="webUrl">Web url</param>
        /// <param name="listId">Source list Id</param>
        /// <param name="fieldId">Source list field ID</param>
        /// <param name="useAutosuggestion">If false return only values that begin with search string</param>
        /// <param name="showOnlyAllowedItems">If true return only values of items the current user can open</param>
        /// <returns>List of suggestion strings</returns>
        [WebMethod]
        public List<string> SearchValues(string searchString, string webUrl, string listId, string fieldId, string useAutosuggestion, Boolean showOnlyAllowedItems)
        {
            // http://msdn.microsoft.com/en-us/library/microsoft.sharepoint.spsecurity.runwithelevatedprivileges.aspx
            SPContext curContext = SPContext.Current;
            // Filled inside the elevated delegate and returned after it, so values gathered before
            // any exception still reach the caller.
            List<string> displayTextList = new List<string>();            
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                // The site and web are opened again inside the delegate so they carry the elevated
                // identity; both are disposed when their using blocks end.
                using (SPSite oSite = new SPSite(webUrl))
                {
                    using (SPWeb oWeb = oSite.OpenWeb())
                    {
                        try
                        {
                            SPList list = oWeb.Lists[new Guid(listId)];

                            // The field id and search text are XML-escaped before being spliced
                            // into the CAML; Contains returns every item whose field holds the
                            // text anywhere.
                            string queryCaml = "<Where><Contains><FieldRef ID=\"" + System.Security.SecurityElement.Escape(fieldId) + "\" /><Value Type='Text'>" + System.Security.SecurityElement.Escape(searchString) + "</Value></Contains></Where>";

                            SPQuery query = new SPQuery();
                            query.Query = queryCaml;

                            SPListItemCollection items = list.GetItems(query);

                            // Accepts "true" or "false" in any letter case; any other text throws
                            // into the catch below, which here yields an empty list.
                            Boolean useAS = Boolean.Parse(useAutosuggestion);

                            if (items != null && items.Count > 0)
                            {
                                foreach (SPListItem listItem in items)
                                {
                                    if ((!showOnlyAllowedItems) || (UserHasItemPermission(listItem, curContext)))
                                    {
                                        if (!useAS)
                                        {
                                            // Without autosuggestion only prefix matches pass:
                                            // searching "ab" keeps "Abbey" but drops "Cab", which
                                            // the Contains query had returned.
                                            if (listItem[new Guid(fieldId)].ToString().StartsWith(searchString, StringComparison.OrdinalIgnoreCase))
                                            {
                                                // The duplicate check is case-sensitive, so "Abbey"
                                                // and "abbey" are both kept.
                                                if (!displayTextList.Contains(listItem[new Guid(fieldId)].ToString())) displayTextList.Add(listItem[new Guid(fieldId)].ToString());
                                            }
                                        }
                                        else
                                        {
                                            if (!displayTextList.Contains(listItem[new Guid(fieldId)].ToString())) displayTextList.Add(listItem[new Guid(fieldId)].ToString());
                                        }
                                    }
                                };
                            }
                        }
                        catch 
                        {
                          // Returning leaves only the delegate; SearchValues still sorts and
                          // returns whatever was collected.
                          return;
                        }
                    }

                }
            });

            // Orders suggestions alphabetically regardless of case.
            displayTextList.Sort(StringComparer.InvariantCultureIgnoreCase);
            return displayTextList;
        }

        /// <summary>
        /// Returns true if the current user can open the list item
        /// </summary>
        /// <param name="listItem"></param>
        /// <returns></returns>
        internal static bool UserHasItemPermission(SPListItem listItem, SPContext context)
        {
            // Stays false when the web reports no current user, so with filtering on such callers
            // receive no items.
            bool hasPermissions = false;
            SPSecurity.CodeToRunElevated setPermissions = null;
            if (context.Web.CurrentUser != null)
            {
                // The delegate writes to the captured local, which is how the elevated check hands
                // its result back.
                setPermissions = delegate ()
                {
                    // context.Web comes from the caller's request, so CurrentUser is the original
                    // user even while the check runs elevated.
                    if (listItem.DoesUserHavePermissions(context.Web.CurrentUser, SPBasePermissions.Open))
                    {
                        hasPermissions = true;
                    }
                };

                SPSecurity.RunWithElevatedPrivileges(setPermissions);
            }

            return hasPermissions;
        }
    }
}

/*
 * Builds a table of workflow instances for a paged grid, caches it, and restarts or cancels single
 * workflows. The static methods read the WorkflowList and cache key from
 * HttpContext.Current.Items, so they need a live request in which a constructor has already run.
 * On a cache miss or rebind, GetWorkflows walks the source named in the list's Config with
 * elevated rights. It adds one row per workflow in CreateTable's column order and counts statuses
 * on the WorkflowList. FilterDataTable narrows rows by status and records the narrowed count that
 * GetWorkflowsCount returns. RestartWorkflows and TerminateWorkflow change one workflow with
 * unsafe updates allowed.
 */
using System;
using Microsoft.SharePoint;
using System.Data;
using Microsoft.SharePoint.Workflow;
using System.Collections.Generic;
using Microsoft.SharePoint.Utilities;
using Prirador.SharePoint.WorkflowMonitor.Helpers;
using Prirador.SharePoint.Helpers;
using System.Linq;

namespace Prirador.SharePoint.WorkflowMonitor.GridViewHelper
{
    /// <summary>
    /// Static state is kept in the current request's items, so the request's last constructed
    /// DataWorker decides which list and cache key the static methods use.
    /// </summary>
    public class DataWorker
    {
        /// <summary>
        /// Returns an empty string until a constructor has stored a key in this request;
        /// HttpContext.Current must be non-null, or the getter throws NullReferenceException.
        /// </summary>
        private static string CacheKey
        {
            get { return (string)System.Web.HttpContext.Current.Items["WorkflowMonitor.CacheKey"] ?? ""; }
            set { System.Web.HttpContext.Current.Items["WorkflowMonitor.CacheKey"] = value; }
        }
        /// <summary>
        /// -1 means no filter has run yet in this request; FilterDataTable overwrites it with the
        /// filtered row count, and GetWorkflowsCount prefers that value over the cached total.
        /// </summary>
        private static int TotalCount
        {
            get { return (int?)System.Web.HttpContext.Current.Items["WorkflowMonitor.TotalCount"] ?? -1; }
            set { System.Web.HttpContext.Current.Items["WorkflowMonitor.TotalCount"] = value; }
        }

        /// <summary>
        /// Null until the list-taking constructor runs in this request; GetWorkflows checks for
        /// null, but GenerateCacheKey and the Bind methods dereference it directly.
        /// </summary>
        static WorkflowList wfList
        {
            get { return (WorkflowList)System.Web.HttpContext.Current.Items["WorkflowMonitor.List"]; }
            set { System.Web.HttpContext.Current.Items["WorkflowMonitor.List"] = value; }
        }

        /// <summary>
        /// Reuses whatever WorkflowList an earlier constructor stored in this request; with none
        /// stored, GenerateCacheKey reads Config through a null reference and throws
        /// NullReferenceException.
        /// </summary>
        public DataWorker()
        {
            CacheKey = GenerateCacheKey();
        }

        /// <summary>
        /// The list is stored before the key is generated because GenerateCacheKey reads the stored
        /// list's Config; in the other order the key would come from a previously stored list, or
        /// the call would throw.
        /// </summary>
        public DataWorker(WorkflowList list)
        {
            wfList = list;
            CacheKey = GenerateCacheKey();
        }

        public static DataTable GetWorkflows(int maximumRows, int startRowIndex)
        {
            // No WorkflowList yet (unlicensed, OnLoad returns before it makes one): no data, as below.
            if (wfList == null)
                return new DataTable();

            // When ShowWorkflows is false, nothing is read from SharePoint and the cache is left
            // untouched.
            if (wfList.ShowWorkflows)
            {

                // The default sort column is written back to the list, so GetData always gets a
                // column name and later calls keep it.
                if (String.IsNullOrEmpty(wfList.GVSortExpression))
                    wfList.GVSortExpression = "ParentAssociationName";

                // A rebind request bypasses an existing cache entry and forces the full rebuild in
                // the else branch.
                if (CacheHelper.isRecordsCached(CacheKey) && !wfList.IsRebind)
                {
                    // startRowIndex is passed on plus one: 0 becomes 1 and 20 becomes 21.
                    return CacheHelper.GetData(CacheKey, startRowIndex + 1, maximumRows, wfList.SelectedStatus, wfList.GVSortExpression, wfList.GVSortDirection);
                }
                else
                {
                    // The rebuilt table overwrites the cached entry under the same key, and
                    // building it resets the WorkflowList's status counters.
                    DataTable dtTemp = BindBoxesList();
                    CacheHelper.Add(CacheKey, dtTemp);
                    return CacheHelper.GetData(CacheKey, startRowIndex + 1, maximumRows, wfList.SelectedStatus, wfList.GVSortExpression, wfList.GVSortDirection);
                }
            }

            // No data: .NET's ObjectDataSource binds nothing for null, Mono's binds one null row (which the grid's fields cannot read).
            return new DataTable();
        }



        public static int GetWorkflowsCount()
        {
            // Once a filter has run in this request, the filtered count is returned even for later
            // unfiltered calls, because nothing here sets it back to -1.
            if (TotalCount != -1)
            {
                return TotalCount;
            }
            else
            {
                // Without a filter in this request, the count comes from the cached data under the
                // current key.
                return CacheHelper.GetCountRecords(CacheKey);
            }
        }

        /// <summary>
        /// Restarts one workflow instance by id in web gWebId of site. A classic workflow that is
        /// still active or has failed is cancelled first, then started again from its association.
        /// </summary>
        internal static void RestartWorkflows(SPSite site, Guid gWebId, Guid gWfId)
        {
            Extensions.CodeToRunUnsafe function = null;

            using (SPWeb web = site.OpenWeb(gWebId))
            {
                if (function == null)
                {
                    function = delegate
                        {
                            SPWorkflow wf = new SPWorkflow(web, gWfId);
                            // IsFourWorkflow sends a workflow with an empty association id, or one
                            // whose id cannot be read, to WorkflowFourUtility, which handles the
                            // whole restart.
                            if (!IsFourWorkflow(wf))
                            {

                                bool workflowIsFromList = false;

                                //  Site workflows have an empty list ID
                                if (wf.ListId.Equals(Guid.Empty))                            
                                {
                                    // The flag becomes true for an empty list id and selects the
                                    // web-association branch below; a non-empty list id keeps it
                                    // false and selects the list-item branch.
                                    workflowIsFromList = true;                                
                                }

                                // If the parent item is null, just returning.
                                if (wf.ParentItem == null && !workflowIsFromList)
                                {
                                    // A workflow with a list id whose parent item is null is
                                    // neither cancelled nor started.
                                    return;
                                }

                                // The status is read once, before any cancel, so both checks below
                                // test the original status.
                                SPWorkflowStatus statusValue = (SPWorkflowStatus)wf.StatusValue;

                                //  if workflow is in FailedOnStart/InProgress/ErrorOccurred state, it should be canceled first
                                bool workflowIsCanceled = false;
                                // Cancelling sets workflowIsCanceled, which makes the restart
                                // condition true. An InProgress instance is cancelled and then
                                // started again; a status in neither set is left as it is.
                                if (statusValue == SPWorkflowStatus.FailedOnStart || statusValue == SPWorkflowStatus.FailedOnStartRetrying ||
                                    statusValue == SPWorkflowStatus.InProgress || statusValue == SPWorkflowStatus.ErrorOccurred ||
                                    statusValue == SPWorkflowStatus.ErrorOccurredRetrying)
                                {
                                    SPWorkflowManager.CancelWorkflow(wf);
                                    workflowIsCanceled = true;
                                }
                                //  then re-run the workflow

                                if (statusValue == SPWorkflowStatus.Completed || statusValue == SPWorkflowStatus.NotStarted || statusValue == SPWorkflowStatus.StoppedByUser || statusValue == SPWorkflowStatus.Canceled
                                    || workflowIsCanceled)
                                {
                                    //  Restart workflow associated with List
                                    if (!workflowIsFromList)
                                    {
                                        // List, item and association are looked up by the ids
                                        // stored on the old instance, and the new run gets the
                                        // association's stored AssociationData.
                                        SPList list = web.Lists[wf.ListId];
                                        SPListItem item = list.GetItemById(wf.ItemId);
                                        SPWorkflowAssociation workflowAsso = list.WorkflowAssociations[wf.AssociationId];
                                        site.WorkflowManager.StartWorkflow(item, workflowAsso, workflowAsso.AssociationData);
                                    }
                                    else
                                    {
                                        //  Restart workflow associated with Site
                                        SPWorkflowAssociation workflowAsso = web.WorkflowAssociations[wf.AssociationId];
                                        // Site workflows start with a null context, empty
                                        // initiation data and asynchronous run options.
                                        site.WorkflowManager.StartWorkflow((object)null, workflowAsso, String.Empty, SPWorkflowRunOptions.Asynchronous);
                                    }
                                }
                            }
                            else
                            {
                                WorkflowFourUtility.RestartWorkflow(web, gWfId);
                            }
                        };
                }

                // AllowUnsafeUpdates is on only while the delegate runs and is restored
                // afterwards; exceptions are logged and rethrown, and the using block disposes the
                // web either way.
                web.RunUnsafeUpdates(function);
            }
        }

        /// <summary>
        /// Cancels one workflow instance; unlike RestartWorkflows it checks neither the status nor
        /// the parent item first.
        /// </summary>
        internal static void TerminateWorkflow(SPSite site, Guid gWebId, Guid gWfId)
        {
            Extensions.CodeToRunUnsafe function = null;

            using (SPWeb web = site.OpenWeb(gWebId))
            {
                if (function == null)
                {
                    function = delegate
                        {

                            SPWorkflow wf = new SPWorkflow(web, gWfId);
                            // The same IsFourWorkflow test as in RestartWorkflows decides which
                            // cancel call is used.
                            if (IsFourWorkflow(wf))
                            {
                                WorkflowFourUtility.CancelWorkflow(web, gWfId);
                            }
                            else
                            {
                                SPWorkflowManager.CancelWorkflow(wf);
                            }
                        };
                }
                web.RunUnsafeUpdates(function);
            }
        }

        /// <summary>
        /// Builds the full table, then refreshes the list's statistics and sets the button state.
        /// An empty result gets one row with every column null, and the button is disabled.
        /// </summary>
        static DataTable BindBoxesList()
        {
            DataTable dt = GetWorkflows();
            wfList.SetWorkflowStatistics();
            if (dt.Rows.Count == 0)
            {
                // FilterDataTable skips this row because its wfid text is empty.
                dt.Rows.Add(dt.NewRow());
                wfList.SetTermitaneButtonStatus(false);
            }
            else
            {

                wfList.SetTermitaneButtonStatus(true);
            }

            return dt;
        }

        private static string GetSortDirection()
        {
            string sortDirection = String.Empty;
            switch (wfList.GVSortDirection)
            {
                case "DESC":
                    sortDirection = "ASC";
                    break;
                case "ASC":
                    sortDirection = "DESC";
                    break;
            }

            return sortDirection;
        }

        /// <summary>
        /// Site URL and web id are read from SPContext before elevation. Every SharePoint object
        /// used for reading is created inside the elevated delegate, because objects obtained
        /// outside it keep the caller's rights.
        /// </summary>
        static DataTable GetWorkflows()
        {
            DataTable dt = CreateTable();

            string siteUrl = SPContext.Current.Site.Url;
            Guid webGuid = SPContext.Current.Web.ID;

            // Every added row increments these counters through UpdateCounters, so they are zeroed
            // first; otherwise a rebuild would add to the values already on the list.
            wfList.ErrorOccuredCount = 0;
            wfList.InProgressCount = 0;
            wfList.CompletedCount = 0;
            wfList.CanceledCount = 0;
            wfList.FailedOnStartCount = 0;
            wfList.TotalWorkflowCount = 0;

            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate()
            {

                // Backwards compatibility
                if (wfList.Config == null)
                {
                    // A list without Config is handled as Site mode, and the new Config stays on
                    // the list for later calls.
                    wfList.Config = new WPConfig { SourceType = SourceTypeEnum.Site };
                }

                using (SPSite elevatedSite = new SPSite(siteUrl))
                {
                    // Stops SharePoint from redirecting to the access-denied page while webs and
                    // lists are read in this scope.
                    using (new SPSecurity.SuppressAccessDeniedRedirectInScope())
                    {
                        // In SiteCollection mode, a WebId equal to the first fixed GUID lets
                        // ListId choose between every list of every web and the web-level
                        // workflows of every web; any other WebId opens that one web from AllWebs.
                        if (wfList.Config.SourceType == SourceTypeEnum.SiteCollection)
                        {
                            SPWebCollection allwebs = elevatedSite.AllWebs;
                            Guid guid = wfList.Config.WebId;
                            if (guid.Equals(new Guid("7DE1B83E-5684-4099-87C5-F63864761F59")))
                            {
                                Guid id = wfList.Config.ListId;
                                if (id.Equals(new Guid("16F26198-BA95-4B6A-8B2F-6FDC87903341")))
                                {
                                    foreach (SPWeb readWeb in allwebs)
                                    {
                                        // Each web yielded by AllWebs is disposed once its lists
                                        // have been read.
                                        using (readWeb)
                                        {
                                            foreach (SPList list in readWeb.Lists)
                                            {
                                                BindWorkflowsFromList(list, dt);
                                            }
                                        }
                                    }
                                    // This return leaves the elevated delegate and skips the Site
                                    // and List checks below, which a SiteCollection config would
                                    // not match anyway.
                                    return;
                                }

                                id = wfList.Config.ListId;
                                // With the matching WebId but a ListId equal to neither fixed
                                // GUID, nothing is bound and the table stays empty.
                                if (id.Equals(new Guid("B48B97CD-9499-4A0F-9712-1E4A288602B8")))
                                {
                                    foreach (SPWeb eachweb in allwebs)
                                    {
                                        using (eachweb)
                                        {
                                            BindWorkflowsFromWeb(eachweb, dt);
                                        }
                                    }
                                }

                            }
                            else
                            {

                                // For one web, ListId chooses all its lists, its web-level
                                // workflows, or the single list with that id.
                                using (SPWeb web = allwebs[wfList.Config.WebId])
                                {
                                    SPListCollection allLists = web.Lists;

                                    Guid guid2 = wfList.Config.ListId;

                                    if (guid2.Equals(new Guid("16F26198-BA95-4B6A-8B2F-6FDC87903341")))
                                    {
                                        for (int i = 0; i < allLists.Count; i++)
                                        {
                                            SPList list2 = allLists[i];
                                            BindWorkflowsFromList(list2, dt);
                                        }
                                        return;
                                    }

                                    Guid id = wfList.Config.ListId;
                                    if (id.Equals(new Guid("B48B97CD-9499-4A0F-9712-1E4A288602B8")))
                                    {
                                        BindWorkflowsFromWeb(web, dt);
                                    }
                                    else
                                    {
                                        SPList list = allLists[wfList.Config.ListId];
                                        BindWorkflowsFromList(list, dt);
                                    }
                                }
                            }
                        }

                        // Site mode ignores Config.WebId and always reads the page's own web.
                        // ListId then chooses its web-level workflows, all its lists, or one list.
                        if (wfList.Config.SourceType == SourceTypeEnum.Site)
                        {
                            using (SPWeb web = elevatedSite.OpenWeb(webGuid))
                            {
                                Guid guid2 = wfList.Config.ListId;
                                if (guid2.Equals(new Guid("B48B97CD-9499-4A0F-9712-1E4A288602B8")))
                                {
                                    BindWorkflowsFromWeb(web, dt);
                                }
                                else
                                {
                                    SPListCollection allLists = web.Lists;

                                    if (wfList.Config.ListId.Equals(new Guid("16F26198-BA95-4B6A-8B2F-6FDC87903341")))
                                    {
                                        // we trying to get workflows for the all lists in the site
                                        for (int i = 0; i < allLists.Count; i++)
                                        {
                                            SPList list = allLists[i];
                                            BindWorkflowsFromList(list, dt);
                                        }
                                    }
                                    else
                                    {
                                        SPList list = allLists[wfList.Config.ListId];
                                        BindWorkflowsFromList(list, dt);
                                    }
                                }
                            }
                        }

                        // An empty list id: no list was found for list mode (WorkflowsSourceControl.GenerateSource).
                        if (wfList.Config.SourceType == SourceTypeEnum.List && wfList.Config.ListId != Guid.Empty)
                        {
                            // List mode also reads from the page's own web, not from Config.WebId.
                            using (SPWeb web = elevatedSite.OpenWeb(webGuid))
                            {
                                BindWorkflowsFromList(web.Lists[wfList.Config.ListId], dt);
                            }
                        }
                    }
                }
            });

            return dt;
        }


        /// <summary>
        /// The Bind methods fill rows with positional values in exactly this column order, so
        /// adding or moving a column means changing every positional dt.Rows.Add call to match.
        /// </summary>
        private static DataTable CreateTable()
        {
            DataTable dt = new DataTable();

            dt.Columns.Add(new DataColumn("WorkflowUrl"));
            dt.Columns.Add(new DataColumn("InstanceId"));
            dt.Columns.Add(new DataColumn("ParentAssociationName"));
            dt.Columns.Add(new DataColumn("ItemUrl"));
            // Only ItemId and Started are typed. A string item id such as "12" is converted to 12
            // when the row is added, and GUID values are stored as text.
            dt.Columns.Add(new DataColumn("ItemId", typeof(Int32)));
            dt.Columns.Add(new DataColumn("ItemName"));
            dt.Columns.Add(new DataColumn("ListUrl"));
            dt.Columns.Add(new DataColumn("ListId"));
            dt.Columns.Add(new DataColumn("ListTitle"));
            dt.Columns.Add(new DataColumn("Status"));
            dt.Columns.Add(new DataColumn("Started", typeof(DateTime)));
            dt.Columns.Add(new DataColumn("InitiatorUrl"));
            dt.Columns.Add(new DataColumn("InitiatorName"));
            dt.Columns.Add(new DataColumn("WebId"));
            // wfid holds the numeric status id, which FilterDataTable parses back to an int;
            // workflowVersion holds "2010" for rows added in this file.
            dt.Columns.Add(new DataColumn("wfid"));
            dt.Columns.Add(new DataColumn("workflowVersion"));

            return dt;
        }

        /// <summary>
        /// Adds one row per classic workflow on the list, then appends version-4 workflows through
        /// WorkflowFourUtility. A failure on one workflow is logged and that workflow is skipped.
        /// </summary>
        static void BindWorkflowsFromList(SPList list, DataTable dt)
        {
            LogHelper.WriteToLog(String.Concat("Begin processing: ", list.Title, "(", list.ItemCount, ")"));

            // The context web id only decides whether the list title appears alone or prefixed
            // with its web's title.
            Guid webId = SPContext.Current.Web.ID;

            SPWorkflowCollection wfColl = new SPWorkflowCollection(list);
            try
            {
                // The list is skipped when it has no workflow-status field and WorkflowFourUtility
                // reports no workflows on it; an exception during this check also skips the list.
                if (!list.Fields.OfType<SPField>().OfType<SPFieldWorkflowStatus>().Any())
                {
                    if (!WorkflowFourUtility.CheckExistenceWorkflows(list))
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteToLog(ex);
                return;
            }

            // Declared outside the loop, so when the status calls below throw for a workflow, its
            // row reuses the previous workflow's status text and id, or the empty string and -1
            // for the first.
            string wStatus = String.Empty;
            int statusId = -1;

            LogHelper.WriteToLog(list.Title + " wfColl.Count = " + wfColl.Count);

            foreach (SPWorkflow wf in wfColl)
            {
                try
                {
                    // Make it work for both dev environments, check compatibility with sp2010 public RTM
                    Type type = typeof(SPWorkflow);
                    object[] args = new object[0];
                    // Calls SPWorkflow's non-public GetIStatusAsHtml and GetIStatus(0) by
                    // reflection; if either member is missing, the exception is only logged.
                    string statusHtml = (string)type.InvokeMember("GetIStatusAsHtml", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, wf, args);
                    statusId = (int)type.InvokeMember("GetIStatus", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, wf, new object[] { 0 });

                    wStatus = statusHtml;
                }
                catch (Exception ex)
                {
                    LogHelper.WriteToLog(ex);
                }

                try
                {
                    // The status page link is the association's StatusUrl under the web, with the
                    // list id and instance id in braces in the query string.
                    string wfUrl = String.Concat(wf.ParentWeb.Url, "/", wf.ParentAssociation.StatusUrl, "?List={", wf.ListId, "}&WorkflowInstanceID={", wf.InstanceId, "}");
                    string listUrl = wf.ParentWeb.Url + "/" + wf.ParentList.DefaultView.Url;
                    string itemUrl = String.Concat(wf.ParentWeb.Url, "/", wf.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url, "?ID=", wf.ItemId);
                    // The user page link uses the fixed _layouts/15 path and the author's user id.
                    string initiatorUrl = wf.ParentWeb.Url + "/_layouts/15/userdisp.aspx?ID=" + wf.AuthorUser.ID.ToString();

                    string itemName = String.Empty;
                    // itemId stays DBNull when there is no readable parent item, leaving the typed
                    // ItemId column empty.
                    object itemId = DBNull.Value;
                    Guid webGuid = wf.ParentWeb.ID;

                    // If ParentItem throws, the row still gets added, with the localized
                    // deleted_item name and no item link. An empty item name becomes the localized
                    // notitle text.
                    try
                    {
                        if (wf.ParentItem != null)
                        {
                            itemName = wf.ParentItem.Name;
                            itemId = wf.ItemId.ToString();

                            if (String.IsNullOrEmpty(itemName))
                                itemName = ResourceHelper.GetLocalizedString("notitle");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.WriteToLog(ex);
                        itemName = ResourceHelper.GetLocalizedString("deleted_item");
                        itemUrl = String.Empty;
                    }

                    try
                    {
                        // A list in the page's web shows only its title; a list in another web
                        // shows web title and list title joined by a slash, such as
                        // Projects/Tasks.
                        string cWeb = webGuid.Equals(webId) ? wf.ParentList.Title : String.Format("{0}/{1}", wf.ParentWeb.Title, wf.ParentList.Title);

                        dt.Rows.Add(
                            wfUrl
                            , wf.InstanceId
                            , wf.ParentAssociation.Name
                            , itemUrl
                            , itemId
                            , itemName
                            , listUrl
                            , wf.ListId
                            , cWeb
                            , wStatus
                            , wf.Created.ToLocalTime()
                            , initiatorUrl
                            , wf.AuthorUser.Name
                            , webGuid.ToString()
                            , statusId
                            , "2010"
                            );

                        // Counters move only after the row was added, so a skipped workflow
                        // appears neither in the table nor in the statistics.
                        UpdateCounters(statusId);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.WriteToLog(ex);
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures while building the links or reading the parent web, list or
                    // author, so the loop goes on with the next workflow.
                    LogHelper.WriteToLog(ex);
                }
            }

            // Version-4 workflows are appended after the classic ones.
            if (WorkflowFourUtility.CheckExistenceWorkflows(list))
            {
                WorkflowFourUtility.BindListWorkflow(list, dt);
            }
        }

        /// <summary>
        /// Adds a web's web-level workflows the same way BindWorkflowsFromList adds a list's, with
        /// no item, and with the web's URL and title in the list columns.
        /// </summary>
        static void BindWorkflowsFromWeb(SPWeb web, DataTable dt)
        {
            Guid webId = SPContext.Current.Web.ID;
            SPWorkflowCollection wfColl = new SPWorkflowCollection(web);

            // Returns early only when the web has no classic workflows and WorkflowFourUtility
            // reports none either.
            if (wfColl.Count == 0 && !WorkflowFourUtility.CheckExistenceWorkflows(web))
                return;

            string wStatus = String.Empty;
            // Starts at 0, which UpdateCounters counts only in the total. As in
            // BindWorkflowsFromList, a failed status call reuses the previous workflow's values.
            Int32 statusId = 0;
            foreach (SPWorkflow wf in wfColl)
            {
                try
                {
                    // Make it work for both dev environments, check compatibility with sp2010 public RTM

                    Type type = typeof(SPWorkflow);
                    object[] args = new object[0];
                    string statusHtml = (string)type.InvokeMember("GetIStatusAsHtml", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, wf, args);
                    statusId = (int)type.InvokeMember("GetIStatus", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, wf, new object[] { 0 });
                    wStatus = statusHtml;
                }
                catch (Exception ex)
                {
                    LogHelper.WriteToLog(ex);
                }
                try
                {
                    // Web-level workflows link to WrkStat.aspx under _layouts/15 with only the
                    // instance id.
                    string wfUrl = String.Concat(wf.ParentWeb.Url, "/_layouts/15/WrkStat.aspx?WorkflowInstanceID={", wf.InstanceId, "}");
                    string listUrl = wf.ParentWeb.Url;
                    string itemUrl = String.Empty;
                    string initiatorUrl = wf.ParentWeb.Url + "/_layouts/15/userdisp.aspx?ID=" + wf.AuthorUser.ID.ToString();

                    string itemName = String.Empty;
                    // For web workflows ItemId holds 0, not DBNull.
                    int itemId = 0;
                    Guid webGuid = wf.ParentWeb.ID;

                    try
                    {
                        string cweb = wf.ParentWeb.Title;
                        dt.Rows.Add(
                            wfUrl
                            , wf.InstanceId
                            , wf.ParentAssociation.Name
                            , itemUrl
                            , itemId
                            , itemName
                            , listUrl
                            , wf.ListId
                            , cweb
                            , wStatus
                            , wf.Created.ToLocalTime()
                            , initiatorUrl
                            , wf.AuthorUser.Name
                            , webGuid.ToString()
                            , statusId
                            , "2010"
                            );

                        UpdateCounters(statusId);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.WriteToLog(ex);
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.WriteToLog(ex);
                }
            }

            // Now check for workflows of WF version 4
            if (WorkflowFourUtility.CheckExistenceWorkflows(web))
            {
                WorkflowFourUtility.BindSiteWorkflows(web, dt);
            }
        }

        /// <summary>
        /// True once the table holds Limit rows or more; with a Limit of 0 or less, the first
        /// imported row already meets it.
        /// </summary>
        private static bool IsExceededLimit(DataTable dt)
        {
            if (dt.Rows.Count >= wfList.Limit) return true;

            return false;
        }
        /// <summary>
        /// Maps a filter to the set of status ids it accepts; any filter value outside the listed
        /// cases accepts nothing. The single-status filters use the same id sets as UpdateCounters'
        /// buckets, and id 3 passes both AllRunning and ErrorOccured.
        /// </summary>
        private static bool WorkflowStatusInFilter(WorkflowFilterStatus filterStatus, int statusId)
        {

            bool filterIsOk = false;
            switch (filterStatus)
            {
                case WorkflowFilterStatus.All:
                    filterIsOk = true;
                    break;
                case WorkflowFilterStatus.AllCompleted:
                    filterIsOk = statusId == 5 || statusId == 4;
                    break;
                case WorkflowFilterStatus.AllRunning:
                    filterIsOk = statusId == 2 || statusId == 3;
                    break;
                case WorkflowFilterStatus.InProgress:
                    filterIsOk = statusId == 2;
                    break;
                case WorkflowFilterStatus.ErrorOccured:
                    filterIsOk = statusId == 3 || statusId == 7;
                    break;
                case WorkflowFilterStatus.Completed:
                    filterIsOk = statusId == 5;
                    break;
                case WorkflowFilterStatus.Canceled:
                    filterIsOk = statusId == 4 || statusId == 15;
                    break;
                case WorkflowFilterStatus.FailedOnStart:
                    filterIsOk = statusId == 1 || statusId == 6;
                    break;
            }

            return filterIsOk;
        }

        /// <summary>
        /// Adds one to the bucket for statusId and always to TotalWorkflowCount. For example, 6
        /// raises FailedOnStartCount and the total, while 0 or -1 raise only the total.
        /// </summary>
        internal static void UpdateCounters(int statusId)
        {

            switch (statusId)
            {
                case 1:
                case 6:
                    wfList.FailedOnStartCount++;
                    break;
                case 2:
                    wfList.InProgressCount++;
                    break;
                case 3:
                case 7:
                    wfList.ErrorOccuredCount++;
                    break;
                case 4:
                case 15:
                    wfList.CanceledCount++;
                    break;
                case 5:
                    wfList.CompletedCount++;
                    break;
            }

            wfList.TotalWorkflowCount++;
        }

        /// <summary>
        /// A workflow whose association id cannot be read is treated like one with an empty id
        /// instead of failing the call.
        /// </summary>
        private static bool IsFourWorkflow(SPWorkflow wf)
        {
            bool isFourWorkflow = false;
            try
            {
                if (wf.AssociationId.Equals(Guid.Empty))
                {
                    isFourWorkflow = true;
                }
            }
            catch
            {
                isFourWorkflow = true;
            }

            return isFourWorkflow;
        }

        /// <summary>
        /// Generates cache key based on context: for site or for list
        /// </summary>
        /// <returns>Cache key</returns>
        internal static string GenerateCacheKey()
        {
           
            // With Config, the key is "WorkflowMonitor" followed by the list id and the page's web
            // id, so monitors on the same web with the same list id share one cache entry.
            string listGuid = String.Empty;

            //if we have config, we show monitor for list/site. Otherwise it is for site
            if (wfList.Config != null)
            {               
                // An empty ListId formats as a non-empty GUID string, so whenever Config exists
                // the key depends on the list ID and the current web.
                listGuid = wfList.Config.ListId.ToString() + SPContext.Current.Web.ID.ToString();
            }

            if (!String.IsNullOrEmpty(listGuid))
            {
                return "WorkflowMonitor" + listGuid;
            }
            else
            {
                // Reached only when Config is null; the key then ends with the text that
                // SPContext.Current.Web.ToString() returns.
                return "WorkflowMonitor" + SPContext.Current.Web.ToString();
            }
        }

        /// <summary>
        /// Copies rows whose status passes the named filter into a new table with the same columns,
        /// stops at the list's Limit, and records the copied count for GetWorkflowsCount.
        /// </summary>
        internal static DataTable FilterDataTable(DataTable dtble, string status)
        {
            // status must be an exact WorkflowFilterStatus name; Enum.Parse throws
            // ArgumentException for any other non-null text, including an empty string.
            WorkflowFilterStatus filterStatus = (WorkflowFilterStatus)Enum.Parse(typeof(WorkflowFilterStatus), status);
            DataTable dt = CreateTable();

            foreach (DataRow row in dtble.Rows)
            {             
                // Rows without a status id, such as the null row BindBoxesList adds to an empty
                // table, are skipped; any other non-numeric text makes int.Parse throw.
                if (!String.IsNullOrEmpty(row["wfid"].ToString()))
                {
                    int statusId = int.Parse(row["wfid"].ToString());

                    if (WorkflowStatusInFilter(filterStatus, statusId))
                    {
                        dt.ImportRow(row);

                        // The check follows each import, so with Limit 100 the loop stops right
                        // after the 100th accepted row, and later matches are neither copied nor
                        // counted.
                        if (IsExceededLimit(dt))
                            break;
                    }
                }                        
            }

            // This is the capped count, and it stays in the request for every later
            // GetWorkflowsCount call.
            TotalCount = dt.Rows.Count;
            return dt;
        }
    }
}

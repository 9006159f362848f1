/*
 * Drives SharePoint 2013 workflows through a WorkflowServicesManager, which each method builds
 * fresh from a web before taking the subscription or instance service from it. Callers can test
 * whether a web or list has workflows, list a list's subscriptions for a picker, start a
 * subscription on items or on a web, cancel or restart one instance, and fill a DataTable with one
 * row per instance. The two ExecuteAutoterminate overloads walk instances, count each status into
 * a ReportStatusCounter, and terminate those that have stayed started or in a failed state longer
 * than a given number of minutes. The list-level walks page through items ten at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowServices;
using Prirador.SharePoint.Helpers;
using Prirador.SharePoint.WorkflowMonitor.GridViewHelper;

namespace Prirador.SharePoint.WorkflowMonitor.Helpers
{
    static class WorkflowFourUtility
    {
        /// <summary>
        /// Instance property that holds the item ID the workflow started on. RestartWorkflow treats
        /// the value "-1" as a site workflow with no item.
        /// </summary>
        internal const string ItemIdPropertyName = "Microsoft.SharePoint.ActivationProperties.ItemId";


        /// <summary>
        /// True only if the web has at least one workflow instance, of any status; a null web gives
        /// false.
        /// </summary>
        internal static bool CheckExistenceWorkflows(SPWeb web)
        {
            bool isExist = false;
            if (web != null)
            {
                WorkflowServicesManager wsm = new WorkflowServicesManager(web);
                if (wsm != null)
                {
                     WorkflowInstanceService wc = wsm.GetWorkflowInstanceService();
                     if (wc != null)
                     {
                         isExist = wc.EnumerateInstancesForSite().Count() > 0 ;
                     }
                }
            }
            return isExist;
        }



        /// <summary>
        /// True if at least one subscription is attached to the list. This counts subscriptions,
        /// not instances as the web overload does. A null list or parent web gives false.
        /// </summary>
        internal static bool CheckExistenceWorkflows(SPList list)
        {
            bool isExist = false;
            if (list != null)
            {
                if (list.ParentWeb != null)
                {
                    WorkflowServicesManager wsm = new WorkflowServicesManager(list.ParentWeb);
                    if (wsm != null)
                    {
                        WorkflowSubscriptionService ws = wsm.GetWorkflowSubscriptionService();
                        if (ws != null)
                        {
                            isExist = ws.EnumerateSubscriptionsByList(list.ID).Count > 0;
                        }
                    }
                }
            }
            return isExist;
        }

        /// <summary>
        /// Starts the subscription on every item in the collection. Null items or an empty ID throw
        /// ArgumentNullException, and a malformed ID throws FormatException from the Guid
        /// constructor. An unknown subscription makes the call return quietly. The site and web are
        /// opened from the parent web URL and disposed at the end.
        /// </summary>
        internal static void RunWorkflow(SPListItemCollection items, string subscriptionId, IDictionary<string, object> inputParameters)
        {
            if (items == null || string.IsNullOrEmpty(subscriptionId))
                throw new ArgumentNullException("List or Subscription ID");
            using (SPSite site = new SPSite(items.List.ParentWeb.Url))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    WorkflowServicesManager wsm = new WorkflowServicesManager(web);
                    WorkflowSubscriptionService ws = wsm.GetWorkflowSubscriptionService();
                    WorkflowInstanceService wc = wsm.GetWorkflowInstanceService();
                    WorkflowSubscription subscription = ws.GetSubscription(new Guid(subscriptionId));
                    if (subscription == null)
                        return;
                    foreach (SPListItem item in items)
                    {
                        // A failure on one item is swallowed, so the loop goes on to the next.
                        // Each item gets its own copy of inputParameters.
                        try
                        {
                            Dictionary<string, object> cloneDic = new Dictionary<string, object>(inputParameters);
                            wc.StartWorkflowOnListItem(subscription, item.ID, cloneDic);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts the subscription on one item, using the item's own web. The start always receives
        /// an empty dictionary, so inputParameters is never read and the null passed by
        /// RestartWorkflow never reaches the service.
        /// </summary>
        internal static void RunWorkflow(SPListItem item, string subscriptionId, IDictionary<string, object> inputParameters)
        {
            if (item == null || string.IsNullOrEmpty(subscriptionId))
                throw new ArgumentNullException("List or Subscription ID");

            WorkflowServicesManager wsm = new WorkflowServicesManager(item.ParentList.ParentWeb);
            WorkflowSubscriptionService ws = wsm.GetWorkflowSubscriptionService();
            WorkflowInstanceService wc = wsm.GetWorkflowInstanceService();
            WorkflowSubscription subscription = ws.GetSubscription(new Guid(subscriptionId));
            if (subscription == null)
                return;
            wc.StartWorkflowOnListItem(subscription, item.ID, new Dictionary<string, object>());
        }

        /// <summary>
        /// Starts the subscription as a site workflow on the given web, with no input parameters.
        /// </summary>
        internal static void RunWorkflow(SPWeb web, string subscriptionId)
        {
            WorkflowServicesManager wsm = new WorkflowServicesManager(web);
            WorkflowSubscriptionService ws = wsm.GetWorkflowSubscriptionService();
            WorkflowSubscription subscription = ws.GetSubscription(new Guid(subscriptionId));
            WorkflowInstanceService wc = wsm.GetWorkflowInstanceService();
            wc.StartWorkflow(subscription, new Dictionary<string, object>());
        }

        /// <summary>
        /// Adds one row for each workflow instance on the site, whatever its status, after fetching
        /// that instance's subscription for WorkflowProperty. Returns without touching dt when
        /// there are no instances.
        /// </summary>
        internal static void BindSiteWorkflows(SPWeb web, DataTable dt)
        {
            WorkflowServicesManager wsm = new WorkflowServicesManager(web);
            WorkflowInstanceService wc = wsm.GetWorkflowInstanceService();
            WorkflowSubscriptionService ws = wsm.GetWorkflowSubscriptionService();
            WorkflowInstanceCollection wfCollection = wc.EnumerateInstancesForSite();
            if (wfCollection.Count == 0)
                return;

            foreach (WorkflowInstance wf in wfCollection)
            {
                WorkflowSubscription subscription = ws.GetSubscription(wf.WorkflowSubscriptionId);
                WorkflowProperty wp = new WorkflowProperty(web, wf, subscription);
                AddToTable(dt, wp);
            }
        }

        /// <summary>
        /// Fills dt with the instances found on the list's items. If the list has no subscriptions,
        /// it returns at once without reading any items.
        /// </summary>
        internal static void BindListWorkflow(SPList list, DataTable dt)
        {
            using (SPSite site = new SPSite(list.ParentWeb.Url))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    WorkflowServicesManager wsm = new WorkflowServicesManager(web);
                    WorkflowInstanceService wc = wsm.GetWorkflowInstanceService();
                    WorkflowSubscriptionService ws = wsm.GetWorkflowSubscriptionService();
                    if (ws.EnumerateSubscriptionsByList(list.ID).Count == 0)
                        return;
                    // Items are read ten per page with only ID and Title. RecursiveAll returns
                    // folders as well as the items inside them, so both are checked for instances.
                    SPQuery query = new SPQuery();
                    query.RowLimit = 10;
                    query.ViewFields = "<FieldRef Name=\"ID\"/><FieldRef Name=\"Title\"/>";
                    query.ViewAttributes = "Scope=\"RecursiveAll\"";

                    do
                    {
                        SPListItemCollection items = list.GetItems(query);
                        foreach (SPListItem item in items)
                        {
                            WorkflowInstanceCollection wfCollection = wc.EnumerateInstancesForListItem(list.ID,
                                int.Parse(item["ID"].ToString()));
                            if (wfCollection.Count == 0)
                                continue;
                            foreach (WorkflowInstance wf in wfCollection)
                            {
                                WorkflowSubscription subscription = ws.GetSubscription(wf.WorkflowSubscriptionId);
                                WorkflowProperty wp = new WorkflowProperty(item, wf, subscription);
                                AddToTable(dt, wp);
                            }
                        }
                        // Each page's position token is fed back to fetch the next page. The token
                        // is null after the last page, which ends the loop.
                        query.ListItemCollectionPosition = items.ListItemCollectionPosition;
                    } while (query.ListItemCollectionPosition != null);
                }
            }
        }

        /// <summary>
        /// Terminates the instance if it is still running, then starts a new instance of the same
        /// subscription on the same target. Example: ItemId "12", with ContextListId naming a list,
        /// loads item 12 from that list and starts the subscription on it; "-1" starts it as a site
        /// workflow on the web. An unknown instance ID makes the method return after the cancel
        /// attempt.
        /// </summary>
        internal static void RestartWorkflow(SPWeb web, Guid gWfId)
        {
            CancelWorkflow(web, gWfId);
            WorkflowServicesManager wsm = new WorkflowServicesManager(web);
            WorkflowInstanceService wc = wsm.GetWorkflowInstanceService();
            WorkflowInstance wf = wc.GetInstance(gWfId);
            if (wf == null)
                return;

            if (wf.Properties[ItemIdPropertyName].ToString() != "-1")
            {
                int itemId = int.Parse(wf.Properties[ItemIdPropertyName].ToString());
                Guid listId = new Guid(wf.Properties["Microsoft.SharePoint.ActivationProperties.ContextListId"]);
                SPListItem item = web.Lists[listId].GetItemById(itemId);
                RunWorkflow(item, wf.WorkflowSubscriptionId.ToString(), null);
            }
            else
            {
                RunWorkflow(web, wf.WorkflowSubscriptionId.ToString());
            }
            wsm.GetWorkflowSubscriptionService();
        }

        /// <summary>
        /// Terminates the instance only when IsRunningWorkflow finds it has not reached a canceled,
        /// completed or terminated state. An unknown ID does nothing.
        /// </summary>
        internal static void CancelWorkflow(SPWeb web, Guid gWfId)
        {
            WorkflowServicesManager wsm = new WorkflowServicesManager(web);
            WorkflowInstanceService wc = wsm.GetWorkflowInstanceService();
            WorkflowInstance wf = wc.GetInstance(gWfId);
            if (wf == null)
                return;

            WorkflowSubscriptionService ws = wsm.GetWorkflowSubscriptionService();
            WorkflowSubscription ws2 = ws.GetSubscription(wf.WorkflowSubscriptionId);
            if (IsRunningWorkflow(wf))
            {
                wc.TerminateWorkflow(wf);
            }
        }

        /// <summary>
        /// Each subscription on the list becomes a ListItem, with its name as the text and its ID
        /// string as the value. That value is the form RunWorkflow's subscriptionId expects.
        /// </summary>
        internal static ListItem[] GetSubscriptions(SPList list)
        {
            List<ListItem> lst = new List<ListItem>();
            WorkflowServicesManager wsm = new WorkflowServicesManager(list.ParentWeb);
            WorkflowSubscriptionService subscriptionService = wsm.GetWorkflowSubscriptionService();
            WorkflowSubscriptionCollection subCollection = subscriptionService.EnumerateSubscriptionsByList(list.ID);
            foreach (WorkflowSubscription item in subCollection)
            {
                lst.Add(new ListItem(item.Name, item.Id.ToString()));
            }
            return lst.ToArray();
        }

        /// <summary>
        /// Walks every instance on the site and counts each one into reportStatusCounter, when one
        /// is given, before any termination, so the report shows statuses as they were found. An
        /// interval of -1 turns its rule off. Otherwise ages are measured in minutes since
        /// creation, against local time.
        /// </summary>
        internal static void ExecuteAutoterminate(SPWeb innerWeb, ReportStatusCounter reportStatusCounter, double notRespondInterval, double errorOccuredInterval)
        {
            WorkflowServicesManager wsm = new WorkflowServicesManager(innerWeb);
            WorkflowInstanceService wc = wsm.GetWorkflowInstanceService();
            WorkflowInstanceCollection wfCollection = wc.EnumerateInstancesForSite();
            foreach (WorkflowInstance wfInstance in wfCollection)
            {
                WorkflowProperty wp = new WorkflowProperty(innerWeb, wfInstance, null);

                if(reportStatusCounter != null)
                    reportStatusCounter.UpdateCounters(wp.StatusId);

                //Terminate workflows that running long
                if (wfInstance.Status.Equals(WorkflowStatus.Started) && notRespondInterval != -1)
                {
                    // Example: with notRespondInterval 60, an instance started 90 minutes ago
                    // gives x = 90, and 90 >= 60, so it is terminated; at 45 minutes it is kept.
                    double x = DateTime.Now.Subtract(wfInstance.InstanceCreated.ToLocalTime()).TotalMinutes;
                    if (x.CompareTo(notRespondInterval) >= 0)
                    {
                        wc.TerminateWorkflow(wfInstance);
                    }
                }
                
                //Terminate workflows that has error
                if (wfInstance.Status.Equals(WorkflowStatus.Suspended) ||
                    wfInstance.Status.Equals(WorkflowStatus.NotSpecified) ||
                    wfInstance.Status.Equals(WorkflowStatus.Invalid))
                {
                    // Suspended, NotSpecified and Invalid share errorOccuredInterval. Started is
                    // not among them, so each instance meets at most one of the two rules.
                    if (errorOccuredInterval != -1)
                    {
                        double x = DateTime.Now.Subtract(wfInstance.InstanceCreated.ToLocalTime()).TotalMinutes;
                        if (x.CompareTo(errorOccuredInterval) >= 0)
                            wc.TerminateWorkflow(wfInstance);
                    }
                }
            }
        }


        /// <summary>
        /// Applies the same rules as the web overload, but only to instances on this list's items,
        /// found by paging ten items at a time. Returns at once if the list has no subscriptions.
        /// </summary>
        internal static void ExecuteAutoterminate(SPList list, ReportStatusCounter reportStatusCounter, double notRespondInterval, double errorOccuredInterval)
        {
            using (SPSite site = new SPSite(list.ParentWeb.Url))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    WorkflowServicesManager wsm = new WorkflowServicesManager(web);
                    WorkflowInstanceService wc = wsm.GetWorkflowInstanceService();
                    WorkflowSubscriptionService ws = wsm.GetWorkflowSubscriptionService();
                    if (ws.EnumerateSubscriptionsByList(list.ID).Count == 0)
                        return;

                    SPQuery query = new SPQuery();
                    query.RowLimit = 10;
                    query.ViewFields = "<FieldRef Name=\"ID\"/><FieldRef Name=\"Title\"/>";
                    // Recursive visits the items inside folders but, unlike RecursiveAll in
                    // BindListWorkflow, not the folders themselves.
                    query.ViewAttributes = "Scope=\"Recursive\"";

                    do
                    {
                        SPListItemCollection items = list.GetItems(query);
                        foreach (SPListItem item in items)
                        {
                            WorkflowInstanceCollection wfCollection = wc.EnumerateInstancesForListItem(list.ID,
                                                    int.Parse(item["ID"].ToString()));
                            if (wfCollection.Count == 0)
                                continue;

                            foreach (WorkflowInstance wfInstance in wfCollection)
                            {
                                // The status id used for counting comes from WorkflowProperty, not
                                // from wfInstance.Status directly.
                                WorkflowProperty wp = new WorkflowProperty(item, wfInstance, null);

                                if (reportStatusCounter != null)
                                    reportStatusCounter.UpdateCounters(wp.StatusId);

                                //Terminate workflows that running long
                                if (wfInstance.Status.Equals(WorkflowStatus.Started) && notRespondInterval != -1)
                                {
                                    double x = DateTime.Now.Subtract(wfInstance.InstanceCreated.ToLocalTime()).TotalMinutes;
                                    if (x.CompareTo(notRespondInterval) >= 0)
                                    {
                                        wc.TerminateWorkflow(wfInstance);
                                    }
                                }

                                //Terminate workflows that has error
                                if (wfInstance.Status.Equals(WorkflowStatus.Suspended) ||
                                    wfInstance.Status.Equals(WorkflowStatus.NotSpecified) ||
                                    wfInstance.Status.Equals(WorkflowStatus.Invalid))
                                {
                                    if (errorOccuredInterval != -1)
                                    {
                                        double x = DateTime.Now.Subtract(wfInstance.InstanceCreated.ToLocalTime()).TotalMinutes;
                                        if (x.CompareTo(errorOccuredInterval) >= 0)
                                            wc.TerminateWorkflow(wfInstance);
                                    }
                                }
                            }
                        }
                        query.ListItemCollectionPosition = items.ListItemCollectionPosition;
                    } while (query.ListItemCollectionPosition != null);
                }
            }
        }

        /// <summary>
        /// Values are positional, so dt must already have 16 columns in this order; the last one is
        /// the fixed version text "2013". Each added row also updates DataWorker's counters for its
        /// status id. A null wp adds nothing.
        /// </summary>
        private static void AddToTable(DataTable dt, WorkflowProperty wp)
        {
            if (wp != null)
            {
                dt.Rows.Add(new object[]
                {
                  wp.Url,
                  wp.Id,
                  wp.Name,
                  wp.ItemUrl,
                  wp.ItemId,
                  wp.ItemName,
                  wp.ListUrl,
                  wp.ListId,
                  wp.ListTitle,
                  wp.Status,
                  wp.Created,
                  wp.InitiatorUrl,
                  wp.InitiatorName,
                  wp.WebId,
                  wp.StatusId,
                  "2013"
                });
                DataWorker.UpdateCounters(wp.StatusId);
            }
        }

        /// <summary>
        /// Any status other than Canceled, Completed or Terminated counts as running, so Started
        /// and Suspended instances can both be terminated.
        /// </summary>
        private static bool IsRunningWorkflow(WorkflowInstance wf)
        {
            return (!wf.Status.Equals(WorkflowStatus.Canceled)) && (!wf.Status.Equals(WorkflowStatus.Completed)) && (!wf.Status.Equals(WorkflowStatus.Terminated));
        }
    }
}

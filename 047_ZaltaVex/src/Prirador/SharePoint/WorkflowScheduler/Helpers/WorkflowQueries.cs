/*
 * Answers questions about the workflows attached to a SharePoint list or site by asking the
 * platform's workflow services. Each method creates its own WorkflowServicesManager for the
 * relevant web, takes the subscription, instance or deployment service it needs, and returns
 * either a yes/no answer or the subscriptions as ListItem name/id pairs for web controls. No state
 * is kept between calls, so the methods can be called in any order. GetFormFieldForSubscription
 * goes one step further and follows a subscription to its workflow definition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowServices;

namespace Prirador.SharePoint.WorkflowScheduler.Helpers
{
    /// <summary>
    /// Set of methods for SP WorkflowSubscription support
    /// </summary>
    internal static class WorkflowQueries
    {
        /// <summary>
        /// Determining - list workflows are associated with.
        /// </summary>
        internal static bool HasListSubscriptions(SPList list)
        {
            // The null check has to come first, because the next line reads list.ParentWeb.
            ArgumentChecks.ThrowIfNull(list, "SPList");
            WorkflowServicesManager manager = new WorkflowServicesManager(list.ParentWeb);
            WorkflowSubscriptionService subscriptionService = manager.GetWorkflowSubscriptionService();
            // True when the list's ID has at least one subscription; a list with none gives false
            // rather than an error.
            return subscriptionService.EnumerateSubscriptionsByList(list.ID).Count > 0;
        }

        /// <summary>
        /// Determining - site workflows are initialized for
        /// </summary>
        internal static bool HasWebInstances(SPWeb web)
        {
            ArgumentChecks.ThrowIfNull(web, "SPWeb");
            WorkflowServicesManager manager = new WorkflowServicesManager(web);
            WorkflowInstanceService instanceService = manager.GetWorkflowInstanceService();
            // Count() enumerates every site workflow instance just to compare the total with zero.
            return (instanceService.EnumerateInstancesForSite().Count() > 0);
        }

        /// <summary>
        /// Determining - the workflow services are connected for the site
        /// </summary>
        internal static bool IsServicesConnected(SPWeb web)
        {
            ArgumentChecks.ThrowIfNull(web, "SPWeb");
            // Any exception from building the manager or reading IsConnected is swallowed, so a
            // failure reads as "not connected" instead of reaching the caller.
            bool connected = false;
            try
            {
                WorkflowServicesManager manager = new WorkflowServicesManager(web);
                connected = manager.IsConnected;
            }
            catch (Exception)
            {
            }
            return connected;
        }

        /// <summary>
        /// Geting list of assosiated workflows by list
        /// </summary>
        internal static List<ListItem> GetListSubscriptionItems(SPList list)
        {
            ArgumentChecks.ThrowIfNull(list, "SPList");
            var items = new List<ListItem>();
            WorkflowServicesManager manager = new WorkflowServicesManager(list.ParentWeb);
            WorkflowSubscriptionService subscriptionService = manager.GetWorkflowSubscriptionService();

            WorkflowSubscriptionCollection subscriptions = subscriptionService.EnumerateSubscriptionsByList(list.ID);
            foreach (WorkflowSubscription subscription in subscriptions)
            {
                // Text is the subscription name and Value is its Guid as a string, the form that
                // GetFormFieldForSubscription takes back and turns into a Guid.
                items.Add(new ListItem(subscription.Name, subscription.Id.ToString()));
            }
            return items;
        }

        /// <summary>
        /// Geting list of assosiated workflows by site
        /// </summary>
        internal static List<ListItem> GetWebSubscriptionItems(SPWeb web)
        {
            ArgumentChecks.ThrowIfNull(web, "SPWeb");
            var items = new List<ListItem>();
            WorkflowServicesManager manager = new WorkflowServicesManager(web);
            WorkflowSubscriptionService subscriptionService = manager.GetWorkflowSubscriptionService();

            // The web's own ID is used as the event source, so this lists the site's workflow
            // subscriptions, not those of any list.
            WorkflowSubscriptionCollection subscriptions = subscriptionService.EnumerateSubscriptionsByEventSource(web.ID);
            foreach (WorkflowSubscription subscription in subscriptions)
            {
                items.Add(new ListItem(subscription.Name, subscription.Id.ToString()));
            }
            return items;
        }

        /// <summary>
        /// Geting form field of the workflow definition for workflow subscription
        /// </summary>
        internal static string GetFormFieldForSubscription(SPWeb web, string subscriptionId)
        {
            ArgumentChecks.ThrowIfNull(web, "SPList");
            ArgumentChecks.ThrowIfNullOrEmpty(subscriptionId, "subsID");
            // Stays empty when either the subscription or its definition is not found, so callers
            // get "" instead of null.
            string formField = string.Empty;
            WorkflowServicesManager manager = new WorkflowServicesManager(web);
            WorkflowSubscriptionService subscriptionService = manager.GetWorkflowSubscriptionService();
            // new Guid throws FormatException when subscriptionId is not in GUID form; only null
            // or empty input is stopped by the check above.
            WorkflowSubscription subscription = subscriptionService.GetSubscription(new Guid(subscriptionId));
            if (subscription != null)
            {
                WorkflowDeploymentService deploymentService = manager.GetWorkflowDeploymentService();
                // The form field belongs to the workflow definition, so the subscription's
                // DefinitionId is used to look it up through the deployment service.
                WorkflowDefinition definition = deploymentService.GetDefinition(subscription.DefinitionId);
                if (definition != null)
                {
                    formField = definition.FormField;
                }
            }
            return formField;
        }
    }
}

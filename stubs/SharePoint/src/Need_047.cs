// Stand-in for SharePoint 2013's workflow services (Microsoft.SharePoint.WorkflowServices) that 047 (Workflow Scheduler) calls:
// subscriptions, definitions and started instances kept in memory per web; no workflow runs (there is no Workflow Manager). Not SharePoint.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.SharePoint.WorkflowServices
{
    public enum WorkflowStatus { NotStarted = 0, Started = 1, Suspended = 2, Canceling = 3, Canceled = 4, Terminating = 5, Terminated = 6, Completed = 7, NotSpecified = 8, Invalid = 9 }

    public partial class WorkflowDefinition
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string DisplayName { get; set; }
        public string FormField { get; set; }
    }

    public partial class WorkflowSubscription
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public Guid DefinitionId { get; set; }
        /// <summary>The list id of a list workflow, the web id of a site workflow.</summary>
        public Guid EventSourceId { get; set; }
    }

    public partial class WorkflowSubscriptionCollection : List<WorkflowSubscription>
    {
        public WorkflowSubscriptionCollection(IEnumerable<WorkflowSubscription> items) : base(items) { }
    }

    public partial class WorkflowInstance
    {
        public Guid Id { get; } = Guid.NewGuid();
        public Guid WorkflowSubscriptionId { get; internal set; }
        public int ItemId { get; internal set; }
        public WorkflowStatus Status { get; internal set; } = WorkflowStatus.Started;
        public IDictionary<string, object> Payload { get; internal set; }
    }

    public partial class WorkflowInstanceCollection : List<WorkflowInstance>
    {
        public WorkflowInstanceCollection(IEnumerable<WorkflowInstance> items) : base(items) { }
    }

    /// <summary>A web's workflow services: what was published and started there.</summary>
    public partial class WorkflowServicesManager
    {
        private class Store
        {
            public readonly List<WorkflowDefinition> Definitions = new List<WorkflowDefinition>();
            public readonly List<WorkflowSubscription> Subscriptions = new List<WorkflowSubscription>();
            public readonly List<WorkflowInstance> Instances = new List<WorkflowInstance>();
        }

        private static readonly Dictionary<Guid, Store> Stores = new Dictionary<Guid, Store>();
        private readonly Store store;

        public WorkflowServicesManager(SPWeb web)
        {
            lock (Stores) if (!Stores.TryGetValue(web.ID, out store)) Stores[web.ID] = store = new Store();
        }

        /// <summary>
        /// Always true in this stub; SharePoint reports false when the farm has no connection to
        /// Workflow Manager.
        /// </summary>
        public bool IsConnected { get { return true; } }
        public WorkflowSubscriptionService GetWorkflowSubscriptionService() { return new WorkflowSubscriptionService(this); }
        public WorkflowInstanceService GetWorkflowInstanceService() { return new WorkflowInstanceService(this); }
        public WorkflowDeploymentService GetWorkflowDeploymentService() { return new WorkflowDeploymentService(this); }

        internal List<WorkflowDefinition> Definitions { get { return store.Definitions; } }
        internal List<WorkflowSubscription> Subscriptions { get { return store.Subscriptions; } }
        internal List<WorkflowInstance> Instances { get { return store.Instances; } }
    }

    public partial class WorkflowDeploymentService
    {
        private readonly WorkflowServicesManager manager;
        internal WorkflowDeploymentService(WorkflowServicesManager manager) { this.manager = manager; }
        public Guid SaveDefinition(WorkflowDefinition definition) { manager.Definitions.Add(definition); return definition.Id; }
        public WorkflowDefinition GetDefinition(Guid definitionId) { return manager.Definitions.FirstOrDefault(d => d.Id == definitionId); }
    }

    public partial class WorkflowSubscriptionService
    {
        private readonly WorkflowServicesManager manager;
        internal WorkflowSubscriptionService(WorkflowServicesManager manager) { this.manager = manager; }
        /// <summary>
        /// Always appends, so publishing a subscription again lists it twice here; SharePoint
        /// updates the subscription that has the same Id instead.
        /// </summary>
        public Guid PublishSubscription(WorkflowSubscription subscription) { manager.Subscriptions.Add(subscription); return subscription.Id; }
        public WorkflowSubscription GetSubscription(Guid subscriptionId) { return manager.Subscriptions.FirstOrDefault(s => s.Id == subscriptionId); }
        public WorkflowSubscriptionCollection EnumerateSubscriptionsByList(Guid listId) { return new WorkflowSubscriptionCollection(manager.Subscriptions.Where(s => s.EventSourceId == listId)); }
        public WorkflowSubscriptionCollection EnumerateSubscriptionsByEventSource(Guid eventSourceId) { return EnumerateSubscriptionsByList(eventSourceId); }
    }

    /// <summary>Starting records an instance (Started); cancelling marks it Canceled.</summary>
    public partial class WorkflowInstanceService
    {
        private readonly WorkflowServicesManager manager;
        internal WorkflowInstanceService(WorkflowServicesManager manager) { this.manager = manager; }

        public Guid StartWorkflowOnListItem(Guid subscriptionId, int itemId, IDictionary<string, object> payload)
        {
            var instance = new WorkflowInstance { WorkflowSubscriptionId = subscriptionId, ItemId = itemId, Payload = payload };
            manager.Instances.Add(instance);
            return instance.Id;
        }

        public Guid StartWorkflow(WorkflowSubscription subscription, IDictionary<string, object> payload) { return StartWorkflowOnListItem(subscription.Id, 0, payload); }
        public WorkflowInstance GetInstance(Guid instanceId) { return manager.Instances.FirstOrDefault(i => i.Id == instanceId); }
        public WorkflowInstanceCollection EnumerateInstancesForSite() { return new WorkflowInstanceCollection(manager.Instances.Where(i => i.ItemId == 0)); }
        public WorkflowInstanceCollection Enumerate(WorkflowSubscription subscription) { return new WorkflowInstanceCollection(manager.Instances.Where(i => i.WorkflowSubscriptionId == subscription.Id)); }
        /// <summary>
        /// Takes effect at once; in SharePoint the cancel request goes to Workflow Manager, which
        /// ends the instance asynchronously.
        /// </summary>
        public void CancelWorkflow(WorkflowInstance instance) { instance.Status = WorkflowStatus.Canceled; }
    }
}

namespace Microsoft.SharePoint.Workflow
{
    public enum SPWorkflowRunOptions { Synchronous = 0, Asynchronous = 1, SynchronousAllowPostpone = 2 }

    /// <summary>Which workflows of an item count: those in one of the inclusive states and none of the exclusive ones.</summary>
    public partial class SPWorkflowFilter
    {
        public SPWorkflowFilter(SPWorkflowState inclusiveFilterStates, SPWorkflowState exclusiveFilterStates) { Inclusive = inclusiveFilterStates; Exclusive = exclusiveFilterStates; }
        public SPWorkflowState Inclusive { get; }
        public SPWorkflowState Exclusive { get; }
    }

    public partial class SPWorkflowAssociation
    {
        public bool Enabled { get; set; } = true;
    }

    public partial class SPWorkflowManager
    {
        /// <summary>Starts the association's workflow on an item, or (site or web context) as a site workflow of that web.</summary>
        public SPWorkflow StartWorkflow(object context, SPWorkflowAssociation association, string eventData, SPWorkflowRunOptions runOptions)
        {
            // runOptions is ignored on both paths; in SharePoint it chooses whether the workflow
            // starts synchronously or is queued.
            if (context is SPListItem) return StartWorkflow(context, association, eventData);
            var web = context as SPWeb ?? ((SPSite)context).RootWeb;
            // The workflow is only recorded in the web's Workflows and no activity runs, whereas
            // SharePoint starts the site workflow.
            var workflow = new SPWorkflow(null, association);
            web.Workflows.Add(workflow);
            return workflow;
        }

        public SPWorkflowCollection GetItemWorkflows(SPListItem item, SPWorkflowFilter filter)
        {
            var found = new SPWorkflowCollection();
            found.AddRange(item.Workflows.Where(w => (w.InternalState & filter.Inclusive) != 0 && (w.InternalState & filter.Exclusive) == 0));
            return found;
        }
    }

    internal static class WebWorkflows
    {
        internal static readonly ConditionalWeakTable<SPWeb, SPWorkflowCollection> Of = new ConditionalWeakTable<SPWeb, SPWorkflowCollection>();
    }
}

namespace Microsoft.SharePoint
{
    using Microsoft.SharePoint.Workflow;

    public partial class SPWeb
    {
        /// <summary>The web's (site) workflow associations and its started site workflows.</summary>
        public SPWorkflowAssociationCollection WorkflowAssociations { get { return Workflow.WorkflowAssociations.Of.GetValue(this, w => new SPWorkflowAssociationCollection()); } }
        public SPWorkflowCollection Workflows { get { return WebWorkflows.Of.GetValue(this, w => new SPWorkflowCollection()); } }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public partial class PeopleEditor
    {
        /// <summary>Resolves the typed accounts: this stand-in resolves them whenever ResolvedEntities is read.</summary>
        public void Validate() { }
    }

    public partial class ToolBarButton
    {
        /// <summary>Where the button goes: set, the button is a plain link there rather than a postback.</summary>
        public string NavigateUrl { get; set; }
    }
}

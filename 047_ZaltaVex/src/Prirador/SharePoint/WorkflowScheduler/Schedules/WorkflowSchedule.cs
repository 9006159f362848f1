/*
 * ListProcessor starts one named workflow, with fixed association data, against either a list item
 * or a site. One of the ProcessList overloads must first resolve the workflow manager and
 * association, from the list, one of its content types, or the web. The _isInit flag makes that
 * lookup happen once per instance, so later calls keep the first association. ProcessWeb then
 * starts a site workflow, while ProcessListItem starts an item workflow, initializing from the
 * item's parent list if needed; StopOnError selects a synchronous rather than asynchronous start.
 */
namespace Prirador.SharePoint.WorkflowScheduler.Schedules
{
    using System;
	using System.Globalization;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint;
	using Microsoft.SharePoint.Workflow;
    using Microsoft.SharePoint.Utilities;
	using Prirador.SharePoint.WorkflowScheduler.Helpers;
	using Prirador.SharePoint.WorkflowScheduler.Schedules.Base;


	internal class ListProcessor : ItemProcessor
    {
		private SPWorkflowManager _workflowManager;
		private SPWorkflowAssociation _association;
		/// <summary>
		/// Set once an association lookup has run; both ProcessList overloads return at once
		/// afterward, even when given a different list or web.
		/// </summary>
		bool _isInit = false;
		string _workflowName = string.Empty;
		string _workflowData = string.Empty;

#region Constructor

		internal ListProcessor(string workflowName, string workflowData)
		{
			ArgumentChecks.ThrowIfNullOrEmpty(workflowName, "Workflow Name");
			ArgumentChecks.ThrowIfNullOrEmpty(workflowData, "Workfow Data");
			this._workflowName = workflowName;
			_workflowData = workflowData;
		}

#endregion

#region Methods

        internal override void ProcessList(SPList list)
        {
			if (_isInit)
			{
				return;
			}

            SPList taskList = list;
            string reason = "SPList";
            ArgumentChecks.ThrowIfNull(taskList, reason);
	
			// retrieve the workflow manager and the workflow association
			_workflowManager = list.ParentWeb.Site.WorkflowManager;

			// With no AssociationName the association is looked up on the list itself; otherwise
			// AssociationName indexes a list content type and the lookup runs on that content
			// type's associations.
			if (string.IsNullOrEmpty(AssociationName))
			{
				_association = list.WorkflowAssociations.GetAssociationByName(_workflowName, CultureInfo.InvariantCulture);
			}
			else
			{
				_association = list.ContentTypes[AssociationName].WorkflowAssociations.GetAssociationByName(_workflowName, CultureInfo.InvariantCulture);
			}
			
			_isInit = true;
		}

		internal override void ProcessList(SPWeb targetWeb)
		{
			if (_isInit)
			{
				return;
			}

			SPWeb taskWeb = targetWeb;
			string reason = "SPWeb";
			ArgumentChecks.ThrowIfNull(taskWeb, reason);

			// retrieve the workflow manager and the workflow association
			_workflowManager = targetWeb.Site.WorkflowManager;
			_association = targetWeb.WorkflowAssociations.GetAssociationByName(_workflowName, CultureInfo.InvariantCulture);
			_isInit = true;
		}

		/// <summary>
		/// Uses the _workflowManager and _association set by a prior ProcessList(SPWeb) call; the
		/// start runs inside RunWithUnsafeUpdates on hostWeb.
		/// </summary>
		internal override void ProcessWeb(SPWeb hostWeb)
		{
			ArgumentChecks.ThrowIfNull(hostWeb, "SPWeb");
			SharePointExtensions.RunWithUnsafeUpdates(hostWeb, () =>
			{
				if (StopOnError)
				{
					_workflowManager.StartWorkflow(hostWeb.Site, _association, _workflowData, SPWorkflowRunOptions.Synchronous);
				}
				else
				{
					_workflowManager.StartWorkflow(hostWeb.Site, _association, _workflowData, SPWorkflowRunOptions.Asynchronous);
				}
			});
		}

		internal override void ProcessListItem(SPListItem targetItem)
		{
			ArgumentChecks.ThrowIfNull(targetItem, "SPListItem");
			if (!_isInit)
			{
				ProcessList(targetItem.ParentList);
			}

			SharePointExtensions.RunWithUnsafeUpdates(targetItem.Web, () =>
			{

				// cancel the running instances of this workflow first
				if (NotifyEnabled)
				{
					ProcessListItemCore(targetItem);
				}

				if (StopOnError)
				{
					_workflowManager.StartWorkflow(targetItem, _association, _workflowData, SPWorkflowRunOptions.Synchronous);
				}
				else
				{
					_workflowManager.StartWorkflow(targetItem, _association, _workflowData, SPWorkflowRunOptions.Asynchronous);
				}
			});
		}

		protected override void ProcessListItemCore(SPListItem item)
		{
			// Only workflows in the Running state are fetched, and only those whose AssociationId
			// matches the resolved association are cancelled; other workflows on the item are left
			// alone.
			SPWorkflowCollection activeWorkflows = _workflowManager.GetItemWorkflows(item, new SPWorkflowFilter(SPWorkflowState.Running, SPWorkflowState.None));
			foreach (SPWorkflow workflow in activeWorkflows)
			{
				if (workflow.AssociationId.Equals(_association.Id))
				{
					SPWorkflowManager.CancelWorkflow(workflow);
				}
			}
		}
#endregion


	}
}

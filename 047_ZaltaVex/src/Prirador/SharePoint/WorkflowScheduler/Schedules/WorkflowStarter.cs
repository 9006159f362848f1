/*
 * Starts a workflow-services subscription, found by its ID, either on a web as a site workflow or
 * on single list items, passing initiation values read from workflow XML. The subscription and the
 * instance service are looked up once, on the first call that reaches ProcessList(SPWeb). Every
 * later ProcessWeb or ProcessListItem call on the same instance then reuses them. For a list item
 * with NotifyEnabled set, running or suspended instances of the same subscription on that item are
 * cancelled before a new one is started.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WorkflowServices;
using Prirador.SharePoint.WorkflowScheduler.Helpers;
using Prirador.SharePoint.WorkflowScheduler.Schedules.Base;

namespace Prirador.SharePoint.WorkflowScheduler.Schedules
{
	internal class WebProcessor : ItemProcessor
	{
		private string _workflowId;
		private string _workflowData;
		private bool _isInitialized;
		private WorkflowSubscription _workflowSubscription;
		private WorkflowInstanceService _instanceService;

		/// <summary>
		/// Rebuilt on every read. Each Field element whose FormType attribute is Initiation adds
		/// its DisplayName as key and the text of its Default child, or an empty string, as value.
		/// For example, a Field with DisplayName Due and a Default of 5 gives Due mapped to "5". A
		/// repeated DisplayName makes Dictionary.Add throw.
		/// </summary>
		private IDictionary<string, object> GetStartData
		{
			get
			{
				var initData = new Dictionary<string, object>();
				if (!string.IsNullOrEmpty(_workflowData))
				{
					var xDoc = new System.Xml.XmlDocument();
					// A null resolver keeps LoadXml from fetching external DTDs or entities.
					xDoc.XmlResolver = null;
					xDoc.LoadXml(_workflowData);
					var listAttributeNodes = xDoc.GetElementsByTagName("Field");

					if (listAttributeNodes.Count > 0)
					{
						foreach (System.Xml.XmlNode xNdChild in listAttributeNodes)
						{
							if (xNdChild.Attributes["FormType"] != null && xNdChild.Attributes["FormType"].Value == "Initiation")
							{
								initData.Add((xNdChild.Attributes["DisplayName"].Value),
															 (xNdChild["Default"] != null)
																 ? xNdChild["Default"].InnerText
																 : string.Empty);
							}
						}
					}
				}
				return initData;
			}
		}

		public WebProcessor(string workflowID, string workflowData)
		{
			ArgumentChecks.ThrowIfNullOrEmpty(workflowID, "Worklfow ID");
			ArgumentChecks.ThrowIfNullOrEmpty(workflowData, "WorkflowData");

			_workflowId = workflowID;
			_workflowData = workflowData;
		}


		internal override void ProcessList(SPList list)
		{
			ArgumentChecks.ThrowIfNull(list, "SPList");
			// A list only serves to reach its parent web, where the workflow services are looked
			// up.
			ProcessList(list.ParentWeb);
		}

		internal override void ProcessList(SPWeb web)
		{
			var workflowServicesManager = new WorkflowServicesManager(web);
			var subscriptionService = workflowServicesManager.GetWorkflowSubscriptionService();
			_instanceService = workflowServicesManager.GetWorkflowInstanceService();
			// new Guid throws FormatException when the stored workflow ID is not GUID text.
			_workflowSubscription = subscriptionService.GetSubscription(new Guid(_workflowId));

			// From here on, ProcessWeb and ProcessListItem skip the lookup, even when they are
			// called for a different web.
			_isInitialized = true;
		}

		internal override void ProcessWeb(SPWeb spWeb)
		{
            ArgumentChecks.ThrowIfNull(spWeb, "SPWeb");
            if (!_isInitialized) ProcessList(spWeb);

            // Unsafe updates are allowed on the web while ExecuteCancelWf starts the subscription.
            SharePointExtensions.RunWithUnsafeUpdates(spWeb, new SharePointExtensions.UnsafeUpdateAction(ExecuteCancelWf));
		}

		internal override void ProcessListItem(SPListItem spListItem)
		{
            ArgumentChecks.ThrowIfNull(spListItem, "SPListItem");
            if (!_isInitialized) ProcessList(spListItem.ParentList);
            // When NotifyEnabled is false, existing instances are left running and the new one
            // starts alongside them.
            if (NotifyEnabled)
            {
                ProcessListItemCore(spListItem);
            }
            _instanceService.StartWorkflowOnListItem(_workflowSubscription.Id, spListItem.ID, GetStartData);
		}

		protected override void ProcessListItemCore(SPListItem spListItem)
		{
			ArgumentChecks.ThrowIfNull(spListItem, "SPListItem");
			// Checks the instances on this list item that belong to this subscription.
			foreach (var workflowInstance in _instanceService.EnumerateInstancesForListItem(spListItem.ParentList.ID, spListItem.ID))
			{
				// Only Started or Suspended instances of this same subscription are cancelled;
				// other workflows on the item stay untouched.
				if (workflowInstance != null && workflowInstance.WorkflowSubscriptionId == _workflowSubscription.Id && (workflowInstance.Status.Equals(WorkflowStatus.Started) || workflowInstance.Status.Equals(WorkflowStatus.Suspended)))
				{
					_instanceService.CancelWorkflow(workflowInstance);
				}
			}
		}

		private void ExecuteCancelWf()
		{
			// Starts the subscription with no list item, so it runs against the web, with freshly
			// parsed initiation data.
			_instanceService.StartWorkflow(_workflowSubscription, GetStartData);
		}
	}
}

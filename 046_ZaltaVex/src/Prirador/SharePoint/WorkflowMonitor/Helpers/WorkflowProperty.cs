/*
 * Wraps one workflow instance, along with either the site or the list item it runs on and its
 * optional subscription, and turns them into display values: links to the workflow status page,
 * the item, its list and the initiator, plus names, ids, status and creation time. The constructor
 * chosen sets either the web field or the item field, and IsWeb decides which one each property
 * reads. Construction marks the wrapper broken when the instance has no properties, and that flag
 * switches the initiator values to empty or "Anonymous".
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowServices;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.WorkflowMonitor.Helpers
{
	internal class WorkflowProperty
	{
		#region Constants
		/// <summary>
		/// The workflow instance id fills {0}, and Url appends the result to the site URL.
		/// </summary>
		private const string workflowUrl = "/_layouts/15/wrkstat.aspx?WorkflowInstanceName={0}";
		private const string userUrl = "/_layouts/15/userdisp.aspx?ID={0}";
		#endregion

		#region Fields
		private SPWeb _web;
		private SPListItem _item;
		private WorkflowInstance _wf;
		private WorkflowSubscription _ws;
		/// <summary>
		/// Key in the instance property bag whose value is shown as the initiator name and also
		/// passed to EnsureUser as a logon name.
		/// </summary>
		private readonly string userIdPropertyName = "Microsoft.SharePoint.ActivationProperties.InitiatorUserId";
		#endregion

		#region Properties
		private string WebUrl
		{
			// With no web given, the site URL comes from the item's parent list and its parent
			// web.
			get
			{
				if (_web != null)
					return _web.Url;
				else
					return _item.ParentList.ParentWeb.Url;
			}
		}

		private bool IsWeb
		{
			get { return _web != null; }
		}

		internal string Url
		{
			get { return WebUrl + string.Format(workflowUrl, _wf.Id); }
		}
		internal Guid Id
		{
			get { return _wf.Id; }
		}
		/// <summary>
		/// A null subscription yields the fixed text "Noname".
		/// </summary>
		internal string Name
		{
			get
			{
				if (_ws != null)
					return _ws.Name;
				else
					return "Noname";
			}
		}
		internal string ItemUrl
		{
			get
			{
				string itemUrl = string.Empty;
				// Site-level workflows return an empty string; for an item with ID 7 the result is
				// the site URL, "/", the display form URL and "?ID=7".
				if (!IsWeb)
					itemUrl =
						string.Concat(WebUrl, "/", _item.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url, "?ID=", _item.ID);
				return itemUrl;
			}
		}
		internal string ItemId
		{
			get
			{
				string id = "0";
				// Site-level workflows keep "0", since they have no item.
				if (!IsWeb)
					id = _item.ID.ToString();
				return id;
			}
		}
		internal string ItemName
		{
			get
			{
				string itemName = string.Empty;
				if (!IsWeb)
					itemName = string.IsNullOrEmpty(_item.Title) ? "No title" : _item.Title;
				return itemName;
			}
		}
		internal string ListUrl
		{
			get
			{
				string url = string.Empty;
				// Site-level workflows link to the site itself, and item workflows to the default
				// view of the item's list.
				if (IsWeb)
				{
					url = _web.Url;
				}
				else
				{
					url = WebUrl + "/" + _item.ParentList.DefaultView.Url;
				}
				return url;
			}
		}
		internal Guid ListId
		{
			get
			{
				Guid id = Guid.Empty;
				if (!IsWeb)
					id = _item.ParentList.ID;
				return id;
			}
		}
		internal string ListTitle
		{
			get
			{
				string title = string.Empty;
				if (IsWeb)
					title = _web.Title;
				else
					title = _item.ParentList.Title;
				return title;
			}
		}
		internal string Status
		{
			get { return _wf.Status.ToString(); }
		}
		internal DateTime Created
		{
			get { return _wf.InstanceCreated.ToLocalTime(); }
		}
		internal string InitiatorUrl
		{
			get
			{
				string url = string.Empty;
				// The user id comes from EnsureUser on the current request's web, not on WebUrl's
				// web, so this needs an SPContext and may add the user to that web.
				if (!IsBroken)
					url = WebUrl + string.Format(userUrl, GetUserId(_wf.Properties[userIdPropertyName]));
				return url;
			}
		}
		internal string InitiatorName
		{
			get
			{
				string name = string.Empty;
				if (!IsBroken)
					name = _wf.Properties[userIdPropertyName];
				else
					name = "Anonymous";
				return name;
			}
		}
		internal Guid WebId
		{
			get
			{
				Guid id = Guid.Empty;
				if (IsWeb)
					id = _web.ID;
				else
					id = _item.ParentList.ParentWeb.ID;
				return id;
			}
		}
		internal int StatusId
		{
			get
			{
				// Mapping: NotStarted 1, Started or Canceling 2, Suspended, NotSpecified or
				// Invalid 3, Canceled or Terminated 4, Completed 5; any other status keeps 1.
				int statusId = 1; // initialized and created
				switch (_wf.Status)
				{
					case WorkflowStatus.NotStarted:
						statusId = 1;
						break;
					case WorkflowStatus.Started:
					case WorkflowStatus.Canceling:
						statusId = 2;
						break;
					case WorkflowStatus.Suspended:
					case WorkflowStatus.NotSpecified:
					case WorkflowStatus.Invalid:
						statusId = 3;
						break;
					case WorkflowStatus.Canceled:
					case WorkflowStatus.Terminated:
						statusId = 4;
						break;
					case WorkflowStatus.Completed:
						statusId = 5;
						break;
				}
				return statusId;
			}
		}
		/// <summary>
		/// Set only by ValidationWorkflow, during construction.
		/// </summary>
		internal bool IsBroken { get; private set; }
		#endregion

		internal WorkflowProperty(SPWeb web, WorkflowInstance wf, WorkflowSubscription ws)
		{
			_web = web;
			_wf = wf;
			_ws = ws;
			ValidationWorkflow();
		}

		internal WorkflowProperty(SPListItem item, WorkflowInstance wf, WorkflowSubscription ws)
		{
			_item = item;
			_wf = wf;
			_ws = ws;
			ValidationWorkflow();
		}

		private void ValidationWorkflow()
		{
			// An empty property bag has no initiator key, so marking it broken keeps InitiatorName
			// and InitiatorUrl from reading that key.
			if (_wf.Properties.Count == 0)
			{
				IsBroken = true;
			}
		}

		private int GetUserId(string logonName)
		{
			return SPContext.Current.Web.EnsureUser(logonName).ID;
		}
	}
}

/*
 * Workflow activity that adds a new item to a SharePoint list or to a folder inside it, fills the
 * item from a bulk-update string and returns its ID in NewItemId. Execute checks the license,
 * stores the execution context and runs ExtendPermissions under elevated privileges.
 * ExtendPermissions opens the site as the user named by a preceding SetUserToken sibling, resolves
 * ListUrl to a folder and adds the item there. It then hands the item to UpdateItem, which applies
 * the field values and saves it. The ID is read only after UpdateItem has saved the item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using ZaltaVex.Licensing.v3;
using Microsoft.SharePoint;
using System.Workflow.ComponentModel;
using System.Workflow.Activities;
using System.Workflow.ComponentModel.Compiler;
using Microsoft.SharePoint.Taxonomy;
using Prirador.Sharepoint.Activities.Utils;

namespace Prirador.Sharepoint.Activities
{
	[LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public class CreateListItemExtended : BaseSharepointActivity
	{
		#region __Context
		public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(CreateListItemExtended));

		[Description("Current SharePoint Site")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
		{
			get { return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(CreateListItemExtended.__ContextProperty))); }
			set { base.SetValue(CreateListItemExtended.__ContextProperty, value); }
		}
		#endregion

		#region ListUrl
		public static readonly DependencyProperty ListUrlProperty = DependencyProperty.Register("ListUrl", typeof(string), typeof(CreateListItemExtended));

		[Description("URL of the list")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string ListUrl
		{
			get { return ((string)(base.GetValue(CreateListItemExtended.ListUrlProperty))); }
			set { base.SetValue(CreateListItemExtended.ListUrlProperty, value); }
		}
		#endregion

		#region BulkUpdate

		/// <summary>
		/// Passed through ProcessStringField before it is used. If the processed value is empty,
		/// the item is still saved, just with no field changes.
		/// </summary>
		public static readonly DependencyProperty BulkUpdateProperty = DependencyProperty.Register("BulkUpdate", typeof(string), typeof(CreateListItemExtended));

		[Description("Bulk Update")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string BulkUpdate
		{
			get { return ((string)(GetValue(CreateListItemExtended.BulkUpdateProperty))); }
			set { SetValue(CreateListItemExtended.BulkUpdateProperty, value); }
		}
		#endregion

		#region TriggerUpdateEvent

		/// <summary>
		/// Read only when BulkUpdate is non-empty after processing; it defaults to false.
		/// </summary>
		public static readonly DependencyProperty TriggerUpdateEventProperty = DependencyProperty.Register("TriggerUpdateEvent", typeof(bool), typeof(CreateListItemExtended), new PropertyMetadata(false));

		[Description("TriggerUpdateEvent")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		[DefaultValue(false)]
		public bool TriggerUpdateEvent
		{
			get { return ((bool)(GetValue(CreateListItemExtended.TriggerUpdateEventProperty))); }
			set { SetValue(CreateListItemExtended.TriggerUpdateEventProperty, value); }
		}
		#endregion

		#region NewItemId

		/// <summary>
		/// Output only. It is left unchanged when the license check fails or when an exception is
		/// thrown.
		/// </summary>
		public static readonly DependencyProperty NewItemIdProperty = DependencyProperty.Register("NewItemId", typeof(int), typeof(CreateListItemExtended));

		[Description("NewItemId")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public int NewItemId
		{
			get { return ((int)(GetValue(CreateListItemExtended.NewItemIdProperty))); }
			set { SetValue(CreateListItemExtended.NewItemIdProperty, value); }
		}
		#endregion

		public CreateListItemExtended()
		{
			InitializeComponent();
		}

		/// <summary>
		/// A failed license check closes the activity without creating anything. ExecutionContext
		/// is set before the elevated call and cleared in finally, so it never outlives this run,
		/// even when an exception is traced, logged and rethrown to fault the workflow.
		/// </summary>
		protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{
			var info = new VLicense();
			if (!info.CheckLicense(this, executionContext, true))
			{
				return ActivityExecutionStatus.Closed;
			}

			try
			{
				ExecutionContext = executionContext;
				SPSecurity.RunWithElevatedPrivileges(ExtendPermissions);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				LogException(ex);
				throw;
			}
			finally
			{
				ExecutionContext = null;
			}

			return base.Execute(executionContext);
		}

		private void ExtendPermissions()
		{
			var url = ListUrl;
			// Inside the elevated block, a site opened without a user token runs as the elevated
			// account. A preceding SetUserToken makes the item be created with that user's token
			// instead. Both the site and the web are disposed here.
			using (var site = SetUserToken.OpenSiteAsUser(__Context.Web, this, url))
			{
				using (var webToCreateListIn = site.OpenWeb())
				{
					// ListUrl may point at the list root or at any folder inside it. The Exists
					// check turns a path that matches nothing into a clear error.
					var goodList = webToCreateListIn.GetFolder(url);
					if (!goodList.Exists)
					{
						throw new InvalidOperationException(string.Format("List at {0} does not exist!", ListUrl));
					}

					var list = webToCreateListIn.Lists[goodList.ParentListId];
					SPListItem item;
					// Comparing UniqueId picks the Add overload. The root folder takes the plain
					// Add, while a subfolder needs its server-relative URL so that the new item
					// lands inside it.
					if (list.RootFolder.UniqueId == goodList.UniqueId)
					{
						item = list.Items.Add();
					}
					else
					{
						item = list.Items.Add(goodList.ServerRelativeUrl, SPFileSystemObjectType.File, null);
					}

					UpdateItem(item);
					// A new item has no ID until it is first saved, and UpdateItem saves it on
					// both of its branches.
					NewItemId = item.ID;
				}
			}
		}

		private void UpdateItem(SPListItem currentItem)
		{
			if (currentItem == null)
				throw new ArgumentNullException("currentItem");

			// ProcessStringField runs before the emptiness test, so a value that becomes empty
			// after processing takes the plain-save branch.
			var bulkUpdate = this.ProcessStringField(this.BulkUpdate);
			if (!string.IsNullOrEmpty(bulkUpdate))
			{
				ListItemHelper.ApplyBulkUpdate(currentItem, bulkUpdate);
				// StartWorkflows is called only after the save, so it works on the stored item,
				// and only when a bulk update was applied.
				currentItem.SystemUpdate();

				if (TriggerUpdateEvent)
				{
					ListItemHelper.StartWorkflows(currentItem, true, false);
				}
			}
			else
			{
				currentItem.SystemUpdate();
			}
		}

		[DebuggerNonUserCode]
		private void InitializeComponent()
		{
			this.Name = "CreateListItemExtended";
		}
	}
}

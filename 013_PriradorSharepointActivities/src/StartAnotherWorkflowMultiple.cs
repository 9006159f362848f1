/*
 * Starts a named workflow on many items of one SharePoint list, as a workflow activity. Execute
 * checks the license, then runs Run with elevated privileges. Run resolves ListUrl to its list and
 * reads the Filter text. An empty filter selects every item or folder. Otherwise the filter is
 * used as a query, or as a view GUID or view name. Each selected item is passed to StartWorkflow,
 * which finds the association by name on the list, then on the item's content type, and starts it
 * with the processed AssociationData.
 */
using System;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using System.ComponentModel;
using System.Diagnostics;
using ZaltaVex.Licensing.v3;

namespace Prirador.Sharepoint.Activities
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class StartAnotherWorkflowMultiple : BaseSharepointActivity
	{
		public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(StartAnotherWorkflowMultiple));
		public static readonly DependencyProperty ListUrlProperty = DependencyProperty.Register("ListUrl", typeof(string), typeof(StartAnotherWorkflowMultiple));
		public static readonly DependencyProperty FilterProperty = DependencyProperty.Register("Filter", typeof(string), typeof(StartAnotherWorkflowMultiple));
		public static readonly DependencyProperty WorkflowIdentifierProperty = DependencyProperty.Register("WorkflowIdentifier", typeof(string), typeof(StartAnotherWorkflowMultiple));
		public static readonly DependencyProperty AssociationDataProperty = DependencyProperty.Register("AssociationData", typeof(string), typeof(StartAnotherWorkflowMultiple));

		[Browsable(true)]
		[Description("Current SharePoint Site")]
		[ValidationOption(ValidationOption.Required)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public WorkflowContext __Context
		{
			get { return (WorkflowContext)GetValue(__ContextProperty); }
			set { SetValue(__ContextProperty, value); }
		}

		[Description("URL of the list item")]
		[ValidationOption(ValidationOption.Required)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string ListUrl
		{
			get { return (string)GetValue(ListUrlProperty); }
			set { SetValue(ListUrlProperty, value); }
		}

		[ValidationOption(ValidationOption.Required)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Description("Filter")]
		public string Filter
		{
			get { return (string)GetValue(FilterProperty); }
			set { SetValue(FilterProperty, value); }
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		[Browsable(true)]
		[Description("Workflow name or template base id")]
		public string WorkflowIdentifier
		{
			get { return (string)GetValue(WorkflowIdentifierProperty); }
			set { SetValue(WorkflowIdentifierProperty, value); }
		}

		[Description("the association data")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string AssociationData
		{
			get { return (string)GetValue(AssociationDataProperty); }
			set { SetValue(AssociationDataProperty, value); }
		}

		public StartAnotherWorkflowMultiple()
		{
			InitializeComponent();
		}

		[DebuggerNonUserCode]
		private void InitializeComponent()
		{
			this.Name = "StartAnotherWorkflowMultiple";
		}
        
		protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{
            //CHECK LICENSE
            VLicense v = new VLicense();
            // When the license check fails, the activity closes without starting any workflow and
            // without raising an error.
            if (!v.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }
            try
			{
				// The context is kept on the base class only while Run executes. Errors are
				// traced, logged and rethrown, and the finally block always clears the context.
				ExecutionContext = executionContext;
				SPSecurity.RunWithElevatedPrivileges(Run);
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

		private void Run()
		{
			var urlString = ListUrl;
			using (SPSite site = SetUserToken.OpenSiteAsUser(__Context.Web, this, urlString))
			{
				using (SPWeb web = site.OpenWeb())
				{
					// ListUrl can point at the list root or at a folder. Only the folder's parent
					// list is used afterwards, so every item in the list is a candidate either
					// way.
					SPFolder listFolder = web.GetFolder(urlString);
					if (!listFolder.Exists)
					{
						throw new InvalidOperationException(string.Format("List at {0} does not exist!", ListUrl));
					}

					SPList list = web.Lists[listFolder.ParentListId];

					// The identifier is used as given, without ProcessStringField, and
					// StartWorkflow matches it only against association names.
					var workflowBaseId = this.WorkflowIdentifier;
                    var processedAssociationData = ProcessStringField(AssociationData);
                    string viewName = ProcessStringField(Filter);

                    // AssociationData and Filter are processed once before the loop, so every item
                    // gets the same start data.
                    if (string.IsNullOrEmpty(viewName))
                    {
                        // An empty filter targets all items, or folders, returned by
                        // GetItemsOrFolders. The collection is read by index.
                        SPListItemCollection items = SharePointWorkflowHelpers.GetItemsOrFolders(list);
                        for (int i = 0; i < items.Count; i++)
                        {
                            SPListItem item = items[i];
                            StartWorkflow(item, workflowBaseId, processedAssociationData);
                        }
                    }
                    else
                    {
                        SPQuery query;
                        // When the filter text cannot be built into a query, it is treated as a
                        // view reference instead.
                        if (!SharePointWorkflowHelpers.TryBuildQuery(viewName, out query))
                        {
                            Guid viewGuid;
                            // Text that parses as a GUID selects the view by id. Any other text
                            // selects the view by its display name, and that lookup fails if no
                            // such view exists.
                            if(Prirador.Sharepoint.Activities.Utils.GuidHelper.TryParseGuid(viewName, out viewGuid))
                                query = new SPQuery(list.Views[viewGuid]);
                            else
                                query = new SPQuery(list.Views[viewName]);
                        }
                        // The row limit is raised to the maximum, so a view's own page size does
                        // not cut off items.
                        query.RowLimit = uint.MaxValue;

                        SPListItemCollection items = list.GetItems(query);
                        foreach (SPListItem item in items)
                        {
                            StartWorkflow(item, workflowBaseId, processedAssociationData);
                        }
                    }
				}
			}
		}

		/// <summary>
		/// A null item, identifier or association data throws ArgumentNullException before any
		/// lookup is made. The workflow is started on the item only.
		/// </summary>
		private static void StartWorkflow(SPListItem currentItem, string workflowAssoc, string associationData)
		{
			if (null == currentItem)
				throw new ArgumentNullException("currentItem");

			if (null == workflowAssoc)
				throw new ArgumentNullException("workflowAssoc");

            if (null == associationData)
                throw new ArgumentNullException("associationData");

			// The lookup uses the current thread culture, and associations on the list itself are
			// checked first.
			SPWorkflowAssociation association =
				currentItem.ParentList.
					WorkflowAssociations.GetAssociationByName(workflowAssoc,
															  System.Threading.Thread.CurrentThread.CurrentCulture);

			// Only when the list has no association with that name is the item's content type
			// searched.
			if (association == null && currentItem.ContentType != null)
			{
				association =
				   currentItem.ContentType.
					   WorkflowAssociations.GetAssociationByName(workflowAssoc,
																 System.Threading.Thread.CurrentThread.CurrentCulture);
			}

			// With no association on either the list or the content type, the item gets an
			// exception, and the items after it are not processed.
			if (association == null)
				throw new Exception(String.Format("Couldn't find SPWorkflowAssociation by '{0}' in list '{1}' or in list item content type '{2}'", workflowAssoc, currentItem.ParentList.Title, currentItem.ContentType.Name));

			// The workflow is started through the site collection's workflow manager, with
			// associationData passed as the start data.
			currentItem.ParentList.ParentWeb.Site.WorkflowManager.StartWorkflow(currentItem, association, associationData);
		}
	}
}

/*
 * Walks the items of a SharePoint list found by URL, and for each item optionally writes a value
 * into a named field and optionally starts that item's workflows. Execute checks the licence, then
 * runs DoLoopThroughListItemsExtended under SPSecurity.RunWithElevatedPrivileges, opening the site
 * through SetUserToken.OpenSiteAsUser. The Filter decides which items are visited: an empty filter
 * means every item or folder; otherwise the text is tried as a query, then as a view ID, then as a
 * view name. UpdateListItem applies the same FieldName, Value and TriggerUpdateEvent settings to
 * every visited item.
 */
namespace Prirador.Sharepoint.Activities
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Workflow.ComponentModel;
    using System.Workflow.ComponentModel.Compiler;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.Workflow;
    using Microsoft.SharePoint.WorkflowActions;
    using System.ComponentModel.Design;
    using System.Reflection;
    using System.Security.Principal;
    using System.Web;
    using Net.SharePoint;
    using Utils;

    /// <summary>
    /// The base version of the LoopThroughListItems activity does not apply the specified filter
    /// correctly if it is a view ID.  This version corrects that problem.
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class LoopThroughListItemsExtended: BaseSharepointActivity
    {
        public LoopThroughListItemsExtended()
        {
            this.InitializeComponent();
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            var license = new VLicense();
            // If the licence check fails, the activity closes without touching any item.
            if (!license.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;

            try
            {
                // ExecutionContext is held on the base class only while the loop runs; the finally
                // below resets it to null even when an item update throws.
                ExecutionContext = executionContext;

                // Execute with raised privileges
                SPSecurity.RunWithElevatedPrivileges(DoLoopThroughListItemsExtended);
            }
            catch (Exception ex)
            {
                // Any failure, including one part-way through the loop, is traced, logged and
                // rethrown. Items updated before the failure keep their changes.
                Trace.WriteLine(ex.ToString());
                this.LogException(ex);
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }
            return base.Execute(executionContext);
        }

        private void DoLoopThroughListItemsExtended()
        {
            string listUrl = ListUrl;

            // Get the specified list
            using (var site = SetUserToken.OpenSiteAsUser(__Context.Web, this, listUrl))
            {
                using (var web = site.OpenWeb())
                {
                    // ListUrl may point at the list root or at a folder inside it. GetFolder
                    // resolves either, and ParentListId then identifies the owning list.
                    var currentFolder = web.GetFolder(listUrl);
                    if (!currentFolder.Exists)
                    {
                        throw new InvalidOperationException(string.Format("List at {0} does not exist!", this.ListUrl));
                    }

                    var list = web.Lists[currentFolder.ParentListId];

                    // The filter text passes through ProcessStringField before it is classified,
                    // so the tests below see the processed string rather than the raw bound value.
                    string filter = ProcessStringField(Filter);
                    if (string.IsNullOrEmpty(filter))
                    {
                        // An empty filter visits everything GetItemsOrFolders returns, in index
                        // order, with no query applied.
                        var listItems = SharePointWorkflowHelpers.GetItemsOrFolders(list);
                        for (int i = 0; i < listItems.Count; ++i)
                        {
                            var currentItem = listItems[i];
                            UpdateListItem(currentItem);
                        }
                    }
                    else
                    {
                        SPQuery query;
                        Guid viewId;

                        // If the filter is not a query, retrieve the query of the view it names
                        if (!SharePointWorkflowHelpers.TryBuildQuery(filter, out query))
                        {
                            if (GuidHelper.TryParseGuid(filter, out viewId))
                            {
                                query = new SPQuery(list.Views[viewId]);
                            }
                            else
                            {
                                // Otherwise treat the filter as a view name
                                query = new SPQuery(list.Views[filter]);
                            }
                        }

                        // Make sure we return all matching items 
                        query.RowLimit = uint.MaxValue;

                        // RowLimit is raised to uint.MaxValue just above, so any row limit carried
                        // over from a view does not cut the loop short and every matching item is
                        // returned here.
                        var listItems = list.GetItems(query);

                        // Loop through each list item in the view, setting the specified property(s)
                        foreach (SPListItem currentItem in listItems)
                        {
                            UpdateListItem(currentItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A null item is rejected with ArgumentNullException before anything is written.
        /// </summary>
        private void UpdateListItem(SPListItem currentItem)
        {
            if (currentItem == null)
            {
                throw new ArgumentNullException("currentItem");
            }
            // An empty FieldName skips the write. If TriggerUpdateEvent is also false, the loop
            // visits the items but changes nothing.
            if (!String.IsNullOrEmpty(FieldName))
            {
                // NormalizeFieldValue receives the field definition together with Value, so the
                // same input can be shaped to suit each field's type. A field name that does not
                // exist on the list fails at GetField.
                currentItem[FieldName] = SharePointAccountHelper.NormalizeFieldValue(currentItem.Fields.GetField(FieldName), this.Value);
                // SystemUpdate saves the change without updating the item's Modified and Editor
                // values, so the write does not appear as an ordinary user edit.
                currentItem.SystemUpdate();
            }

            // Workflows start only after the field has been saved, so they read the new value. The
            // same item can therefore be both written and used to start workflows in one pass.
            if (TriggerUpdateEvent)
            {
                ListItemHelper.StartWorkflowsForItem(currentItem);
            }
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "LoopThroughListItemsExtended";
        }

        #region Dependency Properties

        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(LoopThroughListItemsExtended));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Current SharePoint Site")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(this.GetValue(__ContextProperty)));
            }
            set
            {
                this.SetValue(__ContextProperty, value);
            }
        }

        public static readonly DependencyProperty __ListIdProperty = DependencyProperty.Register("__ListId", typeof(System.String), typeof(LoopThroughListItemsExtended));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("ID of the list we are working with")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string __ListId
        {
            get
            {
                return ((string)(this.GetValue(__ListIdProperty)));
            }
            set
            {
                this.SetValue(__ListIdProperty, value);
            }
        }

        public static readonly DependencyProperty ListUrlProperty = DependencyProperty.Register("ListUrl", typeof(System.String), typeof(LoopThroughListItemsExtended));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("URL of the list item")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string ListUrl
        {
            get
            {
                return ((string)(this.GetValue(ListUrlProperty)));
            }
            set
            {
                this.SetValue(ListUrlProperty, value);
            }
        }

        public static readonly DependencyProperty FieldNameProperty = DependencyProperty.Register("FieldName", typeof(System.String), typeof(LoopThroughListItemsExtended));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Field Name")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string FieldName
        {
            get
            {
                return ((string)(this.GetValue(FieldNameProperty)));
            }
            set
            {
                this.SetValue(FieldNameProperty, value);
            }
        }

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(LoopThroughListItemsExtended));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Value")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public object Value
        {
            get
            {
                return this.GetValue(ValueProperty);
            }
            set
            {
                this.SetValue(ValueProperty, value);
            }
        }


        /// <summary>
        /// Filter holds a query, a view GUID or a view name. An empty filter visits all items and
        /// folders of the list.
        /// </summary>
        public static readonly DependencyProperty FilterProperty = DependencyProperty.Register("Filter", typeof(System.String), typeof(LoopThroughListItemsExtended));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Filter")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string Filter
        {
            get
            {
                return ((string)(this.GetValue(FilterProperty)));
            }
            set
            {
                this.SetValue(FilterProperty, value);
            }
        }


        /// <summary>
        /// TriggerUpdateEvent defaults to false, so workflows are started only when the option is
        /// explicitly set.
        /// </summary>
        public static readonly DependencyProperty TriggerUpdateEventProperty = DependencyProperty.Register("TriggerUpdateEvent", typeof(System.Boolean), typeof(LoopThroughListItemsExtended), new System.Workflow.ComponentModel.PropertyMetadata(false));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("TriggerUpdateEvent")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue(false)]
        public bool TriggerUpdateEvent
        {
            get
            {
                return ((bool)(this.GetValue(TriggerUpdateEventProperty)));
            }
            set
            {
                this.SetValue(TriggerUpdateEventProperty, value);
            }
        }

        #endregion
    }
}

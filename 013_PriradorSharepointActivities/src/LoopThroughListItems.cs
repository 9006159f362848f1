/*
 * Sets one field to a fixed value on every item of a SharePoint list, or only on the items picked
 * out by a filter. Execute first checks the license. It then stores the execution context on the
 * base class and runs ExecuteInternal with elevated privileges, clearing the context again in a
 * finally block. ExecuteInternal reopens the site and web through SetUserToken and chooses the
 * items. When the processed filter is empty it takes every item; otherwise it builds a query from
 * the filter text, or opens a view by GUID or by name. Each chosen item goes to UpdateItem, which
 * either sends the change through the workflow item service or writes it straight to the item with
 * SystemUpdate.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Collections;
using System.Diagnostics;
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

namespace Prirador.Sharepoint.Activities
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class LoopThroughListItems : BaseSharepointActivity
    {
        #region __Context
        /// <summary>
        /// ExecuteInternal uses this context's web to reopen the site by URL, and UpdateItem passes
        /// the same context to the item-update helper when TriggerUpdateEvent is set.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.LoopThroughListItems));
        [ValidationOption(ValidationOption.Required)]
        [Description("Current SharePoint Site")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(__ContextProperty)));
            }
            set
            {
                base.SetValue(__ContextProperty, value);
            }
        }

        #endregion

        #region __ListId
        /// <summary>
        /// Must hold a GUID string, because ExecuteInternal passes it to the Guid constructor; any
        /// other format throws before any item is touched.
        /// </summary>
        public static readonly DependencyProperty __ListIdProperty = DependencyProperty.Register("__ListId", typeof(string), typeof(Prirador.Sharepoint.Activities.LoopThroughListItems));
        [ValidationOption(ValidationOption.Required)]
        [Description("ID of the list we are working with")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string __ListId
        {
            get
            {
                return ((string)(base.GetValue(__ListIdProperty)));
            }
            set
            {
                base.SetValue(__ListIdProperty, value);
            }
        }

        #endregion

        #region FieldName
        /// <summary>
        /// Used as the key of the changed-fields table on the service path, and as the item indexer
        /// and field lookup on the direct path.
        /// </summary>
        public static readonly DependencyProperty FieldNameProperty = DependencyProperty.Register("FieldName", typeof(string), typeof(Prirador.Sharepoint.Activities.LoopThroughListItems));
        [Description("Field Name")]
        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string FieldName
        {
            get
            {
                return ((string)(base.GetValue(FieldNameProperty)));
            }
            set
            {
                base.SetValue(FieldNameProperty, value);
            }
        }

        #endregion

        #region Value
        /// <summary>
        /// On the service path the value is passed on unchanged; on the direct path it is first
        /// normalized against the field definition of each item.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(Prirador.Sharepoint.Activities.LoopThroughListItems));
        [Description("Value")]
        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public object Value
        {
            get
            {
                return base.GetValue(ValueProperty);
            }
            set
            {
                base.SetValue(ValueProperty, value);
            }
        }

        #endregion

        #region Filter
        /// <summary>
        /// After ProcessStringField the result is one of four things: empty, meaning all items;
        /// query text accepted by TryBuildQuery; a view GUID; or a view name.
        /// </summary>
        public static readonly DependencyProperty FilterProperty = DependencyProperty.Register("Filter", typeof(string), typeof(Prirador.Sharepoint.Activities.LoopThroughListItems));
        [Description("Filter")]
        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string Filter
        {
            get
            {
                return ((string)(base.GetValue(FilterProperty)));
            }
            set
            {
                base.SetValue(FilterProperty, value);
            }
        }

        #endregion

        #region TriggerUpdateEvent
        /// <summary>
        /// The metadata default is false, so unless the flag is set, items are written directly
        /// with SystemUpdate.
        /// </summary>
        public static readonly DependencyProperty TriggerUpdateEventProperty = DependencyProperty.Register("TriggerUpdateEvent", typeof(bool), typeof(Prirador.Sharepoint.Activities.LoopThroughListItems), new PropertyMetadata(false));
        [Description("TriggerUpdateEvent")]
        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue(false)]
        [Browsable(true)]
        public bool TriggerUpdateEvent
        {
            get
            {
                return ((bool)(base.GetValue(TriggerUpdateEventProperty)));
            }
            set
            {
                base.SetValue(TriggerUpdateEventProperty, value);
            }
        }

        #endregion

        public LoopThroughListItems()
        {
            InitializeComponent();
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "LoopThroughListItems";
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense license = new VLicense();

            // When the license check fails the activity closes at once and no item is read or
            // changed.
            if (!license.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;

            try
            {
                // UpdateItem fetches IListItemService through ExecutionContext, so the context
                // must be set before the elevated call; it is valid only until the finally block
                // clears it.
                base.ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(ExecuteInternal);
            }
            catch (Exception ex)
            {
                // Any failure is traced and logged, then rethrown so that the workflow sees the
                // original exception.
                Trace.WriteLine(ex.ToString());
                this.LogException(ex);
                throw;
            }
            finally
            {
                base.ExecutionContext = null;
            }

            // Reached only after every selected item has been processed.
            return base.Execute(executionContext);
        }

        private void ExecuteInternal()
        {
            // Both the site and the web are disposed by the using blocks once all items have been
            // updated.
            using (var site = SetUserToken.OpenSiteAsUser(this.__Context.Web, this, this.__Context.Web.Url))
            using (var web = site.OpenWeb())
            {
                var currentList = web.Lists[new Guid(this.__ListId)];
                // The filter passes through ProcessStringField before use, so its final text can
                // differ from the text set in the designer.
                var viewQuery = ProcessStringField(this.Filter);

                if (String.IsNullOrEmpty(viewQuery))
                {
                    // Take all items
                    var allItems = SharePointWorkflowHelpers.GetItemsOrFolders(currentList);

                    // Every entry in the helper's result is updated; UpdateItem throws
                    // ArgumentNullException if any entry is null, which stops the remaining
                    // updates.
                    for (int i = 0; i < allItems.Count; i++)
                    {
                        var currentItem = allItems[i];
                        UpdateItem(currentItem);
                    }
                }
                else
                {
                    // Apply view or query
                    SPQuery query;
                    // The filter is tried in a fixed order: query text first, then a view GUID,
                    // then a view name. Text that TryBuildQuery accepts is therefore never looked
                    // up as a view.
                    if (!SharePointWorkflowHelpers.TryBuildQuery(viewQuery, out query))
                    {
                        Guid viewIdAsGuid;
                        if (Utils.GuidHelper.TryParseGuid(viewQuery, out viewIdAsGuid))
                        {
                            query = new SPQuery(currentList.Views[viewIdAsGuid]);
                        }
                        else
                        {
                            query = new SPQuery(currentList.Views[viewQuery]);
                        }
                    }

                    // Setting RowLimit to uint.MaxValue replaces any limit copied from the view,
                    // so every matching item is returned.
                    query.RowLimit = uint.MaxValue;
                    var items = currentList.GetItems(query);
                    foreach (SPListItem currentItem in items)
                    {
                        UpdateItem(currentItem);
                    }
                }
            }
        }

        private void UpdateItem(SPListItem currentItem)
        {
            if (currentItem == null)
            {
                throw new ArgumentNullException("currentItem");
            }

            if (this.TriggerUpdateEvent)
            {
                // The item service comes from the execution context that Execute set, so this path
                // works only during Execute.
                var ListItemService = (IListItemService)this.ExecutionContext.GetService(typeof(IListItemService));
                Hashtable changedFields = new Hashtable(); // <name, NewValue>
                // The table holds a single entry, FieldName mapped to Value, and the helper
                // receives the item ID and the parent list ID rather than the item itself.
                changedFields.Add(this.FieldName, this.Value);
                Net.SharePoint.SharePointAccountHelper.UpdateWorkflowItemData(this.__Context, currentItem.ID, currentItem.ParentList.ID, changedFields, ListItemService);
            }
            else
            {
                // The field definition is looked up by FieldName, and an unknown name fails here
                // before anything is saved.
                currentItem[this.FieldName] = Net.SharePoint.SharePointAccountHelper.NormalizeFieldValue(currentItem.Fields.GetField(this.FieldName), this.Value);
                // SystemUpdate saves the item without changing its Modified and Editor values.
                currentItem.SystemUpdate();
            }
        }
    }
}

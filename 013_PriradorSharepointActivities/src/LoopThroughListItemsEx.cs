/*
 * Workflow activity that writes one set of field values into many items of a single list. The list
 * is found on the current web by ListId. The items come from the whole list when Filter is empty,
 * or else from a query built from the Filter text or from a view identified by that text. Each
 * item goes to LoopThrought, which hands the values to the workflow's IListItemService when
 * TriggerUpdateEvent is true. Otherwise LoopThrought sets the values directly and saves the item
 * with SystemUpdate. Execute keeps the execution context in a field so LoopThrought can get that
 * service, runs DoWork elevated, and clears the context afterwards.
 */
namespace Prirador.Sharepoint.Activities
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Diagnostics;
    using System.Workflow.ComponentModel;
    using System.Workflow.ComponentModel.Compiler;
    using System.Workflow.ComponentModel.Serialization;
    using System.Workflow.Runtime;
    using Microsoft.SharePoint;
    using System.Security;
    using Prirador.Sharepoint.Activities.Net.SharePoint;
    using Prirador.Sharepoint.Activities.Utils;
using Microsoft.SharePoint.Workflow;


    [System.ComponentModel.LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class LoopThroughListItemsEx : BaseSharepointActivity
    {
        #region DependencyPropeties
        /// <summary>
        /// Its Web is the starting point for opening the site, and the context itself is passed on
        /// to the workflow item update in LoopThrought.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(LoopThroughListItemsEx));
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        [ValidationOption(ValidationOption.Required)]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(LoopThroughListItemsEx.__ContextProperty)));
            }
            set
            {
                base.SetValue(LoopThroughListItemsEx.__ContextProperty, value);
            }
        }

        /// <summary>
        /// Parsed with the Guid constructor in DoWork, so a value that is not a GUID throws
        /// FormatException before any item is read.
        /// </summary>
        public static readonly DependencyProperty ListIdProperty = DependencyProperty.Register("ListId", typeof(string), typeof(LoopThroughListItemsEx));
        [Description("Current List Id")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public string ListId
        {
            get
            {
                return ((string)(base.GetValue(LoopThroughListItemsEx.ListIdProperty)));
            }
            set
            {
                base.SetValue(LoopThroughListItemsEx.ListIdProperty, value);
            }
        }

        public static readonly DependencyProperty ListItemProperty = DependencyProperty.Register("ListItem", typeof(int), typeof(LoopThroughListItemsEx));
        [Description("Don't used")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public int ListItem
        {
            get
            {
                return ((int)(base.GetValue(LoopThroughListItemsEx.ListItemProperty)));
            }
            set
            {
                base.SetValue(LoopThroughListItemsEx.ListItemProperty, value);
            }
        }

        /// <summary>
        /// Map from field key to new value. String keys are resolved with Fields.GetField and Guid
        /// keys by field ID. Keys of any other type are skipped when fields are written directly.
        /// </summary>
        public static readonly DependencyProperty ItemPropertiesProperty = DependencyProperty.Register("ItemProperties", typeof(System.Collections.Hashtable), typeof(LoopThroughListItemsEx));
        public System.Collections.Hashtable ItemProperties
        {
            get
            {
                return ((System.Collections.Hashtable)(base.GetValue(LoopThroughListItemsEx.ItemPropertiesProperty)));
            }
            set
            {
                base.SetValue(LoopThroughListItemsEx.ItemPropertiesProperty, value);
            }
        }

        /// <summary>
        /// The text is first passed through ProcessStringField. The result is then tried as query
        /// text, then as a view GUID, then as a view name, in that order.
        /// </summary>
        public static readonly DependencyProperty FilterProperty = DependencyProperty.Register("Filter", typeof(string), typeof(LoopThroughListItemsEx));

        [Description("Filter")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public string Filter
        {
            get
            {
                return ((string)(base.GetValue(LoopThroughListItemsEx.FilterProperty)));
            }
            set
            {
                base.SetValue(LoopThroughListItemsEx.FilterProperty, value);
            }
        }

        /// <summary>
        /// Defaults to false. When true, each item is updated through IListItemService, and this
        /// activity does not call SystemUpdate itself.
        /// </summary>
        public static readonly DependencyProperty TriggerUpdateEventProperty = DependencyProperty.Register("TriggerUpdateEvent", typeof(bool), typeof(LoopThroughListItemsEx), new PropertyMetadata(false));

        [Description("TriggerUpdateEvent")]
        [DefaultValue(false)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public bool TriggerUpdateEvent
        {
            get
            {
                return ((bool)(base.GetValue(LoopThroughListItemsEx.TriggerUpdateEventProperty)));
            }
            set
            {
                base.SetValue(LoopThroughListItemsEx.TriggerUpdateEventProperty, value);
            }
        }
        #endregion

        public LoopThroughListItemsEx()
        {
            this.InitializeComponent();
        }

        

        /// <summary>
        /// Returns Closed without reading the list when the license check fails; otherwise the
        /// result comes from the base Execute after all items are processed.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense vlicense = new VLicense();
            if (!vlicense.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }
            try
            {
                // Stored because LoopThrought, which runs inside the elevated delegate, reads it
                // to get IListItemService.
                this.ExecutionContext = executionContext;
                Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(DoWork);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                base.LogException(ex);
                throw;
            }
            finally
            {
                this.ExecutionContext = null;
            }
            return base.Execute(executionContext);
        }


        void DoWork()
        {
            // Site and web are opened from the current web's URL and disposed by the using blocks,
            // even when an item update throws.
            using (SPSite site = SetUserToken.OpenSiteAsUser(__Context.Web, this, __Context.Web.Url))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // The list is looked up by ID on the web opened here, not on the workflow's
                    // own web object.
                    SPList list = web.Lists[new Guid(ListId)];
                    var filter = ProcessStringField(Filter);
                    // An empty processed filter means every item or folder returned by
                    // GetItemsOrFolders is processed.
                    if (string.IsNullOrEmpty(filter))
                    {
                        SPListItemCollection items = SharePointWorkflowHelpers.GetItemsOrFolders(list);
                        // Items are read by index and each one is updated as soon as it is
                        // reached; an exception stops the loop, and earlier items keep their
                        // changes.
                        for (int i = 0; i < items.Count; i++)
                        {
                            SPListItem item = items[i];

                            LoopThrought(item);
                        }
                    }
                    else
                    {
                        SPQuery query;
                        Guid viewGuid;
                        // When the text cannot be built into a query, a GUID selects a view by its
                        // ID, and any other text is used as a view name.
                        if (!SharePointWorkflowHelpers.TryBuildQuery(filter, out query))
                        {
                            if (GuidHelper.TryParseGuid(filter, out viewGuid))
                            {
                                query = new SPQuery(list.Views[viewGuid]);
                            }
                            else
                            {
                                //assume filter is "View"
                                query = new SPQuery(list.Views[filter]);
                            }
                        }
                        // Sets the row limit to the largest possible value, overriding any limit
                        // carried over from a view, so that all matching items come back from one
                        // GetItems call.
                        query.RowLimit = uint.MaxValue;
                        SPListItemCollection items = list.GetItems(query);

                        foreach (SPListItem item in items)
                        {
                            LoopThrought(item);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Null items are rejected at once with ArgumentNullException, before any field is read.
        /// </summary>
        void LoopThrought(SPListItem currentItem)
        {
            if (currentItem == null)
            {
                throw new ArgumentNullException("currentItem");
            }
            if (TriggerUpdateEvent)
            {
                // This is the reason Execute keeps ExecutionContext in a field: the service is
                // only reachable through it.
                var service = this.ExecutionContext.GetService<IListItemService>();
                var fieldOther = ItemProperties;

                // Only the item ID and the list ID are passed, together with ItemProperties. The
                // method then returns, skipping the direct field writes and SystemUpdate below.
                SharePointAccountHelper.UpdateWorkflowItemData(__Context, currentItem.ID, currentItem.ParentList.ID,fieldOther, service);
                return;
            }
            object val = null;
            // Each value is converted to the target field's type by NormalizeFieldValue before it
            // is assigned, so one raw value can suit different field types.
            foreach (object fieldO in ItemProperties.Keys)
            {
                val = ItemProperties[fieldO];
                if (fieldO is string)
                {
                    currentItem[(string)fieldO] = SharePointAccountHelper.NormalizeFieldValue(currentItem.Fields.GetField((string)fieldO), val);
                }
                else if (fieldO is Guid)
                {
                    currentItem[(Guid)fieldO] = SharePointAccountHelper.NormalizeFieldValue(currentItem.Fields[(Guid)fieldO], val);
                }
            }
            // A single save per item, made after all of its fields are set. SystemUpdate leaves
            // the Modified and Modified By values unchanged.
            currentItem.SystemUpdate();
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "LoopThroughListItemsEx";
        }
    }
}

/*
 * A SharePoint workflow activity that finds one item in the list at ListUrl and writes a link to
 * it into OutputText. Execute first runs a license check, then stores the execution context and
 * runs ExecuteElevated under SPSecurity.RunWithElevatedPrivileges, clearing the context in a
 * finally block. ExecuteElevated opens the site through SetUserToken.OpenSiteAsUser, resolves the
 * list from its folder, asks GetListItem for a match and builds the URL according to UrlMode. The
 * inputs and the output are workflow dependency properties that the designer binds.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Security.Cryptography;
using Microsoft.SharePoint.WorkflowActions;
using Microsoft.SharePoint.WebPartPages.Communication;
using System.Data;
using System.Web.UI;
using Microsoft.SharePoint.Taxonomy;
using System.Workflow.Runtime;
using ZaltaVex.Licensing.v3;

using Prirador.Sharepoint.Activities.Utils;

namespace Prirador.Sharepoint.Activities
{
    /// <summary>
    /// The license provider attribute names the manager type; the check itself happens at the start
    /// of Execute.
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class GetListItemUrlExtended : BaseSharepointActivity
    {
        public GetListItemUrlExtended()
        {
            InitializeComponent();
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            var _l = new VLicense();
            // When the check fails, the activity closes at once, so no lookup runs and OutputText
            // is not set.
            if (!_l.CheckLicense(this, executionContext, true))
            {
                // no valid license
                return ActivityExecutionStatus.Closed;
            }
            try
            {
                // The context is held only while the elevated delegate runs; the finally block
                // resets it even when the delegate throws.
                ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(ExecuteElevated);
            }      
            catch (Exception exception)
            {
                Trace.WriteLine(exception.ToString());
                LogException(exception);
                // The exception is traced and logged, then rethrown with its stack intact, so the
                // workflow sees the failure.
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }
            // The returned status comes from the base class once OutputText has been set.
            return base.Execute(executionContext);

           

        }

        private void ExecuteElevated()
        {
            // The site is opened from the workflow's web and the list URL; both using blocks
            // dispose the site and web objects.
            using (var site = SetUserToken.OpenSiteAsUser(this.__Context.Web, this, ListUrl))
            {
                using (SPWeb outerweb = site.OpenWeb())
                {
                    var listFolder = outerweb.GetFolder(ListUrl);
                    // An unknown path fails here with a message, before the list indexer is ever
                    // reached.
                    if (!listFolder.Exists)
                    {
                        throw new InvalidOperationException(string.Format("List at {0} does not exist!", ListUrl));
                    }
                    // The folder's ParentListId maps the URL to its list, so ListUrl may point at
                    // the list root or a folder in it.
                    var list = outerweb.Lists[listFolder.ParentListId];
                    var queryText = ProcessStringField(Query);
                    var itemReturned = GetListItem(list, queryText);
                    if (itemReturned == null)
                    {
                        throw new InvalidOperationException(string.Format("Could not find any item in '{0}', using '{1}' query.", list.Title, queryText));
                    }
                    var url = itemReturned.ParentList.ParentWeb.Site.Url;
                    if (site.ServerRelativeUrl != "/")
                    {
                        // site is a subsite
                        var index = url.LastIndexOf(itemReturned.ParentList.ParentWeb.Site.ServerRelativeUrl);
                        url = url.Substring(0, index);
                    }
                    if (url.EndsWith("/"))
                    {
                        // site url's last char is "/" so remove it
                        url = url.Substring(0, url.Length - 1);
                    }
                    // UrlMode 0 gives the display form, 1 the edit form and 2 the item's own URL;
                    // any other value leaves OutputText unchanged before it is encoded.
                    switch (UrlMode)
                    {
                        case 0:
                            OutputText = string.Format("{0}{1}?ID={2}", url, itemReturned.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl, string.IsNullOrEmpty(itemReturned.RecurrenceID) ? itemReturned.ID.ToString() : itemReturned.RecurrenceID);
                            break;
                        case 1:
                            OutputText = string.Format("{0}{1}?ID={2}", url, itemReturned.ParentList.Forms[PAGETYPE.PAGE_EDITFORM].ServerRelativeUrl, string.IsNullOrEmpty(itemReturned.RecurrenceID) ? itemReturned.ID.ToString() : itemReturned.RecurrenceID);
                            break;
                        case 2:
                            // The item's Url is relative to its web, so it is joined to the web
                            // URL with a slash.
                            OutputText = outerweb.Url + "/" + itemReturned.Url;
                            break;
                    }
                    // Only path encoding is applied; spaces become %20 and the query string is
                    // left as it is.
                    OutputText = HttpUtility.UrlPathEncode(OutputText);
                }
            }
        }

        /// <summary>
        /// Returns the first matching item, or null when nothing matches; the caller turns null
        /// into an error.
        /// </summary>
        private SPListItem GetListItem(SPList list, string queryOrView)
        {
            // With no query text, the first entry from GetItemsOrFolders is used, or null for an
            // empty list.
            if (string.IsNullOrEmpty(queryOrView))
            {
                var allItems = SharePointWorkflowHelpers.GetItemsOrFolders(list);
                if (allItems.Count == 0)
                {
                    return null;
                }
                return allItems[0];
            }
            SPQuery parsedQuery;
            // Text that does not parse as a query is taken as a view: first as a GUID view ID,
            // otherwise as a view title.
            if (!SharePointWorkflowHelpers.TryBuildQuery(queryOrView, out parsedQuery))
            {
                Guid viewId;
                if (GuidHelper.TryParseGuid(queryOrView, out viewId))
                {
                    parsedQuery = new SPQuery(list.Views[viewId]);
                }
                else
                {
                    parsedQuery = new SPQuery(list.Views[queryOrView]);
                }
            }
            // Only the first row is needed, so the limit also overrides any row limit copied from
            // a view.
            parsedQuery.RowLimit = 1;
            var items = list.GetItems(parsedQuery);
            if (items.Count == 0)
            {
                return null;
            }
            return items[0];
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "GetListItemUrlExtended";
        }

        /// <summary>
        /// Supplies the Web from which ExecuteElevated opens the site.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(GetListItemUrlExtended));

        [Description("Current SharePoint Site")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public WorkflowContext __Context
        {
            get { return ((WorkflowContext)(base.GetValue(GetListItemUrlExtended.__ContextProperty))); }
            set { base.SetValue(GetListItemUrlExtended.__ContextProperty, value); }
        }

        public static readonly DependencyProperty ListUrlProperty = System.Workflow.ComponentModel.DependencyProperty.Register("ListUrl", typeof(System.String), typeof(GetListItemUrlExtended));

        [Description("List Url")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public string ListUrl
        {
            get { return ((string)(base.GetValue(GetListItemUrlExtended.ListUrlProperty))); }
            set { base.SetValue(GetListItemUrlExtended.ListUrlProperty, value); }
        }

        public static readonly DependencyProperty QueryProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Query", typeof(System.String), typeof(GetListItemUrlExtended));

        [Description("Query")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public string Query
        {
            get { return ((string)(base.GetValue(GetListItemUrlExtended.QueryProperty))); }
            set { base.SetValue(GetListItemUrlExtended.QueryProperty, value); }
        }

        /// <summary>
        /// The code reads this value as a mode selector (0, 1 or 2) and not as an item ID.
        /// </summary>
        public static readonly DependencyProperty UrlModeProperty = System.Workflow.ComponentModel.DependencyProperty.Register("UrlMode", typeof(System.Int32), typeof(GetListItemUrlExtended), new PropertyMetadata(default(DependencyPropertyOptions)));

        [Description("ID of the list item we are working with")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public Int32 UrlMode
        {
            get { return ((Int32)(base.GetValue(GetListItemUrlExtended.UrlModeProperty))); }
            set { base.SetValue(GetListItemUrlExtended.UrlModeProperty, value); }
        }

        /// <summary>
        /// Receives the encoded URL built in ExecuteElevated.
        /// </summary>
        public static readonly DependencyProperty OutputTextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("OutputText", typeof(System.String), typeof(GetListItemUrlExtended));

        [Description("Output Text")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public string OutputText
        {
            get { return ((string)(base.GetValue(GetListItemUrlExtended.OutputTextProperty))); }
            set { base.SetValue(GetListItemUrlExtended.OutputTextProperty, value); }
        }
    }

}

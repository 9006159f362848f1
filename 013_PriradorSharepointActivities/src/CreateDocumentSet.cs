/*
 * Workflow activity that turns a folder, found by its URL, into a SharePoint document set named
 * after FolderName. Execute checks the license, then runs CreateDocumentSetInSharePoint under
 * elevated privileges, with the base ExecutionContext set only for that call. That method opens
 * the site for ListItemUrl and resolves the folder and its parent list. It then asks
 * GetSetContentType for the list's Document Set content type and calls DocumentSet.Create with it.
 * Any failure is traced, logged and rethrown so the workflow sees it.
 */
using System;
using System.ComponentModel;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using System.Diagnostics;
using Microsoft.Office.DocumentManagement.DocumentSets;

namespace Prirador.Sharepoint.Activities
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class CreateDocumentSet : BaseSharepointActivity
    {

        [ValidationOption(ValidationOption.Required)]
        [Description("Current SharePoint Site")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public WorkflowContext __Context
        {
            get { return ((WorkflowContext)(base.GetValue(CreateDocumentSet.__ContextProperty))); }
            set { base.SetValue(CreateDocumentSet.__ContextProperty, value); }
        }

        /// <summary>
        /// Backing store for __Context. The designer binds the current SharePoint context here, and
        /// its Web is the starting point for opening the target site.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(CreateDocumentSet));

        #region Properties
        public static readonly DependencyProperty __ListIdProperty = DependencyProperty.Register("__ListId", typeof(string), typeof(CreateDocumentSet));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("ID of the list we are working with")]
        public string __ListId
        {
            get { return ((string)(base.GetValue(CreateDocumentSet.__ListIdProperty))); }
            set { base.SetValue(CreateDocumentSet.__ListIdProperty, value); }
        }

        /// <summary>
        /// ListItemUrl is used twice: to open the site collection, and, within the opened web, as
        /// the URL of the folder that becomes the parent of the new document set.
        /// </summary>
        public static readonly DependencyProperty ListItemUrlProperty = DependencyProperty.Register("ListItemUrl", typeof(string), typeof(CreateDocumentSet));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("URL of the list item")]
        public string ListItemUrl
        {
            get { return ((string)(base.GetValue(CreateDocumentSet.ListItemUrlProperty))); }
            set { base.SetValue(CreateDocumentSet.ListItemUrlProperty, value); }
        }

        /// <summary>
        /// FolderName is both the name argument of DocumentSet.Create and the "Name" entry in the
        /// properties table passed with it.
        /// </summary>
        public static readonly DependencyProperty FolderNameProperty = DependencyProperty.Register("FolderName", typeof(string), typeof(CreateDocumentSet));

        [ValidationOption(ValidationOption.Required)]
        [Description("ID of the list item we are working with")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string FolderName
        {
            get { return ((string)(base.GetValue(CreateDocumentSet.FolderNameProperty))); }
            set { base.SetValue(CreateDocumentSet.FolderNameProperty, value); }
        }
        #endregion
        public CreateDocumentSet()
            : base()
        {
            this.InitializeComponent();
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "CreateDocumentSet";
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            var lic1 = new VLicense();
            // When the license check fails, the activity closes at once and no SharePoint work is
            // done.
            if (!lic1.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;
            try
            {
                // The base ExecutionContext is set only while the elevated delegate runs. The
                // finally block clears it whether creation succeeds or throws.
                base.ExecutionContext = executionContext;
                // RunWithElevatedPrivileges applies to SharePoint objects created inside the
                // delegate, which is why the site is opened within CreateDocumentSetInSharePoint
                // instead of reusing __Context.Web directly.
                SPSecurity.RunWithElevatedPrivileges(CreateDocumentSetInSharePoint);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
                LogException(e);
                // Rethrowing after logging lets the workflow runtime fault the activity instead of
                // carrying on as if the set existed.
                throw;
            }
            finally
            {
                base.ExecutionContext = null;
            }
            return base.Execute(executionContext);
        }

        private void CreateDocumentSetInSharePoint()
        {
            // The site and web are created inside the elevated delegate and disposed by these
            // using blocks, so this method owns them.
            using (var site = SetUserToken.OpenSiteAsUser(__Context.Web, this, this.ListItemUrl))
            {
                using (var web = site.OpenWeb())
                {
                    // Allowing unsafe updates lets the object model write without a form digest.
                    // The finally block switches it back off even when creation throws.
                    web.AllowUnsafeUpdates = true;
                    try
                    {
                        var folder = web.GetFolder(this.ListItemUrl);
                        if (folder == null)
                            throw new System.ArgumentException("Couldn't find folder by url '" + this.ListItemUrl + "'", "ListItemUrl");
                        // The parent list is looked up by the folder's ParentListId, so the folder
                        // has to belong to a list in this web.
                        var parentList = web.Lists[folder.ParentListId];
                        var properties = new System.Collections.Hashtable
                        {
                            {"Name", this.FolderName},
                        };
                        // Without a Document Set content type on the list there is nothing to
                        // create the set from, so this is raised as an error rather than skipped.
                        var docSetContType = GetSetContentType(parentList);
                        if (docSetContType == null)
                        {
                            throw new System.ArgumentException("Could not find Document Set content type in '" + parentList.Title + "' list.");
                        }
                        // The final true asks DocumentSet.Create to provision the content type's
                        // default documents in the new set.
                        DocumentSet.Create(folder, this.FolderName, docSetContType.Id, properties, true);
                    }
                    finally
                    {
                        web.AllowUnsafeUpdates = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first list content type whose ID descends from the built-in Document Set ID,
        /// in collection order. It returns null when the list has content types disabled or when
        /// none match. A list's copy of the Document Set type has an ID that extends the built-in
        /// one, so IsChildOf matches it.
        /// </summary>
        private static SPContentType GetSetContentType(SPList list)
        {
            SPContentType docSetContType = null;

            if (list.ContentTypesEnabled)
            {
                // Find Document Set content type in parent list
                foreach (SPContentType contType in list.ContentTypes)
                {
                    if (contType.Id.IsChildOf(SPBuiltInContentTypeId.DocumentSet))
                    {
                        docSetContType = contType;
                        break;
                    }
                }
            }
            return docSetContType;
        }
    }
}

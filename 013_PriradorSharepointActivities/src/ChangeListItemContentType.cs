/*
 * Workflow activity that switches a list item to another content type of its list. The item is
 * addressed by ListItemUrl. When that is empty, the URL is built from the current web and the item
 * found through __ListId and __ListItem. Inside RunWithElevatedPrivileges, the site returned by
 * SetUserToken.OpenSiteAsUser for that URL is opened and the URL is normalized. The item is then
 * fetched, and its ContentTypeId field is set to the Id of the content type named ContentTypeName
 * in the item's parent list. Errors are traced, logged and rethrown.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;

namespace Prirador.Sharepoint.Activities
{
    /// <summary>
    /// Changes list item content type
    /// </summary>
    [System.ComponentModel.LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]

    public class ChangeListItemContentType : BaseSharepointActivity
    {
         #region Dependency Properties decl


        /// <summary>
        /// Bound workflow context; its Web resolves the fallback item URL and is passed to
        /// OpenSiteAsUser.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.ChangeListItemContentType));


        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]


        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.ChangeListItemContentType.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ChangeListItemContentType.__ContextProperty, value);
            }
        }


        /// <summary>
        /// List GUID string, read only when ListItemUrl is empty; new Guid then throws on a null or
        /// malformed value.
        /// </summary>
        public static readonly DependencyProperty __ListIdProperty = DependencyProperty.Register("__ListId", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ChangeListItemContentType));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("ID of the list we are working with")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]

        public System.String __ListId
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ChangeListItemContentType.__ListIdProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ChangeListItemContentType.__ListIdProperty, value);
            }
        }

        /// <summary>
        /// Item ID inside the list from __ListId, also read only in the fallback used when
        /// ListItemUrl is empty.
        /// </summary>
        public static readonly DependencyProperty __ListItemProperty = DependencyProperty.Register("__ListItem", typeof(System.Int32), typeof(Prirador.Sharepoint.Activities.ChangeListItemContentType));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("ID of the list item we are working with")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]

        public System.Int32 __ListItem
        {
            get
            {
                return ((int)(base.GetValue(Prirador.Sharepoint.Activities.ChangeListItemContentType.__ListItemProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ChangeListItemContentType.__ListItemProperty, value);
            }
        }



        /// <summary>
        /// Main way to address the item; an empty value triggers the ID-based lookup in Execute.
        /// </summary>
        public static readonly DependencyProperty ListItemUrlProperty = DependencyProperty.Register("ListItemUrl", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ChangeListItemContentType));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("URL of the list item")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]
        public System.String ListItemUrl
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ChangeListItemContentType.ListItemUrlProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ChangeListItemContentType.ListItemUrlProperty, value);
            }
        }

        /// <summary>
        /// Looked up in the parent list's ContentTypes collection, so the content type must be
        /// attached to that list and not merely exist on the site.
        /// </summary>
        public static readonly DependencyProperty ContentTypeNameProperty = DependencyProperty.Register("ContentTypeName", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ChangeListItemContentType));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Name of content type")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]
        public System.String ContentTypeName
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ChangeListItemContentType.ContentTypeNameProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ChangeListItemContentType.ContentTypeNameProperty, value);
            }
        }

        #endregion



        public ChangeListItemContentType()
        {
            InitializeComponent();
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense vl = new VLicense();

            if (!vl.CheckLicense(this,executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }
            
            try
            {
                ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // Copied to a local so the fallback can replace it without changing the bound
                    // property.
                    string listItemUrl = ListItemUrl;
                    if (string.IsNullOrEmpty(listItemUrl))
                    {
                        // SPListItem.Url is relative to its web, so it is joined to the web URL
                        // with a slash; a web URL W and item URL Lists/Tasks/1_.000 give
                        // W/Lists/Tasks/1_.000.
                        SPListItem currentItem = __Context.Web.Lists[new Guid(__ListId)].GetItemById(__ListItem);
                        listItemUrl = __Context.Web.Url + "/" + currentItem.Url;
                    }

                    // The item URL is passed as the location to open, and the resulting site and
                    // web are disposed by the using blocks.
                    using (SPSite site = SetUserToken.OpenSiteAsUser(__Context.Web, this, listItemUrl))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            // Lets the update below pass without a form digest check, for example
                            // during a GET request; the finally block turns the flag off again
                            // even if the update throws.
                            web.AllowUnsafeUpdates = true;
                            try
                            {
                                // The raw URL is used to open the site above, and only the
                                // normalized form reaches GetListItem.
                                listItemUrl = SharePointWorkflowHelpers.NormalizeListItemUrl(listItemUrl);
                                SPListItem listItem = web.GetListItem(listItemUrl);
                                LogComment(string.Format("Changing content type of '{0}' item to '{1}'", listItemUrl, ContentTypeName));
                                SPContentType newCt = listItem.ParentList.ContentTypes[ContentTypeName];
                            
                                // Writing the built-in ContentTypeId field moves the item to the
                                // new content type; Update persists the change.
                                listItem[SPBuiltInFieldId.ContentTypeId] = newCt.Id;
                                listItem.Update();
                                
                                LogComment("Content type have been changed");
                            }

                            finally
                            {
                                web.AllowUnsafeUpdates = false;
                            }
                        }
                    }
                });
                
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                LogException(ex);
                throw;
            }
            finally
            {
                ExecutionContext = null;

            }

            // On success the returned status comes from base.Execute.
            return base.Execute(executionContext);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "ChangeListItemContentType";
        }
    }
}

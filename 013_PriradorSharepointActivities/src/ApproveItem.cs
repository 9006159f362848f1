/*
 * Workflow activity that approves one SharePoint list item or document. Execute first passes a
 * license check. Then, inside RunWithElevatedPrivileges, it opens the site returned by
 * SetUserToken.OpenSiteAsUser for the web from __Context. It finds the list by the GUID in ListId
 * and the item by the integer ListItem, and approves the item with Comment. Document items are
 * approved through their SPFile; other items get their moderation status set and are saved. Errors
 * are traced, logged and rethrown, and ExecutionContext is set only while Execute runs.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;

namespace Prirador.Sharepoint.Activities
{
    /// <summary>
    /// Approves item
    /// </summary>
    [System.ComponentModel.LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]

    public class ApproveItem : BaseSharepointActivity
    {
         #region Dependency Properties decl


        /// <summary>
        /// Bound workflow context; its Web is both the web passed to OpenSiteAsUser and the source
        /// of the URL the site is opened from.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.ApproveItem));


        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]


        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.ApproveItem.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ApproveItem.__ContextProperty, value);
            }
        }


        /// <summary>
        /// Holds the list GUID as a string; Execute parses it with new Guid, so a null or non-GUID
        /// value throws and the activity faults.
        /// </summary>
        public static readonly DependencyProperty ListIdProperty = DependencyProperty.Register("ListId", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ApproveItem));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("ID of the list we are working with")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]

        public System.String ListId
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ApproveItem.ListIdProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ApproveItem.ListIdProperty, value);
            }
        }

        /// <summary>
        /// Integer ID of the item inside the list given by ListId, passed to SPList.GetItemById.
        /// </summary>
        public static readonly DependencyProperty ListItemProperty = DependencyProperty.Register("ListItem", typeof(System.Int32), typeof(Prirador.Sharepoint.Activities.ApproveItem));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("ID of the list item we are working with")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]

        public System.Int32 ListItem
        {
            get
            {
                return ((int)(base.GetValue(Prirador.Sharepoint.Activities.ApproveItem.ListItemProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ApproveItem.ListItemProperty, value);
            }
        }

        /// <summary>
        /// Unlike the other properties, Comment is registered with an empty-string default, so an
        /// unbound Comment reads as empty rather than null.
        /// </summary>
        public static readonly DependencyProperty CommentProperty = DependencyProperty.Register("Comment", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ApproveItem), new PropertyMetadata(string.Empty));
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Comment")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]

        public System.String Comment
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ApproveItem.CommentProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ApproveItem.CommentProperty, value);
            }
        }

        #endregion



        public ApproveItem()
        {
            InitializeComponent();
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // When CheckLicense returns false the activity closes at once without touching the
            // item.
            VLicense vl = new VLicense();

            if (!vl.CheckLicense(this,executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }
            
            try
            {
                // Set before any work so members called during Execute can reach the context; the
                // finally block clears it even when an exception escapes.
                ExecutionContext = executionContext;
                // The delegate runs under SharePoint's elevated application-pool identity; the
                // site and web opened inside it are disposed by the using blocks before the
                // delegate returns.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = SetUserToken.OpenSiteAsUser(__Context.Web, this, __Context.Web.Url))
                    {
                        using (SPWeb SPWeb = site.OpenWeb())
                        {
                            SPList Site_list = SPWeb.Lists[new Guid(ListId)];
                            SPListItem listItem = Site_list.GetItemById(ListItem);

                            // A non-null File means the item is a document, so approval goes
                            // through SPFile.Approve; the null-coalescing keeps a null Comment
                            // from reaching it.
                            if (listItem.File != null)
                            {
                                listItem.File.Approve(Comment ?? string.Empty);
                            }
                            else
                            {
                                // Items without a file are approved by writing the moderation
                                // status and comment directly; Update is needed to persist both
                                // changes.
                                listItem.ModerationInformation.Status = SPModerationStatusType.Approved;
                                listItem.ModerationInformation.Comment = Comment;
                                listItem.Update();
                            }

                            // Concatenating a null Comment gives an empty quoted comment in the
                            // log rather than an exception.
                            LogComment("Item '" + listItem.Url + "' has been approved with comment '" + Comment + "'");
                        }
                    }     
                });
                
            }
            catch (Exception ex)
            {
                // The exception is traced and logged, then rethrown with a bare throw, so the
                // original stack trace is kept and the activity faults.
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
            this.Name = "ApproveItem";
        }
    }
}

/*
 * Workflow activity that assigns a new page layout to a publishing page. Execute requires
 * publishing features on the context site's web application. It then calls ChangePageTemplate
 * under RunWithElevatedPrivileges, between two log entries. ChangePageTemplate opens the page's
 * site and resolves the layout through GetPageLayout. It finds the page with a CAML query that
 * CreateListViewQuery builds from the page's file name, sets the layout and saves the page. A
 * missing layout or page becomes an exception, which Execute traces, logs and rethrows.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Text;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Administration;

namespace Prirador.Sharepoint.Activities
{
    /// <summary>
    /// Changes page layout
    /// </summary>
    [System.ComponentModel.LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]

    public class ChangePageLayout : BaseSharepointActivity
    {
        #region Dependency Properties decl


        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.ChangePageLayout));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.ChangePageLayout.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ChangePageLayout.__ContextProperty, value);
            }
        }

        /// <summary>
        /// Full URL of the publishing page; the site is opened from it, and its last path segment
        /// becomes the file name to search for.
        /// </summary>
        public static readonly DependencyProperty PageUrlProperty = DependencyProperty.Register("PageUrl", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ChangePageLayout));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        [Description("Page Url")]
        [ValidationOption(ValidationOption.Required)]
        public System.String PageUrl
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ChangePageLayout.PageUrlProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ChangePageLayout.PageUrlProperty, value);
            }
        }

        /// <summary>
        /// Compared with both the Title and the Name of each available layout, ignoring case.
        /// </summary>
        public static readonly DependencyProperty NewLayoutNameProperty = DependencyProperty.Register("NewLayoutName", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ChangePageLayout));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("name of the layout")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]
        public System.String NewLayoutName
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ChangePageLayout.NewLayoutNameProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ChangePageLayout.NewLayoutNameProperty, value);
            }
        }

        #endregion



        public ChangePageLayout()
        {
            InitializeComponent();
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense vl = new VLicense();

            if (!vl.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }

            try
            {
                ExecutionContext = executionContext;
                // Checked before elevation, so a web application without publishing features fails
                // before any site is opened.
                if (!SharePointWorkflowHelpers.HasPublishingFeatures(__Context.Site.WebApplication))
                {
                    // Thrown inside the try, so this message is also traced, logged and rethrown
                    // by the catch block.
                    throw new Exception("ChangePageLayout activity can work with MOSS only.");
                }

                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    LogComment(string.Format(
                                      "Changing page layout of '{0}' item to '{1}'",
                                      PageUrl,
                                      NewLayoutName));
                    
                    ChangePageTemplate(PageUrl, NewLayoutName);
                    
                    LogComment("Page layout has been changed");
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

            return base.Execute(executionContext);
        }

        private string ChangePageTemplate(string fullPageUrl, string newLayoutName)
        {
            // Null arguments are rejected before any site is opened; these throws sit outside the
            // try, so the ArgumentOutOfRangeException handler does not touch them.
            if (fullPageUrl == null)
                throw new ArgumentNullException("fullPageUrl");
            if (newLayoutName == null)
                throw new ArgumentNullException("newLayoutName");

            string layoutUrl = string.Empty;

            // Path.GetFileName keeps only the part after the last slash, so a URL ending in
            // /Pages/home.aspx yields home.aspx for the FileLeafRef query.
            string pageUrl = Path.GetFileName(fullPageUrl);

            using (SPSite site = SetUserToken.OpenSiteAsUser(__Context.Web, this, fullPageUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // Wraps the web for publishing calls; GetPageLayout builds its own wrapper
                    // from the same web.
                    PublishingWeb pWeb = PublishingWeb.GetPublishingWeb(web);

                    try
                    {
                        // The layout is resolved first, so a missing layout is reported even when
                        // the page does not exist either.
                        PageLayout newLayout = GetPageLayout(web, newLayoutName);

                        if (newLayout != null)
                        {
                            // Takes the first page whose file name matches; the catch block treats
                            // an ArgumentOutOfRangeException, as from indexing an empty result, as
                            // a missing page.
                            PublishingPage page = pWeb.GetPublishingPages(CreateListViewQuery(pageUrl))[0];
                            page.Layout = newLayout;
                            // The name of the layout just assigned is read back from the page and
                            // becomes the return value.
                            layoutUrl = page.Layout.Name;
                            page.Update();
                        }
                        else
                        {
                            throw new Exception(string.Format("Page Layout {0} does not exist.", newLayoutName));
                        }
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // Any ArgumentOutOfRangeException raised in the try, not only one from the
                        // page lookup, is reported as a missing page.
                        throw new Exception(string.Format("Page {0} does not exist.", fullPageUrl));
                    }
                }
            }

            return layoutUrl;
        }

        /// <summary>
        /// Builds a CAML Where clause that compares FileLeafRef, the file name, with pageName;
        /// SecurityElement.Escape turns characters such as &amp; and &lt; into XML entities so the
        /// name cannot break the query XML.
        /// </summary>
        private static string CreateListViewQuery(string pageName)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("     <Where>");
            builder.Append("         <Eq>");
            builder.Append("              <FieldRef Name=\"FileLeafRef\" />");
            builder.Append(string.Format("              <Value Type=\"File\">{0}</Value>", System.Security.SecurityElement.Escape(pageName)));
            builder.Append("         </Eq>");
            builder.Append("    </Where>");
            return builder.ToString();
        }

        private static PageLayout GetPageLayout(SPWeb web, string layoutName)
        {
            PageLayout layout = null;

            PublishingWeb pWeb = PublishingWeb.GetPublishingWeb(web);
            PageLayout[] layouts = pWeb.GetAvailablePageLayouts();

            // The first layout whose Title or Name equals layoutName under
            // CurrentCultureIgnoreCase wins, so articleleft.aspx matches a layout named
            // ArticleLeft.aspx; no match returns null, which ChangePageTemplate turns into an
            // exception.
            foreach (PageLayout l in layouts)
            {
                if (
                        string.Equals(l.Title, layoutName, StringComparison.CurrentCultureIgnoreCase)
                      || string.Equals(l.Name, layoutName, StringComparison.CurrentCultureIgnoreCase)
                   )
                {
                    layout = l;
                    break;
                }
            }
            return layout;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "ChangePageLayout";
        }
    }
}

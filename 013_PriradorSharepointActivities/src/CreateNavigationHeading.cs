/*
 * Adds a navigation node to a SharePoint web from workflow inputs. Execute checks the license,
 * stores the execution context, runs DoExecute with elevated privileges, and clears the context in
 * finally whether the work succeeds or throws. DoExecute chooses the site address: SiteUrl when it
 * is set, otherwise the current workflow web. It opens that site through
 * SetUserToken.OpenSiteAsUser and builds a node titled with UrlDescription, or with Url when the
 * description is empty. It then appends the node as the last child of the node found by
 * GetParentNode in that web's navigation.
 */
namespace Prirador.Sharepoint.Activities
{
    using ZaltaVex.Licensing.v3;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Navigation;
    using Microsoft.SharePoint.WorkflowActions;
    using System;
    using System.ComponentModel;
    using System.Workflow.ComponentModel;
    using System.Workflow.ComponentModel.Compiler;

    /// <summary>
    /// The attribute names the licensing manager type, and Execute also runs its own VLicense check
    /// before any SharePoint work.
    /// </summary>
    [LicenseProviderAttribute(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class CreateNavigationHeading : BaseSharepointActivity
    {
        /// <summary>
        /// Workflow Context
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.CreateNavigationHeading));

        /// <summary>
        /// Workflow Context
        /// </summary>
        [Description("Current SharePoint Site")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public WorkflowContext __Context
        {
            get
            {
                // Values live in the workflow dependency-property store, so bindings and the
                // designer can supply them; DoExecute reads Web from this context, so it must be
                // set before Execute runs.
                return ((WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.CreateNavigationHeading.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateNavigationHeading.__ContextProperty, value);
            }
        }

        /// <summary>
        /// Web address
        /// </summary>
        public static readonly DependencyProperty UrlProperty = DependencyProperty.Register("Url", typeof(string), typeof(Prirador.Sharepoint.Activities.CreateNavigationHeading));

        /// <summary>
        /// The Web address
        /// </summary>
        [Description("The Web address")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public string Url
        {
            get
            {
                // Used both as the node URL and as the title fallback when UrlDescription is
                // empty.
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.CreateNavigationHeading.UrlProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateNavigationHeading.UrlProperty, value);
            }
        }

        /// <summary>
        /// Url description
        /// </summary>
        public static readonly DependencyProperty UrlDescriptionProperty = DependencyProperty.Register("UrlDescription", typeof(string), typeof(Prirador.Sharepoint.Activities.CreateNavigationHeading));

        /// <summary>
        /// The description
        /// </summary>
        [Description("The description")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public string UrlDescription
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.CreateNavigationHeading.UrlDescriptionProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateNavigationHeading.UrlDescriptionProperty, value);
            }
        }

        /// <summary>
        /// Site url
        /// </summary>
        public static readonly DependencyProperty SiteUrlProperty = DependencyProperty.Register("SiteUrl", typeof(string), typeof(Prirador.Sharepoint.Activities.CreateNavigationHeading));

        /// <summary>
        /// Site Url
        /// </summary>
        [Description("The url of site")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public string SiteUrl
        {
            get
            {
                // Optional: when null or empty, DoExecute uses the current workflow web's Url
                // instead.
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.CreateNavigationHeading.SiteUrlProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateNavigationHeading.SiteUrlProperty, value);
            }
        }

        public CreateNavigationHeading()
        {
            InitializeComponent();
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        private void InitializeComponent()
        {
            this.Name = "CreateNavigationHeading";
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense license = new VLicense();
            // A failed license check closes the activity at once with no exception, so no
            // navigation change is made and nothing is logged here.
            if (!license.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }

            try
            {
                // Stored before elevation and cleared in the finally block below, so it is
                // non-null only while DoExecute runs.
                this.ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(this.DoExecute);
            }
            catch (Exception ex)
            {
                // The failure goes to trace output and to LogException, then the bare throw
                // rethrows it with its original stack so the workflow sees the error.
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                this.LogException(ex);
                throw;
            }
            finally
            {
                this.ExecutionContext = null;
            }

            // On success the returned status comes from the base class Execute rather than a fixed
            // Closed.
            return base.Execute(executionContext);
        }

        private void DoExecute()
        {
            // Example: SiteUrl empty, so the site opened is the current workflow web's own
            // address; any non-empty SiteUrl replaces it.
            var siteUrl = this.__Context.Web.Url;

            if (!string.IsNullOrEmpty(this.SiteUrl))
            {
                siteUrl = this.SiteUrl;
            }

            // The using blocks dispose the site and web after the node is added, including when
            // the parent lookup throws.
            using (var site = SetUserToken.OpenSiteAsUser(this.__Context.Web, this, siteUrl))
            {
                using (var web = site.OpenWeb())
                {
                    var title = this.GetNavigationHeadingText();
                    var url = this.GetSelectedUrl(web);
                    // The third constructor argument is SPNavigationNode's isExternal flag, set to
                    // true for every node this activity creates.
                    SPNavigationNode newNode = new SPNavigationNode(title, url, true);

                    var parentNode = this.GetParentNode(web);
                    // With no parent node, ArgumentNullException is thrown and nothing is added;
                    // Execute logs and rethrows it.
                    if (parentNode == null)
                    {
                        throw new ArgumentNullException("parentNode");
                    }

                    // AddAsLast puts the new node after all existing children of the parent.
                    parentNode.Children.AddAsLast(newNode);
                }
            }
        }

        private SPNavigationNode GetParentNode(SPWeb web)
        {
            // Looks up a fixed node id in this web's navigation; DoExecute treats a null result as
            // an error.
            return web.Navigation.GetNodeById(1025);
        }

        private string GetSelectedUrl(SPWeb web)
        {
            return this.Url;
        }

        private string GetNavigationHeadingText()
        {
            // Example: UrlDescription "" and Url "/docs" give the title "/docs"; a null
            // description falls back the same way.
            string navigationHeadingText = this.UrlDescription;
            if (string.IsNullOrEmpty(navigationHeadingText))
            {
                navigationHeadingText = this.Url;
            }

            return navigationHeadingText;
        }

        /// <summary>
        /// Depth-first search: each node's title is compared before its children are searched, and
        /// the first match in collection order is returned.
        /// </summary>
        private static SPNavigationNode GetNodeByName(SPNavigationNodeCollection nodes, string name)
        {
            foreach (SPNavigationNode node in nodes)
            {
                // The comparison is the string == operator, so it is ordinal and case-sensitive.
                if (node.Title == name)
                {
                    return node;
                }

                // Children are searched only when the collection is non-null; a match found deeper
                // stops the whole search.
                if (node.Children != null)
                {
                    SPNavigationNode child = GetNodeByName(node.Children, name);
                    if (child != null)
                    {
                        return child;
                    }
                }
            }

            // Null means no node at any depth had that title.
            return null;
        }
    }
}

/*
 * Adds a link to a SharePoint site's navigation under an existing heading, as a workflow activity.
 * Execute checks the license, then runs Run with elevated privileges. Run opens the web at
 * SiteUrl, or at the workflow's own web when SiteUrl is empty, and builds the node from Url and
 * UrlDescription. It locates the heading through FindHeading, which combines ParentNodeId and
 * Heading and may call the recursive title search FindHeadingByName. A missing heading throws, so
 * the activity faults instead of adding the link somewhere else.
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
using Microsoft.SharePoint.Navigation;
using System.ComponentModel;
using System.Diagnostics;
using ZaltaVex.Licensing.v3;

namespace Prirador.Sharepoint.Activities
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public class CreateNavigationLink : BaseSharepointActivity
	{
		public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(CreateNavigationLink));
		public static readonly DependencyProperty ParentNodeIdProperty = DependencyProperty.Register("ParentNodeId", typeof(int), typeof(CreateNavigationLink), new PropertyMetadata(DependencyPropertyOptions.Default));
		public static readonly DependencyProperty UrlProperty = DependencyProperty.Register("Url", typeof(string), typeof(CreateNavigationLink));
		public static readonly DependencyProperty UrlDescriptionProperty = DependencyProperty.Register("UrlDescription", typeof(string), typeof(CreateNavigationLink));
		public static readonly DependencyProperty HeadingProperty = DependencyProperty.Register("Heading", typeof(string), typeof(CreateNavigationLink));
		public static readonly DependencyProperty SiteUrlProperty = DependencyProperty.Register("SiteUrl", typeof(string), typeof(CreateNavigationLink));

		[Browsable(true)]
		[Description("Current SharePoint Site")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public WorkflowContext __Context
		{
			get { return (WorkflowContext)GetValue(__ContextProperty); }
			set { SetValue(__ContextProperty, value); }
		}

		[ValidationOption(ValidationOption.Required)]
		[DefaultValue(0)]
		[Description("The Id of parent node")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		public int ParentNodeId
		{
			get { return (int)GetValue(ParentNodeIdProperty); }
			set { SetValue(ParentNodeIdProperty, value); }
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		[Description("The Web address")]
		[ValidationOption(ValidationOption.Required)]
		public string Url
		{
			get { return (string)GetValue(UrlProperty); }
			set { SetValue(UrlProperty, value); }
		}

		[ValidationOption(ValidationOption.Required)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Description("The description")]
		public string UrlDescription
		{
			get { return (string)GetValue(UrlDescriptionProperty); }
			set { SetValue(UrlDescriptionProperty, value); }
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		[Description("The name of parent heading")]
		[ValidationOption(ValidationOption.Required)]
		public string Heading
		{
			get { return (string)GetValue(HeadingProperty); }
			set { SetValue(HeadingProperty, value); }
		}

		[Description("The url of site")]
		[ValidationOption(ValidationOption.Required)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SiteUrl
		{
			get { return (string)GetValue(SiteUrlProperty); }
			set { SetValue(SiteUrlProperty, value); }
		}

		public CreateNavigationLink()
		{
			InitializeComponent();
		}

		[DebuggerNonUserCode]
		private void InitializeComponent()
		{
			this.Name = "CreateNavigationLink";
		}
        
		protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{
            //CHECK LICENSE
            VLicense v = new VLicense();
            // When the license check fails, the activity closes at once without running Run and
            // without raising an error.
            if (!v.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }
            try
			{
				// The execution context is held on the base class only while Run executes, and the
				// finally block clears it again.
				ExecutionContext = executionContext;
				// Run executes under the application pool identity. The site is still opened
				// through SetUserToken.OpenSiteAsUser with this activity and the workflow web
				// passed in.
				SPSecurity.RunWithElevatedPrivileges(Run);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				LogException(ex);
				// The exception is traced and logged first, then rethrown so the workflow sees the
				// fault.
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
			string currentWebUrl = __Context.Web.Url;
			// A non-empty SiteUrl replaces the workflow's own web as the target. An empty or null
			// value keeps the workflow web.
			if (!string.IsNullOrEmpty(SiteUrl))
				currentWebUrl = SiteUrl;

			using (SPSite site = SetUserToken.OpenSiteAsUser(__Context.Web, this, currentWebUrl))
			{
				using (SPWeb web = site.OpenWeb())
				{
					var resolvedTitle = ResolveTitle();
					string resolvedUrl = ResolveUrl(web);

					// The third argument marks the node as external, so the URL is taken as given
					// and not treated as a page inside the site.
					SPNavigationNode newLink = new SPNavigationNode(resolvedTitle, resolvedUrl, true);

					SPNavigationNode heading = FindHeading(web);

					// The node has been built but not yet attached, so this throw leaves the
					// navigation unchanged.
					if (heading == null)
						throw new Exception(String.Format("Could not find heading '{0}'.", this.Heading));

					// The link is appended after any existing children of the heading.
					heading.Children.AddAsLast(newLink);
				}
			}
		}

		private SPNavigationNode FindHeading(SPWeb web)
		{
			// The lookup starts with the node whose id is ParentNodeId. When Heading is empty,
			// this node is the result, even if it is null.
			SPNavigationNode heading = web.Navigation.GetNodeById(ParentNodeId);

			if (!string.IsNullOrEmpty(this.Heading))
			{
				int id;

				// A numeric Heading is taken as a node id and overrides ParentNodeId; for example,
				// Heading "2003" selects node 2003. Any other text is searched by title below the
				// ParentNodeId node, or across the Quick Launch when that node is missing. A
				// heading whose title is all digits can therefore never be matched by name.
				if (int.TryParse(this.Heading, out id))
				{
					heading = web.Navigation.GetNodeById(id);
				}
				else
					heading = FindHeadingByName(heading != null ? heading.Children : web.Navigation.QuickLaunch, this.Heading);
			}
			return heading;
		}

		private string ResolveUrl(SPWeb web)
		{
			return this.Url;
		}

		private string ResolveTitle()
		{
			// Example: UrlDescription "Reports" with Url "/sites/x/r" gives the title "Reports".
			// An empty description gives "/sites/x/r".
			string newTitle = UrlDescription;

			if (string.IsNullOrEmpty(newTitle))
				newTitle = Url;

			return newTitle;
		}

		/// <summary>
		/// Searches depth-first and returns the first node whose title is exactly equal to name,
		/// comparing ordinally. A node is checked before its children, and null is returned when
		/// nothing matches.
		/// </summary>
		private static SPNavigationNode FindHeadingByName(SPNavigationNodeCollection nodes, string name)
		{
			foreach (SPNavigationNode navNode in nodes)
			{
				if (navNode.Title == name)
					return navNode;

				if (null != navNode.Children)
				{
					var foundNode = FindHeadingByName(navNode.Children, name);
					if (null != foundNode)
						return foundNode;
				}
			}

			return null;
		}
	}
}

/*
 * Workflow activity that creates a SharePoint list from a named template and returns the new
 * list's absolute URL. Execute checks the license and runs CreateList under elevated privileges,
 * with the base ExecutionContext set only during that call. CreateList picks the target site:
 * SiteUrl, or the current web when SiteUrl is empty. It finds the template through
 * GetListTemplate, adds the list, applies the Quick Launch setting and writes OutputListUrl.
 * Errors are traced, logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using System.Diagnostics;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Prirador.Sharepoint.Activities
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class CreateSharePointList : BaseSharepointActivity
    {
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint List")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]
        public WorkflowContext __Context
        {
            get { return ((WorkflowContext)(base.GetValue(CreateSharePointList.__ContextProperty))); }
            set { base.SetValue(CreateSharePointList.__ContextProperty, value); }
        }

        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(CreateSharePointList));

        #region Properties
        /// <summary>
        /// Passed unchanged as the new list's title and repeated in the log message after creation.
        /// </summary>
        public static readonly DependencyProperty ListTitleProperty = DependencyProperty.Register("ListTitle", typeof(string), typeof(CreateSharePointList));

        [ValidationOption(ValidationOption.Required)]
        [Description("Title of new list")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string ListTitle
        {
            get { return ((string)(base.GetValue(CreateSharePointList.ListTitleProperty))); }
            set { base.SetValue(CreateSharePointList.ListTitleProperty, value); }
        }

        /// <summary>
        /// At run time, a null or empty value makes CreateList fall back to the URL of
        /// __Context.Web.
        /// </summary>
        public static readonly DependencyProperty SiteUrlProperty = DependencyProperty.Register("SiteUrl", typeof(string), typeof(CreateSharePointList));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Site url")]
        public string SiteUrl
        {
            get { return ((string)(base.GetValue(CreateSharePointList.SiteUrlProperty))); }
            set { base.SetValue(CreateSharePointList.SiteUrlProperty, value); }
        }

        /// <summary>
        /// Matched against SPListTemplate.Name with an exact, case-sensitive string comparison,
        /// searching custom templates before standard ones.
        /// </summary>
        public static readonly DependencyProperty ListTemplateProperty = DependencyProperty.Register("ListTemplate", typeof(string), typeof(CreateSharePointList));

        [Description("name of the template")]
        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string ListTemplate
        {
            get { return ((string)(base.GetValue(CreateSharePointList.ListTemplateProperty))); }
            set { base.SetValue(CreateSharePointList.ListTemplateProperty, value); }
        }

        /// <summary>
        /// Passed through ProcessStringField before it becomes the list description.
        /// </summary>
        public static readonly DependencyProperty ListDescriptionProperty = DependencyProperty.Register("ListDescription", typeof(string), typeof(CreateSharePointList));

        [ValidationOption(ValidationOption.Required)]
        [Description("Description of new list")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string ListDescription
        {
            get { return ((string)(base.GetValue(CreateSharePointList.ListDescriptionProperty))); }
            set { base.SetValue(CreateSharePointList.ListDescriptionProperty, value); }
        }

        /// <summary>
        /// Defaults to false through the property metadata. CreateList writes it to the list only
        /// when it differs from the setting the new list already has.
        /// </summary>
        public static readonly DependencyProperty OnQuickLaunchProperty = DependencyProperty.Register("OnQuickLaunch", typeof(bool), typeof(CreateSharePointList), new PropertyMetadata(false));

        [ValidationOption(ValidationOption.Required)]
        [Description("The list appears on the Quick Launch area of the home page.")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public bool OnQuickLaunch
        {
            get { return ((bool)(base.GetValue(CreateSharePointList.OnQuickLaunchProperty))); }
            set { base.SetValue(CreateSharePointList.OnQuickLaunchProperty, value); }
        }

        /// <summary>
        /// Output only: set after creation to the web URL joined with the new list's root folder
        /// URL.
        /// </summary>
        public static readonly DependencyProperty OutputListUrlProperty = DependencyProperty.Register("OutputListUrl", typeof(string), typeof(CreateSharePointList));

        public string OutputListUrl
        {
            get { return ((string)(base.GetValue(CreateSharePointList.OutputListUrlProperty))); }
            set { base.SetValue(CreateSharePointList.OutputListUrlProperty, value); }
        }
        #endregion

        public CreateSharePointList()
            : base()
        {
            this.InitializeComponent();
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "CreateSharePointList";
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            var lic1 = new VLicense();
            // When the license check fails, the activity closes immediately without creating
            // anything.
            if (!lic1.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;
            try
            {
                // The base ExecutionContext is set only for the elevated call, and the finally
                // block clears it on both success and failure.
                base.ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(CreateList);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
                LogException(e);
                // Rethrowing after logging lets the workflow runtime fault the activity rather
                // than continue without a list.
                throw;
            }
            finally
            {
                base.ExecutionContext = null;
            }
            return base.Execute(executionContext);
        }

        private void CreateList()
        {
            // With SiteUrl empty, url stays the current web's URL. With SiteUrl set, that value
            // replaces it and also appears in the error and log messages.
            var url = __Context.Web.Url;
            if (!string.IsNullOrEmpty(this.SiteUrl))
                url = this.SiteUrl;

            using (var site = SetUserToken.OpenSiteAsUser(__Context.Web, this, url))
            {
                using (var web = site.OpenWeb())
                {
                    // The template search covers the site collection's custom templates and this
                    // web's templates. The web comes from OpenWeb on the site opened for url.
                    var listTemplate = GetListTemplate(site, web, this.ListTemplate);
                    // check if we found the template
                    if (listTemplate == null)
                        throw new System.Exception(string.Format("Could not find list template '{0}' in '{1}' site", this.ListTemplate, url));
                    // Lists.Add returns the new list's ID, which is then used to fetch the list
                    // object for the remaining steps.
                    var listId = web.Lists.Add(this.ListTitle, this.ProcessStringField(this.ListDescription), listTemplate);
                    web.Update();
                    var spList = web.Lists[listId];
                    // Comparing first avoids an extra list Update when the list already has the
                    // requested Quick Launch setting.
                    if (spList.OnQuickLaunch != OnQuickLaunch)
                    {
                        spList.OnQuickLaunch = OnQuickLaunch;
                        spList.Update();
                    }
                    // ConcatUrls joins the parts with a single slash. For example, a web at
                    // .../sites/a and a root folder of Lists/Tasks give .../sites/a/Lists/Tasks.
                    this.OutputListUrl = SPUtility.ConcatUrls(web.Url, spList.RootFolder.Url);
                    // The message reports the site URL used for creation, not OutputListUrl.
                    this.LogComment(string.Format("SharePoint list '{0}' has been created at '{1}'", this.ListTitle, url));
                }
            }
        }

        /// <summary>
        /// A custom template whose name equals a standard one wins, because custom templates are
        /// checked first. Returns null when neither set matches, and CreateList turns that into an
        /// exception naming the template and the site.
        /// </summary>
        private static SPListTemplate GetListTemplate(SPSite site, SPWeb rootWeb, string listName)
        {
            // First check the custom templates.
            foreach (SPListTemplate template in site.GetCustomListTemplates(rootWeb))
                if (template.Name == listName)
                    return template;

            // If not found then check standard list templates
            foreach (SPListTemplate template in rootWeb.ListTemplates)
                if (template.Name == listName)
                    return template;

            return null;
        }
    }
}

using System;
using System.Diagnostics;
using System.Workflow.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowActions;
using Microsoft.SharePoint.Utilities;
using System.ComponentModel;
using System.CodeDom.Compiler;
using System.Workflow.ComponentModel.Compiler;
using Prirador.Sharepoint.Activities;

namespace Prirador.Sharepoint.Activities
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public  class SetMasterPage : BaseSharepointActivity
    {
        #region Public Static Dependency Properties

        #region __Context

        public static readonly DependencyProperty __ContextProperty =
            DependencyProperty.Register("__Context", typeof(WorkflowContext),
            typeof(SetMasterPage));

        [Browsable(true)]
        [Description("Current SharePoint Site")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(
                   SetMasterPage.__ContextProperty)));
            }
            set
            {
                base.SetValue(SetMasterPage.__ContextProperty, value);
            }
        }

        #endregion
       
        #region SiteWebUrl


        public static readonly DependencyProperty SiteWebUrlProperty =
            DependencyProperty.Register("SiteWebUrl", typeof(string), 
                typeof(SetMasterPage), new PropertyMetadata(String.Empty));      
       
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("The URL of the site collection where the group is being created.")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue("")]
        public string SiteWebUrl {
            get {
                return ((string)(base.GetValue(
                   SetMasterPage.SiteWebUrlProperty)));
            }
            set {
                base.SetValue(SetMasterPage.SiteWebUrlProperty, value);
            }
        }

        #endregion


        public static readonly DependencyProperty MasterPageRelativeUrlProperty =
            DependencyProperty.Register("MasterPageRelativeUrl", typeof(string),
            typeof(SetMasterPage));

        public string MasterPageRelativeUrl
        {
            get
            {
                return ((string)(base.GetValue(
                   SetMasterPage.MasterPageRelativeUrlProperty)));
            }
            set
            {
                base.SetValue(SetMasterPage.MasterPageRelativeUrlProperty, value);
            }
        }

        public static readonly DependencyProperty MasterPageTypeProperty =
           DependencyProperty.Register("MasterPageType", typeof(int),
           typeof(SetMasterPage));

        public int MasterPageType
        {
            get
            {
                return ((int)(base.GetValue(
                   SetMasterPage.MasterPageTypeProperty)));
            }
            set
            {
                base.SetValue(SetMasterPage.MasterPageTypeProperty, value);
            }
        }

        #endregion

		#region Designer generated code

		[GeneratedCode("", "")]
		[System.Diagnostics.DebuggerNonUserCode()]
		private void InitializeComponent()
        {
            this.Name = "SetMasterPage";
        }

        #endregion

        #region Public Methods

        public SetMasterPage()
		{
			this.InitializeComponent();
		}

        protected override ActivityExecutionStatus
            Execute(ActivityExecutionContext executionContext)
        {
            VLicense l = new VLicense();
            if (!l.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;
           
            try
            {

                this.ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(Execute);

            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                this.LogException(ex);
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }

            return base.Execute(executionContext);
 
           
        }

        #endregion

        #region Private Methods

        private void Execute()
        {

            string targetSiteUrl = __Context.Web.Url;

            

            bool hasurl = !string.IsNullOrEmpty(SiteWebUrl);
            if (hasurl)
            {
                targetSiteUrl = SiteWebUrl;
            }
            string url = MasterPageRelativeUrl;
            if (!url.StartsWith("/"))
                url = "/" + url;
            using (SPSite targetSite = SetUserToken.OpenSiteAsUser(__Context.Web, this, targetSiteUrl))
            {
                using (SPWeb spWeb = (!String.Equals((targetSite).Url, targetSiteUrl, StringComparison.InvariantCultureIgnoreCase) && targetSiteUrl.StartsWith(targetSite.Url, StringComparison.InvariantCultureIgnoreCase))
                                                 ? targetSite.OpenWeb(targetSiteUrl.Remove(0, targetSite.Url.Length))
                                                 : targetSite.OpenWeb())
                {
                    spWeb.AllowUnsafeUpdates = true;
                    try
                    {
                        if (spWeb.ServerRelativeUrl.EndsWith("/"))
                            url = url.Substring(1);
                        switch (this.MasterPageType)
                        {
                            case 1://Default
                                spWeb.MasterUrl = spWeb.ServerRelativeUrl + url;
                                break;
                            case 2://Custom
                                spWeb.CustomMasterUrl = spWeb.ServerRelativeUrl + url;
                                break;
                            case 3://Both
                                spWeb.MasterUrl = spWeb.ServerRelativeUrl + url;
                                spWeb.CustomMasterUrl = spWeb.ServerRelativeUrl + url;
                                break;
                            default:
                                spWeb.CustomMasterUrl = spWeb.ServerRelativeUrl + url;
                                break;
                        }

                        spWeb.Update();
                        this.LogComment(string.Format(
                            "Master page has been successfully changed on site '{0}'.",
                            spWeb.ServerRelativeUrl));
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        spWeb.AllowUnsafeUpdates = false;
                    }
                }
            }
        }
        #endregion                            
    }
}

/*
 * Drives a SharePoint layouts page that lists installed products with their license and update
 * state. On the first request it refreshes keys from the licensing server. Only if the stored
 * contact settings have an email does it then run the status jobs and fill in the version, product
 * list, contact details and subscription warning. Without an email the content panel is hidden and
 * OnPreRender registers a script that opens the contact info dialog. A StatusBar set by
 * ProcessDaysLeft is rendered as a startup script, and clicking a product redirects to its
 * registration page.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System;
using System.Linq;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.Utilities;
using System.Collections.Generic;
using Prirador.CA.WLM.Jobs;
using Prirador.Licensing.Registration;
using Microsoft.SharePoint.Administration;
using System.Diagnostics;
using System.Reflection;
using Prirador.CA.WLM.Model;
using System.Web.Services;
using Prirador.CA.WLM.Helpers;

namespace Prirador.CA.WLM
{
    public class PriradorProductsList : LayoutsPageBase
    {
        #region Controls
        protected System.Web.UI.WebControls.ListView lvProducts;
        protected System.Web.UI.WebControls.Label lblVersion;
        protected System.Web.UI.WebControls.Label lblName;
        protected System.Web.UI.WebControls.Label lblOrg;
        protected System.Web.UI.WebControls.Label lblEmail;
        protected System.Web.UI.WebControls.Label lblWLMUpdate;
        protected System.Web.UI.WebControls.Panel pnContent;
        #endregion
        #region Private Properties
        private StatusBarModel _statusBar;

        private StatusBarModel StatusBar
        {
            get { return _statusBar; }
            set { _statusBar = value; }
        }

        /// <summary>
        /// Filled with the executing assembly's file version in PopulateWlmInfo.
        /// </summary>
        const string VersionFormatString = "Prirador Web License Manager. Version {0}";
        const string EmailScriptKey = "PriradorContactInfoScriptName";
        /// <summary>
        /// Loaded in OnInit and never null afterwards, so IsEmailAvailable and PopulateVendorInfo
        /// can read it directly.
        /// </summary>
        ContactInfoModel _contactInfo;
        private bool IsEmailAvailable
        {
            get
            {
                return !string.IsNullOrEmpty(_contactInfo.EMail);
            }
        }
        #endregion
        #region Page Events
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // A null result is replaced by an empty model, which makes IsEmailAvailable false.
            _contactInfo = Management.GetAdditionalSettings();
            if (_contactInfo == null)
            {
                _contactInfo = new ContactInfoModel();
            }
        }
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!IsPostBack)
            {
                try
                {
                    // Any failure fetching keys is swallowed so the page still renders.
                    KeyManagement.GetKeysFromLicensingServer();
                }

                catch
                { }
                // Content is filled only when an email is set; otherwise the panel is hidden and
                // OnPreRender opens the contact dialog.
                if (IsEmailAvailable)
                {
                    UpdateProductsStatuses();
                    PopulateWlmInfo();
                    PopulateProductsInfo();
                    PopulateVendorInfo();
                    ProcessDaysLeft();
                }
                else
                {
                    pnContent.Visible = false;
                }
            }
        }
        /// <summary>
        /// Runs the new-version, license and subscription jobs at once through
        /// Extentions.UpdateAllowUnsafe on the current web, before the populate calls. Failures are
        /// traced and do not stop the page.
        /// </summary>
        private void UpdateProductsStatuses()
        {
            try
            {
                Extentions.UpdateAllowUnsafe(SPContext.Current.Web, () =>
                {
                    CentralAdminJob.RunNow(EJobType.NewVersionNotification);
                    CentralAdminJob.RunNow(EJobType.OneLicense);
                    CentralAdminJob.RunNow(EJobType.Subscription);
                });
            }
            catch (Exception exc)
            {
                Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(exc.ToString());
            }
        }
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            ClientScriptManager cs = Page.ClientScript;
            if (!cs.IsClientScriptIncludeRegistered(this.GetType(), "PriradorProductListJS"))
            {
                Page.ClientScript.RegisterClientScriptInclude(Page.GetType(), "PriradorProductListJS", "Scripts/productsList.js");
            }

            if (!IsEmailAvailable)
            {
                // The dialog opens only after sp.js has loaded, and RegisterClientScriptBlock
                // places this block near the start of the form.
                string scriptTag = "ExecuteOrDelayUntilScriptLoaded(function () { PriradorProductsList.openContactInfoDialog(false);}, \"sp.js\");";
                cs.RegisterClientScriptBlock(Page.GetType(), EmailScriptKey, scriptTag, true);
            }
            if (StatusBar != null)
            {
                // Rendered as on the registration page: the value as text and the color name
                // lower-cased.
                string scriptTag = string.Format("PriradorProductsList.showStatusBar(\"{0}\",\"{1}\");", StatusBar.Value, StatusBar.Color.ToString().ToLower());
                cs.RegisterStartupScript(Page.GetType(), "PriradorShowStatusBar", scriptTag, true);
            }

        }
        #endregion
        #region Title
        /// <summary>
        /// Describes this solution as a Product whose only license feature is ELicense, so
        /// ExtendedProduct can look up an update for it. The lookup runs only when the activation
        /// server is reachable, and UpdateString is shown either way.
        /// </summary>
        private void PopulateWlmInfo()
        {
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            lblVersion.Text = string.Format(VersionFormatString, fileVersion.FileVersion);
            Product product = new Product()
            {
                Name = "Prirador.CA.WLM.wsp",
                SolutionName = "Prirador.CA.WLM.wsp",
                LicenseFeatures = new LicenseFeatures()
            };
            product.LicenseFeatures.Add(new LicenseFeature() { Assembly = typeof(ELicense).AssemblyQualifiedName });

            ExtendedProduct extendedProduct = new ExtendedProduct(product);
            if (Rhino.Licensing.ActivationClient.IsActivationServerReachable())
            {
                extendedProduct.GetUpdateVersion();
            }
            lblWLMUpdate.Text = extendedProduct.UpdateString;
        }
        #endregion
        #region Products
        /// <summary>
        /// Lists farm products of type regular in any letter case, sorted by name, and keeps only
        /// those whose BCheckInPRC is true.
        /// </summary>
        private void PopulateProductsInfo()
        {
            Prirador.Licensing.Registration.ProductRegistration productCatalog = new Licensing.Registration.ProductRegistration();
            var products = from product in productCatalog.GetProductsFromFarm() where product.Type.Equals("regular", StringComparison.InvariantCultureIgnoreCase) orderby product.Name select product;
            List<ExtendedProduct> allProducts = new List<ExtendedProduct>();
            // Reachability is checked once before the loop and reused for every product's update
            // lookup.
            bool isInstalled = Rhino.Licensing.ActivationClient.IsActivationServerReachable();
            foreach (Licensing.Registration.Product item in products)
            {
                ExtendedProduct extendedProduct = new ExtendedProduct(item);
                if (extendedProduct.BCheckInPRC)
                {
                    if (isInstalled)
                    {
                        extendedProduct.GetUpdateVersion();
                    }
                    allProducts.Add(extendedProduct);
                }
            }
            lvProducts.DataSource = allProducts;
            lvProducts.DataBind();
        }
        #endregion
        #region Vendor
        private void PopulateVendorInfo()
        {
            lblName.Text = _contactInfo.Name;
            lblOrg.Text = _contactInfo.Organization;
            lblEmail.Text = _contactInfo.EMail;
        }
        #endregion
        #region Latest Version Info Button

        /// <summary>
        /// The expired check runs after the expiring one, so when both kinds exist the red expired
        /// bar replaces the yellow one. Both messages link to a list view URL escaped with
        /// Uri.EscapeUriString.
        /// </summary>
        private void ProcessDaysLeft()
        {
            using (SubscriptionListProvisioning versionCheck = new SubscriptionListProvisioning(true))
            {
                if (versionCheck.HasExpiringSubscriptions())
                {
                    StatusBar = new StatusBarModel()
                    {
                        Color = StatusBarColor.Yellow,
                        Value = string.Format("You have one or several subscriptions which will expire soon.&nbsp;<a href='{0}'>View these subscriptions.</a>", Uri.EscapeUriString(versionCheck.GetExpiringViewUrl()))
                    };
                }
                if (versionCheck.HasExpiredSubscriptions())
                {
                    StatusBar = new StatusBarModel()
                    {
                        Color = StatusBarColor.Red,
                        Value = string.Format("You have one or several subscriptions which is expired.&nbsp;<a a href='{0}'>View these subscriptions.</a>", Uri.EscapeUriString(versionCheck.GetExpiredViewUrl()))
                    };
                }
            }
        }
        
        #endregion
        /// <summary>
        /// The command argument holds a solution name, so X.wsp redirects to
        /// ProductRegistrationPage.aspx with the query sln=X.wsp.
        /// </summary>
        protected void lbtnProduct_Command(object sender, CommandEventArgs e)
        {
            string solutionName = e.CommandArgument.ToString();
            string oQueryString = string.Format("sln={0}", solutionName);
            SPUtility.Redirect("ProductRegistrationPage.aspx", SPRedirectFlags.Default, HttpContext.Current, oQueryString);
        }
    }
}

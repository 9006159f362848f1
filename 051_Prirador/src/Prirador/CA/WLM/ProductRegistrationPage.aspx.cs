/*
 * Shows and changes the license state of one solution on each farm server, in a SharePoint central
 * administration page. The solution is named by the "sln" query-string value. Every license call
 * goes through a Type that is looked up again on each use: the solution's first license feature
 * gives an assembly-qualified name, and that name is loaded as a Type. The first GET fills the
 * server radio list, selects the first server and binds its status. Later, a server change or an
 * activate, offline-activate or deactivate click runs the license calls and binds again.
 * BindLicenseStatus sets three fields that OnPreRender turns into startup scripts, so binding must
 * finish before prerender.
 */
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Rhino.Licensing;
using Prirador.CA.WLM.ControlTemplates;
using Prirador.CA.WLM.Model;
using Prirador.CA.WLM.Helpers;
using Prirador.LicenseManager;
using Prirador.Licensing.Helpers;
using Prirador.Licensing;
using Prirador.Licensing.Registration;

namespace Prirador.CA.WLM
{
    public partial class ProductRegistrationPage : LayoutsPageBase
    {
        /// <summary>
        /// Read from the query string on every access, so it is null when "sln" is absent. It is
        /// both display text and the product lookup key.
        /// </summary>
        private string _solutionName
        {
            get
            {
                return Request.QueryString["sln"];
            }
        }

        /// <summary>
        /// Set only when BindLicenseStatus gets a subscription end date. It is not kept across
        /// postbacks, so the status bar appears only in a request that binds the status.
        /// </summary>
        private StatusBarModel _statusBarModel { get; set; }

        /// <summary>
        /// Set only when the bound status is Activated. OnPreRender checks it before
        /// _showOfflineActivation, so it wins if both are set.
        /// </summary>
        private bool _showMachineCode { get; set; }

        /// <summary>
        /// Set only when the bound status is Unlocked, so the offline form opens with the serial
        /// number already registered.
        /// </summary>
        private bool _showOfflineActivation { get; set; }

        /// <summary>
        /// Returning false drops the site-administrator requirement of LayoutsPageBase for this
        /// page.
        /// </summary>
        protected override bool RequireSiteAdministrator { get { return false; } }

        /// <summary>
        /// Runs on every request before the postback handlers, so the error label starts hidden and
        /// shows only when a handler in the same request calls ShowFullError.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            lbShowOffline.Visible = true;
            lbShowOffline.Text = "Or click here for offline activation";
            lbRegHint.Text = "To activate the license please fill in the fields below. If your server machine has Internet access, you can use \"Activate online\" button. If the server does not have Internet access, send us the request to support@licensing.example for offline activation with Serial Number and Machine Code and then use \"Activate offline\" button with received activation code.";

            lblFullError.Text = "";
            lblFullError.Visible = false;
            lbRegHint.Visible = true;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Only the first GET binds here. On postbacks the radio list and labels come back from
            // view state, and the event handlers bind again.
            if (!IsPostBack)
            {
                // Null when the solution is unknown or its license type cannot be loaded, which
                // leads to the not-found notice.
                var productClass = GetLicenseClass();
                if (productClass != null)
                {
                    // HTML-encoded because the solution name comes straight from the query string.
                    lblProductName.Text = SPHttpUtility.HtmlEncode(_solutionName + ". Version: " + productClass.GetVersion());
                    //Check if enterprise license is required
                    bool isLegalFeatureLicense = productClass.IsLicenseRequired();
                    // The enterprise title and warning appear only when IsLicenseRequired returns
                    // false.
                    if (!isLegalFeatureLicense)
                    {
                        lblEnterpriseTitle.Visible = true;
                        lblEnterpriseWarning.Visible = true;
                    }
                    BindServers();
                    // BindServers always selects index 0 when it adds items, so SelectedItem is
                    // null only when no servers are listed, and then no status is bound.
                    if (rbtnlServers.SelectedItem != null)
                    {
                        // Item values must be server Guid strings, because new Guid throws on any
                        // other text.
                        var serverName = new Guid(rbtnlServers.SelectedValue);
                        this.BindLicenseStatus(serverName);
                    }
                } else
                {
                    this.ShowInvalidSolutionError();
                }
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            //Register JS to show machine code 
            ClientScriptManager cs = this.Page.ClientScript;
            if (!cs.IsClientScriptIncludeRegistered(this.GetType(), "PriradorRegisterPageJS"))
            {
                // register.js supplies the PriradorRegister functions that the startup scripts
                // below call. Includes render near the top of the form and startup scripts near
                // its end, so the functions exist before they are called.
                cs.RegisterClientScriptInclude(this.Page.GetType(), "PriradorRegisterPageJS", "Scripts/register.js?v=2");
            }

            // The machine-code display and the offline form share the key
            // "PriradorDisplayMachineCode", and the else-if lets only one of them register.
            if (_showMachineCode)
            {
                cs.RegisterStartupScript(this.Page.GetType(), "PriradorDisplayMachineCode", "PriradorRegister.showMachineCode();", true);
            }
            else if (_showOfflineActivation)
            {
                // Passes the link's rendered ClientID, not its server ID, so the script can find
                // the element.
                var registerLinkText = string.Format("PriradorRegister.showOfflineForm(document.getElementById(\"{0}\"));", lbShowOffline.ClientID);
                cs.RegisterStartupScript(this.Page.GetType(), "PriradorDisplayMachineCode", registerLinkText, true);
            }

            if (_statusBarModel != null)
            {
                // The color name is lowercased for the script, for example StatusBarColor.Yellow
                // becomes "yellow".
                string jsCall = String.Format(@"PriradorRegister.showStatusBar(""{0}"",""{1}"");", _statusBarModel.Value, _statusBarModel.Color.ToString().ToLower());
                cs.RegisterStartupScript(this.Page.GetType(), "PriradorShowStatusBar", jsCall, true);
            }
        }

        private void BindServers()
        {
            // The list is cleared first so binding again never duplicates servers.
            var serversmodel = Servers.GetListItems();
            rbtnlServers.Items.Clear();
            if (serversmodel.Any())
            {
                rbtnlServers.Items.AddRange(serversmodel.ToArray());
                rbtnlServers.DataBind();
                rbtnlServers.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Gets the status as an int and casts it to LicenseStatusType. It also fetches the
        /// registered info (null on failure) and the enterprise flag, then sets visibility through
        /// a LicStatus_ helper. After that it composes the status text, the server code and the
        /// subscription bar. Any exception is traced and swallowed, so the controls can be left
        /// partly updated and no error is shown.
        /// </summary>
        private void BindLicenseStatus(Guid serverName)
        {
            try
            {
                var licObj = GetLicenseClass();
                int statusInt = licObj.GetLicenseStatus(serverName.ToString());
                // An int that is not a named enum value goes to the default branch. Its ToString
                // is the number itself, so 7 shows as "7. ".
                LicenseStatusType licenseStatus = (LicenseStatusType)statusInt;

                Dictionary<string, string> registeredLicenseInfo = GetRegisteredLicenseInfo(licObj, serverName.ToString());

                bool isEnterpriseLicense = licObj.IsEnterpriseLicense(serverName.ToString());

                switch (licenseStatus)
                {
                    case LicenseStatusType.Trial:
                        LicStatus_EvaluationTrial();
                        break;
                    case LicenseStatusType.Unlocked:
                        LicStatus_PendingActivation(registeredLicenseInfo, isEnterpriseLicense);
                        _showOfflineActivation = true;
                        break;
                    case LicenseStatusType.Activated:
                        LicStatus_Activated(registeredLicenseInfo, isEnterpriseLicense);
                        _showMachineCode = true;
                        break;
                    case LicenseStatusType.Error:
                        LicStatus_Error(registeredLicenseInfo, isEnterpriseLicense);
                        break;

                    default:
                        lbLicStatus.ForeColor = Color.Black;
                        break;
                }
                // The text is written after the switch because the helpers set only color and
                // visibility.
                lbLicStatus.Text = licenseStatus.ToString() + ". ";

                if (isEnterpriseLicense)
                {
                    lbLicStatus.Text += "Enterprise license.";
                    var enterpLic = string.Empty;
                    // A failure to get the friendly name is ignored. An empty name adds no "valid
                    // ... license" sentence and leaves the deactivate button as the helper set it.
                    try
                    {
                        enterpLic = licObj.GetFriendlyEnterpriseLicenseName(serverName.ToString());
                    }
                    catch (Exception)
                    {
                    }

                    if (!string.IsNullOrEmpty(enterpLic))
                    {
                        lbLicStatus.Text += " Product has a valid " + enterpLic + " license.";
                        btnDeactivate.Visible = true;
                    }
                }
                else if (statusInt != (int)LicenseStatusType.Activated)
                {
                    // Days left are shown only for non-enterprise licenses that are not activated.
                    // A negative count adds nothing, and 12 gives "Trial.  12 days left.".
                    int daysLeft = licObj.GetDaysLeftToExpire(rbtnlServers.SelectedValue);
                    if (daysLeft >= 0)
                    {
                        lbLicStatus.Text = string.Format("{0} {1} days left.", lbLicStatus.Text, daysLeft);
                    }

                    lbRegHint.Visible = true;
                }
                else
                {
                    // An activated non-enterprise license can always be deactivated.
                    btnDeactivate.Visible = true;
                }

                // Offline activation later reads this label back, through view state, as the
                // machine code.
                lbServerCode.Text = licObj.GetServerCode(serverName.ToString()).ToString();
                // The subscription date is queried only for a registered license (Unlocked or
                // Activated) with info present and the activation server reachable.
                if ((licenseStatus == LicenseStatusType.Unlocked || licenseStatus == LicenseStatusType.Activated) && ActivationClient.IsActivationServerReachable() && registeredLicenseInfo != null)
                {
                    DateTime endDate = Utilities.GetSubscriptionExpirationDateFromActivationServer(registeredLicenseInfo["sn"], licObj.GetServerCode(serverName.ToString()).ToString());
                    // DateTime.MinValue means no date came back, and then no status bar is set.
                    if (endDate != DateTime.MinValue)
                    {
                        var msg = string.Format("Contact <a href='mailto:{0}'>Sales</a> to renew.", "support@licensing.example");
                        var statusMsg = new StatusBarModel();
                        // TimeSpan.Days truncates, so an end date 44.9 days away counts as 44 and
                        // gives yellow. Exactly 45 whole days or more gives green, and a past date
                        // gives red.
                        if (endDate < DateTime.Now)
                        {
                            statusMsg.Color = StatusBarColor.Red;
                            statusMsg.Value = string.Format("Subscription is expired on {0}. Support and product upgrades are not available. {1}", endDate, msg);
                        }
                        else if ((endDate - DateTime.Now).Days < 45)
                        {
                            statusMsg.Color = StatusBarColor.Yellow;
                            statusMsg.Value = string.Format("Your subscription will expire on {0} ({1} days left). {2}", endDate.ToShortDateString(), (endDate - DateTime.Now).Days, msg);
                        }
                        else
                        {
                            statusMsg.Color = StatusBarColor.Green;
                            statusMsg.Value = "Subscription is active. Support and product upgrades are available.";
                        }
                        _statusBarModel = statusMsg;
                    }
                }

            }
            catch (Exception ex)
            {
                // The inner exception is traced too, but the page shows no error for a failed
                // bind.
                PriradorTraceProvider.WriteLicensingTrace(ex + " " + (ex.InnerException != null ? ex.InnerException.ToString() : ""));
            }
        }

        /// <summary>
        /// The trial layout takes a new serial: an empty serial box, a cleared activation code,
        /// both activation buttons and the offline link. LicStatus_Error reuses it for
        /// non-enterprise errors.
        /// </summary>
        private void LicStatus_EvaluationTrial()
        {
            lbLicStatus.ForeColor = Color.DarkGreen;
            btnDeactivate.Visible = false;
            btnActivate.Visible = true;
            btnManualActivation.Visible = true;
            lbSerialNumber.Visible = false;
            tbxSerialKey.Visible = true;
            tbxSerialKey.Text = string.Empty;
            tbxActivationCode.Text = string.Empty;
            lbShowOffline.Visible = true;
            lbRegHint.Visible = true;
        }

        /// <summary>
        /// Unlocked means registered but not activated. The serial shows read-only, and for
        /// non-enterprise licenses the final visible set is deactivate, manual activation and the
        /// relabeled offline link. Online activate ends hidden because the later assignment wins.
        /// </summary>
        private void LicStatus_PendingActivation(Dictionary<string, string> registeredLicenseInfo, bool isEnterpriseLicense)
        {
            lbLicStatus.ForeColor = Color.Orange;
            this.SetLicenseNumberLabelValue(registeredLicenseInfo);

            if (isEnterpriseLicense)
            {
                btnDeactivate.Visible = false;
                btnActivate.Visible = false;
                btnManualActivation.Visible = false;
                tbxActivationCode.Visible = false;
            }
            else
            {
                btnDeactivate.Visible = true;
                btnActivate.Visible = true;
                btnManualActivation.Visible = true;
                btnActivate.Visible = false;
                lbShowOffline.Text = "Click here to continue activation";
            }
        }
        /// <summary>
        /// Hides every activation control. Deactivate shows only for non-enterprise licenses here,
        /// though BindLicenseStatus can show it again for an enterprise license with a friendly
        /// name.
        /// </summary>
        private void LicStatus_Activated(Dictionary<string, string> registeredLicenseInfo, bool isEnterpriseLicense)
        {
            if (isEnterpriseLicense)
                btnDeactivate.Visible = false;
            else
                btnDeactivate.Visible = true;

            btnActivate.Visible = false;
            btnManualActivation.Visible = false;
            lbRegHint.Visible = false;
            this.SetLicenseNumberLabelValue(registeredLicenseInfo);
            lbLicStatus.ForeColor = Color.Green;
            lbShowOffline.Visible = false;
        }

        /// <summary>
        /// An enterprise error is shown read-only in red with no action available. Any other error
        /// falls back to the trial layout so a serial can be entered again, with deactivate hidden.
        /// </summary>
        private void LicStatus_Error(Dictionary<string, string> registeredLicenseInfo, bool isEnterpriseLicense)
        {
            if (isEnterpriseLicense)
            {
                btnActivate.Visible = false;
                btnManualActivation.Visible = false;
                lbRegHint.Visible = false;
                this.SetLicenseNumberLabelValue(registeredLicenseInfo);
                btnDeactivate.Visible = false;
                lbLicStatus.ForeColor = Color.Red;
                return;
            }

            LicStatus_EvaluationTrial();
            btnDeactivate.Visible = false;
            lbLicStatus.ForeColor = Color.Red;
        }

        /// <summary>
        /// Acts only when "sn" is present. It replaces the serial textbox with a label, and the
        /// hidden textbox makes Validate skip the serial checks.
        /// </summary>
        private void SetLicenseNumberLabelValue(Dictionary<string, string> registeredLicenseInfo)
        {
            if (registeredLicenseInfo != null && registeredLicenseInfo.ContainsKey("sn"))
            {
                tbxSerialKey.Visible = false;
                lbSerialNumber.Visible = true;
                lbSerialNumber.Text = registeredLicenseInfo["sn"];
            }
        }

        protected void rbtnlServers_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // A value that does not parse as a Guid is traced and the status is not bound.
                Guid serverName = new Guid(rbtnlServers.SelectedValue);
                BindLicenseStatus(serverName);
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex + " " + (ex.InnerException != null ? ex.InnerException.ToString() : ""));
            }
        }

        /// <summary>
        /// Validates the serial, then builds a registration model from the stored contact settings
        /// plus that serial. It registers unless the status is already Unlocked, then activates
        /// online. Each failure adds a labelled section to errText, which the finally block shows.
        /// </summary>
        protected void btnActivate_Click(object sender, EventArgs e)
        {
            string errText = string.Empty;
            try
            {
                List<string> invalidParams;
                if (Validate(true, out invalidParams))
                {
                    var licObj = GetLicenseClass();

                    Dictionary<string, string> model = new Dictionary<string, string>();
                    ContactInfoModel contactInfo = Management.GetAdditionalSettings();
                    // A null Name or EMail makes Trim throw, and the outer catch reports that as
                    // the error.
                    model.Add("name", contactInfo.Name.Trim());
                    if (!string.IsNullOrEmpty(contactInfo.Organization))
                        model.Add("organization", contactInfo.Organization.Trim());
                    model.Add("email", contactInfo.EMail.Trim());

                    model.Add("sn", tbxSerialKey.Text.Trim());
                    var licenseStatus = licObj.GetLicenseStatus(rbtnlServers.SelectedValue);
                    // Unlocked means the serial is already registered, so only activation is
                    // tried.
                    if (licenseStatus != (int)LicenseStatusType.Unlocked)
                    {
                        try
                        {
                            licObj.RegisterOnTheServer(model, rbtnlServers.SelectedValue);
                        }
                        catch (Exception ex)
                        {
                            PriradorTraceProvider.WriteLicensingTrace(ex + (ex.InnerException != null ? "; " + ex.InnerException?.ToString() : ""));
                            errText += "<br/>Registration:<br/>" + StringHelper.FormatExceptionMessages(ex);
                        }
                    }
                    try
                    {
                        licObj.ActivateLicense(rbtnlServers.SelectedValue);
                        // A successful activation clears errText, so an earlier registration error
                        // is dropped and no error panel shows.
                        errText = string.Empty;
                    }
                    catch (Exception ex)
                    {
                        PriradorTraceProvider.WriteLicensingTrace(ex + (ex.InnerException != null ? "; " + ex.InnerException?.ToString() : ""));
                        errText += "<br/>Activation:<br/>" + StringHelper.FormatExceptionMessages(ex);
                    }
                    // Binds again after success or failure so the controls match the new state.
                    this.BindLicenseStatus(new Guid(rbtnlServers.SelectedValue));

                }
                else
                {
                    // The invalid fields are joined with commas, for example "Please fill in the
                    // following fields: Serial number, Activation code.".
                    errText += "Please fill in the following fields: " + string.Join(", ", invalidParams) + ".";
                }

            }
            catch (Exception ex)
            {
                errText += StringHelper.FormatExceptionMessages(ex);
                PriradorTraceProvider.WriteLicensingTrace(ex + " " + (ex.InnerException != null ? ex.InnerException.ToString() : ""));
            }
            finally
            {
                // Runs on every path, so validation, registration, activation and unexpected
                // errors all reach the same error panel.
                if (!string.IsNullOrEmpty(errText))
                {
                    ShowFullError(errText);
                }
            }
        }

        /// <summary>
        /// Works like online activation, but the model also carries the serial and machine code,
        /// and activation uses the code typed into tbxActivationCode.
        /// </summary>
        protected void btnActivateOffline_Click(object sender, EventArgs e)
        {
            string errText = string.Empty;
            try
            {
                List<string> invalidParams;
                if (Validate(false, out invalidParams))
                {
                    var licObj = GetLicenseClass();
                    ContactInfoModel contactInfo = Management.GetAdditionalSettings();
                    Dictionary<string, string> model = new Dictionary<string, string>();
                    model.Add("name", contactInfo.Name.Trim());
                    if (!string.IsNullOrEmpty(contactInfo.Organization))
                        model.Add("organization", contactInfo.Organization.Trim());
                    model.Add("email", contactInfo.EMail.Trim());

                    var licenseStatus = (LicenseStatusType)licObj.GetLicenseStatus(rbtnlServers.SelectedValue);
                    // Error, Trial and Locked take the serial from the textbox. Unlocked takes the
                    // read-only label SetLicenseNumberLabelValue filled. Activated adds neither
                    // key, and any other value also adds nothing.
                    switch (licenseStatus)
                    {
                        case LicenseStatusType.Error:
                        case LicenseStatusType.Trial:
                        case LicenseStatusType.Locked:
                            model.Add("sn", tbxSerialKey.Text.Trim());
                            // The machine code is the lbServerCode text that BindLicenseStatus
                            // set, carried over in view state.
                            model.Add("mc", lbServerCode.Text.Trim());
                            break;
                        case LicenseStatusType.Unlocked:
                            model.Add("sn", lbSerialNumber.Text.Trim());
                            model.Add("mc", lbServerCode.Text.Trim());
                            break;
                        case LicenseStatusType.Activated:
                            break;
                    }
                    // Registration runs for every status except Unlocked, including Activated with
                    // only the contact fields.
                    if (licenseStatus != LicenseStatusType.Unlocked)
                    {
                        try
                        {
                            licObj.RegisterOnTheServer(model, rbtnlServers.SelectedValue);
                        }
                        catch (Exception ex)
                        {
                            PriradorTraceProvider.WriteLicensingTrace(ex + (ex.InnerException != null ? "; " + ex.InnerException?.ToString() : ""));
                            errText += "<br/>Registration:<br/> " + StringHelper.FormatExceptionMessages(ex);
                        }
                    }
                    try
                    {
                        licObj.OfflineActivation(tbxActivationCode.Text.Trim(), rbtnlServers.SelectedValue);
                        // As in online activation, success discards any earlier registration error
                        // text.
                        errText = string.Empty;
                    }
                    catch (Exception ex)
                    {
                        PriradorTraceProvider.WriteLicensingTrace(ex + (ex.InnerException != null ? "; " + ex.InnerException?.ToString() : ""));
                        errText += "<br/>Activation:<br/>" + StringHelper.FormatExceptionMessages(ex);
                    }
                    this.BindLicenseStatus(new Guid(rbtnlServers.SelectedValue));

                }
                else
                {
                    errText += "Please fill in the following fields: " + string.Join(", ", invalidParams) + ".";
                }
            }
            catch (Exception ex)
            {
                errText += StringHelper.FormatExceptionMessages(ex);
                PriradorTraceProvider.WriteLicensingTrace(ex + " " + (ex.InnerException != null ? ex.InnerException.ToString() : ""));
            }
            finally
            {
                if (!string.IsNullOrEmpty(errText))
                {
                    ShowFullError(errText);
                }
            }
        }

        protected void btnDeactivate_Click(object sender, EventArgs e)
        {
            try
            {
                var licObj = GetLicenseClass();
                // After deactivation the page redirects to its own URL, so the next load is a
                // fresh GET that binds again.
                licObj.DeactivateServer(rbtnlServers.SelectedValue);
                SPUtility.Redirect(Request.RawUrl, SPRedirectFlags.Default, Context);
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex + " " + (ex.InnerException != null ? ex.InnerException.ToString() : ""));
                this.ShowFullError(StringHelper.FormatExceptionMessages(ex));
            }
        }

        private void ShowInvalidSolutionError()
        {
            // Expects the first page control to contain "PlaceHolderMain". All of its content is
            // cleared and replaced by the not-found control.
            var pgContrPlaceHolder = Page.Controls[0].FindControl("PlaceHolderMain") as ContentPlaceHolder;
            pgContrPlaceHolder.Controls.Clear();
            NotFoundAssemblyCtrl c = Page.LoadControl("../../_controltemplates/15/Prirador.CA.WLM/NotFoundAssemblyCtrl.ascx") as NotFoundAssemblyCtrl;
            // Passes the looked-up type name, which is empty for an unknown solution, plus the
            // local server name and the requested solution name.
            c.AssemblyName = this.GetAssemblyNameFromTemplate();
            c.ServerName = SPServer.Local.Name;
            c.SolutionName = _solutionName;
            pgContrPlaceHolder.Controls.Add(c);
        }

        /// <summary>
        /// Looked up again on every call and never cached. Type.GetType returns null when the type
        /// cannot be found.
        /// </summary>
        private Type GetLicenseClass()
        {
            var asmString = GetAssemblyNameFromTemplate();
            return System.Type.GetType(asmString);
        }

        /// <summary>
        /// Only the first license feature of the product supplies the type name.
        /// </summary>
        private string GetAssemblyNameFromTemplate()
        {
            var licXmlModel = new ProductRegistration();
            // An unknown solution names no licence class: Type.GetType("") is null, so the page shows its not-found notice.
            return licXmlModel.GetProduct(_solutionName)?.LicenseFeatures[0].Assembly ?? string.Empty;
        }

        /// <summary>
        /// The serial is checked only while its textbox is visible, and the activation code only
        /// for offline activation. When the license class returns prefixes, each value must start
        /// with one of them, ignoring case. A null or empty prefix list skips that check.
        /// </summary>
        private bool Validate(bool online, out List<string> invalidParams)
        {
            invalidParams = new List<string>();
            bool result = true;
            var prefixList = GetLicenseClass().GetSerialNumberPrefix(rbtnlServers.SelectedValue);
            if (tbxSerialKey.Visible)
            {
                string paramHeader = "Serial number";
                // Emptiness is tested on the untrimmed text while the prefix test trims it, so
                // whitespace-only input passes the first test and is judged by the second.
                if (string.IsNullOrEmpty(tbxSerialKey.Text))
                {
                    result = false;
                    invalidParams.Add(paramHeader);
                }
                else if (prefixList != null && prefixList.Count > 0 && !prefixList.Any(v =>
                        tbxSerialKey.Text.Trim().StartsWith(v, StringComparison.InvariantCultureIgnoreCase)))
                {
                    result = false;
                    // The message lists every allowed prefix, for example "Serial number (must
                    // start with X or Y)".
                    paramHeader += " (must start with " + string.Join(" or ", prefixList) + ")";
                    invalidParams.Add(paramHeader);
                }

            }

            if (!online)
            {
                string paramHeader = "Activation code";
                if (string.IsNullOrEmpty(tbxActivationCode.Text))
                {
                    result = false;
                    invalidParams.Add(paramHeader);
                }
                else if (prefixList != null && prefixList.Count > 0 && !prefixList.Any(v =>
                        tbxActivationCode.Text.Trim().StartsWith(v, StringComparison.InvariantCultureIgnoreCase)))
                {
                    result = false;
                    paramHeader += " (must start with " + string.Join(" or ", prefixList) + ")";
                    invalidParams.Add(paramHeader);
                }

            }
            return result;
        }

        /// <summary>
        /// Returns null when the lookup throws, after tracing it. Callers treat null as having no
        /// registered serial.
        /// </summary>
        private Dictionary<string, string> GetRegisteredLicenseInfo(Type licClass, string serverName)
        {
            Dictionary<string, string> result = null;

            try
            {
                result = licClass.GetRegisteredLicenseInfos(serverName);
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
            }
            return result;

        }


        /// <summary>
        /// Puts a fixed "Operation failed" heading before errorText. The text is inserted as HTML,
        /// which the handlers rely on for their &lt;br/&gt; separators.
        /// </summary>
        private void ShowFullError(string errorText)
        {
            StringBuilder msg = new StringBuilder();
            msg.Append("<span class='ms-error'>Operation failed</span><br/>");
            msg.Append(errorText);
            lblFullError.Text = msg.ToString();
            lblFullError.Visible = true;
        }
    }
}

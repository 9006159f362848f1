/*
 * Drives a SharePoint layouts page that shows and changes the license state of the server chosen
 * in a radio list. On the first request it fills the server list and calls ProcessStatus.
 * ProcessStatus asks the licensing service for the status, stored registration values and machine
 * key, then toggles labels and buttons and sets StatusBar and three flags. OnPreRender turns those
 * flags and StatusBar into startup scripts. The activate, offline-activate and deactivate handlers
 * validate inputs and call the licensing service for the selected server, then rerun ProcessStatus
 * or reload the page, gathering failures into one error label.
 */
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Prirador.CA.WLM.Helpers;
using Prirador.CA.WLM.Model;
using Prirador.Licensing.Helpers;
using Prirador.LicenseManager;

namespace Prirador.CA.WLM
{
    public class EnterpiseRegistrationPage : LayoutsPageBase
    {
        #region Controls
        protected System.Web.UI.WebControls.Label lblProductName;
        protected System.Web.UI.WebControls.Label lbLicStatus;
        protected System.Web.UI.WebControls.RadioButtonList rbtnlServers;
        protected System.Web.UI.WebControls.Label lbRegHint;
        protected System.Web.UI.WebControls.TextBox tbxSerialKey;
        protected System.Web.UI.WebControls.Label lbSerialNumber;
        protected System.Web.UI.WebControls.Label lbServerCode;
        protected System.Web.UI.WebControls.TextBox tbxActivationCode;
        protected System.Web.UI.WebControls.CustomValidator cvActivationCode;
        protected System.Web.UI.WebControls.TextBox tbxSubscriptionKey;
        protected System.Web.UI.WebControls.Button btnActivate;
        protected System.Web.UI.WebControls.LinkButton lbShowOffline;
        protected System.Web.UI.WebControls.Button btnManualActivation;
        protected System.Web.UI.WebControls.Button btnDeactivate;
        protected System.Web.UI.WebControls.Label lblFullError;
        #endregion
        /// <summary>
        /// Returning false lets the page run without LayoutsPageBase demanding site administrator
        /// rights.
        /// </summary>
        protected override bool RequireSiteAdministrator
        {
            get { return false; }
        }
        #region Private Properties
        private StatusBarModel _statusBar;
        /// <summary>
        /// Set by ProcessStatus only when a subscription end date is known; OnPreRender renders it
        /// as a colored bar only when it is non-null.
        /// </summary>
        protected StatusBarModel StatusBar
        {
            get { return _statusBar; }
            set { _statusBar = value; }
        }
        private string solutionName
        {
            get
            {
                return Request.QueryString["sln"];
            }
        }
        /// <summary>
        /// These three flags start false on each request and are set only by ProcessStatus.
        /// OnPreRender checks them in the order machine code, offline, activation code and
        /// registers the script for the first one that is true.
        /// </summary>
        private bool materialHasMachineCode;
        private bool materialHasOfflineChanged;
        private bool materialHasActivationCode;
        #endregion
        #region Init & Events
        /// <summary>
        /// Sets the hint, the offline link text and a hidden, empty error label on every request,
        /// before the status methods and handlers may change them.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            lbShowOffline.Visible = true;
            lbShowOffline.Text = "Or click here for offline activation";
            lbRegHint.Text = "To activate the license please fill in the fields below. If your server machine has Internet access, you can use \"Activate online\" button. If the server does not have Internet access, send us the request to support@licensing.example for offline activation with Serial Number and Machine Code and then use \"Activate offline\" button with received activation code.";
            lblFullError.Visible = false;
            lblFullError.Text = "";
            lbRegHint.Visible = true;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Only the first GET fills the list and shows status; on postbacks the
            // selection-change and button handlers call ProcessStatus themselves.
            if (!IsPostBack)
            {
                lblProductName.Text = "Prirador ONE License";
                RefreshServerList();
                // With no servers listed nothing is selected, so no status is looked up and no
                // empty value is parsed as a Guid.
                if (rbtnlServers.SelectedItem != null)
                {                    
                    Guid guid = new Guid(rbtnlServers.SelectedValue);
                    ProcessStatus(guid);
                }
            }
        }
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            ClientScriptManager cs = Page.ClientScript;
            if (!cs.IsClientScriptIncludeRegistered(this.GetType(), "PriradorRegisterPageJS"))
            {
                cs.RegisterClientScriptInclude(Page.GetType(), "PriradorRegisterPageJS", "Scripts/register.js?v=2");
            }
            // At most one of the three scripts is emitted, because the branches exclude each other
            // and share one registration key.
            if (materialHasMachineCode)
            {
                string scriptTag = string.Format("PriradorRegister.showMachineCode();");
                cs.RegisterStartupScript(Page.GetType(), "PriradorDisplayMachineCode", scriptTag, true);

            }
            else if (materialHasOfflineChanged)
            {
                // The rendered client id is passed so the script finds the link even when ASP.NET
                // prefixes the server id.
                string scriptTag = string.Format("PriradorRegister.showOfflineForm(document.getElementById(\"{0}\"));", lbShowOffline.ClientID);
                cs.RegisterStartupScript(Page.GetType(), "PriradorDisplayMachineCode", scriptTag, true);
            }
            else if(materialHasActivationCode)
            {
                string scriptTag = string.Format("PriradorRegister.showSubscriptionExpiredForm(document.getElementById(\"{0}\"),document.getElementById(\"{1}\"));", lbShowOffline.ClientID, tbxActivationCode.ClientID);
                cs.RegisterStartupScript(Page.GetType(), "PriradorDisplayMachineCode", scriptTag, true);
            }
            if (StatusBar != null)
            {
                // The color enum name is lower-cased for the script, so StatusBarColor.Yellow is
                // passed as yellow.
                string scriptTag = string.Format("PriradorRegister.showStatusBar(\"{0}\",\"{1}\");", StatusBar.Value, StatusBar.Color.ToString().ToLower());
                cs.RegisterStartupScript(Page.GetType(), "PriradorShowStatusBar", scriptTag, true);
            }

        }
        #endregion
        #region Status
        /// <summary>
        /// Looks up the status for one server and redraws the page to match. The status and
        /// registration values come first, and the switch sets visibility and colors. The status
        /// text, days left, machine code and subscription bar follow. Any exception is written to
        /// the licensing trace and leaves the page as far as it was drawn, with no error shown.
        /// </summary>
        private void ProcessStatus(Guid Guid)
        {
            try
            {
                Type type = GetLicenseAssembly();
                // The service returns an int, which is cast to LicenseStatusType.
                Licensing.LicenseStatusType stateStatus = (Licensing.LicenseStatusType)ServiceProxy.ServiceGetLicenseStatus(type, Guid.ToString());
                // Null here means no stored registration values or a failed lookup; the Error
                // branch uses it to choose between the not-activated and expired views.
                Dictionary<string, string> parValues = GetRegVerificationParameters(type, Guid.ToString());

                switch (stateStatus)
                {
                    case Licensing.LicenseStatusType.Trial:
                        ProcessTrialStatus();
                        break;
                    case Licensing.LicenseStatusType.Unlocked:
                        ProcessUnlockedStatus(parValues);
                        materialHasOfflineChanged = true;
                        break;
                    case Licensing.LicenseStatusType.Activated:
                        ProcessActivatedStatus(parValues);
                        materialHasMachineCode = true;
                        break;
                    case Licensing.LicenseStatusType.Error:
                        if (parValues == null)
                        {
                            ProcessOtherStatus();
                        }
                        else
                        {
                            ProcessExpiredStatus(parValues);
                        }
                        break;
                    default:
                        lbLicStatus.ForeColor = Color.Black;
                        break;
                }
                // For Error the text was already set to Not activated. or Expired by the branch
                // above, so it is not overwritten; other states show the enum name, so Trial
                // becomes Trial.
                if (stateStatus != Licensing.LicenseStatusType.Error)
                {
                    lbLicStatus.Text = stateStatus.ToString() + ".";
                }
                if (stateStatus == Licensing.LicenseStatusType.Unlocked)
                {
                    // Reads the limit with the list's selected value rather than the Guid
                    // argument; every caller builds that Guid from the same selected value.
                    int daysLeft = ServiceProxy.ServiceGetLicenseTimeLimit(type, rbtnlServers.SelectedValue);
                    // A negative result adds nothing; a result of 12 gives Unlocked. 12 days left.
                    if (daysLeft >= 0)
                    {
                        lbLicStatus.Text += " " + daysLeft + " days left.";
                    }
                }

                // The machine key goes into lbServerCode, which the offline handler later reads
                // back as the mc registration value.
                lbServerCode.Text = ServiceProxy.ServiceGetMachineKey(type, Guid.ToString()).ToString();
                // The subscription lookup needs the stored serial number, so the bar is built only
                // when registration values exist.
                if (parValues != null)
                {
                    DateTime endOfSupport = DateTime.MinValue;
                    // The end date comes from the activation server when it is reachable,
                    // otherwise from the local subscription record keyed by serial number and
                    // server id; if it stays DateTime.MinValue no bar is set.
                    if (Rhino.Licensing.ActivationClient.IsActivationServerReachable())
                    {
                        endOfSupport = Utilities.GetSubscriptionExpirationDateFromActivationServer(parValues["sn"], ServiceProxy.ServiceGetMachineKey(type, Guid.ToString()).ToString());
                    }
                    else
                    {
                        Rhino.Licensing.SubscriptionManager validationValue = new Rhino.Licensing.SubscriptionManager(parValues["sn"], Guid.ToString());
                        if (validationValue != null)
                        {
                            endOfSupport = validationValue.GetExpirationDate();
                        }
                    }
                    if (endOfSupport != DateTime.MinValue)
                    {
                        string contactUsClause = string.Format("Contact <a href='mailto:sales@licensing.example'>Sales</a> to renew.");
                        StatusBarModel bar = new StatusBarModel();
                        // A subscription that ended 10 days ago gives a red bar naming a
                        // deactivation date 50 days from now, which is 60 days after the end date.
                        if (endOfSupport < DateTime.Now)
                        {
                            bar.Color = StatusBarColor.Red;
                            bar.Value = string.Format("Subscription is expired on {0}. Support and product upgrades are not available. Products will be deactivated on {1}. {2}", endOfSupport.ToShortDateString(), endOfSupport.AddDays(60).ToShortDateString(), contactUsClause);
                        }
                        else if ((endOfSupport - DateTime.Now).Days < 45)
                        {
                            // TimeSpan.Days truncates, so 44.9 days left counts as 44 and is
                            // yellow, while 45.2 days counts as 45 and falls through to green.
                            bar.Color = StatusBarColor.Yellow;
                            bar.Value = string.Format("Your subscription will expire on {0} ({1} days left). {2}", endOfSupport.ToShortDateString(), (endOfSupport - DateTime.Now).Days, contactUsClause);
                        }
                        else
                        {
                            bar.Color = StatusBarColor.Green;
                            bar.Value = "Subscription is active. Support and product upgrades are available.";
                        }
                        StatusBar = bar;
                    }
                }
            }
            catch (Exception exc)
            {
                PriradorTraceProvider.WriteLicensingTrace(exc.ToString() + " " + (exc.InnerException != null ? exc.InnerException.ToString() : ""));
            }
        }
        #endregion
        #region Server
        /// <summary>
        /// Replaces the radio items with the current server list and selects the first; on an empty
        /// list the items stay cleared and nothing is selected.
        /// </summary>
        private void RefreshServerList()
        {
            List<ListItem> availableSolutions = Servers.GetListItems();
            rbtnlServers.Items.Clear();
            if (availableSolutions.Any())
            {
                rbtnlServers.Items.AddRange(availableSolutions.ToArray());
                rbtnlServers.DataBind();
                rbtnlServers.SelectedIndex = 0;
            }
        }
        #endregion
        #region GUI
        /// <summary>
        /// Shows the not-activated form: the serial entry box, cleared inputs, both activation
        /// buttons and the offline link, with no deactivate button.
        /// </summary>
        private void ProcessOtherStatus()
        {
            lbLicStatus.ForeColor = Color.Red;
            lbLicStatus.Text = "Not activated.";
            lbRegHint.Visible = true;
            btnDeactivate.Visible = false;
            lbLicStatus.ForeColor = Color.Red;
            btnActivate.Visible = true;
            btnManualActivation.Visible = true;
            lbSerialNumber.Visible = false;
            tbxSerialKey.Visible = true;
            tbxSerialKey.Text = string.Empty;
            tbxActivationCode.Text = string.Empty;
            lbShowOffline.Visible = true;
        }

        /// <summary>
        /// Activated leaves only deactivate; the offline link, hint and both activation buttons are
        /// hidden.
        /// </summary>
        private void ProcessActivatedStatus(Dictionary<string, string> parValues)
        {
            btnDeactivate.Visible = true;
            btnActivate.Visible = false;
            btnManualActivation.Visible = false;
            lbRegHint.Visible = false;
            HandleSerialNumberVssibility(parValues);

            lbLicStatus.ForeColor = Color.Green;
            lbShowOffline.Visible = false;
        }
        /// <summary>
        /// Unlocked ends with deactivate and manual activation visible and online activation
        /// hidden, because the later btnActivate assignment wins; the offline link is relabeled to
        /// continue the started activation.
        /// </summary>
        private void ProcessUnlockedStatus(Dictionary<string, string> parValues)
        {
            lbLicStatus.ForeColor = Color.Orange;
            HandleSerialNumberVssibility(parValues);

            btnDeactivate.Visible = true;
            btnActivate.Visible = true;
            btnManualActivation.Visible = true;

            btnActivate.Visible = false;

            lbShowOffline.Text = "Click here to continue activation";
        }
        /// <summary>
        /// Trial offers both activation paths but not deactivate, and leaves the serial fields as
        /// they are.
        /// </summary>
        private void ProcessTrialStatus()
        {
            lbLicStatus.ForeColor = Color.OrangeRed;
            btnDeactivate.Visible = false;
            btnActivate.Visible = true;
            btnManualActivation.Visible = true;
        }
        /// <summary>
        /// When a serial number is stored it is shown read-only in a label instead of the entry
        /// box, and Validate then skips the serial checks because they run only while the box is
        /// visible.
        /// </summary>
        private void HandleSerialNumberVssibility(Dictionary<string, string> parValues)
        {
            if (parValues != null && parValues.ContainsKey("sn"))
            {
                tbxSerialKey.Visible = false;
                lbSerialNumber.Visible = true;
                lbSerialNumber.Text = parValues["sn"];
            }
        }

        /// <summary>
        /// The message is put into the label as markup, so the br tags that the handlers add render
        /// as line breaks.
        /// </summary>
        private void ShowError(string exceptionMsg)
        {
            StringBuilder sbMsg = new StringBuilder();
            sbMsg.Append("<span class='ms-error'>Operation failed</span><br/>");
            sbMsg.Append(exceptionMsg);
            lblFullError.Text = sbMsg.ToString();
            lblFullError.Visible = true;
        }
        /// <summary>
        /// Sets the flag that makes OnPreRender show the expired-subscription form with the
        /// activation code box, and keeps deactivate available.
        /// </summary>
        private void ProcessExpiredStatus(Dictionary<string, string> parValues)
        {
            HandleSerialNumberVssibility(parValues);
            materialHasActivationCode = true;
            lbLicStatus.Text = "Expired";
            lbLicStatus.ForeColor = Color.Red;
            btnActivate.Visible = false;
            btnDeactivate.Visible = true;
        }
        #endregion
        #region Others
        /// <summary>
        /// Wraps the service call so that any failure is traced and yields null, the same result as
        /// having no registration values.
        /// </summary>
        private Dictionary<string, string> GetRegVerificationParameters(Type type, string uniqueKey)
        {
            Dictionary<string, string> parValues = null;
            try
            {
                parValues = ServiceProxy.ServiceGetLicenceActivateInfo(type, uniqueKey);
            }
            catch (Exception exc)
            {
                PriradorTraceProvider.WriteLicensingTrace(exc.ToString());
            }
            return parValues;
        }
        /// <summary>
        /// Every licensing call identifies the product by the ELicense type.
        /// </summary>
        private Type GetLicenseAssembly()
        {
            return typeof(ELicense);
        }
        /// <summary>
        /// Collects the names of missing or malformed fields into invalidParams and returns false
        /// if any were found. Online activation checks only the serial number; offline always
        /// checks the subscription key and checks the activation code only when checkActivation is
        /// set.
        /// </summary>
        private bool Validate(bool online, bool checkActivation, out List<string> invalidParams)
        {
            invalidParams = new List<string>();

            bool validated = true;

            // These are the accepted prefixes for the selected server; a null or empty list turns
            // off the prefix checks for both fields.
            List<string> serialPrefixes = ServiceProxy.ServiceGetLicensePrefixes(GetLicenseAssembly(), rbtnlServers.SelectedValue);

            #region Registration
            // The serial box is hidden once a serial number is stored, so a registered server
            // skips this check.
            if (tbxSerialKey.Visible)
            {
                string field = "Serial number";
                if (string.IsNullOrEmpty(tbxSerialKey.Text))
                {
                    validated = false;
                    invalidParams.Add(field);
                }
                else if (serialPrefixes != null && serialPrefixes.Count > 0 && !serialPrefixes.Any(SerialKeyStartsWith))
                {
                    // With prefixes AB and CD, a serial of ' xy-1 ' is trimmed to xy-1, matches
                    // neither, and adds Serial number (must start with AB or CD). Case is ignored,
                    // so ab-1 passes.
                    validated = false;
                    field = field + " (must start with " + string.Join(" or ", serialPrefixes.ToArray())+")";
                    invalidParams.Add(field);
                }
            }
            #endregion
            #region Activation
            if (!online)
            {
                if (checkActivation)
                {
                    string field = "Activation code";
                    if (string.IsNullOrEmpty(tbxActivationCode.Text))
                    {
                        validated = false;
                        invalidParams.Add(field);
                    }
                    else if (serialPrefixes != null && serialPrefixes.Count > 0 && !serialPrefixes.Any(ActivationCodeStartsWith))
                    {
                        // The activation code is checked against the same serial prefixes.
                        validated = false;
                        field = field + " (must start with " + string.Join(" or ", serialPrefixes.ToArray()) + ")";
                        invalidParams.Add(field);
                    }
                }
                // The subscription key is required for every offline request, even when no
                // activation code is needed.
                string prefix = "Subscription key";
                if (string.IsNullOrEmpty(tbxSubscriptionKey.Text))
                {
                    validated = false;
                    invalidParams.Add(prefix);
                }
            }
            #endregion
            return validated;
        }

        #endregion
        #region Events
        /// <summary>
        /// Redraws status for the newly chosen server; failures are only traced.
        /// </summary>
        protected void rbtnlServers_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                ProcessStatus(new Guid(rbtnlServers.SelectedValue));
            }
            catch (Exception exc)
            {
                PriradorTraceProvider.WriteLicensingTrace(exc.ToString() + " " + (exc.InnerException != null ? exc.InnerException.ToString() : ""));
            }
        }

        /// <summary>
        /// Online activation validates the serial number, registers the server unless it is already
        /// Activated, activates online, then fetches the subscription and redraws status. Errors
        /// from each step are appended to msg under a heading, and the finally block shows msg only
        /// when it is non-empty.
        /// </summary>
        protected void btnActivate_Click(object sender, EventArgs e)
        {
            string msg = string.Empty;
            try
            {
                List<string> invalidParams;
                if (Validate(true, false, out invalidParams))
                {
                    #region Activate
                    Type type = GetLicenseAssembly();
                    Dictionary<string, string> parValues = new Dictionary<string, string>();
                    // Contact details come from the shared settings rather than the page, and
                    // organization is sent only when present.
                    var userInfo = Management.GetAdditionalSettings();
                    parValues.Add("name", userInfo.Name.Trim());
                    if (!string.IsNullOrEmpty(userInfo.Organization))
                    {
                        parValues.Add("organization", userInfo.Organization.Trim());
                    }
                    parValues.Add("email", userInfo.EMail.Trim());
                    parValues.Add("sn", tbxSerialKey.Text.Trim());
                    // Registration is skipped for an already activated server; any other status
                    // registers first with the entered serial number.
                    if (ServiceProxy.ServiceGetLicenseStatus(type, rbtnlServers.SelectedValue) != (int)Licensing.LicenseStatusType.Activated)
                    {
                        try
                        {
                            ServiceProxy.ServiceRegister(type, parValues, rbtnlServers.SelectedValue);
                        }
                        catch (Exception exc)
                        {
                            PriradorTraceProvider.WriteLicensingTrace(exc.ToString() + (exc.InnerException != null ? "; "+ exc.InnerException?.ToString() : ""));
                            msg += "</br>Registration:</br>" + StringHelper.FormatExceptionMessages(exc);
                        }
                    }
                    try
                    {
                        ServiceProxy.ServiceActivateOnline(type, rbtnlServers.SelectedValue);
                        // A successful activation clears any registration error gathered above, so
                        // only later failures reach the error label.
                        msg = string.Empty;
                    }
                    catch (Exception exc)
                    {
                        PriradorTraceProvider.WriteLicensingTrace(exc.ToString() + (exc.InnerException != null ? "; " + exc.InnerException?.ToString() : ""));
                        msg += "</br>Activation:</br>" + StringHelper.FormatExceptionMessages(exc);
                    }
                    // Runs even if activation failed, using the trimmed serial number from the
                    // box.
                    Rhino.Licensing.SubscriptionManager validationValue = new Rhino.Licensing.SubscriptionManager(tbxSerialKey.Text.Trim(), rbtnlServers.SelectedValue);
                    validationValue.TryGet();

                    // Redrawing after the service calls makes the buttons and labels show the new
                    // state in the same response.
                    ProcessStatus(new Guid(rbtnlServers.SelectedValue));
                    #endregion
                }
                else
                {
                    // An empty serial box gives Please fill in the following fields: Serial
                    // number.
                    msg += "Please fill in the following fields: " + string.Join(", ", invalidParams.ToArray()) + ".";
                }

            }
            catch (Exception exc)
            {
                PriradorTraceProvider.WriteLicensingTrace(exc.ToString() + " " + (exc.InnerException != null ? exc.InnerException.ToString() : ""));
                msg += StringHelper.FormatExceptionMessages(exc);
            }
            finally
            {
                if (!string.IsNullOrEmpty(msg))
                {
                    ShowError(msg);
                }
            }
        }


        /// <summary>
        /// Offline activation. Null registration values mean the server has none stored yet, so the
        /// activation code is required; the server is then registered (unless Unlocked) and
        /// activated by code. With stored values both steps are skipped. In every valid case the
        /// subscription key is saved for the serial number and status is redrawn.
        /// </summary>
        protected void btnActivateOffline_Click(object sender, EventArgs e)
        {
            string msg = string.Empty;
            try
            {
                List<string> invalidParams;
                Type type = GetLicenseAssembly();
                Dictionary<string, string> parValues = GetRegVerificationParameters(type, rbtnlServers.SelectedValue);
                if (Validate(false, parValues == null, out invalidParams))
                {

                    #region Activate offline
                    if (parValues == null)
                    {
                        var userInfo = Management.GetAdditionalSettings();
                        Dictionary<string, string> regParam = new Dictionary<string, string>();
                        regParam.Add("name", userInfo.Name.Trim());
                        if (!string.IsNullOrEmpty(userInfo.Organization))
                        {
                            regParam.Add("organization", userInfo.Organization.Trim());
                        }
                        regParam.Add("email", userInfo.EMail.Trim());
                        // The status decides where the serial number comes from: the entry box for
                        // Error, Trial and Locked, or the read-only label for Unlocked. The
                        // machine code is read from lbServerCode as ProcessStatus filled it.
                        Licensing.LicenseStatusType status = (Licensing.LicenseStatusType)ServiceProxy.ServiceGetLicenseStatus(type, rbtnlServers.SelectedValue);
                        switch (status)
                        {
                            case Licensing.LicenseStatusType.Error:
                            case Licensing.LicenseStatusType.Trial:
                            case Licensing.LicenseStatusType.Locked:
                                regParam.Add("sn", tbxSerialKey.Text.Trim());
                                regParam.Add("mc", lbServerCode.Text.Trim());
                                break;
                            case Licensing.LicenseStatusType.Unlocked:
                                regParam.Add("sn", lbSerialNumber.Text.Trim());
                                regParam.Add("mc", lbServerCode.Text.Trim());
                                break;
                            case Licensing.LicenseStatusType.Activated:
                                break;
                            default:
                                break;
                        }
                        // Unlocked servers are not registered again; every other status, Activated
                        // included, registers with regParam.
                        if (status != Licensing.LicenseStatusType.Unlocked)
                        {
                            try
                            {
                                ServiceProxy.ServiceRegister(type, regParam, rbtnlServers.SelectedValue);
                            }
                            catch (Exception exc)
                            {
                                PriradorTraceProvider.WriteLicensingTrace(exc.ToString() + (exc.InnerException != null ? "; " + exc.InnerException?.ToString() : ""));
                                msg += "</br>Registration:</br> " + StringHelper.FormatExceptionMessages(exc);
                            }
                        }
                        try
                        {
                            ServiceProxy.ServiceActivateByCode(type, tbxActivationCode.Text.Trim(), rbtnlServers.SelectedValue);
                            // As with online activation, success here drops earlier registration
                            // errors from msg.
                            msg = string.Empty;
                        }
                        catch (Exception exc)
                        {
                            PriradorTraceProvider.WriteLicensingTrace(exc.ToString() + (exc.InnerException != null ? "; " + exc.InnerException?.ToString() : ""));
                            msg += "</br>Activation:</br>" + StringHelper.FormatExceptionMessages(exc);
                        }
                    }
                    // A stored serial number takes precedence over the box, which is hidden in
                    // that case.
                    string sn = string.Empty;
                    if (parValues != null)
                    {
                        sn = parValues["sn"];
                    }
                    else
                    {
                        sn = tbxSerialKey.Text.Trim();
                    }
                    Rhino.Licensing.SubscriptionManager validationValue = new Rhino.Licensing.SubscriptionManager(sn, rbtnlServers.SelectedValue);
                    validationValue.SetSubscription(tbxSubscriptionKey.Text);
                    // Redraws status so the new activation and subscription show in this response.
                    ProcessStatus(new Guid(rbtnlServers.SelectedValue));
                    #endregion
                }
                else
                {
                    msg += "Please fill in the following fields: " + string.Join(", ", invalidParams.ToArray()) + ".";
                }

            }
            catch (Exception exc)
            {
                msg += StringHelper.FormatExceptionMessages(exc);
                PriradorTraceProvider.WriteLicensingTrace(exc.ToString() + " " + (exc.InnerException != null ? exc.InnerException.ToString() : ""));
            }
            finally
            {
                if (!string.IsNullOrEmpty(msg))
                {
                    ShowError(msg);
                }
            }
        }

        /// <summary>
        /// Removes the local subscription for the server before deactivating it, then redirects to
        /// the same URL so the page loads as a first request and redraws through OnLoad. Any
        /// failure is traced and shown.
        /// </summary>
        protected void btnDeactivate_Click(object sender, EventArgs e)
        {
            try
            {
                Type type = GetLicenseAssembly();
                Rhino.Licensing.SubscriptionManager.RemoveSubscriptionForServer(rbtnlServers.SelectedValue);
                ServiceProxy.ServiceDeactivate(type, rbtnlServers.SelectedValue);
                SPUtility.Redirect(Request.RawUrl, SPRedirectFlags.Default, Context);
            }
            catch (Exception exc)
            {
                PriradorTraceProvider.WriteLicensingTrace(exc.ToString() + " " + (exc.InnerException != null ? exc.InnerException.ToString() : ""));
                ShowError(StringHelper.FormatExceptionMessages(exc));
            }
        }
        #endregion

        /// <summary>
        /// Used as a predicate for Any over the prefix list; the input is trimmed and compared
        /// culture-invariantly, ignoring case.
        /// </summary>
        private bool SerialKeyStartsWith(string prefix)
        {
            return tbxSerialKey.Text.Trim().StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Applies the same test to the activation code box.
        /// </summary>
        private bool ActivationCodeStartsWith(string prefix)
        {
            return tbxActivationCode.Text.Trim().StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}

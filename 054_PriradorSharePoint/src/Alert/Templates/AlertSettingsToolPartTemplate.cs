/*
 * Provides a tool-part editor for the alert web part: it picks the localization, the site groups
 * and a show-all-alerts flag, and it keeps a list of communication settings (SMTP, SMS,
 * Clickatell, OMS, XMPP). The settings are read once from the communications list on the root web
 * into a DataTable held in view state under "SourceGridTable". The grid and the edit panel change
 * only that table, marking each row "old", "new", "changed" or "deleted", and a second view-state
 * entry, "CurrentSettingUid", records which row the open editor targets. Changes reach SharePoint
 * only when the Properties getter runs GetAllProperties, which writes each marked row under
 * elevated privileges and then reloads the table from the list. LoadProperties only stores the
 * incoming dictionary, and CreateChildControls applies it after the dropdown and group list have
 * been filled. A test-letter button sends mail through SharePoint's outgoing settings or through
 * an SmtpClient built from the form.
 */
namespace Prirador.SharePoint.Alert.Templates
{
    #region

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Net;
    using System.Net.Mail;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Xml;

    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;

    using Prirador.SharePoint.AlertsReceivers;

    #endregion

    /// <summary>
    ///   The alert settings tool part template.
    /// </summary>
    public class AlertSettingsToolPartTemplate : AlertToolPartTemplateBase
    {
        #region Fields

        /// <summary>
        /// Clickatell password typed during this request: OnLoad captures it from its box and
        /// FillSettingsConfiguration sets it, and Render writes it back as the box's value
        /// attribute so a postback keeps it.
        /// </summary>
        private string clickPassword = string.Empty;

        /// <summary>
        /// OMS password, kept the same way as the Clickatell one: captured in OnLoad, set when an
        /// OMS setting is opened, and written back in Render.
        /// </summary>
        private string oemPassword = string.Empty;

        /// <summary>
        ///   The cred password.
        /// </summary>
        private string smtpPassword = string.Empty;

        /// <summary>
        ///   The sms password.
        /// </summary>
        private string smsPassword = string.Empty;

        /// <summary>
        /// XMPP password, captured in OnLoad, set when an XMPP setting is opened, and written back
        /// in Render like the other provider passwords.
        /// </summary>
        private string xmppPassword = string.Empty;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes static members of the <see cref="AlertSettingsToolPartTemplate"/> class.
        /// </summary>
        static AlertSettingsToolPartTemplate()
        {
            // Runs once, at the type's first use, and adds the callback through
            // ServicePointManager, so it applies to SSL connections made in the application
            // domain, including the test letter's SmtpClient when EnableSsl is set.
            ServicePointManager.ServerCertificateValidationCallback =
                ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
	   }

        /// <summary>
        /// Remote ssl policy
        /// </summary>
        /// <param name="sender">Certificate sender</param>
        /// <param name="certificate">Certificate value</param>
        /// <param name="chain">Chain</param>
        /// <param name="sslPolicyErrors">ssl error</param>
        /// <returns>result of validation</returns>
	   private static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
	   {
	       // A certificate passes only when the SSL policy reports no error; a name mismatch, a
	       // chain problem or a missing certificate each make this return false.
	       return sslPolicyErrors == SslPolicyErrors.None;
	   }

	   #endregion

        #region Properties

        /// <summary>
        /// Gets the selected site groups.
        /// </summary>
        public List<string> SelectedSiteGroups
        {
            // Builds a new list on every read, so callers get a snapshot that later changes to the
            // check boxes do not alter.
            get
            {
                // Stays empty when no group is checked, so the result is never null; values come
                // out in the order of the items in cblSiteGroups.
                List<string> res = new List<string>();
                foreach (ListItem li in cblSiteGroups.Items)
                {
                    if (li.Selected)
                    {
                        // The item's Value, not its display text, is what is stored under
                        // "SiteGroups" and later matched by LoadAllProperties.
                        res.Add(li.Value);
                    }
                }

                return res;
            }
        }

		/// <summary>
		/// Set from the "ShowAllAlerts" entry of the loaded properties in CreateChildControls and
		/// read back into the result of GetAllProperties.
		/// </summary>
		protected CheckBox cbShowAllAlerts;
        /// <summary>
        /// Dictionary passed to LoadProperties; it is read only after propertiesLoaded has been
        /// set, in CreateChildControls.
        /// </summary>
        private IDictionary<string, object> properties;

        /// <summary>
        /// Set by LoadProperties; until it is true, CreateChildControls leaves the localization,
        /// group and show-all controls untouched.
        /// </summary>
        private bool propertiesLoaded;

        protected DropDownList ddLocalization;

        protected Literal ltrSelectLocalization;

        protected HtmlGenericControl lgdDSList;

        protected HtmlGenericControl lgdDGSettings;

        protected DataGrid grdSources;

        protected LinkButton lbCreateNewDS;

        protected Panel panSettingsConfig;

        protected Literal ltrCreateEditMessage;

        protected Literal ltrSettingsName;

        protected TextBox txtSettingsName;

        protected Panel panSettingsType;

        /// <summary>
        /// Its items come from SetCommunicationTypes and their values are CommunicationType names,
        /// so Enum.Parse and the string comparisons in the save handler can read SelectedValue
        /// back.
        /// </summary>
        protected RadioButtonList rbSettingsType;

        protected Panel panSmtpSettings;

        protected Panel panSmsSettings;

        protected Panel panClickatellSettings;

        protected Button btnSave;

        protected Button btnClose;

        protected Literal ltrSmtpServer;

        protected Literal ltrSmtpPort;

        protected Literal ltrFromEmail;

        protected TextBox txtSmtpServer;

        protected TextBox txtSmtpPort;

        protected TextBox txtFromEmail;

        protected CheckBox cbUseSsl;

        protected CheckBox cbUseCred;

        protected Literal ltrCredUser;

        protected Literal ltrCredPass;

        protected TextBox txtCredUser;

        protected TextBox txtCredPass;

        protected Literal ltrTestYourSettings;

        protected Button btnTestLetter;

        protected TextBox txtTestTo;

        protected Label lblResult;

        protected CheckBox cbUseStandard;

        protected Literal ltrSmsHost;

        protected TextBox txtSmsHost;

        protected Literal ltrSmsPort;

        protected TextBox txtSmsPort;

        protected Literal ltrFromSms;

        protected TextBox txtFromSms;

        protected Literal ltrAddressRange;

        protected TextBox txtAddressRange;

        protected Literal ltrSmsLogin;

        protected TextBox txtSmsLogin;

        protected Literal ltrSmsPassword;

        protected TextBox txtSmsPassword;

        protected Literal ltrApiId;

        protected Literal ltrUserClickatell;

        protected Literal ltrPasswordClickatell;

        protected TextBox txtApiId;

        protected TextBox txtUserClickatell;

        protected TextBox txtPasswordClickatell;

        protected Literal ltrFromClick;

        protected TextBox txtFromClick;

        protected RequiredFieldValidator rf1;

        protected RequiredFieldValidator rfPort;

        protected CompareValidator cvPort;

        protected RegularExpressionValidator rvEmail;

        protected RequiredFieldValidator rfSmsHost;

        protected RequiredFieldValidator rfSmsPort;

        protected CompareValidator cvSmsPort;

        protected RequiredFieldValidator rfFromSms;

		protected RequiredFieldValidator rfApiId;

	    protected RequiredFieldValidator rfUserClickatell;

        // OMS

        protected Panel panOmsSettings;

        protected Literal ltrOmsServiceUrl;

        protected TextBox txtOmsServiceUrl;

        protected RequiredFieldValidator rfOmsServiceUrl;

        protected Literal ltrOmsServiceHelp;

        protected Literal ltrUserOms;

        protected TextBox txtUserOms;

        protected RequiredFieldValidator rfUserOms;

        protected Literal ltrPasswordOms;

        protected TextBox txtPasswordOms;

        protected UpdatePanel upConfig;

        protected Literal ltrSelectGroupsForEditing;

        protected Literal ltrSelectGroupsAdd;

        /// <summary>
        /// Filled from the root web's site groups in CreateDropDown and enabled only for site
        /// administrators.
        /// </summary>
        protected CheckBoxList cblSiteGroups;

        protected Panel panXmppSettings;

        protected Literal ltrXmppServerHost;

        protected TextBox txtXmppServerHost;

        protected RequiredFieldValidator rfXmppServerHost;

        protected Literal ltrXmppServerPort;

        protected TextBox txtXmppServerPort;

        protected RequiredFieldValidator rfXmppServerPort;

        protected CompareValidator cvXmppServerPort;

        protected Literal ltrXmppUser;

        protected TextBox txtXmppUser;

        protected RequiredFieldValidator rfXmppUser;

        protected Literal ltrXmppPass;

        protected TextBox txtXmppPass;

        #endregion

        #region Methods

		/// <summary>
		///   The On Init.
		/// </summary>
		/// <param name="e"> The arguments. </param>
		protected override void OnInit(EventArgs e)
		{
			// The provider list is rebuilt only when the settings panel is visible at this point,
			// before postback data is processed, so that a selected provider can be matched to an
			// item.
			if (panSettingsConfig.Visible)
			{
				this.SetCommunicationTypes();
			}
	
			// Event wiring is not kept between requests, so the handlers are attached again on
			// every request before any postback event is raised.
			this.AttachEvents();

		    base.OnInit(e);
		}

        /// <summary>
        /// The on load.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnLoad(EventArgs e)
        {
            // The base load runs first; the password boxes are then copied into the fields that
            // Render writes back out.
            base.OnLoad(e);

            // A box left empty does not clear its field, so a field keeps the value an edit
            // handler may set later in the same request.
            if (!string.IsNullOrEmpty(txtCredPass.Text))
            {
                this.smtpPassword = txtCredPass.Text;
            }

            if (!string.IsNullOrEmpty(txtSmsPassword.Text))
            {
                this.smsPassword = txtSmsPassword.Text;
            }

            if (!string.IsNullOrEmpty(txtPasswordClickatell.Text))
            {
                this.clickPassword = txtPasswordClickatell.Text;
            }

            if (!string.IsNullOrEmpty(txtPasswordOms.Text))
            {
                this.oemPassword = txtPasswordOms.Text;
            }

            if (!string.IsNullOrEmpty(txtXmppPass.Text))
            {
                this.xmppPassword = txtXmppPass.Text;
            }
            
            // Any earlier test-letter message is cleared; the test-letter handler runs after Load
            // and sets a new one only when it is clicked.
            lblResult.Text = string.Empty;
        }

		/// <summary>
		///   The On pre render.
		/// </summary>
		/// <param name="e"> The arguments. </param>
		protected override void OnPreRender(EventArgs e)
		{
			// Labels are localized on every request at PreRender, after event handlers, so text is
			// set even on controls an event has just made visible.
			this.LocalizeControls();

			// The SMTP inputs are enabled or disabled from the use-standard check box as it stands
			// after the postback events, so checking it greys out the server, port, SSL, sender
			// and credential fields in one step.
			txtSmtpServer.Enabled = txtSmtpPort.Enabled = cbUseSsl.Enabled = 
				txtFromEmail.Enabled = cbUseCred.Enabled = txtCredUser.Enabled = 
				txtCredPass.Enabled = !cbUseStandard.Checked;

			base.OnPreRender(e);
		}

		/// <summary>
        ///   The attach events.
        /// </summary>
        private void AttachEvents()
		{
			this.btnTestLetter.Click += this.OnbtnTestLetterClick;
			this.cbUseStandard.CheckedChanged += this.OncbUseStandardCheckedChanged;
			this.grdSources.EditCommand += this.OngrdSourceEditCommand;
			this.grdSources.DeleteCommand += this.OngrdSourcesDeleteCommand;
			this.rbSettingsType.SelectedIndexChanged += this.OnrbSettingsTypeSelectedIndexChanged;
			this.btnSave.Click += this.OnbtnSaveClick;
			this.btnClose.Click += this.OnbtnCloseClick;
			this.lbCreateNewDS.Click += this.OnlbCreateNewDSClick;
		}

		/// <summary>
		///   The localize controls.
		/// </summary>
		private void LocalizeControls()
		{
			// Only this label uses the overload that takes the page and the selected Localization;
			// the remaining labels use the single-argument lookup.
			this.ltrSelectLocalization.Text = PriradorHelper.GetResourceString(
				this.Page, this.Localization, "GeneralToolPart_SelectLocalization");
			this.ltrSmtpServer.Text = PriradorHelper.GetResourceString("SmtpServer");
			this.ltrSmtpPort.Text = PriradorHelper.GetResourceString("HostPort");
			this.ltrFromEmail.Text = PriradorHelper.GetResourceString("FromEmail");
			// The leading space keeps the check box and its label text apart when rendered.
			this.cbUseSsl.Text = " " + PriradorHelper.GetResourceString("UseSecurity");
			this.cbUseCred.Text = PriradorHelper.GetResourceString("UseCredentials");
			this.ltrCredUser.Text = PriradorHelper.GetResourceString("UserName");
			this.ltrCredPass.Text = PriradorHelper.GetResourceString("Password");
			this.ltrTestYourSettings.Text = PriradorHelper.GetResourceString("YouCanCheckSmtp");
			this.btnTestLetter.Text = PriradorHelper.GetResourceString("TestLetter");
			this.cbUseStandard.Text = " " + PriradorHelper.GetResourceString("UseStandardSPSettings");
			this.lgdDSList.InnerText = PriradorHelper.GetResourceString("CommunicationsList");
			this.lgdDGSettings.InnerText = PriradorHelper.GetResourceString("CommunicationSettings");
			// The warning is wrapped in a red span because a Literal emits its text as markup.
			this.ltrCreateEditMessage.Text = string.Format(
				"<span style='color:red;'>{0}</span>", PriradorHelper.GetResourceString("CreateEditWarning"));
			this.ltrSettingsName.Text = PriradorHelper.GetResourceString("CommunicationSettingsTitle");
			this.ltrSmsHost.Text = PriradorHelper.GetResourceString("SmsServerHost");
			this.ltrSmsPort.Text = PriradorHelper.GetResourceString("SmsServerPort");
			this.ltrFromSms.Text = PriradorHelper.GetResourceString("FromContactNumber");
			this.ltrAddressRange.Text = PriradorHelper.GetResourceString("AddressRange");
			this.ltrSmsLogin.Text = PriradorHelper.GetResourceString("SystemID");
			this.ltrSmsPassword.Text = PriradorHelper.GetResourceString("SystemPassword");
			this.ltrApiId.Text = PriradorHelper.GetResourceString("API_ID");
			this.ltrUserClickatell.Text = PriradorHelper.GetResourceString("UserName");
			this.ltrPasswordClickatell.Text = PriradorHelper.GetResourceString("Password");
			this.ltrFromClick.Text = PriradorHelper.GetResourceString("FromContactNumber");
			this.ltrOmsServiceUrl.Text = PriradorHelper.GetResourceString("OmsServerUrl");
            this.ltrUserOms.Text = PriradorHelper.GetResourceString("UserName");
            this.ltrPasswordOms.Text = PriradorHelper.GetResourceString("Password");
            this.ltrOmsServiceHelp.Text = PriradorHelper.GetResourceString("OmsServerUrlHelp");
		    // The XMPP host label is a fixed string, while its port, user and password labels are
		    // looked up by resource key.
		    this.ltrXmppServerHost.Text = "Server Host";
		    this.ltrXmppServerPort.Text = PriradorHelper.GetResourceString("HostPort");
		    this.ltrXmppUser.Text = PriradorHelper.GetResourceString("UserName");
		    this.ltrXmppPass.Text = PriradorHelper.GetResourceString("Password");
			this.btnSave.Text = PriradorHelper.GetResourceString("Save");
			this.btnClose.Text = PriradorHelper.GetResourceString("Close");
			this.ltrSelectGroupsForEditing.Text = PriradorHelper.GetResourceString("SelectSiteGroups");
			this.ltrSelectGroupsAdd.Text = PriradorHelper.GetResourceString("SelectSiteGroupsHelp");
		}

        /// <summary>
        /// Performs the create controls.
        /// </summary>
        protected override void CreateChildControls()
        {
            // The dropdown and group list are filled before anything else so that
            // LoadAllProperties, further down, can find the saved localization and group values
            // among their items.
            this.CreateDropDown();
            base.CreateChildControls();
            // The settings table is read from SharePoint only when view state holds none, that is,
            // on the first request or after ResetView or a commit in GetAllProperties cleared it.
            if (this.ViewState["SourceGridTable"] == null)
            {
                this.PopulateGrid();
            }

            // Saved properties are applied only after LoadProperties was called; the unboxing cast
            // throws if "ShowAllAlerts" is missing or does not hold a bool.
            if (this.propertiesLoaded)
            {
                this.LoadAllProperties();
                this.cbShowAllAlerts.Checked = (bool)this.properties["ShowAllAlerts"];
            }
        }

        /// <summary>
        /// The reset view.
        /// </summary>
        internal override void ResetView()
        {
            // Dropping both entries makes the next CreateChildControls reload the settings from
            // the list and leaves no setting open for editing.
            ViewState["SourceGridTable"] = null;
            ViewState["CurrentSettingUid"] = null;

            base.ResetView();
        }

        /// <summary>
        /// The populate grid.
        /// </summary>
        private void PopulateGrid()
        {
            // Header and link texts are set on every rebind, before DataBind creates the rows.
            this.grdSources.Columns[0].HeaderText = PriradorHelper.GetResourceString("Title");
            this.lbCreateNewDS.Text = PriradorHelper.GetResourceString("NewSettings");
            
            // PopulateGrid can be reached with an empty view state, for example right after a
            // commit, so the table is loaded here as well.
            if (this.ViewState["SourceGridTable"] == null)
            {
                this.EnsureDataTableInitialized();
            }

            // The sort and filter act on a copy, leaving the view-state table and its "deleted"
            // rows intact; for rows A (old), B (deleted) and C (new) the grid shows A and C
            // ordered by Name.
            DataTable dt = ((DataTable)this.ViewState["SourceGridTable"]).Copy();
            DataView dv = dt.DefaultView;
            dv.Sort = "Name";
            dv.RowFilter = "Status <> 'deleted'";
            this.grdSources.DataSource = dv;
            this.grdSources.DataBind();

            // The edit and delete link buttons come from the grid's item template and get their
            // icons only after DataBind has created the items.
            foreach (DataGridItem dri in this.grdSources.Items)
            {
                LinkButton lb = (LinkButton)dri.FindControl("lbEdit");
                if (lb != null)
                {
                    lb.Text = string.Format(
                        "<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />", 
                        PriradorHelper.GetResourceString("Edit"), 
                        this.Page.ResolveUrl("~/_layouts/images/edit.gif"));
                }

                lb = (LinkButton)dri.FindControl("lbDelete");
                if (lb != null)
                {
                    lb.Text = string.Format(
                        "<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />", 
                        PriradorHelper.GetResourceString("Delete"), 
                        this.Page.ResolveUrl("~/_layouts/images/delete.gif"));
                    // Cancelling the browser confirm returns false from the click, so no delete
                    // postback is sent.
                    lb.Attributes.Add("onclick", "if(!confirm('" + PriradorHelper.GetResourceString("DeleteWarning") + "')) return false;");
                }
            }

            // Every rebind closes the editor, so save, delete and commit all end with only the
            // grid visible.
            this.panSettingsConfig.Visible = false;
        }

        /// <summary>
        /// The ensure data table sourcegrid.
        /// </summary>
        private void EnsureDataTableInitialized()
        {
            // Column layout shared by all code that reads the table: ID is stored as a string,
            // Settings holds the serialized CommunicationSetting, and Status drives
            // GetAllProperties.
            DataTable dtsrc = new DataTable();
            dtsrc.Columns.Add(new DataColumn("ID", typeof(string)));
            dtsrc.Columns.Add(new DataColumn("Type", typeof(string)));
            dtsrc.Columns.Add(new DataColumn("Name", typeof(string)));
            dtsrc.Columns.Add(new DataColumn("IsDefault", typeof(bool)));
            dtsrc.Columns.Add(new DataColumn("Settings", typeof(string)));
            dtsrc.Columns.Add(new DataColumn("Status", typeof(string)));

            // A new SPSite is opened inside the elevated block so that the list is read under the
            // elevated identity; the using blocks dispose the site and web when done.
            SPSecurity.RunWithElevatedPrivileges(delegate
			    {
			        using (SPSite site = new SPSite(SPContext.Current.Site.RootWeb.Url))
			        {
			            using (SPWeb rootWeb = site.OpenWeb())
			            {
			                // An empty SPQuery returns every item of the communications list, so
			                // every stored setting becomes one row.
			                SPListItemCollection commItems = CommunicationList.GetList(rootWeb).GetItems(new SPQuery());
			                foreach (SPListItem commItem in commItems)
			                {
			                    DataRow dr = dtsrc.NewRow();
			                    dr["ID"] = commItem.ID.ToString();
			                    dr["Name"] = commItem.Title;
			                    // An item with no ProviderType is treated as SMTP, both in the
			                    // grid row and in the serialized setting.
			                    dr["Type"] = commItem["ProviderType"] != null
			                                     ? commItem["ProviderType"].ToString()
			                                     : CommunicationType.SMTP.ToString();
			                    dr["IsDefault"] = commItem["IsDefault"] != null
			                                          ? bool.Parse(commItem["IsDefault"].ToString())
			                                          : false;
			                    // "old" marks a row that matches the list; GetAllProperties writes
			                    // nothing for it.
			                    dr["Status"] = "old";
			                    CommunicationSetting setting = new CommunicationSetting();
			                    setting.ID = commItem.ID;
			                    setting.Title = commItem.Title;
			                    setting.CType = commItem["ProviderType"] != null
			                                        ? commItem["ProviderType"].ToString()
			                                        : CommunicationType.SMTP.ToString();
			                    setting.IsDefault = commItem["IsDefault"] != null
			                                            ? bool.Parse(commItem["IsDefault"].ToString())
			                                            : false;
			                    setting.UseDefaultOutgoing = commItem["UseDefaultOutgoing"] != null
			                                                     ? bool.Parse(commItem["UseDefaultOutgoing"].ToString())
			                                                     : false;
			                    setting.ServerHost = commItem["ServerHost"] != null
			                                             ? commItem["ServerHost"].ToString()
			                                             : string.Empty;
			                    // A missing ServerPort falls back to 25; a stored value that is
			                    // not an integer makes int.Parse throw and stops the load.
			                    setting.ServerPort = commItem["ServerPort"] != null
			                                             ? int.Parse(commItem["ServerPort"].ToString())
			                                             : 25;
			                    setting.UseSecurity = commItem["UseSecurity"] != null
			                                              ? bool.Parse(commItem["UseSecurity"].ToString())
			                                              : false;
			                    setting.FromContact = commItem["FromContact"] != null
			                                              ? commItem["FromContact"].ToString()
			                                              : string.Empty;
			                    setting.AddressRange = commItem["AddressRange"] != null
			                                               ? commItem["AddressRange"].ToString()
			                                               : string.Empty;
			                    setting.UseCredentials = commItem["UseCredentials"] != null
			                                                 ? bool.Parse(commItem["UseCredentials"].ToString())
			                                                 : false;
			                    setting.UserLogin = commItem["UserLogin"] != null
			                                            ? commItem["UserLogin"].ToString()
			                                            : string.Empty;
			                    // The stored password stays in the list, off the page and its view state: an empty one
			                    // keeps it on save and stands for it in the test letter (GetStoredPassword).
			                    setting.UserPassword = string.Empty;
			                    // Provider-specific extras come from the ParamsColumn text, or an
			                    // empty dictionary when that column has no value.
			                    setting.CParams = commItem["ParamsColumn"] != null
			                                          ? CommunicationSetting.DeserializeParams(
			                                              commItem["ParamsColumn"].ToString())
			                                          : new Dictionary<string, string>();
			                    // The whole setting travels as one serialized string so it
			                    // survives the round trip through view state.
			                    dr["Settings"] = setting.Serialize();
			                    dtsrc.Rows.Add(dr);
			                }
			            }
			        }
			    });

            // The table is stored only after the elevated block has finished filling it.
            this.ViewState["SourceGridTable"] = dtsrc;
        }

        /// <summary>
        /// Sets the communication types.
        /// </summary>
        private void SetCommunicationTypes()
        {
            // Clearing first prevents duplicate entries when the list is rebuilt; the Clickatell
            // and OMS entries show localized text while their values stay the enum names.
            this.rbSettingsType.Items.Clear();
            this.rbSettingsType.Items.Add(
                new ListItem(CommunicationType.SMTP.ToString(), CommunicationType.SMTP.ToString()));
            this.rbSettingsType.Items.Add(
                new ListItem(CommunicationType.SMS.ToString(), CommunicationType.SMS.ToString()));
            this.rbSettingsType.Items.Add(
                new ListItem(PriradorHelper.GetResourceString("ClickatellGateway"), CommunicationType.Clickatell.ToString()));
            this.rbSettingsType.Items.Add(
                new ListItem(PriradorHelper.GetResourceString("OmsGateway"), CommunicationType.OMS.ToString()));
		    this.rbSettingsType.Items.Add(
				new ListItem(CommunicationType.XMPP.ToString(), CommunicationType.XMPP.ToString()));
        }

        /// <summary>
        /// Gets the Properties.
        /// </summary>
        public override IDictionary<string, object> Properties
        {
            // Each read of this property commits the staged grid changes to the communications
            // list and reloads the grid, so reading it has side effects.
            get
            {
                return this.GetAllProperties();
            }
        }

        /// <summary>
        /// The get all properties.
        /// </summary>
        /// <returns>
        /// The set of properties.
        /// </returns>
        private IDictionary<string, object> GetAllProperties()
        {
            // The first three entries come straight from the controls; the settings themselves are
            // written to SharePoint and are not part of the returned dictionary.
            IDictionary<string, object> res = new Dictionary<string, object>();
            res.Add("Localization", this.ddLocalization.SelectedValue);
            res.Add("SiteGroups", this.SelectedSiteGroups);
            res.Add("ShowAllAlerts", this.cbShowAllAlerts.Checked);
            // The copy is only read here; the view-state table is dropped after the commit anyway.
            DataTable dtsrc = ((DataTable)this.ViewState["SourceGridTable"]).Copy();
            SPSecurity.RunWithElevatedPrivileges(delegate
			   {
			       using (SPSite site = new SPSite(SPContext.Current.Site.RootWeb.Url))
			       {
			           using (SPWeb rootWeb = site.OpenWeb())
			           {
			               foreach (DataRow dr in dtsrc.Rows)
			               {
			                   CommunicationSetting setting = CommunicationSetting.Deserialize(dr["Settings"].ToString());
			                   // Unchanged rows are skipped; the Status value alone decides
			                   // between update, insert and delete.
			                   if (dr["Status"].ToString() != "old")
			                   {
			                       // The list is opened per changed row so that the update branch
			                       // can read the item's stored password.
			                       SPList listcomm = CommunicationList.GetList(rootWeb);
			                       if (dr["Status"].ToString() == "changed")
			                       {
			                           // An empty password in the row means "keep what the list
			                           // has": for a setting whose host alone was edited, the
			                           // item's current UserPassword is read and written back
			                           // unchanged.
			                           CommunicationList.UpdateCommListItem(
			                               setting.ID,
			                               setting.Title,
			                               setting.IsDefault,
			                               setting.CType,
			                               setting.UseDefaultOutgoing,
			                               setting.ServerHost,
			                               setting.ServerPort,
			                               setting.UseSecurity,
			                               setting.FromContact,
			                               setting.AddressRange,
			                               setting.UseCredentials,
			                               setting.UserLogin,
			                               string.IsNullOrEmpty(setting.UserPassword)
			                                   ? Convert.ToString(listcomm.GetItemById(setting.ID)["UserPassword"])
			                                   : setting.UserPassword,
			                               setting.SerializeParams());
			                       }
			                       else if (dr["Status"].ToString() == "new")
			                       {
									   // The row's temporary ID is not passed, so the list assigns
									   // the new item's ID, and the reload below replaces the
									   // temporary one.
									   CommunicationList.AddCommunicationSettings(
									       PriradorHelper.GetRootWebUrl(), 
									       setting.Title, 
									       setting.IsDefault, 
									       setting.CType, 
									       setting.UseDefaultOutgoing, 
									       setting.ServerHost, 
									       setting.ServerPort, 
									       setting.UseSecurity, 
									       setting.FromContact, 
									       setting.AddressRange, 
									       setting.UseCredentials, 
									       setting.UserLogin, 
									       setting.UserPassword, 
									       setting.SerializeParams());
			                       }
			                       else if (dr["Status"].ToString() == "deleted")
			                       {
			                           // Rows marked "deleted" always came from the list, because
			                           // the delete handler removes "new" rows outright.
			                           CommunicationList.DeleteCommunicationSettings(setting.ID);
			                       }
			                   }
			               }
			           }
			       }
			   });
            // Clearing view state makes PopulateGrid reload from the list, so new items get their
            // real IDs and every row returns to "old".
            this.ViewState["SourceGridTable"] = null;
            this.PopulateGrid();
            return res;
        }

        /// <summary>
        /// The load properties.
        /// </summary>
        /// <param name="props">
        /// The props.
        /// </param>
        public override void LoadProperties(IDictionary<string, object> props)
        {
            // Nothing is applied yet; CreateChildControls applies the dictionary, so this must be
            // called before child controls are created for the values to show.
            this.properties = props;
            this.propertiesLoaded = true;
        }

        /// <summary>
        /// The get property string value.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <returns>
        /// The string value.
        /// </returns>
        private string GetPropertyStringValue(string name)
        {
            // The cast throws if the entry exists but is not a string; a missing key yields an
            // empty string.
            if (this.properties.ContainsKey(name))
            {
                return (string)this.properties[name];
            }

            return string.Empty;
        }

        /// <summary>
        /// The get property string list.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <returns>
        /// The string list.
        /// </returns>
        private List<string> GetPropertyStringList(string name)
        {
            // Returns null rather than an empty list when the key is missing; the cast throws if
            // the entry holds another type.
            if (this.properties.ContainsKey(name))
            {
                return (List<string>)this.properties[name];
            }

            return null;
        }

        /// <summary>
        ///   The load all properties.
        /// </summary>
        private void LoadAllProperties()
        {
            // The saved localization is selected only when a dropdown item has that exact value;
            // otherwise the selection made by data binding stays.
            if (!string.IsNullOrEmpty(this.GetPropertyStringValue("Localization")))
            {
                ListItem loc = this.ddLocalization.Items.FindByValue(
                    this.GetPropertyStringValue("Localization"));
                if (loc != null)
                {
                    this.ddLocalization.ClearSelection();
                    loc.Selected = true;
                }
            }

            // Saved groups are checked without unchecking others; groups no longer present in the
            // list are silently skipped.
            if (this.GetPropertyStringList("SiteGroups") != null)
            {
                List<string> sgroups = this.GetPropertyStringList("SiteGroups");
                if (sgroups != null && sgroups.Count > 0)
                {
                    foreach (string sgrp in sgroups)
                    {
                        ListItem groupitem = this.cblSiteGroups.Items.FindByValue(sgrp);

                        if (groupitem != null)
                        {
                            groupitem.Selected = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        ///   The render. Only a password typed in this editor is written back (stored ones stay on the server),
        ///   so that a postback before saving, such as the test letter, keeps it.
        /// </summary>
        /// <param name="writer"> The writer. </param>
        protected override void Render(HtmlTextWriter writer)
        {
            this.txtCredPass.Attributes.Add("value", this.smtpPassword);
            this.txtSmsPassword.Attributes.Add("value", this.smsPassword);
            this.txtPasswordClickatell.Attributes.Add("value", this.clickPassword);
            this.txtPasswordOms.Attributes.Add("value", this.oemPassword);
            this.txtXmppPass.Attributes.Add("value", this.xmppPassword);
            base.Render(writer);
        }

        /// <summary>
        ///   The create s localization dropdown.
        /// </summary>
        private void CreateDropDown()
        {
            // Each XML file in the layouts folder whose root element is "resources" adds one
            // locale name, the file name without its last extension, so "de.xml" gives "de".
            ArrayList values = new ArrayList();

            DirectoryInfo di = new DirectoryInfo(this.Server.MapPath("~/_layouts/Prirador.Alert/"));
            foreach (FileInfo fi in di.GetFiles("*.xml"))
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.Load(fi.FullName);
                // XmlDocument.Load throws on a file that is not well-formed XML, which stops the
                // whole dropdown from being built.
                if (xdoc.DocumentElement.Name.ToLower() == "resources")
                {
                    values.Add(fi.Name.Substring(0, fi.Name.LastIndexOf(".")));
                }
            }

            this.ddLocalization.DataSource = values;
            this.ddLocalization.DataBind();

            // The group list is replaced on every call, so saved selections must be applied after
            // this runs.
            ListItem[] arr = PriradorHelper.GetRootWebSiteGroups();
            this.cblSiteGroups.Items.Clear();
            this.cblSiteGroups.Items.AddRange(arr);
            SPUser current = SPContext.Current.Web.CurrentUser; 
            // Only site administrators can change the group selection; for others the list is
            // shown but disabled.
            if (!current.IsSiteAdmin)
            {
                this.cblSiteGroups.Enabled = false;
            }
            else
            {
                this.cblSiteGroups.Enabled = true;
            }
        }

        /// <summary>
        /// The fill settings configuration.
        /// </summary>
        /// <param name="id">
        /// The id.
        /// </param>
        private void FillSettingsConfiguration(string id)
        {
            // The panel is hidden first and shown again only if a row with this ID exists, so an
            // unknown ID leaves the editor closed.
            this.panSettingsConfig.Visible = false;
            DataTable dtsrc = ((DataTable)this.ViewState["SourceGridTable"]).Copy();
            // IDs are compared as strings in the filter expression, matching the string ID column.
            DataRow[] rows = dtsrc.Select("ID='" + id + "'");
            if (rows.Length > 0)
            {
                this.panSettingsConfig.Visible = true;

                // edit settings
                this.panSettingsType.Visible = true;
                // The provider type cannot be changed while editing an existing setting.
                this.rbSettingsType.Enabled = false;
                CommunicationSetting setting = CommunicationSetting.Deserialize(rows[0]["Settings"].ToString());
                this.txtSettingsName.Text = setting.Title;
                // Each branch selects the type, shows only its own panel and fills that panel;
                // settings read from the list carry an empty password, so their password box
                // starts empty.
                if (setting.CType == CommunicationType.SMTP.ToString())
                {
                    PriradorHelper.SelectListItem(rbSettingsType, CommunicationType.SMTP.ToString());
                    this.panSmtpSettings.Visible = true;
                    this.panSmsSettings.Visible = false;
                    this.panClickatellSettings.Visible = false;
                    this.panOmsSettings.Visible = false;
                    this.panXmppSettings.Visible = false;
                    this.txtSmtpServer.Text = setting.ServerHost;
                    this.txtSmtpPort.Text = setting.ServerPort.ToString();
                    this.txtFromEmail.Text = setting.FromContact;
                    this.cbUseSsl.Checked = setting.UseSecurity;
                    this.cbUseCred.Checked = setting.UseCredentials;
                    this.txtCredUser.Text = setting.UserLogin;
                    this.txtCredPass.Text = setting.UserPassword;
                    this.smtpPassword = setting.UserPassword;
                    // The password is also pushed as the value attribute so the box shows what the
                    // setting holds.
                    this.txtCredPass.Attributes.Add("value", this.smtpPassword);

                    this.cbUseStandard.Checked = setting.UseDefaultOutgoing;
                }
                else if (setting.CType == CommunicationType.SMS.ToString())
                {
                    PriradorHelper.SelectListItem(rbSettingsType, CommunicationType.SMS.ToString());
                    this.panSmtpSettings.Visible = false;
                    this.panSmsSettings.Visible = true;
                    this.panClickatellSettings.Visible = false;
                    this.panOmsSettings.Visible = false;
                    this.panXmppSettings.Visible = false;
                    this.txtSmsHost.Text = setting.ServerHost;
                    this.txtSmsPort.Text = setting.ServerPort.ToString();
                    this.txtFromSms.Text = setting.FromContact;
                    this.txtAddressRange.Text = setting.AddressRange;
                    this.txtSmsLogin.Text = setting.UserLogin;
                    this.txtSmsPassword.Text = setting.UserPassword;
                    this.smsPassword = setting.UserPassword;
                    this.txtSmsPassword.Attributes.Add("value", this.smsPassword);
                }
                else if (setting.CType == CommunicationType.Clickatell.ToString())
                {
                    PriradorHelper.SelectListItem(rbSettingsType, CommunicationType.Clickatell.ToString());
                    this.panSmtpSettings.Visible = false;
                    this.panSmsSettings.Visible = false;
                    this.panClickatellSettings.Visible = true;
                    this.panOmsSettings.Visible = false;
                    this.panXmppSettings.Visible = false;	
                    // Clickatell keeps its API ID in the ServerHost field of the setting.
                    this.txtApiId.Text = setting.ServerHost;
                    this.txtFromClick.Text = setting.FromContact;
                    this.txtUserClickatell.Text = setting.UserLogin;
                    this.txtPasswordClickatell.Text = setting.UserPassword;
                    this.clickPassword = setting.UserPassword;
                    this.txtPasswordClickatell.Attributes.Add("value", this.clickPassword);
                }
                else if (setting.CType == CommunicationType.OMS.ToString())
                {
                    PriradorHelper.SelectListItem(rbSettingsType, CommunicationType.OMS.ToString());
                    this.panSmtpSettings.Visible = false;
                    this.panSmsSettings.Visible = false;
                    this.panClickatellSettings.Visible = false;
                    this.panOmsSettings.Visible = true;
                    this.panXmppSettings.Visible = false;
                    // OMS keeps its service URL in the ServerHost field.
                    this.txtOmsServiceUrl.Text = setting.ServerHost;
                    this.txtUserOms.Text = setting.UserLogin;
                    this.txtPasswordOms.Text = setting.UserPassword;
                    this.oemPassword = setting.UserPassword;
                    this.txtPasswordOms.Attributes.Add("value", this.oemPassword);
                }
				else if (setting.CType == CommunicationType.XMPP.ToString())
                {
                    PriradorHelper.SelectListItem(rbSettingsType, CommunicationType.XMPP.ToString());
                    this.panSmtpSettings.Visible = false;
                    this.panSmsSettings.Visible = false;
                    this.panClickatellSettings.Visible = false;
                    this.panOmsSettings.Visible = false;
                    this.panXmppSettings.Visible = true;
                    this.txtXmppServerHost.Text = setting.ServerHost;
                    this.txtXmppServerPort.Text = setting.ServerPort.ToString();
                    this.txtXmppUser.Text = setting.UserLogin;
                    this.txtXmppPass.Text = setting.UserPassword;
                    this.xmppPassword = setting.UserPassword;
                    this.txtXmppPass.Attributes.Add("value", this.xmppPassword);
                }

                // Remembers which row the editor targets; the save handler reads this to update
                // that row.
                this.ViewState["CurrentSettingUid"] = id;
            }
        }

        /// <summary>
        /// The ongrd sources delete command.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void OngrdSourcesDeleteCommand(object sender, DataGridCommandEventArgs e)
        {
            // A delete also closes any open editor.
            this.panSettingsConfig.Visible = false;
            DataTable dtsrc = ((DataTable)this.ViewState["SourceGridTable"]).Copy();
            // The grid's data key for the clicked item is used as the row ID.
            DataRow[] rows = dtsrc.Select("ID='" + this.grdSources.DataKeys[e.Item.ItemIndex].ToString() + "'");
            if (rows.Length > 0)
            {
                // A "new" row was never written to the list, so it is dropped; any other row is
                // marked "deleted" for the commit in GetAllProperties.
                if (rows[0]["Status"].ToString() == "new")
                {
                    dtsrc.Rows.Remove(rows[0]);
                }
                else
                {
                    rows[0]["Status"] = "deleted";
                }

                // The edited copy replaces the view-state table, and any edit in progress is
                // discarded.
                this.ViewState["SourceGridTable"] = dtsrc; 
                this.ViewState["CurrentSettingUid"] = null;
                this.PopulateGrid();
            }
        }

        /// <summary>
        /// The on grd source edit command.
        /// </summary>
        /// <param name="s">
        /// The s.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void OngrdSourceEditCommand(object s, DataGridCommandEventArgs e)
        {
            // Opens the editor for the row whose data key matches the clicked item.
            this.FillSettingsConfiguration(this.grdSources.DataKeys[e.Item.ItemIndex].ToString());
        }

        /// <summary>
        /// The onlb create new ds click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void OnlbCreateNewDSClick(object sender, EventArgs e)
        {
            // Opens an empty editor with SMTP preselected and the type choice enabled.
            this.panSettingsConfig.Visible = true;
            this.txtSettingsName.Text = string.Empty;
            PriradorHelper.SelectListItem(rbSettingsType, CommunicationType.SMTP.ToString());
            this.panSettingsType.Visible = true;
            this.rbSettingsType.Enabled = true;
            this.panSmtpSettings.Visible = true;
            this.panSmsSettings.Visible = false;
            this.panClickatellSettings.Visible = false;
            this.panOmsSettings.Visible = false;
            this.panXmppSettings.Visible = false;
            this.cbUseStandard.Checked = false;
            this.txtSmtpServer.Text = string.Empty;
            this.txtSmtpPort.Text = "25";
            // Port fields start at 25 for SMTP and SMS and 5222 for XMPP; the other providers'
            // fields are not reset.
            this.txtSmsPort.Text = "25";
            this.txtXmppServerPort.Text = "5222";
            this.cbUseSsl.Checked = false;
            this.txtFromEmail.Text = string.Empty;
            this.cbUseCred.Checked = false;
            this.txtCredUser.Text = string.Empty;
            this.txtCredPass.Text = string.Empty;
            this.txtTestTo.Text = string.Empty;
            this.lblResult.Text = string.Empty;
            // The value 0 tells the save handler to add a new row rather than update one.
            this.ViewState["CurrentSettingUid"] = 0;
        }

        /// <summary>
        /// get settings maximal ID
        /// </summary>
        /// <returns> The maximal ID. </returns>
        private int FindSettingsMaximalID()
        {
            // Returns 0 for an empty or missing table; every ID must parse as an integer or
            // int.Parse throws.
            int res = 0;
            if (this.ViewState["SourceGridTable"] != null)
            {
                DataTable dtsrc = ((DataTable)this.ViewState["SourceGridTable"]).Copy();
                foreach (DataRow dr in dtsrc.Rows)
                {
                    // Rows marked "deleted" still count, so for IDs 3, 7 and 12 the result is 12
                    // and the next new row gets 13.
                    if (int.Parse(dr["ID"].ToString()) > res)
                    {
                        res = int.Parse(dr["ID"].ToString());
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// The onr settings type selected index changed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void OnrbSettingsTypeSelectedIndexChanged(object sender, EventArgs e)
        {
            // All provider panels are hidden first so exactly one is visible afterwards;
            // Enum.Parse throws if the selected value is not a CommunicationType name.
            this.panSmtpSettings.Visible = false;
            this.panSmsSettings.Visible = false;
            this.panClickatellSettings.Visible = false;
            this.panOmsSettings.Visible = false;
            this.panXmppSettings.Visible = false;
            switch (
                (CommunicationType)Enum.Parse(typeof(CommunicationType), rbSettingsType.SelectedValue))
            {
                case CommunicationType.SMTP:
                    this.panSmtpSettings.Visible = true;
                    break;
                case CommunicationType.SMS:
                    this.panSmsSettings.Visible = true;
                    break;
                case CommunicationType.Clickatell:
                    this.panClickatellSettings.Visible = true;
                    break;
                case CommunicationType.OMS:
                    this.panOmsSettings.Visible = true;
                    break;
                case CommunicationType.XMPP:
                    this.panXmppSettings.Visible = true;
                    break;
            }
        }

        /// <summary>
        /// The onb save click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void OnbtnSaveClick(object sender, EventArgs e)
        {
            // Null means no editor is open (closed, saved or deleted), so a stray save does
            // nothing.
            if (this.ViewState["CurrentSettingUid"] == null)
            {
                return;
            }

            // Only validators in the "prirador_alerts" group are checked; an invalid page leaves
            // the table and editor as they are.
            Page.Validate("prirador_alerts");
            if (!Page.IsValid)
            {
                return;
            }

            DataTable dtsrc = ((DataTable)this.ViewState["SourceGridTable"]).Copy();
            // "0" marks a setting created with the new-settings link; any other value is the ID of
            // an existing row.
            if (this.ViewState["CurrentSettingUid"].ToString() != "0")
            {
                DataRow[] rows = dtsrc.Select("ID='" + this.ViewState["CurrentSettingUid"].ToString() + "'");
                if (rows.Length > 0)
                {
                    CommunicationSetting setting = CommunicationSetting.Deserialize(rows[0]["Settings"].ToString());
                    setting.Title = this.txtSettingsName.Text;
                    // The branch is chosen from the selected type; fields of other providers are
                    // kept as they were in the deserialized setting.
                    if (this.rbSettingsType.SelectedValue == CommunicationType.SMTP.ToString())
                    {
                        setting.CType = CommunicationType.SMTP.ToString();
                        setting.UseDefaultOutgoing = this.cbUseStandard.Checked;
                        setting.ServerHost = this.txtSmtpServer.Text;
                        // int.Parse throws if the port text is not a whole number.
                        setting.ServerPort = int.Parse(this.txtSmtpPort.Text);
                        setting.UseSecurity = this.cbUseSsl.Checked;
                        setting.FromContact = this.txtFromEmail.Text;
                        setting.UseCredentials = this.cbUseCred.Checked;
                        setting.UserLogin = this.txtCredUser.Text;
                        // An empty password box is stored as empty, which the commit treats as
                        // keeping the list's current password.
                        setting.UserPassword = this.txtCredPass.Text;
                    }
                    else if (this.rbSettingsType.SelectedValue == CommunicationType.SMS.ToString())
                    {
                        setting.CType = CommunicationType.SMS.ToString();
                        setting.ServerHost = this.txtSmsHost.Text;
                        setting.ServerPort = int.Parse(this.txtSmsPort.Text);
                        setting.FromContact = this.txtFromSms.Text;
                        setting.AddressRange = this.txtAddressRange.Text;
                        setting.UserLogin = this.txtSmsLogin.Text;
                        setting.UserPassword = this.txtSmsPassword.Text;
                    }
                    else if (this.rbSettingsType.SelectedValue == CommunicationType.Clickatell.ToString())
                    {
                        setting.CType = CommunicationType.Clickatell.ToString();
                        setting.ServerHost = this.txtApiId.Text;
                        setting.FromContact = this.txtFromClick.Text;
                        setting.UserLogin = this.txtUserClickatell.Text;
                        setting.UserPassword = this.txtPasswordClickatell.Text;
                    }
                    else if (this.rbSettingsType.SelectedValue == CommunicationType.OMS.ToString())
                    {
                        setting.CType = CommunicationType.OMS.ToString();
                        setting.ServerHost = this.txtOmsServiceUrl.Text;
                        setting.UserLogin = this.txtUserOms.Text;
                        setting.UserPassword = this.txtPasswordOms.Text;
                    }
					else if (this.rbSettingsType.SelectedValue == CommunicationType.XMPP.ToString())
                    {
                        setting.CType = CommunicationType.XMPP.ToString();
                        setting.ServerHost = this.txtXmppServerHost.Text;
                        setting.ServerPort = int.Parse(this.txtXmppServerPort.Text);
                        setting.UserLogin = this.txtXmppUser.Text;
                        setting.UserPassword = this.txtXmppPass.Text;
                    }

                    rows[0]["Name"] = setting.Title;
                    rows[0]["Type"] = setting.CType;
                    // IsDefault is carried over from the loaded setting; this editor does not
                    // change it.
                    rows[0]["IsDefault"] = setting.IsDefault;
                    rows[0]["Settings"] = setting.Serialize();
                    // A row that is still "new" stays new so the commit inserts it rather than
                    // updating a list item that does not exist.
                    if (rows[0]["Status"].ToString() != "new")
                    {
                        rows[0]["Status"] = "changed";
                    }
                }
            }
            else
            {
                // add new
                CommunicationSetting setting = new CommunicationSetting();
                // Temporary ID, unique only within the grid; the list assigns the real one on
                // commit.
                setting.ID = this.FindSettingsMaximalID() + 1;
                setting.Title = this.txtSettingsName.Text;
                setting.IsDefault = false;

                if (this.rbSettingsType.SelectedValue == CommunicationType.SMTP.ToString())
                {
                    setting.CType = CommunicationType.SMTP.ToString();
                    setting.UseDefaultOutgoing = this.cbUseStandard.Checked;
                    setting.ServerHost = this.txtSmtpServer.Text;
                    setting.ServerPort = int.Parse(this.txtSmtpPort.Text);
                    setting.UseSecurity = this.cbUseSsl.Checked;
                    setting.FromContact = this.txtFromEmail.Text;
                    setting.UseCredentials = this.cbUseCred.Checked;
                    setting.UserLogin = this.txtCredUser.Text;
                    setting.UserPassword = this.txtCredPass.Text;
                }
                else if (this.rbSettingsType.SelectedValue == CommunicationType.SMS.ToString())
                {
                    setting.CType = CommunicationType.SMS.ToString();
                    setting.ServerHost = this.txtSmsHost.Text;
                    setting.ServerPort = int.Parse(this.txtSmsPort.Text);
                    setting.FromContact = this.txtFromSms.Text;
                    setting.AddressRange = this.txtAddressRange.Text;
                    setting.UserLogin = this.txtSmsLogin.Text;
                    setting.UserPassword = this.txtSmsPassword.Text;
                }
                else if (this.rbSettingsType.SelectedValue == CommunicationType.Clickatell.ToString())
                {
                    setting.CType = CommunicationType.Clickatell.ToString();
                    setting.ServerHost = this.txtApiId.Text;
                    setting.FromContact = this.txtFromClick.Text;
                    setting.UserLogin = this.txtUserClickatell.Text;
                    setting.UserPassword = this.txtPasswordClickatell.Text;
                }
                else if (this.rbSettingsType.SelectedValue == CommunicationType.OMS.ToString())
                {
                    setting.CType = CommunicationType.OMS.ToString();
                    setting.ServerHost = this.txtOmsServiceUrl.Text;
                    setting.UserLogin = this.txtUserOms.Text;
                    setting.UserPassword = this.txtPasswordOms.Text;
                }
                else if (this.rbSettingsType.SelectedValue == CommunicationType.XMPP.ToString())
                {
                    setting.CType = CommunicationType.XMPP.ToString();
                    setting.ServerHost = this.txtXmppServerHost.Text;
                    setting.ServerPort = int.Parse(this.txtXmppServerPort.Text);
                    setting.UserLogin = this.txtXmppUser.Text;
                    setting.UserPassword = this.txtXmppPass.Text;
                }

                // The new row is marked "new"; GetAllProperties inserts it into the list.
                DataRow dr = dtsrc.NewRow();
                dr["ID"] = setting.ID;
                dr["Name"] = setting.Title;
                dr["Type"] = setting.CType;
                dr["IsDefault"] = setting.IsDefault;
                dr["Settings"] = setting.Serialize();
                dr["Status"] = "new";
                dtsrc.Rows.Add(dr);
            }

            // Stores the edited table, closes the editor and rebinds so the grid shows the change.
            this.ViewState["SourceGridTable"] = dtsrc;
            this.ViewState["CurrentSettingUid"] = null;
            this.PopulateGrid();
        }

        /// <summary>
        /// The onb close click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void OnbtnCloseClick(object sender, EventArgs e)
        {
            // Clearing the ID makes a later save do nothing until an editor is opened again.
            this.ViewState["CurrentSettingUid"] = null;
            this.panSettingsConfig.Visible = false;
        }

        /// <summary>
        /// The onb test letter click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void OnbtnTestLetterClick(object sender, EventArgs e)
        {
            string subject = PriradorHelper.GetResourceString("TestEmailSubject");
            string body = PriradorHelper.GetResourceString("TestEmailBody");

            // Without a recipient no mail is attempted and a warning is shown instead.
            if (string.IsNullOrEmpty(this.txtTestTo.Text))
            {
                this.lblResult.ForeColor = System.Drawing.Color.Red;
                this.lblResult.Text = PriradorHelper.GetResourceString("ToFieldWarning");
                return;
            }

            // With standard settings checked, mail goes through SharePoint's own outgoing mail
            // configuration of the current web.
            if (this.cbUseStandard.Checked)
            {
                try
                {
                    SPUtility.SendEmail(SPContext.Current.Web, true, true, this.txtTestTo.Text, subject, body);
                    this.lblResult.ForeColor = System.Drawing.Color.Green;
                    this.lblResult.Text = PriradorHelper.GetResourceString("TestEmailSuccess") + " " + this.txtTestTo.Text;
                }
                catch (Exception ex)
                {
                    this.lblResult.ForeColor = System.Drawing.Color.Red;
                    this.lblResult.Text = PriradorHelper.GetResourceString("TestEmailFailed") + ex.Message;
                }
            }
            else
            {
                // The client is built from the values currently on the form, so unsaved edits can
                // be tested before saving.
                SmtpClient smtpMail = new SmtpClient();
                smtpMail.Port = int.Parse(this.txtSmtpPort.Text);
                smtpMail.Host = this.txtSmtpServer.Text;
                smtpMail.EnableSsl = this.cbUseSsl.Checked;
                // Without a login no credentials are set: Mono's SmtpClient has no default credentials (its setter throws).
                if (this.cbUseCred.Checked)
                {
                    NetworkCredential credentialInfo = new NetworkCredential();
                    credentialInfo.UserName = this.txtCredUser.Text;
                    // An empty password box falls back to the password stored in the list for the
                    // setting being edited.
                    credentialInfo.Password = string.IsNullOrEmpty(this.txtCredPass.Text)
                                                  ? this.GetStoredPassword(this.ViewState["CurrentSettingUid"])
                                                  : this.txtCredPass.Text;
                    smtpMail.Credentials = credentialInfo;
                }

                try
                {
                    MailMessage mailMessage = new MailMessage();
                    // An invalid sender or recipient address throws here and is reported through
                    // the catch below.
                    mailMessage.From = new MailAddress(this.txtFromEmail.Text);
                    mailMessage.IsBodyHtml = false;
                    mailMessage.Priority = MailPriority.Normal;
                    mailMessage.Subject = subject;
                    mailMessage.Body = body;
                    mailMessage.To.Add(this.txtTestTo.Text);
                
                    smtpMail.Send(mailMessage);
                    this.lblResult.ForeColor = System.Drawing.Color.Green;
                    this.lblResult.Text = PriradorHelper.GetResourceString("TestEmailSuccess") + " " + this.txtTestTo.Text;

                }
                catch(Exception ex)
                {
                    this.lblResult.ForeColor = System.Drawing.Color.Red;
                    this.lblResult.Text = PriradorHelper.GetResourceString("TestEmailFailed") + ex.Message;
                }

            }
        }

        /// <summary>
        /// The password that the communications list keeps for a stored setting; none for one added in this editor.
        /// </summary>
        /// <param name="id">The setting's ID in the grid.</param>
        /// <returns>The stored password.</returns>
        private string GetStoredPassword(object id)
        {
            string password = string.Empty;
            // Only rows that already exist in the list are looked up; for a new setting, a "0" ID
            // or a null ID the filter matches nothing and the result is empty.
            DataTable dtsrc = (DataTable)this.ViewState["SourceGridTable"];
            if (dtsrc.Select("ID='" + id + "' AND Status <> 'new'").Length > 0)
            {
                SPSecurity.RunWithElevatedPrivileges(delegate
                    {
                        using (SPSite site = new SPSite(SPContext.Current.Site.RootWeb.Url))
                        {
                            using (SPWeb rootWeb = site.OpenWeb())
                            {
                                // The item is opened by its numeric ID under elevated privileges,
                                // and a null value becomes an empty string through
                                // Convert.ToString.
                                password = Convert.ToString(
                                    CommunicationList.GetList(rootWeb).GetItemById(int.Parse(id.ToString()))["UserPassword"]);
                            }
                        }
                    });
            }

            return password;
        }

        private void OncbUseStandardCheckedChanged(object sender, EventArgs e)
        {
        }

        #endregion

        #region UI Helper

        /// <summary>
        /// The get d g item title.
        /// </summary>
        /// <param name="sName">
        /// The s name.
        /// </param>
        /// <param name="sType">
        /// Type of the s.
        /// </param>
        /// <returns>
        /// The get d g item title.
        /// </returns>
        public string GetDGItemTitle(string sName, string sType)
        {
            // Returns the provider icon followed by the setting name; Enum.Parse throws if the
            // type text is not a CommunicationType name.
            CommunicationType type = (CommunicationType)Enum.Parse(typeof(CommunicationType), sType);
            switch (type)
            {
                case CommunicationType.SMTP:
                    return string.Format(
                        "<img alt='smtp' align='absmiddle' border='0' src='{0}' /> {1}", 
                        this.Page.ResolveUrl("~/_layouts/images/Prirador.Alert/mail.gif"), 
                        sName);
                case CommunicationType.SMS:
                    return string.Format(
                        "<img alt='sms' align='absmiddle' border='0' src='{0}' /> {1}", 
                        this.Page.ResolveUrl("~/_layouts/images/Prirador.Alert/phone.png"), 
                        sName);
                case CommunicationType.Clickatell:
                    return string.Format(
                        "<img alt='clickatell' align='absmiddle' border='0' src='{0}' /> {1}", 
                        this.Page.ResolveUrl("~/_layouts/images/Prirador.Alert/clickatell.png"), 
                        sName);
                case CommunicationType.OMS:
                    return string.Format(
                        "<img alt='oms' align='absmiddle' border='0' src='{0}' /> {1}", 
                        this.Page.ResolveUrl("~/_layouts/images/Prirador.Alert/oms.png"), 
                        sName);
				case CommunicationType.XMPP:
                    return string.Format(
                        "<img alt='xmpp' align='absmiddle' border='0' src='{0}' /> {1}", 
                        this.Page.ResolveUrl("~/_layouts/images/Prirador.Alert/xmpp.png"), 
                        sName);
            }

            // Reached only for a CommunicationType value without a case above, giving an empty
            // title.
            return string.Empty;
        }

        #endregion
    }
}

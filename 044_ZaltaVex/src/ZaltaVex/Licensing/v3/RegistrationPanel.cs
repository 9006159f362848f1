/*
 * Shows the registration step of the licensing form. LoadPanel builds the name, organization,
 * serial number and custom field controls into a scrolling inner panel, and InitializePanel picks
 * the bottom buttons from the limit's settings. Pressing Register runs ValidateForm, copies the
 * entered values into the context's registration dictionary through GetRegistrationInfo, and may
 * divert to an upgrade panel. It then either calls RegistrationLimit.RegisterAsync or hands over
 * to an online registration panel, and the completion callbacks turn each result into a Return
 * call or restore the button and cursor. The standard field controls are created only in
 * LoadPanel, and the register, validation and clipboard paths all read them.
 */
using System;

using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;
using ZaltaVex.Licensing.v3;


namespace ZaltaVex.Licensing.v3
{
	#region Registration Panel

	/// <summary>
	/// Registration step of the split panel; the limit passed to the base constructor is read back
	/// through this.Limit as a RegistrationLimit by every handler below.
	/// </summary>
	internal class RegistrationPanel : SplitPanel
	{
        /// <summary>
        /// Pending offline registration started by HandleRegister; HandleRegisterComplete reads its
        /// result, so it must be set before that callback can fire.
        /// </summary>
        private AsyncValidationRequest _registerRequest;
        /// <summary>
        /// Running vertical position inside _regControlsPanel where AddRegistrationField places the
        /// next label or control; it only ever grows, so fields stack in the order they are added.
        /// </summary>
        private int _nextFieldTop = 0;



        #region constructors/destructors

        /// <summary>
        /// Builds the static designer layout; the data-driven fields are added later in LoadPanel.
        /// </summary>
        public RegistrationPanel(RegistrationLimit limit)
            : base(limit)
		{
            Check.NotNull(limit, "limit");
            
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();


            // scrolling the inner panel can sometimes result in the background being drawn over the shadow labels
            // invalidate the entire inner panel when this happens
            _regControlsPanel.Scroll += _regControlsPanel_Scroll;
        }

        

        #endregion



		#region  Windows Form Designer generated code 

        /// <summary>
        /// Adds no cleanup of its own; everything is left to the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose (disposing);


       }

        

		private ShadowLabel _registerTitle;
		private System.Windows.Forms.TextBox _name;
		private System.Windows.Forms.TextBox _organization;
		/// <summary>
		/// Created in LoadPanel, not in InitializeComponent, as are _name and _organization, so
		/// they stay null until LoadPanel has run.
		/// </summary>
		private LicenseCodeTextBox _serialNumber;
        private System.Windows.Forms.Button _register;
        /// <summary>
        /// Outer skinned frame whose height AddRegistrationField grows as fields are added, up to a
        /// cap.
        /// </summary>
        private SkinnedPanel _registrationPanel;
        private ShadowLabel _registrationNotice;
        /// <summary>
        /// Scrolling container for all dynamic fields; controls whose Tag is a
        /// CustomRegistrationField are found again here by GetRegistrationInfo and ValidateForm.
        /// </summary>
        private BufferedPanel _regControlsPanel;
        /// <summary>
        /// Besides its own text, this label's image is reused as the small required marker beside
        /// each required field.
        /// </summary>
        private ShadowLabel _fieldRequiredLabel;

        private ShadowLabel _privacyPolicyLink;
        private ShadowLabel _licenseAgreementLink;
        private CheckBox _activateOption;
        private ShadowLabel _serverNotice;


            //NOTE: The following procedure is required by the Windows Form Designer
		//It can be modified using the Windows Form Designer.	
		//Do not modify it using the code editor.
		[global::System.Diagnostics.DebuggerStepThroughAttribute()]private void InitializeComponent()
		{
            this._registerTitle = new ShadowLabel();
            this._registrationPanel = new SkinnedPanel();
            this._regControlsPanel = new BufferedPanel();
            this._registrationNotice = new ShadowLabel();
            this._fieldRequiredLabel = new ShadowLabel();
            this._privacyPolicyLink = new ShadowLabel();
            this._licenseAgreementLink = new ShadowLabel();
            this._serverNotice = new ShadowLabel();
            this._activateOption = new CheckBox();
            this.SidePanel.SuspendLayout();
            this.BodyPanel.SuspendLayout();
            this._registrationPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // SidePanel
            // 
            this.SidePanel.Controls.Add(this._licenseAgreementLink);
            this.SidePanel.Controls.Add(this._serverNotice);
            this.SidePanel.Controls.Add(this._privacyPolicyLink);
            this.SidePanel.Location = new System.Drawing.Point(0, 0);
            this.SidePanel.Size = new System.Drawing.Size(170, 421);
            this.SidePanel.TabIndex = 0;
            this.SidePanel.Controls.SetChildIndex(this._privacyPolicyLink, 0);
            this.SidePanel.Controls.SetChildIndex(this._serverNotice, 0);
            this.SidePanel.Controls.SetChildIndex(this._licenseAgreementLink, 0);
            // 
            // BodyPanel
            // 
            this.BodyPanel.Controls.Add(this._activateOption);
            this.BodyPanel.Controls.Add(this._fieldRequiredLabel);
            this.BodyPanel.Controls.Add(this._registrationNotice);
            this.BodyPanel.Controls.Add(this._registrationPanel);
            this.BodyPanel.Controls.Add(this._registerTitle);
            this.BodyPanel.Location = new System.Drawing.Point(170, 0);
            this.BodyPanel.Size = new System.Drawing.Size(514, 421);
            // 
            // _registerTitle
            // 
            this._registerTitle.AutoSize = true;
            this._registerTitle.BackColor = System.Drawing.Color.Transparent;
            this._registerTitle.Cursor = System.Windows.Forms.Cursors.Default;
            this._registerTitle.Location = new System.Drawing.Point(16, 16);
            this._registerTitle.Name = "_registerTitle";
            this._registerTitle.Size = new System.Drawing.Size(105, 15);
            this._registerTitle.TabIndex = 0;
            this._registerTitle.Text = "#UI_RegistrationTitle";
            this._registerTitle.Url = null;
            this._registerTitle.UseMediumFont = false;
            // 
            // _registrationPanel
            //
            this._registrationPanel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left; 
            this._registrationPanel.BackColor = System.Drawing.Color.Transparent;
            this._registrationPanel.Controls.Add(this._regControlsPanel);
            this._registrationPanel.Location = new System.Drawing.Point(13, 105);
            this._registrationPanel.Name = "_registrationPanel";
            this._registrationPanel.PaintFakeBackground = true;
            this._registrationPanel.Size = new System.Drawing.Size(491, 30);
            this._registrationPanel.TabIndex = 0;
            // 
            // _regControlsPanel
            // 
            this._regControlsPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this._regControlsPanel.AutoScroll = true;
            this._regControlsPanel.AutoScrollMargin = new System.Drawing.Size(0, 4);
            this._regControlsPanel.Location = new System.Drawing.Point(13, 13);
            this._regControlsPanel.Name = "_regControlsPanel";
            this._regControlsPanel.Size = new System.Drawing.Size(462, 0);
            this._regControlsPanel.TabIndex = 2;
            // 
            // _registrationNotice
            // 
            this._registrationNotice.BackColor = System.Drawing.Color.Transparent;
            this._registrationNotice.Cursor = System.Windows.Forms.Cursors.Default;
            this._registrationNotice.Location = new System.Drawing.Point(16, 44);
            this._registrationNotice.Name = "_registrationNotice";
            this._registrationNotice.Size = new System.Drawing.Size(482, 52);
            this._registrationNotice.TabIndex = 13;
            this._registrationNotice.Text = "UI_RegistrationNotice";
            this._registrationNotice.Url = null;
            this._registrationNotice.UseMediumFont = true;
            // 
            // _fieldRequiredLabel
            // 
            this._fieldRequiredLabel.BackColor = System.Drawing.Color.Transparent;
            this._fieldRequiredLabel.Cursor = System.Windows.Forms.Cursors.Default;
            this._fieldRequiredLabel.Location = new System.Drawing.Point(16, 386);
            this._fieldRequiredLabel.Name = "_fieldRequiredLabel";
            this._fieldRequiredLabel.Size = new System.Drawing.Size(482, 26);
            this._fieldRequiredLabel.TabIndex = 4;
            this._fieldRequiredLabel.Text = "#UI_FieldRequired";
            this._fieldRequiredLabel.Url = null;
            this._fieldRequiredLabel.UseMediumFont = true;
            // 
            // _privacyPolicyLink
            // 
            this._privacyPolicyLink.BackColor = System.Drawing.Color.Transparent;
            this._privacyPolicyLink.Cursor = System.Windows.Forms.Cursors.Default;
            this._privacyPolicyLink.Location = new System.Drawing.Point(20, 174);
            this._privacyPolicyLink.Name = "_privacyPolicyLink";
            this._privacyPolicyLink.Size = new System.Drawing.Size(130, 18);
            this._privacyPolicyLink.TabIndex = 5;
            this._privacyPolicyLink.Text = "#UI_PrivacyPolicy";
            this._privacyPolicyLink.Url = null;
            this._privacyPolicyLink.UseMediumFont = false;
            this._privacyPolicyLink.LinkClicked += _privacyPolicyLink_LinkClicked;
            // 
            // _licenseAgreementLink
            // 
            this._licenseAgreementLink.BackColor = System.Drawing.Color.Transparent;
            this._licenseAgreementLink.Cursor = System.Windows.Forms.Cursors.Default;
            this._licenseAgreementLink.Location = new System.Drawing.Point(20, 151);
            this._licenseAgreementLink.Name = "_licenseAgreementLink";
            this._licenseAgreementLink.Size = new System.Drawing.Size(130, 18);
            this._licenseAgreementLink.TabIndex = 5;
            this._licenseAgreementLink.Text = "#UI_LicenseAgreement";
            this._licenseAgreementLink.Url = null;
            this._licenseAgreementLink.UseMediumFont = false;
            // 
            // _serverNotice
            // 
            this._serverNotice.BackColor = System.Drawing.Color.Transparent;
            this._serverNotice.Cursor = System.Windows.Forms.Cursors.Default;
            this._serverNotice.Location = new System.Drawing.Point(20, 304);
            this._serverNotice.Name = "_serverNotice";
            this._serverNotice.Size = new System.Drawing.Size(130, 82);
            this._serverNotice.TabIndex = 16;
            this._serverNotice.Text = "#UI_DeactivationServerNotice";
            this._serverNotice.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            this._serverNotice.Url = null;
            this._serverNotice.UseMediumFont = false;
            // 
            // _activateOption
            // 
            this._activateOption.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this._activateOption.BackColor = System.Drawing.Color.Transparent;
            this._activateOption.Location = new System.Drawing.Point(24, 141);
            this._activateOption.Name = "_activateOption";
            this._activateOption.Size = new System.Drawing.Size(430, 17);
            this._activateOption.TabIndex = 14;
            this._activateOption.Text = "#UI_ActivateAutoOnline";
            // 
            // RegistrationPanel
            // 
            this.Name = "RegistrationPanel";
            this.SidePanel.ResumeLayout(false);
            this.BodyPanel.ResumeLayout(false);
            this.BodyPanel.PerformLayout();
            this._registrationPanel.ResumeLayout(false);
            this.ResumeLayout(false);

		}

		#endregion

		

        #region overrides

       
		/// <summary>
		/// Fills the panel from the limit and the request context: notice text, side links, server
		/// notice, activation option and then the input fields, in the order they should stack.
		/// </summary>
		protected internal override void LoadPanel(SecureLicenseContext context)
		{
			base.LoadPanel (context);

			// Cast without a null check, so the panel only works with a RegistrationLimit.
			RegistrationLimit limit = this.Limit as RegistrationLimit;

			
			if (limit.LogoResource != null)
				this.Logo = Toolbox.LoadImage(limit.LogoResource);


			// determine the notice
            if (limit.IsMandatory)
            {
                _registrationNotice.Text = SR.GetString("UI_RegistrationMandatoryNotice", _superForm.Context.SupportInfo.Product);
            }
            else
            {
                // When registration is optional, the notice depends on any trial limit found on
                // the license: an active trial offers registering or trying, an expired trial
                // falls back to the mandatory wording, and no trial gives the plain notice.
                TrialLimit trialLimit = limit.License.Limits.FindLimitByType(typeof(TrialLimit), true) as TrialLimit;
                if (trialLimit != null)
                {
                    if (trialLimit.IsTrialActive(_superForm.Context))
                        _registrationNotice.Text = SR.GetString("UI_RegistrationOrTrialNotice", _superForm.Context.SupportInfo.Product);
                    else
                        _registrationNotice.Text = SR.GetString("UI_RegistrationMandatoryNotice", _superForm.Context.SupportInfo.Product);
                }
                else
                    _registrationNotice.Text = SR.GetString("UI_RegistrationNotice", _superForm.Context.SupportInfo.Product);
            }


				

			_regControlsPanel.AutoScroll = true;

			// Set before any field is added, because AddRegistrationField copies this image into
			// each required marker.
			_fieldRequiredLabel.Image = Images.Required_png;

			if (limit.PrivacyPolicyAddress != null)
			{
				_privacyPolicyLink.Url = Toolbox.ResolveUrl(limit.PrivacyPolicyAddress, _superForm.Context).ToString();
				_privacyPolicyLink.Image = Images.WebLink_png;
			}
			else
				_privacyPolicyLink.Visible = false;

            if (limit.License.EulaAddress != null)
            {
                _licenseAgreementLink.Url = "#"; //EULA address is handled internally
                _licenseAgreementLink.Image = Images.License_png;
                // The link gets a Click handler rather than a URL, so HandleEula shows the
                // agreement.
                _licenseAgreementLink.Click += _eulaLink_LinkClicked;
            }
            else
                _licenseAgreementLink.Visible = false;
            // With no servers the notice is hidden; otherwise its wording tells whether the server
            // step can be skipped.
            if (limit.Servers.Count == 0)
                _serverNotice.Visible = false;
            else
            {
                if (limit.CanSkipServer)
                    _serverNotice.Text = SR.GetString("UI_RegistrationServerNotice");
                else
                    _serverNotice.Text = SR.GetString("UI_RegistrationServerRequiredNotice");

            }
			_activateOption.Visible = limit.ShowActivationOption;


			// populate the fields from the registration info
			LicenseValuesDictionary regInfo = _superForm.Context.RequestInfo.RegistrationInfo;

			// Each standard field is prefilled from any earlier registration info; the fourth
			// argument only controls the required marker, while ValidateForm decides what is
			// actually enforced.
			_name = new TextBox();
			_name.Font = _superForm.MediumFont;
			_name.Text = regInfo["name"];
			this.AddRegistrationField(_name, "name", "UI_Name", limit.RequiredFields.Contains("Name"));
			
			_organization = new TextBox();
			_organization.Font = _superForm.MediumFont;
			_organization.Text = regInfo["organization"];
			this.AddRegistrationField(_organization, "organization", "UI_Organization", limit.RequiredFields.Contains("Organization"));

			
			_serialNumber = new LicenseCodeTextBox();
			_serialNumber.Mask = limit.SerialNumberMask;
			_serialNumber.CharacterSet = limit.License.SerialNumberInfo.CharacterSet;
			// Masks of 41 or more characters use 12-point text so the code fits; shorter or null
			// masks use 14 points.
			_serialNumber.Font = new Font("Lucida Console", limit.SerialNumberMask != null && limit.SerialNumberMask.Length >= 41 ? 12 : 14);

			// A serial number already on the license wins; the saved registration value is used
			// only when the license has none.
			_serialNumber.Text = limit.License.SerialNumber;
			if (limit.License.SerialNumber == null)
				_serialNumber.Text = regInfo["serialnumber"];
			
			_serialNumber.HideMaskOnLeave = true;
			
			this.AddRegistrationField(_serialNumber, "serialNumber", "UI_SerialNumber", limit.RequiredFields.Contains("SerialNumber"));
	


			// add controls from custom fields
			foreach (CustomRegistrationField field in limit.CustomFields)
				this.AddCustomField(field);




		}

        /// <summary>
        /// Chooses the bottom buttons and which one is the form's Accept and Cancel button,
        /// depending on whether registration is mandatory, whether a trial is running, and whether
        /// other licenses could be unlocked instead.
        /// </summary>
        protected internal override void InitializePanel()
		{
			RegistrationLimit limit = this.Limit as RegistrationLimit;

			Button btn;


            if (limit.IsMandatory)
            {
                btn = this.AddBottomButton("UI_Cancel", 30);
                btn.Click += _cancel_Click;
                _superForm.CancelButton = btn;

                _register = this.AddBottomButton("UI_Register");
                _register.Click += _register_Click;
                _superForm.AcceptButton = _register;
            }
            else
            {
                // For a trial license, "Try" stands in for register later, unless the context
                // carries a ManualRegistration item, which leads to the full set of choices below.
                if (limit.License.IsTrial && _superForm.Context.Items["ManualRegistration"] == null)
                {
                    btn = this.AddBottomButton("UI_Try", 30);
                    btn.Click += _registerLater_Click;
                    _superForm.CancelButton = btn;

                    _register = this.AddBottomButton("UI_Register");
                    _register.Click += _register_Click;
                    _superForm.AcceptButton = _register;
                }
                else
                {
                    // Cancel is offered only if the license file holds another decrypted license,
                    // other than this one, that a serial number can unlock; without one the user
                    // gets Register Later and Don't Register instead.
                    bool showCancel = false;
                    foreach(SecureLicense license in limit.License.LicenseFile.Licenses)
                        if (!license.IsStillEncrypted && license.CanUnlockBySerial && license != limit.License)
                            showCancel = true;
                    if (showCancel)
                    {
                        btn = this.AddBottomButton("UI_Cancel", 30);
                        btn.Click += _cancel_Click;
                        _superForm.CancelButton = btn;
                    }
                    
                    _register = this.AddBottomButton("UI_Register", showCancel ? 0 : 30);
                    _register.Click += _register_Click;
                    _superForm.AcceptButton = _register;

                    if (!showCancel)
                    {
                        btn = this.AddBottomButton("UI_RegisterLater");
                        btn.Click += _registerLater_Click;
                        _superForm.CancelButton = btn;

                        btn = this.AddBottomButton("UI_DontRegister");
                        btn.Click += _dontRegister_Click;
                    }
                }
            }
            // Buy Now is added after all other buttons whenever the limit has a purchase URL.
            if (limit.PurchaseUrl != null)
            {
                btn = this.AddBottomButton("UI_BuyNow");
                btn.Click += _buyNow_Click;
            }
		}



       

		#endregion



		#region events

        /// <summary>
        /// Opens the privacy policy inside an InfoPanel, resolving the stored URL against the
        /// context again.
        /// </summary>
        protected virtual void HandlePrivacyPolicy()
        {
            this.ShowPanel(new InfoPanel(Toolbox.ResolveUrl(_privacyPolicyLink.Url, _superForm.Context).ToString(), null), null);
        }

		/// <summary>
		/// Leaves with Incomplete only if the limit accepts the choice; on false the panel stays
		/// open.
		/// </summary>
		protected virtual void HandleDontRegister()
		{
            if ((this.Limit as RegistrationLimit).DontRegister(_superForm.Context))
				this.Return(FormResult.Incomplete);
		}

		/// <summary>
		/// Same pattern as HandleDontRegister: the limit decides, and only a true result closes the
		/// panel.
		/// </summary>
		protected virtual void HandleRegisterLater()
		{

            if ((this.Limit as RegistrationLimit).RegisterLater(_superForm.Context))
				this.Return(FormResult.Incomplete);
		}

		/// <summary>
		/// Register flow: validation failure or an upgrade hand-off stops here; otherwise
		/// registration runs offline through RegisterAsync when no servers are set, or through
		/// RegisterOnlinePanel when they are.
		/// </summary>
		protected virtual void HandleRegister()
		{
			if (!this.ValidateForm())
				return;


            LicenseValuesDictionary reginfo = GetRegistrationInfo();

            if (this.CheckUpgradeSerial(reginfo))
                return;
			
            if ((this.Limit as RegistrationLimit).Servers.Count == 0)
            {
                // Starts registration with HandleRegisterComplete as the callback; the button
                // stays disabled and the wait cursor shows until a callback path calls
                // CompleteRegistration or the panel returns.
                _registerRequest = (this.Limit as RegistrationLimit).RegisterAsync(_superForm.Context, true, reginfo, HandleRegisterComplete);

                _register.Enabled = false;
                this.Cursor = Cursors.WaitCursor;

            }
            else
            {
            this.ShowPanel(new RegisterOnlinePanel(this.Limit as RegistrationLimit, reginfo), HandleRegisterOnline);
            }
        }


        /// <summary>
        /// Maps the online panel's result: Success, Failure and Retry leave this panel with the
        /// same result, Incomplete shows an error and stays, and in every case the button and
        /// cursor are then restored.
        /// </summary>
        private void HandleRegisterOnline(FormResult result)
        {
            switch (result)
            {
                case FormResult.Success:
                case FormResult.Failure:
                case FormResult.Retry:
                    this.Return(result);
                    break;
                case FormResult.Incomplete:
                    this.ShowMessageBox("E_InvalidSerialOrFailure", null, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
            }

            // Invoke runs CompleteRegistration on the control's UI thread, so this is safe to
            // reach from a callback on another thread.
            this.Invoke((MethodInvoker)CompleteRegistration);
        }


        /// <summary>
        /// Callback from UpgradePanel: Retry leaves this panel, Success starts HandleRegister again
        /// from validation onward, and any other result leaves the form as it is.
        /// </summary>
        private void HandleUpgrade(FormResult result)
        {
            switch (result)
            {
                case FormResult.Retry:
                    this.Return(FormResult.Retry);
                    break;
                case FormResult.Success:
                    this.HandleRegister();
                    break;
            }
        }


        /// <summary>
        /// Callback for the offline request; only Retry and Valid close the panel, while Canceled
        /// and the error path leave it open and restore the button.
        /// </summary>
        private void HandleRegisterComplete(object sender, EventArgs e)
        {
            switch (_registerRequest.GetResult())
            {
                case ValidationResult.Retry:
                    this.Return(FormResult.Retry);
                    break;
                case ValidationResult.Valid:
                    this.Return( FormResult.Success);
                    break;
                case ValidationResult.Canceled:
                    this.Invoke((MethodInvoker)CompleteRegistration);
                    this.ShowMessageBox("E_InvalidSerialOrFailure", null, MessageBoxButtons.OK, MessageBoxIcon.Error);

                    break;
                default:
                    // Any other result is raised as an error event with the latest validation
                    // record; if no handler marks it handled, an error report panel shows that
                    // record, otherwise the form is simply reset for another try.
                    LicenseEventArgs errargs = new LicenseEventArgs(base.Limit.License, _superForm.Context, _superForm.Context.LatestValidationRecord);
                    SecureLicenseManager.OnErrorOccurred(errargs);
                    if (!errargs.Handled)
                        this.ShowPanel(new ErrorReportPanel(null, null, SR.GetString("E_CouldNotRegister"), new ValidationRecordCollection(new ValidationRecord[] { _superForm.Context.LatestValidationRecord })), null);
                    else
                        this.Invoke((MethodInvoker)CompleteRegistration);
                   

                    break;
            }
        }

        /// <summary>
        /// Undoes the busy state set in HandleRegister; UI-thread work, hence the Invoke calls that
        /// reach it.
        /// </summary>
        private void CompleteRegistration()
        {
            _register.Enabled = true;
            this.Cursor = Cursors.Default;
        }


        








		#region event handlers

        /// <summary>
        /// Writes the entered values into the context's own registration dictionary and returns
        /// that same dictionary, so the values stay in the context after this call.
        /// </summary>
        protected virtual LicenseValuesDictionary GetRegistrationInfo()
        {
            RegistrationLimit limit = this.Limit as RegistrationLimit;

            // add standard fields
			LicenseValuesDictionary reginfo = _superForm.Context.RequestInfo.RegistrationInfo;
			reginfo["name"] = _name.Text;
			reginfo["organization"] = _organization.Text;
			reginfo["serialNumber"] = _serialNumber.Text;
			
			// add custom fields
			foreach (Control ctrl in _regControlsPanel.Controls)
			{
				CustomRegistrationField field = ctrl.Tag as CustomRegistrationField;
				if (field != null)
				{
                    switch (field.FieldType)
                    {
						case CustomFieldType.Text:
                        case CustomFieldType.MultiLine:
                        case CustomFieldType.Password:
                            reginfo[field.Name] = ((TextBox)ctrl).Text;
							
                            break;
						case CustomFieldType.Checkbox:
							// Stored as the text produced by Boolean.ToString.
							reginfo[field.Name] = ((CheckBox)ctrl).Checked.ToString();
							break;
                        case CustomFieldType.Custom:
                            ((ICustomFormControl)ctrl).AddValues(field.Name, reginfo);
                            break;
                    }

                }
			}


            // The auto-activate flag is added only when the option is both shown and checked.
            if (limit.ShowActivationOption && _activateOption.Checked)
                reginfo["_autoactivate"] = "true";

            return reginfo;
        }



        /// <summary>
        /// Returns true when it has opened UpgradePanel and the caller must stop; returns false to
        /// continue, having stored any upgrade serial it found in reginfo.
        /// </summary>
        protected virtual bool CheckUpgradeSerial(LicenseValuesDictionary reginfo)
        {
            // is the serial number for an upgrade?
            SecureLicense upgradedLicense = (this.Limit as RegistrationLimit).FindTargetLicense(_superForm.Context, _serialNumber.Text);
            if (upgradedLicense != null)
            {
                // check for an upgrade limit
                Limit[] limits = upgradedLicense.Limits.FindLimitsByType(typeof(UpgradeLimit), true);

                // Only licenses with at least one UpgradeLimit need a previous serial; a serial
                // already in reginfo is used first, then each upgrade limit is asked in turn and
                // the first non-empty answer wins.
                if (limits != null && limits.Length > 0)
                {
                    string upgradeSerial = reginfo["upgradeSerialNumber"];
                    if (upgradeSerial == null)
                    {
                        // look for the upgrade serial in the context
                        foreach (UpgradeLimit limit in limits)
                        {
                            upgradeSerial = limit.GetUpgradeSerialFromContext(_superForm.Context);
                            if (upgradeSerial != null && upgradeSerial.Length > 0)
                                break;
                        }


                    }

                    // Null and empty both count as missing, which sends the user to UpgradePanel;
                    // HandleUpgrade resumes from there.
                    if (upgradeSerial == null ||  upgradeSerial.Length == 0)
                    {
                        this.ShowPanel(new UpgradePanel(upgradedLicense, this.Limit as RegistrationLimit), HandleUpgrade);
                        return true;
                    }
                    else
                    {
                        reginfo["upgradeSerialNumber"] = upgradeSerial;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Cancel leaves the whole registration with Failure.
        /// </summary>
        private void _cancel_Click(object sender, EventArgs e)
		{
			this.Return(FormResult.Failure);
        }

        private void _buyNow_Click(object sender, EventArgs e)
        {
            this.HandleBuyNow();
        }

        private void _eulaLink_LinkClicked(object sender, EventArgs e)
        {
            this.HandleEula();
        }

        void _regControlsPanel_Scroll(object sender, ScrollEventArgs e)
        {
            // Passing false repaints the inner panel without invalidating its child controls.
            _regControlsPanel.Invalidate(false);

        }

		private void _privacyPolicyLink_LinkClicked(object sender, EventArgs e)
		{
			this.HandlePrivacyPolicy();
		}

		private void _dontRegister_Click(object sender, EventArgs e)
		{
			this.HandleDontRegister();
		}

		private void _registerLater_Click(object sender, EventArgs e)
		{
			this.HandleRegisterLater();
		}

		private void _register_Click(object sender, EventArgs e)
		{
			this.HandleRegister();
		}

        /// <summary>
        /// On every showing, focus moves forward in tab order from the field panel, descending into
        /// its children and wrapping; the clipboard is checked only when the base says changes are
        /// allowed.
        /// </summary>
        internal protected override void PanelShown(bool safeToChange)
        {
            base.PanelShown (safeToChange);
           
            this.SelectNextControl(_regControlsPanel, true, true, true, true);
            if (safeToChange)
                this.PopulatePotentialSerialNumber();
        }

        /// <summary>
        /// Fills the serial box from a serial-like clipboard value only while the box is empty, so
        /// typed input is never overwritten.
        /// </summary>
        private void PopulatePotentialSerialNumber()
        {
            if (_serialNumber.Text.Length != 0)
                return;

            string potentialSerial = this.SuperForm.Context.GetPotentialSerialFromClipboard();
            if (potentialSerial != null)
                _serialNumber.Text = potentialSerial;
        }



        /// <summary>
        /// Checks the clipboard again each time the form is activated, so a serial copied in
        /// another window can appear on return.
        /// </summary>
        internal protected override void FormActivated()
        {
            base.FormActivated ();
            this.PopulatePotentialSerialNumber();
        }
		#endregion

		#endregion


		#region helper methods

		/// <summary>
		/// Stacks an optional label, a required marker and the control at _nextFieldTop, then grows
		/// the outer frame. Example: top 0, label height 15 gives label at 0 and top 18; the marker
		/// sits at y 0 + (15 - 8) / 2 = 3; a 20-high control at 18 moves top to 40; the frame
		/// becomes Math.Min(72, 247) = 72 high.
		/// </summary>
		protected void AddRegistrationField(Control ctrl, string field, string displayName, bool required)
		{
			// A null display name means no label, as used by checkboxes and headers that carry
			// their own text.
			if (displayName != null)
			{
				// create label
				ShadowLabel label = new ShadowLabel();
				label.Text = SR.GetString(displayName);
				label.AutoSize = true;
				label.Location = new Point(0, _nextFieldTop);
				label.BackColor = Color.Transparent;

				_regControlsPanel.Controls.Add(label);
				_nextFieldTop += label.Height + 3;


				// add the required label, if required
				if (required)
				{
					BufferedPictureBox requiredLabel = new BufferedPictureBox();
					requiredLabel.Image = _fieldRequiredLabel.Image;
					// An 8 by 8 marker, 2 pixels right of the label and centred on it by integer
					// division.
					requiredLabel.SetBounds(label.Right + 2, ((label.Height - 8) / 2) + label.Top, 8, 8);
					requiredLabel.BackColor = Color.Transparent;
					_regControlsPanel.Controls.Add(requiredLabel);
				}
			}

			// size the text box
            ctrl.SetBounds(0, _nextFieldTop, _regControlsPanel.Width, ctrl.Height);
			ctrl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			// The name becomes the field key, so controls are named after their registration
			// entries.
			ctrl.Name = field;
			_regControlsPanel.Controls.Add(ctrl);
            _nextFieldTop += ctrl.Height + 2;

			// size the registration panel
            _registrationPanel.Height = Math.Min(_nextFieldTop + 32, 247);
            _activateOption.Top = _registrationPanel.Bottom + 4;
		}
        
		/// <summary>
		/// Creates the control for one custom field, prefilled from the saved registration info
		/// under the field's name, tags it with the field and adds it with its label.
		/// </summary>
		protected void AddCustomField(CustomRegistrationField field)
		{
			// create the control
			Control ctrl = null;
			switch (field.FieldType)
			{
			case ZaltaVex.Licensing.v3.CustomFieldType.Text:
				ctrl = new TextBox();
				ctrl.Font = _superForm.MediumFont;

				ctrl.Text = _superForm.Context.RequestInfo.RegistrationInfo[field.Name];
					
				break;
			case ZaltaVex.Licensing.v3.CustomFieldType.MultiLine:
				TextBox tb = new TextBox();
				tb.Font = _superForm.MediumFont;
				tb.Multiline = true;
				// Four lines of the medium font high, with a vertical scroll bar for longer text.
				tb.Height = tb.Font.Height * 4;
				tb.AcceptsReturn = true;
				tb.ScrollBars = ScrollBars.Vertical;

				ctrl = tb;
				ctrl.Text = _superForm.Context.RequestInfo.RegistrationInfo[field.Name];
				break;
			case ZaltaVex.Licensing.v3.CustomFieldType.Password:
				ctrl = new TextBox();
				((TextBox)ctrl).PasswordChar = '●';
				ctrl.Font = _superForm.MediumFont;
				ctrl.Text = _superForm.Context.RequestInfo.RegistrationInfo[field.Name];
				break;
            // The checkbox shows its display name itself, so it is added without a label and
            // returns before the shared code below.
            case ZaltaVex.Licensing.v3.CustomFieldType.Checkbox:
                CheckBox cb = new CheckBox();
                cb.Text = field.DisplayName;
                cb.Font = _superForm.MediumFont;
                cb.BackColor = Color.Transparent;
                cb.Tag = field;
                // Checked only when the saved value is exactly "true".
                cb.Checked = (_superForm.Context.RequestInfo.RegistrationInfo[field.Name] == "true");
                this.AddRegistrationField(cb, field.Name, null, (this.Limit as RegistrationLimit).RequiredFields.Contains(field.Name));
                return;
			// Headers get no Tag, so GetRegistrationInfo and ValidateForm ignore them.
			case ZaltaVex.Licensing.v3.CustomFieldType.Header:
				ShadowLabel lbl = new ShadowLabel();
				lbl.Text = field.DisplayName;
				lbl.Font = _superForm.HeaderFont;
				lbl.Height = 24;
				lbl.TextAlign = ContentAlignment.BottomLeft;

				this.AddRegistrationField(lbl, field.Name, null, false);
                return;
            case CustomFieldType.Custom:
                // An empty type name, an unknown type, a type that is not an ICustomFormControl,
                // or one that is not a Control all raise the same exception naming the field.
                Type controlType = string.IsNullOrEmpty(field.CustomTypeName) ? null : TypeHelper.FindType(field.CustomTypeName, false);
                if (controlType == null)
                    throw new SecureLicenseException("E_CannotCreateCustomControl", field.Name);

                ICustomFormControl customControl = Activator.CreateInstance(controlType) as ICustomFormControl;
                if (customControl == null)
                    throw new SecureLicenseException("E_CannotCreateCustomControl", field.Name);

                ctrl = customControl as Control;
                if (ctrl == null)
                    throw new SecureLicenseException("E_CannotCreateCustomControl", field.Name);

                // The custom control loads its own start values from the registration dictionary.
                customControl.InitializeFields(field.Name, _superForm.Context.RequestInfo.RegistrationInfo);
                
                break;
            }


			ctrl.Tag  = field;
			this.AddRegistrationField(ctrl, field.Name, field.DisplayName, (this.Limit as RegistrationLimit).RequiredFields.Contains(field.Name));
		}



        protected internal override void UpdateFromTheme()
        {
            base.UpdateFromTheme ();

            // Title font is the panel font's family, 5 points larger and bold, reset on every
            // theme change.
            _registerTitle.Font = new Font(this.Font.FontFamily, this.Font.Size + 5, FontStyle.Bold);
        }


        #endregion




		#region validation

		/// <summary>
		/// Checks name, organization and serial number first, then the tagged custom fields in the
		/// order they were added; the first empty field shows a message, receives focus and stops
		/// validation.
		/// </summary>
		protected virtual bool ValidateForm()
		{
			RegistrationLimit limit = this.Limit as RegistrationLimit;

			// validate standard fields
			if (limit.RequiredFields.Contains("name") && _name.Text.Trim().Length == 0)
			{
				this.ShowMessageBox(SR.GetString("UI_FieldRequiredNotice", SR.GetString("UI_Name")), null, MessageBoxButtons.OK, MessageBoxIcon.Error);
				_name.Select();

				return false;
			}
			else if (limit.RequiredFields.Contains("organization") && _organization.Text.Trim().Length == 0)
			{
				this.ShowMessageBox(SR.GetString("UI_FieldRequiredNotice", SR.GetString("UI_Organization")), null, MessageBoxButtons.OK, MessageBoxIcon.Error);
				_organization.Select();

				return false;
			}
			else if (limit.RequiredFields.Contains("serialNumber") && _serialNumber.Text.Trim().Length == 0)
			{
                this.ShowMessageBox(SR.GetString("UI_FieldRequiredNotice", SR.GetString("UI_SerialNumber")), null, MessageBoxButtons.OK, MessageBoxIcon.Error);
				_serialNumber.Select();

				return false;
			}


			// validate custom fields
			foreach (Control ctrl in _regControlsPanel.Controls)
			{
				CustomRegistrationField field = ctrl.Tag as CustomRegistrationField;
				// Fields not listed in RequiredFields are never checked, whatever they hold.
				if (field != null && limit.RequiredFields.Contains(field.Name))
				{
					bool valid = true;
                    switch (field.FieldType)
                    {
					case ZaltaVex.Licensing.v3.CustomFieldType.Text:
					case ZaltaVex.Licensing.v3.CustomFieldType.MultiLine:
					case ZaltaVex.Licensing.v3.CustomFieldType.Password:
						valid = ((TextBox)ctrl).Text.Trim().Length > 0;
						break;
					case ZaltaVex.Licensing.v3.CustomFieldType.Checkbox:
						valid = ((CheckBox)ctrl).Checked;
						break;
                    case CustomFieldType.Custom:
                        ICustomFormControl customCtrl = ctrl as ICustomFormControl;
                        // Custom controls decide for themselves whether their value is valid.
                        valid = customCtrl.ValidateField(field.Name);
                        break;
                    }
					
					if (!valid)
					{
						// The display name is passed through SR.GetString before it is placed in
						// the message.
						this.ShowMessageBox(SR.GetString("UI_FieldRequiredNotice", SR.GetString(field.DisplayName)), null, MessageBoxButtons.OK, MessageBoxIcon.Error);
						ctrl.Select();
						return false;
					}					
				}
			}

			return true;
		}
		#endregion

    }
    #endregion
}

/*
 * Builds and runs the registration form for a RegistrationLimit. Configure picks the notice and
 * side-link texts from the limit, then stacks input rows in a scrolling panel through AddFieldRow:
 * name, organization, serial number, then each custom field. InitializePanel chooses the buttons.
 * On Register, SubmitRegistration validates the fields, writes them into the context's settings
 * data and checks whether an upgrade serial is needed. It then either registers locally through
 * BeginRegister, with InstallCompleted as the callback, or navigates to a RegistrationRequest
 * whose result returns to ProcessServerAction. The text boxes only exist after Configure, so it
 * must run before any field is read or validated.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace ZaltaVex.Licensing.Ui {
	/// <summary>
	/// Registration panel laid out as a side column of links and notices plus a body that holds the
	/// dynamically built field list.
	/// </summary>
	class RegistrationPanel : SplitPanel {

		TextBox nameTextBox;
		TextBox organizationTextBox;
		LicenseCodeTextBox serialNumberTextBox;
		Button registerButton;
		ShadowLabel _registerTitle;
		SkinnedPanel _registrationPanel;
		ShadowLabel _registrationNotice;
		BufferedPanel _regControlsPanel;
		ShadowLabel _fieldRequiredLabel;
		ShadowLabel _privacyPolicyLink;
		ShadowLabel _licenseAgreementLink;
		CheckBox _activateOption;
		ShadowLabel _serverNotice;

		/// <summary>
		/// Holds the activation returned by BeginRegister so that InstallCompleted can execute it
		/// once registration finishes.
		/// </summary>
		OnlineActivation activator;

		/// <summary>
		/// Vertical offset in _regControlsPanel where the next label or control is placed; every
		/// AddFieldRow call advances it.
		/// </summary>
		private int _labelY;

		public RegistrationPanel(RegistrationLimit l)
			: base(l) {
			ArgumentGuard.CheckArg(l, "limit");
			this.InitializeComponent();
			// Repaints only the panel itself, not its children, each time it scrolls.
			_regControlsPanel.Scroll += delegate { _regControlsPanel.Invalidate(false); };
		}

		protected override void Dispose(bool disposing) {
			base.Dispose(disposing);
		}


		void InitializeComponent() {
			this._registerTitle = new ZaltaVex.Licensing.Ui.ShadowLabel();
			this._registrationPanel = new ZaltaVex.Licensing.Ui.SkinnedPanel();
			this._regControlsPanel = new BufferedPanel();
			this._registrationNotice = new ZaltaVex.Licensing.Ui.ShadowLabel();
			this._fieldRequiredLabel = new ZaltaVex.Licensing.Ui.ShadowLabel();
			this._privacyPolicyLink = new ZaltaVex.Licensing.Ui.ShadowLabel();
			this._licenseAgreementLink = new ZaltaVex.Licensing.Ui.ShadowLabel();
			this._serverNotice = new ZaltaVex.Licensing.Ui.ShadowLabel();
			this._activateOption = new System.Windows.Forms.CheckBox();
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
			this._registerTitle.LinkedControl = null;
			this._registerTitle.UpdateSelection = false;
			// 
			// _registrationPanel
			// 
			this._registrationPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this._registrationPanel.BackColor = System.Drawing.Color.Transparent;
			this._registrationPanel.Controls.Add(this._regControlsPanel);
			this._registrationPanel.Location = new System.Drawing.Point(13, 105);
			this._registrationPanel.Name = "_registrationPanel";
			this._registrationPanel.ShowVertScrollbar = true;
			this._registrationPanel.Size = new System.Drawing.Size(491, 30);

			this._registrationPanel.TabIndex = 0;
			// 
			// _regControlsPanel
			// 
			this._regControlsPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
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
			this._registrationNotice.LinkedControl = null;
			this._registrationNotice.UpdateSelection = true;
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
			this._fieldRequiredLabel.LinkedControl = null;
			this._fieldRequiredLabel.UpdateSelection = true;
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
			this._privacyPolicyLink.LinkedControl = null;
			this._privacyPolicyLink.UpdateSelection = false;
			this._privacyPolicyLink.LinkClicked += new EventHandler(OnPrivacyPolicy);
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
			this._licenseAgreementLink.LinkedControl = null;
			this._licenseAgreementLink.UpdateSelection = false;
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
			this._serverNotice.LinkedControl = null;
			this._serverNotice.UpdateSelection = false;
			// 
			// _activateOption
			// 
			this._activateOption.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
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

		protected internal override void Configure(ActivationState state) {
			base.Configure(state);

			RegistrationLimit limit = this.Limit as RegistrationLimit;

			// The default logo is kept unless the limit names its own resource.
			if (limit.LogoResource != null) LogoImage = LimitValueHelper.GetImage(limit.LogoResource);

			// A mandatory limit always gets the mandatory notice. Otherwise, a runnable trial gets
			// the register-or-trial text and an expired trial falls back to the mandatory text.
			// With no trial limit, the plain notice is shown.
			if (limit.IsMandatory) {
				_registrationNotice.Text = Localizer.CreateMessage("UI_RegistrationMandatoryNotice", this.PanelHost.Context.Config.ApplicationName);
			} else {
				var trialLimit = limit.License.Limits.Get(typeof(TrialLimit), true) as TrialLimit;
				if (trialLimit != null) {
					if (trialLimit.CanRun(this.PanelHost.Context))
						_registrationNotice.Text = Localizer.CreateMessage("UI_RegistrationOrTrialNotice", this.PanelHost.Context.Config.ApplicationName);
					else
						_registrationNotice.Text = Localizer.CreateMessage("UI_RegistrationMandatoryNotice", this.PanelHost.Context.Config.ApplicationName);
				} else {
					_registrationNotice.Text = Localizer.CreateMessage("UI_RegistrationNotice", this.PanelHost.Context.Config.ApplicationName);
				}
			}
			 


			_regControlsPanel.AutoScroll = true;


			// This image also marks required fields in AddFieldRow, so it must be set before any
			// row is added below.
			_fieldRequiredLabel.Image = EmbeddedImages.EmbeddedImage13;

			if (limit.PrivacyPolicyAddress != null) {
				// The address is templated here and templated again when opened in
				// OpenPrivacyPolicy.
				_privacyPolicyLink.LinkedControl = LimitValueHelper.ApplyTemplate(limit.PrivacyPolicyAddress, this.PanelHost.Context).ToString();
				_privacyPolicyLink.Image = EmbeddedImages.EmbeddedImage16;
			} else {
				_privacyPolicyLink.Visible = false;
			}

			if (limit.License.LicenseAgreementHref != null) {
				// The link has no real target; its click handler shows the license details instead
				// of navigating.
				_licenseAgreementLink.LinkedControl = "#";
				_licenseAgreementLink.Image = EmbeddedImages.EmbeddedImage09;
				_licenseAgreementLink.Click += OnLicenseAgreement;
			}
			else {
				_licenseAgreementLink.Visible = false;
			}

			// With no servers the notice is hidden; otherwise the text depends on whether the
			// server step may be skipped.
			if (limit.Servers.Count == 0) {
				_serverNotice.Visible = false;
			} else if (limit.CanSkipServer) {
				_serverNotice.Text = Localizer.CreateMessage("UI_RegistrationServerNotice");
			} else {
				_serverNotice.Text = Localizer.CreateMessage("UI_RegistrationServerRequiredNotice");
			}

			_activateOption.Visible = limit.ShowActivationOption;

			// Values saved earlier in the context settings prefill the fields.
			var oldValues = this.PanelHost.Context.Settings.Data;

			nameTextBox = new TextBox();
			nameTextBox.Font = this.PanelHost.DialogFont;
			nameTextBox.Text = oldValues["name"];
			this.AddFieldRow(nameTextBox, "name", "UI_Name", limit.RequiredFields.Contains("Name"));

			organizationTextBox = new TextBox();
			organizationTextBox.Font = this.PanelHost.DialogFont;
			organizationTextBox.Text = oldValues["organization"];
			this.AddFieldRow(organizationTextBox, "organization", "UI_Organization", limit.RequiredFields.Contains("Organization"));

			serialNumberTextBox = new LicenseCodeTextBox();
			serialNumberTextBox.BlockSize = limit.SerialNumberMask;
			serialNumberTextBox.CharForm = limit.License.LicenseEncoding.CharForm;
			// Masks of 41 or more characters get 12-point text so the code fits; a missing or
			// shorter mask gets 14 points. For example, a 45-character mask uses 12.
			serialNumberTextBox.Font = new Font("Lucida Console", (limit.SerialNumberMask == null || limit.SerialNumberMask.Length < 41) ? 14 : 12);
			serialNumberTextBox.Text = limit.License.SerialNumber;
			// The saved serial is used only when the license carries none of its own.
			if (limit.License.SerialNumber == null) serialNumberTextBox.Text = oldValues["serialnumber"];
			serialNumberTextBox.AllowHyphens = true;
			this.AddFieldRow(serialNumberTextBox, "serialNumber", "UI_SerialNumber", limit.RequiredFields.Contains("SerialNumber"));

			// Custom rows follow the three built-in rows in list order.
			foreach (CustomRegistrationField field in limit.CustomFields) {
				this.AddCustomField(field);
			}


		}

		protected internal override void InitializePanel() {
			RegistrationLimit limit = this.Limit as RegistrationLimit;
			Button cancelButton;

			// Mandatory registration offers only Cancel and Register.
			if (limit.IsMandatory) {
				cancelButton = this.CreateButton("UI_Cancel", 30);
				cancelButton.Click += OnCancel;
				this.PanelHost.CancelButton = cancelButton;

				this.registerButton = this.CreateButton("UI_Register");
				registerButton.Click += OnRegister;
				this.PanelHost.AcceptButton = registerButton;
			} else if (limit.License.AllowTry && this.PanelHost.Context.Variables["ManualRegistration"] == null) {
				cancelButton = this.CreateButton("UI_Try", 30);
				cancelButton.Click += OnRegisterLater;
				this.PanelHost.CancelButton = cancelButton;

				this.registerButton = this.CreateButton("UI_Register");
				registerButton.Click += OnRegister;
				this.PanelHost.AcceptButton = registerButton;

			} else {
				// Looks for another license in the set that is not a demo, is valid on this
				// computer and is not this one; finding any makes Cancel available.
				var existingLicensesExist = false;
				foreach (SecureLicense lic in limit.License.LicenseSet.Licenses) {
					if (!lic.DemoLicense && lic.ValidOnThisComputer && lic != limit.License) existingLicensesExist = true;
				}

				if (existingLicensesExist) {
					cancelButton = this.CreateButton("UI_Cancel", 30);
					cancelButton.Click += OnCancel;
					this.PanelHost.CancelButton = cancelButton;
				}
				this.registerButton = this.CreateButton("UI_Register", existingLicensesExist ? 0 : 30);
				registerButton.Click += OnRegister;
				this.PanelHost.AcceptButton = registerButton;

				// With no such license, the user gets Register Later and Don't Register instead of
				// Cancel.
				if (!existingLicensesExist) {
					cancelButton = this.CreateButton("UI_RegisterLater");
					cancelButton.Click += OnRegisterLater;
					this.PanelHost.CancelButton = cancelButton;

					var btn = this.CreateButton("UI_DontRegister");
					btn.Click += new EventHandler(OnDontRegister);
				}
			}

			// Buy Now is added in every branch whenever a purchase URL is set.
			if (limit.PurchaseUrl != null) {
				Button buyButton = this.CreateButton("UI_BuyNow");
				buyButton.Click += OnBuyNow;
			}
		}

		protected virtual void OpenPrivacyPolicy() {
			base.NavigateTo(new LinkRequest(LimitValueHelper.ApplyTemplate(_privacyPolicyLink.LinkedControl, this.PanelHost.Context).ToString(), null), null);
		}

		protected virtual void RemindLater() {
			// The panel closes with a Failed result only when MarkAsRegistered returns true;
			// otherwise it stays open.
			if (((RegistrationLimit)this.Limit).MarkAsRegistered(this.PanelHost.Context)) {
				this.RequestAction(PanelResult.Failed);
			}
		}

		protected virtual void DontRegister() {
			// Same pattern as RemindLater, but driven by ScheduleReminder.
			if (((RegistrationLimit)this.Limit).ScheduleReminder(this.PanelHost.Context)) {
				this.RequestAction(PanelResult.Failed);
			}
		}

		/// <summary>
		/// Order matters: validation stops on the first empty required field; ReadFormValues fills
		/// newData; HandleUpgradeRequired may divert to the upgrade panel, which re-enters here on
		/// success.
		/// </summary>
		protected virtual void SubmitRegistration() {
			if (!ValidateFields()) return;
			var newData = ReadFormValues();
			if (HandleUpgradeRequired(newData)) return;


			var limit = this.Limit as RegistrationLimit;
			// Without servers, registration runs through BeginRegister. The button stays disabled
			// with a wait cursor until InstallCompleted resets it.
			if (limit.Servers.Count == 0) {
				activator = limit.BeginRegister(this.PanelHost.Context, true, newData, new EventHandler(InstallCompleted));
				registerButton.Enabled = false;
				this.Cursor = Cursors.WaitCursor;
			}
			else {
				// With servers, a RegistrationRequest panel handles registration and reports back
				// through ProcessServerAction.
				this.NavigateTo(new RegistrationRequest(limit, newData), new CompletionCallback(ProcessServerAction));
			}

		}

		/// <summary>
		/// Success, Canceled and Retry are passed up to the host. Failed shows an error and keeps
		/// the form open.
		/// </summary>
		void ProcessServerAction(PanelResult command) {
			switch (command) {
				case PanelResult.Success:
				case PanelResult.Canceled:
				case PanelResult.Retry:
					this.RequestAction(command);
					break;
				case PanelResult.Failed:
					this.ShowMessage("E_InvalidSerialOrFailure", null, MessageBoxButtons.OK, MessageBoxIcon.Hand);
					break;
			}

			// Whatever the result, the button and cursor are reset through Invoke so the change
			// runs on the control's UI thread.
			this.Invoke(new MethodInvoker(delegate {
				registerButton.Enabled = true;
				this.Cursor = Cursors.Default;
			}));
		}

		/// <summary>
		/// Success re-runs the whole submission, including the upgrade check, and Retry is passed
		/// up. Any other result leaves the form as it is.
		/// </summary>
		void ProcessUpgradeAction(PanelResult command) {
			switch (command) {
				case PanelResult.Retry:
					this.RequestAction(PanelResult.Retry);
					break;
				case PanelResult.Success:
					this.SubmitRegistration();
					break;
			}
		}

		/// <summary>
		/// Runs the pending activation and maps its result. Retry and Valid close the panel.
		/// Canceled re-enables the form and shows an error.
		/// </summary>
		void InstallCompleted(object sender, EventArgs e) {
			var result = this.activator.Execute();

			switch (result) {
				case ValidationResult.Retry:
					this.RequestAction(PanelResult.Retry);

					return;
				case ValidationResult.Valid:
					this.RequestAction(PanelResult.Success);

					return;
				case ValidationResult.Canceled:
					this.Invoke(new MethodInvoker(delegate {
						registerButton.Enabled = true;
						this.Cursor = Cursors.Default;
					}), null);

					this.ShowMessage("E_InvalidSerialOrFailure", null, MessageBoxButtons.OK, MessageBoxIcon.Hand);
					return;
				// Any other result raises ErrorOccurred first. If no handler marks it handled, the
				// error report panel is shown with the context's current validation record;
				// otherwise the form is simply re-enabled.
				default:
					var validationArgs = new ValidationEventArgs(this.Limit.License, this.PanelHost.Context, this.PanelHost.Context.ValidationRecord);

					LicenseValidator.RaiseErrorOccurred(validationArgs);

					if (!validationArgs.Handled)	{
						string message = Localizer.CreateMessage("E_CouldNotRegister");
						base.NavigateTo(new ErrorReportPanel(null, null, message, new ValidationRecordCollection(new ValidationRecord[] { this.PanelHost.Context.ValidationRecord })), null);
						return;
					}

					this.Invoke(new MethodInvoker(delegate {
						registerButton.Enabled = true;
						this.Cursor = Cursors.Default;
					}));

					return;
			}
		}

		/// <summary>
		/// Writes the form values into the dictionary returned by Settings.Data and returns that
		/// dictionary. Custom controls are found through their Tag, so untagged section labels are
		/// skipped.
		/// </summary>
		protected virtual LicenseValuesDictionary ReadFormValues() {
			LicenseValuesDictionary newData = this.PanelHost.Context.Settings.Data;
			newData["name"] = nameTextBox.Text;
			newData["organization"] = organizationTextBox.Text;
			newData["serialNumber"] = serialNumberTextBox.Text;

			foreach (Control c in _regControlsPanel.Controls) {
				CustomRegistrationField field = c.Tag as CustomRegistrationField;
				if (field == null) continue;
				switch (field.FieldType) {
					case LicenseEdition.Text:
					case LicenseEdition.Value1:
					case LicenseEdition.Value4:
						newData[field.Name] = ((TextBox)c).Text;
						break;
					case LicenseEdition.Value2:
						// Stores the Boolean's ToString result, which is "True" or "False".
						newData[field.Name] = ((CheckBox)c).Checked.ToString();
						break;
					case LicenseEdition.Value5:
						// Custom controls write their own values into the dictionary under the
						// field name.
						var cc = (ILicenseStore)c;
						cc.SaveLicense(field.Name, newData);
						break;
				}
			}

			RegistrationLimit limit = this.Limit as RegistrationLimit;
			// The auto-activate flag is set only when the option is both shown and checked.
			if (limit.ShowActivationOption && _activateOption.Checked) {
				newData["_autoactivate"] = "true";
			}

			return newData;
		}

		/// <summary>
		/// Returns true when an upgrade panel was opened and submission must stop; returns false
		/// otherwise. An upgrade serial is only needed when the license matching the entered serial
		/// has UpgradeLimits.
		/// </summary>
		protected virtual bool HandleUpgradeRequired(LicenseValuesDictionary newData) {
			var regSys = ((RegistrationLimit)this.Limit).FindLicenseBySerial(this.PanelHost.Context, serialNumberTextBox.Text);
			if (regSys != null) {

				var upgradeLimits = regSys.Limits.GetAll(typeof(UpgradeLimit), true);

				// if the license has upgrade limits, check if the user entered an upgrade serial number
				if (upgradeLimits != null && upgradeLimits.Length > 0) {

					string upgradeSerialNumber = newData["upgradeSerialNumber"];
					if (upgradeSerialNumber == null) {
						// the user didn't enter an upgrade serial number, so try the other limit serial numbers
						foreach (var limit in upgradeLimits) {
							var upgradeLimit = (UpgradeLimit)limit;
							upgradeSerialNumber = upgradeLimit.GetUpgradeSerialNumber(this.PanelHost.Context);

							if (upgradeSerialNumber != null && upgradeSerialNumber.Length > 0) {
								break;
							}
						}
					}

					// if there still isn't an upgrade serial number, ask the user for one
					// otherwise install without asking
					if (upgradeSerialNumber == null || upgradeSerialNumber.Length == 0) {
						this.NavigateTo(new UpgradePanel(regSys, (RegistrationLimit)this.Limit), new CompletionCallback(ProcessUpgradeAction));
						return true;
					} else {
						newData["upgradeSerialNumber"] = upgradeSerialNumber;
					}
				}


			}
			return false;
		}

		void OnCancel(object sender, EventArgs e) {
			this.RequestAction(PanelResult.Canceled);
		}

		void OnBuyNow(object sender, EventArgs e) {
			this.OpenPurchasePage();
		}

		void OnLicenseAgreement(object sender, EventArgs e) {
			this.ShowLicenseDetails();
		}
		 
		void OnPrivacyPolicy(object sender, EventArgs e) {
			this.OpenPrivacyPolicy();
		}

		void OnDontRegister(object sender, EventArgs e) {
			this.RemindLater();
		}

		void OnRegisterLater(object sender, EventArgs e) {
			this.DontRegister();
		}

		void OnRegister(object sender, EventArgs e) {
			this.SubmitRegistration();
		}

		/// <summary>
		/// Focuses the first selectable control in the field panel. When the change came through
		/// tabbing, the serial is also prefilled.
		/// </summary>
		protected internal override void OnBusyChanged(bool byTab) {
			base.OnBusyChanged(byTab);

			this.SelectNextControl(_regControlsPanel, true, true, true, true);

			if (byTab) {
				this.PrefillSerial();
			}

		}

		/// <summary>
		/// Only an empty serial box is filled, so typed or saved values are never overwritten by
		/// the clipboard text.
		/// </summary>
		private void PrefillSerial() {
			if (serialNumberTextBox.Text.Length != 0) return;

			var userClipboard = this.Host.Context.GetFromClipboard();
			if (userClipboard != null) {
				this.serialNumberTextBox.Text = userClipboard;
			}
		}

		protected internal override void OnActivated() {
			base.OnActivated();
			this.PrefillSerial();
		}

		/// <summary>
		/// Adds an optional label and then the control, advancing _labelY past both. For example,
		/// starting at 0 with a 15-pixel label and a 20-pixel box, the label sits at 0, the box at
		/// 18 and _labelY ends at 40.
		/// </summary>
		protected void AddFieldRow(Control c, string name, string title, bool isRequired) {
			if (title != null) {
				ShadowLabel label = new ShadowLabel();
				label.Text = Localizer.CreateMessage(title);
				label.AutoSize = true;
				label.Location = new Point(0, _labelY);
				label.BackColor = Color.Transparent;
				_regControlsPanel.Controls.Add(label);
				_labelY += label.Height + 3;

				if (isRequired) {
					BufferedPictureBox picture = new BufferedPictureBox();
					picture.Image = _fieldRequiredLabel.Image;
					// Places an 8×8 marker 2 pixels right of the label, centered vertically: a
					// 15-pixel label gives an offset of (15-8)/2 = 3.
					picture.SetBounds(label.Right + 2, (label.Height - 8) / 2 + label.Top, 8, 8);
					picture.BackColor = Color.Transparent;
					_regControlsPanel.Controls.Add(picture);
				}
			}

			// Each control spans the panel width and stretches when the panel resizes.
			c.SetBounds(0, _labelY, _regControlsPanel.Width, c.Height);
			c.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			c.Name = name;
			_regControlsPanel.Controls.Add(c);

			_labelY += c.Height + 2;

			// The panel grows with its rows plus 32 pixels but stops at 247; beyond that, the
			// inner panel scrolls. In the example above it becomes 72 high.
			_registrationPanel.Height = Math.Min(_labelY + 32, 247);

			// Keeps the auto-activate checkbox 4 pixels below the field panel as the panel grows.
			_activateOption.Top = _registrationPanel.Bottom + 4;
		}

		/// <summary>
		/// Builds the control for one custom field from its FieldType and prefills it from the
		/// settings data. Value2 checkboxes and Value3 labels add their own title-less rows and
		/// return early. The remaining types fall through to a shared row with the field's display
		/// name as title.
		/// </summary>
		protected void AddCustomField(CustomRegistrationField info) {
			Control c = null;

			switch (info.FieldType) {
				case LicenseEdition.Text:
					TextBox text = new TextBox();
					text.Font = this.PanelHost.DialogFont;
					c = text;
					c.Text = this.PanelHost.Context.Settings.Data[info.Name];
					break;
				case LicenseEdition.Value1:
					TextBox multiText = new TextBox();
					multiText.Font = this.PanelHost.DialogFont;
					multiText.Multiline = true;
					// Sized to show four text lines.
					multiText.Height = multiText.Font.Height * 4;
					multiText.AcceptsReturn = true;
					multiText.ScrollBars = ScrollBars.Vertical;
					c = multiText;
					c.Text = this.PanelHost.Context.Settings.Data[info.Name];
					break;
				case LicenseEdition.Value4:
					TextBox secureText = new TextBox();
					secureText.PasswordChar = '●';
					secureText.Font = this.PanelHost.DialogFont;
					c = secureText;
					c.Text = this.PanelHost.Context.Settings.Data[info.Name];
					break;
				case LicenseEdition.Value2:
					CheckBox check = new CheckBox();
					check.Text = info.DisplayName;
					check.Font = this.PanelHost.DialogFont;
					check.BackColor = Color.Transparent;
					check.Tag = info;
					// Checked only when the saved value is exactly "true".
					check.Checked = this.PanelHost.Context.Settings.Data[info.Name] == "true";
					this.AddFieldRow(check, info.Name, null, ((RegistrationLimit)this.Limit).RequiredFields.Contains(info.Name));
					return;
				// Section label: it gets no Tag, so reading and validation ignore it.
				case LicenseEdition.Value3:
					ShadowLabel label = new ShadowLabel();
					label.Text = info.DisplayName;
					label.Font = this.PanelHost.AltFont;
					label.Height = 24;
					label.TextAlign = ContentAlignment.BottomLeft;
					this.AddFieldRow(label, info.Name, null, false);
					return;
				case LicenseEdition.Value5:
					// The type is created by name and must both implement ILicenseStore and be a
					// Control; each failure throws SecureLicenseException naming the field.
					var t = String.IsNullOrEmpty(info.CustomTypeName) ? null : AssemblyInfoProvider.CreateType(info.CustomTypeName, false);
					if (t == null) {
						throw new SecureLicenseException("E_CannotCreateCustomControl", info.Name);
					}
					var custom = Activator.CreateInstance(t) as ILicenseStore;
					if (custom == null) {
						throw new SecureLicenseException("E_CannotCreateCustomControl", info.Name);
					}

					c = custom as Control;
					if (c == null) {
						throw new SecureLicenseException("E_CannotCreateCustomControl", info.Name);
					}

					// Loads the saved settings into the custom control.
					custom.StoreLicense(info.Name, this.PanelHost.Context.Settings.Data);



					break;
				case LicenseEdition.SerialNumber:
					break;
			}

			// The Tag links the control to its field definition; ReadFormValues and ValidateFields
			// rely on it.
			c.Tag = info;
			this.AddFieldRow(c, info.Name, info.DisplayName, ((RegistrationLimit)this.Limit).RequiredFields.Contains(info.Name));
		}

		protected internal override void ApplyColors() {
			base.ApplyColors();
			// The title is rebuilt in bold, 5 points larger than the panel font, after the base
			// colors are applied.
			_registerTitle.Font = new Font(this.Font.FontFamily, this.Font.Size + 5, FontStyle.Bold);
		}

		/// <summary>
		/// Checks the built-in fields first, then the tagged custom controls in panel order. The
		/// first empty required field shows a message, is selected and makes the method return
		/// false. Trimming means whitespace-only text counts as empty.
		/// </summary>
		protected virtual bool ValidateFields() {
			var limit = this.Limit as RegistrationLimit;

			if (limit.RequiredFields.Contains("name") && nameTextBox.Text.Trim().Length == 0) {
				this.ShowMessage(Localizer.CreateMessage("UI_FieldRequiredNotice", Localizer.CreateMessage("UI_Name")), null, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				nameTextBox.Select();
				return false;
			}

			if (limit.RequiredFields.Contains("organization") && organizationTextBox.Text.Trim().Length == 0) {
				this.ShowMessage(Localizer.CreateMessage("UI_FieldRequiredNotice", Localizer.CreateMessage("UI_Organization")), null, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				organizationTextBox.Select();
				return false;
			}

			if (limit.RequiredFields.Contains("serialNumber") && serialNumberTextBox.Text.Trim().Length == 0) {
				this.ShowMessage(Localizer.CreateMessage("UI_FieldRequiredNotice", Localizer.CreateMessage("UI_SerialNumber")), null, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				serialNumberTextBox.Select();
				return false;
			}

			foreach (Control c in _regControlsPanel.Controls) {
				CustomRegistrationField field = c.Tag as CustomRegistrationField;
				if (field == null || !limit.RequiredFields.Contains(field.Name)) continue;

				bool hasValue = true;
				switch (field.FieldType) {
					case LicenseEdition.Text:
					case LicenseEdition.Value1:
					case LicenseEdition.Value4:
						hasValue = ((TextBox)c).Text.Trim().Length > 0;
						break;
					case LicenseEdition.Value2:
						hasValue = ((CheckBox)c).Checked;
						break;
					case LicenseEdition.Value5:
						var cc = c as ILicenseStore;
						// Custom controls decide for themselves whether their value is acceptable.
						hasValue = cc.IsLicenseValid(field.Name);
						break;
				}

				if (!hasValue) {
					this.ShowMessage(Localizer.CreateMessage("UI_FieldRequiredNotice", Localizer.CreateMessage(field.DisplayName)), null, MessageBoxButtons.OK, MessageBoxIcon.Hand);
					c.Select();

					return false;
				}
			}

			return true;
		}


	}
}

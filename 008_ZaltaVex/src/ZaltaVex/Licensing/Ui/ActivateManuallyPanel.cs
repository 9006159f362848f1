/*
 * Runs the manual activation step. It shows the license's serial number, or its license ID when no
 * serial is set, and the hash of the first profile's machine code. The user types an activation
 * code and picks a machine profile, and the ActivationLimit validates the code. The side buttons
 * send the serial, machine code and profile text to the clipboard or a support email, so the code
 * can be obtained elsewhere. InitializePanel fills the fields and buttons, and OnBusyChanged and
 * OnActivated then try to prefill a stored activation code.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.Ui
{
	internal class ActivateManuallyPanel: SplitPanel
	{
		private ShadowLabel _activateTitle;
		private SkinnedPanel _activationPanel;
		/// <summary>
		/// Shows SerialNumber, or LicenseId when SerialNumber is null; its text feeds both copy
		/// buttons.
		/// </summary>
		private ShadowLabel _serialNumber;
		private LicenseCodeTextBox _activationCode;
		private ShadowLabel _serialNumberLabel;
		private ShadowLabel _activationCodeLabel;
		private ShadowLabel _activateManuallyNotice;
		private ShadowLabel _machineCodeLabel;
		/// <summary>
		/// Holds the hash of Profiles[0]'s machine profile; it is also the key for stored-code
		/// lookups in FillStoredActivationCode.
		/// </summary>
		private ShadowLabel _machineCode;
		private SkinnedButton _copyToClipboard;
		private SkinnedButton _copyToEmail;
		/// <summary>
		/// Holds ActivationProfile items, or one localized placeholder string when the limit
		/// returns no profiles.
		/// </summary>
		private ComboBox _machineProfile;
		private ShadowLabel _warning;
		private ShadowLabel _machineProfileLabel;

		public ActivateManuallyPanel(ActivationLimit c): base(c)
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			_activateTitle = new ShadowLabel();
			_activationPanel = new SkinnedPanel();
			this._machineProfile = new System.Windows.Forms.ComboBox();
			_activationCode = new LicenseCodeTextBox();
			_machineCodeLabel = new ShadowLabel();
			this._machineCode = new ShadowLabel();
			this._machineProfileLabel = new ShadowLabel();
			_activationCodeLabel = new ShadowLabel();
			_serialNumberLabel = new ShadowLabel();
			_serialNumber = new ShadowLabel();
			_activateManuallyNotice = new ShadowLabel();
			this._copyToClipboard = new SkinnedButton();
			this._copyToEmail = new SkinnedButton();
			this._warning = new ShadowLabel();
			SidePanel.SuspendLayout();
			BodyPanel.SuspendLayout();
			_activationPanel.SuspendLayout();
			this.SuspendLayout();
			//
			// SidePanel
			//
			SidePanel.Controls.Add(this._copyToEmail);
			SidePanel.Controls.Add(this._copyToClipboard);
			SidePanel.Location = new System.Drawing.Point(0, 0);
			SidePanel.Size = new System.Drawing.Size(170, 421);
			SidePanel.TabIndex = 0;
			SidePanel.Controls.SetChildIndex(this._copyToClipboard, 0);
			SidePanel.Controls.SetChildIndex(this._copyToEmail, 0);
			//
			// BodyPanel
			//
			BodyPanel.Controls.Add(this._warning);
			BodyPanel.Controls.Add(_activateManuallyNotice);
			BodyPanel.Controls.Add(_activationPanel);
			BodyPanel.Controls.Add(_activateTitle);
			BodyPanel.Location = new System.Drawing.Point(170, 0);
			BodyPanel.Size = new System.Drawing.Size(514, 421);
			// 
			// _activateTitle
			// 
			_activateTitle.AutoSize = true;
			_activateTitle.BackColor = System.Drawing.Color.Transparent;
			_activateTitle.Cursor = System.Windows.Forms.Cursors.Default;
			_activateTitle.Location = new System.Drawing.Point(16, 16);
			_activateTitle.Name = "_activateTitle";
			_activateTitle.Size = new System.Drawing.Size(130, 15);
			_activateTitle.TabIndex = 0;
			_activateTitle.Text = "#UI_ActivateManuallyTitle";
			_activateTitle.ShadowColorKey = null;
			_activateTitle.PatternReplacement = false;
			// 
			// _activationPanel
			// 
			_activationPanel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
			_activationPanel.Controls.Add(this._machineProfile);
			_activationPanel.Controls.Add(_activationCode);
			_activationPanel.Controls.Add(_machineCodeLabel);
			_activationPanel.Controls.Add(this._machineCode);
			_activationPanel.Controls.Add(this._machineProfileLabel);
			_activationPanel.Controls.Add(_activationCodeLabel);
			_activationPanel.Controls.Add(_serialNumberLabel);
			_activationPanel.Controls.Add(_serialNumber);
			_activationPanel.Location = new System.Drawing.Point(13, 125);
			_activationPanel.Name = "_activationPanel";
			_activationPanel.IsGlass = true;
			_activationPanel.BackColor = System.Drawing.Color.Transparent;
			_activationPanel.Size = new System.Drawing.Size(491, 198);
			_activationPanel.TabIndex = 0;
			//
			// _machineProfile
			//
			this._machineProfile.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this._machineProfile.Items.AddRange(new object[] {
					"1 (Laptop)",
					"2 (Desktop)",
					"3"});
			this._machineProfile.Location = new System.Drawing.Point(325, 120);
			this._machineProfile.Name = "_machineProfile";
			this._machineProfile.Size = new System.Drawing.Size(146, 21);
			this._machineProfile.TabIndex = 6;
			// 
			// _activationCode
			// 
			_activationCode.BackColor = System.Drawing.Color.White;
			_activationCode.CharacterSet = null;
			_activationCode.Font = new System.Drawing.Font("Lucida Console", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			_activationCode.Location = new System.Drawing.Point(18, 144);
			_activationCode.Mask = "XSL2-CCCCC-CCCCC-CCCCC-CCCCC-CCCCC-CCCCC";
			_activationCode.MaskColor = System.Drawing.Color.FromArgb(200, 200, 200);
			_activationCode.Name = "_activationCode";
			_activationCode.Pattern = "";
			_activationCode.Size = new System.Drawing.Size(453, 23);
			_activationCode.TabIndex = 1;
			// 
			// _machineCodeLabel
			// 
			_machineCodeLabel.BackColor = System.Drawing.Color.Transparent;
			_machineCodeLabel.Cursor = System.Windows.Forms.Cursors.Default;
			_machineCodeLabel.Location = new System.Drawing.Point(19, 66);
			_machineCodeLabel.Name = "_machineCodeLabel";
			_machineCodeLabel.Size = new System.Drawing.Size(300, 20);
			_machineCodeLabel.TabIndex = 5;
			_machineCodeLabel.Text = "#UI_MachineCode";
			_machineCodeLabel.ShadowColorKey = null;
			_machineCodeLabel.PatternReplacement = false;
			// 
			// _machineCode
			// 
			this._machineCode.BackColor = System.Drawing.Color.Transparent;
			this._machineCode.Cursor = System.Windows.Forms.Cursors.Default;
			this._machineCode.Font = new System.Drawing.Font("Lucida Console", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this._machineCode.Location = new System.Drawing.Point(32, 85);
			this._machineCode.Name = "_machineCode";
			this._machineCode.Size = new System.Drawing.Size(438, 19);
			this._machineCode.TabIndex = 4;
			this._machineCode.Text = "XXXXX-XXXXX-XXXXX-";
			this._machineCode.ColorKeys = new string[] {
					"GlassPanelHighlightText",
					"GlassPanelText"};
			this._machineCode.ShadowColorKey = null;
			this._machineCode.PatternReplacement = false;
			// 
			// shadowLabel2
			// 
			this._machineProfileLabel.BackColor = System.Drawing.Color.Transparent;
			this._machineProfileLabel.Cursor = System.Windows.Forms.Cursors.Default;
			this._machineProfileLabel.Location = new System.Drawing.Point(180, 123);
			this._machineProfileLabel.Name = "shadowLabel2";
			this._machineProfileLabel.Size = new System.Drawing.Size(139, 20);
			this._machineProfileLabel.TabIndex = 0;
			this._machineProfileLabel.Text = "#UI_MachineProfile";
			this._machineProfileLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			this._machineProfileLabel.ShadowColorKey = null;
			this._machineProfileLabel.PatternReplacement = false;
			// 
			// shadowLabel1
			// 
			_activationCodeLabel.BackColor = System.Drawing.Color.Transparent;
			_activationCodeLabel.Cursor = System.Windows.Forms.Cursors.Default;
			_activationCodeLabel.Location = new System.Drawing.Point(19, 123);
			_activationCodeLabel.Name = "shadowLabel1";
			_activationCodeLabel.Size = new System.Drawing.Size(191, 20);
			_activationCodeLabel.TabIndex = 0;
			_activationCodeLabel.Text = "#UI_ActivationCode";
			_activationCodeLabel.ShadowColorKey = null;
			_activationCodeLabel.PatternReplacement = false;
			// 
			// _serialNumberLabel
			// 
			_serialNumberLabel.BackColor = System.Drawing.Color.Transparent;
			_serialNumberLabel.Cursor = System.Windows.Forms.Cursors.Default;
			_serialNumberLabel.Location = new System.Drawing.Point(19, 21);
			_serialNumberLabel.Name = "_serialNumberLabel";
			_serialNumberLabel.Size = new System.Drawing.Size(300, 20);
			_serialNumberLabel.TabIndex = 1;
			_serialNumberLabel.Text = "#UI_SerialNumber";
			_serialNumberLabel.ShadowColorKey = null;
			_serialNumberLabel.PatternReplacement = false;
			// 
			// _serialNumber
			// 
			_serialNumber.BackColor = System.Drawing.Color.Transparent;
			_serialNumber.Cursor = System.Windows.Forms.Cursors.Default;
			_serialNumber.Font = new System.Drawing.Font("Lucida Console", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			_serialNumber.Location = new System.Drawing.Point(32, 40);
			_serialNumber.Name = "_serialNumber";
			_serialNumber.Size = new System.Drawing.Size(438, 19);
			_serialNumber.TabIndex = 0;
			_serialNumber.Text = "XXXXX-XXXXX-XXXXX-";
			_serialNumber.ColorKeys = new string[] {
					"GlassPanelHighlightText",
					"GlassPanelText"};
			_serialNumber.ShadowColorKey = null;
			_serialNumber.PatternReplacement = false;
			// 
			// _activateManuallyNotice
			// 
			_activateManuallyNotice.BackColor = System.Drawing.Color.Transparent;
			_activateManuallyNotice.Cursor = System.Windows.Forms.Cursors.Default;
			_activateManuallyNotice.Location = new System.Drawing.Point(16, 44);
			_activateManuallyNotice.Name = "_activateManuallyNotice";
			_activateManuallyNotice.Size = new System.Drawing.Size(482, 77);
			_activateManuallyNotice.TabIndex = 13;
			_activateManuallyNotice.Text = "UI_ActivateManuallyNotice";
			_activateManuallyNotice.ShadowColorKey = null;
			_activateManuallyNotice.PatternReplacement = true;
			// 
			// _copyToClipboard
			// 
			this._copyToClipboard.Location = new System.Drawing.Point(20, 163);
			this._copyToClipboard.Name = "_copyToClipboard";
			this._copyToClipboard.Size = new System.Drawing.Size(130, 25);
			this._copyToClipboard.TabIndex = 3;
			this._copyToClipboard.Text = "#UI_CopyToClipboard";
			this._copyToClipboard.Click += new System.EventHandler(this.CopyToClipboard_Click);
			// 
			// _copyToEmail
			// 
			this._copyToEmail.Location = new System.Drawing.Point(20, 194);
			this._copyToEmail.Name = "_copyToEmail";
			this._copyToEmail.Size = new System.Drawing.Size(130, 25);
			this._copyToEmail.TabIndex = 3;
			this._copyToEmail.Text = "#UI_CopyToEmail";
			this._copyToEmail.Click += new System.EventHandler(this.CopyToEmail_Click);
			// 
			// _warning
			// 
			this._warning.BackColor = System.Drawing.Color.Transparent;
			this._warning.Cursor = System.Windows.Forms.Cursors.Default;
			this._warning.Location = new System.Drawing.Point(16, 354);
			this._warning.Name = "_warning";
			this._warning.Size = new System.Drawing.Size(482, 48);
			this._warning.TabIndex = 14;
			this._warning.Text = "#UI_ActivationMachineWarning";
			this._warning.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			this._warning.ShadowColorKey = null;
			this._warning.PatternReplacement = false;
			this.IsBusy = true;
			// 
			// ActivateManuallyPanel
			// 
			this.Name = "ActivateManuallyPanel";
			SidePanel.ResumeLayout(false);
			BodyPanel.ResumeLayout(false);
			BodyPanel.PerformLayout();
			_activationPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		protected internal override void Configure(ActivationState c)
		{
			base.Configure(c);
			// LogoSource is optional; when set, it is resolved to an image and shown through
			// SplitPanel's LogoImage.
			ActivationLimit x = this.Limit as ActivationLimit;
			if(x.LogoSource != null)
				this.LogoImage = LimitValueHelper.ResolveImage(x.LogoSource);
		}

		protected internal override void InitializePanel()
		{
			ActivationLimit x = this.Limit as ActivationLimit;
			_serialNumber.Text = x.License.SerialNumber == null? x.License.LicenseId: x.License.SerialNumber;
			// Values longer than 43 characters drop to a 10-point font to fit the fixed-width
			// label; the same rule applies to the machine code and the activation code mask.
			if(_serialNumber.Text.Length > 43)
				_serialNumber.Font = new Font(_serialNumber.Font.FontFamily, 10);
			this._machineCode.Text = x.Profiles[0].GetMachineProfile().Hash;
			if(this._machineCode.Text.Length > 43)
				this._machineCode.Font = new Font(this._machineCode.Font.FontFamily, 10);
			_activateManuallyNotice.Text = Localizer.GetString("UI_ActivateManuallyNotice", this.Host.Context.SupportInfo.Company);
			{
				Button c = this.CreateButton("UI_Cancel", 30);
				c.Click += new EventHandler(CancelButton_Click);
			}
			{
				Button e = this.CreateButton("UI_Activate");
				e.Click += new EventHandler(this.ActivateButton_Click);
				// Through the host form's accept and cancel buttons, Enter triggers Activate and
				// Escape triggers Go Back.
				this.Host.AcceptButton = e;
			}
			{
				Button m = this.CreateButton("UI_GoBack");
				m.Click += new EventHandler(this.GoBackButton_Click);
				this.Host.CancelButton = m;
			}
			// The designer's sample items are cleared so only profiles from the limit are listed.
			this._machineProfile.Items.Clear();
			foreach(ActivationProfile c in x.GetProfiles())
				this._machineProfile.Items.Add(c);
			if(this._machineProfile.Items.Count == 0)
				this._machineProfile.Items.Add(Localizer.GetString("M_ProfileNone"));
			this._machineProfile.SelectedIndex = 0;
			// With exactly one entry there is nothing to choose, so the list is disabled; with two
			// or more it stays enabled.
			this._machineProfile.Enabled = this._machineProfile.Items.Count != 1;
			// The mask and character set come from the limit and license, replacing the designer's
			// sample mask.
			_activationCode.Mask = x.ActivationCodeMask;
			_activationCode.CharacterSet = x.License.CodeInfo.CharacterSet;
			if(_activationCode.MaskLength > 43)
				this._activationCode.Font = new Font(this._activationCode.Font.FontFamily, 10);
			this._activationCode.Select();
			this._activationCode.Focus();
			// The license agreement footer link is added only when the license has an agreement.
			if(this.Limit.License.LicenseAgreement != null) {
				Label e = this.CreateFooterLabel("UI_LicenseAgreement", "#", EmbeddedImages.EmbeddedImage09);
				e.Click += new EventHandler(this.LicenseAgreement_Click);
			}
		}

		/// <summary>
		/// On a failed validation the panel stays open and shows a warning; on success it asks the
		/// host for Success combined with Activated. When the placeholder string is selected,
		/// profile is null.
		/// </summary>
		protected virtual void SubmitActivation()
		{
			ActivationLimit x = this.Limit as ActivationLimit;
			ActivationProfile profile = this._machineProfile.SelectedItem as ActivationProfile;
			if(!x.ValidateActivationCode(this.Host.Context, _activationCode.Text, profile))
				this.ShowMessage("E_ActivationCodeInvalid", "UI_ValidationNoticeTitle", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			else
				this.RequestAction(PanelResult.Success | PanelResult.Activated);
		}

		private void CancelButton_Click(object c, EventArgs e)
		{
			this.RequestAction(PanelResult.Cancel);
		}
		
		private void GoBackButton_Click(object c, EventArgs e)
		{
			this.RequestAction(PanelResult.GoBack);
		}

		private void ActivateButton_Click(object c, EventArgs e)
		{
			this.SubmitActivation();
		}

		private void LicenseAgreement_Click(object c, EventArgs e)
		{
			this.NavigateTo(new LinkRequest(LimitValueHelper.ResolveUrl(this.Limit.License.LicenseAgreement, PanelHost.Context).ToString(), null), null);
		}
        private void CopyToClipboard_Click(object c, EventArgs e)
        {
            // Format receives the template key, ActivationLimit's variable names, and the serial,
            // machine code and profile text in that order.
            ClipboardService.SetData(DataFormats.Text, TemplateFormatter.Format("M_CopyActivation",
                ActivationLimit.EmailTemplateVariables, _serialNumber.Text, this._machineCode.Text, this._machineProfile.SelectedItem.ToString()));
            this.ShowMessage("UI_DetailsCopied", "UI_DetailsCopiedTitle", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void CopyToEmail_Click(object c, EventArgs e)
        {
            ActivationLimit limit = this.Limit as ActivationLimit;
            string template = limit.EmailTemplate;
            string email = this.Host.Context.SupportInfo.Email;
            string subject = Localizer.GetString("M_ActivationRequest");
            string body = template;
            // Keys and values pair by position: SerialNumber gets the serial text, MachineCode the
            // machine code, and ReferenceId the selected profile's text.
            string[] keys = new string[] { "SerialNumber", "MachineCode", "ReferenceId" };
            string[] values = new string[] { _serialNumber.Text, this._machineCode.Text, this._machineProfile.SelectedItem.ToString() };
            // The mail goes to the support address from the host context; a false return from
            // SendMail shows a warning instead.
            if(!MailService.SendMail(email, null, subject, TemplateFormatter.Format(body, keys, values), null, null))
                this.ShowMessage("E_CouldNotCreateEmail", null, MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}

		protected internal override void OnBusyChanged(bool c)
		{
			base.OnBusyChanged(c);
            // After each busy-state change, focus returns to the code box and a stored code is
            // looked up.
            this._activationCode.Focus();
            this._activationCode.Select();
            FillStoredActivationCode();
		}
		/// <summary>
		/// Leaves a code that is already typed untouched. Otherwise it asks the host context for a
		/// code stored for each profile and the displayed machine code, in list order. The first
		/// hit fills the box and selects its profile.
		/// </summary>
		private void FillStoredActivationCode()
		{
            if(_activationCode.Text.Length > 0)
                return;
            string x;
            foreach(ActivationProfile q in _machineProfile.Items) {
                if((x = this.Host.Context.LookupActivationCode(q, this._machineCode.Text)) != null) {
                    _activationCode.Text = x;
                    this._machineProfile.SelectedItem = q;
                    break;
                }
            }
		}

		protected internal override void OnActivated()
		{
			base.OnActivated();
			this.FillStoredActivationCode();
		}

		protected internal override void ApplyColors()
		{
			base.ApplyColors();
			// Rebuilt from the panel's current font, 5 points larger and bold, each time colors
			// are applied.
			_activateTitle.Font = new Font(this.Font.FontFamily, this.Font.Size + 5, FontStyle.Bold);
		}
    }
}

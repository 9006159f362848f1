/*
 * Shows a manual activation screen: the license's serial number and this machine's code are
 * displayed, the user picks a machine profile, and an activation code is typed or pasted in.
 * InitializePanel fills these from the ActivationLimit given to the constructor and adds the
 * Cancel, Activate and Go Back buttons, and HandleActivate submits the code with the selected
 * profile through ActivateByCode. The side buttons put the serial number, machine code and profile
 * into the clipboard or into an email to support. Each time the panel is shown or the form is
 * activated, an empty code field is filled from the clipboard if a code for one of the listed
 * profiles is found there.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using ZaltaVex.Licensing.v3;

namespace ZaltaVex.Licensing.v3
{
    class ActivateManuallyPanel : SplitPanel
    {
        #region Initialization
        public ActivateManuallyPanel(ActivationLimit limit)
            : base(limit)
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// The serial number and machine code texts, combo items and code mask set here are
        /// placeholders; InitializePanel replaces them from the license.
        /// </summary>
        private void InitializeComponent()
        {
            this._activateTitle = new ShadowLabel();
            this._activationPanel = new SkinnedPanel();
            this._machineProfile = new System.Windows.Forms.ComboBox();
            this._activationCode = new LicenseCodeTextBox();
            this._machineCodeLabel = new ShadowLabel();
            this._machineCode = new ShadowLabel();
            this.shadowLabel2 = new ShadowLabel();
            this.shadowLabel1 = new ShadowLabel();
            this._serialNumberLabel = new ShadowLabel();
            this._serialNumber = new ShadowLabel();
            this._activateManuallyNotice = new ShadowLabel();
            this._copyToClipboard = new SkinnedButton();
            this._copyToEmail = new SkinnedButton();
            this._warning = new ShadowLabel();
            this.SidePanel.SuspendLayout();
            this.BodyPanel.SuspendLayout();
            this._activationPanel.SuspendLayout();
            this.SuspendLayout();
            //
            // _activateTitle
            //
            this._activateTitle.AutoSize = true;
            this._activateTitle.BackColor = System.Drawing.Color.Transparent;
            this._activateTitle.Cursor = Cursors.Default;
            this._activateTitle.Location = new System.Drawing.Point(16, 16);
            this._activateTitle.Name = "_activateTitle";
            this._activateTitle.Size = new System.Drawing.Size(130, 15);
            this._activateTitle.TabIndex = 0;
            this._activateTitle.Text = "#UI_ActivateManuallyTitle";
            this._activateTitle.Url = null;
            this._activateTitle.UseMediumFont = false;
            //
            // _activationPanel
            //
            this._activationPanel.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Left));
            this._activationPanel.Controls.Add(this._machineProfile);
            this._activationPanel.Controls.Add(this._activationCode);
            this._activationPanel.Controls.Add(this._machineCodeLabel);
            this._activationPanel.Controls.Add(this._machineCode);
            this._activationPanel.Controls.Add(this.shadowLabel2);
            this._activationPanel.Controls.Add(this.shadowLabel1);
            this._activationPanel.Controls.Add(this._serialNumberLabel);
            this._activationPanel.Controls.Add(this._serialNumber);
            this._activationPanel.Location = new System.Drawing.Point(13, 125);
            this._activationPanel.Name = "_activationPanel";
            this._activationPanel.PaintFakeBackground = true;
            this._activationPanel.Size = new System.Drawing.Size(491, 198);
            this._activationPanel.TabIndex = 0;
            this._activationPanel.BackColor = Color.Transparent;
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
            this._activationCode.BackColor = Color.White;
            this._activationCode.CharacterSet = null;
            this._activationCode.Font = new System.Drawing.Font("Lucida Console", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._activationCode.Location = new System.Drawing.Point(18, 144);
            this._activationCode.Mask = "XSL2-CCCCC-CCCCC-CCCCC-CCCCC-CCCCC-CCCCC";
            this._activationCode.MaskColor = System.Drawing.Color.FromArgb(200, 200, 200);
            this._activationCode.Name = "_activationCode";
            this._activationCode.Prompt = "";
            this._activationCode.Size = new System.Drawing.Size(453, 23);
            this._activationCode.TabIndex = 1;
            //
            // _machineCodeLabel
            //
            this._machineCodeLabel.BackColor = System.Drawing.Color.Transparent;
            this._machineCodeLabel.Cursor = Cursors.Default;
            this._machineCodeLabel.Location = new System.Drawing.Point(19, 66);
            this._machineCodeLabel.Name = "_machineCodeLabel";
            this._machineCodeLabel.Size = new System.Drawing.Size(300, 20);
            this._machineCodeLabel.TabIndex = 5;
            this._machineCodeLabel.Text = "#UI_MachineCode";
            this._machineCodeLabel.Url = null;
            this._machineCodeLabel.UseMediumFont = false;
            //
            // _machineCode
            //
            this._machineCode.BackColor = System.Drawing.Color.Transparent;
            this._machineCode.Cursor = Cursors.Default;
            this._machineCode.Font = new System.Drawing.Font("Lucida Console", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._machineCode.Location = new System.Drawing.Point(32, 85);
            this._machineCode.Name = "_machineCode";
            this._machineCode.Size = new System.Drawing.Size(438, 19);
            this._machineCode.TabIndex = 4;
            this._machineCode.Text = "XXXXX-XXXXX-XXXXX-";
            this._machineCode.ThemeColor = new string[] {
        "GlassPanelHighlightText",
        "GlassPanelText"};
            this._machineCode.Url = null;
            this._machineCode.UseMediumFont = false;
            //
            // shadowLabel2
            //
            this.shadowLabel2.BackColor = System.Drawing.Color.Transparent;
            this.shadowLabel2.Cursor = Cursors.Default;
            this.shadowLabel2.Location = new System.Drawing.Point(180, 123);
            this.shadowLabel2.Name = "shadowLabel2";
            this.shadowLabel2.Size = new System.Drawing.Size(139, 20);
            this.shadowLabel2.TabIndex = 0;
            this.shadowLabel2.Text = "#UI_MachineProfile";
            this.shadowLabel2.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.shadowLabel2.Url = null;
            this.shadowLabel2.UseMediumFont = false;
            //
            // shadowLabel1
            //
            this.shadowLabel1.BackColor = System.Drawing.Color.Transparent;
            this.shadowLabel1.Cursor = Cursors.Default;
            this.shadowLabel1.Location = new System.Drawing.Point(19, 123);
            this.shadowLabel1.Name = "shadowLabel1";
            this.shadowLabel1.Size = new System.Drawing.Size(191, 20);
            this.shadowLabel1.TabIndex = 0;
            this.shadowLabel1.Text = "#UI_ActivationCode";
            this.shadowLabel1.Url = null;
            this.shadowLabel1.UseMediumFont = false;
            //
            // _serialNumberLabel
            //
            this._serialNumberLabel.BackColor = System.Drawing.Color.Transparent;
            this._serialNumberLabel.Cursor = Cursors.Default;
            this._serialNumberLabel.Location = new System.Drawing.Point(19, 21);
            this._serialNumberLabel.Name = "_serialNumberLabel";
            this._serialNumberLabel.Size = new System.Drawing.Size(300, 20);
            this._serialNumberLabel.TabIndex = 1;
            this._serialNumberLabel.Text = "#UI_SerialNumber";
            this._serialNumberLabel.Url = null;
            this._serialNumberLabel.UseMediumFont = false;
            //
            // _serialNumber
            //
            this._serialNumber.BackColor = System.Drawing.Color.Transparent;
            this._serialNumber.Cursor = Cursors.Default;
            this._serialNumber.Font = new System.Drawing.Font("Lucida Console", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._serialNumber.Location = new System.Drawing.Point(32, 40);
            this._serialNumber.Name = "_serialNumber";
            this._serialNumber.Size = new System.Drawing.Size(438, 19);
            this._serialNumber.TabIndex = 0;
            this._serialNumber.Text = "XXXXX-XXXXX-XXXXX-";
            this._serialNumber.ThemeColor = new string[] {
        "GlassPanelHighlightText",
        "GlassPanelText"};
            this._serialNumber.Url = null;
            this._serialNumber.UseMediumFont = false;
            //
            // _activateManuallyNotice
            //
            this._activateManuallyNotice.BackColor = System.Drawing.Color.Transparent;
            this._activateManuallyNotice.Cursor = Cursors.Default;
            this._activateManuallyNotice.Location = new System.Drawing.Point(16, 44);
            this._activateManuallyNotice.Name = "_activateManuallyNotice";
            this._activateManuallyNotice.Size = new System.Drawing.Size(482, 77);
            this._activateManuallyNotice.TabIndex = 13;
            this._activateManuallyNotice.Text = "UI_ActivateManuallyNotice";
            this._activateManuallyNotice.Url = null;
            this._activateManuallyNotice.UseMediumFont = true;
            //
            // _copyToClipboard
            //
            this._copyToClipboard.Location = new System.Drawing.Point(20, 163);
            this._copyToClipboard.Name = "_copyToClipboard";
            this._copyToClipboard.Size = new System.Drawing.Size(130, 25);
            this._copyToClipboard.TabIndex = 3;
            this._copyToClipboard.Text = "#UI_CopyToClipboard";
            this._copyToClipboard.Click += new EventHandler(_copyToClipboard_Click);
            //
            // _copyToEmail
            //
            this._copyToEmail.Location = new System.Drawing.Point(20, 194);
            this._copyToEmail.Name = "_copyToEmail";
            this._copyToEmail.Size = new System.Drawing.Size(130, 25);
            this._copyToEmail.TabIndex = 3;
            this._copyToEmail.Text = "#UI_CopyToEmail";
            this._copyToEmail.Click += new EventHandler(_copyToEmail_Click);
            //
            //_warning
            //
            this._warning.BackColor = Color.Transparent;
            this._warning.Cursor = Cursors.Default;
            this._warning.Location = new System.Drawing.Point(16, 354);
            this._warning.Name = "_warning";
            this._warning.Size = new System.Drawing.Size(482, 48);
            this._warning.TabIndex = 14;
            this._warning.Text = "#UI_ActivationMachineWarning";
            this._warning.TextAlign = ContentAlignment.BottomLeft;
            this._warning.Url = null;
            this._warning.UseMediumFont = false;

            //
            // SidePanel
            //
            this.SidePanel.Controls.Add(this._copyToEmail);
            this.SidePanel.Controls.Add(this._copyToClipboard);
            this.SidePanel.Location = new System.Drawing.Point(0, 0);
            this.SidePanel.Size = new System.Drawing.Size(170, 421);
            this.SidePanel.TabIndex = 0;
            this.SidePanel.Controls.SetChildIndex(this._copyToClipboard, 0);
            this.SidePanel.Controls.SetChildIndex(this._copyToEmail, 0);

            //
            // BodyPanel
            //
            this.BodyPanel.Controls.Add(this._warning);
            this.BodyPanel.Controls.Add(this._activateManuallyNotice);
            this.BodyPanel.Controls.Add(this._activationPanel);
            this.BodyPanel.Controls.Add(this._activateTitle);
            this.BodyPanel.Location = new Point(170, 0);
            this.BodyPanel.Size = new Size(514, 421);
            this.KeepSupportVisible = true;
            //
            // ActivateManuallyPanel
            //
            this.Name = "ActivateManuallyPanel";
            this.SidePanel.ResumeLayout(false);
            this.BodyPanel.ResumeLayout(false);
            this.BodyPanel.PerformLayout();
            this._activationPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private SkinnedPanel _activationPanel;
        private ShadowLabel _serialNumber;
        private LicenseCodeTextBox _activationCode;
        private ShadowLabel _serialNumberLabel;
        private ShadowLabel shadowLabel1;
        private ShadowLabel _activateManuallyNotice;
        private ShadowLabel _activateTitle;
        private ShadowLabel _machineCodeLabel;
        private ShadowLabel _machineCode;
        private SkinnedButton _copyToClipboard;
        private SkinnedButton _copyToEmail;
        private System.Windows.Forms.ComboBox _machineProfile;
        private ShadowLabel _warning;
        private ShadowLabel shadowLabel2;

        #endregion

        protected internal override void LoadPanel(SecureLicenseContext context)
        {
            base.LoadPanel(context);

            ActivationLimit limit = Limit as ActivationLimit;
            // The logo is replaced only when the limit names a resource; otherwise the one set by
            // the base class stays.
            if (limit.LogoResource != null)
                this.Logo = Toolbox.LoadImage(limit.LogoResource);
        }

        protected internal override void InitializePanel()
        {
            ActivationLimit limit = Limit as ActivationLimit;

            // The license id is shown instead when the license has no serial number.
            this._serialNumber.Text = (limit.License.SerialNumber == null ? limit.License.LicenseId : limit.License.SerialNumber);
            // Values longer than 43 characters drop from 12 to 10 points so they fit the 438-pixel
            // label; a 44-character serial gets the smaller font.
            if (this._serialNumber.Text.Length > 43)
                this._serialNumber.Font = new Font(_serialNumber.Font.FontFamily, 10F);

            // The machine code always comes from the first profile of the limit, whatever profile
            // is selected below.
            this._machineCode.Text = limit.Profiles[0].MakeMachineProfile().GetComparableHash(false);
            if (this._machineCode.Text.Length > 43)
                this._machineCode.Font = new Font(_machineCode.Font.FontFamily, 10F);

            this._activateManuallyNotice.Text = SR.GetString("UI_ActivateManuallyNotice", SuperForm.Context.SupportInfo.Product);

            // Activate becomes the form's Enter button and Go Back its Escape button.
            Button cancel = AddBottomButton("UI_Cancel", 30);
            cancel.Click += new EventHandler(_cancel_Click);

            Button cont = AddBottomButton("UI_Activate");
            cont.Click += new EventHandler(_continue_Click);
            this.SuperForm.AcceptButton = cont;

            Button back = AddBottomButton("UI_GoBack");
            back.Click += new EventHandler(_goBack_Click);
            this.SuperForm.CancelButton = back;

            // If no profile matches this machine, a plain "none" string is added so that index 0
            // is valid. It is not an ActivationProfile, so HandleActivate then passes a null
            // profile. With exactly one item there is nothing to choose, and the list is disabled.
            _machineProfile.Items.Clear();
            foreach (ActivationProfile profile in limit.GetProfilesForThisMachine())
                _machineProfile.Items.Add(profile);
            if (_machineProfile.Items.Count == 0)
                _machineProfile.Items.Add(SR.GetString("M_ProfileNone"));
            _machineProfile.SelectedIndex = 0;
            _machineProfile.Enabled = _machineProfile.Items.Count != 1;

            // The mask and character set come from the limit and license; a mask longer than 43
            // characters gets the 10-point font, like the labels above.
            this._activationCode.Mask = limit.CodeMask;
            this._activationCode.CharacterSet = limit.License.SerialNumberInfo.CharacterSet;
            if (_activationCode.MaskLength > 43)
                _activationCode.Font = new Font(_activationCode.Font.FontFamily, 10F);
            this._activationCode.Select();
            this._activationCode.Focus();

            // The license agreement link is added only when the license has an agreement address.
            if (limit.License.EulaAddress != null)
            {
                Label lbl = AddBottomLabel("UI_LicenseAgreement", "#", Images.License_png);
                lbl.Click += new EventHandler(_eulaLink_LinkClicked);
            }
        }

        /// <summary>
        /// On a rejected code a warning is shown and the panel stays open so the code can be
        /// corrected; on success the form is returned with Success and Incomplete.
        /// </summary>
        protected virtual void HandleActivate()
        {
            ActivationLimit limit = Limit as ActivationLimit;
            ActivationProfile profile = _machineProfile.SelectedItem as ActivationProfile;

            if (!limit.ActivateByCode(SuperForm.Context, _activationCode.Text, profile))
            {
                ShowMessageBox("E_ActivationCodeInvalid", "UI_ValidationNoticeTitle", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Return(FormResult.Success | FormResult.Incomplete);
        }

        private void _cancel_Click(object sender, EventArgs e)
        {
            Return(FormResult.Failure);
        }

        private void _goBack_Click(object sender, EventArgs e)
        {
            Return(FormResult.Incomplete);
        }

        private void _continue_Click(object sender, EventArgs e)
        {
            HandleActivate();
        }

        /// <summary>
        /// Opens the agreement in an InfoPanel, with its address resolved against the form's
        /// license context.
        /// </summary>
        private void _eulaLink_LinkClicked(object sender, EventArgs e)
        {
            this.ShowPanel(new InfoPanel(Toolbox.ResolveUrl(Limit.License.EulaAddress, _superForm.Context).ToString(), null), null);
        }

        /// <summary>
        /// Formats the template with the variable names from ExtendableLimit and three values:
        /// serial number, machine code and the selected profile's text.
        /// </summary>
        private void _copyToClipboard_Click(object sender, EventArgs e)
        {
            SharedToolbox.SetClipboard(DataFormats.Text, TemplateFormatter.Format("M_CopyActivation", ExtendableLimit.EmailTemplateVariables,
                 new string[] { _serialNumber.Text, _machineCode.Text, _machineProfile.SelectedItem.ToString() }));
            ShowMessageBox("UI_DetailsCopied", "UI_DetailsCopiedTitle", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Fills the same template with explicit variable names and addresses the mail to the
        /// support address. A false result from SendMail only shows a warning.
        /// </summary>
        private void _copyToEmail_Click(object sender, EventArgs e)
        {
            ActivationLimit limit = Limit as ActivationLimit;
            string email = "M_CopyActivation";
            if (!Mapi.SendMail(SuperForm.Context.SupportInfo.Email, null, SR.GetString("M_ActivationRequest"),
                TemplateFormatter.Format(email, new string[] { "SerialNumber", "MachineCode", "ReferenceId" }, new string[] { _serialNumber.Text, _machineCode.Text, _machineProfile.SelectedItem.ToString() }), null, null))
                ShowMessageBox("E_CouldNotCreateEmail", null, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        #region User Defined Activation Code Grabbing

        protected internal override void PanelShown(bool safeToChange)
        {
            base.PanelShown(safeToChange);
            _activationCode.Focus();
            _activationCode.Select();
            PopulatePotentialActivationCode();
        }

        /// <summary>
        /// Does nothing once the field holds any text, so a code the user typed is never
        /// overwritten. The "none" entry is skipped. The first profile for which the context finds
        /// a matching code in the clipboard fills the field and is selected.
        /// </summary>
        private void PopulatePotentialActivationCode()
        {
            if (_activationCode.Text.Length != 0) return;

            foreach (object item in _machineProfile.Items)
            {
                ActivationProfile profile = item as ActivationProfile;
                if (profile == null)
                    continue;
                string activationCode = SuperForm.Context.GetPotentialActivationFromClipboard(profile, _machineCode.Text);
                if (activationCode != null)
                {
                    _activationCode.Text = activationCode;
                    _machineProfile.SelectedItem = profile;
                    break;
                }
            }
        }

        /// <summary>
        /// Checking again on activation lets a code copied in another window be picked up when the
        /// user switches back.
        /// </summary>
        protected internal override void FormActivated()
        {
            base.FormActivated();
            PopulatePotentialActivationCode();
        }
        #endregion

        protected internal override void UpdateFromTheme()
        {
            base.UpdateFromTheme();
            // The title is re-derived on every theme change as the panel font plus 5 points, bold.
            _activateTitle.Font = new System.Drawing.Font(this.Font.FontFamily, this.Font.Size + 5, FontStyle.Bold);
        }
    }
}

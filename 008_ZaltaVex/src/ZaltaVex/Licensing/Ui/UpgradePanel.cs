/*
 * Asks for a previous serial number when a license is being upgraded, and accepts it only if a
 * matching upgrade target can unlock with it. LoadPanel sets up the entry box's mask and character
 * set from the license's UpgradeLimits and fills in any suggested serial from the request.
 * InitializePanel adds Cancel and Register. Register runs ValidateAndUpgrade, which writes the
 * accepted serial into the request's registration info and returns Success.
 */
using System;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3
{

    /// <summary>
    /// User interface to display a serial-based license upgrade where the user must enter the
    /// previous serial number
    /// </summary>
    internal class UpgradePanel : SplitPanel
    {
        /// <summary>
        /// Supplies the logo and the FindTargetUpgrade lookup. It is kept here because the base
        /// receives a null limit.
        /// </summary>
        private RegistrationLimit _upgradeLimit;
        private Button _upgrade;
        private ShadowLabel _upgradeTitle;
        private SkinnedPanel _upgradePanel;
        private LicenseCodeTextBox _serialNumber;
        private ShadowLabel _serialPrompt;
        private ShadowLabel _upgradeNotice;
        private SecureLicense _license;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="license">The license being upgraded</param>
        /// <param name="limit">The limit calling the upgrade</param>
        public UpgradePanel(SecureLicense license, RegistrationLimit limit) : base(null)
        {
            Check.NotNull(license, "license");
            Check.NotNull(limit, "registrationLimit");
            this.InitializeComponent();
            _upgradeLimit = limit;
            _license = license;
        }

        /// <summary>
        /// The license being upgraded
        /// </summary>
        public SecureLicense License
        {
            get { return _license; }
        }

        /// <summary>
        /// Dispose of all subordination components
        /// </summary>
        /// <param name="disposing">True if objects are getting disposed, false if finalized</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// Setup user interface
        /// </summary>
        private void InitializeComponent()
        {
            this._upgradeTitle = new ZaltaVex.Licensing.v3.ShadowLabel();
            this._upgradePanel = new ZaltaVex.Licensing.v3.SkinnedPanel();
            this._serialPrompt = new ZaltaVex.Licensing.v3.ShadowLabel();
            this._serialNumber = new ZaltaVex.Licensing.v3.LicenseCodeTextBox();
            this._upgradeNotice = new ZaltaVex.Licensing.v3.ShadowLabel();
            BodyPanel.SuspendLayout();
            this._upgradePanel.SuspendLayout();
            this.SuspendLayout();
            //
            // SidePanel
            //
            SidePanel.Location = new System.Drawing.Point(0, 0);
            SidePanel.Size = new System.Drawing.Size(170, 421);
            this.SidePanel.TabIndex = 0;
            // 
            // BodyPanel
            // 
            BodyPanel.Controls.Add(_upgradeNotice);
            BodyPanel.Controls.Add(this._upgradePanel);
            BodyPanel.Controls.Add(_upgradeTitle);
            BodyPanel.Location = new System.Drawing.Point(170, 0);
            BodyPanel.Size = new System.Drawing.Size(514, 421);
            // 
            // _upgradeTitle
            // 
            this._upgradeTitle.AutoSize = true;
            this._upgradeTitle.BackColor = System.Drawing.Color.Transparent;
            this._upgradeTitle.Cursor = System.Windows.Forms.Cursors.Default;
            this._upgradeTitle.Location = new System.Drawing.Point(16, 16);
            this._upgradeTitle.Name = "_upgradeTitle";
            this._upgradeTitle.Size = new System.Drawing.Size(89, 15);
            this._upgradeTitle.TabIndex = 0;
            this._upgradeTitle.Text = "#UI_UpgradeTitle";
            // 
            // _upgradePanel
            // 
            this._upgradePanel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this._upgradePanel.BackColor = System.Drawing.Color.Transparent;
            this._upgradePanel.Controls.Add(this._serialPrompt);
            this._upgradePanel.Controls.Add(this._serialNumber);
            this._upgradePanel.Location = new System.Drawing.Point(13, 132);
            this._upgradePanel.Name = "_upgradePanel";
            this._upgradePanel.OverlayOnly = true;
            this._upgradePanel.Size = new System.Drawing.Size(491, 98);
            this._upgradePanel.TabIndex = 0;
            // 
            // _serialPrompt
            // 
            this._serialPrompt.AutoSize = true;
            this._serialPrompt.Cursor = System.Windows.Forms.Cursors.Default;
            this._serialPrompt.Location = new System.Drawing.Point(29, 25);
            this._serialPrompt.Name = "_serialPrompt";
            this._serialPrompt.Size = new System.Drawing.Size(136, 15);
            this._serialPrompt.TabIndex = 1;
            this._serialPrompt.Text = "#UI_PreviousSerialNumber";
            // 
            // _serialNumber
            // 
            this._serialNumber.Location = new System.Drawing.Point(27, 43);
            this._serialNumber.Name = "_serialNumber";
            this._serialNumber.Mask = null;
            this._serialNumber.Size = new System.Drawing.Size(441, 20);
            this._serialNumber.TabIndex = 0;
            // 
            // _upgradeNotice
            // 
            this._upgradeNotice.BackColor = System.Drawing.Color.Transparent;
            this._upgradeNotice.Cursor = System.Windows.Forms.Cursors.Default;
            this._upgradeNotice.Location = new System.Drawing.Point(16, 44);
            this._upgradeNotice.Name = "_upgradeNotice";
            this._upgradeNotice.Size = new System.Drawing.Size(482, 52);
            this._upgradeNotice.TabIndex = 13;
            this._upgradeNotice.Text = "#UI_UpgradeNotice";
            // 
            // UpgradePanel
            // 
            this.Name = "UpgradePanel";
            BodyPanel.ResumeLayout(false);
            BodyPanel.PerformLayout();
            this._upgradePanel.ResumeLayout(false);
            this._upgradePanel.PerformLayout();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Setup logo and serial number entry
        /// </summary>
        /// <param name="context">The activation context.</param>
        protected internal override void LoadPanel(SecureLicenseContext context)
        {
            base.LoadPanel(context);
            if (_upgradeLimit.LogoResource != null)
            {
                this.Logo = Toolbox.LoadImage(_upgradeLimit.LogoResource);
            }
            string code = null;
            string license = null;
            // The mask and the character set are applied only when every UpgradeLimit agrees on
            // both. A single mismatch clears both values and leaves entry unmasked. With no
            // UpgradeLimits, both values also stay null.
            foreach (UpgradeLimit limit in this._license.Limits.FindLimitsByType(typeof(UpgradeLimit), true))
            {
                if (license == null) license = limit.SerialNumberInfo.CharacterSet;
                else if (license != limit.SerialNumberInfo.CharacterSet)
                {
                    license = null;
                    code = null;
                    break;
                }
                if (code == null) code = limit.SerialNumberMask;
                else if (code != limit.SerialNumberMask)
                {
                    license = null;
                    code = null;
                    break;
                }
            }
            this._serialNumber.Mask = code;
            this._serialNumber.CharacterSet = license;
            // Long masks get a smaller font. Example: a 29-character mask uses 14 points, and a
            // 47-character mask uses 10.
            this._serialNumber.Font = new System.Drawing.Font("Lucida Console", (code == null || code.Length < 41 ? 14 : 10), System.Drawing.FontStyle.Regular);
            try
            {
                // Any exception while reading the suggested serial is swallowed, and the box keeps
                // its current text.
                this._serialNumber.Text = context.RequestInfo.RegistrationInfo["suggestedupgradeserialnumber"];
            }
            catch
            {

            }
        }

        /// <summary>
        /// Add Register button
        /// </summary>
        protected internal override void InitializePanel()
        {
            var cancel = AddBottomButton("UI_Cancel", 30);
            cancel.Click += new EventHandler(cancel_Click);
            SuperForm.CancelButton = cancel;
            _upgrade = AddBottomButton("UI_Register", 30);
            _upgrade.Click += new EventHandler(_upgrade_Click);
            SuperForm.AcceptButton = _upgrade;
        }

        /// <summary>
        /// Lock in a valid serial number
        /// </summary>
        protected virtual void ValidateAndUpgrade()
        {
            // The trimmed text is written back, so the check, the lookup and the stored value all
            // use the same string.
            this._serialNumber.Text = this._serialNumber.Text.Trim();
            if(this._serialNumber.Text.Length == 0)
            {
                this.ShowMessageBox(SR.GetString("UI_FieldRequiredNotice", SR.GetString("UI_PreviousSerialNumber")), null, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                this._serialNumber.Select();
                return;
            }

            // Two steps are needed: a target upgrade must exist for this serial, and it must also
            // accept the serial for unlocking. If either fails, the error message appears and the
            // panel stays open.
            var upgrade = this._upgradeLimit.FindTargetUpgrade(SuperForm.Context, this._license, this._serialNumber.Text);
            if(upgrade != null && upgrade.CanUnlock(SuperForm.Context, this._serialNumber.Text))
            {
                // Stored under "upgradeSerialNumber" in the request's registration info before
                // Success is returned to the caller.
                SuperForm.Context.RequestInfo.RegistrationInfo["upgradeSerialNumber"] = this._serialNumber.Text.Trim();
                this.Return(FormResult.Success);
            }
            else
            {
                this.ShowMessageBox(SR.GetString("E_InvalidSerialOrFailure"), null, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private void _upgrade_Click(object sender, EventArgs e)
        {
            this.ValidateAndUpgrade();
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            this.Return(FormResult.Failure);
        }

        /// <summary>
        /// Move focus into the serial number entry
        /// </summary>
        /// <param name="busy">The new busy state</param>
        protected internal override void PanelShown(bool busy)
        {
            base.PanelShown(busy);
            // A nested forward search from the upgrade panel lands on its first tab stop, the
            // serial entry box.
            SelectNextControl(this._upgradePanel, true, true, true, true);
        }

        /// <summary>
        /// Setup font for upgrade title
        /// </summary>
        protected internal override void UpdateFromTheme()
        {
            base.UpdateFromTheme();
            // Runs after the base theme so the title is 5 points larger and bold, relative to the
            // themed font.
            this._upgradeTitle.Font = new System.Drawing.Font(Font.FontFamily, Font.Size + 5, System.Drawing.FontStyle.Bold);
        }
    }
}

/*
 * Wizard panel that lets the user deactivate a license. LoadPanel takes the logo from the first
 * activation limit and shows a server notice when any activation limit lists servers.
 * InitializePanel adds Cancel and Deactivate buttons plus help and EULA links. After a Yes
 * confirmation, Deactivate opens DoDeactivationPanel, and HandleDeactivation passes that panel's
 * FormResult straight back through Return.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZaltaVex.Licensing.v3
{
	internal class DeactivationPanel : SplitPanel
	{
		/// <summary>
		/// The null is cast to Limit so the intended base constructor overload is chosen.
		/// </summary>
		public DeactivationPanel(SecureLicense license) : base((Limit)null)
		{
			_license = license;
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
            this._activateTitle = new ZaltaVex.Licensing.v3.ShadowLabel();
            this._notice = new ZaltaVex.Licensing.v3.ShadowLabel();
            this._warning = new ZaltaVex.Licensing.v3.ShadowLabel();
            this._serverNotice = new ZaltaVex.Licensing.v3.ShadowLabel();
            this._serverNoticeIcon = new ZaltaVex.Licensing.v3.BufferedPictureBox();
            this.BodyPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // SidePanel
            // 
            this.SidePanel.Location = new System.Drawing.Point(0, 0);
            this.SidePanel.Size = new System.Drawing.Size(170, 421);
            // 
            // BodyPanel
            // 
            this.BodyPanel.Controls.Add(this._serverNoticeIcon);
            this.BodyPanel.Controls.Add(this._serverNotice);
            this.BodyPanel.Controls.Add(this._warning);
            this.BodyPanel.Controls.Add(this._notice);
            this.BodyPanel.Controls.Add(this._activateTitle);
            this.BodyPanel.Location = new System.Drawing.Point(170, 0);
            this.BodyPanel.Size = new System.Drawing.Size(514, 421);
            // 
            // _activateTitle
            // 
            this._activateTitle.AutoSize = true;
            this._activateTitle.BackColor = System.Drawing.Color.Transparent;
            this._activateTitle.Cursor = System.Windows.Forms.Cursors.Default;
            this._activateTitle.Location = new System.Drawing.Point(16, 16);
            this._activateTitle.Name = "_activateTitle";
            this._activateTitle.Size = new System.Drawing.Size(99, 15);
            this._activateTitle.TabIndex = 0;
            this._activateTitle.Text = "#UI_DeactivateTitle";
            this._activateTitle.Url = null;
            this._activateTitle.UseMediumFont = false;
            // 
            // _notice
            // 
            this._notice.BackColor = System.Drawing.Color.Transparent;
            this._notice.Cursor = System.Windows.Forms.Cursors.Default;
            this._notice.Location = new System.Drawing.Point(16, 51);
            this._notice.Name = "_notice";
            this._notice.Size = new System.Drawing.Size(482, 117);
            this._notice.TabIndex = 0;
            this._notice.Url = null;
            this._notice.UseMediumFont = true;
            // 
            // _warning
            // 
            this._warning.BackColor = System.Drawing.Color.Transparent;
            this._warning.Cursor = System.Windows.Forms.Cursors.Default;
            this._warning.Location = new System.Drawing.Point(16, 357);
            this._warning.Name = "_warning";
            this._warning.Size = new System.Drawing.Size(482, 48);
            this._warning.TabIndex = 13;
            this._warning.Text = "#UI_DeactivationMachineWarning";
            this._warning.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            this._warning.Url = null;
            this._warning.UseMediumFont = false;
            // 
            // _serverNotice
            // 
            this._serverNotice.BackColor = System.Drawing.Color.Transparent;
            this._serverNotice.Cursor = System.Windows.Forms.Cursors.Default;
            this._serverNotice.Location = new System.Drawing.Point(38, 168);
            this._serverNotice.Name = "_serverNotice";
            this._serverNotice.Size = new System.Drawing.Size(460, 40);
            this._serverNotice.TabIndex = 14;
            this._serverNotice.Text = "#UI_DeactivationServerNotice";
            this._serverNotice.Url = null;
            this._serverNotice.UseMediumFont = false;
            this._serverNotice.Visible = false;
            // 
            // _serverNoticeIcon
            // 
            this._serverNoticeIcon.BackColor = System.Drawing.Color.Transparent;
            this._serverNoticeIcon.Location = new System.Drawing.Point(16, 168);
            this._serverNoticeIcon.Name = "_serverNoticeIcon";
            this._serverNoticeIcon.OffsetBackgroundImage = false;
            this._serverNoticeIcon.Size = new System.Drawing.Size(16, 16);
            this._serverNoticeIcon.TabIndex = 15;
            this._serverNoticeIcon.TabStop = false;
            this._serverNoticeIcon.Visible = false;
            // 
            // DeactivationPanel
            // 
            this.Name = "DeactivationPanel";
            this.BodyPanel.ResumeLayout(false);
            this.BodyPanel.PerformLayout();
            this.ResumeLayout(false);

		}
		
        public SecureLicense License
        {
            get { return _license; }
        }

		protected internal override void LoadPanel(SecureLicenseContext context)
		{
			base.LoadPanel (context);

			Limit[] actLimits = _license.Limits.FindLimitsByType(typeof(ActivationLimit), true);

			// Only the first activation limit supplies a logo, and only when its LogoResource is
			// set.
			if (actLimits != null && actLimits.Length > 0)
				if (((ActivationLimit)actLimits[0]).LogoResource != null)
					Logo = Toolbox.LoadImage(((ActivationLimit)actLimits[0]).LogoResource);
        
            // The notice and warning icon appear if any limit has at least one server. Nothing
            // here hides them again.
            foreach (ActivationLimit limit in actLimits)
                if (limit.Servers.Count > 0)
                {
                    _serverNoticeIcon.Visible = true;
                    _serverNoticeIcon.Image = Images.Warning_png;
                    _serverNotice.Visible = true;
                }
		}

		protected virtual void HandleTellMeMore()
		{
			this.ShowPanel(new ActivationInfoPanel(_license.Limits.FindLimitByType(typeof(ActivationLimit), true) as ActivationLimit, false), null);
		}

		protected internal override void InitializePanel()
		{
			_notice.Text = SR.GetString("UI_DeactivationNotice", this.SuperForm.Context.SupportInfo.Product);

			// Cancel and Deactivate are also registered as the form's CancelButton and
			// AcceptButton, so Esc and Enter trigger them.
			Button b = AddBottomButton("#UI_Cancel", 30);
			b.Click += new EventHandler(_cancel_Click);
			_superForm.CancelButton = b;

			b = AddBottomButton("#UI_Deactivate");
			b.Click += new EventHandler(_continue_Click);
			_superForm.AcceptButton = b;

			Label l = AddBottomLabel("UI_TellMeMoreActivation", "#", Images.Notice_png);
			l.Click+=new EventHandler(_tellMeMore_LinkClicked);

			// The license agreement link is added only when the license has a EULA address.
			if (_license.EulaAddress != null)
			{
				l = AddBottomLabel("UI_LicenseAgreement", "#", Images.License_png);
				l.Click+=new EventHandler(_eulaLink_LinkClicked);
			}
		}
		private void _continue_Click(object sender, EventArgs e)
		{
            // Only a Yes answer continues. Answering No leaves this panel in place.
            if (ShowMessageBox(SR.GetString("UI_DeactivationConfirmation", this.SuperForm.Context.SupportInfo.Product), "UI_ValidationNoticeTitle", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                ShowPanel(new DoDeactivationPanel(_license), new PanelResultHandler(HandleDeactivation), true);
		}

        private void HandleDeactivation(FormResult result)
        {
            Return(result);
        }

		private void _cancel_Click(object sender, EventArgs e)
		{
			Return(FormResult.Failure);
		}

		private void _tellMeMore_LinkClicked(object sender, EventArgs e)
		{
			HandleTellMeMore();
		}

		protected internal override void UpdateFromTheme()
		{
			base.UpdateFromTheme ();
			// The title font is rebuilt on every theme update: bold and 5 points larger than the
			// panel font, so 9 pt becomes 14 pt.
			_activateTitle.Font = new Font(this.Font.FontFamily, this.Font.Size + 5, FontStyle.Bold);
		}

		private void _eulaLink_LinkClicked(object sender, EventArgs e)
		{
			HandleEula();
		}

		protected override void HandleEula()
		{
			// The EULA address is resolved against the form's license context before it is shown
			// in an InfoPanel.
			this.ShowPanel(new InfoPanel(Toolbox.ResolveUrl(this._license.EulaAddress, _superForm.Context).ToString(), null), null);
		}

		#region Variables
		private ShadowLabel _activateTitle;
		private SecureLicense _license;
		private ShadowLabel _notice;
		private ShadowLabel _warning;
		private BufferedPictureBox _serverNoticeIcon;
		private ShadowLabel _serverNotice;
		#endregion
	}
}
